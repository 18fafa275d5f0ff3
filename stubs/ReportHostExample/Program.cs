// The data server host's part of server-side report generation: gives 011's Manager the stand-in data server holding a
// template with Property, Value and ForEach tags and the objects they read, runs Init, Generate and SaveReport, and writes
// the report saved back to the server to a file.
using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Selvano.DataServer;
using Selvano.Reporting.Word.Generation.Report;
using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.ReportHostExample
{
    public static class Program
    {
        public const string TemplateId = "PO.1";
        public const string PublisherId = "UM.1";

        public static int Main(string[] args)
        {
            string reportFile = args.Length > 0 ? args[0] : "report.docx";
            var store = CreateStore(ExampleTemplate());
            bool generated, saved;
            var report = Publish(store, out generated, out saved);
            Console.WriteLine("Generate: {0}, SaveReport: {1}", generated, saved);
            if (report == null)
            {
                return 1;
            }
            File.WriteAllBytes(reportFile, report.BinaryAttributes["reportdata"].Content);
            Console.WriteLine("Report {0} saved to the server; its content written to {1}", report.Id, Path.GetFullPath(reportFile));
            return generated && saved ? 0 : 1;
        }

        /// <summary>
        /// The scorecard's name, then a line with each measure's name and value.
        /// </summary>
        public static byte[] ExampleTemplate()
        {
            return new TemplateBuilder()
                .Paragraph().Text("Scorecard: ").Tag("SELVANOProperty; FullId=SC.1; PropertyName=Name", "[scorecard]")
                .Paragraph().Tag("SELVANOForEach; LoopType=SelectedObjects; Query=SC.1.1,SC.1.2; VariableName=measure", "[for each measure]")
                .Paragraph().Text("- ").Tag("SELVANOProperty; FullId={measure}; PropertyName=Name", "[measure]").Text(": ")
                            .Tag("SELVANOValue; FullId={measure}", "[value]")
                .Paragraph().Tag("SELVANOForEachEnd", "[end]")
                .ToArray();
        }

        /// <summary>
        /// The server's objects: the publisher, a scorecard with two measures, and the template (PO.1) holding the given file.
        /// </summary>
        public static ObjectStore CreateStore(byte[] template)
        {
            var store = new ObjectStore();
            store.Users["host"] = "secret";
            store.Add(PublisherId).Set("Name", "Pat Publisher");
            store.Add("SC.1").Set("Name", "Acme scorecard");
            store.Add("SC.1.1").Set("Name", "Revenue").Set("measure.ValueWithoutSymbol()", "1200");
            store.Add("SC.1.2").Set("Name", "Margin").Set("measure.ValueWithoutSymbol()", "18");
            var stored = store.Add(TemplateId).Set("Name", "Monthly report").Set("Category", "Monthly").Set("History", "0")
                .Set("PublishedForEachUserSeparately", "0").Set("Publisher", PublisherId).Set("Publisher.Name", "Pat Publisher")
                .Set("PublishType", "3").Set("VisibleForUsers", PublisherId);
            stored.BinaryAttributes["template"] = new BinaryData(template, "template.docx", string.Empty);
            return store;
        }

        /// <summary>
        /// What the data server does for a scheduled report: Init, Generate and SaveReport on 011's Manager. Returns the
        /// report object saved to the server, if any.
        /// </summary>
        public static StoredObject Publish(ObjectStore store, out bool generated, out bool saved, int reportFileFormatId = 0)
        {
            var server = new DataServer.DataServer(store);
            var manager = new Manager();
            manager.Init(server, server.Authenticate("host", "secret"), "word.log", TemplateId, reportFileFormatId);
            generated = manager.Generate(PublisherId);
            // The manager saves whatever Generate left, so only a generated report is saved.
            saved = generated && manager.SaveReport(PublisherId);
            return store.Objects.Values.FirstOrDefault(o => o.Attributes.ContainsKey("initiatingreporttemplate"));
        }
    }

    /// <summary>
    /// Writes a template as the add-in leaves it: each tag a comment by "SELVANO AddIn" around its placeholder text.
    /// </summary>
    public class TemplateBuilder
    {
        private readonly Body body = new Body();
        private readonly Comments comments = new Comments();
        private Paragraph paragraph;

        public TemplateBuilder Paragraph()
        {
            paragraph = body.AppendChild(new Paragraph());
            return this;
        }

        public TemplateBuilder Text(string text)
        {
            paragraph.AppendChild(new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve }));
            return this;
        }

        public TemplateBuilder Tag(string definition, string placeholder)
        {
            string id = comments.ChildElements.Count.ToString();
            comments.AppendChild(new Comment(new Paragraph(new Run(new Text(definition)))) { Id = id, Author = "SELVANO AddIn", Initials = "SELVANO" });
            paragraph.Append(new CommentRangeStart { Id = id }, new Run(new RunProperties(new Bold()), new Text(placeholder)),
                             new CommentRangeEnd { Id = id }, new Run(new CommentReference { Id = id }));
            return this;
        }

        public byte[] ToArray()
        {
            var stream = new MemoryStream();
            using (var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
            {
                var main = document.AddMainDocumentPart();
                main.Document = new Document((Body)body.CloneNode(true));
                main.AddNewPart<WordprocessingCommentsPart>().Comments = (Comments)comments.CloneNode(true);
            }
            return stream.ToArray();
        }
    }
}
