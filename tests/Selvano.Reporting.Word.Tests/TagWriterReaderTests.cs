/*
 * Tags are written into a document by TagWriter and read back by a TagReader that starts at the
 * document start and numbers tags from 1 in document order. The constructor creates a document
 * whose text begins "Report: " and attaches a writer to it. CurrentTag gives the tag under the
 * reader's position, and NextTag advances to the following one, returning null after the last.
 * Tests check the definitions read back, the visible tag text left in Content.Text, and what
 * rewriting, saving or removing does to both.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.Word;
using Selvano.Reporting.Word.AddIn;
using Selvano.Reporting.Word.BusinessLogic.Tag;
using Xunit;

namespace Selvano.Reporting.Word.Tests
{
    /// <summary>
    /// Tags written by the add-in's TagWriter into a document and read back by its TagReader, as the
    /// Insert and Edit panes do.
    /// </summary>
    public class TagWriterReaderTests
    {
        private readonly Document document;
        private readonly TagWriter writer;

        public TagWriterReaderTests()
        {
            var application = new Application();
            // Every opened document is given a Window through this callback, so ActiveWindow and
            // its Selection exist for both the writer and the reader.
            application.OpenWindow = opened => new Window(opened, null);
            document = application.Documents.Add();
            // Tags are appended after this text, which is why the text assertions begin with
            // "Report: ".
            document.ActiveWindow.Selection.TypeText("Report: ");
            writer = new TagWriter(document);
        }

        private TagReader Reader()
        {
            // A new reader is made on each call with the selection moved to the document start, so
            // CurrentTag begins at the first tag wherever the writing left the selection.
            document.ActiveWindow.Selection.MoveTo(0, 0);
            return new TagReader(document, document.ActiveWindow.Selection);
        }

        [Fact]
        public void PropertyTagRoundTripsAndIsRewritten()
        {
            // The last argument is the text shown in the document in place of the tag.
            writer.AppendProperty("PG.1", "Name", "[Property: Name]");

            var tag = Reader().CurrentTag;
            Assert.IsType<PropertyTag>(tag);
            Assert.Equal(1, tag.TagIndex);
            Assert.Equal("PG.1", tag.GetParameterValue(TagDefinitionOptionType.FullId));
            Assert.Equal("Name", tag.GetParameterValue(TagDefinitionOptionType.PropertyName));
            Assert.Equal("Report: [Property: Name]", document.Content.Text);

            // Tag 1's definition is replaced in place, and a fresh reader sees the new FullId.
            writer.RewritePropertyDefinition(1, "PG.2", "Description");
            Assert.Equal("PG.2", Reader().CurrentTag.GetParameterValue(TagDefinitionOptionType.FullId));
        }

        [Fact]
        public void ParameterTagGoesToTheStartAndIsListed()
        {
            writer.AppendProperty("PG.1", "Name", "[Property]");
            // The parameter is appended after the property but is placed at the document start, so
            // it becomes tag 1 and its text leads the content. The true flag is read back as
            // MultiSelectableParameter "True".
            writer.AppendParameter("Region", "Pick a region", "[UM].Groups", "name", true, "[Parameter]");

            var reader = Reader();
            var parameter = Assert.Single(reader.GetTagsOfType<ParameterTag>());
            Assert.Equal(1, parameter.TagIndex);
            Assert.Equal("[UM].Groups", parameter.GetParameterValue(TagDefinitionOptionType.Query));
            Assert.Equal("True", parameter.GetParameterValue(TagDefinitionOptionType.MultiSelectableParameter));
            Assert.Equal(new[] { "Region" }, reader.ParameterNames);
            Assert.StartsWith("[Parameter]", document.Content.Text);
        }

        [Fact]
        public void GraphTableAndValueTagsRoundTrip()
        {
            var date = new DateTime(2024, 3, 31);
            writer.AppendGraph("SC.1", GraphTagType.ElementGraph, "Wide", "Actual", null, "LATEST", null);
            // The start date is one year before date. Dates are written as year-month-day, so
            // 2024-03-31 minus a year reads back as "2023-03-31".
            writer.AppendTable(new TableProperties { TableRootId = "SC.1", TableType = TableType.Values, StartDate = date.AddYears(-1), EndDate = date, VisibleSeriesSymbols = "A", Captions = string.Empty, ColumnProperties = string.Empty }, "[Table]");
            writer.AppendValue("SC.1.2", "Actual", string.Empty, string.Empty, date, true, "[Value]");

            var reader = Reader();
            var graph = reader.CurrentTag;
            var table = reader.NextTag;
            var value = reader.NextTag;
            // The three appended tags are the only ones in the document.
            Assert.Null(reader.NextTag);
            // The graph type is stored as text in the Options value and turned back into the enum
            // by ConvertGraphTypeOption.
            Assert.Equal(GraphTagType.ElementGraph, TagParser.ConvertGraphTypeOption(graph.GetParameterValue(TagDefinitionOptionType.Options)));
            Assert.Equal("Wide", graph.GetParameterValue(TagDefinitionOptionType.Template));
            Assert.Equal("LATEST", graph.GetParameterValue(TagDefinitionOptionType.PeriodName));
            Assert.Equal("Values", table.GetParameterValue(TagDefinitionOptionType.TableType));
            Assert.Equal("2023-03-31", table.GetParameterValue(TagDefinitionOptionType.StartDate));
            Assert.Equal(TagType.Value, value.TagType);
            Assert.Equal("2024-03-31", value.GetParameterValue(TagDefinitionOptionType.PeriodDate));
            Assert.Equal("True", value.GetParameterValue(TagDefinitionOptionType.ShowUnit));
        }

        [Fact]
        public void LoopTagsSurroundTheSelectionAndSurviveSavingAsDocx()
        {
            var selection = document.ActiveWindow.Selection;
            writer.AppendProperty("{user}", "Name", "[Name]");
            // The selection covers the whole content, so the loop tags wrap "Report: [Name]".
            selection.MoveTo(0, document.Content.End);
            // AllUsers with no query of its own is written with the Query "[UM].Users". The label
            // "Loop" gives the visible "[Loop]" and "[Loop End]".
            writer.SurroundWithLoopTags(new LoopProperties { LoopType = LoopType.AllUsers, VariableName = "user" }, "Loop");

            // Saved under a unique temporary name, and deleted in the finally block even when an
            // assertion fails.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
            try
            {
                document.SaveAs(path);
                object fileName = path, missing = Type.Missing;
                // Documents.Open takes sixteen ref arguments; only the file name is given and the
                // rest are Type.Missing.
                var reopened = document.Application.Documents.Open(ref fileName, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing,
                    ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing);
                reopened.ActiveWindow.Selection.MoveTo(0, 0);
                var reader = new TagReader(reopened, reopened.ActiveWindow.Selection);

                Assert.Equal("[Loop]Report: [Name][Loop End]", reopened.Content.Text);
                Assert.Equal(TagType.ForEach, reader.CurrentTag.TagType);
                Assert.Equal("[UM].Users", reader.CurrentTag.GetParameterValue(TagDefinitionOptionType.Query));
                // The tags are numbered 1 for the loop start, 2 for the property and 3 for the
                // loop end. The start and end indexes find each other, and 2 is the last editable
                // tag.
                Assert.Equal(3, reader.GetPairedEndTagsIndex(1));
                Assert.Equal(1, reader.GetPairedStartTagsIndex(3));
                Assert.Equal(2, reader.GetLastEditableTagsIndex());
                // VariableNames is read after NextTag moves into the loop body, where "user" is
                // defined. If there were no next tag, the null would fail the assertion.
                Assert.Equal(new[] { "user" }, reader.NextTag != null ? reader.VariableNames : null);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void RemovingALoopRemovesItsBodyAndTags()
        {
            document.ActiveWindow.Selection.MoveTo(0, document.Content.End);
            // Wraps the existing "Report: " text in a loop over a custom query.
            writer.SurroundWithLoopTags(new LoopProperties { LoopType = LoopType.CustomQuery, Query = "[PG].Models", VariableName = "m" }, "Loop");
            // Collapsing the selection to the end puts "[After]" outside the loop, as a separate
            // tag.
            document.ActiveWindow.Selection.MoveTo(document.Content.End, document.Content.End);
            writer.AppendProperty("PG.1", "Name", "[After]");

            // Removes both loop tags and everything between them, so only "[After]" and its
            // property tag remain.
            writer.RemoveTagsScope(1, Reader().GetPairedEndTagsIndex(1).Value);

            var reader = Reader();
            Assert.IsType<PropertyTag>(reader.CurrentTag);
            Assert.Null(reader.NextTag);
            Assert.Equal("[After]", document.Content.Text);
        }
    }
}
