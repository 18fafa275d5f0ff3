using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Selvano.ProcessAnalyzer.Common.Activation;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.ProcessAnalyzer.Common.Session;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.ProcessAnalyzer.Common.Sql.DataServices;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.ProcessAnalyzer.Service.Auth;
using Selvano.ProcessAnalyzer.Service.NativeApp;

namespace Selvano.ProcessAnalyzer.Service
{
	/// <summary>
	/// The service's start: the ASP.NET Core host with its configuration (appsettings.json, environment, command line).
	/// </summary>
	public class Program
	{
		public static void Main(string[] args)
		{
			BuildApplication(args).Run();
		}

		public static WebApplication BuildApplication(string[] args)
		{
			var builder = WebApplication.CreateBuilder(args);
			// The import controllers read the request body with synchronous reads (BinaryReader, ReadByte).
			builder.WebHost.ConfigureKestrel(options => options.AllowSynchronousIO = true);
			var configuration = builder.Configuration;

			// Settings: section "Application" (DatabaseProvider, CreateDatabase, UpdateDatabaseIfNeeded...) for the core and the service.
			configuration.GetSection(ApplicationOptions.Application).Bind(Common.Properties.Settings.Default);
			Properties.Settings.Bind(configuration);
			var connectionString = configuration.GetConnectionString("ProcessAnalyzer");

			// The metadata database gets its schema (or the pending migrations) before the core reads it.
			PaContext.UpdateDatabaseAtStartup(Common.Properties.Settings.Default, connectionString);

			// The expression language's function libraries and context types, before the core evaluates anything.
			Common.Core.InMemory.Calc.Context.BaseContext.RegisterContextTypes();
			var coreSettings = new CoreSettingsBuilder(connectionString).Build();
			var core = new InMemoryCore(new Dictionary<string, string> { ["ConnectionType"] = "Database", ["ConnectionString"] = connectionString }, new LinuxActivationManager());
			// One settings object for the core and the service, so that a system settings change (which refreshes the core's) shows at once.
			core.CoreSettings = coreSettings;
			core.InitializeConnection("Service", new ServiceSessionManager(core), out _);
			core.InitializeIntegration();
			core.SetUseXForwardedForAsClientIp(Properties.Settings.Default.UseXForwardedForAsClientIp);
			CoreInterface.Instance = core;
			Utils.Core = core;

			var services = builder.Services;
			services.AddSingleton(coreSettings);
			services.AddSingleton(core);
			services.AddHttpContextAccessor();
			services.AddSingleton<IOAuthTokenStore>(new OAuthTokenStore(connectionString));
			services.AddSingleton<IBuiltInOAuthIdentityProvider, BuiltInOAuthIdentityProvider>();
			services.AddProcessAnalyzerDbContext(connectionString);

			services.AddControllers().AddNewtonsoftJson();

			services.AddAuthentication(BuiltInOAuthAuthenticationDefaults.AuthenticationScheme)
				.AddScheme<BuiltInOAuthAuthenticationOptions, BuiltInOAuthAuthenticationHandler>(BuiltInOAuthAuthenticationDefaults.AuthenticationScheme, null)
				.AddMcpAuthenticationSchemes(coreSettings)
				.AddCookie("Cookies");
			// The MCP policy always accepts OpenIddict's validation: the tokens of the built-in identity provider, checked
			// against the keys of its discovery document.
			var issuer = coreSettings.Current?.BuiltInOAuthServerConfigurationObject?.Issuer;
			services.AddOpenIddict().AddValidation(options =>
			{
				options.SetIssuer(string.IsNullOrEmpty(issuer) ? configuration["Urls"]?.Split(';')[0] ?? "http://localhost" : issuer);
				options.UseSystemNetHttp();
				options.UseAspNetCore();
			});
			services.AddAuthorizationBuilder().AddMcpAuthenticationPolicies(coreSettings);
			services.AddRateLimiter(options =>
			{
				// The sign-in endpoints that need no session: a fixed number of requests per client address and minute.
				options.AddPolicy("AnonymousEndpointRateLimiter", context => System.Threading.RateLimiting.RateLimitPartition.GetFixedWindowLimiter(
					Utils.GetClientIpAddress(context.Request, Properties.Settings.Default.UseXForwardedForAsClientIp) ?? string.Empty,
					_ => new System.Threading.RateLimiting.FixedWindowRateLimiterOptions { PermitLimit = 60, Window = System.TimeSpan.FromMinutes(1) }));
				options.AddPaMcpServerRateLimiter(coreSettings);
			});
			services.AddPaMcpServer(coreSettings);
			services.ConfigureTelemetry(configuration);
			var httpLogging = services.AddHttpLoggingFromConfiguration(configuration);
			builder.Logging.AddSnowflake();

			var app = builder.Build();
			// First, so that it logs every request and turns any exception into an error reply.
			app.UseMiddleware<ApiRequestLoggingMiddleware>();
			if (httpLogging)
				app.UseHttpLogging();
			// Before authentication, so that the handlers see the rewritten header.
			app.UseMiddleware<AuthHeaderMiddleware>();
			// Before routing and authentication, so that preflight requests get their answer without credentials.
			app.UsePaMcpServer();
			app.UseOAuthDiscovery();
			// 005's WebApiCore calls the service under this application path when its URL has none.
			app.UsePathBase("/qprpa");
			app.UseRouting();
			app.UseRateLimiter();
			app.UseAuthentication();
			app.UseAuthorization();
			app.MapControllers();
			app.MapPaMcpEndpoints();
			app.MapSaml2Endpoints();
			return app;
		}
	}
}
