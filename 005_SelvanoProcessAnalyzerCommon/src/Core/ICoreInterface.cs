using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Integration;
using Selvano.ProcessAnalyzer.Common.Session;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.ProcessAnalyzer.Service.Client;
using Selvano.Utils;
using Selvano.Utils.Calc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Security;
using ViewFilterType = Selvano.ProcessAnalyzer.Common.Analysis.ViewFilterType;
using SqlDatabaseOperation = Selvano.ProcessAnalyzer.Common.Sql.SqlDatabaseOperation;

namespace Selvano.ProcessAnalyzer.Common.Core
{
    /// <summary>
    /// Core implementation.
    /// </summary>
    public interface ICoreInterface : IDisposable
    {
        /// <summary>
        /// Data integration core.
        /// </summary>
        IIntegrationCore Integration { get; }

        /// <summary>
        /// Session manager.
        /// </summary>
        ISessionManager SessionManager { get; }

        /// <summary>
        /// Gets the activation manager related with this instance.
        /// </summary>

        IActivationManager ActivationManager { get; }

        /// <summary>
        /// Parameters.
        /// </summary>
        IDictionary<string, string> Parameters { get; }

        /// <summary>
        /// Returns connection string.
        /// </summary>
        string ConnectionString { get; }

        /// <summary>
        /// Is core functional.
        /// </summary>
        bool IsFunctional { get; }

        /// <summary>
        /// Certificate validation failed.
        /// </summary>
        bool CertificateValidationFailed { get; }

        /// <summary>
        /// Secure connection requested but not available.
        /// </summary>
        bool SecureConnectionRequestedButNotAvailable { get; }

        /// <summary>
        /// Database id.
        /// </summary>
        Guid DatabaseId { get; }

        /// <summary>
        /// Database version.
        /// </summary>
        int DatabaseVersion { get; }

        /// <summary>
        /// Stream version.
        /// </summary>
        int StreamVersion { get; }

        /// <summary>
        /// Model version.
        /// </summary>
        int ModelCompatibilityVersion { get; }

        /// <summary>
        /// Database availability mode.
        /// </summary>
        DatabaseAvailabilityMode DatabaseAvailabilityMode { get; }

        /// <summary>
        /// Tells if the database writes are supported. This affects at certain Sql functionalities and 
        /// database version management based on programmed upgrade capability.
        /// </summary>
        bool IsSandboxAvailable { get; }

        /// <summary>
        /// Gets the sandbox connection string.
        /// </summary>
        string SandboxConnectionString { get; set; }

        /// <summary>
        /// Gets the configured sandbox connection string that is also returned if not <see cref="DatabaseAvailabilityMode.UndefinedForCurrentUser"/>.
        /// </summary>
        string ConfiguredSandboxConnectionString { get; }

        /// <summary>
        /// Gets the view cache.
        /// </summary>
        ViewCache ViewCache { get; }

        /// <summary>
        /// Get the general object cache.
        /// </summary>
        ObjectCache ObjectCache { get; }

        /// <summary>
        /// Tells if single-user mode enabled.
        /// </summary>
        bool SingleUserModeEnabled { get; }

        /// <summary>
        /// Gets the data source type defined.
        /// </summary>
        DataSourceTypes DataSourceType { get; }

        /// <summary>
        /// Gets the flag if the ip address check is enabled.
        /// </summary>
        bool EnableIPValidation { get; }

        /// <summary>
        /// Sets the flag if the x-forwarded-for header is to be used for client ip address.
        /// </summary>
        void SetUseXForwardedForAsClientIp(bool useXForwardedForAsClientIp);

        /// <summary>
        /// Gets the activation type requested or <see cref="ActivationType.Undefined"/> if not defined (and actual type will be <see cref="ActivationManager.DefaultActivationType"/>).
        /// </summary>
        ActivationType ServiceActivationType { get; }

        /// <summary>
        /// Gets the activation message.
        /// </summary>
        string ActivationMessage { get; }

        /// <summary>
        /// Gets or sets the boolean flag if the explicitly disposing this component should block.
        /// </summary>
        bool BlockUntilFullyDisposed { get; set; }

        /// <summary>
        /// Initialize the connection.
        /// </summary>
        /// <param name="clientType"></param>
        /// <param name="sessionManager"></param>
        /// <param name="message"></param>
        string InitializeConnection(string clientType, ISessionManager sessionManager, out string message);

        /// <summary>
        /// Creates a copy for the session when the call comes from Tor outside component.
        /// </summary>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        ICoreInterface CreateCopyForSession(string sessionId);

        /// <summary>
        /// Checks that the database identifier is not changed between calls.
        /// </summary>
        void CheckDatabaseIdChange();

        /// <summary>
        /// Handles the common authentication mechanism.
        /// </summary>
        void InitializeCommonAuthenticationMechanism();

        /// <summary>
        /// Sets Pa server group.
        /// </summary>
        /// <param name="paUris"></param>
        void SetPaServerGroup(List<Uri> paUris);

        /// <summary>
        /// Validates logon password.
        /// </summary>
        bool ValidateLogOnPassword(string logOnName, string password, out bool isInActive, out int? userId, out string sessionId, out string message, out AuthenticationMethod authMethod, bool skipPasswordCheck, IDictionary<string, string> parameters);

        /// <summary>
        /// Ends a session.
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="userIpAddress"></param>
        void EndSession(string sessionId, string userIpAddress);

        /// <summary>
        /// Gets permissions for user.
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="objectId"></param>
        /// <returns></returns>
        HashSet<PermissionType> GetPermissionsForUser(int userId, long objectId);

        /// <summary>
        /// Gets permissions for user.
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="projectIds"></param>
        /// <returns></returns>
        IDictionary<long, HashSet<PermissionType>> GetPermissionsForUser(int userId, IEnumerable<long> projectIds);

        /// <summary>
        /// Starts an operation.
        /// </summary>
        long StartOperation(string sessionId, int? userId, string userIpAddress, ModelViewId ids, string operationName, string additionalData, long maxValue, bool validateSessionTotalDuration, bool validateSession = true);

        /// <summary>
        /// Cancels an operation.
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="operationId"></param>
        void CancelOperation(string sessionId, IEnumerable<long> operationId = null);

        /// <summary>
        /// Cancels a query operation.
        /// </summary>
        void CancelQueryOperation(string sessionId, IEnumerable<string> queryIdentifiers);

        /// <summary>
        /// Possibly cancels operations before query according to the old implementation.
        /// </summary>
        void PossiblyCancelOperationsBeforeQuery(string sessionId, IDictionary<string, string> parameters);

        /// <summary>
        /// Adds given operation to collection of operations for session.
        /// </summary>
        void AddOperation(string sessionId, long operationId, IDictionary<string, string> parameters);

        /// <summary>
        /// Removes given operation from collection of operations for session.
        /// </summary>
        void RemoveOperation(string sessionId, long operationId, string queryIdentifier);

        /// <summary>
        /// Ends an operation.
        /// </summary>
        /// <param name="operationWrapper"></param>
        void EndOperation(IComplexOperationWrapper operationWrapper);

        /// <summary>
        /// Ends an operation (client side).
        /// </summary>
        void EndClientOperation(string sessionId, int? userId, long operationId, ModelViewId ids, IDictionary<string, string> parameters);

        /// <summary>
        /// Advances progress of an operation.
        /// </summary>
        void AdvanceProgress(long operationId, long amount);

        /// <summary>
        /// Increases progress maximum value of an operation.
        /// </summary>
        void IncreaseProgressMaximum(long operationId, long amount, bool ensureMinimumRemainingSteps);

        /// <summary>
        /// Pushes a progress level.
        /// </summary>
        void PushProgressLevel(long operationId);

        /// <summary>
        /// Pops a progress level.
        /// </summary>
        void PopProgressLevel(long operationId);

        /// <summary>
        /// Called when an operation has thrown an exception.
        /// </summary>
        void OnOperationException(IProgressHandler progressHandler, Exception exception);

        /// <summary>
        /// Gets operation statuses.
        /// </summary>
        IEnumerable<OperationStatus> GetOperationStatuses(IDictionary<string, string> parameters);

        /// <summary>
        /// Writes an operation log entry.
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="userId"></param>
        /// <param name="ids"></param>
        /// <param name="operationName"></param>
        /// <param name="parameters"></param>
        /// <param name="message"></param>
        /// <param name="exception"></param>
        void WriteOperationLogEntry(string sessionId, int? userId, ModelViewId ids, string operationName, IDictionary<string, string> parameters = null, string message = null, Exception exception = null);

        /// <summary>
        /// Test the server.
        /// </summary>
        IDictionary<string, string> Test(TestType type, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Clear all caches.
        /// </summary>
        void ClearCache();

        /// <summary>
        /// Clears the cache.
        /// </summary>
        /// <param name="clearAll"></param>
        void ClearInMemoryCache(bool clearAll = true);

        /// <summary>
        /// Gets an analysis.
        /// </summary>
        GenericAnalysis GetAnalysis(IDictionary<string, string> parameters);

        /// <summary>
        /// Gets event objects.
        /// </summary>
        IEnumerable<EventObject> GetEventObjects(IDictionary<string, string> parameters);

        /// <summary>
        /// Imports hidden ids for a view.
        /// </summary>
        long ImportHiddenIds(ModelViewId ids, string objectTypeName, IEnumerable<long> hiddenIds, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Resets database.
        /// </summary>
        void ResetDatabase(IDictionary<string, string> parameters);

        /// <summary>
        /// Gets a project.
        /// </summary>
        Project GetProject(long projectId, IDictionary<string, string> parameters = null, bool searchAllProjects = true);

        /// <summary>
        /// Sets a project.
        /// </summary>
        void SetProject(Project project, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Deletes a project.
        /// </summary>
        void DeleteProject(ModelViewId ids, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Gets projects.
        /// </summary>
        IEnumerable<Project> GetProjects(IEnumerable<long> projectIds = null, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Gets a Model.
        /// </summary>
        Model GetModel(long modelId, IDictionary<string, string> parameters = null, bool searchAllModels = true);

        /// <summary>
        /// Gets models.
        /// </summary>
        IEnumerable<Model> GetModels(IEnumerable<long> modelIds = null, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Gets a default view id.
        /// </summary>
        ModelViewId GetDefaultViewId(ModelViewId ids, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Exports to a stream.
        /// </summary>
        string ExportToStream(ModelViewId ids, Stream oStream, IDictionary<string, string> parameters);

        /// <summary>
        /// Gets a stream.
        /// </summary>
        string GetStream(Stream oStream, string streamId, IDictionary<string, string> parameters);

        /// <summary>
        /// Imports data.
        /// </summary>
        ProjectIdContainer Import(SimpleDataTable events, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Imports data from a stream.
        /// </summary>
        /// <param name="iStream">Stream to read data from.</param>
        /// <param name="parameters">Parameters.</param>
        EtlReportIdContainer ImportFromStream(Stream iStream, IDictionary<string, string> parameters);

        /// <summary>
        /// Imports data from the sql statement.
        /// </summary>
        ProjectIdContainer SqlImport(string sqlStatement, IDictionary<string, string> parameters);

        /// <summary>
        /// Deletes a Model.
        /// </summary>
        void DeleteModel(ModelViewId ids, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Gets views.
        /// </summary>
        IEnumerable<View> GetViews(IEnumerable<long> viewIds, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Sets a view.
        /// </summary>
        /// <param name="view">View to set.</param>
        /// <param name="parameters">Parameters.</param>
        /// <returns>If a new view was created the id of the view in the database.</returns>
        long SetView(View view, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Deletes views.
        /// </summary>
        void DeleteViews(IEnumerable<long> viewIds, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Gets reports.
        /// </summary>
        IEnumerable<Report> GetReports(IEnumerable<long> reportIds, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Sets a report.
        /// </summary>
        /// <param name="report">report to set.</param>
        /// <param name="parameters">Parameters.</param>
        /// <returns>If a new report was created the id of the report in the database.</returns>
        long SetReport(Report report, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Deletes reports.
        /// </summary>
        void DeleteReports(IEnumerable<long> reportIds, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Applies a filter.
        /// </summary>
        long ApplyAnalysisFilters(ModelViewId ids, ViewFilterType filterType, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Gets an operation status.
        /// </summary>
        OperationStatus GetOperationStatus(string sessionId, long operationId);

        /// <summary>
        /// Gets the attribute types.
        /// </summary>
        IEnumerable<AttributeType> GetAttributeTypes(ModelViewId ids, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Sets a user.
        /// </summary>
        int SetUser(User user, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Gets active user roles.
        /// </summary>
        IEnumerable<Role> GetUserRoles(IDictionary<string, string> parameters = null);

        /// <summary>
        /// Copies a project.
        /// </summary>
        ModelViewId CopyProject(ModelViewId ids, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Copies a model.
        /// </summary>
        ModelViewId CopyModel(ModelViewId ids, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Copies a view.
        /// </summary>
        long CopyView(long viewId, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Gets the model id related with the defined view id.
        /// </summary>
        long GetModelIdForViewId(long viewId);

        /// <summary>
        /// Sets a model.
        /// </summary>
        void SetModel(Model model, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Gets a script.
        /// </summary>
        Script GetScript(long scriptId, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Gets scripts.
        /// </summary>
        IEnumerable<Script> GetScripts(IEnumerable<long> scriptIds, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Sets a script.
        /// </summary>
        long? SetScript(Script script, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Deletes scripts.
        /// </summary>
        void DeleteScripts(IEnumerable<long> scriptIds, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Gets activities.
        /// </summary>
        IEnumerable<Activity> GetActivities(ModelViewId ids, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Gets users.
        /// </summary>
        IEnumerable<User> GetUsers(IEnumerable<int> userIds = null, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Modified user-project-role relations.
        /// </summary>
        void ModifyUserRelations(IDictionary<string, string> parameters);

        /// <summary>
        /// Gets the attribute value related with given <see cref="User.Id"/> and <see cref="ModelViewId"/>.
        /// </summary>
        object GetUserAttribute(int userId, ModelViewId ids, string key, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Sets the attribute value related with given <see cref="User.Id"/> and <see cref="ModelViewId"/>.
        /// </summary>
        void SetUserAttribute(int userId, ModelViewId ids, string key, object value, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Gets object flags per given ids.
        /// </summary>
        IDictionary<long, long?> GetObjectFlags(IEnumerable<long> objectIds, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Initializes integration. For the implementation see <see cref="ExtensionInitializer.InitializeIntegration(ICoreInterface)"/>.
        /// </summary>
        void InitializeIntegration();

        /// <summary>
        /// Gets the latest core to service given execution. If this service has been replaced with a new instance of core,
        /// the new instance is served in calls.
        /// </summary>
        ICoreInterface GetLatestCore();

        /// <summary>
        /// Sets the new core instance that replaces this instance.
        /// </summary>
        void SetReplacedByCore(ICoreInterface newCore);

        /// <summary>
        /// Runs a script.
        /// </summary>
        EtlAnalysis RunScript(long scriptId, IDictionary<string, string> parameters);

        /// <summary>
        /// Clean-up for standalone database (typically ran at user account logoff / app start).
        /// </summary>
        void CleanUpStandaloneDatabase();

        /// <summary>
        /// Gets data source statistics for logging.
        /// </summary>
        Dictionary<string, string> GetDataSourceStatistics();

        /// <summary>
        /// Exports scripts to serialized format for backup.
        /// </summary>
        string ExportScripts(IEnumerable<long> ids, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Imports scripts from serialized format for backup.
        /// </summary>
        IEnumerable<long> ImportScripts(string serialized, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Updates the last polling time.
        /// </summary>
        /// <param name="operationId"></param>
        void UpdateTheLastPollingTime(long operationId, DateTime time);

        /// <summary>
        /// Gets the ids for models.
        /// </summary>
        IEnumerable<ModelViewId> GetIdsForModels(IEnumerable<long> ids, ModelType type = ModelType.Generic, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Validates model. This is implemented to verify if a model edit has caused data problems.
        /// </summary>
        void ValidateModel(long modelId, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Loads models packing materials on startup whenever feasible.
        /// </summary>
        void LoadModelsOnStartup();

        /// <summary>
        /// Resets model cache.
        /// </summary>
        void ResetModelCache(long modelId, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Gets the cache status.
        /// </summary>
        CacheStatus GetCacheStatus(long? modelId, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Authenticates session and creates new server session id if needed.
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="serverSessionId"></param>
        /// <param name="ipAddress"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        RemoteAuthenticationTypes.SessionAuthenticationResult AuthenticateSession(string sessionId, ref string serverSessionId, string ipAddress, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Gets session status.
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="ipAddress"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        RemoteAuthenticationTypes.SessionStatusResult GetSessionStatus(string sessionId, string ipAddress, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Logs off.
        /// </summary>
        void LogOff(string sessionId, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Operates session validation and activation validation.
        /// </summary>
        /// <param name="operation">Database operation.</param>
        /// <param name="sessionId"></param>
        /// <param name="userIpAddress"></param>
        /// <param name="validateSessionTotalDuration"></param>
        /// <param name="userId"></param>
        /// <param name="operationName"></param>
        /// <param name="ids"></param>
        /// <param name="additionalData"></param>
        /// <param name="maxValue"></param>
        /// <returns>True if session is active, false if not.</returns>
        bool AccessSession(SqlDatabaseOperation operation, string sessionId, string userIpAddress, bool validateSessionTotalDuration, int? userId,
            string operationName, ModelViewId ids = null, string additionalData = "", long maxValue = 0);

        /// <summary>
        /// Gets a cached value.
        /// </summary>
        T CacheGet<T>(SqlCore.CacheTypes cacheType, string cacheKey, Func<T> getDataFunc, Model modelInformation, bool startupModelLoading) where T : class;

        /// <summary>
        /// Clears the permission cache.
        /// </summary>
        void ClearPermissionCache(int? userId, long? projectId = null);

        /// <summary>
        /// Gets the project, model and filter ids of a filter.
        /// </summary>
        ModelViewId GetIdsByFilterId(long filterId, bool reloadModelIfNeeded = true);

        long? GetProjectIdByModelId(long modelId, bool reloadModelIfNeeded = true);

        void ClearModelCache(long modelId);

        void ClearProjectCache(long projectId);

        /// <summary>
        /// Query timeout in seconds.
        /// </summary>
        int QueryTimeout { get; }

        T CacheGetIfAvailable<T>(string cacheKey) where T : class;

        void CacheSet<T>(SqlCore.CacheTypes cacheType, string cacheKey, T val, Model modelInformation);

        /// <summary>
        /// Gets the names and other public data of the users.
        /// </summary>
        IEnumerable<User> GetUserPublicData(IEnumerable<int> userIds);
    }
}
