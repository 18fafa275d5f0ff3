#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Runtime.Caching;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Core.Sql;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.ProcessAnalyzer.Common.Session;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;
using Selvano.Utils.Calc;
using Selvano.ProcessAnalyzer.Service.Client;
using Microsoft.Win32;
using ViewFilterType = Selvano.ProcessAnalyzer.Common.Analysis.ViewFilterType;
using EventAnalysis = Selvano.ProcessAnalyzer.Common.Core.Sql.EventAnalysis;
using OperationLogAnalysis = Selvano.ProcessAnalyzer.Common.Core.Sql.OperationLogAnalysis;
using UserRightAnalysis = Selvano.ProcessAnalyzer.Common.Core.Sql.UserRightAnalysis;
using SqlUtils = Selvano.ProcessAnalyzer.Common.Sql.SqlUtils;
using Functions = Selvano.Utils.Functions;
using ID = Selvano.Utils.ErrorCode;

#endregion

namespace Selvano.ProcessAnalyzer.Common.Core
{
    public abstract partial class SqlCore : CoreInterface
    {
        #region Members
        private ProgressUpdater progressUpdater;
        private int sessionIdleTimeout = 3600;   // in seconds
        private int sessionMaximumDuration = 86400;   // in seconds

        // A manual reset event that will be used to block while the database is being reset.
        private ManualResetEvent blockDatabaseResetEvent;

        private readonly Cache _cache = new Cache();
        public PermissionManager PermissionManager;
        public SecureValueStorage SecureValueStorage;
        protected object _metaModelUpdateLock = new object();

        private RemoteAuthentication _remoteAuthentication;
        private EventAnalysis _eventAnalysis;
        private IntegrationTable _integrationTable;
        private OperationLogAnalysis _operationLogAnalysis;
        private UserRightAnalysis _userRightAnalysis;
        private RowDataAnalysis _rowDataAnalysis;
        private string configuredSandboxDatabaseConnectionString = "";

        // Performnce counters
        public PaPerformanceCounter _paPerformanceCounter = new PaPerformanceCounter();

        // Thread used for deleting models.
        private Thread _modelDeletionThread;
        volatile bool _disposing;
        #endregion

        #region Properties

        public bool AllowExternalDatasources { get; private set; } = true;

        // Overriding properties from PADatabaseInterface
        /// <summary>
        /// Get the connection string to be used to connect to the database. This connection string is based on
        /// the connection string provided to the PADatabase when opening it.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                // Both branches append the same options, so standalone and non-standalone
                // connections get identical settings. MultipleActiveResultSets allows several open
                // readers on one connection. These are SQL Server options: other metadata database
                // providers (Npgsql) refuse them and take the string as configured. (Microsoft.Data.SqlClient
                // always allows asynchronous calls and refuses the older keyword "Asynchronous Processing".)
                return !IsSqlServerMetadataDatabase ? Parameters["ConnectionString"] : Functions.MergeConnectionStrings(Parameters["ConnectionString"],
                  IsStandaloneDatabase ?
                    "Connection Timeout=120;MultipleActiveResultSets=True" :
                    "Connection Timeout=120;MultipleActiveResultSets=True");
            }
        }

        /// <summary>
        /// Whether the metadata database is SQL Server (ApplicationOptions.DatabaseProvider); the T-SQL paths of this core run only there.
        /// </summary>
        internal static bool IsSqlServerMetadataDatabase => Properties.Settings.Default.DatabaseProvider == "SqlServer";

        public int BulkCopyTimeout { get; private set; }

        public int BulkCopyBatchSize { get; private set; }

        public string SandboxConnectionString
        {
            get
            {
                return Functions.MergeConnectionStrings(configuredSandboxDatabaseConnectionString,
                    "Connection Timeout=120;MultipleActiveResultSets=True");
            }
            set
            {
                // The value is stored and availability is rechecked only for ProcessAnalyzer SQL
                // databases. For any other data source type, the assignment is silently ignored.
                if (CoreInterface.Instance.DataSourceType == DataSourceTypes.ProcessAnalyzerSqlDatabase)
                {
                    // The sandbox string is handed to SqlUtils before the field is updated. If
                    // that call throws, the previous configured value stays in place.
                    SqlUtils.SetSandboxConnectionString(ConnectionString, value);
                    configuredSandboxDatabaseConnectionString = value;
                    CheckAndSetSandboxAvailability();
                }
            }
        }
        public string ConfiguredSandboxConnectionString
        {
            get
            {
                // This gets the configured one while SandboxConnectionString gets the commands one with
                // login data (username / password)
                return configuredSandboxDatabaseConnectionString;
            }
        }
        //Maximum degree of parallelism when loading values from database at startup
        public int StartupModelLoadingMaxParallelism { get; private set; }

        //Number of connections used for reporting
        public int NumberOfParallelModelReaders { get; private set; }

        public int SandboxBulkCopyTimeout { get; private set; }

        public int SandboxBulkCopyBatchSize { get; private set; }

        public bool IsFunctional { get; private set; }

        public DateTime StarTime { get; private set; }

        public bool IsUsingAzureDatabase
        {
            // This is an ordinal, case-sensitive substring test on the merged connection string. A
            // host written in different case is not detected.
            get { return ConnectionString.IndexOf(".database.microsoft.net", StringComparison.Ordinal) != -1; }
        }

        public bool CertificateValidationFailed
        {
            get { return false; }
        }

        public bool SecureConnectionRequestedButNotAvailable
        {
            get { return false; }
        }

        public Guid DatabaseId { get; private set; }

        /// <summary>
        /// The version of this database. This is the version number that is stored in the Version table of the
        /// database.
        /// </summary>
        public int DatabaseVersion { get; protected set; }

        /// <summary>
        /// Version for db read/write of Stream-objects. A change in the implementation of the 
        /// "Stream to binary" conversion means, that the corresponding db binary data is no
        /// longer valid and need re-upload. In such case the StreamVersion variable is updated.
        /// </summary>
        public int StreamVersion { get { return 7; } }

        /// <summary>
        /// Version for compatibility of model paramaters.
        /// 
        /// A change in model parameters includes conversion/translation code.
        /// </summary>
        public int ModelCompatibilityVersion { get { return 3; } }

        public DatabaseAvailabilityMode DatabaseAvailabilityMode { get; private set; }

        public bool IsSandboxAvailable { get; internal set; }

        /// <summary>
        /// Returns false if it it possible to upgrade the database / for many users to use the system at the same time.
        /// </summary>
        public bool SingleUserModeEnabled
        {
            // This returns IsStandaloneDatabase directly, so single-user mode is on exactly for
            // standalone connections.
            get { return IsStandaloneDatabase;}
        }

        /// <summary>
        /// Returns true whenever the database connection is set up by the ProcessAnalyzerService.exe
        /// </summary>
        public bool IsStandaloneDatabase { get; set; }
        /// <summary>
        /// Datasource manager that manages session and activation state. Most usefull for Pa Sql Direct connections. 
        /// Null if connection is made with some other data source type than PA or PAB (PaSql Direct). In this case session management is performed on PA Server side.
        /// </summary>
        public ISessionManager SessionManager { get; protected set; }

        private OperationRegistry OperationRegistry
        {
            get { return CoreOperationRegistry; }
            set { CoreOperationRegistry = value; }
        }

        /// <summary>
        /// Whether to allow a non-temporary table as ETL target table.
        /// 
        /// This method is temporary until a phased approach to permanent tables in ETL workspaces can be formulated.
        /// </summary>
        public bool AllowNonTemporaryETLTargetTable { get; private set; }

        /// <summary>
        /// Get the Overlord's session idle timeout.
        /// </summary>
        internal int SessionIdleTimeout { get { return sessionIdleTimeout; } }

        /// <summary>
        /// Get the Overlord's session maximum duration.
        /// </summary>
        internal int SessionMaximumDuration { get { return sessionMaximumDuration; } }
        /// <summary>
        /// Returns null if we chose to remain anonymous. 1 or 2 is the method the user selected. -1 if the selection has not yet taken place.
        /// </summary>
        public int? AuthenticationMethod { get; private set; }
        /// <summary>
        /// Network address for LDAP server to be used in authenticating a user
        /// </summary>
        public string LDAPConnectionString
        {
            get; private set;
        }

        /// <summary>
        /// The filter used for locating a user on the specified ldap server (containing the user's name).  
        /// 
        /// </summary>
        public string LDAPUserFilter
        {
            get; private set;
        }

        /// <summary>
        /// Search base containing the user data to be retrieved on the specified LDAP server.
        /// </summary>
        public string LDAPUserSearchBase
        {
            get; private set;
        }
        /// <summary>
        ///   Attribute name corresponding to the LDAP login name of a PA user.
        ///   For an Active Directory is  "sAMAccountName"
        ///   For an OpenLdap is "uid"
        /// </summary>
        public string LDAPUserIdAttributeName
        {  // for exampls "upn"
            get; private set;
        }

        /// <summary>
        /// Ldap user name to be used to validate connection to ldap server
        /// </summary>
        public string LDAPServerUserName
        {
            get; private set;
        }
        /// <summary>
        /// Ldap user password to be used to validate connnection to the specified ldap server
        /// </summary>
        public string LDAPServerPassword
        {
            get; private set;
        }
        /// Property that determines which activation type is configured for PaSql connection type of connection
        public ActivationType ServiceActivationType
        {
            get; private set;
        }

        /// <summary>
        /// Return restowr message for the current active activation in an activation type service connections.
        /// Used only when ServiceActivationType == ActivationType.ActivationCode. For other types of connections
        /// use ProcessAnalyzer.Database.DatabaseId and call PA server for extended information.
        /// </summary>
        public string ActivationMessage
        {
            get; private set;
        }

        /// <summary>
        /// Helper class to provide access to remote authentication methods of the core object.
        /// </summary>
        public RemoteAuthentication RemoteAuthentication
        {
            get { return _remoteAuthentication; }
        }

        /// <summary>
        /// Helper class to provide access to event analysis methods of the core object.
        /// </summary>
        public EventAnalysis EventAnalysis
        {
            get { return _eventAnalysis; }
        }

        /// <summary>
        /// Helper class to provide access to integration protocol methods of the core object.
        /// </summary>
        public IntegrationTable IntegrationTable
        {
            get { return _integrationTable; }
        }

        /// <summary>
        /// Helper class to provide access to operation log analysis methods of the core object.
        /// </summary>
        public OperationLogAnalysis OperationLogAnalysis
        {
            get { return _operationLogAnalysis; }
        }

        /// <summary>
        /// Helper class to provide access to user right analysis methods of the core object.
        /// </summary>
        public UserRightAnalysis UserRightAnalysis
        {
            get { return _userRightAnalysis; }
        }

        /// <summary>
        /// Helper class to provide access to row data analysis methods of the core object.
        /// </summary>
        public RowDataAnalysis RowDataAnalysis
        {
            get { return _rowDataAnalysis; }
        }

        public SqlQueryManager QueryManager { get; private set; }

        /// <summary>
        /// Indicates whether the Dispose method should block until all operations in the database object are 
        /// completed.
        /// </summary>
        public bool BlockUntilFullyDisposed { get; set; }
        #endregion

        #region Parameter utility Methods - (Modify settings for testing) 
        public static void ModifyPreservedCacheTypesForTesting(CacheTypes? cacheTypeAdd, CacheTypes? cacheTypeRemove)
        {
            // The set is created lazily on first use. Static members are not synchronized, so the
            // first concurrent callers may each build it.
            if (preservedCacheTypes == null)
                InitializePreservedCacheTypes();
            if (cacheTypeAdd.HasValue)
                preservedCacheTypes.Add(cacheTypeAdd.Value);
            if (cacheTypeRemove.HasValue)
                preservedCacheTypes.Remove(cacheTypeRemove.Value);
        }

        public static void ModifyExpirationTimeForTesting(CacheTypes cacheType, TimeSpan timeSpan)
        {
            // This overwrites the table for all instances, because defaultExpirationTime is
            // static. If it is called before the table is initialized, the assignment fails.
            defaultExpirationTime[cacheType] = timeSpan;
        }

        public static CacheItemPriority GetCachePriority(CacheTypes cacheType, bool startupModelLoading)
        {
            if (preservedCacheTypes == null)
                InitializePreservedCacheTypes();
            // Models loaded at startup are never evicted, even when Models is not in the preserved
            // set. This keeps memory pressure during the initial load from discarding what was
            // just loaded.
            if (startupModelLoading && cacheType == CacheTypes.Models)
                return CacheItemPriority.NotRemovable;
            return preservedCacheTypes.Contains(cacheType) ? CacheItemPriority.NotRemovable : CacheItemPriority.Default;
        }

        static void InitializePreservedCacheTypes()
        {
            preservedCacheTypes = new HashSet<CacheTypes>();
            // The setting is a comma-separated, case-insensitive list of cache type names. An
            // empty or missing setting preserves only ModelMetadata and Models. Unknown names are
            // ignored, and spaces after commas keep a name from matching.
            string setting = Settings.Default.PreserveInCacheInMemoryShortage?.ToLower();
            if (string.IsNullOrEmpty(setting))
            {
                preservedCacheTypes.Add(CacheTypes.ModelMetadata);
                preservedCacheTypes.Add(CacheTypes.Models);
            }
            else
            {
                var allTypes = new List<CacheTypes> { CacheTypes.ModelMetadata, CacheTypes.Models, CacheTypes.Filters, CacheTypes.AnalysisResults, CacheTypes.ScriptResults, CacheTypes.DataTables };
                var settingArray = setting.Split(new[] { ',' });
                foreach (var type in allTypes)
                {
                    if (settingArray.Contains(type.ToString().ToLower()))
                        preservedCacheTypes.Add(type);
                }
            }
        }
        static void InitializeDefaultExpirationTime()
        {
            defaultExpirationTime = new Dictionary<CacheTypes, TimeSpan>
            {
                { CacheTypes.ModelMetadata, Settings.Default.DropUnusedModelMetadataAfter },
                { CacheTypes.Models, Settings.Default.DropUnusedModelsAfter },
                { CacheTypes.Filters, Settings.Default.DropUnusedFiltersAfter },
                { CacheTypes.AnalysisResults, Settings.Default.DropUnusedAnalysisResultsAfter },
                { CacheTypes.ScriptResults, Settings.Default.DropUnusedScriptResultsAfter },
                { CacheTypes.DataTables, Settings.Default.DropUnusedDataTablesAfter },
            };
        }

        public static TimeSpan GetCacheExpirationTime(CacheTypes cacheType, Model modelInformation)
        {
            if (defaultExpirationTime == null)
                InitializeDefaultExpirationTime();

            object expirationTime = null;
            // First check if the model configuration contains an expiration time for this cache type.
            switch (cacheType)
            {
                case CacheTypes.Models:
                    expirationTime = (modelInformation?.Configuration?.CacheUsage?.DropUnusedModelsAfter);
                    break;
                case CacheTypes.Filters:
                    expirationTime = (modelInformation?.Configuration?.CacheUsage?.DropUnusedFiltersAfter);
                    break;
            }

            // Only Models and Filters can be overridden by the model configuration. A configured
            // value wins over the application setting, and a null model or null configuration
            // falls back to the setting.
            if (expirationTime != null)
                return (TimeSpan)expirationTime;

            // Casting to uint turns a negative enum value into a very large number, so this one
            // comparison rejects both negative values and values above 5. The six entries set up
            // in InitializeDefaultExpirationTime are values 0 to 5. Any other value falls through
            // to a 30-minute default instead of failing the dictionary lookup.
            if (((uint)cacheType) <= 5 /* there are six cache types */)
                return defaultExpirationTime[cacheType];

            return new TimeSpan(0, 30, 0);
        }

        #endregion

        #region CleanupCachedData

        /// This does not seem to remove the cached values calculated from the attribute values.
        private void RemoveCachedDataForView(View view)
        {
            // The view id is matched in the third underscore-separated position, after the object
            // type and a numeric model id. For example, "EventLog_12_7_x" matches view 7. The
            // trailing "(_|$)" stops view 7 from also matching view 70.
            var regex = new Regex(string.Format("^(AnalysisResult|EventLog|SelectionEventLog)_[0-9]+_{0}(_|$)", view.Id));
            _cache.RemoveCachedDataMatchingRegexp(regex);
        }

        internal void RemoveCachedDataForModel(long modelId, bool caseAttributesChanged = false)
        {
            // The "(_|$)" after the model id keeps model 1 from matching "Model_10". Model and
            // ModelEventLog keys are listed separately because each prefix is followed directly by
            // the id.
            var regex = new Regex(string.Format(
              "^(AnalysisResult|EventLog|ModelEventLog|SelectionEventLog|Model|CaseAttributeValues|EventAttributeValues)_{0}(_|$)", modelId));
            _cache.RemoveCachedDataMatchingRegexp(regex);
            this.ObjectCache.Clear(modelId);
        }
        private void RemoveCachedStreamObject(string sessionId, string streamId = null)
        {
            var streamIdStr = streamId != null ? "_" + streamId : "";
            // Without a streamId, every script result of the session is removed. With one, only
            // that stream's entries are removed. sessionId and streamId are placed into the
            // pattern without escaping, so any regex metacharacters in them act as pattern syntax.
            var regex = new Regex("^RunScriptResults_" + sessionId + streamIdStr + "(_|$)");
            _cache.RemoveCachedDataMatchingRegexp(regex);
        }

        public void RemoveCachedDataTables(long dataTableId)
        {
            // The pattern has no end anchor, so removing data table 1 also removes keys for data
            // tables 10, 11, 100 and so on.
            var regex = new Regex("^" + GetDataTableCacheKey(dataTableId));
            _cache.RemoveCachedDataMatchingRegexp(regex);
        }

        private CacheStatus GetCacheStatusReport(long? modelId = null)
        {
            int GetCountForRegexpAll(string typeStr)
            {
                // This counts every key of the type across all models. Because "Model_" is a
                // prefix match, keys like "ModelEventLog_..." are not counted under "Model".
                var regex = new Regex("^" + typeStr + "_");
                return _cache.CountCachedDataMatchingRegexp(regex);
            }
            int GetCountForRegexp(string typeStr)
            {
                var regex = new Regex(string.Format("^{0}_{1}(_|$)", typeStr, modelId));
                return _cache.CountCachedDataMatchingRegexp(regex);
            }
            CacheStatus cs = null;
            if (modelId != null)
            {
                var arc = GetCountForRegexp("AnalysisResult");
                var elc = GetCountForRegexp("EventLog");
                var melc = GetCountForRegexp("ModelEventLog");
                var selc = GetCountForRegexp("SelectionEventLog");
                var mc = GetCountForRegexp("Model");
                var cc = GetCountForRegexp("CaseAttributeValues");
                var ec = GetCountForRegexp("EventAttributeValues");

                var total = arc + elc + melc + selc + mc + cc + ec;

                Selvano.Utils.ProgressHelper.AddMessage($"GetCacheStatus for model {modelId}: # Model metadata: {mc}, # Model event logs: {melc}, "+
                    $"# Event logs: {elc}, # Selection event logs: {selc}, # Analysis: {arc}, # Event attribute values: {ec}, # Case attribute values: {cc}");
                cs = new CacheStatus(total, melc);
            }
            var agc = GetCountForRegexpAll("AnalysisResult");
            var egc = GetCountForRegexpAll("EventLog");
            var megc = GetCountForRegexpAll("ModelEventLog");
            var segc = GetCountForRegexpAll("SelectionEventLog");
            var mgc = GetCountForRegexpAll("Model");
            var cgc = GetCountForRegexpAll("CaseAttributeValues");
            var egc2 = GetCountForRegexpAll("EventAttributeValues");
            var dgc = GetCountForRegexpAll("DataTable");
            var sgc = GetCountForRegexpAll("RunScriptResults");
            var totalg = agc + egc + megc + segc + mgc + cgc + egc2 + dgc + sgc;
            Selvano.Utils.ProgressHelper.AddMessage($"Global GetCacheStatus: # Model metadata: {mgc}, # Model event logs: {megc}, "+
                    $"# Event logs: {egc}, # Selection event logs: {segc}, # Analysis: {agc}, # Event attribute values: {egc2}, "+
                    $"# Case attribute values: {cgc}, # Data tables: {dgc}, # Script results: {sgc}");
            // The global counts are always computed and logged. They are returned only when no
            // modelId was given; otherwise the per-model status built above is returned.
            if (modelId == null)
                cs = new CacheStatus(totalg, megc);
            return cs;
        }

        public T CacheGetIfAvailable<T>(string cacheKey) where T : class
        {
            return _cache.GetIfAvailable<T>(cacheKey);
        }

        public void CacheTouch<T>(string cacheKey)
        {
            _cache.Touch<T>(cacheKey);
        }

        public void ClearInMemoryCache(bool clearAll = true)
        {
            if (clearAll)
                _cache.ClearInMemoryCache();
            else
            {
                // The negative lookahead matches every key that does not start with
                // "ModelEventLog_" or "Model_". A partial clear therefore keeps model metadata and
                // original model event logs and drops everything derived from them.
                var exp = "^(?!(ModelEventLog_|Model_)).*";  // this contains unprocessed eventlogs and original model eventlogs
                var regex = new Regex(exp);
                _cache.RemoveCachedDataMatchingRegexp(regex);
            }
        }

        // The format of hashkeys must not change since there are places where cached objects of specific types 
        // are cleared using Regular expression matching with the key names. For instance 'Model', 'ModelEventLog', 
        // '[Attribute Type]AttributeValues' objects are cleared using regular expressions in the RemoveCachedDataForModel method
        // and test methods in the C# Unit Test framework reset the cache (using the clearInMemoryCache method in Core). 
        // The actual key names are not important since the objects are only accessible through this class but they must not weakly
        // conflict (inside this class).
        public static string GetModelMetadataCacheKey(long modelId)
        {
            return $"Model_{modelId}";
        }

        public static string GetModelEventLogCacheKey(long modelId, string eventLogKeySuffix = null)
        {
            // A null or empty suffix gives the bare "ModelEventLog_{id}" key. Removal patterns
            // ending in "(_|$)" match both forms.
            return string.IsNullOrEmpty(eventLogKeySuffix)
                ? $"ModelEventLog_{modelId}" : $"ModelEventLog_{modelId}_{eventLogKeySuffix}";
        }
        public static string GetEventLogCacheKey(long modelId, long? filterId, string eventLogKeySuffix)
        {
            // With no filter, the key falls back to the model event log key. Filtered and
            // unfiltered logs of the same model therefore never share a key.
            if (!filterId.HasValue)
                return GetModelEventLogCacheKey(modelId, eventLogKeySuffix);
            return $"EventLog_{modelId}_{filterId.Value}_{eventLogKeySuffix}";
        }

        public static string GetAttributevalueCacheKey(ExtraAttributeType attributeType, long modelId, long selectedAttributeTypeId, Guid eventLogId, string eventLogKeySuffix)
        {
            // Every attribute type other than Event is keyed as Case.
            var attributeTypeStr = attributeType == ExtraAttributeType.Event ? "Event" : "Case";
            return $"{attributeTypeStr}AttributeValues_{modelId}_{selectedAttributeTypeId}_{eventLogId}_{eventLogKeySuffix}";
        }
        public static string GetScriptResultsCacheKey(string sessionId, string streamId)
        {
            return "RunScriptResults_" + sessionId + "_" + streamId;
        }

        public static string GetDataTableCacheKey(long dataTableId)
        {
            return $"DataTable_{dataTableId}";
        }

        /// The methods 'CacheGet' and 'CacheSet' uses keys with the following general format:
        ///
        /// [Object type]_[model id]_objectkey1_....._objectkeyN
        public T CacheGet<T>(CacheTypes cacheType, string cacheKey, Func<T> getDataFunc, Model modelInformation, bool startupModelLoading = false) where T : class
        {
            // The expiration and priority are worked out again on every call. Each cached item
            // therefore uses the settings in force when it was loaded.
            var expirationtime = GetCacheExpirationTime(cacheType, modelInformation);
            var priority = GetCachePriority(cacheType, startupModelLoading);
            return _cache.Get<T>(cacheKey, getDataFunc, expirationtime, priority);
        }

        public void CacheSet<T>(CacheTypes cacheType, string cacheKey, T val, Model modelInformation = null)
        {
            var expirationtime = GetCacheExpirationTime(cacheType, modelInformation);
            // This passes false so values stored with CacheSet never get the startup NotRemovable
            // priority. Their priority then depends only on the preserved cache types.
            var priority = GetCachePriority(cacheType, false);   // Must be false since items loaded from db (anything that is set here) is not preserved in tests
            _cache.SetValue(cacheKey, val, expirationtime, priority);
        }

        protected bool CacheIsLoadingObjectWithKey<T>(string cacheKey) where T : class
        {
            return _cache.CacheIsLoadingObjectWithKey<T>(cacheKey);
        }
        #endregion

        #region Constructors
        public SqlCore(IDictionary<string, string> parameters)
            : base(parameters)
        {
            InitializeSqlCore(parameters);
        }

        public SqlCore(IDictionary<string, string> parameters, IActivationManager activationManager)
            : base(parameters, activationManager)
        {
            InitializeSqlCore(parameters);
        }

        private void InitializeSqlCore(IDictionary<string, string> parameters)
        {
            StarTime = DateTime.Now;
            PermissionManager = new PermissionManager(this);
            SecureValueStorage = new SecureValueStorage(this);
            // This throws if the ConnectionType parameter is missing. Any value other than
            // "Standalone", in any casing, means a non-standalone connection.
            IsStandaloneDatabase = Parameters["ConnectionType"].Equals("Standalone", StringComparison.InvariantCultureIgnoreCase);
            // The ServiceActivationType parameter defaults to 4 when it is absent.
            ServiceActivationType = (ActivationType)Functions.GetParameterValue<int>(parameters, "ServiceActivationType", 4, true);
            if (Parameters.TryGetValue("ConnectionActivationMessage", out var msg))
            {
                ActivationMessage = msg;
            }
            _remoteAuthentication = new RemoteAuthentication(this);
            _eventAnalysis = new EventAnalysis(this);
            _integrationTable = new IntegrationTable(this);
            _operationLogAnalysis = new OperationLogAnalysis(this);
            _userRightAnalysis = new UserRightAnalysis(this);
            _rowDataAnalysis = new RowDataAnalysis(this);
        }
        #endregion
        #region Dispose

        protected override void Dispose(bool disposing)
        {
            // The base class is disposed first, so the cleanup below runs after base teardown.
            // Session logout below still reads Parameters and calls into the core.
            base.Dispose(disposing);
            if (disposing)
            {
                // This is set before waiting on the deletion thread, which reads the volatile flag
                // to know it should stop.
                _disposing = true;
                ClearInMemoryCache();
                if (_modelDeletionThread != null)
                {
                    // The Join has no timeout, so Dispose blocks until the model deletion thread
                    // finishes.
                    if (_modelDeletionThread.IsAlive)
                        _modelDeletionThread.Join();
                    _modelDeletionThread = null;
                }

                if (IsStandaloneDatabase)
                    SqlCore.StandaloneUpkeepThreadManager.Stop();

                try
                {
                    // Log out on exit of the application or on creation of a new core object.
                    if (IsFunctional && !Functions.GetParameterValue(Parameters, "ForgotPassword", false, true) && !SessionlessConnection)
                    {
                        try
                        {
                            // An end-session record is written only when both the session id and
                            // the client IP are known.
                            if (SessionManager.CurrentSessionId != null && SessionManager.CurrentUserIpAddress != null)
                            { 
                                EndSession(SessionManager.CurrentSessionId.ToString(), SessionManager.CurrentUserIpAddress);
                                var restrictedParameters = new Dictionary<string, string>(Parameters.RemoveRestrictedParameters());
                                // The password is removed explicitly so it never reaches the
                                // operation log, even if RemoveRestrictedParameters leaves it in.
                                restrictedParameters.Remove("Password");
                                // A user id of 0 is logged as no user.
                                WriteOperationLogEntry(SessionManager.CurrentSessionId, SessionManager.CurrentUserId == 0 ? (int?)null : SessionManager.CurrentUserId, null, Functions.ExtractCallingMethodName(), restrictedParameters);
                            }
                        }
                        catch (SqlException e)
                        {
                            // Only SqlExceptions are handled here, so a lost database does not
                            // stop Dispose. Other exceptions still propagate, after the finally
                            // block releases the progress updater.
                            Functions.CheckIfDatabaseAccessible(e);
                        }
                    }
                }
                finally
                {
                    if (progressUpdater != null) progressUpdater.Dispose();
                    progressUpdater = null;
                }
                if (blockDatabaseResetEvent != null)
                    blockDatabaseResetEvent.Dispose();
                blockDatabaseResetEvent = null;
            }
        }
        #endregion

        public string InitializeConnection(string clientType, ISessionManager sessionManager, out string message)
        {
            try
            {
                return DoInitializeConnection(clientType, sessionManager, out message);
            }
            catch (Exception e)
            {
                Log.WriteLogEntryForException(e, ID.ExceptionThrown, 1);
                throw;
            }
        }

    

        #region ICoreInterface


        protected abstract Model GetUserSpecificModelInformation(Model modelInfo, IList<View> views);


        // Note: The parameters are specified once again so that implementers may easily
        //       forward them to their own 'GetObjectCounts' methods.
        protected abstract ObjectCounts GetObjectCounts(SqlDatabaseOperation operation, ModelViewId ids, IDictionary<string, string> parameters = null);


        public abstract IEnumerable<EventObject> GetEventObjects(IDictionary<string, string> parameters);

        // We want this internal, because:
        // 1. NativeLog uses it, but
        // 2. we don't want everyone to poke their hands in operation objects.
        internal abstract Func<Type, long, string> GetObjectNameCache(SqlDatabaseOperation operation, long modelId);

        protected abstract bool CoreTypeSupportsResultCaching();

        /// Creates a list of filter rules for use in selection in this model
        protected abstract List<FilterRule> CreateFilterRulesForSelection(SqlDatabaseOperation operation, ModelViewId ids, ViewFilterType filterType, HashSet<long> hiddenEventTypes, IDictionary<string, string> parameters);

        public abstract long GetDefaultProcessStarterActivityId(SqlDatabaseOperation operation, ModelViewId ids);


        protected abstract IEnumerable<AttributeType> CoreDependentGetAttributeTypes(ModelViewId ids, IDictionary<string, string> parameters);

        protected abstract IEnumerable<Activity> GetActivitiesCoreSpecific(ModelViewId ids, IDictionary<string, string> parameters);


        protected abstract GenericAnalysis GetModelBasedAnalysis(AnalysisType analysisType, SqlDatabaseOperation operation, ModelViewId ids, Translator translator, ObjectCounts objectCounts, IDictionary<string, string> parameters, EventLog eventLog = null);

        protected abstract string GetAnalysisKey(AnalysisType analysisType, ModelViewId ids, IDictionary<string, string> parameters);

        public abstract void LoadModelsOnStartup();

        public abstract void ResetModelCache(long modelId, IDictionary<string, string> parameters = null);


        #endregion
    }
}
