/*
 * Gives the in-memory core its helper managers and routes the core interface members to them. Each
 * manager is created on first read of its property, built with this core, and the same instance is
 * returned from then on. The system settings are built from the connection string on first read
 * unless the host assigns its own, and the connection strings and flags below read the current
 * settings on each access. The operation members pass their arguments on to OperationManager,
 * often only a subset of them, and the filter members run the SQL filter operations synchronously.
 */
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core.InMemory;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Core
{
    /// <summary>
    /// The managers of the in-memory core, and the members of <see cref="CoreInterface"/> that they carry out.
    /// </summary>
    public partial class InMemoryCore
    {
        /// <summary>
        /// Backing fields of the lazily created managers. Each stays null until its property is
        /// first read.
        /// </summary>
        private OperationManager _operationManager;
        private ScriptManager _scriptManager;
        private AnalysisManager _analysisManager;
        private TaskManager _taskManager;
        private DataTableManager _dataTableManager;
        private ModelManager _modelManager;
        private CoreCache _coreCache;
        private McpServer _mcpServer;
        private InMemory.Calc.ExpressionBuilder.ModelFilterCache _modelFilterCache;
        /// <summary>
        /// Either assigned by the host through the CoreSettings setter or built on the first read
        /// of CoreSettings.
        /// </summary>
        private ICoreSettings<CoreSettings> _coreSettings;

        /// <summary>
        /// EnsureInitialized builds the manager only while the field is null. If two threads read
        /// it first at the same time, both may construct one, but only one instance is stored and
        /// returned to both.
        /// </summary>
        public OperationManager OperationManager => LazyInitializer.EnsureInitialized(ref _operationManager, () => new OperationManager(this));

        public ScriptManager ScriptManager => LazyInitializer.EnsureInitialized(ref _scriptManager, () => new ScriptManager(this));

        public AnalysisManager AnalysisManager => LazyInitializer.EnsureInitialized(ref _analysisManager, () => new AnalysisManager(this));

        public TaskManager TaskManager => LazyInitializer.EnsureInitialized(ref _taskManager, () => new TaskManager(this));

        public DataTableManager DataTableManager => LazyInitializer.EnsureInitialized(ref _dataTableManager, () => new DataTableManager(this));

        /// <summary>
        /// The single ModelManager holds the model cache, so GetModelInformation below and every
        /// other user of ModelManager share the same cached entries.
        /// </summary>
        public ModelManager ModelManager => LazyInitializer.EnsureInitialized(ref _modelManager, () => new ModelManager(this));

        /// <summary>
        /// Returns null for an unknown model, because throwErrorIfNotFound is left at false. A
        /// found model is cached after its first database read.
        /// </summary>
        public override Model GetModelInformation(long modelId) => ModelManager.GetModelInformation(modelId);

        public CoreCache CoreCache => LazyInitializer.EnsureInitialized(ref _coreCache, () => new CoreCache(this));

        public McpServer McpServer => LazyInitializer.EnsureInitialized(ref _mcpServer, () => new McpServer(this));

        public InMemory.Calc.ExpressionBuilder.ModelFilterCache ModelFilterCache => LazyInitializer.EnsureInitialized(ref _modelFilterCache, () => new InMemory.Calc.ExpressionBuilder.ModelFilterCache(this));

        /// <summary>
        /// The system settings: from the database and the environment unless the host gives its own.
        /// </summary>
        public ICoreSettings<CoreSettings> CoreSettings
        {
            // Built from ConnectionString only when nothing was assigned before the first read.
            // Once built, the same settings object is kept.
            get => LazyInitializer.EnsureInitialized(ref _coreSettings, () => new CoreSettingsBuilder(ConnectionString).Build());
            // Assigning replaces the settings for all later reads. Assigning null makes the next
            // read build them from the connection string again, because EnsureInitialized only
            // checks for null.
            set => _coreSettings = value;
        }

        /// <summary>
        /// This and the following settings members read Current on every access, so they follow
        /// whatever the settings object reports at that moment. Each gives null when Current is
        /// null.
        /// </summary>
        public string SqlServerConnectionString => CoreSettings.Current?.SqlServerConnectionString;

        public string SnowflakeConnectionString => CoreSettings.Current?.SnowflakeConnectionString;

        public string RedshiftConnectionString => CoreSettings.Current?.RedshiftConnectionString;

        public string SparkConnectionString => CoreSettings.Current?.SparkConnectionString;

        public string OpenAiApiKey => CoreSettings.Current?.OpenAIAPIKey;

        /// <summary>
        /// When there are no current settings, the flag is false.
        /// </summary>
        public bool CacheOnlyPrimaryKeysForFilters => CoreSettings.Current?.CacheOnlyPrimaryKeysForFilters ?? false;

        public string OpenAIDefaultModelName => CoreSettings.Current?.OpenAIDefaultModelName;

        /// <summary>
        /// The data source of new data tables (system setting "DefaultDataSource"); when it names an
        /// outside data source whose connection string is not set, the tables of this server.
        /// </summary>
        public DataSourceTypeType DefaultDataSource => Enum.TryParse(CoreSettings.Current?.DefaultDataSource, true, out DataSourceTypeType type) && !string.IsNullOrEmpty(type switch
        {
            DataSourceTypeType.Snowflake => SnowflakeConnectionString,
            DataSourceTypeType.SqlServer => SqlServerConnectionString,
            DataSourceTypeType.Redshift => RedshiftConnectionString,
            DataSourceTypeType.Spark => SparkConnectionString,
            _ => type.ToString()
        }) ? type : DataSourceTypeType.Table;

        /// <summary>
        /// Uses the base class timeout when Current is null or its QueryTimeout is null.
        /// </summary>
        public override int QueryTimeout => CoreSettings.Current?.QueryTimeout ?? base.QueryTimeout;

        #region Operations

        /// <summary>
        /// Only the session, the user, the ids and the operation name reach the manager, with
        /// additionalData wrapped under the key "AdditionalData". userIpAddress, maxValue and the
        /// two validation flags are not passed on.
        /// </summary>
        public override long StartOperation(string sessionId, int? userId, string userIpAddress, ModelViewId ids, string operationName, string additionalData, long maxValue,
            bool validateSessionTotalDuration = false, bool validateSession = true)
            => OperationManager.StartOperation(sessionId, userId, ids, operationName, new Dictionary<string, string> { ["AdditionalData"] = additionalData });

        /// <summary>
        /// A null operationId list goes to the manager unchanged.
        /// </summary>
        public override void CancelOperation(string sessionId, IEnumerable<long> operationId = null) => OperationManager.CancelOperation(sessionId, operationId);

        public override void CancelQueryOperation(string sessionId, IEnumerable<string> queryIdentifiers) => OperationManager.CancelQueryOperation(sessionId, queryIdentifiers);

        public override void PossiblyCancelOperationsBeforeQuery(string sessionId, IDictionary<string, string> parameters)
            => OperationManager.PossiblyCancelOperationsBeforeQuery(sessionId, parameters);

        /// <summary>
        /// Only the "QueryIdentifier" value is taken from the parameters, read through
        /// Functions.GetParameterValue.
        /// </summary>
        public override void AddOperation(string sessionId, long operationId, IDictionary<string, string> parameters)
            => OperationManager.AddOperation(sessionId, operationId, Functions.GetParameterValue(parameters, "QueryIdentifier"));

        public override void RemoveOperation(string sessionId, long operationId, string queryIdentifier) => OperationManager.RemoveOperation(sessionId, operationId, queryIdentifier);

        public override void EndOperation(IComplexOperationWrapper operationWrapper) => OperationManager.EndOperation(operationWrapper);

        /// <summary>
        /// Ends the ids one at a time in the current session, passing false and null for the other
        /// arguments. An exception from one id leaves the ids after it not ended.
        /// </summary>
        public void EndOperation(IEnumerable<long> operationIds)
        {
            foreach (var operationId in operationIds)
                OperationManager.EndOperation(operationId, false, null, SessionManager.CurrentSessionId);
        }

        /// <summary>
        /// Ends the operation in the given session. userId, ids and parameters are not passed on.
        /// </summary>
        public override void EndClientOperation(string sessionId, int? userId, long operationId, ModelViewId ids, IDictionary<string, string> parameters)
            => OperationManager.EndOperation(operationId, false, null, sessionId);

        public override void OnOperationException(IProgressHandler progressHandler, Exception exception) => OperationManager.OnOperationException(progressHandler, exception);

        public override OperationStatus GetOperationStatus(string sessionId, long operationId) => OperationManager.GetOperationStatus(sessionId, operationId);

        public override void UpdateTheLastPollingTime(long operationId, DateTime time) => OperationManager.UpdateTheLastPollingTime(operationId, time);

        /// <summary>
        /// The operation name reaches the manager as its caller argument.
        /// </summary>
        public override void WriteOperationLogEntry(string sessionId, int? userId, ModelViewId ids, string operationName, IDictionary<string, string> parameters = null,
            string message = null, Exception exception = null)
            => OperationManager.WriteOperationLogEntry(sessionId, userId, ids, parameters, message, exception, caller: operationName);

        /// <summary>
        /// Writes the log entry of an operation that started at <paramref name="startTime"/> (as the sign-in handlers log theirs).
        /// </summary>
        public void WriteOperationLogEntry(string sessionId, int? userId, ModelViewId ids, string operationName, IDictionary<string, string> parameters,
            string message, Exception exception, DateTime? startTime)
            => OperationManager.WriteOperationLogEntry(sessionId, userId, ids, parameters, message, exception, startTime, operationName);

        /// <summary>
        /// An entry with only a message and parameters, without session, user or ids.
        /// </summary>
        protected override void WriteOperationLogEntry(string message, IDictionary<string, string> parameters = null)
            => OperationManager.WriteOperationLogEntry(message, parameters);

        /// <summary>
        /// The manager decides whether func needs an operation around it, named by methodName.
        /// </summary>
        protected override T CreateImplicitOperationIfNeeded<T>(Func<T> func, string methodName, IDictionary<string, string> parameters)
            => OperationManager.CreateImplicitOperationIfNeeded(func, methodName, parameters);

        private void UpdateOperationException(long operationId, Exception exception) => OperationManager.UpdateOperationException(operationId, exception);

        #endregion

        /// <summary>
        /// The analysis is produced entirely by AnalysisManager from the parameters.
        /// </summary>
        public override GenericAnalysis GetAnalysis(IDictionary<string, string> parameters) => AnalysisManager.GetAnalysis(parameters);

        /// <summary>
        /// The model's process starter activity, as <see cref="AnalysisManager"/> asks for it within its metadata database context
        /// (which gives the model of a filter id).
        /// </summary>
        internal long GetDefaultProcessStarterActivityId(PaContext dbContext, ModelViewId ids)
            => GetDefaultProcessStarterActivityId((Common.Sql.SqlDatabaseOperation)null, ids.ModelId == null ? dbContext.GetIdsForViewId(ids.ViewId.Value) ?? ids : ids);

        /// <summary>
        /// The name cache comes from the overload that takes a SQL operation, called with null and
        /// only the model id.
        /// </summary>
        internal Func<Type, long, string> GetObjectNameCache(PaContext dbContext, long modelId) => GetObjectNameCache((Common.Sql.SqlDatabaseOperation)null, modelId);

        /// <summary>
        /// ProjectId.Value throws InvalidOperationException when the ids carry no project id, so
        /// callers must always give one.
        /// </summary>
        public override void DeleteProject(ModelViewId ids, IDictionary<string, string> parameters = null)
            => PaContext.DeleteOneProject(this, ids.ProjectId.Value, parameters);

        /// <summary>
        /// Clears this core's own in-memory cache first, then CoreCache's. Reading CoreCache here
        /// creates it if it did not exist yet, so the second call always has an instance.
        /// </summary>
        public override void ClearCache()
        {
            ClearInMemoryCache();
            CoreCache.ClearInMemoryCache();
        }

        #region Filters

        /// <summary>
        /// Creates a filter in the model of the ids for the current user (or the given one); returns its id.
        /// </summary>
        public long CreateFilter(ModelViewId ids, FilterDefinition filter, int? userId = null)
            => new Common.Sql.Operations.Filters.CreateFilter(this).Execute(new Common.Sql.Operations.Filters.CreateFilter.Request
            {
                ModelId = ids.SafeModelId, Name = filter.Name, Description = filter.Description, Rules = filter.Rules, PublishMode = filter.PublishMode,
                UserId = userId ?? SessionManager.CurrentUserId
            }).GetAwaiter().GetResult().Filter.Id;

        /// <summary>
        /// Overwrites the filter with the given definition for the current user.
        /// </summary>
        public void UpdateFilter(long filterId, FilterDefinition filter)
            => new Common.Sql.Operations.Filters.UpdateFilter(this).Execute(new Common.Sql.Operations.Filters.UpdateFilter.Request
            {
                Id = filterId, ModelId = filter.ModelId, Name = filter.Name, Description = filter.Description, Rules = filter.Rules, PublishMode = filter.PublishMode,
                UserId = SessionManager.CurrentUserId
            }).GetAwaiter().GetResult();

        #endregion
    }
}
