/*
 * Provides the shared base for the cores. It keeps its own copy of the connection parameters, the
 * activation manager and the object and view caches, and holds the process-wide core in the static
 * Instance. Each concrete core supplies the abstract operations. The members here build
 * single-object lookups on the list calls, follow the replacement chain to the newest core, and
 * wrap an action in a start and end operation pair. OpenConnectionInstance registers a core before
 * connecting it, and Dispose clears Instance again when the disposed core is the registered one.
 */
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Integration;
using Selvano.ProcessAnalyzer.Common.Session;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;
using static Selvano.ProcessAnalyzer.Common.CoreObject.Model;

namespace Selvano.ProcessAnalyzer.Common.Core
{
    /// <summary>
    /// Base of the cores (<see cref="SqlCore"/> in the server, <see cref="WebServiceCore"/> in clients): parameters,
    /// activation, integration and the members that both kinds of core implement the same way.
    /// </summary>
    public abstract class CoreInterface : IDisposable
    {
        /// <summary>
        /// Points to the core that took over from this one and is null while this core is the
        /// newest; GetLatestCore follows these links.
        /// </summary>
        private ICoreInterface _replacedBy;

        /// <summary>
        /// The core of this process, set when a connection is opened.
        /// </summary>
        public static ICoreInterface Instance { get; set; }

        /// <summary>
        /// True when the process has a functional core.
        /// </summary>
        public static bool IsConnectionOpen => Instance?.IsFunctional == true;

        protected CoreInterface(IDictionary<string, string> parameters, IActivationManager activationManager = null)
        {
            // The parameters are copied into a new dictionary, so later changes by the caller do
            // not reach the core; null gives an empty set.
            Parameters = new Dictionary<string, string>(parameters ?? new Dictionary<string, string>());
            ActivationManager = activationManager;
            // The caches receive this core as an ICoreInterface. The cast in Self runs here in the
            // base constructor, so a concrete core that does not implement ICoreInterface fails
            // with InvalidCastException when constructed.
            ObjectCache = new ObjectCache(Self);
            ViewCache = new ViewCache(Self);
        }

        private ICoreInterface Self => (ICoreInterface)this;

        public IDictionary<string, string> Parameters { get; }

        public IActivationManager ActivationManager { get; }

        /// <summary>
        /// Null until a derived core assigns it; only derived cores can set it.
        /// </summary>
        public IIntegrationCore Integration { get; protected set; }

        public ObjectCache ObjectCache { get; }

        public ViewCache ViewCache { get; }

        /// <summary>
        /// Query timeout in seconds: parameter "QueryTimeout", 300 by default.
        /// </summary>
        public virtual int QueryTimeout => Selvano.Utils.Functions.GetParameterValue(Parameters, "QueryTimeout", 300, true);

        /// <summary>
        /// Virtual default; a core that works against another data source overrides it.
        /// </summary>
        public virtual Selvano.Utils.DataSourceTypes DataSourceType => Selvano.Utils.DataSourceTypes.ProcessAnalyzerSqlDatabase;

        public bool UseXForwardedForAsClientIp { get; private set; }

        /// <summary>
        /// The only way to change the flag after construction; it starts as false.
        /// </summary>
        public void SetUseXForwardedForAsClientIp(bool useXForwardedForAsClientIp)
        {
            UseXForwardedForAsClientIp = useXForwardedForAsClientIp;
        }

        #region Implemented by each core

        /// <summary>
        /// Each member from here to the end of the region has no body in this class; every concrete
        /// core supplies its own.
        /// </summary>
        public abstract ICoreInterface CreateCopyForSession(string sessionId);
        public abstract void EndSession(string sessionId, string userIpAddress);
        public abstract IDictionary<long, HashSet<PermissionType>> GetPermissionsForUser(int userId, IEnumerable<long> projectIds);
        public abstract long StartOperation(string sessionId, int? userId, string userIpAddress, ModelViewId ids, string operationName, string additionalData, long maxValue, bool validateSessionTotalDuration = false, bool validateSession = true);
        public abstract void CancelOperation(string sessionId, IEnumerable<long> operationId = null);
        public abstract void CancelQueryOperation(string sessionId, IEnumerable<string> queryIdentifiers);
        public abstract void PossiblyCancelOperationsBeforeQuery(string sessionId, IDictionary<string, string> parameters);
        public abstract void AddOperation(string sessionId, long operationId, IDictionary<string, string> parameters);
        public abstract void RemoveOperation(string sessionId, long operationId, string queryIdentifier);
        public abstract void EndOperation(IComplexOperationWrapper operationWrapper);
        public abstract void EndClientOperation(string sessionId, int? userId, long operationId, ModelViewId ids, IDictionary<string, string> parameters);
        public abstract void AdvanceProgress(long operationId, long amount);
        public abstract void IncreaseProgressMaximum(long operationId, long amount, bool ensureMinimumRemainingSteps);
        public abstract void PushProgressLevel(long operationId);
        public abstract void PopProgressLevel(long operationId);
        public abstract void OnOperationException(IProgressHandler progressHandler, Exception exception);
        public abstract void WriteOperationLogEntry(string sessionId, int? userId, ModelViewId ids, string operationName, IDictionary<string, string> parameters = null, string message = null, Exception exception = null);
        public abstract IDictionary<string, string> Test(TestType type, IDictionary<string, string> parameters = null);
        public abstract void ClearCache();
        public abstract GenericAnalysis GetAnalysis(IDictionary<string, string> parameters);
        public abstract long ImportHiddenIds(ModelViewId ids, string objectTypeName, IEnumerable<long> hiddenIds, IDictionary<string, string> parameters = null);
        public abstract void ResetDatabase(IDictionary<string, string> parameters);
        public abstract void SetProject(Project project, IDictionary<string, string> parameters = null);
        public abstract void DeleteProject(ModelViewId ids, IDictionary<string, string> parameters = null);
        public abstract IEnumerable<Project> GetProjects(IEnumerable<long> projectIds = null, IDictionary<string, string> parameters = null);
        public abstract IEnumerable<Model> GetModels(IEnumerable<long> modelIds = null, IDictionary<string, string> parameters = null);
        public abstract OperationStatus GetOperationStatus(string sessionId, long operationId);
        public abstract void UpdateTheLastPollingTime(long operationId, DateTime time);
        public abstract bool AccessSession(Common.Sql.SqlDatabaseOperation operation, string sessionId, string userIpAddress, bool validateSessionTotalDuration, int? userId, string operationName, ModelViewId ids = null, string additionalData = "", long maxValue = 0);
        public abstract void ClearPermissionCache(int? userId, long? projectId = null);
        public abstract ModelViewId GetIdsByFilterId(long filterId, bool reloadModelIfNeeded = true);
        public abstract long? GetProjectIdByModelId(long modelId, bool reloadModelIfNeeded = true);
        public abstract void ClearProjectCache(long projectId);
        public abstract void ClearModelCache(long modelId);
        public abstract ModelViewDropFileContainer GetModelViewFromDatabase(ModelViewId ids, bool raw, CoreObject.GetModel getModel = CoreObject.GetModel.Reports, List<long> reportIds = null);
        public abstract void SetUserDefaultViewCore(ModelViewId ids, string reportName);
        public abstract ModelViewId GetCurrentIdsOrDefaultIds(ModelViewId ids);

        #endregion

        #region Core replacement

        /// <summary>
        /// Example: if A was replaced by B and B by C, A asks B, B asks C, and C, with no
        /// replacement, returns itself, so the result is C.
        /// </summary>
        public ICoreInterface GetLatestCore() => _replacedBy?.GetLatestCore() ?? Self;

        public void SetReplacedByCore(ICoreInterface newCore)
        {
            // Overwrites any earlier link; passing null makes this core its own latest again.
            _replacedBy = newCore;
        }

        #endregion

        #region Single objects through the lists

        /// <summary>
        /// Looks the project up through the list call with a one-element id list; FirstOrDefault
        /// gives null when the id is not found.
        /// </summary>
        public Project GetProject(long projectId, IDictionary<string, string> parameters = null, bool searchAllProjects = true)
            => GetProjects(new[] { projectId }, parameters).FirstOrDefault();

        public Model GetModel(long modelId, IDictionary<string, string> parameters = null, bool searchAllModels = true)
            => GetModels(new[] { modelId }, parameters).FirstOrDefault();

        /// <summary>
        /// Goes through Self because GetScripts is an ICoreInterface member, not one declared in
        /// this class.
        /// </summary>
        public Script GetScript(long scriptId, IDictionary<string, string> parameters = null)
            => Self.GetScripts(new[] { scriptId }, parameters).FirstOrDefault();

        /// <summary>
        /// When the returned dictionary has no entry for objectId, the caller gets an empty set
        /// rather than null.
        /// </summary>
        public HashSet<PermissionType> GetPermissionsForUser(int userId, long objectId)
            => GetPermissionsForUser(userId, new[] { objectId }).TryGetValue(objectId, out var permissions) ? permissions : new HashSet<PermissionType>();

        /// <summary>
        /// Null when the project is not found, because GetProject returns null then.
        /// </summary>
        public virtual string GetProjectNameByProjectId(long projectId) => GetProject(projectId)?.Name;

        public virtual string GetModelNameByModelId(long modelId) => GetModel(modelId)?.Name;

        public void CancelOperation(string sessionId, long operationId) => CancelOperation(sessionId, new[] { operationId });

        /// <summary>
        /// A null from the view cache becomes 0 through GetValueOrDefault, not an exception.
        /// </summary>
        public long GetModelIdForViewId(long viewId) => ViewCache.GetModelIdByViewId(viewId).GetValueOrDefault();

        #endregion

        #region Static helpers

        /// <summary>
        /// Gets the flags of a model, null when the model is not found.
        /// </summary>
        public static FlagsType? GetModelFlags(ICoreInterface core, long modelId)
            => core.GetObjectFlags(new[] { modelId }, new Dictionary<string, string> { { "ObjectType", typeof(Model).ToString() } })
                .TryGetValue(modelId, out var flags) ? (FlagsType?)flags : null;

        /// <summary>
        /// Runs an action as an operation of the current session of <see cref="Instance"/>.
        /// </summary>
        public static void PerformOperation(ModelViewId ids, string operationName, long maxValue, Action action, IDictionary<string, string> parameters = null,
            bool validateSessionTotalDuration = false, bool validateSession = true)
        {
            // Instance must be set before this call. The session manager supplies the session,
            // user and IP address for both the start call and the end call.
            var core = Instance;
            var sessionManager = core.SessionManager;
            // The start call sits outside the try, so no end call is made if starting fails. The
            // additional data string is built from the parameters.
            var operationId = core.StartOperation(sessionManager.CurrentSessionId, sessionManager.CurrentUserId, sessionManager.CurrentUserIpAddress, ids, operationName,
                Utils.GetAdditionalDataString(parameters), maxValue, validateSessionTotalDuration, validateSession);
            try
            {
                action();
            }
            finally
            {
                // The finally block ends the operation whether the action returns or throws; an
                // exception from the action still reaches the caller afterwards.
                core.EndClientOperation(sessionManager.CurrentSessionId, sessionManager.CurrentUserId, operationId, ids, parameters);
            }
        }

        /// <summary>
        /// Opens a core for the connection settings: a <see cref="WebApiCore"/> for a service connection, else an <see cref="InMemoryCore"/>.
        /// </summary>
        public static ICoreInterface OpenConnectionInstance(IDictionary<string, string> connectionSettings, IActivationManager activationManager,
            ISessionManager sessionManager, string clientType, bool setAsInstance = true)
        {
            // Only a service data source gives a WebApiCore; every other source type gives an
            // InMemoryCore.
            ICoreInterface core = Utils.GetDataSourceType(connectionSettings, false) == Selvano.Utils.DataSourceTypes.Service
                ? new WebApiCore(connectionSettings, activationManager)
                : new InMemoryCore(connectionSettings, activationManager);
            // With setAsInstance false, the core is registered only when no core is registered
            // yet. Either way, Instance already points at a registered new core while
            // InitializeConnection runs.
            if (setAsInstance || Instance == null)
                Instance = core;
            // Without a session manager, a SingletonSessionManager is used.
            sessionManager = sessionManager ?? new SingletonSessionManager();
            var error = core.InitializeConnection(clientType, sessionManager, out _);
            // A connection whose log-on the session manager refused is not handed out: its error goes to the caller.
            if (!string.IsNullOrEmpty(error))
            {
                // Dispose clears Instance when it points at this core. A core registered above
                // therefore leaves Instance null after a failed log-on, while an unregistered core
                // leaves Instance unchanged.
                core.Dispose();
                throw AuthenticationFailed.Make(error);
            }
            // The service's core only keeps the session manager; the session of the signed-in user starts here.
            if (core is WebServiceCore)
                sessionManager.InitializeSessionManager(core, null, null, null, out _);
            // Returned whether or not it became Instance.
            return core;
        }

        #endregion

        #region Dispose

        public void Dispose()
        {
            // SuppressFinalize keeps the runtime from running a finalizer after this explicit
            // dispose.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Derived cores override this to release their own resources and must call the base so
        /// that Instance is cleared.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Instance is cleared only when it is this very object. Disposing a core that was
            // never registered, or that was already replaced as Instance, leaves the registered
            // core in place.
            if (disposing && ReferenceEquals(Instance, this))
                Instance = null;
        }

        #endregion
    }

    /// <summary>
    /// The shorter forms of the core calls that the session managers and the service use.
    /// </summary>
    public static class CoreInterfaceExtensions
    {
        /// <summary>
        /// Validates the log-on name and password; the message and the authentication method are not returned.
        /// </summary>
        public static bool ValidateLogOnPassword(this ICoreInterface core, string logOnName, string password, out bool isInActive, out int? userId, out string sessionId,
            IDictionary<string, string> parameters)
            => core.ValidateLogOnPassword(logOnName, password, out isInActive, out userId, out sessionId, out _, out _, false, parameters);

        /// <summary>
        /// Validates an active user by log-on name without a password (the identity was proven elsewhere) and creates its session.
        /// </summary>
        public static bool ValidateLogOnWithoutPassword(this ICoreInterface core, string logOnName, out bool isInActive, out int? userId, out string sessionId,
            IDictionary<string, string> parameters)
            => core.ValidateLogOnPassword(logOnName, null, out isInActive, out userId, out sessionId, out _, out _, true, parameters);

        /// <summary>
        /// Writes an operation log entry for the given method with its request and response.
        /// </summary>
        public static void WriteOperationLogEntry(this ICoreInterface core, string sessionId = null, int? userId = null, string correspondingRxMethod = null,
            IDictionary<string, string> requestObjects = null, string responseObjects = null)
            => core.WriteOperationLogEntry(sessionId, userId, null, correspondingRxMethod, requestObjects, responseObjects);
    }
}
