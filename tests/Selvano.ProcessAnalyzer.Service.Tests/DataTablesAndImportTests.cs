/*
 * Drives the service over HTTP on the PostgreSQL metadata database. The tests create, list,
 * rename, copy and delete data tables, and import CSV, XES, OCEL, native pacm and pam files and
 * binary streams into data tables and models. They check the results through the listing's row
 * counts and through expressions evaluated against the models. ImportServiceFixture is shared by
 * every test in DataTablesAndImportTests as an xUnit class fixture, so each test first creates a
 * project with its own name and keeps its tables and models there. The helpers ImportAsync,
 * RowsAsync, ImportStreamBody and CountsAsync build requests and read answers, and ReadAsync and
 * Json come from ServiceFixture through using static.
 */
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common;
using Selvano.ProcessAnalyzer.Common.Core;
using Xunit;

using static Selvano.ProcessAnalyzer.Service.Tests.ServiceFixture;

namespace Selvano.ProcessAnalyzer.Service.Tests;

/// <summary>
/// The service of <see cref="ServiceFixture"/>, whose test server lets the import controllers read request bodies synchronously,
/// as the program lets Kestrel.
/// </summary>
public class ImportServiceFixture : ServiceFixture
{
    /// <summary>
    /// The base configuration runs first and the TestServerOptions change is added after it.
    /// Without AllowSynchronousIO, TestServer throws on any synchronous read of a request body.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.ConfigureServices(services => services.Configure<TestServerOptions>(options => options.AllowSynchronousIO = true));
    }
}

/// <summary>
/// On the PostgreSQL metadata database: data tables keep their rows there (the metadata database's distributed
/// connection), CSV and XES imports go into data tables, and models read their events from them.
/// </summary>
public class DataTablesAndImportTests : IClassFixture<ImportServiceFixture>
{
    /// <summary>
    /// Four semicolon-separated rows under a header: two cases (c1: Order then Ship; c2: Order then
    /// Cancel) and three event types. The timestamps match the csvTimeFormat the event imports
    /// pass, yyyy-MM-dd HH:mm:ss.
    /// </summary>
    private const string Events = "CaseId;EventType;TimeStamp;Amount\nc1;Order;2024-01-01 10:00:00;100\nc1;Ship;2024-01-02 10:00:00;100\n" +
        "c2;Order;2024-01-03 09:00:00;250\nc2;Cancel;2024-01-03 12:00:00;250\n";

    /// <summary>
    /// The one fixture instance is shared by every test in this class, so the data of one test
    /// stays in the database for the others.
    /// </summary>
    private readonly ServiceFixture _service;

    public DataTablesAndImportTests(ImportServiceFixture service) => _service = service;

    /// <summary>
    /// The query carries all the import parameters. Values inside it must be URL-encoded, for
    /// example %3B for the ';' delimiter and %20 for the space in the time format.
    /// </summary>
    private static Task<HttpResponseMessage> ImportAsync(HttpClient client, string query, string content) =>
        client.PostAsync("api/importFile?" + query, new StringContent(content, Encoding.UTF8, "text/csv"));

    /// <summary>
    /// Lists the project's data tables and picks the one with this name. Single fails if no table
    /// or two tables have it. nRows is cast to a nullable long, so a missing count fails the
    /// comparison instead of throwing.
    /// </summary>
    private static async Task<long?> RowsAsync(HttpClient client, long projectId, string name) =>
        (long?)(await ReadAsync(await client.GetAsync($"api/datatables?projectId={projectId}"))).Single(table => (string)table["name"] == name)["nRows"];

    [Fact] // two data tables created, listed, read, renamed, one copied with its rows, one deleted
    public async Task DataTablesAreListedReadRenamedCopiedAndDeleted()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = _service.CreateProject("Tables");
        // Each POST returns the created table as JSON, and its "id" addresses the table in the
        // routes below.
        var orders = await ReadAsync(await client.PostAsync("api/datatables", Json(new { name = "Orders", projectId })));
        var customers = await ReadAsync(await client.PostAsync("api/datatables", Json(new { name = "Customers", projectId })));
        Assert.Equal("Table", (string)orders["configuration"]["type"]); // kept in the metadata database, not in the seeded default Snowflake
        // objectId names the existing Orders table. The four CSV rows go into it, and OrdersCopy
        // later takes them over.
        await ReadAsync(await ImportAsync(client, $"fileType=csv&importMode=datatable&objectId={orders["id"]}&csvDelimiter=%3B", Events));

        var list = await ReadAsync(await client.GetAsync($"api/datatables?projectId={projectId}"));
        // Orders was created before Customers but comes second, so the listing is sorted by name
        // and not by creation order.
        Assert.Equal(new[] { "Customers", "Orders" }, list.Select(table => (string)table["name"]));
        Assert.Equal("Orders", (string)(await ReadAsync(await client.GetAsync($"api/datatables/{orders["id"]}")))["name"]);
        // The PUT renames the table and answers 204 No Content with no body.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsync($"api/datatables/{orders["id"]}", Json(new { id = orders["id"], projectId, name = "Orders2" }))).StatusCode);
        await ReadAsync(await client.PostAsync($"api/datatables/copy/{orders["id"]}", Json(new { projectId, name = "OrdersCopy" })));
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"api/datatables/{customers["id"]}")).StatusCode);

        list = await ReadAsync(await client.GetAsync($"api/datatables?projectId={projectId}"));
        Assert.Equal(new[] { "Orders2", "OrdersCopy" }, list.Select(table => (string)table["name"]));
        // The copy holds all four imported rows, not just the table's definition.
        Assert.Equal(4, await RowsAsync(client, projectId, "OrdersCopy"));
    }

    [Fact] // a CSV of events into a new model, which reads its events from its data table; a CSV into a new data table, read back by the data table analysis
    public async Task CsvImportsIntoNewModelAndNewDataTable()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = _service.CreateProject("Import");
        // importMode=events with projectId and newObjectName creates a new model in that project.
        // The response holds its "modelId".
        var ids = await ReadAsync(await ImportAsync(client,
            $"fileType=csv&importMode=events&projectId={projectId}&newObjectName=Orders&csvDelimiter=%3B&csvTimeFormat=yyyy-MM-dd%20HH:mm:ss", Events));
        // One expression returns a dictionary, so the case count, the event count and the sorted
        // activity names come back in a single request.
        var counts = await ReadAsync(await client.PostAsync("api/expression", Json(new
        {
            Expression = "#{\"cases\": CountTop(Cases), \"events\": CountTop(Events), \"activities\": OrderByValue(EventTypes.Name)}",
            ModelId = (long)ids["modelId"], ContextType = "EventLog"
        })));
        Assert.Equal(2, (int)counts["cases"]);
        Assert.Equal(4, (int)counts["events"]);
        // OrderByValue sorts the three distinct event types: Cancel, Order, Ship.
        Assert.Equal("[\"Cancel\",\"Order\",\"Ship\"]", counts["activities"].ToString(Newtonsoft.Json.Formatting.None));

        // The same CSV with importMode=datatable creates a plain data table. The response holds
        // its "dataTableId".
        var table = await ReadAsync(await ImportAsync(client, $"fileType=csv&importMode=datatable&projectId={projectId}&newObjectName=Lines&csvDelimiter=%3B", Events));
        // The analysis request passes both ids as strings.
        var analysis = await ReadAsync(await client.PostAsync("api/analysis/DataTable", Json(new { DataTableId = table["dataTableId"].ToString(), ModelId = ids["modelId"].ToString() })));
        // The first column of each row comes back as the CaseId values in file order.
        Assert.Equal(new[] { "c1", "c1", "c2", "c2" }, analysis["contents"]["rows"].Select(row => (string)row[0]));
    }

    [Fact] // a data frame built in an expression persisted into a new data table of a project
    public async Task DataFramePersistsIntoADataTableOfTheProject()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = _service.CreateProject("Persist");
        // The doubled braces in the interpolated string produce the literal braces of the
        // expression's dictionary, which names the target project. The response describes the new
        // table.
        var table = await ReadAsync(await client.PostAsync("api/expression",
            Json(new { Expression = $"ToDataFrame([[1, \"a\"], [2, \"b\"]], [\"N\", \"S\"]).Persist(\"Frame\", #{{\"ProjectId\": {projectId}}})" })));
        Assert.Equal("Frame", (string)table["Name"]);
        // The two rows of the frame are stored in the project's table "Frame".
        Assert.Equal(2, await RowsAsync(client, projectId, "Frame"));
    }

    [Fact] // an XES log into a new model: its events and their attributes go into the model's events data table
    public async Task XesImportsIntoNewModel()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = _service.CreateProject("Xes");
        // Two traces with three events in all. The global block gives org:resource an empty
        // default, and only the first event sets it.
        const string log = """
            <log>
              <global scope="event"><string key="org:resource" value=""/></global>
              <trace><string key="concept:name" value="t1"/>
                <event><string key="concept:name" value="A"/><date key="time:timestamp" value="2024-01-01T10:00:00"/><string key="org:resource" value="Ann"/></event>
                <event><string key="concept:name" value="B"/><date key="time:timestamp" value="2024-01-01T11:00:00"/></event>
              </trace>
              <trace><string key="concept:name" value="t2"/>
                <event><string key="concept:name" value="A"/><date key="time:timestamp" value="2024-01-02T10:00:00"/></event>
              </trace>
            </log>
            """;
        await ReadAsync(await client.PostAsync($"api/importFile?fileType=xes&projectId={projectId}&newObjectName=Log", new StringContent(log, Encoding.UTF8, "application/xml")));
        // The table takes the model's name plus " events". It holds one row per event across both
        // traces: 2 + 1 = 3.
        Assert.Equal(3, await RowsAsync(client, projectId, "Log events"));
        // The columns are read straight from the database's table configuration. The XES case
        // name, activity and timestamp are stored under the service's own column names, and the
        // extra attribute keeps its XES key.
        Assert.Equal(new[] { "Case Name", "Event Type", "Start Time", "org:resource" },
            _service.Read(db => Common.Integration.DataTable.GetConfigurationFromJson(db.IntegrationTables.Single(t => t.Name == "Log events").Configuration)).Columns.Select(c => c.Name));
    }

    [Fact] // a CSV of events into an existing model adds to its events
    public async Task CsvIntoExistingModelAddsItsEvents()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = _service.CreateProject("Existing");
        const string format = "csvDelimiter=%3B&csvTimeFormat=yyyy-MM-dd%20HH:mm:ss";
        var ids = await ReadAsync(await ImportAsync(client, $"fileType=csv&importMode=events&projectId={projectId}&newObjectName=M&{format}", Events));
        // This time objectId names the model created above, so the same four events are added to
        // it.
        await ReadAsync(await ImportAsync(client, $"fileType=csv&importMode=events&objectId={ids["modelId"]}&{format}", Events));
        var events = await ReadAsync(await client.PostAsync("api/expression", Json(new { Expression = "CountTop(Events)", ModelId = (long)ids["modelId"], ContextType = "EventLog" })));
        // The four original events plus the four imported again make 8.
        Assert.Equal(8, (int)events);
    }

    [Fact] // api/importStream: the parameters in the stream's header, then the file
    public async Task StreamImportsIntoNewDataTable()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = _service.CreateProject("Stream");
        using var body = new MemoryStream();
        // leaveOpen true keeps the MemoryStream usable after the writer is disposed. Disposing
        // flushes the header before ToArray below reads the bytes.
        using (var writer = new BinaryWriter(body, Encoding.UTF8, true))
        {
            var parameters = new Dictionary<string, string> { ["FileType"] = "csv", ["ImportMode"] = "2", ["ProjectId"] = projectId.ToString(), ["DataTableName"] = "S", ["CSVDelimiter"] = ";" };
            // The header is the parameter count as a four-byte integer. Each key and value follows
            // as a BinaryWriter string, prefixed by its length.
            writer.Write(parameters.Count);
            foreach (var parameter in parameters)
            {
                writer.Write(parameter.Key);
                writer.Write(parameter.Value);
            }
            // The CSV bytes follow the header with no length prefix, so the file runs to the end
            // of the body.
            writer.Write(Encoding.UTF8.GetBytes(Events));
        }
        await ReadAsync(await client.PostAsync("api/importStream", new ByteArrayContent(body.ToArray())));
        // The stream's DataTableName "S" receives the four CSV rows.
        Assert.Equal(4, await RowsAsync(client, projectId, "S"));
    }

    [Theory] // into an existing data table the rows are appended, or replace its rows
    [InlineData(true, 8)]
    [InlineData(false, 4)]
    public async Task CsvIntoExistingDataTableAppendsOrReplaces(bool append, long rows)
    {
        var client = await _service.SignedInClientAsync();
        var projectId = _service.CreateProject("Append" + append);
        // The first import creates table T with four rows. Its "dataTableId" is the target of the
        // second import.
        var table = await ReadAsync(await ImportAsync(client, $"fileType=csv&importMode=datatable&projectId={projectId}&newObjectName=T&csvDelimiter=%3B", Events));
        // The bool goes into the query as "True" or "False". Appending gives 4 + 4 = 8 rows,
        // replacing leaves 4.
        await ReadAsync(await ImportAsync(client, $"fileType=csv&importMode=datatable&objectId={table["dataTableId"]}&append={append}&csvDelimiter=%3B", Events));
        Assert.Equal(rows, await RowsAsync(client, projectId, "T"));
    }

    /// <summary>
    /// The three cases are an empty body, an unknown importMode and an objectId of 0. Each must be
    /// answered with 400 and its message.
    /// </summary>
    [Theory] // the service's own refusals come before any import
    [InlineData("fileType=csv&importMode=datatable&projectId=1&newObjectName=E", "", "Empty content data stream.")]
    [InlineData("fileType=csv&importMode=foo&objectId=1", Events, "Invalid importMode parameter value: foo.")]
    [InlineData("fileType=csv&importMode=datatable&objectId=0", Events, "Invalid objectId parameter value: 0.")]
    public async Task ImportMistakesAreRefused(string query, string content, string message)
    {
        var client = await _service.SignedInClientAsync();
        var response = await ImportAsync(client, query, content);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains(message, await response.Content.ReadAsStringAsync());
    }

    [Fact] // the secure value that api/secrets stores is the one the ODBC, SAP and SQL imports read
    public async Task SecretIsReadByTheImports()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = _service.CreateProject("Secrets");
        // The secret is stored under type Odbc and name "Source" in the test's project.
        await ReadAsync(await client.PostAsync("api/secrets", Json(new { projectId, type = "Odbc", name = "Source", value = "Driver=x" })));
        var core = _service.Services.GetRequiredService<InMemoryCore>();
        // The same value is read back from the InMemoryCore in the service's container. The lookup
        // names the secret by OdbcConnectionStringKey and passes the project id as a string.
        Assert.Equal("Driver=x", core.GetSecureValue(SecureValueStorage.ItemType.Odbc, new Dictionary<string, string> { ["OdbcConnectionStringKey"] = "Source", ["ProjectId"] = projectId.ToString() }));
    }

    [Fact] // a data table id that names no table (deleted, or never made) gets the manager's own error on each route
    public async Task WrongDataTableIdIsRefused()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = _service.CreateProject("WrongTableIds");
        // The table is created and then deleted, so "gone" is an id that once existed. 999999
        // below is one that was never made.
        var gone = (long)(await ReadAsync(await client.PostAsync("api/datatables", Json(new { projectId, name = "Gone" }))))["id"];
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"api/datatables/{gone}")).StatusCode);
        // Each of the four routes (read, rename, copy, delete) is called for both ids. Every
        // answer must carry the same not-found message.
        foreach (var id in new[] { gone, 999999 })
            foreach (var response in new[] { await client.GetAsync($"api/datatables/{id}"), await client.PutAsync($"api/datatables/{id}", Json(new { id, projectId, name = "x" })),
                await client.PostAsync($"api/datatables/copy/{id}", Json(new { projectId, name = "x" })), await client.DeleteAsync($"api/datatables/{id}") })
                Assert.Contains($"Data table {id} not found.", await response.Content.ReadAsStringAsync());
        // The failed rename and copy must have created nothing, and the deleted table stays gone,
        // so the project lists no tables.
        Assert.Empty(await ReadAsync(await client.GetAsync($"api/datatables?projectId={projectId}")));
    }

    [Fact] // an OCEL log into a new model: its tables hold the log's rows and the model's OCEL configuration names them
    public async Task OcelImportsIntoNewModel()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = _service.CreateProject("Ocel");
        // One Order event is related to two item objects, so the event-to-object table gets one
        // row per relationship.
        const string log = """
            {"eventTypes": [{"name": "Order", "attributes": []}], "objectTypes": [{"name": "item", "attributes": []}],
             "events": [{"id": "e1", "type": "Order", "time": "2024-03-01T10:00:00Z", "relationships": [{"objectId": "i1", "qualifier": "q"}, {"objectId": "i2", "qualifier": "q"}]}],
             "objects": [{"id": "i1", "type": "item"}, {"id": "i2", "type": "item"}]}
            """;
        var ids = await ReadAsync(await client.PostAsync($"api/importFile?fileType=ocel&projectId={projectId}&newObjectName=L", new StringContent(log, Encoding.UTF8, "application/json")));
        var model = (await ReadAsync(await client.GetAsync($"api/models?projectId={projectId}"))).Single(m => (long)m["id"] == (long)ids["modelId"]);
        // The model's configuration is a JSON string inside the listing JSON, so it is parsed a
        // second time. Its OCEL data source names the table "L - event-to-object".
        Assert.Equal("L - event-to-object", (string)JObject.Parse((string)model["configuration"])["OcelDataSource"]["EventToObject"]);
        // Two rows, one for each relationship of e1.
        Assert.Equal(2, await RowsAsync(client, projectId, "L - event-to-object"));
    }

    [Fact] // api/importStream of a simple data table, gzip-compressed as by default, as the events of a new model
    public async Task SimpleDataTableStreamImportsIntoNewModel()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = _service.CreateProject("SimpleTable");
        var table = new Selvano.Utils.SimpleDataTable();
        table.AddColumn("CaseId", Selvano.Utils.ColumnDataType.String);
        table.AddColumn("EventType", Selvano.Utils.ColumnDataType.String);
        table.AddColumn("Timestamp", Selvano.Utils.ColumnDataType.DateTime);
        table.AddRow("c1", "A", new DateTime(2024, 1, 1));
        table.AddRow("c2", "B", new DateTime(2024, 1, 2));
        // ImportMode "0" with TargetProjectId and ModelName creates a new model from the table's
        // columns. The response holds its "modelId".
        var ids = await ReadAsync(await client.PostAsync("api/importStream", ImportStreamBody(new Dictionary<string, string> { ["FileType"] = "simpledatatable", ["ImportMode"] = "0", ["TargetProjectId"] = projectId.ToString(), ["ModelName"] = "T" }, table)));
        var cases = await ReadAsync(await client.PostAsync("api/expression", Json(new { Expression = "OrderByValue(Cases.Name)", ModelId = (long)ids["modelId"], ContextType = "EventLog" })));
        // The model's two cases, c1 and c2, come from the table's two rows.
        Assert.Equal("[\"c1\",\"c2\"]", cases.ToString(Newtonsoft.Json.Formatting.None));
    }

    // The body of api/importStream: the parameter count, each parameter's key and value, then the serialized table
    private static ByteArrayContent ImportStreamBody(Dictionary<string, string> parameters, Selvano.Utils.SimpleDataTable table)
    {
        using var body = new MemoryStream();
        using (var writer = new BinaryWriter(body, Encoding.UTF8, true))
        {
            // The header has the same layout as in StreamImportsIntoNewDataTable: the count, then
            // each key and value.
            writer.Write(parameters.Count);
            foreach (var parameter in parameters)
            {
                writer.Write(parameter.Key);
                writer.Write(parameter.Value);
            }
        }
        // The writer was disposed before this call, so the header is flushed and the serialized
        // table follows it in the same stream.
        table.Serialize(body, true);
        return new ByteArrayContent(body.ToArray());
    }

    /// <summary>
    /// By default the answer is "[cases,events]" in compact JSON, for example "[2,4]" for the
    /// Events CSV. Other expressions can be passed to compare whole results as strings.
    /// </summary>
    private static async Task<string> CountsAsync(HttpClient client, long modelId, string expression = "[CountTop(Cases), CountTop(Events)]") =>
        (await ReadAsync(await client.PostAsync("api/expression", Json(new { Expression = expression, ModelId = modelId, ContextType = "EventLog" })))).ToString(Newtonsoft.Json.Formatting.None);

    [Fact] // api/importStream of a simple data table into an existing model named by a filter id (IdType Filter) adds to that filter's model
    public async Task SimpleDataTableStreamImportsIntoTheModelOfAFilter()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = _service.CreateProject("FilterTarget");
        // The model starts from the Events CSV with 2 cases and 4 events.
        var modelId = (long)(await ReadAsync(await ImportAsync(client, $"fileType=csv&importMode=events&projectId={projectId}&newObjectName=M&csvDelimiter=%3B&csvTimeFormat=yyyy-MM-dd%20HH:mm:ss", Events)))["modelId"];
        var rules = new { Items = new[] { new { Type = "IncludeEventTypes", Items = new[] { new { Type = "EventType", Values = new[] { "Order" } } } } } };
        // Two filters, so that one of them has an id that is not also the model's.
        var filterIds = new List<long>();
        foreach (var name in new[] { "Orders", "Orders2" })
            filterIds.Add((long)await ReadAsync(await client.PostAsync($"api/filters/{modelId}", Json(new { ModelId = modelId, Name = name, Rules = rules }))));
        // One of the two filters must have an id that differs from the model's, so the import can
        // only find the model through the filter.
        var filterId = filterIds.First(id => id != modelId);
        var table = new Selvano.Utils.SimpleDataTable();
        table.AddColumn("CaseId", Selvano.Utils.ColumnDataType.String);
        table.AddColumn("EventType", Selvano.Utils.ColumnDataType.String);
        table.AddColumn("TimeStamp", Selvano.Utils.ColumnDataType.DateTime);
        table.AddRow("c3", "Order", new DateTime(2024, 1, 5));
        // TargetModelId holds the filter's id, and IdType "Filter" makes the service read it as
        // one.
        await ReadAsync(await client.PostAsync("api/importStream", ImportStreamBody(new Dictionary<string, string> { ["FileType"] = "simpledatatable", ["ImportMode"] = "0", ["TargetModelId"] = filterId.ToString(), ["IdType"] = "Filter" }, table)));
        // The new case c3 with its one event is counted over the whole model: 2 + 1 cases and 4 +
        // 1 events.
        Assert.Equal("[3,5]", await CountsAsync(client, modelId));
    }

    [Fact] // a model's export writes its cases with their attributes and events; imported back as pacm, new and into an existing model, it takes the
           // model's configuration; as pam of a model whose events came from no configured source, its cases go into the new model's data tables
    public async Task NativeExportImportsBack()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = _service.CreateProject("Native");
        // The first frame gives three events with a Region attribute. The second gives a Tier
        // attribute for each of the two cases.
        var source = await CreateModelAsync(client, projectId,
            "ToDataFrame([[\"k1\",\"Open\",DateTime(2023,5,1),\"North\"],[\"k1\",\"Close\",DateTime(2023,5,4),\"South\"],[\"k2\",\"Open\",DateTime(2023,6,2),\"North\"]],[\"C\",\"A\",\"T\",\"Region\"])",
            "ToDataFrame([[\"k1\",\"Gold\"],[\"k2\",\"Silver\"]],[\"C\",\"Tier\"])");
        // The export is gzip-compressed XML, decompressed next.
        var pacm = await client.GetByteArrayAsync($"api/models/export/{source}");
        using var unpacked = new MemoryStream();
        new System.IO.Compression.GZipStream(new MemoryStream(pacm), System.IO.Compression.CompressionMode.Decompress).CopyTo(unpacked);
        // The decoded text starts with the byte order mark as a U+FEFF character. It is trimmed so
        // the XML is parsed from its first tag.
        var log = System.Xml.Linq.XDocument.Parse(Encoding.UTF8.GetString(unpacked.ToArray()).TrimStart('\uFEFF'));
        // Each case is flattened to its name, then its attribute values and event names and
        // attribute values in document order. For example k1 gives "k1 Gold Open North Close
        // South". The two strings are sorted before they are compared.
        Assert.Equal(new[] { "k1 Gold Open North Close South", "k2 Silver Open North" }, log.Descendants("case").Select(c => string.Join(" ",
            new[] { (string)c.Attribute("name") }.Concat(c.Descendants().Select(e => (string)(e.Attribute("name") ?? e.Attribute("value")))))).OrderBy(c => c));

        var copy = await ReadAsync(await client.PostAsync($"api/importFile?fileType=pacm&projectId={projectId}&newObjectName=Copy", new ByteArrayContent(pacm)));
        // An empty model with configuration "{}" to import into by objectId.
        var target = await ReadAsync(await client.PostAsync("api/models", Json(new { id = 0, name = "Target", projectId, configuration = "{}" })));
        await ReadAsync(await client.PostAsync($"api/importFile?fileType=pacm&objectId={target["id"]}", new ByteArrayContent(pacm)));
        // An empty model configuration makes the pam import a case of events from no configured
        // source.
        log.Root.Element("model").SetAttributeValue("configuration", "");
        // The UTF-8 preamble is put back in front, so the pam bytes start like an exported file.
        var cases = await ReadAsync(await client.PostAsync($"api/importFile?fileType=pam&projectId={projectId}&newObjectName=Cases", new ByteArrayContent(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(log.ToString())).ToArray())));
        const string read = "[CountTop(Cases), CountTop(Events), OrderByValue(Cases.Tier), Events.Region]";
        // The source gives 2 cases, 3 events, tiers Gold and Silver, and regions in event order.
        Assert.Equal("[2,3,[\"Gold\",\"Silver\"],[\"North\",\"South\",\"North\"]]", await CountsAsync(client, source, read));
        // The copy, the existing target and the pam import must each read exactly as the source.
        Assert.Equal(await CountsAsync(client, source, read), await CountsAsync(client, (long)copy["modelId"], read));
        Assert.Equal(await CountsAsync(client, source, read), await CountsAsync(client, (long)target["id"], read));
        Assert.Equal(await CountsAsync(client, source, read), await CountsAsync(client, (long)cases["modelId"], read));
    }

    [Fact] // events appended to a model whose event log has been read show in its counts at once
    public async Task AppendedEventsShowInCounts()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = _service.CreateProject("Counts");
        const string format = "csvDelimiter=%3B&csvTimeFormat=yyyy-MM-dd%20HH:mm:ss";
        var modelId = (long)(await ReadAsync(await ImportAsync(client, $"fileType=csv&importMode=events&projectId={projectId}&newObjectName=M&{format}", Events)))["modelId"];
        // The event log is read once here before the append, so the count below must not come from
        // that earlier read.
        Assert.Equal("[2,4]", await CountsAsync(client, modelId));
        await ReadAsync(await ImportAsync(client, $"fileType=csv&importMode=events&objectId={modelId}&{format}", "CaseId;EventType;TimeStamp\nc3;Order;2024-01-05 09:00:00\n"));
        // Case c3 with one event is added: 2 + 1 cases and 4 + 1 events.
        Assert.Equal("[3,5]", await CountsAsync(client, modelId));
    }

    [Fact] // a model's native file holds its visible filters and its project's users; imported as a new model by the user manager, the filters
           // work there and the users keep their roles in the new model's project
    public async Task NativeImportTakesFiltersAndRoles()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = _service.CreateProject("NativeFilters");
        var targetProjectId = _service.CreateProject("NativeFiltersTarget");
        // Three events, two of them of type Open.
        var source = await CreateModelAsync(client, projectId, "ToDataFrame([[\"k1\",\"Open\",DateTime(2023,5,1)],[\"k1\",\"Close\",DateTime(2023,5,4)],[\"k2\",\"Open\",DateTime(2023,6,2)]],[\"C\",\"A\",\"T\"])");
        var rules = JObject.Parse("{\"Items\":[{\"Type\":\"IncludeEventTypes\",\"Items\":[{\"Type\":\"EventType\",\"Values\":[\"Open\"]}]}]}");
        // OnlyOpen is created with PublishMode 1, and Test without one. Only OnlyOpen may be
        // carried into the import.
        await ReadAsync(await client.PostAsync($"api/filters/{source}", Json(new { ModelId = source, Name = "OnlyOpen", PublishMode = 1, Rules = rules })));
        await ReadAsync(await client.PostAsync($"api/filters/{source}", Json(new { ModelId = source, Name = "Test", Rules = rules })));
        var erin = (long)await ReadAsync(await client.PostAsync("api/users", Json(new { loginName = "erin-native", isActive = true, password = "Erin-Password-1" })));
        // Erin gets role 2 in the source project, the role the import must carry over.
        await ReadAsync(await client.PutAsync("api/users/roleassignments", Json(new { id = erin, projectId, roleId = 2 })));

        var pacm = await client.GetByteArrayAsync($"api/models/export/{source}");
        var copy = (long)(await ReadAsync(await client.PostAsync($"api/importFile?fileType=pacm&projectId={targetProjectId}&newObjectName=Copy", new ByteArrayContent(pacm))))["modelId"];
        var filters = await ReadAsync(await client.GetAsync($"api/filters?modelId={copy}"));
        Assert.Equal("[\"OnlyOpen\"]", new JArray(filters.Select(filter => filter["name"])).ToString(Newtonsoft.Json.Formatting.None));
        // This expression is addressed by FilterId and not by ModelId, so it runs on the filtered
        // events of the copy.
        var events = await ReadAsync(await client.PostAsync("api/expression", Json(new { Expression = "OrderByValue(Events.Type.Name)", FilterId = (long)filters[0]["id"], ContextType = "EventLog" })));
        // Only the two Open events pass the imported filter.
        Assert.Equal("[\"Open\",\"Open\"]", events.ToString(Newtonsoft.Json.Formatting.None));
        var roles = await ReadAsync(await client.GetAsync($"api/users/roleassignments/{erin}"));
        // Erin's role 2 must now also be held in the target project.
        Assert.Contains(roles, role => (long)role["projectId"] == targetProjectId && (long)role["roleId"] == 2);
    }

    [Fact] // an XES log written without whitespace between its traces: every trace's events are imported
    public async Task XesWithoutWhitespaceImportsEveryTrace()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = _service.CreateProject("XesCompact");
        // Three traces written with no whitespace between them, each with one event of type A.
        var log = "<log>" + string.Concat(new[] { "t1", "t2", "t3" }.Select(trace => $"<trace><string key=\"concept:name\" value=\"{trace}\"/>" +
            "<event><string key=\"concept:name\" value=\"A\"/><date key=\"time:timestamp\" value=\"2024-01-01T10:00:00\"/></event></trace>")) + "</log>";
        await ReadAsync(await client.PostAsync($"api/importFile?fileType=xes&projectId={projectId}&newObjectName=Compact", new StringContent(log, Encoding.UTF8, "application/xml")));
        // One row for each trace's event, 3 in all.
        Assert.Equal(3, await RowsAsync(client, projectId, "Compact events"));
    }
}
