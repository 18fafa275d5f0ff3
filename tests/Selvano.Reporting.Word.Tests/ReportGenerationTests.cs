/*
 * Each test builds a Word template, runs it through Program.Publish with a new store from
 * Program.CreateStore, and inspects what comes back. The two out flags report whether generation
 * and saving succeeded, and the returned object is the saved report. Paragraphs reads that
 * report's "reportdata" content with the Open XML SDK and returns the text of its body paragraphs.
 * The cases cover tag replacement, a loop with nothing to repeat, a missing object, output format
 * 1, and section boundaries around a table.
 */
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Selvano.DataServer;
using Selvano.ReportHostExample;
using Xunit;

namespace Selvano.Reporting.Word.Tests
{
    /// <summary>
    /// Server-side report generation: 011's Manager run by the data server host on a template held by the stand-in
    /// data server, and the report it saves back there.
    /// </summary>
    public class ReportGenerationTests
    {
        /// <summary>
        /// Every call gets a store that holds only this template, so no test sees another test's
        /// report. The default format 0 is the one the passing tests use, and 1 is the one expected
        /// to fail.
        /// </summary>
        private static StoredObject Publish(byte[] template, out bool generated, out bool saved, int reportFileFormatId = 0)
        {
            return Program.Publish(Program.CreateStore(template), out generated, out saved, reportFileFormatId);
        }

        /// <summary>
        /// Opens the report read-only and returns the text of each direct child paragraph of the
        /// body, in order, so paragraphs nested in tables are left out. hasComments is true
        /// whenever a comments part exists at all.
        /// </summary>
        private static string[] Paragraphs(StoredObject report, out bool hasComments)
        {
            using (var document = WordprocessingDocument.Open(new MemoryStream(report.BinaryAttributes["reportdata"].Content), false))
            {
                hasComments = document.MainDocumentPart.WordprocessingCommentsPart != null;
                return document.MainDocumentPart.Document.Body.Elements<Paragraph>().Select(p => p.InnerText).ToArray();
            }
        }

        [Fact]
        public void TagsAreReplacedByTheObjectsValuesAndTheReportIsSavedBack()
        {
            bool generated, saved, hasComments;
            var report = Publish(Program.ExampleTemplate(), out generated, out saved);

            Assert.True(generated);
            Assert.True(saved);
            // Each tag in the example template is replaced by its object's value, and no comments
            // part is left in the output.
            Assert.Equal(new[] { "Scorecard: Acme scorecard", "- Revenue: 1200", "- Margin: 18" }, Paragraphs(report, out hasComments));
            Assert.False(hasComments);
            Assert.Equal("Monthly", report.Attributes["category"]);
            Assert.Equal("report.Docx", report.BinaryAttributes["reportdata"].FileName);
        }

        [Fact]
        public void ALoopOverNoObjectsLeavesOutItsBody()
        {
            bool generated, saved, hasComments;
            // "Query=," selects no objects, so the loop's tag paragraphs and its body are dropped.
            // "After" shares a paragraph with the end tag and survives without the tag, so four
            // paragraphs in give two out.
            var report = Publish(new TemplateBuilder()
                .Paragraph().Text("Before")
                .Paragraph().Tag("SELVANOForEach; LoopType=SelectedObjects; Query=,; VariableName=m", "[for each]")
                .Paragraph().Tag("SELVANOProperty; FullId={m}; PropertyName=Name", "[name]")
                .Paragraph().Tag("SELVANOForEachEnd", "[end]").Text("After")
                .ToArray(), out generated, out saved);

            Assert.True(generated);
            Assert.Equal(new[] { "Before", "After" }, Paragraphs(report, out hasComments));
        }

        [Fact]
        public void AMissingObjectFailsTheGeneration()
        {
            bool generated, saved;
            // Because the referenced object does not exist in the store, nothing is saved and
            // Publish returns null.
            var report = Publish(new TemplateBuilder()
                .Paragraph().Text("Owner: ").Tag("SELVANOProperty; FullId=UM.404; PropertyName=Name", "[owner]")
                .ToArray(), out generated, out saved);

            Assert.False(generated);
            Assert.False(saved);
            Assert.Null(report);
        }

        [Fact]
        public void PdfOutputIsAnUnsupportedFormat()
        {
            bool generated, saved;
            Publish(Program.ExampleTemplate(), out generated, out saved, 1);

            Assert.False(generated);
        }

        [Fact]
        public void TheLastParagraphAndTheLeadingTableOfASectionStayInTheirSections()
        {
            // The stream is opened for editing, so the changes are written back to it when the
            // document is disposed; template.ToArray() must therefore come after the using block.
            var template = new MemoryStream();
            var built = new TemplateBuilder().Paragraph().Text("A").Paragraph().Text("B").Paragraph().Text("C").ToArray();
            template.Write(built, 0, built.Length);
            using (var document = WordprocessingDocument.Open(template, true))
            {
                var paragraphs = document.MainDocumentPart.Document.Body.Elements<Paragraph>().ToList();
                // Section properties on B make it the last paragraph of the first section. The
                // table inserted before C becomes the first element of the second section.
                paragraphs[1].ParagraphProperties = new ParagraphProperties(new SectionProperties());
                paragraphs[2].InsertBeforeSelf(new Table(new TableRow(new TableCell(new Paragraph(new Run(new Text("T")))))));
            }

            bool generated, saved;
            var report = Publish(template.ToArray(), out generated, out saved);

            Assert.True(generated);
            // The body's own trailing SectionProperties is filtered out, so only content elements
            // are compared.
            using (var document = WordprocessingDocument.Open(new MemoryStream(report.BinaryAttributes["reportdata"].Content), false))
            {
                // "|" marks the paragraph that ends the first section.
                Assert.Equal(new[] { "A", "B|", "T", "C" }, document.MainDocumentPart.Document.Body.ChildElements.Where(e => !(e is SectionProperties))
                    .Select(e => e.InnerText + (e.GetFirstChild<ParagraphProperties>()?.SectionProperties != null ? "|" : "")));
            }
        }
    }
}
