using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

using static Selvano.ProcessAnalyzer.Service.Tests.ServiceFixture;

namespace Selvano.ProcessAnalyzer.Service.Tests;

/// <summary>
/// One test per job of the service, each through the running pipeline.
/// </summary>
public class ServiceJobsTests : IClassFixture<ServiceFixture>
{
    private readonly ServiceFixture _service;

    public ServiceJobsTests(ServiceFixture service) => _service = service;

    [Fact] // sign-in (the token log-on of WebApiCore), server info, sign-out
    public async Task SignInServerInfoAndSignOut()
    {
        var client = await _service.SignedInClientAsync();
        var info = await ReadAsync(await _service.CreateClient().GetAsync("api/serverinfo"));
        Assert.NotNull(info["databaseMajorVersion"]);
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("api/signout", null)).StatusCode);
    }

    [Fact] // a wrong password gets no token
    public async Task WrongPasswordIsRefused()
    {
        var response = await _service.CreateClient().PostAsync("token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password", ["username"] = "Administrator", ["password"] = "wrong",
        }));
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Theory] // the log-on rules of the metadata database: a deleted user (flag 1) is not found, an inactive one (flag 2) is refused
    [InlineData(1, "Invalid username or password.")]
    [InlineData(2, "User account is inactive.")]
    public async Task DeletedAndInactiveUsersAreRefused(int flags, string error)
    {
        var logOnName = "flagged" + flags;
        _service.AddUser(logOnName, "Flagged-Password-1", flags);
        var response = await _service.CreateClient().PostAsync("token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password", ["username"] = logOnName, ["password"] = "Flagged-Password-1",
        }));
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Equal(error, (string)JObject.Parse(await response.Content.ReadAsStringAsync())["error_description"]);
    }

    [Fact] // roles (users, memberships and role assignments: UsersAndSignInTests)
    public async Task RolesAreListed()
    {
        var client = await _service.SignedInClientAsync();
        var roles = await ReadAsync(await client.GetAsync("api/users/roles"));
        Assert.Contains(roles, role => (string)role["name"] == "Administrator" && (bool)role["isGlobal"]);
    }

    [Fact] // system settings (user settings: UsersAndSignInTests)
    public async Task SystemSettingIsStored()
    {
        var client = await _service.SignedInClientAsync();
        await ReadAsync(await client.PostAsync("api/systemsettings", Json(new Dictionary<string, string> { ["DefaultUiLanguage"] = "fi" })));
        Assert.Equal("fi", _service.Read(db => db.Configuration.Single(row => row.Key == "DefaultUiLanguage").Value));
    }

    [Fact] // projects and models (joined from 007)
    public async Task CreatedModelIsListedInItsProject()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = _service.CreateProject("ListedProject");
        var projects = await ReadAsync(await client.GetAsync("api/projects"));
        Assert.Contains(projects, project => (long)project["id"] == projectId && (string)project["identifier"] == "ListedProject");
        var model = await ReadAsync(await client.PostAsync("api/models", Json(new { id = 0, name = "ListedModel", projectId, configuration = "{}" })));
        var models = await ReadAsync(await client.GetAsync("api/models"));
        Assert.Contains(models, m => (long)m["id"] == (long)model["id"] && (string)m["name"] == "ListedModel");
    }

    [Fact] // data tables: create (the other data table calls: DataTablesAndImportTests)
    public async Task DataTableIsCreatedInItsProject()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = _service.CreateProject("DataTables");
        var dataTable = await ReadAsync(await client.PostAsync("api/datatables", Json(new { name = "Cases", projectId })));
        Assert.Equal("Cases", (string)dataTable["name"]);
        Assert.Equal(projectId, _service.Read(db => db.IntegrationTables.Single(table => table.Id == (long)dataTable["id"]).ProjectId));
    }

    [Fact] // expressions (the answer is the value as JSON, a single number too)
    public async Task ExpressionIsEvaluated()
    {
        var client = await _service.SignedInClientAsync();
        var result = await ReadAsync(await client.PostAsync("api/expression", Json(new { Expression = "1 + 2 * 3" })));
        Assert.Equal(new JValue(7), result);
    }

    [Fact] // filters of a model
    public async Task ModelHasNoFiltersAtFirst()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = _service.CreateProject("ModelFilters");
        var model = await ReadAsync(await client.PostAsync("api/models", Json(new { id = 0, name = "Unfiltered", projectId, configuration = "{}" })));
        var filters = await ReadAsync(await client.GetAsync($"api/filters?modelId={(long)model["id"]}"));
        Assert.Empty(filters);
    }

    [Fact] // scripts (joined from 007): create, run in its project, delete (a run without context ids: ProjectsModelsFiltersTests)
    public async Task ScriptIsCreatedRunAndDeleted()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = _service.CreateProject("RunScript");
        var id = (long)await ReadAsync(await client.PostAsync("api/scripts", Json(new { name = "RunScript", projectId, code = "1 + 1", language = "Expression" })));
        Assert.True(_service.Read(db => db.Scripts.Any(script => script.Id == id)));
        var run = await ReadAsync(await client.PostAsync($"api/scripts/runsync/{id}", Json(new[] { new { Key = "ProjectId", Value = projectId.ToString() } })));
        Assert.Null((string)run["error"]);
        Assert.Contains("Result: 2", (string)run["log"]);
        await ReadAsync(await client.DeleteAsync($"api/scripts/{id}"));
    }

    [Fact] // on-premise gateways of a task pool
    public async Task GatewayRegistersAndUnregisters()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = _service.CreateProject("Gateways");
        var response = await client.PostAsync($"api/taskpools/gateways/projectgateway?projectId={projectId}", null);
        var gatewayId = await response.Content.ReadAsStringAsync(); // the id as plain text
        Assert.True(response.IsSuccessStatusCode, gatewayId);
        await ReadAsync(await client.DeleteAsync($"api/taskpools/gateways/{gatewayId}"));
    }

    [Fact] // the MCP endpoint answers an initialize request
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

    [Fact] // external sign-in starts at the identity provider (without one configured, it says so)
    public async Task ExternalSignInNeedsItsIdentityProvider()
    {
        var client = _service.CreateClient(new Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var response = await client.GetAsync("api/saml");
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }
}
