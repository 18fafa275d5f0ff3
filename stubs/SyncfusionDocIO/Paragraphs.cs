// Replacement for DocIO's paragraphs and paragraph items (text ranges, comments and their marks, pictures), each holding its OpenXML run or properties.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using Wp = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;

namespace Syncfusion.DocIO.DLS
{
    public interface IWParagraph : IEntity
    {
        ParagraphItemCollection Items { get; }
        WParagraphFormat ParagraphFormat { get; }
        string Text { get; set; }
        IWTextRange AppendText(string text);
        IWPicture AppendPicture(Image image);
    }

    public class WParagraph : Entity, IWParagraph
    {
        internal WParagraph()
        {
            Items = new ParagraphItemCollection(this);
        }

        /// <summary>w:pPr of the paragraph.</summary>
        internal ParagraphProperties Properties = new ParagraphProperties();

        public ParagraphItemCollection Items { get; }

        public WParagraphFormat ParagraphFormat => new WParagraphFormat(Properties);

        public bool IsInCell => Owner is WTableCell;

        public override EntityType EntityType => EntityType.Paragraph;

        /// <summary>
        /// The text of the paragraph's text ranges; setting it leaves one text range with that text.
        /// </summary>
        public string Text
        {
            get { return string.Concat(Items.Items.OfType<WTextRange>().Select(range => range.Text)); }
            set
            {
                Items.Clear();
                AppendText(value);
            }
        }

        public IWTextRange AppendText(string text)
        {
            var range = new WTextRange(text);
            Items.Add(range);
            return range;
        }

        public IWPicture AppendPicture(Image image)
        {
            var picture = new WPicture();
            picture.LoadImage(image);
            Items.Add(picture);
            return picture;
        }

        protected override Entity CloneEntity()
        {
            var copy = new WParagraph { Properties = (ParagraphProperties)Properties.CloneNode(true) };
            Items.CopyTo(copy.Items);
            return copy;
        }
    }

    public class WParagraphFormat
    {
        private readonly ParagraphProperties properties;

        internal WParagraphFormat(ParagraphProperties properties)
        {
            this.properties = properties;
        }

        /// <summary>Space after the paragraph in points (w:spacing/@w:after, twips).</summary>
        public float AfterSpacing
        {
            get { return FromTwips(properties.SpacingBetweenLines?.After?.Value); }
            set { (properties.SpacingBetweenLines ?? (properties.SpacingBetweenLines = new SpacingBetweenLines())).After = ToTwips(value); }
        }

        /// <summary>Left indent in points (w:ind/@w:left, twips).</summary>
        public float LeftIndent
        {
            get { return FromTwips(properties.Indentation?.Left?.Value); }
            set { (properties.Indentation ?? (properties.Indentation = new Indentation())).Left = ToTwips(value); }
        }

        internal static float FromTwips(string value)
        {
            return string.IsNullOrEmpty(value) ? 0 : float.Parse(value, System.Globalization.CultureInfo.InvariantCulture) / 20;
        }

        internal static string ToTwips(float points)
        {
            return ((int)Math.Round(points * 20)).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class ParagraphItemCollection : EntityCollection
    {
        internal ParagraphItemCollection(WParagraph owner) : base(owner)
        {
        }

        public new ParagraphItem this[int index] => (ParagraphItem)Items[index];
    }

    public interface IParagraphItem : IEntity
    {
        WParagraph OwnerParagraph { get; }
    }

    public abstract class ParagraphItem : Entity, IParagraphItem
    {
        public WParagraph OwnerParagraph => Owner as WParagraph;
    }

    /// <summary>
    /// An element DocIO's callers never look into (bookmarks, fields, hyperlinks, other runs, body-level blocks): kept as XML and written back.
    /// </summary>
    internal class XmlEntity : ParagraphItem
    {
        internal OpenXmlElement Element;

        internal XmlEntity(OpenXmlElement element)
        {
            Element = element;
        }

        /// <summary>
        /// Bookmark ends, fields, hyperlinks and every other element kept as XML report Undefined
        /// in this stub. DocIO gives such items their own entity types and classes.
        /// </summary>
        public override EntityType EntityType => Element is BookmarkStart ? EntityType.BookmarkStart : EntityType.Undefined;

        protected override Entity CloneEntity() => new XmlEntity(Element.CloneNode(true));
    }

    /// <summary>
    /// Declares only ApplyCharacterFormat in this stub. DocIO's IWTextRange also exposes Text and
    /// CharacterFormat; here WTextRange keeps Text internal and has CharacterFormat on the class
    /// only.
    /// </summary>
    public interface IWTextRange : IParagraphItem
    {
        void ApplyCharacterFormat(WCharacterFormat format);
    }

    /// <summary>
    /// A run of text (w:r holding w:t, w:tab, w:br).
    /// </summary>
    public class WTextRange : ParagraphItem, IWTextRange
    {
        internal Run Run;

        internal WTextRange(Run run)
        {
            Run = run;
        }

        internal WTextRange(string text) : this(new Run())
        {
            Text = text;
        }

        public override EntityType EntityType => EntityType.TextRange;

        internal string Text
        {
            get
            {
                var text = new StringBuilder();
                foreach (OpenXmlElement child in Run.ChildElements)
                {
                    if (child is Text)
                    {
                        text.Append(child.InnerText);
                    }
                    else if (child is TabChar)
                    {
                        text.Append('\t');
                    }
                    else if (child is Break || child is CarriageReturn)
                    {
                        // A w:br inside the run becomes '\v' in this range's text in this stub.
                        // DocIO reads a w:br as its own Break item in the paragraph.
                        text.Append('\v');
                    }
                }
                return text.ToString();
            }
            set
            {
                Run.RemoveAllChildren<Text>();
                Run.RemoveAllChildren<TabChar>();
                Run.RemoveAllChildren<Break>();
                Run.RemoveAllChildren<CarriageReturn>();
                Run.AppendChild(new Text(value ?? string.Empty) { Space = SpaceProcessingModeValues.Preserve });
            }
        }

        public WCharacterFormat CharacterFormat => new WCharacterFormat(Run.RunProperties ?? (Run.RunProperties = new RunProperties()));

        public void ApplyCharacterFormat(WCharacterFormat format)
        {
            Run.RunProperties = (RunProperties)format.Properties.CloneNode(true);
        }

        protected override Entity CloneEntity() => new WTextRange((Run)Run.CloneNode(true));
    }

    /// <summary>
    /// Character formatting of a run (w:rPr).
    /// </summary>
    public class WCharacterFormat
    {
        internal readonly RunProperties Properties;

        internal WCharacterFormat(RunProperties properties)
        {
            Properties = properties;
        }
    }

    public enum CommentMarkType
    {
        CommentStart,
        CommentEnd
    }

    /// <summary>
    /// Start or end of a commented range (w:commentRangeStart, w:commentRangeEnd).
    /// </summary>
    public class WCommentMark : ParagraphItem
    {
        internal string CommentId;

        internal WCommentMark(CommentMarkType type, string commentId)
        {
            Type = type;
            CommentId = commentId;
        }

        public CommentMarkType Type { get; }

        public override EntityType EntityType => EntityType.CommentMark;

        protected override Entity CloneEntity() => new WCommentMark(Type, CommentId);
    }

    /// <summary>
    /// A comment: its reference run in the paragraph (w:commentReference) and its body from the comments part.
    /// </summary>
    public class WComment : ParagraphItem
    {
        internal string CommentId;

        /// <summary>w:comment without its paragraphs (author, initials, date).</summary>
        internal Comment Header;

        internal Run ReferenceRun;

        internal WComment(string commentId, Comment header, Run referenceRun)
        {
            CommentId = commentId;
            Header = header;
            ReferenceRun = referenceRun;
            TextBody = new WTextBody();
            new EntityCollection(this).Add(TextBody);
        }

        public WTextBody TextBody { get; }

        public WCommentFormat Format => new WCommentFormat(Header);

        public override EntityType EntityType => EntityType.Comment;

        /// <summary>
        /// Replaces the items between the comment's start and end marks with one text range formatted as the first of them; a
        /// comment without marks in its paragraph gets marks around the new text, just before the comment.
        /// </summary>
        public void ReplaceCommentedItems(string text)
        {
            ParagraphItemCollection items = OwnerParagraph.Items;
            var marks = items.Items.OfType<WCommentMark>().Where(mark => mark.CommentId == CommentId).ToList();
            var start = marks.FirstOrDefault(mark => mark.Type == CommentMarkType.CommentStart);
            var end = marks.FirstOrDefault(mark => mark.Type == CommentMarkType.CommentEnd);
            int index;
            var range = new WTextRange(text);
            if (start != null && end != null && items.IndexOf(start) < items.IndexOf(end))
            {
                var format = (start.NextSibling as WTextRange)?.CharacterFormat;
                if (format != null)
                {
                    range.ApplyCharacterFormat(format);
                }
                while (start.NextSibling != end)
                {
                    items.Remove(start.NextSibling);
                }
                index = items.IndexOf(start) + 1;
            }
            else
            {
                index = items.IndexOf(this);
                items.Insert(index, new WCommentMark(CommentMarkType.CommentStart, CommentId));
                items.Insert(index + 1, new WCommentMark(CommentMarkType.CommentEnd, CommentId));
                index++;
            }
            items.Insert(index, range);
        }

        protected override Entity CloneEntity()
        {
            var copy = new WComment(CommentId, (Comment)Header.CloneNode(true), (Run)ReferenceRun.CloneNode(true));
            TextBody.ChildEntities.CopyTo(copy.TextBody.ChildEntities);
            return copy;
        }
    }

    public class WCommentFormat
    {
        private readonly Comment header;

        internal WCommentFormat(Comment header)
        {
            this.header = header;
        }

        /// <summary>
        /// Read-only in this stub, as is UserInitials. DocIO's WCommentFormat lets both be set.
        /// </summary>
        public string User => header.Author?.Value;

        public string UserInitials => header.Initials?.Value;
    }

    public interface IWPicture : IParagraphItem
    {
        /// <summary>
        /// Width and Height have only getters in this stub, while DocIO's IWPicture lets them be
        /// set. Here the shown size changes only through WidthScale and HeightScale.
        /// </summary>
        float Width { get; }
        float Height { get; }
        float WidthScale { get; set; }
        float HeightScale { get; set; }
        void LoadImage(Image image);
    }

    /// <summary>
    /// A picture run (w:r/w:drawing). Width and Height are the picture's own size in points; the shown size is that times the
    /// scale percentages.
    /// </summary>
    public class WPicture : ParagraphItem, IWPicture
    {
        internal Run Run;

        /// <summary>PNG bytes of a loaded image; null while the picture still shows the image of its origin document.</summary>
        internal byte[] ImageData;

        internal WPicture(Run run)
        {
            Run = run;
            var extent = run.Descendants<Wp.Extent>().FirstOrDefault();
            Width = (extent?.Cx?.Value ?? 0) / EmuPerPoint;
            Height = (extent?.Cy?.Value ?? 0) / EmuPerPoint;
            WidthScale = HeightScale = 100;
        }

        internal WPicture() : this(new Run(new Drawing(NewInlineXml)))
        {
        }

        internal const float EmuPerPoint = 12700;

        public float Width { get; private set; }

        public float Height { get; private set; }

        public float WidthScale { get; set; }

        public float HeightScale { get; set; }

        public override EntityType EntityType => EntityType.Picture;

        public void LoadImage(Image image)
        {
            using (var stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Png);
                ImageData = stream.ToArray();
            }
            Width = image.Width * 72f / image.HorizontalResolution;
            Height = image.Height * 72f / image.VerticalResolution;
            WidthScale = HeightScale = 100;
        }

        protected override Entity CloneEntity()
        {
            return new WPicture((Run)Run.CloneNode(true))
            {
                Width = Width, Height = Height, WidthScale = WidthScale, HeightScale = HeightScale, ImageData = ImageData
            };
        }

        /// <summary>
        /// The run as saved: extents set from size and scale.
        /// </summary>
        internal Run ToRun()
        {
            var run = (Run)Run.CloneNode(true);
            long cx = (long)Math.Round(Width * WidthScale / 100 * EmuPerPoint);
            long cy = (long)Math.Round(Height * HeightScale / 100 * EmuPerPoint);
            foreach (var extent in run.Descendants<Wp.Extent>())
            {
                extent.Cx = cx;
                extent.Cy = cy;
            }
            foreach (var extents in run.Descendants<A.Extents>())
            {
                extents.Cx = cx;
                extents.Cy = cy;
            }
            return run;
        }

        private const string NewInlineXml =
            "<w:drawing xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\">" +
            "<wp:inline xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\">" +
            "<wp:extent cx=\"0\" cy=\"0\"/><wp:docPr id=\"1\" name=\"Picture\"/>" +
            "<a:graphic xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\">" +
            "<a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">" +
            "<pic:pic xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">" +
            "<pic:nvPicPr><pic:cNvPr id=\"0\" name=\"image.png\"/><pic:cNvPicPr/></pic:nvPicPr>" +
            "<pic:blipFill><a:blip xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" r:embed=\"\"/>" +
            "<a:stretch><a:fillRect/></a:stretch></pic:blipFill>" +
            "<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"0\" cy=\"0\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr>" +
            "</pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing>";
    }
}
