using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Selvano.ProcessAnalyzer.ScriptLauncher.Tests;

public partial class ScriptLauncherTests
{
    [Fact] // SQL on the PostgreSQL metadata database: a wrong password is refused at log-on, the error is logged, no connection is made, exit code 1
    public void SqlWithWrongPasswordLogsTheLogOnErrorAndExitsWith1()
    {
        using var service = new ServiceOnKestrel();
        var (exitCode, log) = RunLauncher("--Application:ConnectionType=SQL", "--Application:DatabaseProvider=Postgres",
            "--Application:SqlDatabaseConnectionString=" + service.Services.GetRequiredService<IConfiguration>().GetConnectionString("ProcessAnalyzer"),
            "--Application:LogOnName=Administrator", "--Application:Password=not-the-password", "--Application:ScriptId=1");

        Assert.True(exitCode == 1, log);
        Assert.Contains("Authentication failed.", log);
        Assert.DoesNotContain("Connection successful.", log);
    }
}
