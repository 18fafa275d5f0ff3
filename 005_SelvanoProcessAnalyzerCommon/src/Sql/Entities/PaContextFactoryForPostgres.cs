/*
 * Builds PostgreSQL-backed Entity Framework contexts and raw Npgsql connections for design-time
 * tooling, migrations, metadata access and dependency-injection registration. Each Entity
 * Framework configuration in this class names PA_MIGRATION_HISTORY as the migrations history
 * table, so every context it produces reads and writes the same migration record.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;
using Selvano.ProcessAnalyzer.Common.Core;

namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

public class PaContextFactoryForPostgres : IDesignTimeDbContextFactory<PaContextPostgres>, IPaDatabaseConnectionFactory
{
	public PaContextPostgres CreateDbContext(params string[] args)
	{
		DbContextOptionsBuilder<PaContextPostgres> builder = new DbContextOptionsBuilder<PaContextPostgres>();
		// No connection string is given, so this context cannot open a database connection on its
		// own and serves design-time use.
		builder.UseNpgsql(x => x.MigrationsHistoryTable("PA_MIGRATION_HISTORY"));
		return new PaContextPostgres(builder.Options);
	}

	public PaContext CreateMigrationContext() => CreateDbContext();

	public Selvano.Utils.Calc.Context.DistributedSqlConnection CreateDistributedConnection(InMemoryCore core) =>
		new Core.InMemory.Calc.Context.PostgresConnection(null, null, core.ConnectionString, null, core, core, null);

	public System.Data.Common.DbConnection CreateMetadataDatabaseConnection(string connectionString) =>
		new NpgsqlConnection(connectionString);

	public PaContext CreateMetadataEntityFrameworkContext(string connectionString)
	{
		DbContextOptionsBuilder<PaContextPostgres> builder = new DbContextOptionsBuilder<PaContextPostgres>();
		builder.UseNpgsql(connectionString, x => x.MigrationsHistoryTable("PA_MIGRATION_HISTORY"));
		return new PaContextPostgres(builder.Options);
	}

	public IServiceCollection AddProcessAnalyzerDbContext(
		IServiceCollection serviceCollection,
		string connectionString,
		Action<DbContextOptionsBuilder>? optionsAction = null) =>
		serviceCollection.AddDbContext<PaContext, PaContextPostgres>(options =>
		{
			// The caller's options run first and UseNpgsql runs after them, so the connection
			// string and history table set here are applied after anything the caller configures.
			optionsAction?.Invoke(options);
			options.UseNpgsql(connectionString, x => x.MigrationsHistoryTable("PA_MIGRATION_HISTORY"));
		});
}
