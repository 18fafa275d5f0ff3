using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Xunit;

namespace Selvano.ProcessAnalyzer.ScriptLauncher.Tests;

/// <summary>
/// The built launcher run as a process, as the README runs it: its exit code and its log file.
/// </summary>
public partial class ScriptLauncherTests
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

    [Fact] // WebAPI against the running service: the launcher signs in, the service refuses a script id that does not exist, the launcher exits with 1
    public void WebApiWithUnknownScriptIdLogsTheServiceErrorAndExitsWith1()
    {
        using var service = new ServiceOnKestrel();
        var url = service.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First() + "/";

        var (exitCode, log) = RunLauncher("--Application:ConnectionType=WebAPI", "--Application:ServiceUrl=" + url, "--Application:LogOnName=Administrator",
            "--Application:Password=" + ServiceOnKestrel.Password, "--Application:ScriptId=999999");

        Assert.True(exitCode == 1, log);
        Assert.Contains("Connection successful.", log);
        Assert.Contains("Launching script having id: 999999", log);
        Assert.DoesNotContain("Script was successfully run", log);
    }

    [Fact] // a script run by id through the service, in its project: the script's run log goes to the launcher's log, exit code 0
    public async Task WebApiRunsTheScriptByIdAndLogsItsResult()
    {
        using var service = new ServiceOnKestrel();
        var url = service.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First() + "/";
        long projectId;
        using (var scope = service.Services.CreateScope())
        {
            // Creating a project over HTTP goes to SQL Server only (README): the project is made in the metadata database.
            var db = scope.ServiceProvider.GetRequiredService<PaContext>();
            var project = new DbProject { Name = "Launcher", CreatedBy = 1, CreatedDate = DateTime.Now, Flags = 0 };
            db.Projects.Add(project);
            db.SaveChanges();
            projectId = project.Id;
        }
        using var http = new HttpClient { BaseAddress = new Uri(url) };
        var token = await http.PostAsync("token", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["grant_type"] = "password", ["username"] = "Administrator", ["password"] = ServiceOnKestrel.Password }));
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
            JsonDocument.Parse(await token.Content.ReadAsStringAsync()).RootElement.GetProperty("access_token").GetString());
        var script = await http.PostAsync("api/scripts", new StringContent(
            JsonSerializer.Serialize(new { name = "Launcher", projectId, code = "1 + 1", language = "Expression" }), Encoding.UTF8, "application/json"));
        var scriptId = await script.Content.ReadAsStringAsync();
        Assert.True(script.IsSuccessStatusCode, scriptId);

        var (exitCode, log) = RunLauncher("--Application:ConnectionType=WebAPI", "--Application:ServiceUrl=" + url, "--Application:LogOnName=Administrator",
            "--Application:Password=" + ServiceOnKestrel.Password, "--Application:ScriptId=" + scriptId, "--Application:ProjectId=" + projectId);

        Assert.True(exitCode == 0, log);
        Assert.Contains("Script was successfully run", log);
        Assert.Contains("Result: 2", log);
    }
}
