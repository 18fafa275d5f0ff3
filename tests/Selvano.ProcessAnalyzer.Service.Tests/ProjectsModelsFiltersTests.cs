using System.IO.Compression;
using System.Net;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Xunit;

using static Selvano.ProcessAnalyzer.Service.Tests.ServiceFixture;

namespace Selvano.ProcessAnalyzer.Service.Tests;

/// <summary>
/// On the PostgreSQL metadata database: projects, models (export, delete, access), filters, dashboards and
/// script runs without context ids.
/// </summary>
public class ProjectsModelsFiltersTests : IClassFixture<ServiceFixture>
{
    private readonly ServiceFixture _service;

    public ProjectsModelsFiltersTests(ServiceFixture service) => _service = service;

    /// <summary>
    /// A model whose events (cases c1, c2 and c3; c1 and c3 shipped) come from an expression.
    /// </summary>
    private static Task<long> CreateOrdersModelAsync(HttpClient client, long projectId) => CreateModelAsync(client, projectId,
        "ToDataFrame([[\"c1\",\"Order\",DateTime(2024,1,1)],[\"c1\",\"Ship\",DateTime(2024,1,3)],[\"c2\",\"Order\",DateTime(2024,1,2)]," +
        "[\"c3\",\"Order\",DateTime(2024,1,5)],[\"c3\",\"Ship\",DateTime(2024,1,6)]],[\"C\",\"A\",\"T\"])");

    private static object ShippedRules => new { Items = new[] { new { Type = "IncludeEventTypes", Items = new[] { new { Type = "EventType", Values = new[] { "Ship" } } } } } };

    [Fact] // projects are created (the creator owns them) and one renamed
    public async Task ProjectsAreCreatedAndRenamed()
    {
        var client = await _service.SignedInClientAsync();
        var alpha = (long)(await ReadAsync(await client.PostAsync("api/projects", Json(new { identifier = "Alpha", description = "first" }))))["id"];
        var beta = (long)(await ReadAsync(await client.PostAsync("api/projects", Json(new { identifier = "Beta", description = "second" }))))["id"];
        Assert.NotEqual(alpha, beta);
        await ReadAsync(await client.PutAsync($"api/projects/{beta}", Json(new { id = beta, identifier = "Beta2", description = "renamed" })));
        Assert.Equal("Beta2", _service.Read(db => db.Projects.Single(project => project.Id == beta).Name));
        Assert.True(_service.Read(db => db.UserRoles.Any(role => role.ProjectId == alpha && role.UserId == 1 && role.RoleId == 1)));
    }

    [Fact] // a model is exported (its configuration in the stream) and deleted (to the recycle bin)
    public async Task ModelIsExportedAndDeleted()
    {
        var client = await _service.SignedInClientAsync();
        var modelId = await CreateOrdersModelAsync(client, _service.CreateProject("Export"));
        var response = await client.GetAsync($"api/models/export/{modelId}");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var reader = new StreamReader(new GZipStream(await response.Content.ReadAsStreamAsync(), CompressionMode.Decompress));
        var exported = await reader.ReadToEndAsync();
        Assert.Contains("name=\"Orders\"", exported);
        Assert.Contains("value=\"Ship\"", exported);

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"api/models/{modelId}")).StatusCode);
        Assert.Equal(DbModel.Flag.IsDeleted, _service.Read(db => db.Models.Single(model => model.Id == modelId).Flags) & DbModel.Flag.IsDeleted);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/models/{modelId}")).StatusCode);
    }

    [Fact] // a model without a data source has no event log to export: the code's own error
    public async Task ModelWithoutDataSourceIsNotExported()
    {
        var client = await _service.SignedInClientAsync();
        var model = await ReadAsync(await client.PostAsync("api/models", Json(new { id = 0, name = "Empty", projectId = _service.CreateProject("NoSource"), configuration = (string)null })));
        var response = await client.GetAsync($"api/models/export/{(long)model["id"]}");
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Contains("Datasource is not defined", await response.Content.ReadAsStringAsync());
    }

    [Fact] // as the administrator, an expression with a model id and one with a filter id pass the access check and read the model
    public async Task ExpressionReadsTheModelOfItsModelOrFilter()
    {
        var client = await _service.SignedInClientAsync();
        var modelId = await CreateOrdersModelAsync(client, _service.CreateProject("Access"));
        var filterId = (long)await ReadAsync(await client.PostAsync($"api/filters/{modelId}", Json(new { ModelId = modelId, Name = "Shipped", Rules = ShippedRules })));

        var cases = await ReadAsync(await client.PostAsync("api/expression", Json(new { Expression = "[Count(Cases)]", ModelId = modelId, ContextType = "EventLog" })));
        Assert.Equal("[3]", cases.ToString(Newtonsoft.Json.Formatting.None));
        var shippedCases = await ReadAsync(await client.PostAsync("api/expression", Json(new { Expression = "[Count(Cases)]", FilterId = filterId, ContextType = "EventLog" })));
        Assert.Equal("[2]", shippedCases.ToString(Newtonsoft.Json.Formatting.None));
    }

    [Fact] // a query with a filter id has a row for each case of the filtered event log, its values evaluated in the case's context
    public async Task QueryOfAFilterHasARowForEachCase()
    {
        var client = await _service.SignedInClientAsync();
        var modelId = await CreateOrdersModelAsync(client, _service.CreateProject("Query"));
        var filterId = (long)await ReadAsync(await client.PostAsync($"api/filters/{modelId}", Json(new { ModelId = modelId, Name = "Shipped", Rules = ShippedRules })));

        var result = await ReadAsync(await client.PostAsync("api/expression/query?responseType=object", Json(new
        {
            FilterId = filterId, ContextType = "EventLog", Root = "Cases",
            Values = new[] { new { Name = "Case", Expression = "Name" }, new { Name = "N", Expression = "Count(Events)" } }
        })));
        Assert.Equal("[[\"c1\",1],[\"c3\",1]]", result["Rows"].ToString(Newtonsoft.Json.Formatting.None));
    }

    [Fact] // a script runs without context ids (the user's default ids: none here)
    public async Task ScriptRunsWithoutContextIds()
    {
        var client = await _service.SignedInClientAsync();
        var id = (long)await ReadAsync(await client.PostAsync("api/scripts", Json(new { name = "NoContext", projectId = _service.CreateProject("Scripts"), code = "1 + 1", language = "Expression" })));
        var run = await ReadAsync(await client.PostAsync($"api/scripts/runsync/{id}", Json(Array.Empty<object>())));
        Assert.Null((string)run["error"]);
        Assert.Contains("Result: 2", (string)run["log"]);
    }

    [Fact] // a model-bound analysis reads the model's event log, its cases pre-processed with their events
    public async Task PathAnalysisOfTheModelIsMade()
    {
        var client = await _service.SignedInClientAsync();
        var modelId = await CreateOrdersModelAsync(client, _service.CreateProject("Path"));
        var analysis = await ReadAsync(await client.PostAsync("api/analysis/Path", Json(new { ModelId = modelId.ToString() })));
        Assert.Equal("Order", (string)analysis["rootActivity"]["name"]);
        Assert.Equal(3, (int)analysis["rootActivity"]["count"]);
    }

    [Fact] // a filter created as the client sends it (no publish mode) is read, copied and deleted
    public async Task FilterIsCreatedReadCopiedAndDeleted()
    {
        var client = await _service.SignedInClientAsync();
        var modelId = await CreateOrdersModelAsync(client, _service.CreateProject("Filters"));
        var filterId = (long)await ReadAsync(await client.PostAsync($"api/filters/{modelId}", Json(new { ModelId = modelId, Name = "Shipped", Rules = ShippedRules })));

        var filter = await ReadAsync(await client.GetAsync($"api/filters/{filterId}"));
        Assert.Equal("Shipped", (string)filter["name"]);
        Assert.Contains("Ship", (string)filter["rulesJson"]);
        Assert.Equal("Administrator", (string)filter["createdBy"]);

        var copyId = (long)await ReadAsync(await client.PutAsync($"api/filters/copy/{filterId}", Json(new { })));
        Assert.NotEqual(filterId, copyId);
        var copy = await ReadAsync(await client.GetAsync($"api/filters/{copyId}"));
        Assert.Equal("Shipped.1", (string)copy["name"]);
        Assert.Equal((string)filter["rulesJson"], (string)copy["rulesJson"]);

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"api/filters/{filterId}")).StatusCode);
        var filters = await ReadAsync(await client.GetAsync($"api/filters?modelId={modelId}"));
        Assert.Equal(new[] { copyId }, filters.Select(item => (long)item["id"]));
    }

    [Theory] // a filter keeps the publish mode it was created with when it is updated (the operations' names of one mode)
    [InlineData("Draft")]
    [InlineData("Default")]
    [InlineData("Test")]
    public async Task FilterIsUpdatedInItsOwnPublishMode(string publishMode)
    {
        var client = await _service.SignedInClientAsync();
        var modelId = await CreateOrdersModelAsync(client, _service.CreateProject("Modes" + publishMode));
        var filterId = (long)await ReadAsync(await client.PostAsync($"api/filters/{modelId}", Json(new { ModelId = modelId, Name = "F", PublishMode = publishMode, Rules = ShippedRules })));
        var response = await client.PutAsync($"api/filters/{filterId}", Json(new { ModelId = modelId, Name = "F2", PublishMode = publishMode, Rules = ShippedRules }));
        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        Assert.Equal("F2", _service.Read(db => db.Filters.Single(item => item.Id == filterId).Name));
    }

    [Fact] // new dashboards with negative ids get the ids the database gives, one for each view
    public async Task NewDashboardsGetTheDatabasesIds()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = _service.CreateProject("Dashboards");
        var first = await ReadAsync(await client.PostAsync($"api/dashboards?projectId={projectId}",
            Json(new { Views = new[] { new { id = -1, name = "Sales", identifier = "sales", typeName = "View" } } })));
        Assert.True((long)first["id"] > 0);
        Assert.Equal((long)first["id"], (long)first["idMappings"]["-1"]);
        var second = await ReadAsync(await client.PostAsync($"api/dashboards?projectId={projectId}",
            Json(new { Views = new[] { new { id = -1, name = "Ops", identifier = "ops", typeName = "View" }, new { id = -2, name = "Detail", identifier = "ops-detail", typeName = "View" } } })));
        var ids = new[] { (long)second["idMappings"]["-1"], (long)second["idMappings"]["-2"] };
        Assert.All(ids, id => Assert.True(_service.Read(db => db.Dashboards.Any(element => element.Id == id))));
        Assert.Equal(3, ids.Append((long)first["id"]).Distinct().Count());
    }

    [Fact] // a dashboard returns the elements its sub-elements reference by identifierPath, with their ids
    public async Task DashboardReturnsTheElementsItReferences()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = _service.CreateProject("References");
        var chart = (long)(await ReadAsync(await client.PostAsync($"api/dashboards?projectId={projectId}",
            Json(new { Views = new[] { new { id = 0, name = "Chart", identifier = "chart", typeName = "View" } } }))))["id"];
        var main = (long)(await ReadAsync(await client.PostAsync($"api/dashboards?projectId={projectId}",
            Json(new { Views = new[] { new { id = 0, name = "Main", identifier = "main", typeName = "View",
                subElements = new object[] { new { identifierPath = "chart" }, new { element = new { subElements = new[] { new { identifierPath = "missing" } } } } } } } }))))["id"];

        var dashboard = await ReadAsync(await client.GetAsync($"api/dashboards/{main}"));
        Assert.Equal(new[] { main, chart }, dashboard["views"].Select(view => (long)view["id"]));
        Assert.Equal(chart, (long)dashboard["views"][0]["subElements"][0]["elementId"]);
        Assert.Null(dashboard["views"][0]["subElements"][1]["element"]["subElements"][0]["elementId"]);
    }

    [Fact] // a filter id that names no filter gets the code's own access refusal, not a SQL Server-only look-up
    public async Task WrongFilterIdIsRefused()
    {
        var client = await _service.SignedInClientAsync();
        var copy = await client.PutAsync("api/filters/copy/999999", Json(new { }));
        Assert.Equal(HttpStatusCode.Forbidden, copy.StatusCode);
        var query = await client.PostAsync("api/expression/query", Json(new { FilterId = 999999, ContextType = "EventLog", Root = "Cases", Values = new[] { new { Name = "Case", Expression = "Name" } } }));
        foreach (var body in new[] { await copy.Content.ReadAsStringAsync(), await query.Content.ReadAsStringAsync() })
            Assert.Contains("\"UnauthorizedAccess\"", body);
    }

    [Fact] // a child project is nested under its parent in the list and listed in the parent's childProjects
    public async Task ChildProjectIsListedUnderItsParent()
    {
        var client = await _service.SignedInClientAsync();
        var parent = (long)(await ReadAsync(await client.PostAsync("api/projects", Json(new { identifier = "TreeParent" }))))["id"];
        var child = (long)(await ReadAsync(await client.PostAsync($"api/projects?projectId={parent}", Json(new { identifier = "TreeChild" }))))["id"];

        var projects = await ReadAsync(await client.GetAsync("api/projects"));
        Assert.DoesNotContain(projects, project => (long)project["id"] == child);
        Assert.Equal(new[] { child }, projects.Single(project => (long)project["id"] == parent)["childProjects"].Select(project => (long)project["id"]));
        var one = await ReadAsync(await client.GetAsync($"api/projects/{parent}"));
        Assert.Equal(new[] { child }, one["childProjects"].Select(project => (long)project["id"]));
    }

    [Fact] // a UI element is moved between projects each time; a project is not moved under its own child
    public async Task MovesBetweenProjectsSucceedAndACycleIsRefused()
    {
        var client = await _service.SignedInClientAsync();
        var parent = (long)(await ReadAsync(await client.PostAsync("api/projects", Json(new { identifier = "MoveParent" }))))["id"];
        var child = (long)(await ReadAsync(await client.PostAsync($"api/projects?projectId={parent}", Json(new { identifier = "MoveChild" }))))["id"];
        var element = (long)(await ReadAsync(await client.PostAsync($"api/uielements?projectId={parent}", Json(new { id = 0, name = "Chart", identifier = "chart", typeName = "View" }))))["id"];

        for (var i = 0; i < 8; i++)
        {
            var target = i % 2 == 0 ? child : parent;
            var response = await client.PostAsync($"api/uielements/setproject/{target}", Json(new[] { new { id = element, type = "uielement" } }));
            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            Assert.Equal(target, _service.Read(db => db.Dashboards.Single(item => item.Id == element).ProjectId));
        }

        var cycle = await client.PostAsync($"api/uielements/setproject/{child}", Json(new[] { new { id = parent, type = "project" } }));
        Assert.Equal(HttpStatusCode.BadRequest, cycle.StatusCode);
        Assert.Contains("would have caused a cycle", await cycle.Content.ReadAsStringAsync());
        Assert.Null(_service.Read(db => db.Projects.Single(project => project.Id == parent).ParentId));
    }

    [Fact] // a dashboard with an element of no type is saved back as it was read (its typeName is "")
    public async Task DashboardWithAnUntypedElementIsSavedBack()
    {
        var client = await _service.SignedInClientAsync();
        var projectId = _service.CreateProject("Untyped");
        var part = (long)(await ReadAsync(await client.PostAsync($"api/dashboards?projectId={projectId}",
            Json(new { Views = new[] { new { id = -1, name = "Part", identifier = "part", typeName = (string)null } } }))))["idMappings"]["-1"];
        var main = (long)(await ReadAsync(await client.PostAsync($"api/dashboards?projectId={projectId}",
            Json(new { Views = new[] { new { id = 0, name = "Main", identifier = "main", typeName = "View", subElements = new[] { new { identifierPath = "part" } } } } }))))["id"];

        var dashboard = await ReadAsync(await client.GetAsync($"api/dashboards/{main}"));
        Assert.Equal("", (string)dashboard["views"][1]["typeName"]);
        var response = await client.PutAsync($"api/dashboards/{main}", Json(dashboard));
        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        Assert.Null(_service.Read(db => db.Dashboards.Single(item => item.Id == part).Type));
    }
}
