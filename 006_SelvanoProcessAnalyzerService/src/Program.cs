using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Selvano.ProcessAnalyzer.Service
{
	/// <summary>
	/// The service's start: the ASP.NET Core host with its configuration (appsettings.json, environment, command line).
	/// </summary>
	public class Program
	{
		public static void Main(string[] args)
		{
			var builder = WebApplication.CreateBuilder(args);
			builder.Services.AddControllers();

			var app = builder.Build();
			app.MapControllers();
			app.Run();
		}
	}
}
