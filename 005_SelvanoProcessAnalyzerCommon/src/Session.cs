using System;
using System.Collections.Generic;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common
{
    /// <summary>
    /// Holds identity, access time and a per-session-Id cache of the last import result. Only
    /// built-in sessions carry a project permission map.
    /// </summary>
    public class Session : ISession
    {
        /// <summary>
        /// <para>
        /// Contains the last request id and result for a specific session id. (the latter is not JSON serializable, so we can not store it in Core.Properties).
        /// </para>
        /// <para>
        /// When the same request is made again, the result can be found from this buffer and returned without recalculating it. 
        /// Without this, the scheduled import and re-import from the UI would end up calculating the same import two times.
        /// </para>
        /// </summary>
        private static readonly Dictionary<string, RequestResult> AllPreviousImportResults = new Dictionary<string, RequestResult>();

        /// <summary>
        /// Required for the client side import functionality - in particular for the built-in sessions. 
        /// </summary>
        private Dictionary<long, HashSet<PermissionType>> _builtInProjectPermissions;

        private User user;
        public DateTime LastAccess;
        public AuthenticationMethod AuthenticationMethod;
        private Uri EndpointAddress;
        public bool ClientSideImportAllowed;

        public string Id { get; set; }
        public string ServerId { get; set; }
        public int? UserId { get; set; }
        public string LogOnName { get; set; }
        public string UserIpAddress { get; set; }

        public long? OperationId { get; set; }

        public bool IsBuiltInSession { get; private set; }

        private class RequestResult
        {
            public string RequestId { get; private set; }
            public object Result { get; set; }
            public Exception Exception { get; set; }

            public RequestResult(string requestId)
            {
                RequestId = requestId;
            }
        }

        /// <summary>
        /// Every read and write locks the shared dictionary, because sessions are used from several
        /// threads.
        /// </summary>
        private RequestResult PreviousRequestResult
        {
            get
            {
                lock (AllPreviousImportResults)
                {
                    RequestResult result;
                    AllPreviousImportResults.TryGetValue(Id, out result);
                    return result;
                }
            }

            set
            {
                lock (AllPreviousImportResults)
                {
                    if (value != null)
                    {
                        // Only one result is kept per session Id. A newer request overwrites the
                        // older one.
                        AllPreviousImportResults[Id] = value;
                    }
                    else
                    {
                        AllPreviousImportResults.Remove(Id);
                    }
                }
            }
        }

        /// <summary>
        /// <para>StronglyTyped fault exceptions break WCF REST connections. Fortunately only the client must know the fault details anyway.</para>
        /// <para>For the client side api, the api endpoint is null.</para>
        /// </summary>
        public bool AllowStronglyTypedFaultExceptions
        {
            // False for REST endpoints, recognized by an address ending in "webHttp" (any case) or
            // equal to the API endpoint address. A null address means in-process client use.
            get
            {
                return EndpointAddress == null
                    || (!EndpointAddress.ToString().EndsWith("webHttp", StringComparison.CurrentCultureIgnoreCase)
                        && EndpointAddress != Constants.API_ENDPOINT_ADDRESS);
            }
        }

        public Session(int? userId, string logOnName, string sessionId, string serverSessionId, string userIpAddress, bool clientSideImportAllowed, AuthenticationMethod authMethod = AuthenticationMethod.Http, Uri endpointAddress = null)
        {
            UserId = userId;
            LogOnName = logOnName;
            // A null or empty id gets a new GUID.
            Id = string.IsNullOrEmpty(sessionId) ? CreateId() : sessionId;
            ServerId = serverSessionId;
            UserIpAddress = userIpAddress;
            AuthenticationMethod = authMethod;
            EndpointAddress = endpointAddress;
            ClientSideImportAllowed = clientSideImportAllowed;
        }

        public static string CreateId()
        {
            return Guid.NewGuid().ToString();
        }

        public void Access()
        {
            LastAccess = DateTime.Now;
        }

        public User.GroupRole? GetUserGroupRole(ICoreInterface core, int userGroupId)
        {
            if (UserId == null)
            {
                // User groups and roles are not available for built-in users.
                throw UnsupportedOperation.Make("User groups and roles are not available for built-in users");
            }

            // The user is loaded on first use and then cached for this session, so later changes
            // to group membership are not seen. First() throws if the core returns no user.
            return (user ?? (user = core.GetUsers(new[] { UserId.Value }, null).First())).InUserGroups.GetGroupRoleForUser(userGroupId);
        }

        /// <summary>
        /// Returns a previous request result, if the request is already found in the <see cref="AllPreviousImportResults"/>.
        /// </summary>
        /// <exception cref="Exception">Throws a possible previous exception from the cache result.</exception>
        public object ProcessResultForRequestId(string requestId, out bool cachedResultFound)
        {
            var requestResult = PreviousRequestResult;
            // A cache hit needs a non-empty request id that matches the stored one exactly. An
            // empty id never hits.
            if (!string.IsNullOrEmpty(requestId) && requestResult != null && requestResult.RequestId.Equals(requestId))
            {
                cachedResultFound = true;

                Log.WriteLogEntry($"Found cached request result for request id {requestId}: {(requestResult.Exception != null ? "exception" : "request ok")}");

                if (requestResult.Exception != null)
                {
                    // Rethrowing the stored exception with throw resets its stack trace to this
                    // point.
                    throw requestResult.Exception;
                }

                return requestResult.Result;
            }

            cachedResultFound = false;
            return null;
        }

        public void SetRequestResult(string importId, object result)
        {
            PreviousRequestResult = new RequestResult(importId) { Result = result };
        }

        public void SetRequestResult(string importId, Exception e)
        {
            PreviousRequestResult = new RequestResult(importId) { Exception = e };
        }

        public static Session InitializeForBuiltInSession(MultiThreadedSessionManager sessionManager, string sessionName, string sessionId, Dictionary<long, HashSet<PermissionType>> builtInProjectPermissions)
        {
            // The given sessionId becomes the ServerId, and the local Id is always a new GUID.
            // UserId is null, so GetUserGroupRole throws for these sessions.
            return new Session(null, sessionName, System.Guid.NewGuid().ToString(), sessionId, null, false)
            {
                IsBuiltInSession = true,
                _builtInProjectPermissions = builtInProjectPermissions
            };
        }

        public HashSet<PermissionType> GetPermissionsForBuiltInSession(long projectId)
        {
            // The project specific permissions for a built-in session.

            HashSet<PermissionType> projectPermissions;

            // Key 0 holds permissions that apply to all projects. Only valid for built-in
            // sessions: otherwise the map is null and this throws.
            var result = _builtInProjectPermissions.TryGetValue(projectId, out projectPermissions)
                ? projectPermissions
                : new HashSet<PermissionType>(); 

            // "all-projects"-permissions for a built-in session.

            if (projectId != 0)
            {
                HashSet<PermissionType> allProjectsPermissions;

                if (_builtInProjectPermissions.TryGetValue(0, out allProjectsPermissions))
                {
                    // Merges into the set returned above, which can be the set stored in the map
                    // itself.
                    result.UnionWith(allProjectsPermissions);
                }
            }

            return result;
        }

        public IEnumerable<long> GetProjectIdsWithPermissionsForBuiltInSession(IEnumerable<PermissionType> permissionTypes)
        {
            // A lazy query over the live map, so it reflects changes up to enumeration. An empty
            // permission list matches every project, key 0 included.
            var projects =
                from permission in _builtInProjectPermissions
                where permission.Value.IsSupersetOf(permissionTypes)
                select permission.Key;

            return projects;
        }
    }
}
