/*
 * Creates Snowflake-backed Entity Framework contexts and connections. It can build a design-time
 * context that has no connection string, build metadata contexts and raw connections from a given
 * string, or register a context for dependency injection. Every Entity Framework path sets
 * PA_MIGRATION_HISTORY as the migrations history table, so migrations see one shared history
 * whichever path built the context.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using Selvano.Utils.Calc.Context;
using Snowflake.Data.Client;
using Snowflake.EntityFrameworkCore;

namespace Selvano.ProcessAnalyzer.Common.Sql.Entities
{
	public class PaContextFactoryForSnowflake : IDesignTimeDbContextFactory<PaContextSnowflake>, IPaDatabaseConnectionFactory
{
	public PaContextSnowflake CreateDbContext(params string[] args)
	{
		var optionsBuilder = new DbContextOptionsBuilder<PaContextSnowflake>();
		// No connection string is given here, so this context fits design-time tooling;
		// CreateMigrationContext returns the same kind of context.
		optionsBuilder.UseSnowflake(options =>
		{
			options.MigrationsHistoryTable("PA_MIGRATION_HISTORY");
		});

		return new PaContextSnowflake(optionsBuilder.Options);
	}

	public PaContext CreateMigrationContext()
	{
		return CreateDbContext();
	}

	public DistributedSqlConnection CreateDistributedConnection(InMemoryCore core)
	{
		return new SnowflakeDataConnection(null, null, core.ConnectionString, null, core, core, null);
	}

	public DbConnection CreateMetadataDatabaseConnection(string connectionString)
	{
		// The connection string is passed through unchanged, and the connection is returned
		// unopened.
		return new SnowflakeDbConnection(connectionString);
	}

	public PaContext CreateMetadataEntityFrameworkContext(string connectionString)
	{
		var optionsBuilder = new DbContextOptionsBuilder<PaContextSnowflake>();
		optionsBuilder.UseSnowflake(connectionString, options =>
		{
			options.MigrationsHistoryTable("PA_MIGRATION_HISTORY");
		});

		return new PaContextSnowflake(optionsBuilder.Options);
	}

	public IServiceCollection AddProcessAnalyzerDbContext(IServiceCollection serviceCollection, string connectionString, Action<DbContextOptionsBuilder>? optionsAction = null)
	{
		return serviceCollection.AddDbContext<PaContext, PaContextSnowflake>(options =>
		{
			// The caller's options are applied first and the Snowflake provider and history table
			// after them.
			optionsAction?.Invoke(options);
			options.UseSnowflake(connectionString, x => x.MigrationsHistoryTable("PA_MIGRATION_HISTORY"));
		});
	}
}
}
