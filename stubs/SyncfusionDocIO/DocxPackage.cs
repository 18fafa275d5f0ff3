// Reads a .docx into the DocIO replacement's entity tree and writes the tree back to .docx, with DocumentFormat.OpenXml.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Wp = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;

namespace Syncfusion.DocIO.DLS
{
    internal static class DocxPackage
    {
        private const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        /// <summary>
        /// Splits the body into sections at each paragraph that carries a w:sectPr; the package stays open so parts can be
        /// copied from it on saving.
        /// </summary>
        internal static void Read(WordDocument document, Stream stream)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            var package = WordprocessingDocument.Open(copy, false);
            document.Package = package;
            // Only the title is taken from the package's core properties. Syncfusion's loader also
            // fills the other built-in properties, such as author and subject.
            document.BuiltinDocumentProperties.Title = package.PackageProperties.Title;

            var comments = new Dictionary<string, Comment>();
            foreach (var comment in package.MainDocumentPart.WordprocessingCommentsPart?.Comments?.Elements<Comment>() ?? Enumerable.Empty<Comment>())
            {
                comments[comment.Id?.Value ?? string.Empty] = comment;
            }

            var reader = new Reader(document, comments);
            var section = new WSection { Origin = document };
            foreach (var child in package.MainDocumentPart.Document.Body.ChildElements)
            {
                // Section properties are kept only as raw XML copies. Headers and footers
                // therefore stay in the source package, reachable only through the reference ids
                // in these copies, and Writer.Fix re-links those ids on saving. Syncfusion instead
                // loads headers and footers into each section's HeadersFooters.
                if (child is SectionProperties)
                {
                    section.Properties = (SectionProperties)child.CloneNode(true);
                    continue;
                }
                section.Body.ChildEntities.Add(reader.Block(child));
                var sectionBreak = (child as Paragraph)?.ParagraphProperties?.SectionProperties;
                if (sectionBreak != null)
                {
                    section.Properties = (SectionProperties)sectionBreak.CloneNode(true);
                    document.Sections.Add(section);
                    section = new WSection { Origin = document };
                }
            }
            if (section.Body.ChildEntities.Count > 0 || document.Sections.Count == 0)
            {
                document.Sections.Add(section);
            }
        }

        internal static void Write(WordDocument document, Stream stream)
        {
            using (var package = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
            {
                var main = package.AddMainDocumentPart();
                var source = document.StyleSource?.Package?.MainDocumentPart;
                main.Document = source != null ? (Document)source.Document.CloneNode(false) : new Document();
                if (source != null)
                {
                    var shared = new OpenXmlPart[]
                    {
                        source.StyleDefinitionsPart, source.NumberingDefinitionsPart, source.FontTablePart, source.ThemePart,
                        source.DocumentSettingsPart, source.FootnotesPart, source.EndnotesPart
                    };
                    foreach (var part in shared.Where(part => part != null))
                    {
                        main.AddPart(part);
                    }
                }

                var writer = new Writer(main);
                var body = main.Document.AppendChild(new Body());
                var sections = document.Sections.Items.Cast<WSection>().ToList();
                foreach (var section in sections)
                {
                    foreach (Entity entity in section.Body.ChildEntities.Items)
                    {
                        body.AppendChild(writer.Block(entity));
                    }
                    var properties = writer.Fix((SectionProperties)section.Properties.CloneNode(true), section.Origin);
                    if (section == sections.Last())
                    {
                        body.AppendChild(properties);
                    }
                    else
                    {
                        var last = body.LastChild as Paragraph ?? body.AppendChild(new Paragraph());
                        (last.ParagraphProperties ?? (last.ParagraphProperties = new ParagraphProperties())).SectionProperties = properties;
                    }
                }

                writer.Finish(body);
                if (writer.Comments.Count > 0)
                {
                    main.AddNewPart<WordprocessingCommentsPart>().Comments = new Comments(writer.Comments);
                }
                if (document.BuiltinDocumentProperties.Title != null)
                {
                    package.PackageProperties.Title = document.BuiltinDocumentProperties.Title;
                }
            }
        }

        private class Reader
        {
            private readonly WordDocument document;
            private readonly Dictionary<string, Comment> comments;

            internal Reader(WordDocument document, Dictionary<string, Comment> comments)
            {
                this.document = document;
                this.comments = comments;
            }

            internal Entity Block(OpenXmlElement element)
            {
                var paragraph = element as Paragraph;
                var table = element as Table;
                return paragraph != null ? Paragraph(paragraph) : table != null ? Table(table) : Item(element);
            }

            private WParagraph Paragraph(Paragraph element)
            {
                var paragraph = new WParagraph { Origin = document };
                if (element.ParagraphProperties != null)
                {
                    paragraph.Properties = (ParagraphProperties)element.ParagraphProperties.CloneNode(true);
                    paragraph.Properties.SectionProperties = null;
                }
                foreach (var child in element.ChildElements.Where(child => !(child is ParagraphProperties)))
                {
                    paragraph.Items.Add(Item(child));
                }
                return paragraph;
            }

            private Entity Item(OpenXmlElement element)
            {
                Entity item;
                var run = element as Run;
                var reference = run?.GetFirstChild<CommentReference>();
                if (reference != null)
                {
                    string id = reference.Id?.Value ?? string.Empty;
                    Comment body;
                    comments.TryGetValue(id, out body);
                    var header = (Comment)(body?.CloneNode(false) ?? new Comment { Id = id });
                    var comment = new WComment(id, header, (Run)run.CloneNode(true));
                    foreach (var child in body?.ChildElements ?? Enumerable.Empty<OpenXmlElement>())
                    {
                        comment.TextBody.ChildEntities.Add(Block(child));
                    }
                    item = comment;
                }
                else if (run != null && run.GetFirstChild<Drawing>()?.Descendants<A.Blip>().Any() == true)
                {
                    item = new WPicture((Run)run.CloneNode(true));
                }
                else if (run != null && run.ChildElements.All(child => child is RunProperties || child is Text || child is TabChar || child is Break ||
                                                                        child is CarriageReturn || child is LastRenderedPageBreak))
                {
                    item = new WTextRange((Run)run.CloneNode(true));
                }
                else if (element is CommentRangeStart)
                {
                    item = new WCommentMark(CommentMarkType.CommentStart, ((CommentRangeStart)element).Id?.Value);
                }
                else if (element is CommentRangeEnd)
                {
                    item = new WCommentMark(CommentMarkType.CommentEnd, ((CommentRangeEnd)element).Id?.Value);
                }
                else
                {
                    // Anything else is kept only as a raw XML copy inside an XmlEntity. This
                    // includes bookmarks, fields, hyperlinks, content controls and runs with other
                    // children. Syncfusion's reader turns these into entity types of their own,
                    // such as BookmarkStart or WField.
                    item = new XmlEntity(element.CloneNode(true));
                }
                item.Origin = document;
                return item;
            }

            /// <summary>
            /// A cell spanning n grid columns becomes a merge start and n - 1 continuing cells, as DocIO's callers expect.
            /// </summary>
            private WTable Table(Table element)
            {
                var table = new WTable { Origin = document, Grid = (TableGrid)element.GetFirstChild<TableGrid>()?.CloneNode(true) };
                table.Properties = (TableProperties)element.GetFirstChild<TableProperties>()?.CloneNode(true) ?? new TableProperties();
                var columns = table.Grid?.Elements<GridColumn>().Select(column => WParagraphFormat.FromTwips(column.Width?.Value)).ToList() ?? new List<float>();
                foreach (var rowElement in element.Elements<TableRow>())
                {
                    var row = new WTableRow { Origin = document };
                    row.Properties = (TableRowProperties)rowElement.TableRowProperties?.CloneNode(true) ?? row.Properties;
                    row.Exceptions = (TablePropertyExceptions)rowElement.TablePropertyExceptions?.CloneNode(true) ?? row.Exceptions;
                    table.Rows.Add(row);
                    int column = 0;
                    foreach (var cellElement in rowElement.Elements<TableCell>())
                    {
                        var cell = new WTableCell { Origin = document };
                        cell.Properties = (TableCellProperties)cellElement.TableCellProperties?.CloneNode(true) ?? cell.Properties;
                        int span = cell.Properties.GridSpan?.Val?.Value ?? 1;
                        cell.Properties.GridSpan = null;
                        var width = cell.Properties.TableCellWidth;
                        cell.Width = width?.Type?.Value == TableWidthUnitValues.Dxa ? WParagraphFormat.FromTwips(width.Width?.Value)
                                                                                     : columns.Skip(column).Take(span).Sum();
                        cell.Width /= span;
                        column += span;
                        foreach (var child in cellElement.ChildElements.Where(child => !(child is TableCellProperties)))
                        {
                            cell.ChildEntities.Add(Block(child));
                        }
                        row.Cells.Add(cell);
                        if (span > 1)
                        {
                            cell.CellFormat.HorizontalMerge = CellMerge.Start;
                            for (int i = 1; i < span; i++)
                            {
                                var merged = new WTableCell { Origin = document, Width = cell.Width, Properties = (TableCellProperties)cell.Properties.CloneNode(true) };
                                merged.CellFormat.HorizontalMerge = CellMerge.Continue;
                                merged.AddParagraph();
                                row.Cells.Add(merged);
                            }
                        }
                    }
                }
                return table;
            }
        }

        private class Writer
        {
            private readonly MainDocumentPart main;
            private readonly Dictionary<(MainDocumentPart, string), string> relationships = new Dictionary<(MainDocumentPart, string), string>();
            private readonly Dictionary<string, string> openComments = new Dictionary<string, string>();
            private int nextCommentId;

            internal readonly List<Comment> Comments = new List<Comment>();

            internal Writer(MainDocumentPart main)
            {
                this.main = main;
            }

            internal OpenXmlElement Block(Entity entity)
            {
                var paragraph = entity as WParagraph;
                if (paragraph != null)
                {
                    var element = new Paragraph();
                    if (paragraph.Properties.HasChildren || paragraph.Properties.HasAttributes)
                    {
                        element.AppendChild(Fix((ParagraphProperties)paragraph.Properties.CloneNode(true), paragraph.Origin));
                    }
                    foreach (Entity item in paragraph.Items.Items)
                    {
                        element.AppendChild(Item(item));
                    }
                    return element;
                }
                var table = entity as WTable;
                return table != null ? Table(table) : Item(entity);
            }

            private OpenXmlElement Item(Entity item)
            {
                var range = item as WTextRange;
                if (range != null)
                {
                    return Fix(range.Run.CloneNode(true), item.Origin);
                }
                var mark = item as WCommentMark;
                if (mark != null)
                {
                    string id = CommentId(mark.CommentId, mark.Type == CommentMarkType.CommentStart);
                    return mark.Type == CommentMarkType.CommentStart ? (OpenXmlElement)new CommentRangeStart { Id = id } : new CommentRangeEnd { Id = id };
                }
                var comment = item as WComment;
                if (comment != null)
                {
                    string id = CommentId(comment.CommentId, false);
                    openComments.Remove(comment.CommentId ?? string.Empty);
                    var element = (Comment)comment.Header.CloneNode(false);
                    element.Id = id;
                    foreach (Entity block in comment.TextBody.ChildEntities.Items)
                    {
                        element.AppendChild(Block(block));
                    }
                    if (!element.HasChildren)
                    {
                        element.AppendChild(new Paragraph());
                    }
                    Comments.Add(element);
                    var reference = (Run)Fix(comment.ReferenceRun.CloneNode(true), item.Origin);
                    reference.GetFirstChild<CommentReference>().Id = id;
                    return reference;
                }
                var picture = item as WPicture;
                if (picture != null)
                {
                    var run = picture.ToRun();
                    string image = null;
                    if (picture.ImageData != null)
                    {
                        var part = main.AddImagePart(ImagePartType.Png);
                        part.FeedData(new MemoryStream(picture.ImageData));
                        image = main.GetIdOfPart(part);
                        run.Descendants<A.Blip>().ToList().ForEach(blip => blip.Embed = null);
                    }
                    Fix(run, item.Origin);
                    run.Descendants<A.Blip>().ToList().ForEach(blip => blip.Embed = blip.Embed ?? image);
                    return run;
                }
                return Fix(((XmlEntity)item).Element.CloneNode(true), item.Origin);
            }

            /// <summary>
            /// New comment ids in document order: a range start opens a new id, its end and its comment take it up, so copies of
            /// one comment (loops) get ids of their own.
            /// </summary>
            private string CommentId(string oldId, bool start)
            {
                string key = oldId ?? string.Empty;
                string id;
                if (start || !openComments.TryGetValue(key, out id))
                {
                    id = (nextCommentId++).ToString();
                    openComments[key] = id;
                }
                return id;
            }

            private Table Table(WTable table)
            {
                var element = new Table(Fix((TableProperties)table.Properties.CloneNode(true), table.Origin));
                var firstRow = table.Rows.Items.Cast<WTableRow>().FirstOrDefault();
                element.AppendChild((TableGrid)table.Grid?.CloneNode(true) ?? new TableGrid(
                    (firstRow?.Cells.Items.Cast<WTableCell>() ?? Enumerable.Empty<WTableCell>()).Select(cell => new GridColumn { Width = WParagraphFormat.ToTwips(cell.Width) })));
                foreach (WTableRow row in table.Rows.Items)
                {
                    var rowElement = element.AppendChild(new TableRow());
                    if (row.Exceptions.HasChildren)
                    {
                        rowElement.AppendChild(Fix((TablePropertyExceptions)row.Exceptions.CloneNode(true), row.Origin));
                    }
                    if (row.Properties.HasChildren)
                    {
                        rowElement.AppendChild(Fix((TableRowProperties)row.Properties.CloneNode(true), row.Origin));
                    }
                    foreach (WTableCell cell in row.Cells.Items)
                    {
                        var properties = Fix((TableCellProperties)cell.Properties.CloneNode(true), cell.Origin);
                        properties.TableCellWidth = new TableCellWidth { Width = WParagraphFormat.ToTwips(cell.Width), Type = TableWidthUnitValues.Dxa };
                        var cellElement = rowElement.AppendChild(new TableCell(properties));
                        foreach (Entity block in cell.ChildEntities.Items)
                        {
                            cellElement.AppendChild(Block(block));
                        }
                        if (!(cellElement.LastChild is Paragraph))
                        {
                            cellElement.AppendChild(new Paragraph());
                        }
                    }
                    if (!rowElement.Elements<TableCell>().Any())
                    {
                        rowElement.AppendChild(new TableCell(new Paragraph()));
                    }
                }
                return element;
            }

            /// <summary>
            /// Points the element's relationship ids (images, headers, links) at copies in this package of what they name in the
            /// origin's package.
            /// </summary>
            internal T Fix<T>(T element, WordDocument origin) where T : OpenXmlElement
            {
                var source = origin?.Package?.MainDocumentPart;
                if (source == null)
                {
                    return element;
                }
                foreach (var node in new[] { (OpenXmlElement)element }.Concat(element.Descendants()))
                {
                    foreach (var attribute in node.GetAttributes().Where(attribute => attribute.NamespaceUri == R).ToList())
                    {
                        string id = Relationship(source, attribute.Value);
                        if (id != null)
                        {
                            node.SetAttribute(new OpenXmlAttribute(attribute.Prefix, attribute.LocalName, R, id));
                        }
                    }
                }
                return element;
            }

            private string Relationship(MainDocumentPart source, string oldId)
            {
                var key = (source, oldId);
                string id;
                if (relationships.TryGetValue(key, out id))
                {
                    return id;
                }
                var part = source.Parts.Where(pair => pair.RelationshipId == oldId).Select(pair => pair.OpenXmlPart).FirstOrDefault();
                var link = source.HyperlinkRelationships.FirstOrDefault(relationship => relationship.Id == oldId);
                var external = source.ExternalRelationships.FirstOrDefault(relationship => relationship.Id == oldId);
                if (part != null)
                {
                    id = main.GetIdOfPart(main.AddPart(part));
                }
                else if (link != null)
                {
                    id = main.AddHyperlinkRelationship(link.Uri, link.IsExternal).Id;
                }
                else if (external != null)
                {
                    id = main.AddExternalRelationship(external.RelationshipType, external.Uri).Id;
                }
                relationships[key] = id;
                return id;
            }

            /// <summary>
            /// Drops range marks whose comment was not written and the repeats of a bookmark (loops), and numbers the drawings
            /// anew.
            /// </summary>
            internal void Finish(Body body)
            {
                var written = new HashSet<string>(Comments.Select(comment => comment.Id.Value));
                foreach (var start in body.Descendants<CommentRangeStart>().Where(mark => !written.Contains(mark.Id.Value)).ToList())
                {
                    start.Remove();
                }
                foreach (var end in body.Descendants<CommentRangeEnd>().Where(mark => !written.Contains(mark.Id.Value)).ToList())
                {
                    end.Remove();
                }
                var names = new HashSet<string>();
                var dropped = new HashSet<string>();
                foreach (var mark in body.Descendants().Where(node => node is BookmarkStart || node is BookmarkEnd).ToList())
                {
                    var start = mark as BookmarkStart;
                    string id = Xml.Value(mark, "id");
                    if (start != null && !names.Add(start.Name?.Value ?? string.Empty))
                    {
                        dropped.Add(id);
                        mark.Remove();
                    }
                    else if (start == null && dropped.Remove(id))
                    {
                        mark.Remove();
                    }
                }
                uint drawing = 1;
                foreach (var properties in body.Descendants<Wp.DocProperties>())
                {
                    properties.Id = drawing++;
                }
            }
        }
    }
}
