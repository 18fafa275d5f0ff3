using System.Net;
using System.Net.Http.Headers;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.Properties;
using Xunit;

using static Selvano.ProcessAnalyzer.Service.Tests.ServiceFixture;

namespace Selvano.ProcessAnalyzer.Service.Tests;

/// <summary>
/// The service of <see cref="ServiceFixture"/> with one client of the built-in identity provider's client_credentials grant, mapped to the administrator.
/// </summary>
public class ClientCredentialsServiceFixture : ServiceFixture
{
    public ClientCredentialsServiceFixture()
    {
        // The environment's setting is read again when the settings are refreshed.
        Environment.SetEnvironmentVariable("QPRPA_BUILT_IN_O_AUTH_SERVER_CONFIGURATION", "{\"Issuer\":\"http://localhost\",\"AcceptedAudiences\":null," +
            "\"ClientCredentials\":[{\"ClientId\":\"robot\",\"ClientSecret\":\"robot-secret\",\"MappedUserLoginName\":\"Administrator\"}]}");
        Services.GetRequiredService<ICoreSettings<CoreSettings>>().GetCoreSettings(true);
    }
}

/// <summary>
/// On the PostgreSQL metadata database: the log-on name look-up, users and groups, memberships, role
/// assignments, password change, user settings and system settings.
/// </summary>
public class UsersAndSignInTests : IClassFixture<ClientCredentialsServiceFixture>
{
    private readonly ClientCredentialsServiceFixture _service;

    public UsersAndSignInTests(ClientCredentialsServiceFixture service) => _service = service;

    private async Task<HttpResponseMessage> TokenAsync(string userName, string password) =>
        await _service.CreateClient().PostAsync("token", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["grant_type"] = "password", ["username"] = userName, ["password"] = password }));

    private async Task<HttpClient> SignedInClientAsync(string userName, string password)
    {
        var client = _service.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
            (string)(await ReadAsync(await TokenAsync(userName, password)))["access_token"]);
        return client;
    }

    [Fact] // the client_credentials grant finds its mapped user by log-on name (SqlCore.ValidateLoginName)
    public async Task ClientCredentialsTokenIsIssuedForTheMappedUser()
    {
        var token = await ReadAsync(await _service.CreateClient().PostAsync("builtin-oauth/token", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["grant_type"] = "client_credentials", ["client_id"] = "robot", ["client_secret"] = "robot-secret" })));
        var client = _service.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)token["access_token"]);
        Assert.Equal("1", (string)(await ReadAsync(await client.GetAsync("builtin-oauth/userinfo")))["sub"]);
    }

    [Fact] // the sign-in page of a registered client opens for the redirect address it registered, not for another host's
    public async Task AuthorizeTakesOnlyTheRegisteredRedirectAddress()
    {
        var clientId = (string)(await ReadAsync(await _service.CreateClient().PostAsync("builtin-oauth/register",
            Json(new { client_name = "Reports", redirect_uris = new[] { "https://reports.example.com/cb" } }))))["client_id"];
        string AuthorizeUrl(string redirectUri) => $"builtin-oauth/authorize?response_type=code&client_id={clientId}&redirect_uri={Uri.EscapeDataString(redirectUri)}&state=s1";
        Assert.Equal(HttpStatusCode.OK, (await _service.CreateClient().GetAsync(AuthorizeUrl("https://reports.example.com/cb"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _service.CreateClient().GetAsync(AuthorizeUrl("https://other.example.com/cb"))).StatusCode);
    }

    [Fact] // users are created, listed, read, updated, put in a group, given a role; one changes its password and signs in with it
    public async Task UsersAreCreatedListedUpdatedGroupedGivenARoleAndChangeTheirPassword()
    {
        var client = await _service.SignedInClientAsync();
        var erin = (long)await ReadAsync(await client.PostAsync("api/users", Json(new { loginName = "erin", fullName = "Erin", isActive = true, password = "Erin-Password-1" })));
        var frank = (long)await ReadAsync(await client.PostAsync("api/users", Json(new { loginName = "frank", isActive = true, password = "Frank-Password-1" })));
        var group = (long)await ReadAsync(await client.PostAsync("api/users", Json(new { loginName = "Engineers", isActive = true, isGroup = true })));

        var users = await ReadAsync(await client.GetAsync("api/users?isGroup=false"));
        Assert.Equal(["Administrator", "erin", "frank"], users.Select(user => (string)user["loginName"]).Where(name => name is "Administrator" or "erin" or "frank" or "Engineers"));
        await ReadAsync(await client.PutAsync("api/users", Json(new { id = erin, loginName = "erin", fullName = "Erin Edited", isActive = true })));
        Assert.Equal("Erin Edited", (string)(await ReadAsync(await client.GetAsync($"api/users/{erin}")))["fullName"]);

        await ReadAsync(await client.PutAsync("api/users/memberships", Json(new { groupId = group, memberId = frank, roleName = "Member" })));
        Assert.Contains(await ReadAsync(await client.GetAsync($"api/users/memberships/{frank}")), membership => (long)membership["groupId"] == group);
        // The group's creator administers it.
        Assert.Contains(await ReadAsync(await client.GetAsync($"api/users/memberships/{group}")),
            membership => (long)membership["memberId"] == 1 && (string)membership["roleName"] == "Administrator");
        await ReadAsync(await client.PutAsync("api/users/roleassignments", Json(new { id = frank, roleId = 2 })));
        Assert.Equal(2, (long)(await ReadAsync(await client.GetAsync($"api/users/roleassignments/{frank}"))).Single()["roleId"]);

        var erinClient = await SignedInClientAsync("erin", "Erin-Password-1");
        await ReadAsync(await erinClient.PutAsync("api/users/password", Json(new { currentPassword = "Erin-Password-1", newPassword = "Erin-Password-2" })));
        Assert.Equal(HttpStatusCode.OK, (await TokenAsync("erin", "Erin-Password-2")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await TokenAsync("erin", "Erin-Password-1")).StatusCode);
    }

    [Fact] // a second user with the same log-on name gets the code's own error (the unique index of the log-on name)
    public async Task RepeatedLogOnNameIsRefused()
    {
        var client = await _service.SignedInClientAsync();
        await ReadAsync(await client.PostAsync("api/users", Json(new { loginName = "gina", isActive = true, password = "Gina-Password-1" })));
        var response = await client.PostAsync("api/users", Json(new { loginName = "gina", isActive = true, password = "Gina-Password-2" }));
        Assert.False(response.IsSuccessStatusCode);
        Assert.Contains("A user with that name already exists.", await response.Content.ReadAsStringAsync());
    }

    [Fact] // without the user management permission a user sees itself and its groups, and asking for another user is refused
    public async Task UserWithoutManagementPermissionSeesItselfAndItsGroups()
    {
        var admin = await _service.SignedInClientAsync();
        var henry = (long)await ReadAsync(await admin.PostAsync("api/users", Json(new { loginName = "henry", isActive = true, password = "Henry-Password-1" })));
        await ReadAsync(await admin.PostAsync("api/users", Json(new { loginName = "ivy", isActive = true, password = "Ivy-Password-1" })));
        var group = (long)await ReadAsync(await admin.PostAsync("api/users", Json(new { loginName = "Testers", isActive = true, isGroup = true })));
        await ReadAsync(await admin.PutAsync("api/users/memberships", Json(new { groupId = group, memberId = henry, roleName = "Member" })));

        var henryClient = await SignedInClientAsync("henry", "Henry-Password-1");
        Assert.Equal(["henry", "Testers"], (await ReadAsync(await henryClient.GetAsync("api/users"))).Select(user => (string)user["loginName"]));
        Assert.Equal(HttpStatusCode.Forbidden, (await henryClient.GetAsync("api/users/1")).StatusCode);
    }

    [Fact] // a user with the Viewer role in a project may read its model, and so gets a model-bound analysis of it
    public async Task ViewerGetsAnAnalysisOfTheModel()
    {
        var admin = await _service.SignedInClientAsync();
        var projectId = _service.CreateProject("Viewed");
        var modelId = await CreateModelAsync(admin, projectId, "ToDataFrame([[\"v1\",\"Open\",DateTime(2024,1,1)],[\"v1\",\"Close\",DateTime(2024,1,2)]],[\"C\",\"A\",\"T\"])");
        var kate = (long)await ReadAsync(await admin.PostAsync("api/users", Json(new { loginName = "kate", isActive = true, password = "Kate-Password-1" })));
        await ReadAsync(await admin.PutAsync("api/users/roleassignments", Json(new { id = kate, projectId, roleId = 6 })));

        var kateClient = await SignedInClientAsync("kate", "Kate-Password-1");
        var analysis = await ReadAsync(await kateClient.PostAsync("api/analysis/Path", Json(new { ModelId = modelId.ToString() })));
        Assert.Equal("Open", (string)analysis["rootActivity"]["name"]);
    }

    [Fact] // a user made inactive is signed out and cannot sign in
    public async Task InactiveUserIsSignedOutAndRefused()
    {
        var admin = await _service.SignedInClientAsync();
        var jack = (long)await ReadAsync(await admin.PostAsync("api/users", Json(new { loginName = "jack", isActive = true, password = "Jack-Password-1" })));
        var jackClient = await SignedInClientAsync("jack", "Jack-Password-1");
        await ReadAsync(await admin.PutAsync("api/users", Json(new { id = jack, loginName = "jack", isActive = false })));
        Assert.Equal(HttpStatusCode.Unauthorized, (await jackClient.GetAsync("api/users/roles")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await TokenAsync("jack", "Jack-Password-1")).StatusCode);
    }

    [Fact] // user settings are stored for the signed-in user, a key's new value replaces the old one
    public async Task UserSettingsAreStoredAndReplacedByKey()
    {
        var client = await _service.SignedInClientAsync();
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("api/usersettings", Json(new { theme = "dark", pageSize = "50" }))).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsync("api/usersetting/theme/light", null)).StatusCode);
        Assert.Equal(["pageSize=50", "theme=light"], _service.Read(db => db.UserAttributes.Where(attribute => attribute.UserId == 1 && (attribute.Key == "theme" || attribute.Key == "pageSize"))
            .OrderBy(attribute => attribute.Key).Select(attribute => attribute.Key + "=" + attribute.Value).ToList()));
    }

    [Fact] // a changed system setting shows in the server information at once
    public async Task ChangedSystemSettingShowsInServerInfoAtOnce()
    {
        var client = await _service.SignedInClientAsync();
        await ReadAsync(await client.PostAsync("api/systemsettings", Json(new Dictionary<string, string> { ["DefaultUiLanguage"] = "sv" })));
        Assert.Equal("sv", (string)(await ReadAsync(await _service.CreateClient().GetAsync("api/serverinfo")))["defaultUiLanguage"]);
    }
}
