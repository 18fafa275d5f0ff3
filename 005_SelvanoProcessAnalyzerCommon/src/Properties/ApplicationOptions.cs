using Selvano.Utils;
using Selvano.ProcessAnalyzer.Common.Sql;
using System;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using System.Runtime.InteropServices;

namespace Selvano.ProcessAnalyzer.Common.Properties
{
	/// <summary>
	/// Bound to "Application" config section and all config entries
	/// from this section can also be specified by environment variables by replacing ":" with "__".
	/// </summary>
	public class ApplicationOptions
	{
		/// <summary>
		/// Section name the options bind to; the matching environment variables use the prefix
		/// "Application__".
		/// </summary>
		public const string Application = "Application";

		/// <summary>
		/// See https://docs.microsoft.com/en-us/ef/core/managing-schemas/migrations/managing?tabs=dotnet-core-cli#apply-migrations-at-runtime
		/// </summary>
		public bool UpdateDatabaseIfNeeded { get; set; } = false;
		/// <summary>
		/// Off unless configuration turns it on.
		/// </summary>
		public bool AllowForwardingNetworkCredentials { get; set; } = false;

		/// <summary>
		/// Evaluated on every read, so each access builds a new factory; the provider match is
		/// exact and case-sensitive, and any other value throws here rather than at startup.
		/// </summary>
		internal IPaDatabaseConnectionFactory DatabaseConnectionFactory => DatabaseProvider switch
		{
			"SqlServer" => new PaContextFactoryForSqlServer(),
			"Postgres" => new PaContextFactoryForPostgres(),
			"Snowflake" => new PaContextFactoryForSnowflake(),
			_ => throw new InvalidOperationException("Unsupported database provider " + DatabaseProvider)
		};

		/// <summary>
		/// The user and password in this default are placeholders, so the sandbox connection only
		/// works once this is overridden by configuration.
		/// </summary>
		public string DefaultSandboxDatabaseConnectionString { get; set; } = "Server=localhost;Persist Security Info=False;User ID=INSERT_USER_NAME_HERE;Password=INSERT_PASSWORD_HERE";
		/// <summary>
		/// Compression is on for imports unless configuration turns it off.
		/// </summary>
		public bool EnableImportCompressionByDefault { get; set; } = true;

		/// <summary>
		/// SQL chunk size for deleting models.
		/// </summary>
		public int ModelDeletionChunkSize { get; set; } = 100000;

		/// <summary>
		/// Chunk size for parallel tasks. 
		/// Minimum size of data chunk that can be processed in parallel.
		/// </summary>
		public int ParallelTaskSize { get; set; } = 100000;

		/// <summary>
		/// How often to drop unused models.
		/// </summary>
		public TimeSpan DropUnusedModelsAfter { get; set; } = TimeSpan.Parse("10:00:00");

		/// <summary>
		/// How often to drop unused model metadata.
		/// </summary>
		public TimeSpan DropUnusedModelMetadataAfter { get; set; } = TimeSpan.Parse("10:00:00");

		public long DefaultCaseSampleSize { get; set; } = 1000;

		public bool EnableProcessPerformanceCounter { get; set; } = false;

		/// <summary>
		/// Standalone (LocalDB, Windows only) database folder and instance names.
		/// </summary>
		public string LocalDbPath { get; set; }
		public string PaLocalDbInstanceName { get; set; } = "SELVANO_ProcessAnalyzer";
		public string PreviousPaLocalDbInstanceName { get; set; }

		/// <summary>
		/// Addresses of the remote PA, MD and MEA servers of the server group.
		/// </summary>
		public System.Collections.Specialized.StringCollection ServerGroupPA { get; set; }
		public System.Collections.Specialized.StringCollection ServerGroupMD { get; set; }
		public System.Collections.Specialized.StringCollection ServerGroupMEA { get; set; }

		/// <summary>
		/// How often to drop unused filters.
		/// </summary>
		public TimeSpan DropUnusedFiltersAfter { get; set; } = TimeSpan.Parse("01:00:00");


		/// <summary>
		/// How often to drop unused model script results that are no longer loaded in memory.
		/// </summary>
		public TimeSpan DropUnusedScriptResultsAfter { get; set; } = TimeSpan.Parse("00:10:00");


		/// <summary>
		/// How often to drop unused analysis results.
		/// </summary>
		public TimeSpan DropUnusedAnalysisResultsAfter { get; set; } = TimeSpan.Parse("00:30:00");


		/// <summary>
		/// How often to drop unused loaded data tables.
		/// </summary>
		public TimeSpan DropUnusedDataTablesAfter { get; set; } = TimeSpan.Parse("01:00:00");

		/// <summary>
		/// How often to drop unused calculation sessions.
		/// </summary>
		public TimeSpan DropUnusedCalculationSessionsAfter { get; set; } = TimeSpan.Parse("01:00:00");

		/// <summary>
		/// How often to drop cached users that are no longer used.
		/// </summary>
		public TimeSpan DropCachedUsersAfter { get; set; } = TimeSpan.Parse("00:30:00");

		/// <summary>
		/// Which cached objects to preserve if app is running out of memory
		/// </summary>
		public string PreserveInCacheInMemoryShortage { get; set; } = "ModelMetadata,Models";

		/// <summary>
		/// How long to wait between requests to database to poll for responses.
		/// </summary>
		public int ResponsePollingInterval { get; set; } = 20000;


		/// <summary>
		/// How long does the model commit last. After this time span has passed the commit is no longer considered as existing 
		/// and same model can be imported from UI. 
		/// </summary>
		public TimeSpan LastCommitTimeExpirationTimeout { get; set; } = TimeSpan.FromMinutes(5);


		/// <summary>
		/// Which SQL server provider is to be used internally. Defaults to SqlServer.
		/// Currently supported values are:
		///	 "SqlServer" 
		///  "Postgres"
		///  "Snowflake"
		/// </summary>
		public string DatabaseProvider { get; set; } = "SqlServer";

		/// <summary>
		/// Whether to create the database automatically; true by default on non-Windows platforms and 
		/// false by default on Windows
		/// </summary>
		public bool CreateDatabase { get; set; } = !RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
	}
}
