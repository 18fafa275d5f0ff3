using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;
using SqlDatabaseOperation = Selvano.ProcessAnalyzer.Common.Sql.SqlDatabaseOperation;

namespace Selvano.ProcessAnalyzer.Common.Core
{
    /// <summary>
    /// The members of <see cref="CoreInterface"/> that the SQL cores implement the same way: sessions, progress,
    /// permissions and projects.
    /// </summary>
    public abstract partial class SqlCore
    {
        /// <summary>
        /// Writes a message of this core to the operation log.
        /// </summary>
        protected abstract void WriteOperationLogEntry(string message, IDictionary<string, string> parameters = null);

        #region Operations

        protected SqlDatabaseOperation CreateOperation() => SqlDatabaseOperation.GetSafeOperation(ConnectionString, SessionManager);

        protected SqlDatabaseOperation CreateWritableOperation() => SqlDatabaseOperation.GetSafeOperation(ConnectionString, SessionManager, true);

        /// <summary>
        /// Runs the function as an operation of its own unless the session already runs one.
        /// </summary>
        protected abstract T CreateImplicitOperationIfNeeded<T>(Func<T> func, string methodName, IDictionary<string, string> parameters);

        public List<long> GetModelIdsWithPermissions(IEnumerable<PermissionType> permissionTypes)
            => SqlDatabaseOperation.OperationWrapper(CreateOperation, operation => operation.GetModelIdsWithPermissions(permissionTypes, true, true), nameof(GetModelIdsWithPermissions));

        public List<long> GetModelIdsWithoutPermissions(bool excludeDeletedModels, bool excludeIncompatibleModels)
            => SqlDatabaseOperation.OperationWrapper(CreateOperation, operation => operation.GetModelIdsWithoutPermissions(excludeDeletedModels, excludeIncompatibleModels), nameof(GetModelIdsWithoutPermissions));

        public List<long> GetProjectIdsWithPermissions(IEnumerable<PermissionType> permissionTypes)
            => SqlDatabaseOperation.OperationWrapper(CreateOperation, operation => operation.GetProjectIdsWithPermissions(permissionTypes), nameof(GetProjectIdsWithPermissions));

        #endregion

        public override bool AccessSession(SqlDatabaseOperation operation, string sessionId, string userIpAddress, bool validateSessionTotalDuration, int? userId,
            string operationName, ModelViewId ids = null, string additionalData = "", long maxValue = 0)
            => SqlUtils.AccessSession(operation.Connection, operation.Transaction, sessionId, SessionIdleTimeout, SessionMaximumDuration, validateSessionTotalDuration, out _);

        public override void EndSession(string sessionId, string userIpAddress) => LogOff(sessionId);

        /// <summary>
        /// The database version the database was created with (configuration "InitializationScriptDatabaseVersion").
        /// </summary>
        public int? InitializationScriptDatabaseVersion { get; private set; }

        public bool ValidateActiveLoginName(string userName, out int? userId) => ValidateLoginName(userName, out userId);

        public bool IsValidUserName(string userName) => ValidateLoginName(userName, out _);

        public void DeleteDataTables(IEnumerable<long> tableIds, IDictionary<string, string> parameters = null) => Integration.DeleteDataTables(tableIds, parameters);

        /// <summary>
        /// Not done by the SQL cores in this version (as in <see cref="WebApiCore"/>); nothing calls it.
        /// </summary>
        public override long ImportHiddenIds(ModelViewId ids, string objectTypeName, IEnumerable<long> hiddenIds, IDictionary<string, string> parameters = null)
            => throw new NotSupportedException($"{nameof(ImportHiddenIds)} is not implemented by {GetType().Name}.");

        /// <summary>
        /// Drops the metadata database's schema; with <paramref name="initialize"/> the schema is then created anew
        /// (the standalone set-up does this on a new database).
        /// </summary>
        public static void ResetDatabase(string connectionString, bool initialize)
        {
            if (initialize)
                Selvano.ProcessAnalyzer.Common.Sql.SqlUtils.InitializeDatabase(connectionString);
            else
                Selvano.ProcessAnalyzer.Common.Sql.SqlUtils.DeleteDatabase(connectionString);
        }

        public override void ResetDatabase(IDictionary<string, string> parameters)
            => throw new NotSupportedException($"{nameof(ResetDatabase)} is not implemented by {GetType().Name}.");

        public override IDictionary<string, string> Test(TestType type, IDictionary<string, string> parameters = null)
            => throw new NotSupportedException($"{nameof(Test)} is not implemented by {GetType().Name}.");

        #region Ids

        public override ModelViewId GetIdsByFilterId(long filterId, bool reloadModelIfNeeded = true)
        {
            var modelId = ViewCache.GetModelIdByViewId(filterId);
            return new ModelViewId(modelId == null ? null : ViewCache.GetProjectIdByModelId(modelId.Value), modelId, filterId);
        }

        public override long? GetProjectIdByModelId(long modelId, bool reloadModelIfNeeded = true) => ViewCache.GetProjectIdByModelId(modelId);

        public override void ClearModelCache(long modelId)
        {
            ViewCache.ClearModelIdCache(modelId);
            RemoveCachedDataForModel(modelId);
        }

        public override void ClearProjectCache(long projectId) => ViewCache.ClearProjectIdCache(projectId);

        #endregion

        /// <summary>
        /// Tells whether the user has a password of the process analyzer (and does not only sign in elsewhere).
        /// </summary>
        public bool UserHasPassword(string logOnName)
            => PaContext.OperationWrapper(ConnectionString, dbContext => dbContext.Users.Any(user => user.LogOnName == logOnName && user.PasswordHash != null && user.PasswordHash != ""),
                nameof(UserHasPassword));

        public bool SetSecureValue(long? projectId, SecureValueStorage.ItemType itemType, string name, string value, bool expectSecretToExist)
            => SecureValueStorage.SetSecureValue(projectId, itemType, name, value, expectSecretToExist);

        /// <summary>
        /// Deletes a group with its memberships and role assignments.
        /// </summary>
        public void DeleteGroup(long groupId)
        {
            PaContext.OperationWrapper(ConnectionString, dbContext =>
            {
                var group = dbContext.Users.FirstOrDefault(user => user.Id == groupId);
                if (group == null || ((group.Flags ?? 0) & (int)User.Type.Group) == 0)
                    throw UnsupportedOperation.Make($"There is no group with id {groupId}.");
                dbContext.UserGroups.RemoveRange(dbContext.UserGroups.Where(membership => membership.GroupId == groupId || membership.MemberId == groupId));
                dbContext.UserRoles.RemoveRange(dbContext.UserRoles.Where(userRole => userRole.UserId == groupId));
                dbContext.Users.Remove(group);
                dbContext.SaveChanges();
            }, nameof(DeleteGroup));
        }

        #region Progress

        public override void AdvanceProgress(long operationId, long amount) => progressUpdater?.AdvanceProgress(operationId, amount);

        public override void IncreaseProgressMaximum(long operationId, long amount, bool ensureMinimumRemainingSteps)
            => progressUpdater?.IncreaseProgressMaximum(operationId, amount, ensureMinimumRemainingSteps);

        public override void PushProgressLevel(long operationId) => progressUpdater?.PushProgressLevel(operationId);

        public override void PopProgressLevel(long operationId) => progressUpdater?.PopProgressLevel(operationId);

        #endregion

        #region Permissions

        public override IDictionary<long, HashSet<PermissionType>> GetPermissionsForUser(int userId, IEnumerable<long> projectIds)
            => projectIds.Distinct().ToDictionary(projectId => projectId, projectId => PermissionManager.GetUserPermissionsForProject(userId, projectId));

        /// <summary>
        /// <see cref="PermissionManager"/> reads the permissions from the database on each call, so there is nothing to clear.
        /// </summary>
        public override void ClearPermissionCache(int? userId, long? projectId = null)
        {
        }

        #endregion

        #region Projects

        public override IEnumerable<Project> GetProjects(IEnumerable<long> projectIds = null, IDictionary<string, string> parameters = null)
        {
            return PaContext.OperationWrapper(ConnectionString, dbContext =>
            {
                var ids = projectIds?.ToList() ?? dbContext.Projects.Select(project => project.Id).ToList();
                return dbContext.GetProjects(ids.Where(projectId => SessionManager.UserHasPermissionForProject(new[] { PermissionType.Present }, projectId)).ToList());
            }, nameof(GetProjects));
        }

        /// <summary>
        /// Gets the models (all when no ids are given) that the current user may see.
        /// </summary>
        public override IEnumerable<Model> GetModels(IEnumerable<long> modelIds = null, IDictionary<string, string> parameters = null)
            => GetModelsWithoutPermissionCheck(modelIds, parameters)
                .Where(model => SessionManager.UserHasPermissionForModel(new[] { PermissionType.Present }, model.Id))
                .ToList();

        /// <summary>
        /// Gets the models that are not deleted (all when no ids are given), whoever the user is.
        /// </summary>
        public List<Model> GetModelsWithoutPermissionCheck(IEnumerable<long> modelIds, IDictionary<string, string> parameters = null)
        {
            var ids = modelIds?.ToHashSet();
            return SqlDatabaseOperation.OperationWrapper(CreateOperation, operation =>
                Model.ReadModelsFromDatabase(operation, null, null, parameters, false, null, CoreObject.GetModel.None)
                    .Where(model => ids == null || ids.Contains(model.Id))
                    .ToList(), nameof(GetModelsWithoutPermissionCheck));
        }

        public override void SetProject(Project project, IDictionary<string, string> parameters = null)
        {
            SqlDatabaseOperation.OperationWrapper(ConnectionString, true, operation =>
            {
                operation.SessionManager = SessionManager;
                operation.SetProject(project, parameters);
                operation.Commit();
            }, nameof(SetProject));
        }

        #endregion
    }
}
