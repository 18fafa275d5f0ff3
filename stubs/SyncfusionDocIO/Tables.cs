// Replacement for DocIO's tables, rows, cells and their formats, each format read from and written to its OpenXML properties (w:tblPr, w:trPr, w:tcPr).
using System;
using System.Collections;
using Color = System.Drawing.Color;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Syncfusion.DocIO.DLS
{
    public enum CellMerge
    {
        None,
        Start,
        Continue
    }

    public enum RowAlignment
    {
        Left,
        Center,
        Right
    }

    public enum TableRowHeightType
    {
        AtLeast,
        Exactly
    }

    public enum VerticalAlignment
    {
        Top,
        Middle,
        Bottom
    }

    /// <summary>In the order of <see cref="Xml.TextDirections"/>.</summary>
    public enum TextDirection
    {
        Horizontal,
        VerticalTopToBottom,
        VerticalBottomToTop,
        HorizontalFarEast,
        VerticalFarEast,
        Vertical
    }

    /// <summary>In the order of <see cref="Xml.BorderStyles"/>.</summary>
    public enum BorderStyle
    {
        None,
        Single,
        Thick,
        Double,
        Dot,
        DashLargeGap,
        DotDash,
        DotDotDash,
        Triple,
        DashSmallGap,
        Wave,
        Cleared
    }

    public interface IWTable : IEntity
    {
        WRowCollection Rows { get; }
        RowFormat TableFormat { get; }
        float IndentFromLeft { get; set; }
        /// <summary>
        /// Only the parameterless AddRow exists in this stub. When there is a last row, it always
        /// copies that row's cell count and cell formats. DocIO also has AddRow(bool) and
        /// AddRow(bool, bool), which choose whether the format is copied and whether cells are
        /// made.
        /// </summary>
        WTableRow AddRow();
    }

    public class WTable : Entity, IWTable
    {
        internal WTable()
        {
            Rows = new WRowCollection(this);
            Properties.TableBorders = new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 4 }, new LeftBorder { Val = BorderValues.Single, Size = 4 },
                new BottomBorder { Val = BorderValues.Single, Size = 4 }, new RightBorder { Val = BorderValues.Single, Size = 4 },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 }, new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 });
        }

        internal TableProperties Properties = new TableProperties();

        /// <summary>w:tblGrid as read; null for a table made here, whose grid is taken from its first row when saved.</summary>
        internal TableGrid Grid;

        public WRowCollection Rows { get; }

        public RowFormat TableFormat => new RowFormat(Properties, null);

        public float IndentFromLeft
        {
            get { return TableFormat.LeftIndent; }
            set { TableFormat.LeftIndent = value; }
        }

        public override EntityType EntityType => EntityType.Table;

        /// <summary>
        /// Appends a row with as many cells as the last row, each cell formatted as the one above it.
        /// </summary>
        public WTableRow AddRow()
        {
            var row = new WTableRow();
            var last = Rows.Items.LastOrDefault() as WTableRow;
            Rows.Add(row);
            foreach (WTableCell above in last?.Cells.Items ?? Enumerable.Empty<Entity>())
            {
                var cell = row.AddCell(false);
                cell.Properties = (TableCellProperties)above.Properties.CloneNode(true);
                cell.Width = above.Width;
            }
            return row;
        }

        protected override Entity CloneEntity()
        {
            var copy = new WTable { Properties = (TableProperties)Properties.CloneNode(true), Grid = (TableGrid)Grid?.CloneNode(true) };
            Rows.CopyTo(copy.Rows);
            return copy;
        }
    }

    public class WRowCollection : EntityCollection
    {
        internal WRowCollection(WTable owner) : base(owner)
        {
        }
    }

    public class WTableRow : Entity
    {
        internal WTableRow()
        {
            Cells = new WCellCollection(this);
        }

        internal TableRowProperties Properties = new TableRowProperties();

        /// <summary>Table properties this row sets for itself (w:tblPrEx).</summary>
        internal TablePropertyExceptions Exceptions = new TablePropertyExceptions();

        public WCellCollection Cells { get; }

        public RowFormat RowFormat => new RowFormat(Exceptions, Properties);

        public override EntityType EntityType => EntityType.TableRow;

        public bool IsHeader
        {
            get { return Xml.IsOn(Properties.GetFirstChild<TableHeader>()); }
            set { Xml.Put(Properties, value ? new TableHeader() : null); }
        }

        public TableRowHeightType HeightType
        {
            get { return Xml.Value(Properties.GetFirstChild<TableRowHeight>(), "hRule") == "exact" ? TableRowHeightType.Exactly : TableRowHeightType.AtLeast; }
            set { Xml.SetValue(HeightElement, "hRule", value == TableRowHeightType.Exactly ? "exact" : "atLeast"); }
        }

        /// <summary>Row height in points (w:trHeight, twips).</summary>
        public float Height
        {
            get { return WParagraphFormat.FromTwips(Xml.Value(Properties.GetFirstChild<TableRowHeight>(), "val")); }
            set { Xml.SetValue(HeightElement, "val", WParagraphFormat.ToTwips(value)); }
        }

        private TableRowHeight HeightElement => Properties.GetFirstChild<TableRowHeight>() ?? Properties.AppendChild(new TableRowHeight());

        public WTableCell AddCell(bool isCopyFormat = true)
        {
            var cell = new WTableCell();
            var previous = Cells.Items.LastOrDefault() as WTableCell;
            if (isCopyFormat && previous != null)
            {
                cell.Properties = (TableCellProperties)previous.Properties.CloneNode(true);
                cell.Width = previous.Width;
            }
            Cells.Add(cell);
            return cell;
        }

        protected override Entity CloneEntity()
        {
            var copy = new WTableRow
            {
                Properties = (TableRowProperties)Properties.CloneNode(true),
                Exceptions = (TablePropertyExceptions)Exceptions.CloneNode(true)
            };
            Cells.CopyTo(copy.Cells);
            return copy;
        }
    }

    public class WCellCollection : EntityCollection
    {
        internal WCellCollection(WTableRow owner) : base(owner)
        {
        }

        public new WTableCell this[int index] => (WTableCell)Items[index];
    }

    public class WTableCell : WTextBody
    {
        internal TableCellProperties Properties = new TableCellProperties();

        /// <summary>Cell width in points; saved as w:tcW in twips.</summary>
        public float Width { get; set; }

        public WTableRow OwnerRow => Owner as WTableRow;

        public CellFormat CellFormat => new CellFormat(Properties);

        public override EntityType EntityType => EntityType.TableCell;

        protected override Entity CloneEntity()
        {
            var copy = new WTableCell { Properties = (TableCellProperties)Properties.CloneNode(true), Width = Width };
            ChildEntities.CopyTo(copy.ChildEntities);
            return copy;
        }
    }

    /// <summary>
    /// Format of a table (over w:tblPr) or of a row (over w:tblPrEx and w:trPr).
    /// </summary>
    public class RowFormat
    {
        private readonly OpenXmlCompositeElement table;
        private readonly TableRowProperties row;

        internal RowFormat(OpenXmlCompositeElement table, TableRowProperties row)
        {
            this.table = table;
            this.row = row;
        }

        public Color BackColor
        {
            get { return Xml.GetColor(table.GetFirstChild<Shading>()); }
            set { Xml.Put(table, Xml.NewShading(value)); }
        }

        /// <summary>Right-to-left table (w:bidiVisual); rows take it from their table.</summary>
        public bool Bidi
        {
            get { return Xml.IsOn(table.GetFirstChild<BiDiVisual>()); }
            set
            {
                if (row == null)
                {
                    Xml.Put(table, value ? new BiDiVisual() : null);
                }
            }
        }

        /// <summary>Space between cells in points (w:tblCellSpacing, twips).</summary>
        public float CellSpacing
        {
            get { return WParagraphFormat.FromTwips(Xml.Value(Holder.GetFirstChild<TableCellSpacing>(), "w")); }
            set { Xml.Put(Holder, value > 0 ? new TableCellSpacing { Width = WParagraphFormat.ToTwips(value), Type = TableWidthUnitValues.Dxa } : null); }
        }

        public RowAlignment HorizontalAlignment
        {
            get
            {
                string value = Xml.Value(Holder.GetFirstChild<TableJustification>(), "val");
                return value == "center" ? RowAlignment.Center : value == "right" || value == "end" ? RowAlignment.Right : RowAlignment.Left;
            }
            set
            {
                var justification = new TableJustification();
                Xml.SetValue(justification, "val", value.ToString().ToLowerInvariant());
                Xml.Put(Holder, justification);
            }
        }

        /// <summary>Autofit layout (no w:tblLayout of type fixed).</summary>
        public bool IsAutoResized
        {
            get { return Xml.Value(table.GetFirstChild<TableLayout>(), "type") != "fixed"; }
            set { Xml.Put(table, new TableLayout { Type = value ? TableLayoutValues.Autofit : TableLayoutValues.Fixed }); }
        }

        /// <summary>Rows may break across pages (no w:cantSplit); a table answers for its rows.</summary>
        public bool IsBreakAcrossPages
        {
            get { return row == null || !Xml.IsOn(row.GetFirstChild<CantSplit>()); }
            set
            {
                if (row != null)
                {
                    Xml.Put(row, value ? null : new CantSplit());
                }
            }
        }

        /// <summary>Indent from the left margin in points (w:tblInd, twips).</summary>
        public float LeftIndent
        {
            get { return WParagraphFormat.FromTwips(Xml.Value(table.GetFirstChild<TableIndentation>(), "w")); }
            set { Xml.Put(table, new TableIndentation { Width = (int)Math.Round(value * 20), Type = TableWidthUnitValues.Dxa }); }
        }

        private OpenXmlCompositeElement Holder => (OpenXmlCompositeElement)row ?? table;
    }

    /// <summary>
    /// Format of a cell over its w:tcPr.
    /// </summary>
    public class CellFormat
    {
        private readonly TableCellProperties properties;

        internal CellFormat(TableCellProperties properties)
        {
            this.properties = properties;
        }

        public Color BackColor
        {
            get { return Xml.GetColor(properties.Shading); }
            set { properties.Shading = Xml.NewShading(value); }
        }

        public bool FitText
        {
            get { return Xml.IsOn(properties.TableCellFitText); }
            set { properties.TableCellFitText = value ? new TableCellFitText() : null; }
        }

        public CellMerge HorizontalMerge
        {
            get { return Xml.GetMerge(properties.HorizontalMerge); }
            set { properties.HorizontalMerge = value == CellMerge.None ? null : new HorizontalMerge { Val = Xml.MergeValue(value) }; }
        }

        public CellMerge VerticalMerge
        {
            get { return Xml.GetMerge(properties.VerticalMerge); }
            set { properties.VerticalMerge = value == CellMerge.None ? null : new VerticalMerge { Val = Xml.MergeValue(value) }; }
        }

        /// <summary>The cell has no margins of its own (no w:tcMar).</summary>
        public bool SamePaddingsAsTable
        {
            get { return properties.TableCellMargin == null; }
            set
            {
                if (value)
                {
                    properties.TableCellMargin = null;
                }
            }
        }

        public TextDirection TextDirection
        {
            get { return (TextDirection)Math.Max(0, Array.IndexOf(Xml.TextDirections, Xml.Value(properties.TextDirection, "val"))); }
            set
            {
                var direction = new DocumentFormat.OpenXml.Wordprocessing.TextDirection();
                Xml.SetValue(direction, "val", Xml.TextDirections[(int)value]);
                properties.TextDirection = value == TextDirection.Horizontal ? null : direction;
            }
        }

        /// <summary>Text wraps in the cell (no w:noWrap).</summary>
        public bool TextWrap
        {
            get { return !Xml.IsOn(properties.NoWrap); }
            set { properties.NoWrap = value ? null : new NoWrap(); }
        }

        public VerticalAlignment VerticalAlignment
        {
            get
            {
                string value = Xml.Value(properties.TableCellVerticalAlignment, "val");
                return value == "center" ? VerticalAlignment.Middle : value == "bottom" ? VerticalAlignment.Bottom : VerticalAlignment.Top;
            }
            set
            {
                properties.TableCellVerticalAlignment = value == VerticalAlignment.Top ? null : new TableCellVerticalAlignment
                {
                    Val = value == VerticalAlignment.Middle ? TableVerticalAlignmentValues.Center : TableVerticalAlignmentValues.Bottom
                };
            }
        }

        public Borders Borders => new Borders(properties);
    }

    public class Borders
    {
        private readonly TableCellProperties properties;

        internal Borders(TableCellProperties properties)
        {
            this.properties = properties;
        }

        public Border Top => new Border(() => properties.TableCellBorders?.TopBorder, () => Sides.TopBorder ?? (Sides.TopBorder = new TopBorder()));

        public Border Left => new Border(() => properties.TableCellBorders?.LeftBorder, () => Sides.LeftBorder ?? (Sides.LeftBorder = new LeftBorder()));

        public Border Bottom => new Border(() => properties.TableCellBorders?.BottomBorder, () => Sides.BottomBorder ?? (Sides.BottomBorder = new BottomBorder()));

        public Border Right => new Border(() => properties.TableCellBorders?.RightBorder, () => Sides.RightBorder ?? (Sides.RightBorder = new RightBorder()));

        private TableCellBorders Sides => properties.TableCellBorders ?? (properties.TableCellBorders = new TableCellBorders());
    }

    /// <summary>
    /// One side of a cell's borders (w:top, w:left, w:bottom, w:right of w:tcBorders). A side the cell does not set reads
    /// as Cleared and takes the table's border; setting Cleared removes it.
    /// </summary>
    public class Border
    {
        private readonly Func<BorderType> element;
        private readonly Func<BorderType> create;

        internal Border(Func<BorderType> element, Func<BorderType> create)
        {
            this.element = element;
            this.create = create;
        }

        public BorderStyle BorderType
        {
            get
            {
                string value = Xml.Value(element(), "val");
                int index = Array.IndexOf(Xml.BorderStyles, value == "nil" ? "none" : value);
                // A w:val outside Xml.BorderStyles, for instance a thin-thick or 3-D style, reads
                // as Single in this stub, whereas DocIO reports the matching BorderStyle member.
                return value == null ? BorderStyle.Cleared : index < 0 ? BorderStyle.Single : (BorderStyle)index;
            }
            set
            {
                if (value == BorderStyle.Cleared)
                {
                    element()?.Remove();
                }
                else
                {
                    Xml.SetValue(create(), "val", Xml.BorderStyles[(int)value]);
                }
            }
        }

        /// <summary>Line width in points (w:sz, eighths of a point).</summary>
        public float LineWidth
        {
            get { return (element()?.Size?.Value ?? 0) / 8f; }
            set { Side(value != 0).Size = (uint)Math.Round(value * 8); }
        }

        /// <summary>Space to the text in points (w:space).</summary>
        public float Space
        {
            get { return element()?.Space?.Value ?? 0; }
            set { Side(value != 0).Space = (uint)Math.Round(value); }
        }

        public bool Shadow
        {
            get { return element()?.Shadow?.Value ?? false; }
            set { Side(value).Shadow = value; }
        }

        /// <summary>The side to write to; a side the cell does not set is made only for a value other than the default.</summary>
        private BorderType Side(bool notDefault)
        {
            return element() ?? (notDefault ? create() : new TopBorder());
        }
    }

    /// <summary>
    /// Reading and writing the w: attributes and on/off children the formats are kept in.
    /// </summary>
    internal static class Xml
    {
        internal const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        internal static readonly string[] TextDirections = { "lrTb", "tbRl", "btLr", "lrTbV", "tbRlV", "tbLrV" };

        internal static readonly string[] BorderStyles =
            { "none", "single", "thick", "double", "dotted", "dashed", "dotDash", "dotDotDash", "triple", "dashSmallGap", "wave" };

        internal static string Value(OpenXmlElement element, string name)
        {
            return element?.GetAttributes().FirstOrDefault(attribute => attribute.LocalName == name && attribute.NamespaceUri == W).Value;
        }

        internal static void SetValue(OpenXmlElement element, string name, string value)
        {
            element.SetAttribute(new OpenXmlAttribute("w", name, W, value));
        }

        /// <summary>An on/off element is on when present with no value or a true one.</summary>
        internal static bool IsOn(OpenXmlElement element)
        {
            string value = Value(element, "val");
            return element != null && value != "0" && value != "false" && value != "off";
        }

        /// <summary>Replaces the parent's child of the element's type; null only removes it.</summary>
        internal static void Put<T>(OpenXmlCompositeElement parent, T child) where T : OpenXmlElement
        {
            foreach (var old in parent.Elements<T>().ToList())
            {
                old.Remove();
            }
            if (child != null)
            {
                parent.AddChild(child);
            }
        }

        internal static Color GetColor(Shading shading)
        {
            string fill = shading?.Fill?.Value;
            return string.IsNullOrEmpty(fill) || fill == "auto" ? Color.Empty : Color.FromArgb(int.Parse(fill, System.Globalization.NumberStyles.HexNumber) | unchecked((int)0xFF000000));
        }

        internal static Shading NewShading(Color color)
        {
            return color.IsEmpty ? null : new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = (color.ToArgb() & 0xFFFFFF).ToString("X6") };
        }

        internal static CellMerge GetMerge(OpenXmlElement merge)
        {
            return merge == null ? CellMerge.None : Value(merge, "val") == "restart" ? CellMerge.Start : CellMerge.Continue;
        }

        internal static MergedCellValues MergeValue(CellMerge merge)
        {
            return merge == CellMerge.Start ? MergedCellValues.Restart : MergedCellValues.Continue;
        }
    }
}
