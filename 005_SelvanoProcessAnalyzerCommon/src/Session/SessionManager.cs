using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading;
using Microsoft.EntityFrameworkCore.Storage;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using static Selvano.ProcessAnalyzer.Common.CoreObject.Model;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Session;

/// <summary>
/// The SessionManager provides session and authentication features.
/// </summary>
public abstract class SessionManager
{
  /// <summary>
  /// Enable/disable the persistent session information update in PA database (for Persistent Sessions)
  /// </summary>
  public static volatile bool EnablePeriodicDatabaseUpdates = true;

  /// <summary>
  /// The update interval (seconds) to periodically update session information to the database (for Persistent Sessions).
  /// You need to enable the periodic updates for this to have any effect. Call SessionManager.EnablePeriodicDatabaseUpdates to do that.    
  /// </summary>
  public static volatile int PeriodicDatabaseUpdateInterval = 10;
    
  /// <summary>
  /// The maximum time how long the session associated with a running script can remain alive without a heartbeat.
  /// After that the session will get considered crashed and closed when periodic database updates take place.
  /// The heartbeat streams are automatically sent by the session manager.
  /// </summary>
  public static volatile int MaxTimeScriptAliveWithoutHeartbeat = 600; // seconds

  private Timer _periodicDatabaseUpdaterWorkerTimer;

  /// <summary>
  /// The current session object. If there is no current session, an exception will be thrown.
  /// </summary>
  public Session CurrentSession
  {
    get
    {
      var session = GetCurrentSession();
      // Callers that must not throw should use CurrentSessionExists or CurrentUserId instead,
      // since this getter throws when there is no session.
      if (session == null)
        throw UnauthorizedAccess.Make();
      return session;
    }
    set
    {
      SetCurrentSession(value);
    }
  }

  /// <summary>
  /// Test if the current session exists.
  /// </summary>
  /// <returns>True, if the current session exists.</returns>
  public bool CurrentSessionExists()
  {
    return GetCurrentSession() != null;
  }

  /// <summary>
  /// The session id of the current session. If there is no current session, null is returned.
  /// </summary>
  public string CurrentSessionId => GetCurrentSession()?.Id;

  /// <summary>
  /// The id of the user of the current session. If there is no current session, 0 is returned.
  /// </summary>
  public int CurrentUserId
  {
    get
    {
      var session = GetCurrentSession();
      if (session == null)
        return 0;
      // A session with no user id also gives 0, so 0 cannot tell apart "no session" and "no user".
      return session.UserId ?? 0;
    }
  }

  /// <summary>
  /// The IP address of the client in the current session (if it exists).
  /// </summary>
  public string CurrentUserIpAddress
  {
    get
    {
      var session = GetCurrentSession();
      return session == null ? "<unknown>" : session.UserIpAddress;
    }
  }

  /// <summary>
  /// The user name of the current user. If there is no current session, null is returned.
  /// </summary>
  public string CurrentUserName => GetCurrentSession()?.LogOnName;

  /// <summary>
  /// The operation id for the current session.
  /// </summary>
  public long? CurrentOperationId => GetCurrentSession()?.OperationId;

  /// <summary>
  /// Tell if running menus in the background is allowed. True for multi-threaded session managers.
  /// </summary>
  public bool IsAllowedRunInBackground => this is MultiThreadedSessionManager;

  /// <summary>
  /// The core object that is associated to this SessionManager.
  /// </summary>
  public ICoreInterface Core { get; private set; }

  protected SessionManager(ICoreInterface core = null)
  {
    Core = core;
  }

  private readonly object _modelFlagCacheLock = new object();
  private readonly Dictionary<long, FlagsType?> _modelFlagCache = new Dictionary<long, FlagsType?>();

  private FlagsType? GetModelFlags(long modelId)
  {
    FlagsType? flags;

    lock (_modelFlagCacheLock)
    {
      if (_modelFlagCache.TryGetValue(modelId, out flags))
        return flags;
    }

    // The lookup runs outside the lock so a slow core call does not block other readers. Two
    // threads may both miss and both fetch, and the later write simply overwrites the same value.
    flags = CoreInterface.GetModelFlags(Core, modelId);

    lock (_modelFlagCacheLock)
    {
      // A null result is cached as well, so a missing model is not looked up again until the cache
      // is cleared.
      _modelFlagCache[modelId] = flags;
    }

    return flags;
  }

  ~SessionManager()
  {
    Dispose(false);
  }

  public void Dispose()
  {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  /// <summary>
  /// By default, stops the periodic database updater.
  /// </summary>
  /// <param name="disposing">Dispose other managed objects (not the finalizers)</param>
  protected virtual void Dispose(bool disposing)
  {
    if (disposing)
    {
      // The timer is released only on explicit Dispose, not from the finalizer.
      StopPeriodicDatabaseUpdater();
    }
  }
  
  public static ISessionManager Instance => CoreInterface.Instance.SessionManager;

  protected Dictionary<string, string> GetAdditionalData(IDictionary<string, string> parameters, bool isServer = false)
  {
    var values = parameters == null ? new Dictionary<string, string>() : new Dictionary<string, string>(parameters);

    // Client environment values are added only for non-server sessions. ServerVersion is always
    // written afterwards, so it overrides any value of that name in the input.
    if (!isServer)
      Utils.AddClientEnvironmentParameters(values);

    values["ServerVersion"] = $"{Assembly.GetExecutingAssembly().GetName().Version}";

    return values.RemoveRestrictedParameters();
  }

  /// <summary>
  /// Creates an instance of class Session. It should be subclassed! DOESN'T SET THE CURRENT SESSION!
  /// </summary>
  /// <param name="userId">The user id of the user for which the session is created.</param>
  /// <param name="logOnName">The logon name of the user for which the session is created.</param>
  /// <param name="sessionId">The session id.</param>
  /// <param name="userIpAddress">The IP address of the client.</param>
  /// <returns>An instance of class Session, with the given parameters populated.</returns>
  public virtual Session CreateSessionObject(int userId, string logOnName, string sessionId, string userIpAddress)
  {
    return new Session(userId, logOnName, sessionId, userIpAddress);
  }

  /// <summary>
  /// Get the session for the current session id.
  /// </summary>
  /// <returns>The Session object for the current session id, or null if not exists.</returns>
  public virtual Session GetCurrentSession()
  {
    return null;
  }

  /// <summary>
  /// Creates a background session based on the current session BUT WITH A DIFFERENT SESSION ID!
  /// Remember to reset this manually (always when the status field of the generated session gets
  /// unequal to 0) to continue the old one or a new session should be initialized.
  /// </summary>
  /// <param name="currentSession">The session to clone.</param>
  public virtual void CreateBackgroundSession(Session currentSession)
  {
  }

  /// <summary>
  /// Set the current session. This MUST be implemented, because the Dispose method for all
  /// tasks relies on the fact that certain operations work later on also for asynchronous tasks,
  /// if some object dispose them. Since static or thread static fields are invalid in this process,
  /// another way must be used: A disposable object that can be returned for Background Tasks, which
  /// sets the given session. Then the GetCurrentSession must also use this value to determine the
  /// current session.
  /// </summary>
  /// <param name="session">To be set as current session.</param>
  public virtual void SetCurrentSession(Session session)
  {
  }

  /// <summary>
  /// Tests whether the current user has all given permissions to the model with the given model id.
  /// If not an exception is thrown. (Prefer this over the Boolean method in newer code.)
  /// </summary>
  /// <param name="requestedAccesses">The permissions requested.</param>
  /// <param name="modelId">The Id of the model.</param>
  public void CheckUserPermissionForModel(IEnumerable<PermissionType> requestedAccesses, long modelId)
  {
    CheckUserPermissionForModel(requestedAccesses, ModelViewId.CreateForModel(modelId));
  }

  /// <summary>
  /// Tests whether the current user has all given permissions to the filter with the given filter id.
  /// If not an exception is thrown. (Prefer this over the Boolean method in newer code.)
  /// </summary>
  /// <param name="requestedAccessesOrig">The permissions requested.</param>
  /// <param name="filterId">The Id of the filter.</param>
  public void CheckUserPermissionForFilter(IEnumerable<PermissionType> requestedAccessesOrig, long filterId)
  {
    var filterIds = ModelViewId.CreateForFilter(filterId);
    var userAccesses = GetUserPermissionsImplementation(filterIds);
    // The sequence is materialized once because it is enumerated again for the error message.
    var requestedAccesses = requestedAccessesOrig.ToList();
    if (!userAccesses.IsSupersetOf(requestedAccesses))
      throw UnauthorizedAccess.Make(
        $"User doesn't have permissions {string.Join(", ", requestedAccesses)} to filter {filterIds} (user id: {CurrentUserId})");
  }

  /// <summary>
  /// Throws an exception if the current user has not got all given permissions for the given project.
  /// The difference to UserHasPermissionForProject is that the method does not return and exception
  /// and does log the given context information in the exception.
  /// </summary>
  /// <param name="requestedAccessesOrig">The set of permission types the current user needs to have.</param>
  /// <param name="projectId">The project the permissions are checked for.</param>
  public void CheckUserPermissionForProject(IEnumerable<PermissionType> requestedAccessesOrig, long projectId)
  {
    var requestedAccesses = requestedAccessesOrig.ToList();
    if (!UserHasPermissionForProject(requestedAccesses, projectId))
      throw UnauthorizedAccess.Make(
        $"User doesn't have permissions {string.Join(", ", requestedAccesses)} to project {projectId} (user id: {CurrentUserId})");
  }

  /// <summary>
  /// Tests whether the current user has all given permissions to the given model identified by the given model or
  /// project or filter ids. Combinations of ids can also be used, then the permissions are checked
  /// in the given order. If not an exception is thrown. (Prefer this over the Boolean method in newer code.)
  /// </summary>
  /// <param name="requestedAccessesOrig">The permissions requested.</param>
  /// <param name="ids">The model ids instance of ModelViewId.</param>
  public void CheckUserPermissionForModel(IEnumerable<PermissionType> requestedAccessesOrig, ModelViewId ids)
  {
    var requestedAccesses = requestedAccessesOrig.ToList();
    if (!UserHasPermissionForModel(requestedAccesses, ids))
      throw UnauthorizedAccess.Make(
        $"User doesn't have permissions {string.Join(", ", requestedAccesses)} to model {ids} (user id: {CurrentUserId})");
  }

  /// <summary>
  /// Tests whether the current user has the given global permissions.
  /// </summary>
  /// <param name="requestedAccesses">The permissions requested.</param>
  public bool UserHasGlobalPermission(IEnumerable<PermissionType> requestedAccesses)
  {
    return GetUserGlobalPermissions().IsSupersetOf(requestedAccesses);
  }

  /// <summary>
  /// Tests whether the current user has all given permissions to the filter with the given filter id.
  /// </summary>
  /// <param name="requestedAccesses">The permissions requested.</param>
  /// <param name="filterId">The Id of the filter.</param>
  public bool UserHasPermissionForFilter(IEnumerable<PermissionType> requestedAccesses, long filterId)
  {
    return UserHasPermissionForModel(requestedAccesses, ModelViewId.CreateForFilter(filterId));
  }

  /// <summary>
  /// Tests whether the current user has all given permissions to the model with the given model id.
  /// </summary>
  /// <param name="requestedAccesses">The permissions requested.</param>
  /// <param name="modelId">The Id of the model.</param>
  public bool UserHasPermissionForModel(IEnumerable<PermissionType> requestedAccesses, long modelId)
  {
    return UserHasPermissionForModel(requestedAccesses, ModelViewId.CreateForModel(modelId));
  }

  /// <summary>
  /// Tests whether the current user has all given permissions to the project with the given id.
  /// </summary>
  /// <param name="requestedAccesses">The permissions requested.</param>
  /// <param name="projectId">The Id of the project.</param>
  /// <returns>True if and only if the user has all given permissions.</returns>
  public bool UserHasPermissionForProject(IEnumerable<PermissionType> requestedAccesses, long projectId)
  {
    var userPermissions = GetUserPermissionsForProject(projectId);

    return userPermissions.IsSupersetOf(requestedAccesses);
  }

  /// <summary>
  /// Tests whether the current user has all given permissions to the given model identified by ids.
  /// This method should be used when writing to the database.
  /// </summary>
  /// <param name="requestedAccesses">The permissions requested.</param>
  /// <param name="ids">The ids of the model.</param>
  public bool UserHasPermissionForModel(IEnumerable<PermissionType> requestedAccesses, ModelViewId ids)
  {
    var userPermissions = GetUserPermissionsForModel(ids);

    return userPermissions.IsSupersetOf(requestedAccesses);
  }

  /// <summary>
  /// Gets the set of all permissions to the given model identified by ids.
  /// </summary>
  /// <param name="ids">The ids of the model.</param>
  /// <returns></returns>
  public HashSet<PermissionType> GetUserPermissionsForModel(ModelViewId ids)
  {
    return GetUserPermissionsImplementation(ids);
  }

  /// <summary>
  /// Gets the set of all global permissions (not project dependent) for the user.
  /// </summary>
  /// <returns></returns>
  public HashSet<PermissionType> GetUserGlobalPermissions()
  {
    return GetUserPermissionsImplementation(null);
  }

  /// <summary>
  /// Gets the set of and permissions to the project with the given id.
  /// </summary>
  /// <returns></returns>
  public HashSet<PermissionType> GetUserPermissionsForProject(long projectId)
  {
    return GetUserPermissionsImplementation(ModelViewId.CreateForProject(projectId));
  }

  /// <summary>
  /// Gets the set of and permissions to the model with the given id.
  /// </summary>
  /// <returns></returns>
  public HashSet<PermissionType> GetUserPermissionsForModel(long modelId)
  {
    return GetUserPermissionsImplementation(ModelViewId.CreateForModel(modelId));
  }

  /// <summary>
  /// Tests whether the user has all given global permissions. If not, an exception is thrown.
  /// </summary>
  /// <param name="requestedAccessesOrig">The permissions the user needs to have.</param>
  public void CheckGlobalUserPermission(IEnumerable<PermissionType> requestedAccessesOrig)
  {
    var userPermissions = GetUserPermissionsImplementation(null);

    var requestedAccesses = requestedAccessesOrig.ToList();
    if (!userPermissions.IsSupersetOf(requestedAccesses))
      throw UnauthorizedAccess.Make(
        $"User doesn't have global permissions {string.Join(", ", requestedAccesses)} (user id: {CurrentUserId})");
  }

  /// <summary>
  /// Tests whether the user has permissions to move or copy the given projects to the given target project.
  /// If not, an exception is thrown. Use this method in the database touching methods.
  /// </summary>
  /// <param name="sources">The projects related to the move or copy operation. Permission for source folder
  ///                      or ability to write it is checked if it is different from the target folder.</param>
  /// <param name="target">The target folder to move or copy the project to. Null means that the project should
  /// be moved or copied to the root.</param>
  public void CheckProjectMovePermissions(long? target, params Project[] sources)
  {
    // Check the access rights on the target
    if (target != null)
      CheckUserPermissionForProject(new[] {PermissionType.OpenModel}, (long)target);

    var needGlobalFolderWrite = false;
    foreach (var project in sources)
    {
      // Check the move (or copy) right in the source folder where applicable
      if (project.ParentProjectId != null)
        CheckUserPermissionForProject(new[] { PermissionType.OpenModel }, (long) project.ParentProjectId);

      // A project that stays in its own folder needs no further rights. Only a real move or copy
      // into another folder needs CreateProject on the project and the global WriteOperations.
      if (project.ParentProjectId == target) // if the projects are equal, then there is no project move
        continue;

      CheckUserPermissionForProject(new[] { PermissionType.CreateProject }, project.Id);
      needGlobalFolderWrite = true;
    }

    // If projects were moved between folders different from ones in source and target,
    // then a super right is needed.
    if (needGlobalFolderWrite)
      CheckGlobalUserPermission(new[] { PermissionType.WriteOperations });
  }

  /// <summary>
  /// Get a set of all permissions to the given project or global ones if NOT given.
  /// </summary>
  /// <remarks>
  /// This is necessary since nowadays project and global permissions are mixed to one
  /// table, and the track is lost when simply parsed to a HashSet. It can be then
  /// impossible to justify the origin of a specific permission.
  /// </remarks>
  /// <param name="ids">The ids of project and/or model</param>
  /// <returns></returns>
  private HashSet<PermissionType> GetUserPermissionsImplementation(ModelViewId ids)
  {
    // If the the given ids is nothing => global permissions
    if (ids == null || ids.IsEmpty)
      return GetPermissionsForProject(0);
    
    // Get now the set of project ids the ids represents, and test if access is valid
    if (ProcessPermissionTypes(ids, out var projectIds) || projectIds.Length == 0)
      return new HashSet<PermissionType>();

    // Put first project permissions to the result and intersect rest
    var result = GetPermissionsForProject(projectIds[0] ?? 0);
    // Permissions across several projects are intersected, so the result holds only what the user
    // has in every project. Example: {OpenModel, CreateProject} in one and {OpenModel} in another
    // gives {OpenModel}.
    projectIds.Skip(1).Each(projectId => {
      var permForProjectId = GetPermissionsForProject(projectId ?? 0);
      result.IntersectWith(permForProjectId);
    });

    return result;
  }

  /// <summary>
  /// Check the given permission requests for validity and find the set of projects, which should
  /// be queried for permissions.
  /// </summary>
  /// <param name="ids">The ids array.</param>
  /// <param name="resultProjectIds">The resulting project ids, where permissions should be queried.</param>
  /// <returns>True, if returned that it isn't valid request, otherwise false.</returns>
  private bool ProcessPermissionTypes(ModelViewId ids, out long?[] resultProjectIds)
  {
    resultProjectIds = null;

    // Determine projectId respect to modelId or filterId given, if exists
    long? projectIdByModelViewId = null, projectIdByModelId = null;

    if (ids != null && ids.ViewId != null)
    {
      // Test project access rights when filterId is given
      var modelIds = Core.GetIdsByFilterId(ids.ViewId ?? 0);
      // Without a model id for the filter, the project is resolved by querying the filter id
      // itself. A result that is missing or has no project rejects the request. On other metadata
      // databases than SQL Server GetIdsByFilterId has read the filter through the metadata context
      // already, so there is no such filter.
      if (modelIds.ModelId == null)
      {
        if (!SqlCore.IsSqlServerMetadataDatabase)
          return true;
        var filterCore = Core.GetIdsForModels(new long[] {ids.ViewId ?? 0}, ModelType.BaseModel,
          GenericModel.SetIdTypeToParameters(GenericModel.IdType.Filter)).FirstOrDefault();
        // Actually, should never enter here, since by definition filter should have modelViewId
        if (filterCore == null || filterCore.ProjectId == null ||
            filterCore.ViewId != ids.ViewId)
          return true;
        projectIdByModelViewId = filterCore.ProjectId.Value;
      }
      else
      {
        var flags = GetModelFlags(modelIds.ModelId.Value);
        // && binds tighter than ||, so access is refused when the flags are missing, or when the
        // model is deleted and the user lacks access to deleted models.
        if (flags == null || (flags.Value & FlagsType.Deleted) == FlagsType.Deleted && !UserHasAccessToDeletedModels())
          return true;

        if (modelIds.ProjectId == null)
          return true;
        projectIdByModelViewId = modelIds.ProjectId;
      }
    }

    if (ids != null && ids.ModelId != null)
    {
      var flags = GetModelFlags(ids.ModelId.Value);
      if (flags == null || (flags.Value & FlagsType.Deleted) == FlagsType.Deleted && !UserHasAccessToDeletedModels())
        return true;

      // If the direct project lookup gives null, the project is read from the model info. Indexing
      // [0] throws when that returns nothing.
      projectIdByModelId = Core.GetProjectIdByModelId(ids.ModelId.Value) ??
                           Core.GetIdsForModels(new[] {ids.ModelId.Value}).ToArray()[0].ProjectId;
    }

    // Null ids are dropped and duplicates removed, so a filter and a model in the same project
    // query that project once. If no id yields a project the array is empty and the caller returns
    // no permissions.
    resultProjectIds = new long?[] {projectIdByModelViewId, projectIdByModelId, ids?.ProjectId}.
      Where(id => id.HasValue).Distinct().ToArray();
    return false;
  }

  /// <summary>
  /// Get the permission set regarding the given project id
  /// </summary>
  /// <param name="projectId">The project's id</param>
  private HashSet<PermissionType> GetPermissionsForProject(long projectId)
  {
    // Test and get current session
    var session = GetCurrentSession();
    if (session == null)
      return new HashSet<PermissionType>();

    // Project id -1 stands for the special root and always grants OpenModel alone, without asking
    // the core.
    if (projectId == -1) // Special root project
      return new HashSet<PermissionType>() { PermissionType.OpenModel };

    // Built-in sessions take their permissions from the session itself, not from the user tables.
    if (session.IsBuiltInSession)
      return session.GetPermissionsForBuiltInSession(projectId);

    // The core is called with user id 0 when the session has no user.
    return new HashSet<PermissionType>(Core.GetPermissionsForUser(session.UserId ?? 0, projectId));
  }

  /// <summary>
  /// Logs the current user (or user with given session id) off. By default implementation does
  /// core.EndSession.
  /// </summary>
  /// <param name="sessionId">The session id.</param>
  /// <param name="userIpAddress">The user IP address</param>
  /// <param name="builtInSession"> The session, for which the operation is to be performed, if built-in session identification is used</param>
  /// <param name="caller">Where the session was logged off (for logging only)</param>
  public virtual void LogOff(string sessionId, string userIpAddress, Session builtInSession = null, [CallerMemberName] string caller = null)
  {
    Core.EndSession(sessionId, userIpAddress);
  }

  /// <summary>
  /// Initialize the session manager, handling session and sets the current session if
  /// appropriate. Nothing is done (and always true is returned) if the session has been
  /// initialized already.
  /// </summary>
  /// <param name="core">The core related to this session manager</param>
  /// <param name="userId">The user id to try to start a new session, or an already started session id
  /// in form of a string</param>
  /// <param name="sessionId">If the user id is not given, sets an existing session, to be checked.</param>
  /// <param name="userIpAddress">The user IP address</param>
  /// <param name="errorString">On success, an empty string, otherwise an error message</param>
  /// <returns>True, if session successfully started, otherwise false</returns>
  public virtual bool InitializeSessionManager(ICoreInterface core, int? userId, string sessionId,
    string userIpAddress, out string errorString)
  {
    Core = core;
    errorString = "";

    if (_periodicDatabaseUpdaterWorkerTimer == null)
    {
      // The periodic updater runs only for an InMemoryCore, because PeriodicDatabaseUpdater casts
      // Core to that type. The first run comes after PeriodicDatabaseUpdateInterval seconds, so 10
      // gives 10000 ms. The check on null keeps repeated initialization from creating a second
      // timer.
      _periodicDatabaseUpdaterWorkerTimer = core is InMemoryCore
        ? new Timer(PeriodicDatabaseUpdater, null, PeriodicDatabaseUpdateInterval * 1000, -1)
        : null;
    }

    return true; // If implemented properly, returns true only when session successfully initialized
  }

     
  /// <summary>
  /// Tests if user has super rights to access and restore deleted models
  /// </summary>
  public bool UserHasAccessToDeletedModels() 
  { 
    return UserHasGlobalPermission(new[] {PermissionType.OpenModel});
  }

  /// <summary>
  /// Tests if user has super rights to access and restore deleted projects
  /// </summary>
  public bool UserHasAccessToDeletedProjects()
  {
    return UserHasGlobalPermission(new[] {PermissionType.OpenModel});
  }
  public void CheckUserPermissionForUserGroupManagement(
    IEnumerable<int> groupIds, IEnumerable<int> userIdsOrig)
  {
    if (UserHasGlobalPermission(new[] {PermissionType.AdministrateUsers}))
      return;

    var currentUserInfo = CurrentUser ?? throw UnauthorizedAccess.Make("User not found");

    var userIds = userIdsOrig.ToArray();
    var groupIdsArray = groupIds.Distinct().ToArray();
    var uniqueUserIds = userIds.Distinct().ToArray();

    // Test for groups
    if (currentUserInfo.InUserGroups.GetUsersWithRole(User.GroupRole.Administrator)
          .Intersect(groupIdsArray).Count() != groupIdsArray.Length)
      throw UnauthorizedAccess.Make($"User doesn't have permissions (user id: {CurrentUserId})");

    // Test for users
    // Search user ids with exactly the same ids as requested - otherwise false
    var userInfo = Core.GetUsers(userIds).Select(item => item.IdAsInteger);

    // Each requested user must exist. The error lists the users that were found, not the ones that
    // are missing.
    var userIdsToSet = userInfo.Intersect(uniqueUserIds).ToList();
    if (userIdsToSet.Count != uniqueUserIds.Length)
      throw UnauthorizedAccess.Make(
        $"User doesn't have permissions to users {string.Join(", ", userIdsToSet)} (user id: {CurrentUserId})");
  }

  public void CheckUserPermissionForUserRoleManagement(IEnumerable<long[]> settingsOrig, bool removeRoles)
  {
    if (UserHasGlobalPermission(new[] { PermissionType.AdministrateUsers }))
      return;
    var settings = settingsOrig.ToList();

    var userIds = settings.Select(item => (int) item[0]).Distinct().ToArray();
    var projectIds = settings.Select(item => item[1]).Distinct().
      ToDictionary(key => key, item => new HashSet<int>(GetUserPermissionsForProject(item).Select(
        permission => (int) permission)));
    var userRoleInformation = Core.GetUserRoles().ToDictionary(key => key.Id, item => item.Permissions);
    
    // The loop throws on the first setting whose project lacks AdministrateUsers, so it runs at
    // most once. Each item is {userId, projectId, roleId}.
    foreach (var item in settings.Where(item => !projectIds[item[1]].Contains((int)PermissionType.AdministrateUsers)))
      throw UnauthorizedAccess.Make(
        $"User doesn't have permissions {PermissionType.AdministrateUsers} to role management (user id: {CurrentUserId})");

    // A role granting more than the caller holds in that project is refused. The lookup by role id
    // throws KeyNotFoundException for an unknown role.
    foreach (var item in settings.Where(item => !projectIds[item[1]].IsSupersetOf(userRoleInformation[item[2]])))
      throw UnauthorizedAccess.Make($"User doesn't have permissions (user id: {CurrentUserId})");

    // Search user ids with exactly the same ids as requested - otherwise false
    var userInfo = Core.GetUsers(userIds).Select(item => item.IdAsInteger).ToArray();

    var userIdsToSet = userInfo;
    var uniqueUserIds = userIds.ToArray();
    if (userIdsToSet.Intersect(uniqueUserIds).Count() != uniqueUserIds.Length)
      throw UnauthorizedAccess.Make(
        $"User doesn't have permissions to users {string.Join(", ", uniqueUserIds.Except(userIdsToSet))} (user id: {CurrentUserId})");
  }

  /// <summary>
  /// Tests if user has super rights or given login or group id is in the list of user/group
  /// 
  /// </summary>
  /// <param name="userId">The user login id</param>
  /// <param name="isGroup">The flag to determine whether id given is for group or not. Note, that if the group id 
  /// given per id...</param>
  /// <param name="groupIds">...group id Given, it is also tested, if request is valid for those groups.</param>
  public void CheckUserPermissionForUserModification(int? userId, bool isGroup, int[] groupIds)
  {
    if (!UserHasPermissionForUserModification(userId, isGroup, groupIds))
      throw UnauthorizedAccess.Make($"User {userId} doesn't have permissions for user modification (user id: {CurrentUserId})");
  }
  
  /// <summary>
  /// Tests if user has super rights or given login or group id is in the list of user/group
  /// 
  /// </summary>
  /// <param name="userId">The user login id</param>
  /// <param name="isGroup">The flag to determine whether id given is for group or not. Note, that if the group id 
  /// given per id...</param>
  /// <param name="groupIds">...group id Given, it is also tested, if request is valid for those groups.</param>
  public bool UserHasPermissionForUserModification(int? userId, bool isGroup, int[] groupIds = null)
  {
    var currentUserId = CurrentUserId;

    // idea 1: user can modefy her or his own info.
    if (userId == currentUserId)
      return true;
    
    // idea2: if super rights, anything is possible
    if (UserHasGlobalPermission(new[] { PermissionType.AdministrateUsers }))
      return true;
    int[] idArray;

    if (userId != null)
    {
      // Both users are fetched in one call. Modification is allowed only when the target is a
      // group that the current user administers.
      var users = Core.GetUsers(new[] { (int)userId, currentUserId }).ToList();
      var userInfo = users.FirstOrDefault(item => item.IdAsInteger != currentUserId);
      var currentUserInfo = users.FirstOrDefault(item => item.IdAsInteger == currentUserId);

      return userInfo != null && currentUserInfo != null && (userInfo.IsGroup &&
             userInfo.GroupMembers.GetUsersWithRole(User.GroupRole.Administrator).Contains(currentUserId));
    }

    // Accept group to group modifications.
    if (isGroup && UserHasGlobalPermission(new[] { PermissionType.WriteOperations }))
      return true;

    idArray = (groupIds ?? Enumerable.Empty<int>()).Distinct().ToArray();
    // An empty group list is always refused for a user who is not an administrator.
    if (idArray.Length == 0) // Application administrator forgot something...
      return false;
    
    // All given groups must be administered by the current user
    if (Core.GetUsers(groupIds).Where(item => item.GroupMembers.GetUsersWithRole(User.GroupRole.Administrator).
      Contains(currentUserId)).ToArray().Length == idArray.Length)
    {
      return true;
    }
    return false;
  }

  /// <summary>
  /// Returns the <see cref="User"/> object for the user currently logged in to this session or
  /// null, if no user has been logged in.
  /// </summary>
  public User CurrentUser
  {
    get
    {
      var userId = CurrentUserId;
      if (userId == 0)
        return null;

      // First() throws if the core returns no user for a nonzero id.
      return Core.GetUsers(new List<int>{userId}, new Dictionary<string, string>()
      {
        { "IncludeRoles", bool.TrueString }
      }).First();
    }
  }


  #region ISecurity implementation

  /// <summary>
  /// The method is called after each CoreInterface call if a session has been initialized. It is used to
  /// perform any abort actions in some server implementations.
  /// </summary>
  public virtual void OnCoreInterfaceCallFinished()
  {
  }

  /// <summary>
  /// It should be called when model permissions are changed. This method was added for the model operations handling.
  /// </summary>
  /// <param name="modelId"></param>
  public virtual void OnModelPermissionsChanged(long modelId)
  {
    // The whole flag cache is cleared, not only this model, because flags are cached per model
    // with no link between entries.
    lock (_modelFlagCacheLock)
    {
      _modelFlagCache.Clear();
    }

    Core.ClearModelCache(modelId);
  }

  /// <summary>
  /// It should be called when model and folder permissions are changed. This method was added for 
  /// the model operations handling.
  /// </summary>
  public virtual void OnProjectPermissionsChanged(long projectId)
  {
    Core.ClearProjectCache(projectId);
    Core.ClearPermissionCache(null, projectId);
  }

  /// <summary>
  /// It should be called when user permissions are changed. This method was added for 
  /// the model operations handling.
  /// </summary>
  public virtual void OnUserPermissionsChanged(int userId)
  {
    Core.ClearPermissionCache(userId);
  }

  /// <summary>
  /// Dictionary for parameter strings that depend on the client being used. These are set by client-layer
  /// (e.g ServiceHelper).
  /// </summary>
  private static readonly Dictionary<string, Dictionary<string, object>> ClientParameters
    = new Dictionary<string, Dictionary<string, object>>();

  public static Dictionary<string, object> GetClientParameters(
    string parameterSetName, bool returnNullIfNotExist = false)
  {
    // The dictionary is shared and not locked, so concurrent SetClientParameters calls are not
    // synchronized with readers.
    if (ClientParameters != null &&
        ClientParameters.TryGetValue(parameterSetName, out var dictionary))
      return dictionary;
    // By default a new empty dictionary is returned, and changes to it are not stored.
    return returnNullIfNotExist ? null : new Dictionary<string, object>();
  }

  public static void SetClientParameters(
    string parameterSetName, Dictionary<string, object> parameters)
  {
    ClientParameters[parameterSetName] = parameters;
  }

  /// <summary>
  /// Start check if specific session name (like, ServerId) has started a script (built-in script), 
  /// and if ok, starts the given operation. Only applicable for in memory core.
  /// </summary>
  /// <param name="inMemoryCore">In memory core</param>
  /// <param name="ids">Identifier of model or other object the operation is connected to</param>
  /// <param name="operationFunction">The function to be executed</param>
  /// <param name="sessionName">Identifier for the session</param>
  /// <param name="operationName">Name of the operation shown for the user</param>
  /// <param name="additionalData">Structured data parameters (the format should comply with JavaScriptSerializer)</param>
  public virtual void StartBuiltInSessionOperation(
    InMemoryCore inMemoryCore, ModelViewId ids, Action operationFunction, string sessionName,
    string operationName, object additionalData)
  {
    // The wrapper is disposed after the catch blocks have rethrown, so OnException is always
    // called before disposal.
    using var operation = new ComplexOperationWrapper(
      new CoreClient(CurrentSession, inMemoryCore),
      ids, operationName, additionalData);

    try
    {
      operationFunction();
    }
    catch (ThreadInterruptedException ex)
    {
      // An interrupt or abort is logged as a user action and rethrown. Any other exception is
      // logged as an unknown error along with its details.
      Log.WriteLogEntry($"{operationName} aborted. {ex.Message}", ErrorCode.User, null, nameof(StartBuiltInSessionOperation));
      operation.OnException(ex);
      throw;
    }
    catch (FaultException<OperationAborted> ex)
    {
      Log.WriteLogEntry($"{operationName} aborted. {ex.Message}", ErrorCode.User, null, nameof(StartBuiltInSessionOperation));
      operation.OnException(ex);
      throw;
    }
    catch (Exception ex)
    {
      Log.WriteLogEntry($"{operationName} failed", ErrorCode.UnknownError);
      Log.WriteLogEntryForException(ex);
      operation.OnException(ex);
      throw;
    }
  }

  /// <summary>
  /// Called when sessions have finished since they were no longer alive in periodic database update.
  /// Sessions without heartbeats (for scripts which do not exist anymore) might die and no session log completes are
  /// written by those, thus this method handles the finalization for those sessions.
  /// </summary>
  /// <param name="sessionIds">Session ids which have died</param>
  public virtual void OnSessionsFinished(IEnumerable<string> sessionIds)
  {
    // intentionally no default implementation, this is called always after PeriodicDatabaseUpdate is called.
  }

  #endregion

  private readonly object _scriptHeartbeatLock = new object();
  private HashSet<long> _scriptHeartbeats = new HashSet<long>();

  private void PeriodicDatabaseUpdater(object stateInfo)
  {
    // get currently existing script ids
    HashSet<long> scriptHeartbeats;
    lock (_scriptHeartbeatLock)
    {
      // The set is swapped rather than copied, so heartbeats that arrive during the database
      // update go into the fresh set for the next run and are not lost.
      scriptHeartbeats = _scriptHeartbeats;
      _scriptHeartbeats = new HashSet<long>();
    }

    if (EnablePeriodicDatabaseUpdates)
    {
      try
      {
        List<Tuple<Guid, int>> expiredSessions = null;

        // The heartbeats taken above are dropped even if this update fails, because the exception
        // is only logged.
        PaContext.OperationWrapper(Core.ConnectionString, context =>
        {
          expiredSessions = context.PeriodicDatabaseUpdate((InMemoryCore)Core,
            MaxTimeScriptAliveWithoutHeartbeat, scriptHeartbeats);
        }, nameof(PeriodicDatabaseUpdater), 1000);

        // Item1 of each expired tuple is passed on as the session id string; OnSessionsFinished is
        // called only when the update returned a list.
        if (expiredSessions != null)
          OnSessionsFinished(expiredSessions.Select(item => item.Item1.ToString()));
      }
      catch (Exception ex)
      {
        Log.WriteLogEntryForException(ex);
      }
    }

    // NOTE! Timer.Change() is used instead of Timer(long dueTime, long period) because the network and database
    //       congestion could cause the Timer and Database updater tasks to start accumulating (eg. dueTime would be 0)
    _periodicDatabaseUpdaterWorkerTimer?.Change(PeriodicDatabaseUpdateInterval * 1000, -1);
  }

  /// <summary>
  /// Called by core when it's disposed
  /// </summary>
  public void OnCoreDisposed()
  {
    StopPeriodicDatabaseUpdater();
  }

  private void StopPeriodicDatabaseUpdater()
  {
    // Dispose stops further callbacks, but a callback already running may still finish.
    _periodicDatabaseUpdaterWorkerTimer?.Dispose();
    _periodicDatabaseUpdaterWorkerTimer = null;
  }

  /// <summary>
  /// This is called handling local core about time-to-time to advise SessionManager...
  /// </summary>
  public virtual void ClearCache()
  {
  }

  /// <summary>
  /// Tests whether the current user has all needed permission to:
  /// * do read/write operations to an expression script (writeOperation as True/False) in the project which ID is given or
  /// * do read/write operations to an expression script (writeOperation as True/False) not tied to a project ID if the ID is not given.
  /// </summary>
  /// <param name="writeOperation">True if write operation will be performed</param>
  /// <param name="projectId">Project ID. If not given, then there is no project to be tested for the current user</param>
  public bool UserHasPermissionForExpressionScript(bool writeOperation, long? projectId)
  {
    if (projectId == null)
    {
      // Without a project, both reading and writing need the global CreateAnyScript permission.
      return UserHasGlobalPermission(new[] { PermissionType.CreateAnyScript });
    }

    // If the operation is a write operation, then CreateAnyScript rights are needed
    var globalIfWrite = new[] { writeOperation ? PermissionType.CreateAnyScript : PermissionType.OpenModel };

    // Test for folder project
    return UserHasPermissionForProject(globalIfWrite, (long) projectId);
  }

  /// <summary>
  /// Tests whether the current user has all needed permission to perform a specific read or write operation to an expression script
  /// in the project which ID is given to method CheckUserPermissionForExpressionScript.
  /// </summary>
  /// <param name="writeOperation">True if write operation will be performed</param>
  /// <param name="projectId">The Id of the project. If not given, then there is no project to be tested for the current user</param>
  public void CheckUserPermissionForExpressionScript(bool writeOperation, long? projectId)
  {
    if (UserHasPermissionForExpressionScript(writeOperation, projectId))
      return;

    var action = writeOperation ? "write"
      : "read";
    var projectString = projectId != null ? $"in project with id={projectId} "
      : "";

    throw UnauthorizedAccess.Make($"User doesn't have permissions for {action} operation with the expression script {projectString}(user id: {CurrentUserId})");
  }

  /// <summary>
  /// Script IDs which are to be sent to the heartbeat in the next periodic database update.
  /// </summary>
  public void ScriptHeartbeat(long scriptId)
  {
    lock (_scriptHeartbeatLock)
    {
      // The id is only collected here and sent with the next periodic update. Duplicates within
      // one interval collapse into one entry.
      _scriptHeartbeats.Add(scriptId);
    }
  }

  /// <summary>
  /// Checks if set of roles is appropriate. No roles to test or not global roles to be removed (unlimited to any user) are accepted.
  /// </summary>
  /// <param name="roles">Array of roles</param>
  /// <param name="removeRole">If roles are removed</param>
  /// <exception cref="UnsupportedOperationException">Unsupported operation, if role does not exist, if global role is given as project specific or vice versa</exception>
  public void CheckIfRolesAreAppropriate(List<long[]> roles, bool removeRole)
  {
    if (roles.Count == 0)
      return;

    // Roles to be tested are found from here
    var actualRoles = Core.GetUserRoles().ToList();
    foreach (var item in roles)
    {
      var (userId, projectId, roleId) = (item[0], item[1], item[2]);

      var actualRole = actualRoles.Find(item => item.Id == roleId);

      // If you are trying to remove rights from yourself, then should receive a warning instead
      if (removeRole)
      {
        // Only removing role 1 as a global role from oneself is blocked. Other removals are
        // accepted without checks, even for roles that do not exist.
        if (actualRole != null && projectId == 0 && actualRole.IsGlobalRole && userId == CurrentUserId && roleId == 1)
          throw UnauthorizedAccess.Make($"Users cannot remove own Administrator global role. UserId: {CurrentUserId}", ExceptionCodes.RemoveRoleWhenLastAccessRights);
      }
      else
      {
        if (actualRole == null)
          throw UnsupportedOperation.Make($"Role with id {roleId} does not exist.");
        // A role that is not a project role may only be assigned with project id 0, and a role
        // that is not global may only be assigned with a nonzero project.
        if (!actualRole.IsProjectRole && projectId != 0)
          throw UnsupportedOperation.Make($"Global role with id {roleId} cannot be assigned as project-specific (to project with id {projectId}).");
        if (!actualRole.IsGlobalRole && projectId == 0)
          throw UnsupportedOperation.Make($"Project-specific role with id {roleId} cannot be assigned as global.");
      }
    }
  }

  /// <summary>
  /// Initializes built-in session by creating session and settings the current session
  /// </summary>
  /// <param name="sessionName">Session name</param>
  /// <param name="builtInProjectPermissions">Determines project ids, which permissions are directly given to user. Needed for directly reading models.
  /// If for one of the given roles, builtInProjectPermissions is given, then these permissions apply.</param>
  public Session InitializeForBuiltInSession(string sessionName,
    Dictionary<long, HashSet<PermissionType>> builtInProjectPermissions)
  {
    // Create session in database
    var sessionId = "";
    using (var paContext = PaContext.CreateContextForConnectionString(Core.ConnectionString))
    {
      var additionalData = GetAdditionalData(new Dictionary<string, string>());
      var version = additionalData["ServerVersion"];
      var modelData = Utils.GetAdditionalDataString(additionalData);
      // The server version is passed for both version arguments, and the session name is prefixed
      // to the additional data, separated by a colon.
      sessionId = paContext.CreateSystemSession(version, version, sessionName + ":" + modelData).ToString();
    }

    // The new built-in session has no user id, so CurrentUserId returns 0 for it.
    var newSession = Session.InitializeForBuiltInSession(null, sessionName, sessionId, builtInProjectPermissions);

    // Set the current session so it's available later
    CurrentSession = newSession;
    return newSession;
  }
}
