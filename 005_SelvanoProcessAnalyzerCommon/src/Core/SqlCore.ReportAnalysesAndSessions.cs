using Newtonsoft.Json;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core.Sql;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Integration;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.ProcessAnalyzer.Service.Client;
using ServiceReference = Selvano.ProcessAnalyzer.Service.Client.ServiceReference;
using Selvano.Utils;
using Selvano.Utils.Calc;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using static Selvano.ProcessAnalyzer.Common.CoreObject.GenericModel;
using static Selvano.Utils.ExtensionMethods;
using static Selvano.Utils.RemoteAuthenticationTypes;
using SqlDatabaseOperation = Selvano.ProcessAnalyzer.Common.Sql.SqlDatabaseOperation;
using Functions = Selvano.Utils.Functions;

namespace Selvano.ProcessAnalyzer.Common.Core
{
    /// <summary>
    /// Base implementation class of CoreInterface implementation for SQL-based analyzer.
    /// All SQL-based core implementations inherit this class.
    /// </summary>
    public abstract partial class SqlCore : CoreInterface
    {
        /// <summary>The preserved cache types, Sid values that are most important, after memory boost.</summary>
        static HashSet<CacheTypes> preservedCacheTypes = null;

        /// <summary>The default expiration intervals by cache type.</summary>
        static Dictionary<CacheTypes, TimeSpan> defaultExpirationTime = null;

        /// <summary>Global operation registry for the core.</summary>
        private static OperationRegistry CoreOperationRegistry = new OperationRegistry();

        /// <summary>Time of the previous check, per thread.</summary>
        [ThreadStatic]
        private static DateTime? previousCheckTime = null;

        #region Report

        /// <summary>Gets a generic data table report analysis of all data table integration tables</summary>
        /// <param name="operation">SQL operation wrapper</param>
        /// <param name="translator">Translator to be used to translate the report rows</param>
        /// <param name="parameters">Collection of parameters for the generation</param>
        /// <returns>Generic analysis of the report</returns>
        public GenericAnalysis GetDataTableReportAnalysis(SqlDatabaseOperation operation, Translator translator, IDictionary<string, string> parameters = null)
        {
            // The parameter is named IncludeDeletedProjects, so the flag is its negation and
            // defaults to excluding deleted projects.
            bool excludeDeleteProjects = !Functions.GetParameterValueAsBool(parameters, "IncludeDeletedProjects", false);

            // The project id list is passed as a callback, so the permission query runs only if
            // the integration asks for it. With no integration the report has no rows but still
            // has its columns.
            var tables = Integration != null ? Integration.GetIntegrationTables(null, parameters,  () => operation.GetProjectIdsWithPermissions(new[] { PermissionType.ReadData }, SessionManager.CurrentUserId, excludeDeleteProjects)).ToList() : Enumerable.Empty<Integration.IntegrationTable>().ToList();

            var users = GetUserPublicData(operation).Select(u => new ObjectIdName(u.IdAsInteger, u.DisplayName));
            var projects = operation.GetProjectNames();
            var analysisConverter = NameConverter(users, projects, new List<ObjectIdName>());

            var rowData = tables.Select(item => (IRowDataObject)item).ToList();
            var result = RowDataAnalysis.GetAnalysis(rowData, AnalysisType.DataTableReport, translator, parameters, () => new DataTableReportAnalysis(this, translator, parameters), analysisConverter);
            return result;
        }
        /// <summary>Gets a generic script report analysis of all scripts</summary>
        /// <param name="operation">SQL operation wrapper</param>
        /// <param name="translator">Translator to be used to translate the report rows</param>
        /// <param name="parameters">Collection of parameters for the generation</param>
        /// <returns>Generic analysis of the report</returns>
        public GenericAnalysis GetScriptReportAnalysis(SqlDatabaseOperation operation, Translator translator, IDictionary<string, string> parameters = null)
        {
            // This writes into parameters, so a null dictionary (the default) is replaced by a new
            // one, and otherwise the caller's dictionary is changed. An existing "GetAll" value,
            // even "False", is left as is.
            if (parameters == null) parameters = new Dictionary<string, string>();
            if (!parameters.TryGetValue("GetAll", out string dummy)) parameters["GetAll"] = true.ToString(CultureInfo.InvariantCulture);
            // Users without the global AdministerScripts permission get an empty report, not an
            // error.
            var scripts = SessionManager.UserHasGlobalPermission(PermissionType.AdministerScripts) ? GetScripts(null, parameters) : Enumerable.Empty<Script>();
            var users = GetUserPublicData(operation).Select(u => new ObjectIdName(u.IdAsInteger, u.DisplayName));

            var models = operation.GetModelNames();
            var projects = operation.GetProjectNames();
            var analysisConverter = NameConverter(users, projects, models);

            var rowData = scripts.Select(item => (IRowDataObject)item).ToList();
            var result = RowDataAnalysis.GetAnalysis(rowData, AnalysisType.ScriptReport, translator, parameters, () => new ScriptReportAnalysis(this, translator, parameters), analysisConverter);
            return result;
        }
        /// <summary>Gets a generic filter report analysis of all filters in accessible models</summary>
        /// <param name="operation">SQL operation wrapper</param>
        /// <param name="translator">Translator to be used to translate the report rows</param>
        /// <param name="parameters">Collection of parameters for the generation</param>
        /// <returns>Generic analysis of the report</returns>
        public GenericAnalysis GetFilterReportAnalysis(SqlDatabaseOperation operation, Translator translator, IDictionary<string, string> parameters = null)
        {
            var modelId = Functions.GetParameterValue(parameters, "ModelId", 0, true);
            // A model id of 0 means all models. Then no model check is made and rows are trimmed
            // by per-filter permission below.
            if (modelId != 0) SessionManager.CheckUserPermissionForModel(new[] { PermissionType.ReadData }, ModelViewId.CreateForModel(modelId));
            // The Where is deferred. Permission checks run per filter when rowData is built
            // further down, not here.
            var filters = operation.GetFiltersReport(this, parameters).Where(view => SessionManager.UserHasPermissionForFilter(new[] { PermissionType.ReadData }, view.Id));
            var users = GetUserPublicData(operation).Select(u => new ObjectIdName(u.IdAsInteger, u.DisplayName));

            var models = operation.GetModelNames();
            var projects = operation.GetProjectNames();
            var analysisConverter = NameConverter(users, projects, models);

            var rowData = filters.Select(item => (IRowDataObject)item).ToList();
            var result = RowDataAnalysis.GetAnalysis(rowData, AnalysisType.FilterReport, translator, parameters, () => new FilterReportAnalysis(this, translator, parameters), analysisConverter);
            return result;
        }
        /// <summary>Gets a generic filter rule report analysis from all filters in accessible models</summary>
        /// <param name="operation">SQL operation wrapper</param>
        /// <param name="translator">Translator to be used to translate the report rows</param>
        /// <param name="parameters">Collection of parameters for the generation</param>
        /// <returns>Generic analysis of the report</returns>
        public GenericAnalysis GetFilterRuleReportAnalysis(SqlDatabaseOperation operation, Translator translator, IDictionary<string, string> parameters = null)
        {
            // The model id is read from the parameters. An empty id skips the model check, leaving
            // only the per-row model permission filter below.
            var modelId = new ModelViewId(parameters);
            if (!modelId.IsEmpty) SessionManager.CheckUserPermissionForModel(new[] { PermissionType.ReadData }, modelId);
            // These two flags are forced on so each filter carries the rule expressions that
            // AllExpressions flattens below. The caller's dictionary is changed, and a null one
            // is replaced by a new one.
            if (parameters == null) parameters = new Dictionary<string, string>();
            parameters["IncludePrettyExpressionParameters"] = "True";
            parameters["IncludeFilterRules"] = "True";
            var filters = operation.GetFiltersReport(this, parameters).Where(view => SessionManager.UserHasPermissionForModel(new[] { PermissionType.ReadData }, view.ModelViewId));
            var filterRules = filters.SelectMany(item => item.AllExpressions).ToList();
            // Here user ids map to u.Name, where the data table, script and filter reports use
            // DisplayName. Projects and models are not resolved and render as empty strings.
            var users = GetUserPublicData(operation).Select(u => new ObjectIdName(u.IdAsInteger, u.Name));
            var analysisConverter = NameConverter(users, new List<ObjectIdName>(), new List<ObjectIdName>());
         
            var rowData = filterRules.Select(item => (IRowDataObject)item).ToList();
            var result = RowDataAnalysis.GetAnalysis(rowData, AnalysisType.FilterRuleReport, translator, parameters, () => new FilterRuleReportAnalysis(this, translator, parameters), analysisConverter);
            return result;
        }
        /// <summary>Gets a generic script log report analysis</summary>
        /// <param name="operation">SQL operation wrapper</param>
        /// <param name="translator">Translator to be used to translate the report rows</param>
        /// <param name="parameters">Collection of parameters for the generation</param>
        /// <returns>Generic analysis of the report</returns>
        public GenericAnalysis GetScriptLogReportAnalysis(SqlDatabaseOperation operation, Translator translator, IDictionary<string, string> parameters = null)
        {
            // Only a global ReadData permission check is made. Per-script permissions are not
            // applied to the log rows.
            SessionManager.CheckGlobalUserPermission(new[] { PermissionType.ReadData });
            var analysisSettings = new AnalysisSettings(parameters);
            List<long> scriptIds = null;
            var scriptIdsParameter = Functions.GetParameterValue(parameters, "ScriptId", "", true);
            // ScriptId is a comma-separated list of integers. A blank or non-numeric item makes
            // Convert.ToInt64 throw. For example "12,40" gives [12, 40], but "12,,40" throws.
            if (!string.IsNullOrEmpty(scriptIdsParameter)) scriptIds = scriptIdsParameter.Split(',').Select(item => Convert.ToInt64(item)).ToList();
            else if (string.IsNullOrEmpty(analysisSettings.MinStartTime)) throw UnsupportedOperation.Make("Script ids or minimum start time should be defined for the script log report", "Unsupported operation.");
            var users = GetUserPublicData(operation).Select(u => new ObjectIdName(u.IdAsInteger, u.Name));
            var analysisConverter = NameConverter(users, new List<ObjectIdName>(), new List<ObjectIdName>());
            var rowData = Script.GetScriptLogs(operation, scriptIds, parameters).Select(item => (IRowDataObject)item).ToList();
            var result = RowDataAnalysis.GetAnalysis(rowData, AnalysisType.ScriptLogReport, translator, parameters, () => new ScriptLogReportAnalysis(this, translator, parameters), analysisConverter);
            return result;
        }

        /// <summary>Creates an object name converter for numerical ids as names for logs and such.</summary>
        /// <param name="users">The list of user names</param>
        /// <param name="projects">The list of project names</param>
        /// <param name="models">The list of model names</param>
        /// <returns>Converter returning Name or "" (empty string) for the given ObjectType and ObjectIdName</returns>
        static Func<Type, long, string> NameConverter(IEnumerable<ObjectIdName> users, IEnumerable<ObjectIdName> projects, IEnumerable<ObjectIdName> models)
        {
            // The returned closure captures the sequences, not copies, so names resolve against
            // their state at the time of conversion.
            return (objectType, id) =>
            {
                // Id 0 means "no object" and maps to an empty string before any list is searched,
                // so no entry with Id 0 is ever matched.
                if (id == 0) return "";
                ObjectIdName entry;
                // Each lookup is a linear FirstOrDefault over the given sequence, run for every
                // converted cell. The inputs are deferred LINQ queries in some callers, so they
                // are re-enumerated on each call.
                if (objectType == typeof(CoreObject.Model) && (entry = models.FirstOrDefault(mod => mod.Id == id)) != null) return entry.Name;
                // Both the core and the service-reference Project types share the same name list.
                // An unknown type or a missing id falls through to an empty string and never
                // throws.
                if ((objectType == typeof(CoreObject.Project) || objectType == typeof(Selvano.ProcessAnalyzer.Service.Client.ServiceReference.Project)) && (entry = projects.FirstOrDefault(proj => proj.Id == id)) != null) return entry.Name;
                if ((objectType == typeof(CoreObject.User) || objectType == typeof(Selvano.ProcessAnalyzer.Service.Client.ServiceReference.User)) && (entry = users.FirstOrDefault(user => user.Id == id)) != null) return entry.Name;
                return "";
            };
        }

        #endregion

        /// <summary>Gets a collection of available ModelViewId objects from a collection of integer ids.</summary>
        /// <param name="idsCollection">The collection of ids that represent model ids, Sid values, or something else.</param>
        /// <param name="type">Select whether types are model ids, Sid values, or something else.</param>
        /// <param name="parameters">Collection of parameters affecting the generation. Can be null or empty.</param>
        /// <returns>List of cache objects, initialized with the correct ids.</returns>
        /// <exception cref="UnsupportedOperation">The given mode (type) for ids is not supported.</exception>
        public IEnumerable<ModelViewId> GetIdsForModels(IEnumerable<long> idsCollection, ModelType type, IDictionary<string, string> parameters = null)
        {
            // An empty input returns at once, without opening a connection or checking the model
            // type.
            if (!idsCollection.Any()) return Enumerable.Empty<ModelViewId>();
            if (type == ModelType.Generic)
            {
                var idType = GetIdTypeFromParameters(parameters);
                var ids = SqlDatabaseOperation.OperationWrapper(ConnectionString, false, operation =>
                {
                    // Model ids resolve in one batch call. Filter ids resolve one query per id, so
                    // cost grows with the collection size.
                    if (idType != IdType.Filter) return operation.GetIdsForModelIds(idsCollection);
                    else return idsCollection.Select(item => operation.GetIdsForViewId(item)).ToArray();
                }, nameof(GetIdsForModels)).ToList();
                ids.ForEach(item =>
                {
                    if (item == null) return;
                    // The id mapping is cached before the permission trimming below, so the cache
                    // holds the full mapping while the caller gets the trimmed one.
                    this.ViewCache.AddIdMapping(item);
                    // A project id is kept only for model-backed mappings the user can read.
                    // Otherwise it is cleared, so the caller never learns the project of a filter
                    // or of a model in an unreadable project. The (long) cast is only reached when
                    // ModelId is set, which this relies on to carry a ProjectId.
                    if (item.ModelId == null || !SessionManager.UserHasPermissionForProject(new[] { PermissionType.ReadData }, (long)item.ProjectId)) item.ProjectId = null;
                });
                return ids;
            }
            // Only ModelType.Generic is handled. Any other type throws even when ids are given,
            // but only after the empty check above.
            throw UnsupportedOperation.Make("Unsupported model type for GetIdsForModels: " + type.ToString(), "Unsupported operation.");
        }

        /// <summary>Forces a model data reload and model id compatibility check</summary>
        /// <param name="modelId">Model id</param>
        /// <param name="parameters">Additional parameters</param>
        public void ValidateModel(long modelId, IDictionary<string, string> parameters = null)
        {
            // Model id 0 is rejected before any permission or database work.
            if (modelId == 0) throw UnsupportedOperation.Make("Invalid model id: " + modelId.ToString(), "Unsupported operation.");
            SessionManager.CheckUserPermissionForModel(new[] { PermissionType.ReadData }, modelId);
            // First check the compatibility, then process work queue items
            SqlDatabaseOperation.OperationWrapper(ConnectionString, true, operation =>
            {
                operation.CheckModelCompatibilityVersion(modelId);
                operation.ProcessModelWorkQueueItemsForModel(this, modelId);
            }, nameof(ValidateModel));
        }

        /// <summary>Gets a detailed report of the current cache status for the given model</summary>
        /// <param name="modelId">Model id to create report for, null = global status</param>
        /// <param name="parameters">Additional parameters</param>
        /// <returns>List of cache status rows</returns>
        public CacheStatus GetCacheStatus(long? modelId, IDictionary<string, string> parameters = null)
        {
            // Both null and 0 select the global report, which needs the global ReadData
            // permission, not a model one.
            if (modelId.GetValueOrDefault() == 0)
            {
                SessionManager.CheckGlobalUserPermission(new[] { PermissionType.ReadData });
                return GetCacheStatusReport(null);
            }
            SessionManager.CheckUserPermissionForModel(new[] { PermissionType.ReadData }, modelId.Value);
            return GetCacheStatusReport(modelId);
        }

        /// <summary>Gets all cached values as a collection of cache keys.</summary>
        public IEnumerable<string> GetCachedKeys()
        {
            SessionManager.CheckGlobalUserPermission(new[] { PermissionType.AdministerDebug });
            return _cache.GetCachedKeys();
        }

        /// <summary>Forces a garbage collection to release cache resources</summary>
        /// <returns>The maximum generation number supported by the garbage collector</returns>
        public int GarbageCollection()
        {
            SessionManager.CheckGlobalUserPermission(new[] { PermissionType.AdministerDebug });
            // MaxGeneration is read before collecting. It is a runtime constant, not a count of
            // what was freed.
            var result = GC.MaxGeneration;
            GC.Collect();
            // Waiting for finalizers lets objects freed by finalizers be reclaimed too. The call
            // blocks until the finalizer queue drains.
            GC.WaitForPendingFinalizers();
            return result;
        }

        /// <summary>Checks whether the given has accessible compatibility version based on the given model id</summary>
        /// <param name="modelId">Model id</param>
        /// <returns>Whether the current release has accessible compatibility version</returns>
        public bool HasAccessibleModelCompatibilityVersion(long modelId)
        {
            if (!IsSqlServerMetadataDatabase) return GetModelCompatibilityVersionInContext(modelId) <= ModelCompatibilityVersion;
            return SqlDatabaseOperation.OperationWrapper(ConnectionString, false, operation => operation.HasAccessibleModelCompatibilityVersion(modelId), nameof(HasAccessibleModelCompatibilityVersion));
        }

        /// <summary>Checks whether the given model is not part of this PA server version and throws accordingly</summary>
        /// <param name="ids">ModelViewId object to check</param>
        public void CheckModelCompatibilityVersion(ModelViewId ids)
        {
            if (!IsSqlServerMetadataDatabase)
            {
                // The same checks through the metadata database context: the model of the view, then the model.
                var viewModelId = ids.ViewId.HasValue ? Common.Sql.Entities.PaContext.OperationWrapper(ConnectionString, dbContext => dbContext.GetModelIdForViewId(ids.ViewId.Value), nameof(CheckModelCompatibilityVersion)) : null;
                foreach (var modelId in new[] { viewModelId, ids.ModelId }.Where(modelId => modelId.HasValue))
                {
                    var modelCompatibilityVersion = GetModelCompatibilityVersionInContext(modelId.Value);
                    if (modelCompatibilityVersion > ModelCompatibilityVersion) throw IncompatibleClientVersion.MakeForModelCompatibility(ModelCompatibilityVersion, modelCompatibilityVersion);
                }
                return;
            }
            // A view id and a model id are both checked when both are set, each on its own
            // connection. A failure on the view throws before the model is checked.
            if (ids.ViewId.HasValue) CheckModelCompatibilityVersionByViewId(ids.ViewId.Value);
            if (ids.ModelId.HasValue) SqlDatabaseOperation.OperationWrapper(ConnectionString, false, operation => operation.CheckModelCompatibilityVersion(ids.ModelId.Value), nameof(CheckModelCompatibilityVersion));
        }

        /// <summary>Checks whether the given model is not part of this PA server version and throws accordingly</summary>
        /// <param name="viewId">ViewId to check</param>
        public void CheckModelCompatibilityVersionByViewId(long viewId)
        {
            if (!IsSqlServerMetadataDatabase)
            {
                CheckModelCompatibilityVersion(new ModelViewId((long?)null, null, viewId));
                return;
            }
            SqlDatabaseOperation.OperationWrapper(ConnectionString, false, operation => operation.CheckModelCompatibilityVersionByViewId(viewId), nameof(CheckModelCompatibilityVersionByViewId));
        }

        /// <summary>The compatibility version of the model as <see cref="SqlDatabaseOperation.GetModelCompatibilityVersion"/> reads it, in a metadata
        /// database of another provider: its model table keeps no version, so a model is version 0 and a missing model int.MaxValue.</summary>
        private int GetModelCompatibilityVersionInContext(long modelId)
            => Common.Sql.Entities.PaContext.OperationWrapper(ConnectionString, dbContext => dbContext.Models.Any(model => model.Id == modelId), nameof(GetModelCompatibilityVersionInContext)) ? 0 : int.MaxValue;

        /// <summary>Gets a list of projects that are marked as deleted (PRJ_DELETE_DATE is not NULL)</summary>
        /// <param name="projectIds">Project ids to check</param>
        /// <returns>List of deleted project ids</returns>
        public List<long> GetDeletedProjects(ICollection<long> projectIds)
        {
            return SqlDatabaseOperation.OperationWrapper(ConnectionString, false, operation => operation.GetDeletedProjects(projectIds), nameof(GetDeletedProjects));
        }

        /// <summary>Checks whether the given userName exists in the PA server database.</summary>
        /// <param name="userName">User name</param>
        /// <param name="userId">Output of the user id</param>
        /// <param name="allowInactiveUser">Whether to return inactive user or just active ones</param>
        /// <returns>Whether the given login name is found from the database</returns>
        public bool ValidateLoginName(string userName, out int? userId, bool allowInactiveUser = false)
        {
            if (!IsSqlServerMetadataDatabase)
            {
                // The same look-up on the metadata database context: a NULL flags column counts as active.
                userId = Common.Sql.Entities.PaContext.OperationWrapper(ConnectionString, dbContext => dbContext.Users
                    .Where(user => user.LogOnName == userName && (allowInactiveUser || ((user.Flags ?? 0) & CoreObject.User.FLAG_INACTIVE) == 0))
                    .Select(user => (int?)user.Id).FirstOrDefault(), nameof(ValidateLoginName));
                return userId.HasValue;
            }

            // Each call opens and disposes its own connection, so this is not part of any ambient
            // operation or transaction.
            using (var connection = Functions.CreateSqlConnection(ConnectionString, MethodInfo.GetCurrentMethod()))
            {
                connection.Open();
                return VerifyUserExists(connection, userName, out userId, allowInactiveUser);
            }
        }

        /// <summary>Checks whether the given username exists in the PA server database.</summary>
        /// <param name="connection">SQL connection to use</param>
        /// <param name="userName">User name</param>
        /// <param name="userId">Output of the user id</param>
        /// <param name="allowInactiveUser">Whether to return inactive user or just active ones</param>
        /// <returns>Whether the given login name is found from the database</returns>
        static bool VerifyUserExists(SqlConnection connection, string userName, out int? userId, bool allowInactiveUser)
        {
            // Only the inactive-flag clause is added by string concatenation. The user name always
            // goes in as a parameter. COALESCE counts a NULL flags column as active.
            var cmd = connection.CreateCommand(
@"
SELECT 
USR_ID
FROM PA_USER
WHERE
USR_LOGON_NAME = @userName" + (allowInactiveUser ? "" : @" AND COALESCE(USR_FLAGS, 0) & @userFlags = 0") + @"
");
            cmd.Parameters.Add(new SqlParameter("@userName", SqlDbType.NVarChar) { Value = userName });
            // The @userFlags parameter is added only when the clause that uses it is in the SQL.
            // Adding it always would be harmless, but leaving it out when the clause is present
            // would fail.
            if (!allowInactiveUser) cmd.Parameters.Add(new SqlParameter("@userFlags", SqlDbType.Int) { Value = CoreObject.User.FLAG_INACTIVE });
            using (var stackReader = cmd.ExecuteStackReader())
            {
                // Only the first row is read. If duplicate logon names exist, the id returned
                // depends on the database's row order.
                if (stackReader.Read())
                {
                    userId = stackReader.GetInt32();
                    return true;
                }
                // The out value must be set on every path. A missing user yields null, never 0.
                userId = null;
                return false;
            }
        }

        #region Secure value management
        /// <summary>
        /// Retrieves a secure value. The storage is encrypted.
        /// </summary>
        /// <param name="itemType">Type of 'object the secure' item is stored to.</param>
        /// <param name="projectId">Related project id. If there are no project id, use NullProjectId.</param>
        /// <param name="key">Key of the value to be retrieved.</param>
        /// <returns>The value. Empty string if not found.</returns>
        public string GetSecureValue(SecureValueStorage.ItemType itemType, long projectId, string key)
        {
            // Returns an empty string, not null, when the key is absent. Use NullProjectId when no
            // project applies.
            return SecureValueStorage.GetSecureValue(itemType, projectId, key);
        }

        /// <summary>
        /// Retrieves a secure value. The storage is encrypted.
        /// </summary>
        /// <param name="itemType">Type of 'object the secure' item is stored to.</param>
        /// <param name="parameters">Parameters that define what to retrieve. </param>
        /// <returns>The value. Empty string if not found.</returns>
        public string GetSecureValue(SecureValueStorage.ItemType itemType, IDictionary<string, string> parameters)
        {
            return SecureValueStorage.GetSecureValue(itemType, parameters);
        }
        #endregion

        /// <summary>Returns whether the IP address validation should be enabled or not.</summary>
        public bool EnableIPValidation
        {
            get { return RemoteAuthentication.EnableIPValidation; }
        }

        /// <summary>Gets or sets whether the connection is used without a session.</summary>
        public bool SessionlessConnection { get; set; }

        /// <summary>FOR INTERNAL USE ONLY! Logs off the current session by closing the underlying client connection</summary>
        /// <param name="sessionId">ID of the session that is logged off</param>
        /// <param name="parameters">parameters</param>
        public void LogOff(string sessionId, IDictionary<string, string> parameters = null)
        {
            RemoteAuthentication.LogOff(sessionId, parameters);
        }

        /// <summary>
        /// FOR INTERNAL USE ONLY!
        /// Initializes the group of PA servers that are sharing state data.
        /// This is used for SQL type backend.
        /// </summary>
        /// <param name="paUris">Uris of the PA servers.</param>
        public void SetPaServerGroup(List<Uri> paUris)
        {
            RemoteAuthentication.SetPaServerGroup(paUris);
        }

        /// <summary>
        /// Forces a new common authentication key, if new secrets exists.
        /// </summary>
        public void InitializeCommonAuthenticationMechanism()
        {
            RemoteAuthentication.InitializeCommonAuthenticationMechanism();
        }

        /// <summary>FOR INTERNAL USE ONLY! Gets session status for the given session</summary>
        /// <param name="sessionId">ID of the session to check</param>
        /// <param name="ipAddress">IP address where the session is validated for</param>
        /// <param name="parameters">parameters</param>
        public SessionStatusResult GetSessionStatus(string sessionId, string ipAddress, IDictionary<string, string> parameters = null)
        {
            return RemoteAuthentication.GetSessionStatus(sessionId, ipAddress, parameters);
        }

        /// <summary>
        /// Creates a session row for the user on the given connection, with the client address and
        /// versions taken from the parameters (ClientIPAddress, ClientVersion, ServerVersion).
        /// </summary>
        internal void CreateSession(SqlConnection connection, int userId, out string sessionId, IDictionary<string, string> parameters)
        {
            string Parameter(string key) => parameters != null && parameters.TryGetValue(key, out var value) ? value : null;
            sessionId = Selvano.ProcessAnalyzer.Common.Sql.SqlUtils.CreateSession(connection, null, userId, Parameter("ClientIPAddress"), Parameter("ClientVersion"), Parameter("ServerVersion"), null).ToString();
        }

        /// <summary>FOR INTERNAL USE ONLY! Authenticates a login session</summary>
        /// <param name="sessionId">ID of the session to authenticate</param>
        /// <param name="serverSessionId">Output; SessionId in the case if the session ID was regenerated (option in the configuration file)</param>
        /// <param name="ipAddress">IP address to authenticate the session with</param>
        /// <param name="parameters">Authentication parameters</param>
        public SessionAuthenticationResult AuthenticateSession(string sessionId, ref string serverSessionId, string ipAddress, IDictionary<string, string> parameters = null)
        {
            return RemoteAuthentication.AuthenticateSession(sessionId, ref serverSessionId, ipAddress, parameters);
        }

        /// <summary>Gets a collection of operation statuses</summary>
        /// <param name="parameters">Parameters affecting the selection</param>
        /// <returns>Collection of operation statuses</returns>
        public IEnumerable<OperationStatus> GetOperationStatuses(IDictionary<string, string> parameters)
        {
            return OperationLogAnalysis.GetOperationStatuses(parameters);
        }

    }
}
