using System.Net.Http.Headers;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;

// The service keeps its core and settings in process-wide places (Program sets them): one service runs at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Selvano.ProcessAnalyzer.Service.Tests;

/// <summary>
/// The service through its own start (Program) on a fresh PostgreSQL database, signed in as the administrator.
/// Needs the local PostgreSQL of the README (role processanalyzer); each run makes its own database.
/// </summary>
public class ServiceFixture : WebApplicationFactory<Program>
{
    public const string Password = "Test-Password-1";

    /// <summary>
    /// A JSON request body.
    /// </summary>
    public static StringContent Json(object body) => new(JToken.FromObject(body).ToString(), System.Text.Encoding.UTF8, "application/json");

    /// <summary>
    /// The JSON of a successful answer (null when it has no body); any other answer fails the test with its text.
    /// </summary>
    public static async Task<JToken> ReadAsync(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        Xunit.Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {text}");
        return text.Length == 0 ? null : JToken.Parse(text);
    }

    /// <summary>
    /// A model whose events come from an expression giving a data frame with the columns C (case), A (event type), T (time) and
    /// any event attributes; the cases' attributes, when given, from one with the column C and the attributes.
    /// </summary>
    public static async Task<long> CreateModelAsync(HttpClient client, long projectId, string events, string cases = null)
    {
        var dataSource = new JObject
        {
            ["Events"] = new JObject
            {
                ["DataSourceType"] = "Expression", ["Expression"] = events,
                ["Columns"] = new JObject { ["CaseId"] = "C", ["EventType"] = "A", ["Timestamp"] = "T" }
            }
        };
        if (cases != null)
            dataSource["Cases"] = new JObject { ["DataSourceType"] = "Expression", ["Expression"] = cases, ["Columns"] = new JObject { ["CaseId"] = "C" } };
        var configuration = new JObject { ["DataSource"] = dataSource };
        var model = await ReadAsync(await client.PostAsync("api/models", Json(new { id = 0, name = "Orders", projectId, configuration = configuration.ToString() })));
        return (long)model["id"];
    }

    private readonly string _database = "pa_test_" + Guid.NewGuid().ToString("N");

    public ServiceFixture()
    {
        var database = _database;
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
    /// Stops the service, then drops its database.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        await using var connection = new Npgsql.NpgsqlConnection("Host=127.0.0.1;Port=5432;Database=postgres;Username=processanalyzer;Password=processanalyzer");
        await connection.OpenAsync();
        await using var command = new Npgsql.NpgsqlCommand($"DROP DATABASE IF EXISTS \"{_database}\" WITH (FORCE)", connection);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// A project in the metadata database, made there directly.
    /// </summary>
    public long CreateProject(string name)
    {
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PaContext>();
        var project = new DbProject { Name = name, CreatedBy = 1, CreatedDate = DateTime.Now, Flags = 0 };
        db.Projects.Add(project);
        db.SaveChanges();
        return project.Id;
    }

    /// <summary>
    /// A user with the password and the flags (1: deleted, 2: inactive) in the metadata database.
    /// </summary>
    public void AddUser(string logOnName, string password, int flags)
    {
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PaContext>();
        db.Users.Add(new DbUser
        {
            LogOnName = logOnName, PasswordHash = Convert.ToBase64String(CryptoUtils.HashPassword(password)), Flags = flags,
            CreatedByUserId = 1, CreatedDate = DateTime.Now, LastModifiedByUserId = 1, LastModifiedDate = DateTime.Now
        });
        db.SaveChanges();
    }

    /// <summary>
    /// Reads the metadata database.
    /// </summary>
    public T Read<T>(Func<PaContext, T> read)
    {
        using var scope = Services.CreateScope();
        return read(scope.ServiceProvider.GetRequiredService<PaContext>());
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
