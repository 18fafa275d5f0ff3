using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Selvano.ProcessAnalyzer.Service.Tests;

/// <summary>
/// One test per job of the service (PLAN.md §4, jobs 1–12), each through the running pipeline.
/// </summary>
public class ServiceJobsTests : IClassFixture<ServiceFixture>
{
    private readonly ServiceFixture _service;

    public ServiceJobsTests(ServiceFixture service) => _service = service;

    private static StringContent Json(object body) => new(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");

    private static async Task<JToken> ReadAsync(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {text}");
        return text.Length == 0 ? null : JToken.Parse(text);
    }

    private async Task<long> CreateProjectAsync(HttpClient client, string name)
        => (long)await ReadAsync(await client.PostAsync("api/projects", Json(new { name })));

    [Fact] // 1: sign-in (the token log-on of WebApiCore), server info, sign-out
    public async Task SignInServerInfoAndSignOut()
    {
        var client = await _service.SignedInClientAsync();
        var info = await ReadAsync(await _service.CreateClient().GetAsync("api/serverinfo"));
        Assert.NotNull(info["databaseMajorVersion"]);
        await ReadAsync(await client.PostAsync("api/signout", null));
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/users")).StatusCode);
    }

    [Fact] // 2: users and groups
    public async Task CreatedUserIsListed()
    {
        var client = await _service.SignedInClientAsync();
        var id = (long)await ReadAsync(await client.PostAsync("api/users", Json(new { loginName = "analyst1", password = "Analyst-Password-1", isGroup = false, isActive = true })));
        var user = await ReadAsync(await client.GetAsync($"api/users/{id}"));
        Assert.Equal("analyst1", (string)user["loginName"]);
    }

    [Fact] // 3: user settings
    public async Task UserSettingIsStored()
    {
        var client = await _service.SignedInClientAsync();
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("api/usersettings", Json(new Dictionary<string, string> { ["theme"] = "dark" }))).StatusCode);
    }

    [Fact] // 4: projects (joined from 007)
    public async Task CreatedProjectIsListed()
    {
        var client = await _service.SignedInClientAsync();
        var id = await CreateProjectAsync(client, "Job4");
        var projects = await ReadAsync(await client.GetAsync("api/projects"));
        Assert.Contains(projects, project => (long)project["id"] == id && (string)project["name"] == "Job4");
    }

    [Fact] // 5: data tables
    public async Task CreatedDataTableIsListedInItsProject()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = await CreateProjectAsync(client, "Job5");
        await ReadAsync(await client.PostAsync("api/datatables", Json(new { name = "Cases", projectId })));
        var dataTables = await ReadAsync(await client.GetAsync($"api/datatables?projectId={projectId}"));
        Assert.Contains(dataTables, dataTable => (string)dataTable["name"] == "Cases");
    }

    [Fact] // 6: import a CSV stream into a data table
    public async Task CsvStreamIsImportedIntoDataTable()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = await CreateProjectAsync(client, "Job6");
        var body = new MemoryStream();
        using (var writer = new BinaryWriter(body, Encoding.UTF8, true))
        {
            var parameters = new Dictionary<string, string> { ["FileName"] = "events.csv", ["ProjectId"] = projectId.ToString(), ["DataTableName"] = "Events", ["CSVHeaderIncluded"] = "true" };
            writer.Write(parameters.Count);
            foreach (var (key, value) in parameters)
            {
                writer.Write(key);
                writer.Write(value);
            }
            writer.Write(Encoding.UTF8.GetBytes("CaseId,EventType,Timestamp\n1,A,2024-01-01 10:00:00\n1,B,2024-01-01 11:00:00\n"));
        }
        await ReadAsync(await client.PostAsync("api/importStream", new ByteArrayContent(body.ToArray())));
        var dataTables = await ReadAsync(await client.GetAsync($"api/datatables?projectId={projectId}"));
        Assert.Contains(dataTables, dataTable => (string)dataTable["name"] == "Events");
    }

    [Fact] // 7: expressions
    public async Task ExpressionIsEvaluated()
    {
        var client = await _service.SignedInClientAsync();
        var result = await ReadAsync(await client.PostAsync("api/expression", Json(new { Expression = "1 + 2" })));
        Assert.Equal(3, (int)result);
    }

    [Fact] // 8: filters of a model
    public async Task ModelHasNoFiltersAtFirst()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = await CreateProjectAsync(client, "Job8");
        var model = await ReadAsync(await client.PostAsync("api/models", Json(new { name = "Model8", projectId })));
        var filters = await ReadAsync(await client.GetAsync($"api/filters?modelId={(long)model["id"]}"));
        Assert.Empty(filters);
    }

    [Fact] // 9: scripts (joined from 007): create, run synchronously, its run log
    public async Task ScriptRunsSynchronously()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = await CreateProjectAsync(client, "Job9");
        var id = (long)await ReadAsync(await client.PostAsync("api/scripts", Json(new { name = "Job9", projectId, code = "1 + 1", language = "Expression" })));
        await ReadAsync(await client.PostAsync($"api/scripts/runsync/{id}", Json(Array.Empty<object>())));
        var log = await ReadAsync(await client.GetAsync($"api/scripts/runlog/last/{id}"));
        Assert.Equal("Success", (string)log["runResult"]);
    }

    [Fact] // 10: on-premise gateways of a task pool
    public async Task GatewayRegistersAndUnregisters()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = await CreateProjectAsync(client, "Job10");
        var gatewayId = (string)await ReadAsync(await client.PostAsync($"api/taskpools/gateways/job10?projectId={projectId}", null));
        await ReadAsync(await client.DeleteAsync($"api/taskpools/gateways/{gatewayId}"));
    }

    [Fact] // 11: the MCP endpoint answers an initialize request
    public async Task McpEndpointInitializes()
    {
        var client = await _service.SignedInClientAsync();
        var request = new HttpRequestMessage(HttpMethod.Post, "api/mcp")
        {
            Content = Json(new { jsonrpc = "2.0", id = 1, method = "initialize", @params = new { protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "test", version = "1" } } })
        };
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.Accept.ParseAdd("text/event-stream");
        var response = await client.SendAsync(request);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
    }

    [Fact] // 12: external sign-in starts at the identity provider (without one configured, it says so)
    public async Task ExternalSignInNeedsItsIdentityProvider()
    {
        var client = _service.CreateClient(new Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var response = await client.GetAsync("api/saml");
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }
}
