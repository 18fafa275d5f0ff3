using System.Net.Http.Headers;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Service.Tests;

/// <summary>
/// The service through its own start (Program) on a fresh PostgreSQL database, signed in as the administrator.
/// Needs the local PostgreSQL of the README (role processanalyzer); each run makes its own database.
/// </summary>
public class ServiceFixture : WebApplicationFactory<Program>
{
    public const string Password = "Test-Password-1";

    public ServiceFixture()
    {
        var database = "pa_test_" + Guid.NewGuid().ToString("N");
        Environment.SetEnvironmentVariable("ConnectionStrings__ProcessAnalyzer",
            $"Host=127.0.0.1;Port=5432;Database={database};Username=processanalyzer;Password=processanalyzer");
        Environment.SetEnvironmentVariable("QPRPA_BUILT_IN_O_AUTH_SERVER_CONFIGURATION", "{\"Issuer\":\"http://localhost\",\"AcceptedAudiences\":null}");

        // The database starts with the administrator; the tests give it a known password.
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PaContext>();
        db.Users.Single(user => user.LogOnName == "Administrator").PasswordHash = Convert.ToBase64String(CryptoUtils.HashPassword(Password));
        db.SaveChanges();
    }

    /// <summary>
    /// Signs in as the administrator the way 005's WebApiCore does (POST token, password grant).
    /// </summary>
    public async Task<HttpClient> SignedInClientAsync()
    {
        var client = CreateClient();
        var response = await client.PostAsync("token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password",
            ["username"] = "Administrator",
            ["password"] = Password,
        }));
        response.EnsureSuccessStatusCode();
        var token = (string)JObject.Parse(await response.Content.ReadAsStringAsync())["access_token"];
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }
}
