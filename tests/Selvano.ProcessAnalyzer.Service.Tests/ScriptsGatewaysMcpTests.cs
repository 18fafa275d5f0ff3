using System.Net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.Properties;
using Xunit;

using static Selvano.ProcessAnalyzer.Service.Tests.ServiceFixture;

namespace Selvano.ProcessAnalyzer.Service.Tests;

/// <summary>
/// The service of <see cref="ServiceFixture"/> with its MCP server switched on.
/// </summary>
public class McpServiceFixture : ServiceFixture
{
    public McpServiceFixture()
    {
        // The environment's setting is read again when the settings are refreshed.
        Environment.SetEnvironmentVariable("QPRPA_MCP_SERVER_CONFIGURATION", "{}");
        Services.GetRequiredService<ICoreSettings<CoreSettings>>().GetCoreSettings(true);
    }

    /// <summary>
    /// The MCP policy's token validation reads the discovery document of the issuer (http://localhost): the service's own, in memory.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder)
        => builder.ConfigureTestServices(services => services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(() => Server.CreateHandler())));
}

/// <summary>
/// On the PostgreSQL metadata database: what a script returns, logs and takes, its cancellation, a
/// gateway for a script, and a script as an MCP tool.
/// </summary>
public class ScriptsGatewaysMcpTests : IClassFixture<McpServiceFixture>
{
    private readonly McpServiceFixture _service;

    public ScriptsGatewaysMcpTests(McpServiceFixture service) => _service = service;

    private async Task<(HttpClient Client, long ProjectId)> ProjectAsync(string name)
        => (await _service.SignedInClientAsync(), _service.CreateProject(name));

    private static async Task<long> CreateScriptAsync(HttpClient client, object script)
        => (long)await ReadAsync(await client.PostAsync("api/scripts", Json(script)));

    private static StringContent InProject(long projectId, params (string Key, string Value)[] parameters)
        => Json(parameters.Select(parameter => new { parameter.Key, parameter.Value }).Append(new { Key = "ProjectId", Value = projectId.ToString() }));

    [Fact] // a returned table is the run's data, WriteLog lines are in its run log, a parameter its input schema names is its variable
    public async Task ScriptReturnsItsTableLogsItsLinesAndTakesItsParameter()
    {
        var (client, projectId) = await ProjectAsync("ScriptTable");
        var id = await CreateScriptAsync(client, new
        {
            name = "Table", projectId, language = "Expression",
            code = "WriteLog(\"rows for \" + who); ToDataFrame([[1, \"a\"], [2, \"b\"]], [\"n\", \"s\"])",
            configuration = new { InputSchema = new { type = "object", properties = new { who = new { type = "string" } } } }
        });

        var run = await ReadAsync(await client.PostAsync($"api/scripts/runsync/{id}", InProject(projectId, ("who", "tester"))));

        Assert.Null((string)run["error"]);
        var table = Assert.Single(run["data"]);
        Assert.Equal("[[1,\"a\"],[2,\"b\"]]", table["contents"]["rows"].ToString(Newtonsoft.Json.Formatting.None));
        var runLog = await ReadAsync(await client.GetAsync($"api/scripts/runlog/last/{id}"));
        Assert.Contains("rows for tester", (string)runLog["log"]);
    }

    [Fact] // a failing script answers its error; its run log ends with the error and keeps the lines before it
    public async Task FailingScriptAnswersItsErrorInItsRunLog()
    {
        var (client, projectId) = await ProjectAsync("ScriptError");
        var id = await CreateScriptAsync(client, new { name = "Fails", projectId, language = "Expression", code = "WriteLog(\"before\"); NoSuchFunction(1)" });

        var run = await ReadAsync(await client.PostAsync($"api/scripts/runsync/{id}", InProject(projectId)));

        Assert.Contains("NoSuchFunction", (string)run["error"]);
        var runLog = await ReadAsync(await client.GetAsync($"api/scripts/runlog/last/{id}"));
        Assert.Equal("Error", (string)runLog["runResult"]);
        Assert.Contains("before", (string)runLog["log"]);
    }

    [Fact] // terminating the operation of a running script stops it with the cancellation error (its operation is the one stored in its run log)
    public async Task TerminatedScriptStopsWithTheCancellationError()
    {
        var (client, projectId) = await ProjectAsync("ScriptTerminate");
        var id = await CreateScriptAsync(client, new { name = "Looper", projectId, language = "Expression", code = "let s = 0; for (let i = 0; i < 4000000; i++) { s = s + i; }; s" });
        var running = client.PostAsync($"api/scripts/runsync/{id}", InProject(projectId));

        long? operationId = null;
        for (var i = 0; i < 100 && operationId == null; i++)
        {
            await Task.Delay(100);
            operationId = _service.Read(db => db.ScriptLogs.Where(log => log.ScriptId == id && log.EndTime == null).Select(log => log.OperationId).FirstOrDefault());
        }
        Assert.NotNull(operationId);
        await ReadAsync(await client.PutAsync("api/operations/terminate", Json(new[] { operationId.Value })));

        var run = await ReadAsync(await running);
        Assert.Contains("Operation was cancelled by a user.", (string)run["log"]);
        Assert.True(_service.Read(db => db.ScriptLogs.Single(log => log.ScriptId == id).Flags) == (int)Common.CoreObject.Script.LogEntry.FlagsType.Canceled);
    }

    [Fact] // a script id that does not exist answers 404 with its error
    public async Task UnknownScriptAnswersNotFoundWithItsError()
    {
        var client = await _service.SignedInClientAsync();

        var response = await client.PostAsync("api/scripts/runsync/999999", Json(Array.Empty<object>()));

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.Equal("Not found", (string)JToken.Parse(await response.Content.ReadAsStringAsync())["Exception"]["ExceptionMessage"]);
    }

    [Fact] // a gateway registered for a script serves the script's project
    public async Task GatewayRegistersForAScript()
    {
        var (client, projectId) = await ProjectAsync("GatewayScript");
        var id = await CreateScriptAsync(client, new { name = "Import", projectId, language = "Expression", code = "1" });

        var response = await client.PostAsync($"api/taskpools/gateways/scriptgateway?scriptId={id}", null);
        var taskPoolId = await response.Content.ReadAsStringAsync();

        Assert.True(response.IsSuccessStatusCode, taskPoolId);
        Assert.Empty(await ReadAsync(await client.GetAsync($"api/taskpools/{taskPoolId}")));
    }

    [Fact] // a script marked as an MCP tool through the API is listed by tools/list and tools/call runs it with its arguments
    public async Task ScriptMarkedAsToolIsListedAndCalledWithArguments()
    {
        var (client, projectId) = await ProjectAsync("McpTool");
        var id = await CreateScriptAsync(client, new
        {
            name = "Greet", projectId, language = "Expression", code = "\"Hello \" + name", mcpPrimitiveType = "Tool",
            configuration = new { InputSchema = new { type = "object", properties = new { name = new { type = "string" } } } }
        });
        string sessionId = null;
        async Task<JToken> McpAsync(object message)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "api/mcp") { Content = Json(message) };
            request.Headers.Accept.ParseAdd("application/json");
            request.Headers.Accept.ParseAdd("text/event-stream");
            if (sessionId != null) request.Headers.Add("Mcp-Session-Id", sessionId);
            var response = await client.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, text);
            sessionId ??= response.Headers.GetValues("Mcp-Session-Id").First();
            var data = text.Split('\n').FirstOrDefault(line => line.StartsWith("data:"));
            return data == null ? null : JToken.Parse(data.Substring(5));
        }

        await McpAsync(new { jsonrpc = "2.0", id = 1, method = "initialize", @params = new { protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "test", version = "1" } } });
        await McpAsync(new { jsonrpc = "2.0", method = "notifications/initialized" });
        var tools = await McpAsync(new { jsonrpc = "2.0", id = 2, method = "tools/list", @params = new { } });
        var call = await McpAsync(new { jsonrpc = "2.0", id = 3, method = "tools/call", @params = new { name = $"greet-{id}", arguments = new { name = "MCP" } } });

        Assert.Contains(tools["result"]["tools"], tool => (string)tool["name"] == $"greet-{id}");
        Assert.Equal("Hello MCP", (string)call["result"]["content"][0]["text"]);
    }

    [Fact] // api/analysis/cancel from the signed-in client stops its running query of that QueryIdentifier, which ends as cancelled
    public async Task QueryCancelledByItsIdentifierEndsAsCancelled()
    {
        var client = await _service.SignedInClientAsync();
        var query = client.PostAsync("api/expression/query", Json(new { QueryIdentifier = "cancelledquery", Root = "[1]", Values = new[] { new { Name = "v", Expression = "[Sleep(4000), 7]" } } }));
        Common.Sql.Entities.DbOperationStatus Operation() => _service.Read(db => db.OperationStatuses.Where(o => o.Name == "ExpressionController.RunExpressionAnalysis").OrderBy(o => o.Id).ToList().LastOrDefault());
        for (var i = 0; i < 100 && Operation() == null; i++)
            await Task.Delay(50);

        var cancel = await client.PostAsync("api/analysis/cancel", Json(new[] { "cancelledquery" }));
        var answer = await query;

        Assert.Equal(HttpStatusCode.NoContent, cancel.StatusCode);
        Assert.False(answer.IsSuccessStatusCode);
        Assert.Contains("cancelled by a user", await answer.Content.ReadAsStringAsync());
        Assert.True(Operation().Flags?.HasFlag(Common.CoreObject.OperationStatus.FlagsType.Canceled));
        Assert.NotNull(Operation().EndTime);
    }

    [Fact] // an operation that ended has its end time
    public async Task OperationThatEndedHasItsEndTime()
    {
        var client = await _service.SignedInClientAsync();
        await ReadAsync(await client.PostAsync("api/projects", Json(new { identifier = "Operations" })));

        var operation = _service.Read(db => db.OperationStatuses.Where(o => o.Name == "ProjectsController.Post").OrderBy(o => o.Id).ToList().Last());
        Assert.NotNull(operation.EndTime);
    }
}
