using System.Diagnostics;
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
        var startInfo = new ProcessStartInfo("dotnet") { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Selvano.ProcessAnalyzer.ScriptLauncher.dll"));
        startInfo.ArgumentList.Add("--Application:LogFilePath=" + logFilePath);
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        using var process = Process.Start(startInfo);
        process.StandardOutput.ReadToEnd();
        process.StandardError.ReadToEnd();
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

    [Fact] // SQL: the core opens the database in process; a database that does not answer fails the connection, the launcher exits with 1
    public void SqlWithUnreachableDatabaseLogsTheErrorAndExitsWith1()
    {
        var (exitCode, log) = RunLauncher("--Application:ConnectionType=SQL", "--Application:ScriptId=1",
            "--Application:SqlDatabaseConnectionString=Server=127.0.0.1,1;Database=processanalyzer;User Id=pa;Password=pa;Connect Timeout=2;Encrypt=false");

        Assert.Equal(1, exitCode);
        Assert.Contains("Initialize connection to database", log);
        Assert.Contains("Unable to connect to configured database", log);
        Assert.DoesNotContain("Connection successful.", log);
    }
}
