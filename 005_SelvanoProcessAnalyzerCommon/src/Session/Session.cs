/*
 * Holds one client's identity, its last access time and, for built-in sessions, a map from project
 * id to permissions. The result or exception of a session's latest request is kept in a static
 * cache keyed by session id and shared by every Session instance. A repeated request id can then
 * be answered without running the request again. For built-in sessions, permissions listed under
 * project 0 are added to those of every other project.
 */
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.CoreObject;

namespace Selvano.ProcessAnalyzer.Common.Session
{
    public class Session : global::Selvano.Utils.ISession
    {
        public string Id { get; set; }
        public int? UserId { get; set; }

        public string LogOnName { get; set; }

        public string UserIpAddress { get; set; }

        /// <summary>
        /// The session that the requests of one signed-in client share (the session of its first request), when it
        /// is not this one; the client's queries are kept under it (ISessionManagerBase.CurrentServerSessionId).
        /// </summary>
        public string ServerId { get; set; }

        /// <summary>
        /// Only Access() updates this field, using local time. MakeCopy carries it over.
        /// </summary>
        public DateTime LastAccess;

        /// <summary>
        /// Keys are project ids. Entries under key 0 are added to every other project's set by
        /// GetPermissionsForBuiltInSession. This field is assigned only by
        /// InitializeForBuiltInSession and MakeCopy.
        /// </summary>
        Dictionary<long, HashSet<PermissionType>> _builtInProjectPermissions = null;

        User _user = null;

        public long? OperationId { get; set; }

        /// <summary>
        /// Because the cache is static and keyed by Id, instances that share an Id (such as copies
        /// made by MakeCopy) see the same stored result.
        /// </summary>
        private static readonly RequestResultCache ResultsCache = new RequestResultCache();

        public bool IsBuiltInSession { get; private set; } = false;

        /// <summary>
        /// Strongly typed fault exceptions break REST connections, so only the sessions that are not of a REST client (the built-in ones,
        /// used in process) get them.
        /// </summary>
        public bool AllowStronglyTypedFaultExceptions => IsBuiltInSession;

        private class RequestResultCache
        {
            private readonly Cache _cache = new Cache();

            private string GetCacheKeyForSession(string sessionId) => "RequestResult_" + sessionId;

            public RequestResult Get(string sessionId) => _cache.GetIfAvailable<RequestResult>(GetCacheKeyForSession(sessionId));

            /// <summary>
            /// There is one entry per session, so each Set replaces the previous request's result.
            /// An entry expires 30 minutes after it was set.
            /// </summary>
            public void Set(string sessionId, RequestResult result) => _cache.SetValue(GetCacheKeyForSession(sessionId), result, TimeSpan.FromMinutes(30));
        }

        class RequestResult
        {
            public string RequestId { get; }
            public object Result { get; set; }
            public Exception Exception { get; set; }

            public RequestResult(string requestId) => RequestId = requestId;
        }

        private RequestResult PreviousRequestResult
        {
            get => ResultsCache.Get(Id);
            set => ResultsCache.Set(Id, value);
        }

        public Session(int? userId, string logOnName, string sessionId, string userIpAddress)
        {
            UserId = userId;
            LogOnName = logOnName;
            Id = sessionId;
            UserIpAddress = userIpAddress;
        }

        public static string CreateId() => Guid.NewGuid().ToString();

        public void Access() => LastAccess = DateTime.Now;

        /// <summary>
        /// A null or empty requestId never matches, and any other id must match the stored one
        /// exactly. A stored exception is rethrown instead of returned. Because a stored result may
        /// itself be null, callers tell a hit from a miss by cachedResultFound.
        /// </summary>
        public object ProcessResultForRequestId(string requestId, out bool cachedResultFound)
        {
            var result = PreviousRequestResult;
            if (!string.IsNullOrEmpty(requestId) && result != null && result.RequestId.Equals(requestId))
            {
                cachedResultFound = true;
                Log.WriteLogEntry("Found cached request result for request id " + requestId + ": " + (result.Exception != null ? "exception" : "request ok"), ErrorCode.DebugInformation);
                if (result.Exception != null)
                {
                    throw result.Exception;
                }
                return result.Result;
            }
            cachedResultFound = false;
            return null;
        }

        /// <summary>
        /// Both overloads overwrite the single stored entry, so only the most recent request id can
        /// be matched later.
        /// </summary>
        public void SetRequestResult(string importId, object result) => PreviousRequestResult = new RequestResult(importId) { Result = result };

        public void SetRequestResult(string importId, Exception e) => PreviousRequestResult = new RequestResult(importId) { Exception = e };

        public static Session InitializeForBuiltInSession(MultiThreadedSessionManager sessionManager, string sessionName, string sessionId, Dictionary<long, HashSet<PermissionType>> builtInProjectPermissions) => new Session(null, sessionName, sessionId, null)
        {
            IsBuiltInSession = true,
            _builtInProjectPermissions = builtInProjectPermissions
        };

        public HashSet<PermissionType> GetPermissionsForBuiltInSession(long projectId)
        {
            // This always builds a new set, so a caller changing the returned set leaves the map
            // untouched. For example, with {0:{A}, 5:{B}}, project 5 yields {B, A}, project 7
            // yields {A} and project 0 yields {A}.
            var permissionsForProject = _builtInProjectPermissions.TryGetValue(projectId, out var p) ? new HashSet<PermissionType>(p) : new HashSet<PermissionType>();
            if (projectId != 0 && _builtInProjectPermissions.TryGetValue(0, out var p0))
            {
                // Project 0 has permissions for all projects
                permissionsForProject.UnionWith(p0);
            }
            return permissionsForProject;
        }

        /// <summary>
        /// Each key is tested on its own set, without the project 0 union, so key 0 comes back only
        /// when its own set qualifies. An empty permissionTypes matches every key.
        /// </summary>
        public IEnumerable<long> GetProjectIdsWithPermissionsForBuiltInSession(IEnumerable<PermissionType> permissionTypes) =>
            _builtInProjectPermissions.Where(permission => permission.Value.IsSupersetOf(permissionTypes)).Select(permission => permission.Key);

        /// <summary>
        /// The copy shares the same permission dictionary instance and does not carry over
        /// OperationId.
        /// </summary>
        public Session MakeCopy() => new Session(UserId, LogOnName, Id, UserIpAddress) { _builtInProjectPermissions = _builtInProjectPermissions, _user = _user, IsBuiltInSession = IsBuiltInSession, LastAccess = LastAccess, ServerId = ServerId };
    }
}
