using System;
using System.Drawing;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using Ninject.Core;
using Selvano.DataServer;
using Selvano.ReportHostExample;
using Selvano.Reporting.Word.BusinessLogic;
using Selvano.Reporting.Word.BusinessLogic.WebServiceClient;
using Selvano.Reporting.Word.Generation.Report;
using Selvano.WebServices.BaseInterface.Objects;
using Xunit;

// Report generation and the add-in's configuration share the process-wide SingletonKernel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selvano.Reporting.Word.Tests
{
    /// <summary>
    /// The data a report reads from the data server (periods by name and date, selected objects, a template's
    /// visibility), and the add-in's session when opening it fails.
    /// </summary>
    public class ReportDataAndSessionTests
    {
        private static ObjectStore Store(byte[] template)
        {
            var store = Program.CreateStore(template);
            store.Add("SC.1.L").Set("Period", "SC.1.P1,SC.1.P2,SC.1.P3").Set("PeriodLevelType", "400");
            store.Add("SC.1.P1").Set("Name", "Q1").Set("StartDate", "2024-01-01").Set("EndDate", "2024-03-31").Set("NextPeriod", "SC.1.P2");
            store.Add("SC.1.P2").Set("Name", "Q2").Set("StartDate", "2024-04-01").Set("EndDate", "2024-06-30").Set("NextPeriod", "SC.1.P3").Set("PreviousPeriod", "SC.1.P1");
            store.Add("SC.1.P3").Set("Name", "Q3").Set("StartDate", "2024-07-01").Set("EndDate", "2024-09-30").Set("PreviousPeriod", "SC.1.P2");
            store.Objects["SC.1.1"].Set("Model", "SC.1").Set("PeriodLevel", "SC.1.L")
                .Set("measure.ValueWithoutSymbol(Period=\"SC.1.P1\")", "1100").Set("measure.ValueWithoutSymbol(Period=\"SC.1.P2\")", "1250");
            store.Objects["SC.1.2"].Set("Model", "SC.1").Set("PeriodLevel", "SC.1.L").Set("measure.ValueWithoutSymbol(Period=\"SC.1.P1\")", "17");
            return store;
        }

        [Fact]
        public void ValuesOfANamedPeriodAndADatedPeriodInALoopOverSelectedObjects()
        {
            bool generated, saved;
            var report = Program.Publish(Store(new TemplateBuilder()
                .Paragraph().Tag("SELVANOForEach; LoopType=SelectedObjects; Query=SC.1.2,SC.1.1; VariableName=m", "[loop]")
                .Paragraph().Tag("SELVANOProperty; FullId={m}; PropertyName=Name", "[name]").Text(" Q1: ").Tag("SELVANOValue; FullId={m}; PeriodName=Q1", "[value]")
                .Paragraph().Tag("SELVANOForEachEnd", "[end]")
                .Paragraph().Text("May: ").Tag("SELVANOValue; FullId=SC.1.1; PeriodDate=2024-05-15", "[dated]")
                .ToArray()), out generated, out saved);

            Assert.True(generated && saved);
            using (var document = WordprocessingDocument.Open(new MemoryStream(report.BinaryAttributes["reportdata"].Content), false))
            {
                Assert.Equal(new[] { "Margin Q1: 17", "Revenue Q1: 1100", "May: 1250" },
                             document.MainDocumentPart.Document.Body.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(p => p.InnerText));
            }
        }

        [Fact]
        public void APeriodLoopRunsOverThePeriodsFromItsStartDateToItsEndDate()
        {
            bool generated, saved;
            var report = Program.Publish(Store(new TemplateBuilder()
                .Paragraph().Tag("SELVANOForEach; LoopType=Periods; FullId=SC.1.L; StartDate=2024-05-01; EndDate=2024-08-15; SortBy=-startdate; VariableName=p", "[loop]")
                .Paragraph().Tag("SELVANOProperty; FullId={p}; PropertyName=Name", "[name]")
                .Paragraph().Tag("SELVANOForEachEnd", "[end]")
                .ToArray()), out generated, out saved);

            Assert.True(generated && saved);
            using (var document = WordprocessingDocument.Open(new MemoryStream(report.BinaryAttributes["reportdata"].Content), false))
            {
                Assert.Equal(new[] { "Q3", "Q2" }, document.MainDocumentPart.Document.Body.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(p => p.InnerText));
            }
        }

        [Fact]
        public void ATemplateVisibleToAUserAndAGroupIsPublishedForThatUserAndTheGroupsMembers()
        {
            var store = Store(Program.ExampleTemplate());
            store.Objects[Program.PublisherId].Set("IsGroup", "0");
            store.Add("UM.6").Set("Name", "Sam Second").Set("IsGroup", "0");
            store.Add("UM.7").Set("Name", "Reviewers").Set("IsGroup", "1").Set("Users", "UM.6");
            store.Objects[Program.TemplateId].Set("PublishType", "2").Set("PublishedForEachUserSeparately", "1").Set("VisibleForUsers", "UM.1,UM.7");
            var server = new DataServer.DataServer(store);
            var manager = new Manager();
            manager.Init(server, server.Authenticate("host", "secret"), "word.log", Program.TemplateId, 0);

            Assert.Equal(new[] { "Pat Publisher=UM.1", "Sam Second=UM.6" }, manager.GetPublishers().Select(p => p.Key + "=" + p.Value).OrderBy(p => p));
        }

        [Fact]
        public void AFailedSessionOpeningLeavesNoProviderBehindSoTheLicenceRefusalHolds()
        {
            SingletonKernel.Initialize(new ProviderModule());
            FailingProvider.Opened = 0;
            var configuration = new Configuration(null) { ServerUrl = new Uri("http://127.0.0.1:1/SelvanoService"), UserName = "demo", Password = "demo" };

            Assert.Throws<TimeoutException>(() => configuration.DataProvider);
            Assert.Equal("Product is not licensed.", Assert.Throws<SelvanoWebServiceException>(() => configuration.DataProvider).Message);
        }

        [Fact]
        public void LoopsSortedByASharedValueAndPeriodLoopsOnALoopVariableRun()
        {
            bool generated, saved;
            var report = Program.Publish(Store(new TemplateBuilder()
                .Paragraph().Tag("SELVANOForEach; LoopType=SelectedObjects; Query=SC.1.2,SC.1.1; SortBy=Model; VariableName=m", "[loop]")
                .Paragraph().Tag("SELVANOProperty; FullId={m}; PropertyName=Name", "[name]")
                .Paragraph().Tag("SELVANOForEachEnd", "[end]")
                .Paragraph().Tag("SELVANOForEach; LoopType=SelectedObjects; Query=SC.1.L; VariableName=l", "[levels]")
                .Paragraph().Tag("SELVANOForEach; LoopType=Periods; FullId={l}; StartDate=2024-05-01; EndDate=2024-08-15; SortBy=startdate; VariableName=p", "[periods]")
                .Paragraph().Tag("SELVANOProperty; FullId={p}; PropertyName=Name", "[period]")
                .Paragraph().Tag("SELVANOForEachEnd", "[end]")
                .Paragraph().Tag("SELVANOForEachEnd", "[end]")
                .ToArray()), out generated, out saved);

            Assert.True(generated && saved);
            using (var document = WordprocessingDocument.Open(new MemoryStream(report.BinaryAttributes["reportdata"].Content), false))
            {
                Assert.Equal(new[] { "Margin", "Revenue", "Q2", "Q3" }, document.MainDocumentPart.Document.Body.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(p => p.InnerText));
            }
        }

        [Fact]
        public void ConfiguringAnotherServerOpensASessionThereAndARefusedOpeningGivesNoProvider()
        {
            SingletonKernel.Initialize(new PasswordProviderModule());
            var configuration = new Configuration(null) { ServerUrl = new Uri("http://first.example/SelvanoService"), UserName = "demo", Password = "demo" };
            Assert.NotNull(configuration.DataProvider);

            configuration.Configure("http://second.example/SelvanoService", "demo", false, false, true, false);
            configuration.Password = "demo";
            Assert.NotNull(configuration.DataProvider);
            Assert.Equal(new Uri("http://second.example/SelvanoService"), PasswordProvider.OpenedAt);

            configuration.Configure("http://third.example/SelvanoService", "demo", false, false, true, false);
            Assert.Null(configuration.DataProvider);
        }

        private class ProviderModule : StandardModule
        {
            public override void Load()
            {
                Bind<ISelvanoWebServiceDataProvider>().To<FailingProvider>();
            }
        }

        /// <summary>
        /// Authenticates, then its first licence check times out; later ones refuse the licence. Reads are not
        /// expected.
        /// </summary>
        private class FailingProvider : ISelvanoWebServiceDataProvider
        {
            public static int Opened;

            public bool UseIwa { get; set; }

            public bool OpenSession(Uri serverEndpoint, string userName, string password)
            {
                if (Opened++ == 0)
                {
                    throw new TimeoutException("The operation has timed out.");
                }
                throw new SelvanoWebServiceException("Product is not licensed.");
            }

            public void CloseSession()
            {
            }

            public string GetProperty(string objectId, string propertyName) { throw new InvalidOperationException("read"); }
            public string GetProperty(string objectId, string propertyName, string options) { throw new InvalidOperationException("read"); }
            public void SetProperty(string objectId, string propertyName, string value) { throw new InvalidOperationException("read"); }
            public string CreateObject(string objectNamespace, string objectTypeName, string name, string parentIds, string[][] attributes, string options) { throw new InvalidOperationException("read"); }
            public void SetBinaryData(string fullId, string targetBinaryDataAttribute, MemoryStream data, string fileName) { throw new InvalidOperationException("read"); }
            public ResultSet ExecuteQuery(string query, string attributes) { throw new InvalidOperationException("read"); }
            public ResultSet ExecuteQuery(string query, string criteria, string sortBy, string options, string attributes) { throw new InvalidOperationException("read"); }
            public Image GetImage(string objectId, string options) { throw new InvalidOperationException("read"); }
            public BinaryData GetBinaryData(string objectId, string attributes, string options) { throw new InvalidOperationException("read"); }
            public void RemoveObjects(string objectsIds, string options) { throw new InvalidOperationException("read"); }
        }

        private class PasswordProviderModule : StandardModule
        {
            public override void Load()
            {
                Bind<ISelvanoWebServiceDataProvider>().To<PasswordProvider>();
            }
        }

        /// <summary>
        /// Opens a session only with a password and records where; a second opening after a refusal throws.
        /// </summary>
        private class PasswordProvider : FailingProvider, ISelvanoWebServiceDataProvider
        {
            public static Uri OpenedAt;
            private bool refused;

            public new bool OpenSession(Uri serverEndpoint, string userName, string password)
            {
                if (refused)
                {
                    throw new InvalidOperationException("opened again with the same settings");
                }
                refused = string.IsNullOrEmpty(password);
                OpenedAt = refused ? OpenedAt : serverEndpoint;
                return !refused;
            }
        }
    }
}
