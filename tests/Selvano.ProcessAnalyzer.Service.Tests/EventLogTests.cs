using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

using static Selvano.ProcessAnalyzer.Service.Tests.ServiceFixture;

namespace Selvano.ProcessAnalyzer.Service.Tests;

/// <summary>
/// A model's event log, as expressions, analyses and scripts read it, on the PostgreSQL metadata database.
/// </summary>
public class EventLogTests : IClassFixture<ServiceFixture>
{
    private readonly ServiceFixture _service;

    public EventLogTests(ServiceFixture service) => _service = service;

    /// <summary>
    /// Cases c1 (North, 100), c2 (South, 200), c3 (North, 50); events Order, Check, Ship or Cancel with the event attribute User.
    /// </summary>
    private async Task<long> CreateModelWithAttributesAsync(HttpClient client, string project) => await CreateModelAsync(client, _service.CreateProject(project),
        "ToDataFrame([[\"c1\",\"Order\",DateTime(2024,1,1),\"alice\"],[\"c1\",\"Check\",DateTime(2024,1,2),\"bob\"],[\"c1\",\"Ship\",DateTime(2024,1,4),\"carol\"]," +
        "[\"c2\",\"Order\",DateTime(2024,1,5),\"alice\"],[\"c2\",\"Ship\",DateTime(2024,1,9),\"carol\"]," +
        "[\"c3\",\"Order\",DateTime(2024,1,10),\"alice\"],[\"c3\",\"Check\",DateTime(2024,1,11),\"dave\"],[\"c3\",\"Cancel\",DateTime(2024,1,12),\"dave\"]],[\"C\",\"A\",\"T\",\"User\"])",
        "ToDataFrame([[\"c1\",\"North\",100],[\"c2\",\"South\",200],[\"c3\",\"North\",50]],[\"C\",\"Region\",\"Amount\"])");

    private static async Task<JToken> EvaluateAsync(HttpClient client, long modelId, string expression) =>
        await ReadAsync(await client.PostAsync("api/expression", Json(new { Expression = expression, ModelId = modelId, ContextType = "EventLog" })));

    [Fact] // the columns of the cases' and events' data sources beside the mapped ones are the model's case and event attributes
    public async Task CaseAndEventAttributesAreLoaded()
    {
        var client = await _service.SignedInClientAsync();
        var modelId = await CreateModelWithAttributesAsync(client, "Attributes");

        Assert.Equal("[2,1]", (await EvaluateAsync(client, modelId, "[Count(CaseAttributes), Count(EventAttributes)]")).ToString(Formatting.None));
        Assert.Equal("[\"South\"]", (await EvaluateAsync(client, modelId, "Cases.Where(Name == \"c2\").Attribute(\"Region\")")).ToString(Formatting.None));
        Assert.Equal("[\"dave\"]", (await EvaluateAsync(client, modelId, "Events.Where(TypeName == \"Cancel\").Attribute(\"User\")")).ToString(Formatting.None));
    }

    [Fact] // flows, the model and a data frame made of the cases have their own contexts (not the generic one)
    public async Task FlowsModelAndDataFrameHaveTheirContexts()
    {
        var client = await _service.SignedInClientAsync();
        var modelId = await CreateModelWithAttributesAsync(client, "Objects");

        var flows = await EvaluateAsync(client, modelId, "Flows.Where(From != null && To != null).[From.Name + \">\" + To.Name, Count(Cases)]");
        Assert.Equal(new[] { "Check>Cancel 1", "Check>Ship 1", "Order>Check 2", "Order>Ship 1" }, flows.Select(flow => $"{flow[0]} {flow[1]}").Order());
        Assert.Equal("Orders", (string)await EvaluateAsync(client, modelId, "Model.Name"));
        Assert.Equal("[[\"c1\",3.0],[\"c2\",4.0]]", (await EvaluateAsync(client, modelId, "ToDataFrame(Cases.[Name, Duration.TotalDays], [\"Case\", \"Days\"]).Where(Column(\"Days\") > 2.5).OrderByColumns([\"Case\"], [true]).Rows")).ToString(Formatting.None));
    }

    [Fact] // a script run with a model's id reads the model through ModelById, whose EventLog is the model's log
    public async Task ScriptRunWithModelIdReadsTheModel()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = _service.CreateProject("ScriptModel");
        var modelId = await CreateModelAsync(client, projectId, "ToDataFrame([[\"k1\",\"Open\",DateTime(2024,1,1)],[\"k2\",\"Open\",DateTime(2024,1,2)]],[\"C\",\"A\",\"T\"])");
        var id = (long)await ReadAsync(await client.PostAsync("api/scripts", Json(new { name = "Cases", projectId, language = "Expression", code = $"Count(ModelById({modelId}).EventLog.Cases)" })));

        var run = await ReadAsync(await client.PostAsync($"api/scripts/runsync/{id}",
            Json(new[] { new { Key = "ModelId", Value = modelId.ToString() }, new { Key = "ProjectId", Value = projectId.ToString() } })));

        Assert.Null((string)run["error"]);
        Assert.Contains("Result: 2", (string)run["log"]);
    }

    [Fact] // a chain over an array reuses one context for its elements, so its time grows with the array's length (nesting a
           // context in the one before for each element made 50,000 elements take 40 s here, now well under a second)
    public async Task ChainOverLargeArrayRunsInLinearTime()
    {
        var client = await _service.SignedInClientAsync();

        var time = System.Diagnostics.Stopwatch.StartNew();
        Assert.Equal(1250025000L, (long)await ReadAsync(await client.PostAsync("api/expression", Json(new { Expression = "Sum(NumberRange(1,50000).(_))" }))));
        Assert.True(time.Elapsed < TimeSpan.FromSeconds(10), $"50,000 elements took {time.Elapsed}");
    }

    [Fact] // api/expression pre-processes a freshly loaded log for the flow occurrences and event types the expression reads
    public async Task ExpressionPreProcessesTheEventLog()
    {
        var client = await _service.SignedInClientAsync();
        var modelId = await CreateModelWithAttributesAsync(client, "PreProcess");
        async Task<string> SortedAsync(string expression) => new JArray((await EvaluateAsync(client, modelId, expression)).OrderBy(row => (string)row[0])).ToString(Formatting.None);

        Assert.Equal("[[\"c1\",4],[\"c2\",3],[\"c3\",4]]", await SortedAsync("Cases.[Name, Count(FlowOccurrences)]"));
        Assert.Equal("[[\"Cancel\",1],[\"Check\",2],[\"Order\",3],[\"Ship\",2]]", await SortedAsync("EventTypes.[Name, Count(Events)]"));
    }

    [Fact] // an analysis with a filter id in the body or the query string is made of the filter's cases; a deleted filter's id is refused
    public async Task AnalysisWithFilterIdCountsTheFiltersCases()
    {
        var client = await _service.SignedInClientAsync();
        var modelId = await CreateModelWithAttributesAsync(client, "AnalysisFilter");
        var rules = new { Items = new[] { new { Type = "IncludeCases", Items = new[] { new { Type = "EventType", Values = new[] { "Check" } } } } } };
        var filterId = (long)await ReadAsync(await client.PostAsync($"api/filters/{modelId}", Json(new { ModelId = modelId, Name = "WithCheck", Rules = rules })));
        var kpi = new { FilterId = filterId.ToString(), ContextType = "EventLog", Configuration = "{\"Root\":\"Cases\",\"Dimensions\":[],\"Values\":[{\"Name\":\"N\",\"Expression\":\"Count(_)\"}]}" };

        Assert.Equal("[[2]]", (await ReadAsync(await client.PostAsync("api/analysis/KPI", Json(kpi))))["contents"]["rows"].ToString(Formatting.None));
        Assert.Equal(2, (int)(await ReadAsync(await client.PostAsync($"api/analysis/Path?filterId={filterId}", Json(new { }))))["objectCounts"]["nVisibleCases"]);
        await ReadAsync(await client.DeleteAsync($"api/filters/{filterId}"));
        Assert.False((await client.PostAsync("api/analysis/KPI", Json(kpi))).IsSuccessStatusCode);
    }

    [Fact] // rows of the cases' or events' data source without a case id are skipped, not a failed load
    public async Task RowsWithoutCaseIdAreSkippedWhenTheModelLoads()
    {
        var client = await _service.SignedInClientAsync();
        var modelId = await CreateModelAsync(client, _service.CreateProject("NoCaseId"),
            "ToDataFrame([[\"c1\",\"Order\",DateTime(2024,1,1)],[null,\"Order\",DateTime(2024,1,2)],[\"c1\",\"Ship\",DateTime(2024,1,3)]],[\"C\",\"A\",\"T\"])",
            "ToDataFrame([[\"c1\",\"North\"],[null,\"South\"]],[\"C\",\"Region\"])");

        Assert.Equal("[1,2]", (await EvaluateAsync(client, modelId, "[Count(Cases), Count(Events)]")).ToString(Formatting.None));
    }

    [Fact] // a KPI analysis from the simplified configuration measures quarters of 90 days and names repeated fields apart
    public async Task SimplifiedKpiMeasuresQuartersAndNamesRepeatedFieldsApart()
    {
        var client = await _service.SignedInClientAsync();
        var modelId = await CreateModelWithAttributesAsync(client, "SimplifiedKpi");
        var fields = "[{\"Type\":\"All\"},{\"Type\":\"CaseDuration\",\"TimeUnit\":\"Quarters\",\"Aggregation\":\"Sum\"}," +
            "{\"Type\":\"CaseDuration\",\"TimeUnit\":\"Days\",\"Aggregation\":\"Sum\"},{\"Type\":\"CaseDuration\",\"TimeUnit\":\"Days\",\"Aggregation\":\"Maximum\"}]";

        var contents = (await ReadAsync(await client.PostAsync($"api/analysis/KPI?modelId={modelId}", Json(new { ContextType = "EventLog", QueryConfiguration = "{\"Root\":1,\"Fields\":" + fields + "}" }))))["contents"];

        Assert.Equal(new[] { "CaseDuration", "CaseDuration_2", "CaseDuration_3" }, contents["columns"].Select(column => (string)column["caption"]));
        // The cases last 3, 4 and 2 days.
        Assert.Equal(0.1, (double)contents["rows"][0][0], 10);
        Assert.Equal("[9.0,4.0]", new JArray(contents["rows"][0].Skip(1)).ToString(Formatting.None));
    }
}
