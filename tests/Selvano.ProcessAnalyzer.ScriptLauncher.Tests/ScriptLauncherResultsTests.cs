using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Xunit;

namespace Selvano.ProcessAnalyzer.ScriptLauncher.Tests;

/// <summary>
/// What a script gives the launcher (its parameters, its tables) in both connection types.
/// </summary>
public partial class ScriptLauncherTests
{
    /// <summary>
    /// A project with one script in the service's metadata database; returns their ids.
    /// </summary>
    private static (long ProjectId, long ScriptId) AddScript(ServiceOnKestrel service, string code, string configuration = null)
    {
        using var scope = service.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PaContext>();
        var project = new DbProject { Name = "Launcher", CreatedBy = 1, CreatedDate = DateTime.Now, Flags = 0 };
        db.Projects.Add(project);
        db.SaveChanges();
        var script = new DbScript { Name = "Launcher", ProjectId = project.Id, Text = code, Language = (int)Common.CoreObject.Script.ScriptLanguage.Expression, Configuration = configuration, CreatedById = 1, CreatedDate = DateTime.Now };
        db.Scripts.Add(script);
        db.SaveChanges();
        return (project.Id, script.Id);
    }

    [Fact] // SQL: the core runs in the launcher on the PostgreSQL metadata database; a parameter the script's input schema names is its variable
    public void SqlRunsTheScriptOnPostgreSqlWithItsParameter()
    {
        using var service = new ServiceOnKestrel();
        var (projectId, scriptId) = AddScript(service, "\"Hello \" + who", "{\"InputSchema\":{\"type\":\"object\",\"properties\":{\"who\":{\"type\":\"string\"}}}}");

        var (exitCode, log) = RunLauncher("--Application:ConnectionType=SQL", "--Application:DatabaseProvider=Postgres",
            "--Application:SqlDatabaseConnectionString=" + Environment.GetEnvironmentVariable("ConnectionStrings__ProcessAnalyzer"),
            "--Application:LogOnName=Administrator", "--Application:Password=" + ServiceOnKestrel.Password,
            "--Application:ScriptId=" + scriptId, "--Application:ProjectId=" + projectId, "--Application:Parameters:who=launcher");

        Assert.True(exitCode == 0, log);
        Assert.Contains("Result: Hello launcher", log);
    }

    [Fact] // WebAPI: a table the script returns is written to the output directory as CSV
    public void WebApiWritesTheReturnedTableAsCsv()
    {
        using var service = new ServiceOnKestrel();
        var url = service.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First() + "/";
        var (projectId, scriptId) = AddScript(service, "ToDataFrame([[1, \"a\"], [2, \"b\"]], [\"n\", \"s\"])");
        var output = Directory.CreateTempSubdirectory("launcher-output").FullName;

        var (exitCode, log) = RunLauncher("--Application:ConnectionType=WebAPI", "--Application:ServiceUrl=" + url, "--Application:LogOnName=Administrator",
            "--Application:Password=" + ServiceOnKestrel.Password, "--Application:ScriptId=" + scriptId, "--Application:ProjectId=" + projectId,
            "--Application:OutputDirectory=" + output);

        Assert.True(exitCode == 0, log);
        var csv = Assert.Single(Directory.GetFiles(output, "*.csv"));
        Assert.Equal(new[] { "n,s", "1,a", "2,b" }, File.ReadAllLines(csv).Select(line => line.Replace("\"", "")));
    }
}
