using System.Collections.Generic;

namespace Selvano.ProcessAnalyzer.ScriptLauncher.Properties
{
    public class ApplicationOptions
    {
        /// <summary>
        /// Configuration section name these options are bound from.
        /// </summary>
        public const string Application = "Application";

        public string LogFilePath { get; set; } = "";

        /// <summary>
        /// Connection type (SQL or WebAPI).
        /// </summary>
        /// <value>
        /// The type of the connection.
        /// </value>
        public string ConnectionType { get; set; } = "WebAPI";

        /// <summary>
        /// Sets the Sql database connection string. Used when ConnectionType is SQL.
        /// </summary>
        /// <value>
        /// The sql database connection string. 
        /// </value>
        public string? SqlDatabaseConnectionString { get; set; }

        /// <summary>
        /// Service base URL. Used when ConnectionType is WebAPI.
        /// </summary>
        /// <value>
        /// The service URL. 
        /// </value>
        public string ServiceUrl { get; set; } = "https://analysis-service.example/";

        /// <summary>
        /// Log on name for process analyzer sql server or service portal. Used when ConnectionType is WebAPI or SQL.
        /// </summary>
        /// <value>
        /// The name of the log on. 
        /// </value>
        public string? LogOnName { get; set; }

        /// <summary>
        /// Password for process analyzer sql server or service portal. Used when ConnectionType is WebAPI or SQL.
        /// </summary>
        /// <value>
        /// The password. 
        /// </value>
        public string? Password { get; set; }

        /// <summary>
        /// Relative file name; the directory it is resolved against is not fixed here.
        /// </summary>
        public string DefaultLibraryFilename { get; set; } = "library.paexpr";

        public long? ScriptId { get; set; }

        public long? ProjectId { get; set; }

        public long? ModelId { get; set; }

        public long? FilterId { get; set; }

        public string? OutputDirectory { get; set; }

        /// <summary>
        /// Script parameters as name and value pairs; null when none are configured.
        /// </summary>
        public Dictionary<string, string>? Parameters { get; set; }
        /// <summary>
        /// Defaults to true, so the legacy path is used unless configuration turns it off.
        /// </summary>
        public bool UseLegacyClientSideImport { get; set; } = true;
        /// <summary>
        /// Polling interval, 5000 by default; presumably milliseconds, giving five seconds.
        /// </summary>
        public int OnPremiseGatewayPollingInterval { get; set; } = 5000;
    }
}
