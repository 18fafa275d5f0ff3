/*
 * Contract for the per-user session and permission service. It authenticates a logon, creates,
 * validates and ends sessions, and answers permission questions for models, filters, projects,
 * user groups and global rights. Each question comes as a Check method that returns nothing or a
 * UserHas method that returns a bool, while the Get methods return the permission set itself.
 * Callbacks report finished core calls and permission changes, and the service can also cache
 * model permissions and hand a session to a child thread.
 */
using System;
using System.Collections.Generic;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common
{
    public interface ISessionManager : ISessionManagerBase, IDisposable
    {
        Session CurrentSession { get; set; }
        bool CurrentSessionExists();
        User CurrentUser { get; }
        long? CurrentOperationId { get; }

        /// <summary>
        /// Besides the session, it reports through out parameters whether the user is inactive, the
        /// user id (which may be null) and a message.
        /// </summary>
        Session Authenticate(string logOnName, string password, out bool isInActive, out int? userId, out string message, IDictionary<string, string> parameters);
        /// <summary>
        /// storedSession is passed by ref here and in ValidateSession, so the implementation may
        /// replace the caller's copy of the session.
        /// </summary>
        void LogOff(ref Session storedSession, string sessionId, string userIpAddress);
        Session ValidateSession(ref Session storedSession, string sessionId, string userIpAddress, bool accessSession = true);
        Session CreateSession(int userId, string logOnName, string sessionId, string serverSessionId, string userIpAddress,
            AuthenticationMethod authMethod, bool clientSideImportAllowed);
        void CreateBackgroundSession(Session currentSession);
        
        /// <summary>
        /// Unlike CreateSession, the authentication method and endpoint address are optional here,
        /// with the method defaulting to SELVANO_ProcessAnalyzer.
        /// </summary>
        Session CreateSessionObject(int userId, string logOnName, string sessionId, string serverSessionId,
            string userIpAddress, bool clientSideImportAllowed, AuthenticationMethod authMethod = AuthenticationMethod.SELVANO_ProcessAnalyzer, Uri endpointAddress = null);

        void CheckUserPermissionForModel(IEnumerable<PermissionType> requestedAccesses, long modelId);
        void CheckUserPermissionForFilter(IEnumerable<PermissionType> requestedAccesses, long filterId);
        /// <summary>
        /// A call that passes only the access list binds to this overload, because the other one
        /// needs a model id.
        /// </summary>
        void CheckUserPermissionForModel(IEnumerable<PermissionType> requestedAccesses, ModelViewId ids = null);
        void CheckUserPermissionForProject(IEnumerable<PermissionType> requestedAccesses, long projectId);
        void CheckGlobalUserPermission(IEnumerable<PermissionType> requestedAccesses);

        bool UserHasGlobalPermission(IEnumerable<PermissionType> requestedAccesses);
        User.GroupRole? GetUserGroupRole(int userGroupId);
        bool UserHasPermissionForModel(IEnumerable<PermissionType> requestedAccesses, ModelViewId ids = null);
        bool UserHasPermissionForFilter(IEnumerable<PermissionType> requestedAccesses, long filterId);
        bool UserHasPermissionForModel(IEnumerable<PermissionType> requestedAccesses, long modelId);
        bool UserHasPermissionForProject(IEnumerable<PermissionType> requestedAccesses, long projectId);
        /// <summary>
        /// Returns a HashSet, so each permission type appears at most once.
        /// </summary>
        HashSet<PermissionType> GetUserPermissionsForModel(ModelViewId ids = null);
        HashSet<PermissionType> GetUserPermissionsForModel(long modelId);
        HashSet<PermissionType> GetUserGlobalPermissions();
        HashSet<PermissionType> GetUserPermissionsForProject(long projectId);
        /// <summary>
        /// Returns a bool and reports a message and an error string through out parameters.
        /// </summary>
        bool InitializeSessionManager(ICoreInterface core, int? userId, string serverSessionId,
            string userIpAddress, out string message, out string errorString, AuthenticationMethod authMethod);
        bool UserHasAccessToDeletedModels();
        bool UserHasAccessToDeletedProjects();
        void CheckUserPermissionForUserGroupManagement(IEnumerable<int> groupIds, IEnumerable<int> userIds);
        void CheckUserPermissionForUserRoleManagement(IEnumerable<long[]> settings, bool removeRoles);
        void CheckUserPermissionForUserModification(int? userId, bool isGroup, IEnumerable<int> groupIds);
        bool UserHasPermissionForUserModification(int? userId, bool isGroup, IEnumerable<int> groupIds = null);
        void OnCoreInterfaceCallFinished();
        /// <summary>
        /// Permission changes are reported by model, project or user id.
        /// </summary>
        void OnModelPermissionsChanged(long modelId);
        void OnProjectPermissionsChanged(long projectId);
        void OnUserPermissionsChanged(int userId);
        Session GetPrimarySession(string connectionString);
        void CacheUserPermissionsForModels(IEnumerable<long> modelIds);
        void SetSessionForChildThread(Session session);
        /// <summary>
        /// Takes project permissions directly, as a set for each project id.
        /// </summary>
        Session InitializeForBuiltInSession(string sessionName, Dictionary<long, HashSet<PermissionType>> builtInProjectPermissions);
    }
}
