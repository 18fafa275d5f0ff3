/*
 * Holds application settings as settable properties with defaults: feature flags for sorting,
 * error detail and tracing, a SalesForce service address, a default library file name and SAP
 * connection values, plus a string constant named Application.
 */
namespace Selvano.Utils.Properties
{
    public class ApplicationOptions
    {
        public const string Application = "Application";

        public bool EnableParallelInMemoryDataFrameRowSorting { get; set; } = false;

        public bool IncludeExceptionDetailsInErrors { get; set; }

        public bool EnableExpressionLanguageTracing { get; set; }

        public bool AllowExtendedTracingWithSensitiveDataLogging { get; set; }

        public string Selvano_ProcessAnalyzer_Common_Integration_SalesForceWebReference_SforceService { get; set; } = "https://login.salesforce.com/services/Soap/u/54.0";


        /// <summary>
        /// Name of the default library file within the repository
        /// </summary>
        public string DefaultLibraryFilename { get; set; } = "library.paexpr";

        public string SAP_AppServerHost { get; set; }

        public string SAP_SystemNumber { get; set; }

        public string SAP_User { get; set; }

        public string SAP_Password { get; set; }

        public string SAP_Client { get; set; }

        public string SAP_SAPRouter { get; set; }

        public string SAP_Language { get; set; }

        /// <summary>
        /// The SAP pool and timeout values are kept as strings; nothing here parses them.
        /// </summary>
        public string SAP_PoolSize { get; set; }

        public string SAP_PeakConnectionsLimit { get; set; }

        public string SAP_ConnectionIdleTimeout { get; set; }

        /// <summary>
        /// A static field rather than a property, so it is shared by all instances and defaults to
        /// true.
        /// </summary>
        public static bool ReportSqlConnectionCreationAndDisposalOnDebugBuild = true;
    }
}
