using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Npgsql;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;
using Xunit;

namespace Selvano.ProcessAnalyzer.ScriptLauncher.Tests;

/// <summary>
/// The built launcher run as a process, as the README runs it: its exit code and its log file.
/// </summary>
public class ScriptLauncherTests
{
    private static (int ExitCode, string Log) RunLauncher(params string[] args)
    {
        var directory = Directory.CreateTempSubdirectory("launcher").FullName;
        var logFilePath = Path.Combine(directory, "ScriptLauncher.log");
        var startInfo = new ProcessStartInfo("dotnet") { WorkingDirectory = directory };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Selvano.ProcessAnalyzer.ScriptLauncher.dll"));
        startInfo.ArgumentList.Add("--Application:LogFilePath=" + logFilePath);
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        using var process = Process.Start(startInfo);
        Assert.True(process.WaitForExit(120_000));
        return (process.ExitCode, File.Exists(logFilePath) ? File.ReadAllText(logFilePath) : "");
    }

    [Fact] // WebAPI: without a service url the connection fails, the error is logged and the launcher exits with 1
    public void WebApiWithoutServiceUrlLogsTheErrorAndExitsWith1()
    {
        var (exitCode, log) = RunLauncher("--Application:ConnectionType=WebAPI", "--Application:ServiceUrl=", "--Application:ScriptId=1");

        Assert.Equal(1, exitCode);
        Assert.Contains("Connecting...", log);
        Assert.Contains("invalid request URI", log);
        Assert.DoesNotContain("Connection successful.", log);
    }

    [Fact] // SQL: the core opens the database in process; a server that is no SQL Server fails the connection, the launcher exits with 1
    public void SqlWithoutDatabaseServerLogsTheErrorAndExitsWith1()
    {
        // Accepts each connection and closes it, so the client's handshake fails at once.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true) (await listener.AcceptTcpClientAsync()).Dispose();
        });
        try
        {
            var (exitCode, log) = RunLauncher("--Application:ConnectionType=SQL", "--Application:ScriptId=1",
                $"--Application:SqlDatabaseConnectionString=Server=127.0.0.1,{((IPEndPoint)listener.LocalEndpoint).Port};Database=processanalyzer;User Id=pa;Password=pa;Encrypt=false");

            Assert.Equal(1, exitCode);
            Assert.Contains("Initialize connection to database", log);
            Assert.Contains("Unable to connect to configured database", log);
            Assert.DoesNotContain("Connection successful.", log);
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact] // SQL on the metadata database of the service (the local PostgreSQL of the README): a script id that does not exist fails the run, the launcher exits with 1
    public void SqlWithUnknownScriptIdLogsTheErrorAndExitsWith1()
    {
        var connectionString = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("PA_TEST_POSTGRES_CONNECTION_STRING")
                                                                  ?? "Host=127.0.0.1;Username=processanalyzer;Password=processanalyzer")
        {
            Database = "pa_test_" + Guid.NewGuid().ToString("N")
        }.ConnectionString;
        try
        {
            PaContext.UpdateDatabaseAtStartup(new ApplicationOptions { DatabaseProvider = "Postgres", CreateDatabase = true, UpdateDatabaseIfNeeded = true }, connectionString);
            using (var context = new PaContextFactoryForPostgres().CreateMetadataEntityFrameworkContext(connectionString))
            {
                context.Users.Single(user => user.LogOnName == "Administrator").PasswordHash = Convert.ToBase64String(CryptoUtils.HashPassword(ServiceOnKestrel.Password));
                context.SaveChanges();
            }

            var (exitCode, log) = RunLauncher("--Application:ConnectionType=SQL", "--Application:DatabaseProvider=Postgres",
                "--Application:SqlDatabaseConnectionString=" + connectionString, "--Application:LogOnName=Administrator",
                "--Application:Password=" + ServiceOnKestrel.Password, "--Application:ScriptId=999999");

            Assert.True(exitCode == 1, log);
            Assert.Contains("Connection successful.", log);
            Assert.Contains("You don't have permissions to script 999999", log);
        }
        finally
        {
            using var context = new PaContextFactoryForPostgres().CreateMetadataEntityFrameworkContext(connectionString);
            context.Database.EnsureDeleted();
        }
    }

    [Fact] // WebAPI: a script of the running service runs by id; its run log goes to the launcher's log and the launcher exits with 0
    public async Task WebApiRunsScriptByIdIntoTheLog()
    {
        using var service = new ServiceOnKestrel();
        var url = service.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First() + "/";
        using var client = new HttpClient { BaseAddress = new Uri(url) };
        var token = await client.PostAsync("token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password", ["username"] = "Administrator", ["password"] = ServiceOnKestrel.Password
        }));
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)JObject.Parse(await token.Content.ReadAsStringAsync())["access_token"]);
        async Task<long> PostAsync(string path, object body)
        {
            var response = await client.PostAsync(path, new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json"));
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, text);
            return (long)JToken.Parse(text);
        }
        var projectId = await PostAsync("api/projects", new { name = "Launcher" });
        var scriptId = await PostAsync("api/scripts", new { name = "Launcher", projectId, code = "1 + 1", language = "Expression" });

        var (exitCode, log) = RunLauncher("--Application:ConnectionType=WebAPI", "--Application:ServiceUrl=" + url, "--Application:LogOnName=Administrator",
            "--Application:Password=" + ServiceOnKestrel.Password, "--Application:ScriptId=" + scriptId);

        Assert.True(exitCode == 0, log);
        Assert.Contains("Connection successful.", log);
        Assert.Contains("Script was successfully run", log);
        Assert.Contains("Result: 2", log);
    }
}
