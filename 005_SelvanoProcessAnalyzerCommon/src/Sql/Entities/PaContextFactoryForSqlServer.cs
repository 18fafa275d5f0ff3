using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.Utils;
using Selvano.Utils.Calc.Context;

namespace Selvano.ProcessAnalyzer.Common.Sql.Entities
{
	/// <summary>
	/// Factory for SQL Server contexts; connection strings go through PrepareConnectionString
	/// before use.
	/// </summary>
	public class PaContextFactoryForSqlServer : IDesignTimeDbContextFactory<PaContextSqlServer>, IPaDatabaseConnectionFactory
{
	public PaContextSqlServer CreateDbContext(params string[] args)
	{
		var optionsBuilder = new DbContextOptionsBuilder<PaContextSqlServer>();
		optionsBuilder.UseSqlServer(PaContextSqlServer.InitializeDbContextOptions);
		// The interceptor runs on every opened connection of this context, before EntityFramework
		// touches the schema.
		optionsBuilder.AddInterceptors(new LegacyDatabaseInterceptor()); // Use legacy DB initialization and migrations

		return new PaContextSqlServer(optionsBuilder.Options);
	}

	public PaContext CreateMigrationContext()
	{
		return CreateDbContext();
	}

	public DistributedSqlConnection CreateDistributedConnection(InMemoryCore core)
	{
		return new DataTableSqlConnection(core, null, core, null);
	}

	/// <summary>
	/// All SQL Server connections and contexts built here take the string in this evaluated form.
	/// </summary>
	public string PrepareConnectionString(string connectionString)
	{
		return connectionString.EvaluateEncryptForConnectionString();
	}

	public DbConnection CreateMetadataDatabaseConnection(string connectionString)
	{
		return new SqlConnection(PrepareConnectionString(connectionString));
	}

	public PaContext CreateMetadataEntityFrameworkContext(string connectionString)
	{
		var optionsBuilder = new DbContextOptionsBuilder<PaContextSqlServer>();
		optionsBuilder.UseSqlServer(PrepareConnectionString(connectionString), PaContextSqlServer.InitializeDbContextOptions);
		return new PaContextSqlServer(optionsBuilder.Options);
	}

	public IServiceCollection AddProcessAnalyzerDbContext(IServiceCollection serviceCollection, string connectionString, Action<DbContextOptionsBuilder>? optionsAction = null)
	{
		return serviceCollection.AddDbContext<PaContext, PaContextSqlServer>(options =>
		{
			// The caller's options run first, so the SQL Server settings below are applied after
			// them.
			optionsAction?.Invoke(options);
			options.UseSqlServer(PrepareConnectionString(connectionString), PaContextSqlServer.InitializeDbContextOptions);
		});
	}

	// Sets the simple recovery model and brings existing databases up to date
	// with the legacy update scripts before EntityFramework initialization
	private class LegacyDatabaseInterceptor : DbConnectionInterceptor
	{
		public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
		{
			base.ConnectionOpened(connection, eventData);

			SqlConnection conn = (SqlConnection)connection;

			// The master database is left untouched: no recovery change and no update scripts.
			if (new SqlConnectionStringBuilder(conn.ConnectionString).InitialCatalog == "master")
				return;

			try
			{
				using SqlCommand cmd = conn.CreateCommand("ALTER DATABASE CURRENT SET RECOVERY SIMPLE");
				cmd.ExecuteNonQuery();
			}
		   catch (Exception ex)
			{
				Console.WriteLine("Error while initializing database: " + ex.Message);
				Console.WriteLine(ex.ToString());
				// If the recovery model cannot be set, the version check and updates still run.
			}

			int dbVersion;
			try
			{
				using SqlCommand cmd = conn.CreateCommand("SELECT CFG_VALUE FROM PA_CONFIGURATION WHERE CFG_KEY='DatabaseVersion'");
				object? version = cmd.ExecuteScalar();
				// A NULL value counts as version 0, so updates start from update0_1.sql.
				dbVersion = (version == DBNull.Value) ? 0 : Convert.ToInt32(version);
			}
			catch
			{
				// Any failure here, such as a missing PA_CONFIGURATION table, is taken as a new
				// database, and EntityFramework creates the schema.
				Console.WriteLine("New database detected, proceed to EntityFramework database initialization.");
				return;
			}

			const int expectedDbVersion = 106;
			// Each pass applies one script; for example, version 104 runs update104_105.sql and
			// then update105_106.sql to reach 106.
			while (dbVersion != expectedDbVersion)
			{
				Console.WriteLine($"Updating database version {dbVersion} (target version: {expectedDbVersion})");
				// Script names must follow update{from}_{from+1}.sql for each step up to the
				// target.
				string setupScript = typeof(PaContextFactoryForSqlServer).Assembly.ReadEmbeddedResource($"update{dbVersion}_{dbVersion + 1}.sql");

				if (string.IsNullOrWhiteSpace(setupScript)) // If new version cannot be read, we will be stuck in an infinite loop
					return;

				SqlParameter outputParameter = new SqlParameter("@databaseVersion", SqlDbType.Int) { Direction = ParameterDirection.Output };
				// Batches are split on GO lines with Windows line endings, so a script saved with
				// other line endings runs as a single batch.
				List<string> sqlCommands = setupScript.Split(new[] { "\r\nGO" }, StringSplitOptions.RemoveEmptyEntries).ToList();
				// All batches of one script share a transaction; a failure rolls the whole step
				// back and leaves the version unchanged.
				using (SqlTransaction trn = conn.BeginTransaction())
				using (SqlCommand cmd = conn.CreateCommand(trn, null, CommandType.Text, 100000))
				{
					for (int i = 0; i < sqlCommands.Count; i++)
					{
						// Only ask output parameter for the last command, because 
						// every time parameter is queried, SQL Client will make a query to DB.
						// This will for some reason take really long time when 
						// using MS SQL server via local tcp connection.
						if (i == sqlCommands.Count - 1)
							cmd.Parameters.Add(outputParameter);

						cmd.CommandText = sqlCommands[i];
						cmd.ExecuteNonQuery();
					}

					trn.Commit();
					// The last batch must set @databaseVersion, since the loop continues from that
					// value.
					dbVersion = Convert.ToInt32(outputParameter.Value);
				}
			}
		}
	}
}
}
