/*
 * Tracks the caller's current session and answers permission questions for it. In this base class
 * GetCurrentSession returns null and SetCurrentSession does nothing, so a subclass has to supply
 * session storage; otherwise every session-dependent member takes its no-session path. Permission
 * checks resolve a ModelViewId to one or more project ids through Core and its ViewCache, fetch
 * the user's permissions for each project and intersect them; a null or empty id means global
 * permissions, read as project 0. InitializeSessionManager must run first, because it sets Core,
 * which nearly every lookup uses. Model flags are cached per instance under a lock, while client
 * parameter sets live in a static dictionary shared by all instances.
 */
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.CoreObject.Model;
using Selvano.ProcessAnalyzer.Service.Client;
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Selvano.ProcessAnalyzer.Common
{
    public class SessionManager : ISessionManagerBase
    {

        /// <summary>
        /// The getter throws UnauthorizedAccess when there is no session, unlike the properties
        /// below, which return defaults. The setter only forwards to SetCurrentSession.
        /// </summary>
        public Session CurrentSession {
          get {
            Session retVal = GetCurrentSession();
            if (retVal == null)
              throw UnauthorizedAccess.Make();
            return retVal;
          }
          set {
            SetCurrentSession(value);
          }
        }

        public bool CurrentSessionExists() {
          return GetCurrentSession() != null;
        }

        public string CurrentSessionId {
          get {
            Session retVal = GetCurrentSession();
            if (retVal == null)
              return null;
            return retVal.Id;
          }
        }

        public string CurrentServerSessionId {
          get {
            Session retVal = GetCurrentSession();
            if (retVal == null)
              return null;
            return retVal.ServerId;
          }
        }

        /// <summary>
        /// Returns 0 both when there is no session and when the session has no UserId. CurrentUser
        /// treats 0 as "no user".
        /// </summary>
        public int CurrentUserId {
          get {
            Session retVal = GetCurrentSession();
            if (retVal == null)
              return 0;
            return retVal.UserId.GetValueOrDefault();
          }
        }

        public string CurrentUserIpAddress {
          get {
            Session retVal = GetCurrentSession();
            if (retVal == null)
              return "<unknown>";
            return retVal.UserIpAddress;
          }
        }

        public long? CurrentOperationId {
          get {
            Session retVal = GetCurrentSession();
            if (retVal == null)
              return null;
            return retVal.OperationId;
          }
        }

        /// <summary>
        /// Checks the open connection and session existence before reading CurrentSession, so this
        /// static property never reaches the throwing getter. It reads through Instance, not
        /// through a particular object.
        /// </summary>
        public static string CurrentUserName {
          get {
            if (!CoreInterface.IsConnectionOpen || !Instance.CurrentSessionExists())
              return "<no active login>";
            return Instance.CurrentSession.LogOnName;
          }
        }

        /// <summary>
        /// True when the runtime type is MultiThreadedSessionManager or derives from it, and false
        /// for every other manager.
        /// </summary>
        public bool IsAllowedRunInBackground {
          get {
            return (this is MultiThreadedSessionManager);
          }
        }

        public bool IsAllowedClientSideImport {
          get {
            Session cs = GetCurrentSession();
            if (cs == null)
              return false;
            return cs.ClientSideImportAllowed;
          }
        }

        public ICoreInterface Core { get; private set; }

        private readonly object modelFlagCacheLock = new object();
        /// <summary>
        /// Holds null as well as real flags, so a model with no flags is not fetched again. Reads
        /// and writes go through modelFlagCacheLock. OnModelPermissionsChanged empties it.
        /// </summary>
        private readonly Dictionary<long, FlagsType?> modelFlagCache = new Dictionary<long, FlagsType?>();
        /// <summary>
        /// Static, so every SessionManager and thread shares these sets. The accessors below use no
        /// lock.
        /// </summary>
        private static Dictionary<string, Dictionary<string, object>> ClientParameters { get; set; }

        static SessionManager() {
            ClientParameters = new Dictionary<string, Dictionary<string, object>>();
        }

        /// <summary>
        /// The lock is released during the Core call. Two threads missing the same id may both call
        /// Core, and the later write replaces the earlier one.
        /// </summary>
        private FlagsType? GetModelFlags(long modelId) {
            FlagsType? retVal;
            lock (this.modelFlagCacheLock) {
                if (this.modelFlagCache.TryGetValue(modelId, out retVal)) {
                    return retVal;
                }
            }
            retVal = this.Core.GetModelFlags(modelId);
            lock (this.modelFlagCacheLock) {
                this.modelFlagCache[modelId] = retVal;
            }
            return retVal;
        }

        private void CacheFlagsForModels(IEnumerable<long> modelIds) {
            // Materializes the input once so the filter below does not enumerate a lazy sequence
            // again.
            IList<long> inputIds = modelIds as IList<long> ?? modelIds.ToList();
            IEnumerable<long> remainingIds;
            lock (this.modelFlagCacheLock) {
                // Where is lazy, so the filter is materialized here, inside the lock.
                remainingIds = inputIds.Where(item => !this.modelFlagCache.ContainsKey(item)).ToList();
            }
            IList<long> idList = remainingIds as IList<long> ?? remainingIds.ToList();
            // Makes one batch call for every uncached id. Ids that are absent from the returned
            // dictionary are cached as null below, so they are not requested again.
            IDictionary<long, FlagsType> remainingFlags = this.Core.GetModelFlags(idList);
            lock (this.modelFlagCacheLock) {
                foreach (long modelId in idList) {
                    FlagsType tmpFlags;
                    if (remainingFlags.TryGetValue(modelId, out tmpFlags)) {
                        this.modelFlagCache[modelId] = tmpFlags;
                    } else {
                        this.modelFlagCache[modelId] = null;
                    }
                }
            }
        }

        /// <summary>
        /// Fills the flag cache for many models in one batch and requests the user's permissions
        /// for their projects. It does nothing when there is no session. The result of
        /// GetPermissionsForUser is not used here.
        /// </summary>
        public void CacheUserPermissionsForModels(IEnumerable<long> modelIds) {
            Session s = this.GetCurrentSession();
            if (s == null)
                return;

            IList<long> list = modelIds as IList<long> ?? modelIds.ToList();
            CacheFlagsForModels(list);
            // Takes the Value of each entry ViewCache returns for the models. The query is
            // deferred, so Any() and the call below each enumerate it.
            IEnumerable<long> remainingProjectIds =
                from item in this.Core.ViewCache.GetProjectIdsForModelIds(list)
                select item.Value;
            if (remainingProjectIds.Any()) {
                this.Core.GetPermissionsForUser(s.UserId.GetValueOrDefault(), remainingProjectIds);
            }
        }

        /// <summary>
        /// The finalizer calls Dispose(false). Dispose(bool) is empty here, so any cleanup belongs
        /// in an override of it.
        /// </summary>
        ~SessionManager() {
            this.Dispose(false);
        }

        public void Dispose() {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {

        }

        /// <summary>
        /// Resolves through CoreInterface.Instance, so static members use the manager the core
        /// holds, which need not be this object.
        /// </summary>
        public static ISessionManager Instance {
            get {
                return CoreInterface.Instance.SessionManager;
            }
        }

        /// <summary>
        /// Copies parameters so the caller's dictionary is not changed. Client environment values
        /// are added only when isServer is false. ServerVersion is always overwritten with the
        /// executing assembly's version. Restricted entries are removed last, after everything has
        /// been added.
        /// </summary>
        protected Dictionary<string, string> GetAdditionalData(IDictionary<string, string> parameters, bool isServer = false) {
            Dictionary<string, string> retVal = (parameters == null) ? new Dictionary<string, string>() : new Dictionary<string, string>(parameters);
            if (!isServer)
                retVal.AddClientEnvironmentParameters();
            retVal["ServerVersion"] = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            return retVal.RemoveRestrictedParameters();
        }

        public virtual Session CreateSessionObject(int userId, string logOnName, string sessionId, string serverSessionId,
            string userIpAddress, bool clientSideImportAllowed, AuthenticationMethod authMethod = AuthenticationMethod.Password,
            Uri endpointAddress = null)
        {
            return new Session(userId, logOnName, sessionId, serverSessionId, userIpAddress,
                clientSideImportAllowed, authMethod, endpointAddress);
        }

        /// <summary>
        /// Delegates to Core with the fixed false argument. The out values come straight from Core.
        /// </summary>
        public bool ValidateLogOnPassword(string logOnName, string password, out bool isInActive, out int? userId, out string sessionId, out string message,
          out AuthenticationMethod authMethod, IDictionary<string, string> parameters = null) {
            return this.Core.ValidateLogOnPassword(logOnName, password, out isInActive, out userId, out sessionId, out message,
                out authMethod, false, parameters);
        }

        /// <summary>
        /// Returning null here makes CurrentSession throw and the other properties return their
        /// defaults until an override supplies a session.
        /// </summary>
        public virtual Session GetCurrentSession() {
            return null;
        }

        public virtual void CreateBackgroundSession(Session currentSession) {

        }

        public virtual void SetCurrentSession(Session session) {

        }

        public void CheckUserPermissionForModel(IEnumerable<PermissionType> requestedAccesses, long modelId) {
            CheckUserPermissionForModel(requestedAccesses, ModelViewId.CreateForModel(modelId));
        }

        public void CheckUserPermissionForFilter(IEnumerable<PermissionType> requestedAccesses, long filterId) {
            CheckUserPermission(requestedAccesses, ModelViewId.CreateForFilter(filterId));
        }

        public void CheckUserPermissionForProject(IEnumerable<PermissionType> requestedAccesses, long projectId) {
            if (!this.UserHasPermissionForProject(requestedAccesses, projectId))
                throw UnauthorizedAccess.Make();
        }

        public void CheckUserPermissionForModel(IEnumerable<PermissionType> requestedAccesses, ModelViewId ids) {
            if (!this.UserHasPermissionForModel(requestedAccesses, ids))
                throw UnauthorizedAccess.Make();
        }

        public bool UserHasGlobalPermission(IEnumerable<PermissionType> requestedAccesses) {
            return this.GetUserGlobalPermissions().IsSupersetOf(requestedAccesses);
        }

        public bool UserHasPermissionForFilter(IEnumerable<PermissionType> requestedAccesses, long filterId) {
            return this.UserHasPermissionForModel(requestedAccesses, ModelViewId.CreateForFilter(filterId));
        }

        public bool UserHasPermissionForModel(IEnumerable<PermissionType> requestedAccesses, long modelId) {
            return this.UserHasPermissionForModel(requestedAccesses, ModelViewId.CreateForModel(modelId));
        }

        public bool UserHasPermissionForProject(IEnumerable<PermissionType> requestedAccesses, long projectId) {
            return this.GetUserPermissionsForProject(projectId).IsSupersetOf(requestedAccesses);
        }

        public bool UserHasPermissionForModel(IEnumerable<PermissionType> requestedAccesses, ModelViewId ids) {
            return GetUserPermissionsForModel(ids).IsSupersetOf(requestedAccesses);
        }

        public HashSet<PermissionType> GetUserPermissionsForModel(ModelViewId ids) {
            return GetUserPermissionsImplementation(ids);
        }

        public HashSet<PermissionType> GetUserGlobalPermissions() {
            return GetUserPermissionsImplementation(null);
        }

        public HashSet<PermissionType> GetUserPermissionsForProject(long projectId) {
            return GetUserPermissionsImplementation(ModelViewId.CreateForProject(projectId));
        }

        public HashSet<PermissionType> GetUserPermissionsForModel(long modelId) {
            return GetUserPermissionsImplementation(ModelViewId.CreateForModel(modelId));
        }

        public void CheckGlobalUserPermission(IEnumerable<PermissionType> requestedAccesses) {
            this.CheckUserPermission(requestedAccesses, null);
        }

        public void CheckUserPermission(IEnumerable<PermissionType> requestedAccesses, ModelViewId ids = null) {
            if (!this.UserHasPermission(requestedAccesses, ids))
                throw UnauthorizedAccess.Make();
        }

        public bool UserHasPermission(IEnumerable<PermissionType> requestedAccesses, ModelViewId ids = null) {
            return GetUserPermissionsImplementation(ids).IsSupersetOf(requestedAccesses);
        }

        /// <summary>
        /// Example: a ModelId in project 2 plus ProjectId 3 gives projectIds [2, 3]. The result is
        /// project 2's permissions intersected with project 3's, so a permission must be granted in
        /// both. A denial, or no resolvable project, yields an empty set, which fails any non-empty
        /// request.
        /// </summary>
        private HashSet<PermissionType> GetUserPermissionsImplementation(ModelViewId ids) {
            long?[] projectIds;
            if (ids == null || ids.IsEmpty) {
                return GetPermissionsForProject(0);
            } else if (ProcessPermissionTypes(ids, out projectIds) || (projectIds.Length == 0)) {
                return new HashSet<PermissionType>();
            } else {
                HashSet<PermissionType> retVal = this.GetPermissionsForProject(projectIds[0].GetValueOrDefault());
                // retVal is the set returned for the first project. IntersectWith narrows it in
                // place with each further project's set.
                projectIds.Skip(1).Each(item => {
                    HashSet<PermissionType> tmpSack = this.GetPermissionsForProject(item.GetValueOrDefault());
                    retVal.IntersectWith(tmpSack);
                });
                return retVal;
            }
        }

        /// <summary>
        /// Returns true when access must be denied: an unresolvable filter, a deleted model the
        /// user may not see, or a filter's model without a project. Otherwise it returns false and
        /// fills the distinct project ids from the filter, the model and ids.ProjectId.
        /// </summary>
        private bool ProcessPermissionTypes(ModelViewId ids, out long?[] resultProjectIds) {
            resultProjectIds = null;
            long? projectId = null;
            long? filterProjectId = null;
            if ((ids != null) && ids.ViewId.HasValue) {
                // Tries the cached model of the view first. On a miss it asks Core, treating the
                // id as a filter, and accepts the answer only if it carries a project and the same
                // ViewId.
                long? filterModelId = this.Core.ViewCache.GetModelIdByViewId(ids.ViewId.Value);
                if (!filterModelId.HasValue) {
                    ModelViewId filterModel =
                      this.Core.GetIdsForModels(new[] { ids.ViewId.Value }, ModelType.BaseModel,
                        GenericModel.SetIdTypeToParameters(GenericModel.IdType.Filter, new Dictionary<string, string>())).First();
                    if ((filterModel == null) || !filterModel.ProjectId.HasValue || filterModel.ViewId != ids.ViewId.Value) {
                        return true;
                    }
                    filterProjectId = filterModel.ProjectId.Value;
                } else {
                    FlagsType? flags = this.GetModelFlags(filterModelId.Value);
                    // A deleted model is hidden unless the user holds global ManageDeleteModel.
                    // Missing flags (null) are not treated as deleted.
                    if (flags.HasValue && ((flags & FlagsType.Deleted) != 0) && !UserHasAccessToDeletedModels())
                        return true;
                    long? pId = this.Core.ViewCache.GetProjectIdByModelId(filterModelId.Value);
                    if (!pId.HasValue) {
                        return true;
                    }
                    filterProjectId = pId.Value;
                }
            }
            if ((ids != null) && ids.ModelId.HasValue) {
                FlagsType? flags = this.GetModelFlags(ids.ModelId.Value);
                if (flags.HasValue && ((flags & FlagsType.Deleted) != 0) && !UserHasAccessToDeletedModels())
                    return true;
                long? pId = this.Core.ViewCache.GetProjectIdByModelId(ids.ModelId.Value);
                if (!pId.HasValue) {
                    // Falls back to Core when ViewCache has no project. A null ProjectId here is
                    // dropped by the filter below.
                    pId = this.Core.GetIdsForModels(new[] { ids.ModelId.Value }, ModelType.BaseModel).ToArray()[0].ProjectId;
                }
                projectId = pId;
            }
            // Drops nulls and duplicates, so filter project 4, model project 4 and a null
            // ProjectId give [4].
            resultProjectIds = new long?[] { filterProjectId, projectId, ids?.ProjectId }.Where(
                id => id.HasValue).Distinct().ToArray();
            return false;
        }

        /// <summary>
        /// Project 0 stands for global permissions. With no session the result is empty. A built-in
        /// session computes its own set; otherwise Core is asked for the user, and a missing UserId
        /// becomes 0.
        /// </summary>
        private HashSet<PermissionType> GetPermissionsForProject(long projectId) {
            Session cs = GetCurrentSession();
            if (cs == null)
                return new HashSet<PermissionType>();
            if (cs.IsBuiltInSession)
                return cs.GetPermissionsForBuiltInSession(projectId);
            return new HashSet<PermissionType>(this.Core.GetPermissionsForUser(cs.UserId.GetValueOrDefault(), projectId));
        }

        public User.GroupRole? GetUserGroupRole(int userGroupId) {
            return this.GetCurrentSession()?.GetUserGroupRole(this.Core, userGroupId);
        }

        /// <summary>
        /// This base version only ends the session through Core. storedSession is left unchanged
        /// here.
        /// </summary>
        public virtual void LogOff(ref Session storedSession, string sessionId, string userIpAddress) {

            this.Core.EndSession(sessionId, userIpAddress);
        }

        /// <summary>
        /// The base version only stores core and reports success with an empty error string. The
        /// user, session and address arguments are not used here.
        /// </summary>
        public virtual bool InitializeSessionManager(ICoreInterface core, int? userId, string serverSessionId, string userIpAddress,
          out string message,
          out string errorString, AuthenticationMethod authMethod) {
            this.Core = core;
            errorString = "";
            message = null;
            return true;
        }

        public bool UserHasAccessToDeletedModels() {
            return this.UserHasGlobalPermission(new[] { PermissionType.ManageDeleteModel });
        }

        public bool UserHasAccessToDeletedProjects() {
            return this.UserHasGlobalPermission(new[] { PermissionType.ManageDeleteModel });
        }

        /// <summary>
        /// Global ManageUsers passes at once. Otherwise the current user must hold Administrator in
        /// every distinct group given. Example: groups [1, 1, 2] become [1, 2], and both must
        /// appear in the administrator list for the count to match. Every distinct user id must
        /// also be returned by Core.GetUsers.
        /// </summary>
        public void CheckUserPermissionForUserGroupManagement(IEnumerable<int> groupIds, IEnumerable<int> userIds) {
            if (this.UserHasGlobalPermission(new[] { PermissionType.ManageUsers }))
                return;
            User current = CurrentUser;
            if (current == null)
                throw UnauthorizedAccess.Make();
            var distinctGroupIds = groupIds.Distinct().ToArray();
            var distinctUserIds = userIds.Distinct().ToArray();
            if (current.InUserGroups.GetUsersWithRole(User.GroupRole.Administrator).Intersect(distinctGroupIds).Count() != distinctGroupIds.Length)
                throw UnauthorizedAccess.Make();
            if (this.Core.GetUsers(userIds).Select(item => (int)item.IdAsInteger).ToArray().Intersect(distinctUserIds).Count() != distinctUserIds.Length)
                throw UnauthorizedAccess.Make();
        }

        /// <summary>
        /// Each setting is read as [user id, project id, role id]. Without global ManageUsers, the
        /// current user needs ManageUsers in every project listed. Each role's permissions must
        /// also be a subset of the current user's permissions in that project, so no role grants
        /// more than the caller holds. A role id missing from GetUserRoles throws
        /// KeyNotFoundException.
        /// </summary>
        public void CheckUserPermissionForUserRoleManagement(IEnumerable<long[]> settings, bool removeRoles) {
            if (this.UserHasGlobalPermission(new[] { PermissionType.ManageUsers }))
                return;
            int[] userIds = settings.Select(item => (int)item[0]).Distinct().ToArray();
            // Permissions are cast to int so they can be compared with the role permission sets
            // through IsSupersetOf.
            var projectToPermissions = settings.Select(item => item[1]).Distinct().ToDictionary(key => key, item => new HashSet<int>(this.GetUserPermissionsForProject(item).Select(permission => (int)permission)));
            var roleIdToPermissions = this.Core.GetUserRoles().ToDictionary(key => key.Id, item => item.Permissions);
            foreach (var trustedSetting in settings) {
                if (!projectToPermissions[trustedSetting[1]].Contains((int)PermissionType.ManageUsers)) {
                    throw UnauthorizedAccess.Make();
                }
            }
            foreach (var setting in settings) {
                if (!projectToPermissions[setting[1]].IsSupersetOf(roleIdToPermissions[setting[2]])) {
                    throw UnauthorizedAccess.Make();
                }
            }
            // Fails unless every distinct user id is returned by Core.GetUsers.
            if (this.Core.GetUsers(userIds).Select(item => (int)item.IdAsInteger).ToArray().Intersect(userIds).Count() != userIds.Length)
                throw UnauthorizedAccess.Make();
        }

        public void CheckUserPermissionForUserModification(int? userId, bool isGroup, IEnumerable<int> groupIds) {
            if (!this.UserHasPermissionForUserModification(userId, isGroup, groupIds))
                throw UnauthorizedAccess.Make();
        }

        /// <summary>
        /// Allowed when users edit themselves, hold global ManageUsers, or administer the target,
        /// which must be a group. With no target id, group creation passes with ManageUserGroups.
        /// Otherwise the user must administer every distinct group id, and an empty or null list
        /// returns false.
        /// </summary>
        public bool UserHasPermissionForUserModification(int? userId, bool isGroup, IEnumerable<int> groupIds = null) {
            int uid = this.CurrentUserId;
            if (userId == uid)
                return true;
            if (this.UserHasGlobalPermission(new[] { PermissionType.ManageUsers }))
                return true;
            if (userId != null) {
                IEnumerable<User> users = this.Core.GetUsers(new[] { userId.Value, uid });
                // userId differs from uid here, because equality returned above, so the fetched
                // pair splits cleanly by id.
                User otherUser = users.Where(item => item.IdAsInteger != uid).FirstOrDefault();
                User us = users.Where(item => item.IdAsInteger == uid).FirstOrDefault();
                return (otherUser != null) && (us != null) && otherUser.IsGroup
                  && (otherUser.GroupMembers.GetUsersWithRole(User.GroupRole.Administrator).Contains(uid));
            } else {
                if (isGroup && this.UserHasGlobalPermission(new[] { PermissionType.ManageUserGroups }))
                    return true;
                var distinctGroupIds = (groupIds ?? Enumerable.Empty<int>()).Distinct().ToArray();
                if (distinctGroupIds.Length == 0)
                    return false;
                // Counts the fetched groups in which uid is an Administrator and requires that
                // count to equal the number of distinct ids.
                return this.Core.GetUsers(groupIds).Where(item => item.GroupMembers.GetUsersWithRole(User.GroupRole.Administrator).Contains(uid)).ToArray().Length == distinctGroupIds.Length;
            }
        }

        /// <summary>
        /// Returns null when CurrentUserId is 0. Otherwise each read fetches the user with roles
        /// from Core, and First throws if Core returns none.
        /// </summary>
        public User CurrentUser {
            get {
                int id = this.CurrentUserId;
                if (id == 0)
                    return null;
                return this.Core.GetUsers(new[] { id }, new Dictionary<string, string> { { "IncludeRoles", true.ToString(CultureInfo.InvariantCulture) } }).First();
            }
        }

        public virtual void OnCoreInterfaceCallFinished() {

        }


        /// <summary>
        /// Clears the whole flag cache, not just this model, and drops this model's entries from
        /// ViewCache.
        /// </summary>
        public virtual void OnModelPermissionsChanged(long modelId) {
            lock (this.modelFlagCacheLock) {
                this.modelFlagCache.Clear();
            }
            this.Core.ViewCache.ClearModelIdCache(modelId);
        }

        /// <summary>
        /// Drops the project's cached ids and the permissions cached for that project for all
        /// users.
        /// </summary>
        public virtual void OnProjectPermissionsChanged(long projectId) {
            this.Core.ViewCache.ClearProjectIdCache(projectId);
            this.Core.ClearPermissionCache(null, projectId);
        }

        /// <summary>
        /// Drops the permissions cached for this user across all projects.
        /// </summary>
        public virtual void OnUserPermissionsChanged(int userId) {
            this.Core.ClearPermissionCache(userId, null);
        }

        /// <summary>
        /// Returns the stored dictionary itself, so the caller's changes affect the shared set. An
        /// unknown name gives null or a new empty dictionary that is not stored.
        /// </summary>
        public static Dictionary<string, object> GetClientParameters(string parameterSetName, bool returnNullIfNotExist = false) {
            if (ClientParameters != null && ClientParameters.TryGetValue(parameterSetName, out var retVal)) {
                return retVal;
            }
            if (returnNullIfNotExist)
                return null;
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Replaces any set stored under the name. A null name throws ArgumentNullException from
        /// the dictionary.
        /// </summary>
        public static void SetClientParameters(string parameterSetName, Dictionary<string, object> parameters) {
            ClientParameters[parameterSetName] = parameters;
        }

    }
}
