using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Selvano.ProcessAnalyzer.Common.Session;

public interface ISessionManager : IDisposable, ISessionManagerBase
{
    /// <summary>
    /// Returns the session associated to the current operation context
    /// </summary>
    Session CurrentSession { get; set; }

    /// <summary>
    /// Session id associated to the current operation context
    /// </summary>
    string CurrentSessionId { get; }

    /// <summary>
    /// True if the current session is the primary PADomain session, false if it is some other (background or simulation session, etc)
    /// </summary>
    bool CurrentSessionExists();

    /// <summary>
    /// Current user for the owning Session class
    /// </summary>
    User CurrentUser { get; }

    /// <summary>
    /// Current user id for the owning Session class
    /// </summary>
    int CurrentUserId { get; }

    long? CurrentOperationId { get; }

    /// <summary>
    /// Current user name for the owning Session class
    /// </summary>
    string CurrentUserName { get; }

    /// <summary>
    /// Current user IP address for the owning Session class
    /// </summary>
    string CurrentUserIpAddress { get; }

    /// <summary>
    /// True if the SessionManager allows user to do things in non UI thread (ie. not add any extra tracking that for example expects it to be done for user initiated request only)
    /// </summary>
    bool IsAllowedRunInBackground { get; }

    /// <summary>
    /// Terminates a session
    /// </summary>
    void LogOff(string sessionId, string userIpAddress, Session builtInSession = null, [CallerMemberName] string caller = null);

    /// <summary>
    /// Checks if given session is valid
    /// </summary>
    Session ValidateSession(string sessionId, string userIpAddress);

    /// <summary>
    /// Creates a session in the database and returns the session id
    /// </summary>
    Session CreateSession(int userId, string logOnName, string sessionId, string userIpAddress);

    /// <summary>
    /// Creates a background session for the currently executing session (ie. copies the auth info etc from existing session)
    /// </summary>
    void CreateBackgroundSession(Session currentSession);

    /// <summary>
    /// Creates a C# session object from the userid, username, sessionid and user ipadress
    /// </summary>
    Session CreateSessionObject(int userId, string logOnName, string sessionId, string userIpAddress);

    /// <summary>
    /// Checks if the current user has access to given model. Uses cached values.
    /// Throws an OperationAccessDeniedException if the user does not have the necessary
    /// access for the requested operation.
    /// </summary>
    void CheckUserPermissionForModel(IEnumerable<PermissionType> requestedAccesses, long modelId);

    void CheckUserPermissionForFilter(IEnumerable<PermissionType> requestedAccesses, long filterId);

    /// <summary>
    /// Checks if the current user has access to given model. Uses cached values.
    /// Throws an OperationAccessDeniedException if the user does not have the necessary
    /// access for the requested operation.
    /// </summary>
    void CheckUserPermissionForModel(IEnumerable<PermissionType> requestedAccesses, ModelViewId ids = null);

    /// <summary>
    /// Checks if the current user has access to given project. Uses cached values.
    /// Throws an OperationAccessDeniedException if the user does not have the necessary
    /// access for the requested operation.
    /// </summary>
    void CheckUserPermissionForProject(IEnumerable<PermissionType> requestedAccesses, long projectId);


    /// <summary>
    /// Checks if the current user is allowed to move the given projects to the target.
    /// </summary>
    void CheckProjectMovePermissions(long? target, params Selvano.ProcessAnalyzer.Common.CoreObject.Project[] sources);

    /// <summary>
    /// Checks if the current user has the given global permissions.
    /// </summary>
    void CheckGlobalUserPermission(IEnumerable<PermissionType> requestedAccesses);

    /// <summary>
    /// Returns true if the current user has the given global permissions.
    /// </summary>
    bool UserHasGlobalPermission(IEnumerable<PermissionType> requestedAccesses);
    /// <summary>
    /// Returns true if the current user has access to given model. Uses cached values.
    /// </summary>
    bool UserHasPermissionForModel(IEnumerable<PermissionType> requestedAccesses, ModelViewId ids = null);

    bool UserHasPermissionForFilter(IEnumerable<PermissionType> requestedAccesses, long filterId);

    bool UserHasPermissionForModel(IEnumerable<PermissionType> requestedAccesses, long modelId);

    // The session manager base (Selvano.Utils) that the integration core uses, and the forms with one permission.
    // The server session is the one the requests of the signed-in client share (else the session itself); no client side import.
    string ISessionManagerBase.CurrentServerSessionId => CurrentSessionExists() ? CurrentSession.ServerId ?? CurrentSessionId : null;
    bool ISessionManagerBase.IsAllowedClientSideImport => false;
    void ISessionManagerBase.CheckUserPermission(IEnumerable<PermissionType> requestedAccesses, ModelViewId ids) => CheckUserPermissionForModel(requestedAccesses, ids);
    bool ISessionManagerBase.UserHasPermission(IEnumerable<PermissionType> requestedAccesses, ModelViewId ids) => UserHasPermissionForModel(requestedAccesses, ids);
    void CheckUserPermissionForModel(PermissionType requestedAccess, ModelViewId ids = null) => CheckUserPermissionForModel(new[] { requestedAccess }, ids);
    void CheckUserPermissionForModel(PermissionType requestedAccess, long modelId) => CheckUserPermissionForModel(new[] { requestedAccess }, modelId);
    void CheckUserPermissionForProject(PermissionType requestedAccess, long projectId) => CheckUserPermissionForProject(new[] { requestedAccess }, projectId);
    void CheckGlobalUserPermission(PermissionType requestedAccess) => CheckGlobalUserPermission(new[] { requestedAccess });
    bool UserHasGlobalPermission(PermissionType requestedAccess) => UserHasGlobalPermission(new[] { requestedAccess });
    bool UserHasPermissionForModel(PermissionType requestedAccess, ModelViewId ids = null) => UserHasPermissionForModel(new[] { requestedAccess }, ids);
    bool UserHasPermissionForFilter(PermissionType requestedAccess, long filterId) => UserHasPermissionForFilter(new[] { requestedAccess }, filterId);

    /// <summary>
    /// Returns true if the current user has access to given project. Uses cached values.
    /// </summary>
    bool UserHasPermissionForProject(IEnumerable<PermissionType> requestedAccesses, long projectId);

    /// <summary>
    /// Returns the permissions of the current user for given model
    /// </summary>
    HashSet<PermissionType> GetUserPermissionsForModel(ModelViewId ids = null);
    HashSet<PermissionType> GetUserPermissionsForModel(long modelId);

    HashSet<PermissionType> GetUserGlobalPermissions();
    /// <summary>
    /// Returns the permissions of the current user for given project
    /// </summary>
    HashSet<PermissionType> GetUserPermissionsForProject(long projectId);

    bool InitializeSessionManager(ICoreInterface core, int? userId, string sessionId, string userIpAddress, out string errorString);

    void OnCoreDisposed();

    bool UserHasAccessToDeletedModels();

    bool UserHasAccessToDeletedProjects();
    void CheckUserPermissionForUserGroupManagement(IEnumerable<int> groupIds, IEnumerable<int> userIds);
    void CheckUserPermissionForUserRoleManagement(IEnumerable<long[]> settings, bool removeRoles);
    void CheckUserPermissionForUserModification(int? userId, bool isGroup, int[] groupIds);
    bool UserHasPermissionForUserModification(int? userId, bool isGroup, int[] groupIds = null);
    void OnCoreInterfaceCallFinished();
    void OnModelPermissionsChanged(long modelId);
    void OnProjectPermissionsChanged(long projectId);
    void OnUserPermissionsChanged(int userId);
    Session GetPrimarySession(string connectionString);
    void SetSessionForChildThread(Session session);
    Session InitializeForBuiltInSession(string sessionName, Dictionary<long, HashSet<PermissionType>> builtInProjectPermissions);
    void StartBuiltInSessionOperation(InMemoryCore inMemoryCore, ModelViewId ids, Action operationFunction, string sessionName, string operationName, object additionalData);
    void OnSessionsFinished(IEnumerable<string> sessionIds);
    void ClearCache();
    bool UserHasPermissionForExpressionScript(bool writeOperation, long? projectId);
    void CheckUserPermissionForExpressionScript(bool writeOperation, long? projectId);
    void ScriptHeartbeat(long scriptId);

    void CheckIfRolesAreAppropriate(System.Collections.Generic.List<long[]> roles, bool removeRole);
    public bool UserCanModifyMcpTools() => UserHasGlobalPermission([PermissionType.ManageMcpTools]);
}

/// <summary>
/// Session manager that keeps the current session per thread, so concurrent requests on different
/// threads each see their own session.
/// </summary>
public class MultiThreadedSessionManager : SessionManager
{
    /// <summary>
    /// ThreadStatic: each thread has its own value, and a new thread starts with null until
    /// SetCurrentSession or SetSessionForChildThread is called on it.
    /// </summary>
    [ThreadStatic]
    public static Session ThreadSession;

    public MultiThreadedSessionManager(ICoreInterface core = null) : base(core)
    {

    }

    public override Session CreateSessionObject(int userId, string logOnName, string sessionId, string userIpAddress)
    {
        // The new session also becomes the current session of the calling thread.
        return ThreadSession = base.CreateSessionObject(userId, logOnName, sessionId, userIpAddress);
    }

    public void DeleteSessionObject(Session session)
    {
        // Clears the thread's session only when it is this very object, so ending another session
        // does not wipe the current thread's session.
        if (ReferenceEquals(ThreadSession, session))
        {
            ThreadSession = null;
        }
    }

    public override Session GetCurrentSession()
    {
        return ThreadSession;
    }

    public override void CreateBackgroundSession(Session currentSession)
    {
        // Built-in sessions have no user id, and a database session row needs one.
        if (currentSession.UserId == null)
        {
            throw UnsupportedOperation.Make($"Unable to create a background session for a built-in session");
        }

        string sessionId;

        // The new session id comes from the database row, so the row must be written before the
        // in-memory session is registered under that id.
        using (var dbContext = PaContext.CreateContextForConnectionString(Core.ConnectionString))
        {
            var additionalData = GetAdditionalData(new Dictionary<string, string>(), false);
            var serverVersion = additionalData["ServerVersion"];
            var additionalDataString = Utils.GetAdditionalDataString(additionalData);

            // The additional data string is prefixed with "BackgroundSession:" so these rows can
            // be told apart from sessions opened by a user.
            sessionId = dbContext.CreateUserSession(currentSession.UserId.Value, currentSession.LogOnName, AuthenticationMethod.WindowsADAccount, currentSession.UserIpAddress, serverVersion, serverVersion, "BackgroundSession:" + additionalDataString).ToString();
        }

        ((ISessionManager)this).CreateSession(currentSession.UserId.Value, currentSession.LogOnName, sessionId, currentSession.UserIpAddress);


    }

    public override void SetCurrentSession(Session session)
    {
        ThreadSession = session;
    }

    public override void OnCoreInterfaceCallFinished()
    {
        // Clears the thread's session when a call ends; pooled threads are reused, and without
        // this the next request on the thread would run as the previous user.
        ThreadSession = null;
    }

    public void SetSessionForChildThread(Session session)
    {
        SetCurrentSession(session);
    }

    public override void StartBuiltInSessionOperation(InMemoryCore inMemoryCore, ModelViewId ids, Action operationFunction, string sessionName, string operationName, object additionalData)
    {
        // The built-in session gets view and update rights on the model's project, and
        // ManageExpressionScripts under key 0. Project id 0 appears to stand for global
        // permissions.
        inMemoryCore.OperationManager.BuildInSessionOperation(sessionName, operationName, new Dictionary<long, HashSet<PermissionType>>
        {
            {ids.SafeProjectId, new HashSet<PermissionType>{ PermissionType.ViewDocuments, PermissionType.UpdateDocuments } },
            {0, new HashSet<PermissionType>{ PermissionType.ManageExpressionScripts }}
        }, operationFunction, ids, additionalData, true);
    }
}
