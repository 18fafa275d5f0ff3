/*
 * Serves as the abstract base for cores that reach process data through a web service instead of a
 * database. Derived classes supply the abstract members. Public calls go through
 * TopLevelServiceCallWrapper, which runs the derived functional check and then hands the call and
 * its parameters to the derived ServiceCallWrapper. After InitializeIntegration the core also
 * serves as its own integration object. The members the service does not offer either throw
 * NotSupportedException naming themselves, do nothing, or return fixed values.
 */
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Integration;
using Selvano.ProcessAnalyzer.Common.Session;
using Selvano.ProcessAnalyzer.Service.Client;
using Selvano.Utils;
using Selvano.Utils.Calc;
using ViewFilterType = Selvano.ProcessAnalyzer.Common.Analysis.ViewFilterType;

namespace Selvano.ProcessAnalyzer.Common.Core
{
    /// <summary>
    /// Base of the cores that reach the data through the service (<see cref="WebApiCore"/>): the calls are wrapped
    /// by <see cref="TopLevelServiceCallWrapper{T}"/>, the core is its own integration core, and what only the server does
    /// is not supported here.
    /// </summary>
    public abstract class WebServiceCore : CoreInterface, ICoreInterface, IIntegrationCore
    {
        /// <summary>
        /// Passes the parameters and optional activation manager straight to the CoreInterface
        /// base. SessionManager and ServiceActivationType stay unset until a derived class assigns
        /// them.
        /// </summary>
        protected WebServiceCore(IDictionary<string, string> parameters, IActivationManager activationManager = null)
            : base(parameters, activationManager)
        {
        }

        /// <summary>
        /// Settable only by derived classes; this base class never assigns or reads it.
        /// </summary>
        public ISessionManager SessionManager { get; protected set; }

        /// <summary>
        /// The setter is private, so derived classes change this only through
        /// SetServiceActivationType.
        /// </summary>
        public ActivationType ServiceActivationType { get; private set; }

        /// <summary>
        /// Always null for this kind of core, as are ConnectionString and
        /// ConfiguredSandboxConnectionString further down.
        /// </summary>
        public string ActivationMessage => null;

        /// <summary>
        /// Overrides the base data source type with WebService.
        /// </summary>
        public override Selvano.Utils.DataSourceTypes DataSourceType => Selvano.Utils.DataSourceTypes.WebService;

        /// <summary>
        /// A service core has no database connection string, so this is always null. Code that
        /// passes ConnectionString on, such as the ViewCache lookups through
        /// PaContext.OperationWrapper, receives null from this core.
        /// </summary>
        public string ConnectionString => null;

        /// <summary>
        /// Fixed stream and model compatibility numbers reported by this core; they are constants
        /// here, not read from the service.
        /// </summary>
        public int StreamVersion => 7;

        public int ModelCompatibilityVersion => 3;

        /// <summary>
        /// Only stored here; nothing in this class reads it.
        /// </summary>
        public bool BlockUntilFullyDisposed { get; set; }

        /// <summary>
        /// The only way to change ServiceActivationType, since its setter is private.
        /// </summary>
        protected void SetServiceActivationType(ActivationType serviceActivationType)
        {
            ServiceActivationType = serviceActivationType;
        }

        /// <summary>
        /// Checks that the core is connected and makes the call through <see cref="ServiceCallWrapper{T}"/>.
        /// </summary>
        public T TopLevelServiceCallWrapper<T>(IDictionary<string, string> parameters, Func<Dictionary<string, string>, T> func, [System.Runtime.CompilerServices.CallerMemberName] string methodName = null)
        {
            // The derived check runs before func is handed on, so whatever it does for a
            // non-functional core happens before any service call.
            CheckIsFunctional();
            // The argument order differs from this method's, with func first. methodName defaults
            // to the caller's member name through CallerMemberName, so the derived wrapper
            // receives the public operation's name rather than this method's.
            return ServiceCallWrapper(func, parameters, methodName);
        }

        /// <summary>
        /// Runs a service call and logs how long it took.
        /// </summary>
        protected T PerformanceLogGenerationWrapper<T>(Func<T> func, string methodName)
        {
            // Started before the call so the measured time covers all of func, including time
            // spent before an exception.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                return func();
            }
            finally
            {
                // Being in finally, the entry is written whether func returns or throws, so failed
                // calls are timed too. The exception itself still propagates unchanged.
                Log.WriteLogEntry($"Service call {methodName} took {stopwatch.ElapsedMilliseconds} ms.");
            }
        }

        /// <summary>
        /// The core itself takes the integration calls.
        /// </summary>
        public void InitializeIntegration()
        {
            // Points the base Integration member at this same object, so code that goes through
            // Integration reaches this core's own members, such as the GetIntegrationTables
            // overloads.
            Integration = this;
        }

        /// <summary>
        /// The project-id callback is never invoked; the call goes straight to the abstract
        /// two-argument overload.
        /// </summary>
        public IEnumerable<IntegrationTable> GetIntegrationTables(IEnumerable<long> integrationTableIds, IDictionary<string, string> parameters, Func<IEnumerable<long>> getProjectIdsFunc)
            => GetIntegrationTables(integrationTableIds, parameters);

        /// <summary>
        /// Does nothing here: no quota check is made on a service core, so any quota definitions
        /// pass.
        /// </summary>
        public void ValidateDatabaseQuotas(DatabaseQuotaDefinitions quotas)
        {
        }

        /// <summary>
        /// The abstract members below are left to each derived core. CheckIsFunctional and
        /// ServiceCallWrapper are the pair that TopLevelServiceCallWrapper calls, in that order.
        /// </summary>
        public abstract bool IsFunctional { get; }
        protected abstract int GetCurrentUserId();
        protected abstract void CheckIsFunctional();
        /// <summary>
        /// Receives the call from TopLevelServiceCallWrapper after the functional check. func
        /// expects a concrete Dictionary while callers supply an IDictionary, so the derived
        /// wrapper must provide the Dictionary handed to func.
        /// </summary>
        protected abstract T ServiceCallWrapper<T>(Func<Dictionary<string, string>, T> func, IDictionary<string, string> parameters, string methodName);
        /// <summary>
        /// Takes a session manager as an argument; this base does not copy it into the
        /// SessionManager property.
        /// </summary>
        public abstract string InitializeConnection(string clientType, ISessionManager sessionManager, out string message);
        public abstract EtlReportIdContainer ImportFromStream(Stream iStream, IDictionary<string, string> origParameters);
        /// <summary>
        /// Protected stream import, separate from the public ImportFromStream and from the
        /// SimpleDataTable Import overload further down, which throws.
        /// </summary>
        protected abstract ProjectIdContainer Import(DisposableList<Stream> streams, IDictionary<string, string> parameters);
        public abstract IEnumerable<User> GetUsers(IEnumerable<int> userIds, IDictionary<string, string> parameters);
        public abstract int SetUser(User user, IDictionary<string, string> parameters = null);
        public abstract IEnumerable<Role> GetUserRoles(IDictionary<string, string> parameters);
        public abstract void ModifyUserRelations(IDictionary<string, string> parameters);
        public abstract void SetModel(Model model, IDictionary<string, string> parameters);
        public abstract IEnumerable<AttributeType> GetAttributeTypes(ModelViewId ids, IDictionary<string, string> parameters);
        public abstract IEnumerable<Activity> GetActivities(ModelViewId ids, IDictionary<string, string> parameters);
        /// <summary>
        /// When this core is the one held by ViewCache, each view cache miss calls GetViews with a
        /// one-element id list and keeps the first result.
        /// </summary>
        public abstract IEnumerable<View> GetViews(IEnumerable<long> viewIdsEnum, IDictionary<string, string> parameters = null);
        public abstract long SetView(View view, IDictionary<string, string> parameters = null);
        public abstract long CopyView(long viewId, IDictionary<string, string> parameters = null);
        public abstract long ApplyAnalysisFilters(ModelViewId ids, ViewFilterType filterType, IDictionary<string, string> parameters);
        public abstract IEnumerable<Script> GetScripts(IEnumerable<long> scriptIds, IDictionary<string, string> parameters = null);
        public abstract EtlAnalysis RunScript(long scriptId, IDictionary<string, string> parameters);
        public abstract void DeleteScripts(IEnumerable<long> scriptIds, IDictionary<string, string> parameters = null);
        public abstract long ImportRows(long projectId, string tableName, SimpleDataTable rows, IDictionary<string, string> parameters = null);
        public abstract void DeleteModel(ModelViewId ids, IDictionary<string, string> parameters = null);
        public abstract void DeleteViews(IEnumerable<long> viewIds, IDictionary<string, string> parameters = null);
        public abstract void DeleteDataTables(IEnumerable<long> tableIds, IDictionary<string, string> parameters = null);
        public abstract IEnumerable<IntegrationTable> GetIntegrationTables(IEnumerable<long> integrationTableIds, IDictionary<string, string> parameters = null);
        public abstract ModelViewId CopyProject(ModelViewId ids, IDictionary<string, string> parameters = null);
        public abstract ModelViewId CopyModel(ModelViewId ids, IDictionary<string, string> parameters = null);
        public abstract string ExportToStream(ModelViewId ids, Stream oStream, IDictionary<string, string> parameters);
        /// <summary>
        /// Abstract here, whereas the in-memory cache members in the region below either do nothing
        /// or throw.
        /// </summary>
        public abstract void ResetModelCache(long modelId, IDictionary<string, string> parameters = null);
        public abstract CacheStatus GetCacheStatus(long? modelId, IDictionary<string, string> parameters = null);
        public abstract IEnumerable<OperationStatus> GetOperationStatuses(IDictionary<string,string> parameters);
        public abstract ModelViewId GetDefaultViewId(ModelViewId ids, IDictionary<string, string> parameters = null);
        public abstract IEnumerable<EventObject> GetEventObjects(IDictionary<string, string> parameters);
        public abstract IEnumerable<ModelViewId> GetIdsForModels(IEnumerable<long> ids, ModelType type, IDictionary<string, string> parameters = null);
        public abstract string GetStream(Stream oStream, string streamId, IDictionary<string, string> parameters);
        public abstract IDictionary<long, long?> GetObjectFlags(IEnumerable<long> objectIds, IDictionary<string, string> parameters = null);
        #region Not available through the service

        /// <summary>
        /// The methods in this region have no service counterpart. Each throws
        /// NotSupportedException carrying its own name via nameof, so the message shows which
        /// member was reached.
        /// </summary>
        public T CacheGetIfAvailable<T>(string cacheKey) where T : class
            => throw new NotSupportedException($"{nameof(CacheGetIfAvailable)} is not available through the service.");

        public void CacheSet<T>(SqlCore.CacheTypes cacheType, string cacheKey, T val, Model modelInformation)
            => throw new NotSupportedException($"{nameof(CacheSet)} is not available through the service.");

        public IEnumerable<User> GetUserPublicData(IEnumerable<int> userIds)
            => throw new NotSupportedException($"{nameof(GetUserPublicData)} is not available through the service.");

        public long GetNumRowsInTable(long tableId)
            => throw new NotSupportedException($"{nameof(GetNumRowsInTable)} is not available through the service.");

        /// <summary>
        /// These are fixed answers for a core without its own database: no certificate or
        /// secure-connection problem, an empty database id, version 0, always available, no
        /// sandbox, and single-user mode and IP validation off.
        /// </summary>
        public bool CertificateValidationFailed => false;

        public bool SecureConnectionRequestedButNotAvailable => false;

        public Guid DatabaseId => Guid.Empty;

        public int DatabaseVersion => 0;

        public DatabaseAvailabilityMode DatabaseAvailabilityMode => DatabaseAvailabilityMode.Available;

        public bool IsSandboxAvailable => false;

        /// <summary>
        /// A plain settable property; storing a value does not change IsSandboxAvailable, which
        /// stays false.
        /// </summary>
        public string SandboxConnectionString { get; set; }

        public string ConfiguredSandboxConnectionString => null;

        public bool SingleUserModeEnabled => false;

        public bool EnableIPValidation => false;

        /// <summary>
        /// These setup and housekeeping members return without doing anything instead of throwing,
        /// so calling them on a service core has no effect and raises no error.
        /// </summary>
        public void CheckDatabaseIdChange()
        {
        }

        public void InitializeCommonAuthenticationMechanism()
        {
        }

        public void SetPaServerGroup(List<Uri> paUris)
        {
        }

        public bool ValidateLogOnPassword(string logOnName, string password, out bool isInActive, out int? userId, out string sessionId, out string message, out AuthenticationMethod authMethod, bool skipPasswordCheck, IDictionary<string, string> parameters)
            => throw new NotSupportedException($"{nameof(ValidateLogOnPassword)} is not available through the service.");

        /// <summary>
        /// This class keeps no in-memory cache, so there is nothing to clear whatever clearAll
        /// says.
        /// </summary>
        public void ClearInMemoryCache(bool clearAll = true)
        {
        }

        /// <summary>
        /// Unlike the abstract stream Import above, this SimpleDataTable overload is not offered
        /// and throws.
        /// </summary>
        public ProjectIdContainer Import(SimpleDataTable events, IDictionary<string, string> parameters = null)
            => throw new NotSupportedException($"{nameof(Import)} is not available through the service.");

        public ProjectIdContainer SqlImport(string sqlStatement, IDictionary<string, string> parameters)
            => throw new NotSupportedException($"{nameof(SqlImport)} is not available through the service.");

        /// <summary>
        /// Report storage is not reachable through this core. ViewCache.Add(Report) only reads the
        /// report's ids and does not call these.
        /// </summary>
        public IEnumerable<Report> GetReports(IEnumerable<long> reportIds, IDictionary<string, string> parameters = null)
            => throw new NotSupportedException($"{nameof(GetReports)} is not available through the service.");

        public long SetReport(Report report, IDictionary<string, string> parameters = null)
            => throw new NotSupportedException($"{nameof(SetReport)} is not available through the service.");

        public void DeleteReports(IEnumerable<long> reportIds, IDictionary<string, string> parameters = null)
            => throw new NotSupportedException($"{nameof(DeleteReports)} is not available through the service.");

        public object GetUserAttribute(int userId, ModelViewId ids, string key, IDictionary<string, string> parameters = null)
            => throw new NotSupportedException($"{nameof(GetUserAttribute)} is not available through the service.");

        public void SetUserAttribute(int userId, ModelViewId ids, string key, object value, IDictionary<string, string> parameters = null)
            => throw new NotSupportedException($"{nameof(SetUserAttribute)} is not available through the service.");

        public void CleanUpStandaloneDatabase()
        {
        }

        public Dictionary<string, string> GetDataSourceStatistics()
            => throw new NotSupportedException($"{nameof(GetDataSourceStatistics)} is not available through the service.");

        public string ExportScripts(IEnumerable<long> ids, IDictionary<string, string> parameters = null)
            => throw new NotSupportedException($"{nameof(ExportScripts)} is not available through the service.");

        public IEnumerable<long> ImportScripts(string serialized, IDictionary<string, string> parameters = null)
            => throw new NotSupportedException($"{nameof(ImportScripts)} is not available through the service.");

        public void ValidateModel(long modelId, IDictionary<string, string> parameters = null)
            => throw new NotSupportedException($"{nameof(ValidateModel)} is not available through the service.");

        public void LoadModelsOnStartup()
        {
        }

        /// <summary>
        /// Session authentication, session status and log-off are not offered on this core; all
        /// three throw.
        /// </summary>
        public RemoteAuthenticationTypes.SessionAuthenticationResult AuthenticateSession(string sessionId, ref string serverSessionId, string ipAddress, IDictionary<string, string> parameters = null)
            => throw new NotSupportedException($"{nameof(AuthenticateSession)} is not available through the service.");

        public RemoteAuthenticationTypes.SessionStatusResult GetSessionStatus(string sessionId, string ipAddress, IDictionary<string, string> parameters = null)
            => throw new NotSupportedException($"{nameof(GetSessionStatus)} is not available through the service.");

        public void LogOff(string sessionId, IDictionary<string, string> parameters = null)
            => throw new NotSupportedException($"{nameof(LogOff)} is not available through the service.");

        /// <summary>
        /// Unlike CacheGetIfAvailable and CacheSet, this one also takes a loader function, which is
        /// never called because the member throws at once.
        /// </summary>
        public T CacheGet<T>(SqlCore.CacheTypes cacheType, string cacheKey, Func<T> getDataFunc, Model modelInformation, bool startupModelLoading) where T : class
            => throw new NotSupportedException($"{nameof(CacheGet)} is not available through the service.");
        /// <summary>
        /// From here the members override CoreInterface base members. Sessions, operations and
        /// progress tracking all throw NotSupportedException.
        /// </summary>
        public override ICoreInterface CreateCopyForSession(string sessionId)
            => throw new NotSupportedException($"{nameof(CreateCopyForSession)} is not available through the service.");

        public override void EndSession(string sessionId, string userIpAddress)
            => throw new NotSupportedException($"{nameof(EndSession)} is not available through the service.");

        /// <summary>
        /// Starting, ending and tracking operations all throw. As a result, progress reporting
        /// through AdvanceProgress, PushProgressLevel and the similar members below cannot be used
        /// with a service core.
        /// </summary>
        public override long StartOperation(string sessionId, int? userId, string userIpAddress, ModelViewId ids, string operationName, string additionalData, long maxValue, bool validateSessionTotalDuration, bool validateSession = true)
            => throw new NotSupportedException($"{nameof(StartOperation)} is not available through the service.");

        public override void CancelQueryOperation(string sessionId, IEnumerable<string> queryIdentifiers)
            => throw new NotSupportedException($"{nameof(CancelQueryOperation)} is not available through the service.");

        public override void PossiblyCancelOperationsBeforeQuery(string sessionId, IDictionary<string, string> parameters)
            => throw new NotSupportedException($"{nameof(PossiblyCancelOperationsBeforeQuery)} is not available through the service.");

        public override void AddOperation(string sessionId, long operationId, IDictionary<string, string> parameters)
            => throw new NotSupportedException($"{nameof(AddOperation)} is not available through the service.");

        public override void RemoveOperation(string sessionId, long operationId, string queryIdentifier)
            => throw new NotSupportedException($"{nameof(RemoveOperation)} is not available through the service.");

        public override void EndOperation(IComplexOperationWrapper operationWrapper)
            => throw new NotSupportedException($"{nameof(EndOperation)} is not available through the service.");

        public override void EndClientOperation(string sessionId, int? userId, long operationId, ModelViewId ids, IDictionary<string, string> parameters)
            => throw new NotSupportedException($"{nameof(EndClientOperation)} is not available through the service.");

        public override void AdvanceProgress(long operationId, long amount)
            => throw new NotSupportedException($"{nameof(AdvanceProgress)} is not available through the service.");

        public override void IncreaseProgressMaximum(long operationId, long amount, bool ensureMinimumRemainingSteps)
            => throw new NotSupportedException($"{nameof(IncreaseProgressMaximum)} is not available through the service.");

        public override void PushProgressLevel(long operationId)
            => throw new NotSupportedException($"{nameof(PushProgressLevel)} is not available through the service.");

        public override void PopProgressLevel(long operationId)
            => throw new NotSupportedException($"{nameof(PopProgressLevel)} is not available through the service.");

        /// <summary>
        /// Operation exceptions and operation log entries are not handled here either; both members
        /// throw NotSupportedException.
        /// </summary>
        public override void OnOperationException(IProgressHandler progressHandler, Exception exception)
            => throw new NotSupportedException($"{nameof(OnOperationException)} is not available through the service.");

        public override void WriteOperationLogEntry(string sessionId, int? userId, ModelViewId ids, string operationName, IDictionary<string, string> parameters = null, string message = null, Exception exception = null)
            => throw new NotSupportedException($"{nameof(WriteOperationLogEntry)} is not available through the service.");

        /// <summary>
        /// Throws for every TestType, so no diagnostic result dictionary is produced here.
        /// </summary>
        public override IDictionary<string, string> Test(TestType type, IDictionary<string, string> parameters = null)
            => throw new NotSupportedException($"{nameof(Test)} is not available through the service.");

        /// <summary>
        /// Overrides the base cache clear with a no-op; it does not touch the view or id caches
        /// held in ViewCache.
        /// </summary>
        public override void ClearCache()
        {
        }

        public override void ResetDatabase(IDictionary<string, string> parameters)
            => throw new NotSupportedException($"{nameof(ResetDatabase)} is not available through the service.");

        public override void UpdateTheLastPollingTime(long operationId, DateTime time)
            => throw new NotSupportedException($"{nameof(UpdateTheLastPollingTime)} is not available through the service.");

        /// <summary>
        /// Throws rather than returning false, so its result cannot serve as a test for session
        /// support.
        /// </summary>
        public override bool AccessSession(Common.Sql.SqlDatabaseOperation operation, string sessionId, string userIpAddress, bool validateSessionTotalDuration, int? userId, string operationName, ModelViewId ids = null, string additionalData = "", long maxValue = 0)
            => throw new NotSupportedException($"{nameof(AccessSession)} is not available through the service.");

        /// <summary>
        /// No permission cache is held here, so this override returns without effect for any user
        /// or project.
        /// </summary>
        public override void ClearPermissionCache(int? userId, long? projectId = null)
        {
        }

        /// <summary>
        /// Reading a model or view from the database, setting a user default view and resolving
        /// current or default ids are not offered here; each throws.
        /// </summary>
        public override ModelViewDropFileContainer GetModelViewFromDatabase(ModelViewId ids, bool raw, CoreObject.GetModel getModel = CoreObject.GetModel.Reports, List<long> reportIds = null)
            => throw new NotSupportedException($"{nameof(GetModelViewFromDatabase)} is not available through the service.");

        public override void SetUserDefaultViewCore(ModelViewId ids, string reportName)
            => throw new NotSupportedException($"{nameof(SetUserDefaultViewCore)} is not available through the service.");

        public override ModelViewId GetCurrentIdsOrDefaultIds(ModelViewId ids)
            => throw new NotSupportedException($"{nameof(GetCurrentIdsOrDefaultIds)} is not available through the service.");
        #endregion

        /// <summary>
        /// Declared after the region but abstract like the members above, so derived cores must
        /// supply it. It returns a nullable id.
        /// </summary>
        public abstract long? SetScript(Script script, IDictionary<string, string> parameters = null);
    }
}
