using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using Selvano.Utils;
using Selvano.ProcessAnalyzer.Service.Client;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Session;
using Selvano.ProcessAnalyzer.Common.Sql;

namespace Selvano.ProcessAnalyzer.Common.Core
{
    /// <summary>
    /// Base class of wrappers for CoreObjects that are used with SQL database.
    /// </summary>
    public abstract partial class SqlCore : CoreInterface, ICoreInterface, IDisposable
    {
        // The fields and properties of this part (progressUpdater, ConnectionString, SandboxConnectionString, StreamVersion,
        // ModelCompatibilityVersion, SingleUserModeEnabled, IsStandaloneDatabase, session timeouts ...) are declared in SqlCore.cs.

        #region Constructors

        /// <summary>
        /// Runs the whole connection start-up in a fixed order: open the connection and read
        /// configuration, check version limits, start the session manager, upgrade the schema,
        /// validate, check quotas and the sandbox, then begin pending recycle-bin deletion. Returns
        /// null on success. Returns the session manager's error text when session start-up fails.
        /// Any exception from the later steps leaves IsFunctional false.
        /// </summary>
        private string DoInitializeConnection( string clientType, ISessionManager sessionManager, out string message )
        {
            SessionManager = sessionManager;
            // The SqlConnection steps below (configuration query, schema validation, progress updater, recycle bin) are T-SQL and run
            // on a SQL Server metadata database only; on the other providers the configuration comes through PaContext.
            bool onSqlServer = IsSqlServerMetadataDatabase;

            Thread thisThread = Thread.CurrentThread;
            ManualResetEvent connectionInitialized = new ManualResetEvent( false );
            // The watcher reports when the connection is not flagged within 30000 ms (30 s). .NET
            // cannot abort a thread (Thread.Abort throws PlatformNotSupportedException there), so
            // the open itself ends by the Connection Timeout of the connection string.
            Thread connectionTimeoutWatchThread = new Thread( ( p ) =>
            {
                if( !connectionInitialized.WaitOne( 30000 ) )
                {
                    Log.WriteLogEntry( "Timeout triggered while connecting to configured database. This usually means that the database configuration is incorrect.", ErrorCode.Error );
                }
            } )
            { IsBackground = true, Name = "SQL connection timeout watcher thread" };
            if( onSqlServer )
                connectionTimeoutWatchThread.Start();

            int? initializationScriptDatabaseVersion = null;
            int? minimumDatabaseVersion = null;

            using( SqlConnection connection = onSqlServer ? Functions.CreateSqlConnection( ConnectionString, MethodBase.GetCurrentMethod() ) : null )
            {
                #region Open Connection
                //Try to open connection without database context
                if( onSqlServer )
                try
                {
                    string connectionStringLogLabel = CleanSandboxConnectionString( ConnectionString );
                    Log.WriteLogEntry( "Initialize connection to database: " + connectionStringLogLabel );
                    connection.Open();
                    // Only a successful Open reaches this line, so the watcher stops here. Every
                    // failure sets the event in its catch below.
                    connectionInitialized.Set();
                }
                catch( ThreadAbortException t ) when( t.ExceptionState is string tag && tag == "Timeout triggered while connecting to configured database. This usually means that the database configuration is incorrect." )
                {
                    throw new ApplicationException( "Timeout triggered while connecting to configured database. This usually means that the database configuration is incorrect." );
                }
                catch( ThreadAbortException )
                {
                    connectionInitialized.Set();
                    throw;
                }
                catch( SqlException ex )
                {
                    Log.WriteLogEntryForException( ex, ErrorCode.Error );
                    connectionInitialized.Set();
                    throw new ApplicationException( "Unable to connect to configured database", ex );
                }
                catch( Exception )
                {
                    connectionInitialized.Set();
                    throw;
                }

                #endregion Open Connection

                #region Get Server Parameters

                // Two result sets: every configuration key and value from PA_CONFIGURATION, then
                // the client address as the server sees this connection.
                SqlCommand cmd = !onSqlServer ? null : SqlUtils.CreateCommand( connection, null, @"
SELECT
  CFG_KEY, CAST(CFG_VALUE AS NVARCHAR(MAX))
FROM
  PA_CONFIGURATION;

SELECT CONNECTIONPROPERTY('client_net_address');
" );
                //Default values
                BulkCopyTimeout = 600;
                // Defaults apply when a key is missing from PA_CONFIGURATION. The typed integer
                // keys below also keep these values when the stored text does not parse.
                BulkCopyBatchSize = 5000;
                SandboxBulkCopyTimeout = 600;
                SandboxBulkCopyBatchSize = 5000;
                AuthenticationMethod = (int)Selvano.Utils.AuthenticationMethod.ProcessAnalyzerDB;
                StartupModelLoadingMaxParallelism = 2;
                NumberOfParallelModelReaders = 4;

                #region Process result
                using( SqlDataStackReader reader = onSqlServer ? cmd.ExecuteStackReader() : ReadConfigurationFromMetadataDatabase() )
                {
                    Dictionary<string, string> parametersDictionary = new Dictionary<string, string>();

                    while( reader.Read() )
                    {
                        string keyString = reader.GetString();
                        object value = reader.GetValue();
                        // Converting with the invariant culture keeps the parsed numbers and the
                        // logged values independent of the server locale.
                        string valueString = Convert.ToString( value, System.Globalization.CultureInfo.InvariantCulture );

                        // Later rows with the same key overwrite earlier ones in this log
                        // dictionary. The typed settings below also take the last row's value.
                        parametersDictionary[ keyString ] = valueString;

                        switch( keyString )
                        {
                            case "DatabaseVersion":
                                // Convert.ToInt32 throws on a non-numeric or NULL-to-text value,
                                // so a malformed version row stops initialization. The TryParse
                                // keys further down skip bad values instead.
                                DatabaseVersion = Convert.ToInt32( value );
                                break;
                            case "InitializationScriptDatabaseVersion":
                                InitializationScriptDatabaseVersion = initializationScriptDatabaseVersion = Convert.ToInt32( value );
                                break;
                            case "MinimumDatabaseVersion":
                                minimumDatabaseVersion = Convert.ToInt32( value );
                                break;
                            case "DatabaseId":
                                DatabaseId = Guid.Parse( valueString );
                                break;
                            case "DatabaseAvailabilityMode":
                                // A value outside the enum range falls back to 0 instead of
                                // throwing. Text that is not an integer still throws from
                                // int.Parse.
                                int modeInt = int.Parse( valueString ?? "0" );
                                DatabaseAvailabilityMode = (DatabaseAvailabilityMode)( Functions.IsInEnumRange<DatabaseAvailabilityMode>( modeInt ) ? modeInt : 0 );
                                break;
                            case "DatabaseBulkCopyTimeout":
                                int bulkCopyTimeout;
                                if( !int.TryParse( valueString, out bulkCopyTimeout ) )
                                {
                                    // Inside a switch in a loop, continue moves to the next row.
                                    // The malformed value is ignored and the default stays.
                                    continue;
                                }

                                BulkCopyTimeout = bulkCopyTimeout;
                                break;
                            case "DatabaseBulkCopyBatchSize":
                                int bulkCopyBatchSize;
                                if( !int.TryParse( valueString, out bulkCopyBatchSize ) )
                                {
                                    continue;
                                }

                                BulkCopyBatchSize = bulkCopyBatchSize;
                                break;
                            case "SessionIdleTimeout":
                                int sessionIdleTimeout;
                                if( !int.TryParse( valueString, out sessionIdleTimeout ) )
                                {
                                    continue;
                                }

                                this.sessionIdleTimeout = sessionIdleTimeout;
                                break;
                            case "SessionMaximumDuration":
                                int sessionMaximumDuration;
                                if( !int.TryParse( valueString, out sessionMaximumDuration ) )
                                {
                                    continue;
                                }

                                this.sessionMaximumDuration = sessionMaximumDuration;
                                break;
                            case "StartupModelLoadingMaxParallelism":
                                int startupModelLoadingMaxParallelism;
                                if( !int.TryParse( valueString, out startupModelLoadingMaxParallelism ) )
                                {
                                    continue;
                                }

                                StartupModelLoadingMaxParallelism = startupModelLoadingMaxParallelism;
                                break;
                            case "NumberOfParallelModelReaders":
                                int numberOfParallelModelReaders;
                                if( !int.TryParse( valueString, out numberOfParallelModelReaders ) )
                                {
                                    continue;
                                }

                                NumberOfParallelModelReaders = numberOfParallelModelReaders;
                                break;
                            case "SandboxDatabaseConnectionString":
                                //Sandbox database is checked from server start or access by need
                                configuredSandboxDatabaseConnectionString = valueString;
                                break;
                            case "SandboxDatabaseBulkCopyTimeout":
                                int sandboxBulkCopyTimeout;
                                if( !int.TryParse( valueString, out sandboxBulkCopyTimeout ) )
                                {
                                    continue;
                                }

                                SandboxBulkCopyTimeout = sandboxBulkCopyTimeout;
                                break;
                            case "SandboxDatabaseBulkCopyBatchSize":
                                int sandboxBulkCopyBatchSize;
                                if( !int.TryParse( valueString, out sandboxBulkCopyBatchSize ) )
                                {
                                    continue;
                                }

                                SandboxBulkCopyBatchSize = sandboxBulkCopyBatchSize;
                                break;
                            case "AllowNonTemporaryETLTargetTable":
                                AllowNonTemporaryETLTargetTable = Convert.ToBoolean( value );
                                break;
                            case "AllowExternalDatasources":
                                AllowExternalDatasources = Convert.ToBoolean( value );
                                break;
                            case "AuthenticationMethod":
                                if( int.TryParse( valueString, out int authMethodInt ) )
                                {
                                    AuthenticationMethod = authMethodInt;
                                }
                                else
                                {
                                    // A non-numeric value sets the method to null.
                                    // ValidateLogOnPassword then reaches its invalid-method branch
                                    // and rejects every non-standalone logon.
                                    AuthenticationMethod = null;
                                }
                                break;
                            case "LDAPConnectionString":
                                LDAPConnectionString = valueString;
                                break;
                            case "LDAPUserFilter":
                                LDAPUserFilter = valueString;
                                break;
                            case "LDAPUserSearchBase":
                                LDAPUserSearchBase = valueString;
                                break;
                            case "LDAPUserIdAttributeName":
                                LDAPUserIdAttributeName = valueString;
                                break;
                            case "LDAPServerUserName":
                                LDAPServerUserName = valueString;
                                break;
                            case "LDAPServerPassword":
                                // The LDAP password is stored in memory here. The configuration
                                // log above also receives every value, this one included.
                                LDAPServerPassword = valueString;
                                break;
                            default:
                                break;
                        }
                    }

                    Log.WriteConfigurationToLog( "Configuration read from the database", parametersDictionary );

                    // Moves to the second SELECT. If it returns no row, ClientIPAddress is never
                    // set and the "<unknown>" default is used later.
                    reader.NextResult();
                    if (reader.Read())
                    {
                        var ipAddress = reader.GetString();
                        Parameters["ClientIPAddress"] = ipAddress;
                    }
                }
                #endregion Process result

                #endregion Get Server Parameters
            }

            // 106 (the version its migrations and update scripts write) is the highest schema version this server accepts. A database whose scripts or
            // minimum version are newer is rejected before anything is written to it. A missing
            // key leaves the value null, and the comparison is then false.
            if( initializationScriptDatabaseVersion > 106 )
            {
                throw IncompatibleClientVersion.MakeForInitializationScript( 106, initializationScriptDatabaseVersion.Value );
            }
            if( minimumDatabaseVersion > 106 )
            {
                throw IncompatibleClientVersion.MakeForMinimumDatabaseVersion( 106, minimumDatabaseVersion.Value );
            }

            if (IsStandaloneDatabase)
            {
                // Authentication method is always ProcessAnalyzer DB for standalone
                AuthenticationMethod = (int)Selvano.Utils.AuthenticationMethod.ProcessAnalyzerDB;
            }

            Parameters[ "DatabaseId" ] = DatabaseId.ToString();
            Parameters[ "DatabaseVersion" ] = DatabaseVersion.ToString( System.Globalization.CultureInfo.InvariantCulture );
            Parameters[ "DatabaseAvailabilityMode" ] = DatabaseAvailabilityMode.ToString();
            Parameters[ "StreamVersion" ] = StreamVersion.ToString( System.Globalization.CultureInfo.InvariantCulture );

            // Reports the assembly version. The MainModule file version is logged separately
            // below.
            Parameters[ "ServerVersion" ] = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Parameters[ "ModelCompatibilityVersion" ] = ModelCompatibilityVersion.ToString( System.Globalization.CultureInfo.InvariantCulture );

            progressUpdater = onSqlServer ? new ProgressUpdater( ConnectionString ) : null;
            QueryManager = new SqlQueryManager( ConnectionString );

            var clientIPAddress = Parameters.GetParameterValue("ClientIPAddress", "<unknown>");

            // The session manager must start before the schema upgrade, because DatabaseUpdater
            // needs CurrentServerSessionId.
            bool success = SessionManager.InitializeSessionManager( this, 0, null, clientIPAddress, out string errorMessage );
            message = errorMessage;
            IsFunctional = success;
            if( !success )
            {
                return errorMessage;
            }

            try
            {
                // Expired cache tables are dropped before the schema upgrade and validation run.
                if( onSqlServer )
                    DropExpiredCacheTables();

                #region Check that database schema is valid
                #region Upgrade database schema for this server

                int initialDatabaseVersion = DatabaseVersion;

                // The schema is updated by the migrations of the configured provider (Settings CreateDatabase / UpdateDatabaseIfNeeded).
                Common.Sql.Entities.PaContext.UpdateDatabaseAtStartup( Properties.Settings.Default, ConnectionString );
                if( initialDatabaseVersion != DatabaseVersion )
                {
                    WriteOperationLogEntry( String.Format( "DatabaseSchema was updated from version {0} to version {1}.", initialDatabaseVersion, DatabaseVersion ) );
                }

                #region If this database version is updated to more recent version, start the initialization again

                // A database that started below version 12 is initialized again from scratch after
                // the upgrade, so configuration is reread with the new structure. On the second
                // pass the version is already upgraded, so the recursion stops.
                if( initialDatabaseVersion < 12 )
                {
                    //Try again with the updated database structure
                    return InitializeConnection( clientType, sessionManager, out message );
                }

                #endregion If this database version is updated to more recent version, start the initialization again

                #endregion Upgrade database schema for this server

                // Include latest version for server
                Parameters[ "DatabaseVersion" ] = DatabaseVersion.ToString( System.Globalization.CultureInfo.InvariantCulture );

                #endregion Check that database schema is valid

                // Validation and quotas run after the upgrade, because their queries assume the
                // current schema columns.
                if( onSqlServer )
                    ValidateDatabase();

                ValidateDatabaseQuotas();

                CheckAndSetSandboxAvailability();

                #region WriteOperationLogEntry
                Assembly assembly = Assembly.GetExecutingAssembly();
                System.Diagnostics.FileVersionInfo currentASMVersion = Process.GetCurrentProcess().MainModule.FileVersionInfo;

                var parameterStrings = new Dictionary<string, string>
                {
                    { "AssemblyName", assembly.GetName().FullName },
                    { "AssemblyLocation", assembly.Location },
                    { "MainModule", currentASMVersion.ToString() },
                    { "DatabaseVersion", DatabaseVersion.ToString( System.Globalization.CultureInfo.InvariantCulture ) },
                };
                Common.Utils.AddClientEnvironmentParameters( parameterStrings );

                WriteOperationLogEntry( string.Format( "Initialized. Activation: {0}", ServiceActivationType ), parameterStrings );
                #endregion WriteOperationLogEntry

                #region Check if model deletion is pending and start model deletion

                // When the flag is set, the event starts unset and blocks new database operations
                // until the deletion thread sets it in its finally block. When the flag is clear,
                // the event starts set.
                bool deleteModelValueInDatabase = onSqlServer && SqlDatabaseOperation.QueryDeleteModelsInRecycleBinFlag( ConnectionString );

                // Only one thread allowed in a database to reset the database blocking event
                blockDatabaseResetEvent = new ManualResetEvent( !deleteModelValueInDatabase );
                if ( deleteModelValueInDatabase )
                {
                    // Start LifeCycleManagerThread to delete models in recycle bin,
                    // reset database blocking event after all models are deleted.
                    DeleteModelsInRecycleBin();
                }
                #endregion Check if model deletion is pending and start model deletion

                // The sandbox string is passed only when availability was confirmed just above, so
                // this call must stay after CheckAndSetSandboxAvailability.
                if( IsStandaloneDatabase )
                {
                    // Start standalone upkeep functions
                    StandaloneUpkeepThreadManager.Start( ConnectionString, IsSandboxAvailable ? SandboxConnectionString : null );
                }
            }
            catch( Exception )
            {
                IsFunctional = false;
                throw;
            }

            return null;
        }

        /// <summary>
        /// The configuration rows (key, value) read through the metadata database context, in the form the configuration query
        /// of <see cref="DoInitializeConnection"/> gives them on SQL Server; its second result (the client address as the
        /// server sees the connection) stays empty.
        /// </summary>
        private SqlDataStackReader ReadConfigurationFromMetadataDatabase()
        {
            var results = new DataSet();
            var configuration = results.Tables.Add();
            configuration.Columns.Add( "CFG_KEY", typeof( string ) );
            configuration.Columns.Add( "CFG_VALUE", typeof( string ) );
            results.Tables.Add().Columns.Add( "client_net_address", typeof( string ) );
            Common.Sql.Entities.PaContext.OperationWrapper( ConnectionString, dbContext =>
            {
                foreach( var row in dbContext.Configuration )
                    configuration.Rows.Add( row.Key, row.Value );
            }, nameof( ReadConfigurationFromMetadataDatabase ) );
            return new SqlDataStackReader( results.CreateDataReader() );
        }

        #endregion Constructors

        #region Methods

        #region Database

        /// <summary>
        /// Rereads DatabaseId. If it differs, the database behind the connection string has
        /// changed, and cached models of the old database would be served to the new one.
        /// </summary>
        public void CheckDatabaseIdChange()
        {
            if( !IsSqlServerMetadataDatabase )
            {
                // The same check on the other metadata databases, the configuration read through PaContext.
                var configuration = Common.Sql.Entities.PaContext.OperationWrapper( ConnectionString, dbContext => dbContext.Configuration
                    .Where( row => row.Key == "DatabaseId" || row.Key == "SessionIdleTimeout" ).ToDictionary( row => row.Key, row => row.Value ), nameof( CheckDatabaseIdChange ) );
                OnDatabaseIdRead( Guid.Parse( configuration.GetParameterValue( "DatabaseId", "" ) ),
                    () => Convert.ToInt32( configuration.GetParameterValue( "SessionIdleTimeout", "3600" ) ) );
                return;
            }
            SqlDatabaseOperationBase.OperationWrapper( () => SqlDatabaseOperation.GetSafeOperation( ConnectionString ), ( operation ) =>
            {
                SqlCommand cmd = operation.CreateCommand( @"
SELECT
  CFG_KEY, CAST(CFG_VALUE AS NVARCHAR(MAX))
FROM
  PA_CONFIGURATION
  WHERE CFG_KEY='DatabaseId'
" );

                var parameters = operation.GetStringDictionaryFromDatabase( cmd.ExecuteStackReader() );
                // A missing DatabaseId row gives an empty string, and Guid.Parse throws on it.
                var databaseId = Guid.Parse(parameters.GetParameterValue("DatabaseId", ""));

                OnDatabaseIdRead( databaseId, () => Convert.ToInt32( SqlUtils.GetConfigurationParameter( ConnectionString, "SessionIdleTimeout", 3600 ) ) );
            }, nameof( CheckDatabaseIdChange ) );
        }

        /// <summary>
        /// Takes the DatabaseId read from the configuration; readSessionIdleTimeout reads the session idle timeout of the new database.
        /// </summary>
        private void OnDatabaseIdRead( Guid databaseId, Func<int> readSessionIdleTimeout )
        {
            if ( databaseId != DatabaseId )
            {
                Log.WriteLogEntry( "DatabaseId is changed. Clear filter and object cache.", ErrorCode.WarningExclamation );

                // Must clear Filter and Object cache. Otherwise the cached model is used by the second connection.
                ClearCache();

                DatabaseId = databaseId;
                // Session idle timeout is permanent init setting loaded when the DatabaseId changes..
                sessionIdleTimeout = readSessionIdleTimeout();
            }
        }

        /// <summary>
        /// Updates the availability for sandbox database without resetting the availability flag.
        /// </summary>
        public void UpdateSandboxAvailability()
        {
            // Only reconfigures while the sandbox is unavailable. A working sandbox is never
            // rechecked here, even if the configured string changes.
            if ( !IsSandboxAvailable )
            {
                string sandboxCSB = SqlUtils.GetSandboxConnectionString( ConnectionString );
                // Reconnecting is attempted only when the stored configuration string differs from
                // the last one seen, so repeated calls with an unchanged string stay cheap.
                if ( !string.Equals( configuredSandboxDatabaseConnectionString, sandboxCSB ) )
                {
                    configuredSandboxDatabaseConnectionString = sandboxCSB;
                    CheckAndSetSandboxAvailability();
                }
            }
        }

        private void CheckAndSetSandboxAvailability()
        {
            IsSandboxAvailable = CheckSandboxAvailability();
            Parameters[ "SandboxAvailable" ] = IsSandboxAvailable.ToString( System.Globalization.CultureInfo.InvariantCulture );
        }

        /// <summary>
        /// Check that current database meets the currently activated quotas.
        /// Throw a QuotaExceeded exception in case any of the defined quotas are met
        /// </summary>
        private void ValidateDatabaseQuotas()
        {
            if ( ActivationManager != null )
            {
                var quotas = ActivationManager.GetDatabaseObjectQuotas();
                if ( quotas != null && quotas.HasLimits() )
                {
                    // The four result sets are read in order: model count, largest per-model event
                    // count, largest event-attribute count and largest case-attribute count. Each
                    // Test call below consumes one of them, so the query order and the call order
                    // must match.
                    SqlDatabaseOperationBase.OperationWrapper( () => new SqlDatabaseOperation( ConnectionString, 0, true, true ) { SessionManager = SessionManager }, ( operation ) =>
                    {
                        var cmd = operation.CreateCommand( string.Format( @"
SELECT
  COUNT(1) AS ModelCount
FROM
  {0};

SELECT
  MAX(EventCount) AS MaxEventCount
FROM
  (
    SELECT
      COUNT(1) AS EventCount
    FROM
      {1}
    GROUP BY
      EVT_MODEL_ID
  ) AS x;

SELECT
  MAX(AttributeCount) AS MaxEventAttributeCount
FROM
  (
    SELECT
      COUNT(1) AS AttributeCount
    FROM
      {2}
    WHERE
	  ATY_TYPE = {3}
	GROUP BY
      ATY_MODEL_ID
  ) AS x;

SELECT
  MAX(AttributeCount) AS MaxCaseAttributeCount
FROM
  (
    SELECT
      COUNT(1) AS AttributeCount
    FROM
      {2}
    WHERE
	  ATY_TYPE = {4}
	GROUP BY
      ATY_MODEL_ID
  ) AS x;
", "PA_MODEL", "PA_EVENT", "PA_ATTRIBUTE_TYPE", ( (int)ExtraAttributeType.EventAttribute ).ToString( System.Globalization.CultureInfo.InvariantCulture ), ( (int)ExtraAttributeType.CaseAttribute ).ToString( System.Globalization.CultureInfo.InvariantCulture ) ) );
                        using( SqlDataStackReader reader = cmd.ExecuteStackReader() )
                        {
                            QuotaExceeded.Test( reader, quotas.MaxNumModels, QuotaExceeded.Type.Models,
                                "Quota for objects of type {0} exceeded. Database contains models that are larger than allowed for your product activation. Please contact SELVANO.", true );
                            QuotaExceeded.Test( reader, quotas.MaxNumEvents, QuotaExceeded.Type.Events,
                                "Quota for objects of type {0} exceeded. Database contains models that are larger than allowed for your product activation. Please contact SELVANO.", false );
                            QuotaExceeded.Test( reader, quotas.MaxNumEventAttributes, QuotaExceeded.Type.EventAttributes,
                                "Quota for objects of type {0} exceeded. Database contains models that are larger than allowed for your product activation. Please contact SELVANO.", false );
                            QuotaExceeded.Test( reader, quotas.MaxNumCaseAttributes, QuotaExceeded.Type.CaseAttributes,
                                "Quota for objects of type {0} exceeded. Database contains models that are larger than allowed for your product activation. Please contact SELVANO.", false );
                        }
                        // Integration is checked with the same quotas. It is only present after
                        // InitializeIntegration has run.
                        if( Integration != null )
                        {
                            Integration.ValidateDatabaseQuotas( quotas );
                        }
                    }, "ValidateDatabaseQuotas" );
                }
            }
        }

        /// <summary>
        /// Connection success is the only test. Any exception counts as unavailable and is logged
        /// as a warning, not thrown. An empty or whitespace configured string means no sandbox.
        /// </summary>
        private bool CheckSandboxAvailability()
        {
            if( !string.IsNullOrWhiteSpace( configuredSandboxDatabaseConnectionString ) )
            {
                try
                {
                    // Connects with SandboxConnectionString, while the guard above tests
                    // configuredSandboxDatabaseConnectionString.
                    string connectionStringLogLabel = CleanSandboxConnectionString( SandboxConnectionString );
                    Log.WriteLogEntry( "Try connect to sandbox database: " + connectionStringLogLabel );

                    using( SqlConnection connection = Functions.CreateSqlConnection( SandboxConnectionString, MethodBase.GetCurrentMethod() ) )
                    {
                        connection.Open();
                        Log.WriteLogEntry( "Succeeded connect to sandbox database.", ErrorCode.Ok );
                    }

                    return true;
                }
                catch( Exception ex )
                {
                    Log.WriteLogEntry( $"Unable to connect to sandbox database.{ex}", ErrorCode.WarningExclamation );
                    return false;
                }
            }
            else
            {
                // Sandbox database was not configured
                return false;
            }
        }

        /// <summary>
        /// Used for both the main and the sandbox strings before logging. A string with no Password
        /// key is returned unchanged, so other credential keys pass through as they are.
        /// </summary>
        private static string CleanSandboxConnectionString( string sandboxConnectionString )
        {
            // Remove connection password from log
            SqlConnectionStringBuilder sandboxConnectionStringBuilder = new SqlConnectionStringBuilder( sandboxConnectionString );
            // Remove reports whether the key was present. Only then is it replaced with a
            // placeholder, so readers of the log can see a password was set.
            if ( sandboxConnectionStringBuilder.Remove( "Password" ) )
            {
                sandboxConnectionStringBuilder[ "Password" ] = "<removed>";
                return sandboxConnectionStringBuilder.ToString();
            }

            // no changes done in connection string
            return sandboxConnectionString;
        }

        /// <summary>
        /// Runs on a foreground thread, so process exit waits for it. Passing _disposing lets the
        /// deletion loop stop early during shutdown.
        /// </summary>
        private void DeleteModelsInRecycleBin()
        {
            Thread deletionThread = new Thread( () =>
            {
                try
                {
                    SqlDatabaseOperationBase.OperationWrapper( () => new SqlDatabaseOperation( ConnectionString, 0, true, true ) { SessionManager = SessionManager }, ( operation ) =>
                    {
                        WriteOperationLogEntry( "Deleting all models in the recycle bin." );

                        //Pass in hooks for logging and stopping model deletion
                        operation.DeleteModelsInRecycleBin( ( entry ) => WriteOperationLogEntry( entry ), () => _disposing );

                        //DeleteModelsInRecycleBin may touch shared tables, must commit the inner JobTransaction
                        operation.Commit();
                    }, "DeleteModelsInRecycleBin" );
                }
                finally
                {
                    // Set in finally so that a failed deletion still unblocks database operations.
                    // Otherwise they would wait for good.
                    blockDatabaseResetEvent.Set();
                }
            } ) { Name = "Delete models in recycle bin thread" };

            _modelDeletionThread = deletionThread;
            deletionThread.Start();
        }

        /// <summary>
        /// Fixes missing database values that were not filled in earlier version of the
        /// database schema. Updates are applied here only if database has been in use
        /// for extended period or is restored from an old backup.
        /// </summary>
        public void ValidateDatabase()
        {
            // Fills the counts only for rows where MOD_NUM_VIEWS is null, so running it again
            // changes only models still missing values.
            SqlDatabaseOperationBase.OperationWrapper( () => new SqlDatabaseOperation( ConnectionString, 0, true, true ), ( operation ) =>
            {
                operation.CreateCommand( @"
UPDATE 
  PA_MODEL
SET 
  MOD_NUM_VIEWS = (SELECT COUNT(1) FROM PA_VIEW WITH(NOLOCK) WHERE VIE_MODEL_ID = MOD_ID),
  MOD_NUM_REPORTS = (SELECT COUNT(1) FROM PA_REPORT WITH(NOLOCK) WHERE REP_MODEL_ID = MOD_ID)
WHERE
  MOD_NUM_VIEWS IS NULL;
" ).ExecuteNonQuery();

                //We do not update total event/attribute counts, calling those values may cause major database slowdowns, increasing service connection times and moreover they are not currently used anywhere.

                operation.Commit();
            }, "ValidateDatabase" );
        }

        /// <summary>
        /// Returns null for a null id list. Flags are read from the database only when ObjectType
        /// names the Model type. For any other type every id maps to null.
        /// </summary>
        public IDictionary<long, long?> GetObjectFlags( IEnumerable<long> objectIds, IDictionary<string, string> parameters = null )
        {
            if( objectIds == null )
            {
                return null;
            }

            // The GetParameterValue extension is called on parameters even when it is null. Its
            // handling of a null dictionary decides what happens with the default argument.
            if( parameters.GetParameterValue( "ObjectType", "" ).Equals( typeof( Model ).ToString() ) )
            {
                if( !IsSqlServerMetadataDatabase )
                {
                    return Common.Sql.Entities.PaContext.OperationWrapper( ConnectionString, dbContext => dbContext.GetModelFlags( objectIds ), nameof( GetObjectFlags ) );
                }
                return SqlDatabaseOperationBase.OperationWrapper( () => SqlDatabaseOperation.GetSafeOperation( ConnectionString ), ( operation ) =>
                {
                    return operation.GetModelFlags( objectIds ).ToDictionary( key => key.Key, value => value.Value );
                }, "GetObjectFlags" );
            }

            return objectIds.ToDictionary( key => key, value => (long?)null );
        }

        public void InitializeIntegration()
        {
            // Passes the bulk copy settings read at start-up, so this must run after
            // initialization has set them.
            Integration = new Integration.SqlCore( SessionManager, ActivationManager, ConnectionString, BulkCopyTimeout, BulkCopyBatchSize, RemoveCachedDataTables );

            if ( ActivationManager != null )
            {
                var quotas = ActivationManager.GetDatabaseObjectQuotas();
                if ( quotas != null && quotas.HasLimits() )
                {
                    Integration.ValidateDatabaseQuotas( quotas );
                }
            }
        }
        #endregion Database

        #region Server Tools

        /// <summary>
        /// Validates the logonName, password pair.
        /// </summary>
        /// <param name="logOnName">User is authenticated with this id.</param>
        /// <param name="password">Password that must match the password stored in the server. Ignored in MockSession</param>
        /// <param name="isInActive">If false and authentication is successful, new server-client session will be created.</param>
        /// <param name="userId">If authentication is successful, the found id of the logon</param>
        /// <param name="sessionId">If authentication is successful, the server will create new session for the client, and that id will be in this variable.</param>
        /// <param name="message">Contains an error message thatis shown to the user.</param>
        /// <param name="skipPasswordCheck">If true, don't check login password and just create a new session.</param>
        /// <returns>Returns true, if logon succeeded.</returns>
        public bool ValidateLogOnPassword( string logOnName, string password, out bool isInActive, out int? userId, out string sessionId, out string message, out AuthenticationMethod authMethod, bool skipPasswordCheck, IDictionary<string, string> parameters )
        {
            bool authValid = false;
            sessionId = null;
            message = null;
            isInActive = false;
            userId = null;
            authMethod = Selvano.Utils.AuthenticationMethod.ProcessAnalyzerDB;

            // Without a password, logon fails at once except on a standalone database or when the
            // password is not checked (the identity was proven elsewhere: ValidateLogOnWithoutPassword).
            if ( string.IsNullOrEmpty( password ) && !skipPasswordCheck && !IsStandaloneDatabase )
            {
                return false;
            }

            skipPasswordCheck = skipPasswordCheck || SingleUserModeEnabled;

            // Value 1 or standalone means the built-in database only. Value 2 means the directory
            // only, with the user still needing to exist in the database. Value 3 tries the
            // directory first and falls back to the database when the directory call throws.
            if ( AuthenticationMethod == 1 || IsStandaloneDatabase )
            {
                // Authenticate against PA db
                Log.WriteLogEntry( $"Starting Built-in authentication for the user '{logOnName}'" );
                authValid = AuthenticateAgainstPADatabase( logOnName, password, out isInActive, out userId, out sessionId, out message, parameters, skipPasswordCheck, true );
            }
            else if ( AuthenticationMethod == 2 )
            {
                // Lookup only: the password check is skipped and no session is created. The call
                // serves only to find userId. Its return value is ignored, and the session comes
                // from the directory call.
                AuthenticateAgainstPADatabase( logOnName, password, out isInActive, out userId, out sessionId, out message, parameters, true, false );
                if (!userId.HasValue)
                {
                    return false;
                }
                authValid = AuthenticateAgainstLdap( logOnName, password, userId, out sessionId, parameters );
                authMethod = Selvano.Utils.AuthenticationMethod.Directory;
            }
            else if ( AuthenticationMethod == 3 )
            {
                AuthenticateAgainstPADatabase( logOnName, password, out isInActive, out userId, out sessionId, out message, parameters, true, false );
                if ( !userId.HasValue )
                {
                    return false;
                }
                // Only an exception falls back to the database. A directory call that returns
                // false is final and does not fall back.
                try
                {
                    authValid = AuthenticateAgainstLdap( logOnName, password, userId, out sessionId, parameters );
                    authMethod = Selvano.Utils.AuthenticationMethod.Directory;
                }
                catch ( Exception )
                {
                    // Authenticate against PA db
                    Log.WriteLogEntry( $"Starting Built-in authentication for the user '{logOnName}'" );
                    authValid = AuthenticateAgainstPADatabase( logOnName, password, out isInActive, out userId, out sessionId, out message, parameters, skipPasswordCheck, true );
                }
            }
            else
            {
                Log.WriteLogEntry( $"Authentication method value is invalid, login failed", ErrorCode.Error );
                throw AuthenticationFailed.Make( "Authentication method value is invalid, login failed" );
            }

            // The process-wide parameter records the method of the latest logon attempt.
            Parameters[ "AuthenticationMethod" ] = authMethod.ToString();
            return authValid;
        }

        /// <summary>
        /// Validates the logonName against user table. Does not create new session if skipSession is given as true.
        /// </summary>
        /// <param name="logOnName">User is authenticated with this id.</param>
        /// <param name="password">Password that must match the password stored in the server. Ignored in MockSession</param>
        /// <param name="isInActive">If false and authentication is successful, new server-client session will be created.</param>
        /// <param name="userId">If authentication is successful, the found id of the logon</param>
        /// <param name="sessionId">If authentication is successful, the server will create new session for the client, and that id will be in this variable.</param>
        /// <param name="message">Contains an error message thatis shown to the user.</param>
        /// <param name="skipPasswordCheck">If true, don't check login password and just create a new session.</param>
        /// <param name="createSession">Creates new session for the authenticated user if true.</param>
        /// <returns>Returns true, if logon succeeded.</returns>
        private bool AuthenticateAgainstPADatabase( string logOnName, string password, out bool isInActive, out int? userId, out string sessionId, out string message, IDictionary<string, string> parameters, bool skipPasswordCheck, bool createSession )
        {
            bool authValid = false;
            sessionId = null;

            if( !IsSqlServerMetadataDatabase )
            {
                // The same rules as SqlUtils.ValidateLogOnPassword, read through the metadata database context: bit 1 of the
                // flags (deleted) finds no user, bit 2 marks the account inactive; the session is created as the session
                // managers create theirs. The user table of this schema holds no log-on messages.
                var user = Common.Sql.Entities.PaContext.OperationWrapper( ConnectionString, dbContext => dbContext.Users
                    .FirstOrDefault( u => u.LogOnName == logOnName && ( ( u.Flags ?? 0 ) & 1 ) == 0 ), nameof( AuthenticateAgainstPADatabase ) );
                userId = user?.Id;
                isInActive = user != null && ( ( user.Flags ?? 0 ) & 2 ) == 2;
                message = isInActive ? "Your user account is inactive. Please contact system administrator." : null;
                authValid = user != null && !isInActive && ( skipPasswordCheck || CryptoUtils.VerifyPassword( password, Convert.FromBase64String( user.PasswordHash ) ) );
                if( authValid && createSession )
                {
                    string Parameter( string key ) => parameters != null && parameters.TryGetValue( key, out var value ) ? value : null;
                    sessionId = Common.Sql.Entities.PaContext.OperationWrapper( ConnectionString, dbContext => dbContext.CreateUserSession( user.Id, user.LogOnName,
                        Selvano.Utils.AuthenticationMethod.ProcessAnalyzerDB, Parameter( "ClientIPAddress" ), Parameter( "ClientVersion" ), Parameter( "ServerVersion" ), null ), nameof( AuthenticateAgainstPADatabase ) ).ToString();
                }
                return authValid;
            }

            using( SqlConnection connection = Functions.CreateSqlConnection( ConnectionString, MethodBase.GetCurrentMethod() ) )
            {
                connection.Open();
                // With skipPasswordCheck, any stored hash is accepted. Otherwise the stored hash
                // is Base64 and is decoded before verification.
                Func<string, string, bool> checkPasswordFunction = skipPasswordCheck
                    ? (Func<string, string, bool>)( ( passwordParam, passwordHash ) => true )
                    : ( (passwordParam, passwordHash ) => CryptoUtils.VerifyPassword( passwordParam, Convert.FromBase64String( passwordHash ) ) );

                // Check login
                string userFlags = DatabaseVersion >= 15
                    ? "USR_FLAGS"
                    : "USR_FLAGS_V2";

                authValid = SqlUtils.ValidateLogOnPassword( connection, logOnName, password, userFlags, out isInActive, out userId, out message, checkPasswordFunction );

                // A session is created only after success, and on the same open connection.
                if( authValid && createSession )
                {
                    //Log on accepted, create new session for client
                    CreateSession( connection, userId.Value, out sessionId, parameters );
                }
            }

            return authValid;
        }

        #endregion Server Tools

        #endregion Methods
    }
}
