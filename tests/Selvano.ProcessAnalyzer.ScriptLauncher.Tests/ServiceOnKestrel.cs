using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.ScriptLauncher.Tests;

/// <summary>
/// The service through its own start on a fresh PostgreSQL database (the local PostgreSQL of the README), listening on a
/// free port so that the launcher, a process of its own, reaches it; the administrator gets a known password.
/// </summary>
public class ServiceOnKestrel : WebApplicationFactory<Service.Program>
{
    public const string Password = "Test-Password-1";

    public ServiceOnKestrel()
    {
        Environment.SetEnvironmentVariable("ConnectionStrings__ProcessAnalyzer",
            $"Host=127.0.0.1;Port=5432;Database=pa_test_{Guid.NewGuid():N};Username=processanalyzer;Password=processanalyzer");
        Environment.SetEnvironmentVariable("QPRPA_BUILT_IN_O_AUTH_SERVER_CONFIGURATION", "{\"Issuer\":\"http://localhost\",\"AcceptedAudiences\":null}");
        UseKestrel(0);
        StartServer();

        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PaContext>();
        db.Users.Single(user => user.LogOnName == "Administrator").PasswordHash = Convert.ToBase64String(CryptoUtils.HashPassword(Password));
        db.SaveChanges();
    }
}
