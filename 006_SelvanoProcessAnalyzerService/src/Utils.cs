using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Selvano.ProcessAnalyzer.Common;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.ProcessAnalyzer.Common.Session;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Service
{
    /// <summary>
    /// What the controllers share: the core of the service, the session of a request and the call of the core on its behalf.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// The core of the service, created by Program at start.
        /// </summary>
        public static InMemoryCore Core { get; set; }

        public static SessionManager SessionManager => (SessionManager)Core.SessionManager;

        /// <summary>
        /// The hashes an SSO sign-in (SAML, external OAuth) hands to the UI, by user name; the UI logs on with it once.
        /// </summary>
        public static readonly ConcurrentDictionary<string, string> SsoHash = new ConcurrentDictionary<string, string>();

        public static string GetClientIpAddress(HttpRequest request, bool useXForwardedForAsClientIp)
            => Common.Utils.GetClientIpAddress(request, useXForwardedForAsClientIp);

        public static string GetSessionId(ClaimsPrincipal user) => user?.FindFirst(Constants.RequestClaimNameSessionId)?.Value;

        public static int GetUserId(IPrincipal user)
            => int.TryParse((user as ClaimsPrincipal)?.FindFirst(Constants.RequestClaimNameUserId)?.Value, out var userId) ? userId : SessionManager.CurrentUserId;

        /// <summary>
        /// The session the request's user signed in with, checked against the database; it becomes the thread's session.
        /// </summary>
        public static Session ValidateSession(ClaimsPrincipal user, HttpRequest request)
            => ((ServiceSessionManager)SessionManager).ValidateSession(GetSessionId(user), GetClientIpAddress(request, Core.UseXForwardedForAsClientIp));

        public static Session GetSessionForCoreUsage(HttpRequest request) => ValidateSession(request.HttpContext.User, request);

        public static T AccessCoreUsingSession<T>(Session session, Func<T> func)
        {
            SessionManager.SetCurrentSession(session);
            try
            {
                return func();
            }
            finally
            {
                SessionManager.OnCoreInterfaceCallFinished();
            }
        }

        /// <summary>
        /// The address the service is reached at: the configured service provider location, else that of the request.
        /// </summary>
        public static string GetBaseUrl(HttpContext context, CoreSettings settings)
            => settings?.ServiceSchemeAndHost ?? $"{context.Request.Scheme}://{context.Request.Host}{context.Request.PathBase}";

        /// <summary>
        /// The user's permissions on the project (without one, the global permissions), by name as the UI reads them.
        /// </summary>
        public static IList<string> GetProjectPermissionsForUser(IPrincipal user, long? projectId)
            => GetPermissions(projectId).Select(permission => permission.ToString()).ToList();

        private static HashSet<PermissionType> GetPermissions(long? projectId)
            => projectId.HasValue ? SessionManager.GetUserPermissionsForProject(projectId.Value) : SessionManager.GetUserGlobalPermissions();

        public static Dictionary<long, HashSet<PermissionType>> GetProjectPermissionsForUser(IPrincipal user, IEnumerable<long> projectIds)
            => projectIds.Distinct().ToDictionary(id => id, id => SessionManager.GetUserPermissionsForProject(id));

        /// <summary>
        /// True when the user has the permissions on the project (all of them, or with <paramref name="all"/> false any of them).
        /// </summary>
        public static bool HasPermissionForProject(IPrincipal user, long? projectId, IEnumerable<PermissionType> permissionTypes, bool all = true)
        {
            var permissions = GetPermissions(projectId);
            return all ? permissionTypes.All(permissions.Contains) : permissionTypes.Any(permissions.Contains);
        }

        public static bool HasGlobalPermission(IPrincipal user, params PermissionType[] permissionTypes)
            => SessionManager.UserHasGlobalPermission(permissionTypes);

        /// <summary>
        /// The objects, each in the project given at its place, on which the user has all the permissions.
        /// </summary>
        public static IEnumerable<T> GetAccessibleObjects<T>(IPrincipal user, IEnumerable<T> objects, IEnumerable<long?> parameters, IEnumerable<PermissionType> type)
        {
            var types = type.ToList();
            return objects.Zip(parameters, (o, projectId) => (o, projectId)).Where(x => HasPermissionForProject(user, x.projectId, types)).Select(x => x.o).ToList();
        }

        /// <summary>
        /// Calls the core for a request: in the session of the request's user, as an operation of its own when
        /// <paramref name="startOperation"/> or <paramref name="runInBackground"/> (in the background the function's parameters
        /// carry "WorkerOperationId"), with the request's parameters.
        /// </summary>
        public static T ProcessCoreInterfaceCall<T>(Func<Dictionary<string, string>, T> func, HttpRequest request,
            IDictionary<string, string> parameters = null, ModelViewId ids = null, string functionName = null, bool runInBackground = false,
            int timeout = 0, object requestData = null, bool logRequestData = false, bool startOperation = false,
            object requestBody = null, bool returnProcessing = false, Type respType = null, long? modelId = null, string methodKey = null,
            string methodName = null, IDictionary<string, string> additionalInfo = null)
        {
            var callParameters = new Dictionary<string, string>(parameters ?? new Dictionary<string, string>());
            parameters = callParameters;
            if (additionalInfo != null)
                foreach (var (key, value) in additionalInfo)
                    parameters[key] = value;
            if (timeout > 0)
                parameters["Timeout"] = timeout.ToString(System.Globalization.CultureInfo.InvariantCulture);
            functionName ??= methodKey ?? methodName;
            ids ??= modelId.HasValue ? ModelViewId.CreateForModel(modelId: modelId.Value) : null;

            var session = GetSessionForCoreUsage(request);
            var requestId = request.HttpContext.Items[Common.Constants.EnvironmentPropertyRequestId] as string;
            if (returnProcessing && requestId != null)
            {
                // A repeated request (same request id) gets the result of the first one.
                var previous = session.ProcessResultForRequestId(requestId, out var cachedResultFound);
                if (cachedResultFound)
                    return (T)previous;
            }

            try
            {
                var result = CoreClient.CoreInterfaceCallWrapper(operationId =>
                    {
                        if (operationId.HasValue)
                            parameters["WorkerOperationId"] = operationId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        return func(callParameters);
                    }, session, ids, null, functionName, runInBackground,
                    // a query that names itself (QueryIdentifier) runs as an operation, so that it can be cancelled
                    startOperation || runInBackground || !string.IsNullOrEmpty(parameters.GetParameterValue("QueryIdentifier")), Core, timeout,
                    requestData ?? requestBody, logRequestData, parameters);
                if (returnProcessing && requestId != null)
                    session.SetRequestResult(requestId, result);
                return result;
            }
            catch (Exception e)
            {
                if (returnProcessing && requestId != null)
                    session.SetRequestResult(requestId, e);
                throw;
            }
            finally
            {
                SessionManager.OnCoreInterfaceCallFinished();
            }
        }

        /// <summary>
        /// The form for actions whose branches answer with different results.
        /// </summary>
        public static IActionResult ProcessCoreInterfaceCall(Func<Dictionary<string, string>, IActionResult> func, HttpRequest request,
            IDictionary<string, string> parameters = null, ModelViewId ids = null, string functionName = null, bool runInBackground = false,
            int timeout = 0, object requestData = null, bool logRequestData = false, bool startOperation = false,
            object requestBody = null, bool returnProcessing = false, Type respType = null, long? modelId = null, string methodKey = null,
            string methodName = null, IDictionary<string, string> additionalInfo = null)
            => ProcessCoreInterfaceCall<IActionResult>(func, request, parameters, ids, functionName, runInBackground, timeout, requestData, logRequestData,
                startOperation, requestBody, returnProcessing, respType, modelId, methodKey, methodName, additionalInfo);

        /// <summary>
        /// The form for calls with no result.
        /// </summary>
        public static void ProcessCoreInterfaceCall(Action<Dictionary<string, string>> action, HttpRequest request,
            IDictionary<string, string> parameters = null, ModelViewId ids = null, string functionName = null)
            => ProcessCoreInterfaceCall<object>(p =>
            {
                action(p);
                return null;
            }, request, parameters, ids, functionName);

        /// <summary>
        /// The form the older controllers call: the user's session as above.
        /// </summary>
        public static T ProcessCoreInterfaceCall<T>(Func<Dictionary<string, string>, T> func, HttpRequest request, IPrincipal user,
            IDictionary<string, string> parameters, ModelViewId ids, bool startOperation, string functionName)
            => ProcessCoreInterfaceCall(func, request, parameters, ids, functionName, startOperation: startOperation);

        public static void ProcessCoreInterfaceCall(Action<Dictionary<string, string>> action, HttpRequest request, IPrincipal user,
            IDictionary<string, string> parameters, ModelViewId ids, bool startOperation, string functionName)
            => ProcessCoreInterfaceCall<object>(p =>
            {
                action(p);
                return null;
            }, request, user, parameters, ids, startOperation, functionName);

        /// <summary>
        /// The older controllers' form for actions that await the database: the function runs in the call as above.
        /// </summary>
        public static Task<T> ProcessCoreInterfaceCallAsync<T>(Func<Dictionary<string, string>, Task<T>> func, HttpRequest request, IPrincipal user,
            IDictionary<string, string> parameters, ModelViewId ids, bool startOperation, string functionName)
            => Task.FromResult(ProcessCoreInterfaceCall(p => func(p).GetAwaiter().GetResult(), request, user, parameters, ids, startOperation, functionName));

        public static Task<T> ProcessCoreInterfaceCallAsync<T>(Func<Dictionary<string, string>, Task<T>> func, HttpRequest request,
            IDictionary<string, string> parameters, ModelViewId ids, bool startOperation, string functionName)
            => ProcessCoreInterfaceCallAsync(func, request, request.HttpContext.User, parameters, ids, startOperation, functionName);

        public static IActionResult ProcessCoreInterfaceCall(Func<Dictionary<string, string>, IActionResult> func, HttpRequest request, IPrincipal user,
            IDictionary<string, string> parameters, ModelViewId ids, bool startOperation, string functionName)
            => ProcessCoreInterfaceCall<IActionResult>(func, request, user, parameters, ids, startOperation, functionName);

        /// <summary>
        /// Puts the value into the parameters under the key, as 013's form for texts does: a number or other simple value
        /// as its invariant text, an object as its JSON. These are the request's parameters that the core call logs.
        /// </summary>
        public static T CopyTo<T>(this object value, string key, T target, bool overwrite = true) where T : IDictionary<string, string>
            => Selvano.Utils.ExtensionMethods.CopyTo(value is IConvertible || value == null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)
                : Newtonsoft.Json.JsonConvert.SerializeObject(value), key, target, overwrite);

        public static Dictionary<string, string> CopyTo(this object value, string key) => value.CopyTo(key, new Dictionary<string, string>());

        /// <summary>
        /// A project may be created at the top level with the global right to create projects, in a project with that right there.
        /// </summary>
        public static bool CanCreateProjectInGivenContext(IPrincipal user, long? projectId)
            => projectId.GetValueOrDefault() == 0
                ? HasGlobalPermission(user, PermissionType.CreateProject)
                : HasPermissionForProject(user, projectId, new[] { PermissionType.CreateProject });

        public static IEnumerable<DbModel> GetAccessibleModels(IPrincipal user, IEnumerable<DbModel> models, params PermissionType[] permissionTypes)
            => models.ToList().Where(model => model.IsAccessible(user, permissionTypes));

        public static IEnumerable<DbDashboard> GetAccessibleUiElements(IPrincipal user, IEnumerable<DbDashboard> elements, params PermissionType[] permissionTypes)
            => elements.ToList().Where(element => element.IsAccessible(user, permissionTypes));

        public static bool IsAccessible(this DbModel model, IPrincipal user, params PermissionType[] permissionTypes)
            => HasPermissionForProject(user, model.ProjectId, permissionTypes);

        public static bool IsAccessible(this DbProject project, IPrincipal user, params PermissionType[] permissionTypes)
            => HasPermissionForProject(user, project.Id, permissionTypes);

        public static bool IsAccessible(this DbDashboard element, IPrincipal user, params PermissionType[] permissionTypes)
            => HasPermissionForProject(user, element.ProjectId, permissionTypes);

        /// <summary>
        /// The entities of the ids that exist.
        /// </summary>
        public static T[] FindAll<T>(this DbContext db, params long[] ids) where T : class
            => ids.Select(id => db.Set<T>().Find(id)).Where(entity => entity != null).ToArray();

        /// <summary>
        /// The entities of the ids that exist, found on the calling thread: the callers (in ProcessCoreInterfaceCallAsync) check
        /// permissions after it through the session of the request's thread, which another thread does not have.
        /// </summary>
        public static Task<T[]> FindAllAsync<T>(this DbContext db, IEnumerable<long> ids) where T : class
            => Task.FromResult(db.FindAll<T>(ids.ToArray()));

        /// <summary>
        /// The projects the user of the session can read: those a project path may go through.
        /// </summary>
        public static HashSet<long> GetReadableProjectIds(PaContext db)
            => db.GetProjectIdsWithPermissions(new[] { PermissionType.Read }, Core.SessionManager, false).ToHashSet();

        /// <summary>
        /// The folder path of the element's project from the context project on (see Models.Project.GetProjectPath);
        /// false when a project on the way is not readable.
        /// </summary>
        public static bool GetProjectPath(this DbDashboard element, IPrincipal user, out string projectPath, long? contextProjectId = null)
        {
            string path = null;
            var found = PaContext.OperationWrapper(Core, db => Models.Project.GetProjectPath(db, element.ProjectId, GetReadableProjectIds(db), out path, contextProjectId));
            projectPath = path;
            return found;
        }

        /// <summary>
        /// The element with the elements that its sub-elements reference by "identifierPath" (found from the element's project, from the root
        /// projects when it has none), each reference given the found element's id as "elementId"; the found elements are walked in turn.
        /// </summary>
        public static IReadOnlyCollection<DbDashboard> GetRelatedElements(this DbDashboard element, PaContext db)
        {
            var result = new List<DbDashboard> { element };
            var toCheckForIdentifierPaths = new Queue<DbDashboard>(result);
            var returnedIds = new HashSet<long> { element.Id };

            bool ProcessElement(Newtonsoft.Json.Linq.JObject properties)
            {
                bool reserialize = false;
                if (properties["subElements"] is Newtonsoft.Json.Linq.JArray subElements)
                {
                    foreach (var item in subElements.OfType<Newtonsoft.Json.Linq.JObject>())
                    {
                        if (item.ContainsKey("identifierPath"))
                        {
                            var identifierPathElement = db.GetElementBehindIdentifierPath(element.ProjectId, (string)item["identifierPath"], !element.ProjectId.HasValue);
                            if (identifierPathElement != null)
                            {
                                item["elementId"] = identifierPathElement.Id;
                                reserialize = true;
                                if (returnedIds.Add(identifierPathElement.Id))
                                {
                                    result.Add(identifierPathElement);
                                    toCheckForIdentifierPaths.Enqueue(identifierPathElement);
                                }
                            }
                        }
                        else if (item["element"] is Newtonsoft.Json.Linq.JObject subElement)
                        {
                            reserialize |= ProcessElement(subElement);
                        }
                    }
                }
                return reserialize;
            }

            while (toCheckForIdentifierPaths.TryDequeue(out var current))
            {
                var properties = current.Properties;
                if (properties != null && ProcessElement(properties))
                {
                    current.PropertiesString = properties.ToString(Newtonsoft.Json.Formatting.None);
                }
            }
            return result;
        }

        /// <summary>
        /// Moves the data tables a model reads (its cases and events data tables) with the model to another project.
        /// False when the model has no target project or a data table is not in the model's project.
        /// </summary>
        public static bool MoveModelDataTables(DbModel model, long? targetProjectId, int userId, PaContext db)
        {
            var dataSource = Common.CoreObject.Model.GetConfigurationFromJson(model.Configuration)?.DataSource;
            var names = new[] { dataSource?.Cases?.DataTableName, dataSource?.Events?.DataTableName }.Where(name => name != null).Distinct().ToList();
            if (names.Count == 0)
                return true;
            if (targetProjectId == null)
                return false;

            var dataTables = db.IntegrationTables.Where(table => table.ProjectId == model.ProjectId && names.Contains(table.Name)).ToList();
            if (dataTables.Count != names.Count)
                return false;
            foreach (var dataTable in dataTables)
            {
                dataTable.ProjectId = targetProjectId.Value;
                dataTable.LastModifiedById = userId;
                dataTable.LastModifiedDate = DateTime.Now;
            }
            return true;
        }
    }

    /// <summary>
    /// The user id of the request's user as an extension, as the older controllers call it.
    /// </summary>
    public static class PrincipalExtensions
    {
        public static int GetUserId(this IPrincipal user) => Utils.GetUserId(user);
    }
}
