// Reads and writes the stand-in's documents as .docx with DocumentFormat.OpenXml: paragraphs of text and comments anchored to ranges.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using WordComment = Microsoft.Office.Interop.Word.Comment;
using WordDocument = Microsoft.Office.Interop.Word.Document;

namespace WordHost
{
    internal static class DocxFile
    {
        public static void Load(string path, WordDocument document)
        {
            var starts = new Dictionary<string, int>();
            var ends = new Dictionary<string, int>();
            var text = document.Text;
            text.Clear();
            document.CommentList.Clear();
            using (var package = WordprocessingDocument.Open(path, false))
            {
                var mainPart = package.MainDocumentPart;
                var paragraphs = 0;
                // Only paragraph breaks, text, tabs and comment range marks are read. Formatting,
                // breaks, images and the cell structure of tables are dropped, unlike Word, which
                // keeps them when it opens a .docx.
                foreach (var element in mainPart.Document.Body.Descendants())
                {
                    if (element is Paragraph && paragraphs++ > 0)
                    {
                        text.Append('\n');
                    }
                    else if (element is Text)
                    {
                        text.Append(((Text)element).Text);
                    }
                    else if (element is TabChar)
                    {
                        text.Append('\t');
                    }
                    else if (element is CommentRangeStart)
                    {
                        starts[((CommentRangeStart)element).Id.Value] = text.Length;
                    }
                    else if (element is CommentRangeEnd)
                    {
                        ends[((CommentRangeEnd)element).Id.Value] = text.Length;
                    }
                }

                var commentsPart = mainPart.WordprocessingCommentsPart;
                if (commentsPart == null || commentsPart.Comments == null)
                {
                    return;
                }
                foreach (var comment in commentsPart.Comments.Elements<Comment>())
                {
                    var id = comment.Id.Value;
                    int start, end;
                    if (!starts.TryGetValue(id, out start))
                    {
                        start = ends.TryGetValue(id, out end) ? end : 0;
                    }
                    if (!ends.TryGetValue(id, out end))
                    {
                        end = start;
                    }
                    var commentText = string.Join("\n", comment.Elements<Paragraph>().Select(p => p.InnerText));
                    document.CommentList.Add(new WordComment(document, start, end, commentText)
                    {
                        Author = comment.Author != null ? comment.Author.Value : string.Empty,
                        Initial = comment.Initials != null ? comment.Initials.Value : string.Empty
                    });
                }
            }
        }

        public static void Save(WordDocument document, string path)
        {
            var comments = document.Comments.ToList();
            // The package is built in memory and written in one go: on Mono a package created on the file is written
            // there first with empty parts, which a reader may find until the package is closed.
            var stream = new MemoryStream();
            using (var package = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
            {
                var mainPart = package.AddMainDocumentPart();
                var body = new Body();
                mainPart.Document = new Document(body);
                var commentsPart = mainPart.AddNewPart<WordprocessingCommentsPart>();
                commentsPart.Comments = new Comments();
                for (var i = 0; i < comments.Count; i++)
                {
                    // Ids are renumbered from 0 in list order on each save, and every comment gets
                    // the current time as its date. Word, unlike this stub, keeps a comment's own
                    // date.
                    var comment = new Comment
                    {
                        Id = Id(i),
                        Author = comments[i].Author,
                        Initials = comments[i].Initial,
                        Date = DateTime.Now
                    };
                    // Comment bodies and document text are written as plain unformatted runs, one
                    // paragraph per line. No styles, settings or other parts are added to the
                    // package.
                    comment.Append(comments[i].Range.Text.Split('\n').Select(line => new Paragraph(new Run(new Text(line) { Space = SpaceProcessingModeValues.Preserve }))));
                    commentsPart.Comments.Append(comment);
                }

                var text = document.Text.ToString();
                var paragraphStart = 0;
                foreach (var line in text.Split('\n'))
                {
                    var paragraphEnd = paragraphStart + line.Length;
                    var paragraph = new Paragraph();
                    var points = comments.SelectMany(c => new[] { c.ScopeStart, c.ScopeEnd })
                        .Where(p => p >= paragraphStart && p <= paragraphEnd)
                        .Concat(new[] { paragraphStart, paragraphEnd }).Distinct().OrderBy(p => p).ToList();
                    for (var k = 0; k < points.Count; k++)
                    {
                        var point = points[k];
                        for (var i = 0; i < comments.Count; i++)
                        {
                            if (comments[i].ScopeEnd == point && comments[i].ScopeStart < point)
                            {
                                AppendEnd(paragraph, i);
                            }
                        }
                        for (var i = 0; i < comments.Count; i++)
                        {
                            if (comments[i].ScopeStart == point)
                            {
                                paragraph.Append(new CommentRangeStart { Id = Id(i) });
                                if (comments[i].ScopeEnd == point)
                                {
                                    AppendEnd(paragraph, i);
                                }
                            }
                        }
                        if (k + 1 < points.Count && points[k + 1] > point)
                        {
                            paragraph.Append(new Run(new Text(text.Substring(point, points[k + 1] - point)) { Space = SpaceProcessingModeValues.Preserve }));
                        }
                    }
                    body.Append(paragraph);
                    paragraphStart = paragraphEnd + 1;
                }
                mainPart.Document.Save();
                commentsPart.Comments.Save();
            }
            File.WriteAllBytes(path, stream.ToArray());
        }

        private static void AppendEnd(Paragraph paragraph, int index)
        {
            paragraph.Append(new CommentRangeEnd { Id = Id(index) });
            paragraph.Append(new Run(new CommentReference { Id = Id(index) }));
        }

        private static string Id(int index)
        {
            return index.ToString(CultureInfo.InvariantCulture);
        }
    }
}
