using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;
using System.DirectoryServices.Protocols;
using Functions = Selvano.Utils.Functions;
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
            => !IsSqlServerMetadataDatabase
                ? PaContext.OperationWrapper(ConnectionString, dbContext => dbContext.GetModelIdsWithPermissions(SessionManager, permissionTypes, true), nameof(GetModelIdsWithPermissions))
                : SqlDatabaseOperation.OperationWrapper(CreateOperation, operation => operation.GetModelIdsWithPermissions(permissionTypes, true, true), nameof(GetModelIdsWithPermissions));

        public List<long> GetModelIdsWithoutPermissions(bool excludeDeletedModels, bool excludeIncompatibleModels)
            => SqlDatabaseOperation.OperationWrapper(CreateOperation, operation => operation.GetModelIdsWithoutPermissions(excludeDeletedModels, excludeIncompatibleModels), nameof(GetModelIdsWithoutPermissions));

        public List<long> GetProjectIdsWithPermissions(IEnumerable<PermissionType> permissionTypes)
            => !IsSqlServerMetadataDatabase
                ? PaContext.OperationWrapper(ConnectionString, dbContext => dbContext.GetProjectIdsWithPermissions(permissionTypes, SessionManager, true), nameof(GetProjectIdsWithPermissions))
                : SqlDatabaseOperation.OperationWrapper(CreateOperation, operation => operation.GetProjectIdsWithPermissions(permissionTypes), nameof(GetProjectIdsWithPermissions));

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

        /// <summary>
        /// Whether a user has the log-on name, also when inactive; <paramref name="isActive"/> tells which.
        /// </summary>
        public bool ValidateLoginName(string userName, out int? userId, out bool isActive)
        {
            isActive = ValidateLoginName(userName, out userId);
            return isActive || ValidateLoginName(userName, out userId, true);
        }

        /// <summary>
        /// Stores a setting of the user; with a model or project it holds only there.
        /// </summary>
        public void SetUserAttribute(int userId, long? modelId, long? projectId, string key, string value)
            => SetUserAttribute(userId, new ModelViewId(projectId, modelId, null), key, value);

        /// <summary>
        /// On other metadata databases than SQL Server through the data table manager (the tables' data sources and the
        /// metadata context).
        /// </summary>
        public void DeleteDataTables(IEnumerable<long> tableIds, IDictionary<string, string> parameters = null)
        {
            if (!IsSqlServerMetadataDatabase)
                ((InMemoryCore)this).DataTableManager.DeleteDataTables(tableIds);
            else
                Integration.DeleteDataTables(tableIds, parameters);
        }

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
            (this as InMemoryCore)?.CoreCache.RemoveCachedDataForModel(modelId);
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

        /// <summary>
        /// Checks the password of a user who is already signed in (as a password change asks for the current one), without starting a session.
        /// </summary>
        public bool TryAuthenticateWithinExistingSession(string logOnName, string password)
        {
            if (string.IsNullOrEmpty(password))
                return false;
            var passwordHash = PaContext.OperationWrapper(ConnectionString, dbContext => dbContext.Users.Where(user => user.LogOnName == logOnName)
                .Select(user => user.PasswordHash).FirstOrDefault(), nameof(TryAuthenticateWithinExistingSession));
            return !string.IsNullOrEmpty(passwordHash) && CryptoUtils.VerifyPassword(password, Convert.FromBase64String(passwordHash));
        }

        /// <summary>
        /// Makes the user a member of exactly those groups that the identity provider names (by the groups' log-on names): memberships of
        /// other groups end, names of groups that do not exist are skipped.
        /// </summary>
        public void SynchronizeUserGroups(int userId, IEnumerable<string> groupNames)
        {
            var names = new HashSet<string>(groupNames, StringComparer.OrdinalIgnoreCase);
            PaContext.OperationWrapper(ConnectionString, dbContext =>
            {
                var groupIds = dbContext.Users.Where(user => ((user.Flags ?? 0) & (int)User.Type.Group) != 0).ToList()
                    .Where(group => names.Contains(group.LogOnName)).Select(group => group.Id).ToHashSet();
                var memberships = dbContext.UserGroups.Where(membership => membership.MemberId == userId && membership.GroupId != null).ToList();
                dbContext.UserGroups.RemoveRange(memberships.Where(membership => !groupIds.Contains(membership.GroupId.Value)));
                foreach (var groupId in groupIds.Except(memberships.Select(membership => membership.GroupId.Value)))
                    dbContext.UserGroups.Add(new DbUserGroup { GroupId = groupId, MemberId = userId });
                dbContext.SaveChanges();
            }, nameof(SynchronizeUserGroups));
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
            if (!IsSqlServerMetadataDatabase)
            {
                var idList = ids?.ToList();
                return PaContext.OperationWrapper(ConnectionString, dbContext => dbContext.Models
                    .Where(model => (model.Flags & DbModel.Flag.IsDeleted) == 0 && (idList == null || idList.Contains(model.Id)))
                    .OrderBy(model => model.Id).ToList(), nameof(GetModelsWithoutPermissionCheck))
                    .Select(Model.CreateFromDatabase).ToList();
            }
            return SqlDatabaseOperation.OperationWrapper(CreateOperation, operation =>
                Model.ReadModelsFromDatabase(operation, null, null, parameters, false, null, CoreObject.GetModel.None)
                    .Where(model => ids == null || ids.Contains(model.Id))
                    .ToList(), nameof(GetModelsWithoutPermissionCheck));
        }

        public override void SetProject(Project project, IDictionary<string, string> parameters = null)
        {
            if (!IsSqlServerMetadataDatabase)
            {
                SetProjectInContext(project);
                return;
            }
            SqlDatabaseOperation.OperationWrapper(ConnectionString, true, operation =>
            {
                operation.SessionManager = SessionManager;
                operation.SetProject(project, parameters);
                operation.Commit();
            }, nameof(SetProject));
        }

        /// <summary>
        /// <see cref="SqlDatabaseOperation.SetProject"/> on the metadata databases of the other providers: id 0 creates the project, its
        /// creator getting the project owner role (1) in it; else the name, description and parent are updated, a deleted project is restored
        /// when the new flags are not deleted, and a project whose new flags are deleted is deleted.
        /// </summary>
        private void SetProjectInContext(Project project)
        {
            if (project.ParentProjectId != null)
            {
                SessionManager.CheckUserPermissionForProject(new[] { PermissionType.Present }, project.ParentProjectId.Value);
            }
            var userId = SessionManager.CurrentUserId;
            var now = DateTime.Now;
            if (project.Id == 0)
            {
                SessionManager.CheckUserPermissionForModel(new[] { PermissionType.Create });
                project.ProjectId = project.Id = PaContext.OperationWrapper(ConnectionString, dbContext =>
                {
                    var dbProject = new DbProject
                    {
                        Name = project.Name, Description = project.Description, Flags = project.Flags, ParentId = project.ParentProjectId,
                        CreatedDate = now, CreatedBy = userId, LastModifiedDate = now, LastModifiedBy = userId
                    };
                    dbContext.Projects.Add(dbProject);
                    dbContext.SaveChanges();
                    dbContext.GrantRole(userId, 1, dbProject.Id);
                    return dbProject.Id;
                }, nameof(SetProject));
                SessionManager.OnProjectPermissionsChanged(project.Id);
                return;
            }

            var existingFlags = PaContext.OperationWrapper(ConnectionString, dbContext => dbContext.Projects.Where(item => item.Id == project.Id)
                .Select(item => (int?)(item.Flags ?? 0)).FirstOrDefault(), nameof(SetProject)) ?? throw UnauthorizedAccess.Make();
            var existingIsDeleted = (existingFlags & DbProject.Flag.IsDeleted) != 0;
            if (existingIsDeleted)
            {
                SessionManager.CheckUserPermissionForModel(new[] { PermissionType.Undelete, PermissionType.Create });
            }
            else
            {
                SessionManager.CheckUserPermissionForProject(new[] { PermissionType.Undelete }, project.Id);
            }

            PaContext.OperationWrapper(ConnectionString, dbContext =>
            {
                var dbProject = dbContext.Projects.Find(project.Id);
                dbProject.Name = project.Name;
                dbProject.Description = project.Description;
                dbProject.ParentId = project.ParentProjectId;
                if (existingIsDeleted && !project.IsDeleted)
                {
                    dbProject.Flags = project.Flags;
                    dbProject.DeletedDate = null;
                    dbProject.DeletedBy = null;
                }
                dbContext.SaveChanges();
            }, nameof(SetProject));
            SessionManager.OnProjectPermissionsChanged(project.Id);

            if (!existingIsDeleted && project.IsDeleted)
            {
                DeleteProject(ModelViewId.CreateForProject(project.Id));
            }
        }

        #endregion

        #region Models and imports of the SQL pieces

        /// <summary>
        /// The model's metadata as the core keeps it.
        /// </summary>
        public abstract Model GetModelInformation(long modelId);

        /// <summary>
        /// Gets the models with the given ids that the current user may see, read within the given operation; <paramref name="includeDeleted"/>
        /// also gives models in the recycle bin.
        /// </summary>
        private List<Model> GetModels(SqlDatabaseOperation operation, IEnumerable<long> modelIds, IDictionary<string, string> parameters = null, bool includeDeleted = false)
        {
            var ids = modelIds.ToHashSet();
            return Model.ReadModelsFromDatabase(operation, null, null, parameters, includeDeleted, null, CoreObject.GetModel.None)
                .Where(model => ids.Contains(model.Id) && SessionManager.UserHasPermissionForModel(new[] { PermissionType.Present }, model.Id))
                .ToList();
        }

        /// <summary>
        /// Creates a model with its default view for the current user, in the given project or, without one, in a new project named
        /// <paramref name="projectName"/>. <paramref name="overwrite"/> names the model that the new one replaces (see
        /// <see cref="SqlDatabaseOperation.CreateModel"/>).
        /// </summary>
        private ModelViewId CreateEmptyModel(SqlDatabaseOperation operation, string modelName, long? projectId, string overwrite, string projectName, string configurationJson)
        {
            var userId = SessionManager.CurrentUserId;
            projectId ??= operation.CreateProject(projectName ?? modelName, "", 0, userId);
            var modelId = operation.CreateModel(modelName, overwrite, projectId.Value, userId,
                (deletingUserId, replacedModelId) => SessionManager.CheckUserPermissionForModel(new[] { PermissionType.Delete }, replacedModelId), configurationJson);
            operation.ProjectId = projectId;
            operation.ModelId = modelId;
            operation.DefaultViewId = operation.GetOrCreateViewForModel(modelId, userId, "", DateTime.Now, GetDefaultCaseSampleSize());
            return new ModelViewId(projectId, modelId, operation.DefaultViewId);
        }

        /// <summary>
        /// The import of a CSV, XES, simple data table or native model stream on other metadata databases than SQL Server, and of an
        /// OCEL log: the rows go into data tables through the import service, into a data table of a project (CSV or simple data table
        /// import mode Table) or as events and case data (an OCEL log's tables) into the data tables of the model of parameter
        /// "TargetModelId", or else of a new one named "ModelName" in project "TargetProjectId" (a native stream's model takes its
        /// configuration, see <see cref="Serialization.XesLike.ImportToDataTables"/>).
        /// </summary>
        private ProjectIdContainer ImportToDataTables(Stream stream, IDictionary<string, string> parameters, bool isCsvFile, bool isNativeFile = false)
        {
            var core = (InMemoryCore)this;
            using var importContext = Common.Sql.DataServices.ImportOperationContext.Create(ConnectionString);
            var importService = new Common.Sql.DataServices.ImportService(importContext);
            var fileType = Functions.GetParameterValue(parameters, "FileType", "");
            var isSimpleDataTable = fileType.Equals("simpledatatable", StringComparison.InvariantCultureIgnoreCase);
            if ((isCsvFile || isSimpleDataTable) && (ImportMode)Functions.GetParameterValue(parameters, "ImportMode", 0, true) == ImportMode.Table)
            {
                var projectId = parameters.GetParameterValue("ProjectId", 0L, true);
                core.DataTableManager.GetSymbolicDataTableId(parameters, ref projectId);
                SessionManager.CheckUserPermissionForProject(PermissionType.Required | PermissionType.Update, projectId);
                importContext.ProjectId = projectId;
                if (isSimpleDataTable)
                    importService.ImportSimpleDataTableFromStream(core, stream, parameters);
                else
                    importService.ImportSimpleDataTable(core, Serialization.CsvFile.CreateSimpleDataTableFromStream(stream, out _, parameters), parameters);
                return new ProjectTableId(projectId, importContext.TableId);
            }

            Model GetModel(string configurationJson)
            {
                var modelId = parameters.GetParameterValue("TargetModelId", 0L, true);
                if (modelId == 0)
                {
                    var projectId = parameters.GetParameterValue("TargetProjectId", 0L, true);
                    if ((ValidateAccessibleProjectId(projectId) ?? 0) != projectId)
                        throw UnsupportedOperation.Make($"Invalid ProjectId: {projectId}.", "Invalid ProjectId");
                    modelId = importContext.DbContext.CreateModel(core, parameters.GetParameterValue("ModelName", "Unnamed"), "", parameters.GetParameterValue("Overwrite", ""), projectId,
                        configurationJson ?? "{\"DataSource\": {\"Cases\": {\"DataSourceType\": \"datatable\"}, \"Events\": {\"DataSourceType\": \"datatable\"}}}");
                    importContext.ModelCreated = true;
                }
                else
                {
                    if (GenericModel.GetIdTypeFromParameters(parameters) == GenericModel.IdType.Filter)
                        modelId = GetModelIdForViewId(modelId);
                    SessionManager.CheckUserPermissionForModel(new[] { PermissionType.Write, PermissionType.ImportData }, ModelViewId.CreateForModel(modelId));
                }

                var targetModel = core.ModelManager.GetModels(importContext.DbContext, new[] { modelId }, true).First();
                importContext.ModelId = targetModel.Id;
                importContext.ProjectId = targetModel.ProjectId;
                return targetModel;
            }

            var model = isNativeFile ? new Serialization.XesLike(this, null, parameters).ImportToDataTables(stream, GetModel, importContext) : GetModel(null);
            if (isSimpleDataTable)
            {
                importService.ImportSimpleDataTableFromStream(core, stream, parameters);
            }
            else if (fileType.Equals("ocel", StringComparison.InvariantCultureIgnoreCase))
            {
                new Serialization.OcelFile(core).ImportFromStream(importContext, stream, parameters);
            }
            else if (isCsvFile)
            {
                var table = Serialization.CsvFile.CreateSimpleDataTableFromStream(stream, out var importMode, parameters);
                if (importMode == ImportMode.CaseData)
                    importService.ImportCaseExtraData(core, table, model);
                else
                    importService.ImportEvents(core, table, model);
            }
            else if (!isNativeFile)
            {
                new XesFile(this).ImportFromStream((eventData, caseExtraData) => importService.ImportTables(core, model, eventData, caseExtraData), stream, parameters);
            }
            ClearModelCache(model.Id);
            return new ModelViewId(model.ProjectId, model.Id, null);
        }

        /// <summary>
        /// The import of a simple data table on other metadata databases than SQL Server, as a simple data table stream is imported:
        /// through the import service, in import mode Table into a data table of the project of parameter "ProjectId".
        /// </summary>
        private ProjectIdContainer ImportToDataTables(SimpleDataTable table, IDictionary<string, string> parameters)
        {
            var core = (InMemoryCore)this;
            using var importContext = Common.Sql.DataServices.ImportOperationContext.Create(ConnectionString);
            var projectId = parameters.GetParameterValue("ProjectId", 0L, true);
            core.DataTableManager.GetSymbolicDataTableId(parameters, ref projectId);
            SessionManager.CheckUserPermissionForProject(PermissionType.Required | PermissionType.Update, projectId);
            importContext.ProjectId = projectId;
            new Common.Sql.DataServices.ImportService(importContext).ImportSimpleDataTable(core, table, parameters);
            return new ProjectTableId(projectId, importContext.TableId);
        }

        /// <summary>
        /// Gives the project that an import goes to: the one of the context ids, of parameter "TargetProjectId" or of the model of
        /// parameter "TargetModelId", or else a new project named by parameter "ProjectName", which is then set as "TargetProjectId".
        /// </summary>
        private ProjectIdContainer CreateEmptyProjectIfNeeded(ModelViewId contextIds, IDictionary<string, string> parameters)
        {
            var targetModelId = parameters.GetNullableParameterValue<long>("TargetModelId");
            var projectId = contextIds?.ProjectId ?? parameters.GetNullableParameterValue<long>("TargetProjectId") ?? (targetModelId > 0 ? GetProjectIdByModelId(targetModelId.Value) : null);
            if (projectId.GetValueOrDefault() == 0)
            {
                projectId = SqlDatabaseOperation.OperationWrapper(CreateWritableOperation,
                    operation => operation.CreateProject(parameters.GetParameterValue("ProjectName", "Unnamed"), "", 0, SessionManager.CurrentUserId), nameof(CreateEmptyProjectIfNeeded));
                parameters["TargetProjectId"] = projectId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            return new ProjectIdContainer(projectId);
        }

        /// <summary>
        /// Tells a case data import which case attribute columns its target model already has: parameter "CaseColumns" lists them,
        /// comma-separated and in upper case as the import matches them.
        /// </summary>
        private static void PopulateParametersWithCaseColumnInfo(SqlImportDatabaseOperation operation, IDictionary<string, string> parameters)
            => parameters["CaseColumns"] = string.Join(",", operation.CaseAttributeTypeNameToId.Keys);

        private SqlImportDatabaseOperation CreateSqlImportDatabaseOperation(string connectionString) => new SqlImportDatabaseOperation(this, connectionString);

        /// <summary>
        /// The project id when it is given (not zero) and the current user may read the project, else null.
        /// </summary>
        private long? ValidateAccessibleProjectId(long projectId)
            => projectId != 0 && SessionManager.UserHasPermissionForProject(new[] { PermissionType.Read }, projectId) ? projectId : null;

        /// <summary>
        /// The first model of the project that the current user may read, or null when there is none.
        /// </summary>
        private ModelViewId GetFirstAccessibleModelIdInProject(long? projectId)
        {
            var model = GetModelsWithoutPermissionCheck(null).FirstOrDefault(m => m.ProjectId == projectId && SessionManager.UserHasPermissionForModel(new[] { PermissionType.Read }, m.Id));
            return model == null ? null : new ModelViewId(projectId, model.Id, null);
        }

        /// <summary>
        /// Adds the processing log entry to an analysis made by the SQL pieces (as <see cref="InMemory.AnalysisManager"/> does for its own).
        /// </summary>
        private void WriteProcessingLog(SqlDatabaseOperation operation, GenericAnalysis result, ModelViewId ids, Model model, DebugTimer processingTimer, ObjectCounts objectCounts,
            AnalysisType analysisType, bool boundToModel, int userId, string userName = null)
        {
            if (boundToModel && ids?.ModelId != null)
                model ??= GetModelInformation(ids.ModelId.Value);
            var projectId = boundToModel ? model?.ProjectId : null;
            userName ??= SessionManager.CurrentUser?.Name ?? "";
            result.AddProcessingLog(processingTimer?.GetElapsedTime() ?? 0, ids, model, projectId, projectId == null ? "" : GetProjectNameByProjectId(projectId.Value), objectCounts, userId, userName);
        }


        /// <summary>
        /// Checks the password against the directory of the system settings LDAP*: the user whose LDAPUserIdAttributeName is the log-on
        /// name (and who matches LDAPUserFilter) is looked up under LDAPUserSearchBase with the server account, then bound to with the
        /// password. A known user (<paramref name="userId"/>) who passes gets a new session.
        /// </summary>
        private bool AuthenticateAgainstLdap(string logOnName, string password, int? userId, out string sessionId, IDictionary<string, string> parameters)
        {
            sessionId = null;
            var settings = ((InMemoryCore)this).CoreSettings.Current;
            var uri = new Uri(settings.LDAPConnectionString);
            var secure = string.Equals(uri.Scheme, "ldaps", StringComparison.OrdinalIgnoreCase);
            using var connection = new LdapConnection(new LdapDirectoryIdentifier(uri.Host, uri.Port > 0 ? uri.Port : secure ? 636 : 389)) { AuthType = AuthType.Basic };
            connection.SessionOptions.ProtocolVersion = 3;
            connection.SessionOptions.SecureSocketLayer = secure;
            connection.Bind(new System.Net.NetworkCredential(settings.LDAPServerUserName, settings.LDAPServerPassword));

            // RFC 4515: the special characters of a filter value are written as \xx.
            var escapedLogOnName = string.Concat(logOnName.Select(c => c is '\\' or '*' or '(' or ')' or '\0' ? $"\\{(int)c:x2}" : c.ToString()));
            var userFilter = $"({settings.LDAPUserIdAttributeName}={escapedLogOnName})";
            var filter = string.IsNullOrEmpty(settings.LDAPUserFilter) ? userFilter : $"(&{settings.LDAPUserFilter}{userFilter})";
            var response = (SearchResponse)connection.SendRequest(new SearchRequest(settings.LDAPUserSearchBase, filter, SearchScope.Subtree));
            if (response.Entries.Count != 1)
                return false;
            try
            {
                connection.Bind(new System.Net.NetworkCredential(response.Entries[0].DistinguishedName, password));
            }
            catch (LdapException)
            {
                return false;
            }

            using (var sqlConnection = Functions.CreateSqlConnection(ConnectionString, System.Reflection.MethodBase.GetCurrentMethod()))
            {
                sqlConnection.Open();
                CreateSession(sqlConnection, userId.Value, out sessionId, parameters);
            }
            return true;
        }

        /// <summary>
        /// Reads the metadata of the models with the given function in an operation of its own. The cache type names the slot of the brief
        /// reads, but the models are read anew each time: the caller adds the views and types of this read to them.
        /// </summary>
        private List<Model> GetModelMetadataList(long? cacheType, string sqlWheres, string sqlJoins, Func<SqlDatabaseOperation, List<Model>> readModels)
            => SqlDatabaseOperation.OperationWrapper(CreateOperation, readModels, nameof(GetModelMetadataList));

        /// <summary>
        /// The parameters with those of the report named by parameter "ReportId" added: the report's settings and its model and view ids.
        /// The parameters given by the caller win over the report's.
        /// </summary>
        private IDictionary<string, string> ExpandAllReportParameters(IDictionary<string, string> parameters)
        {
            var report = GetReports(new[] { parameters.GetParameterValue("ReportId", 0L) }).FirstOrDefault() ?? throw UnauthorizedAccess.Make();
            var expanded = new Dictionary<string, string>(report.Settings ?? new Dictionary<string, string>());
            report.ModelViewId.AddIdsToParameterContainer(expanded);
            foreach (var parameter in parameters)
                expanded[parameter.Key] = parameter.Value;
            return expanded;
        }

        /// <summary>
        /// Completes the ids from what is given: a view gives its model and project, a model its project, a data table its project, and
        /// names are looked up among the projects, models and filters the current user sees. Ids of a project the user may not read give
        /// empty ids. <paramref name="strictArgCompatibility"/> tells that some id or name was given, so none may be replaced by defaults.
        /// </summary>
        private ModelViewId GetSymbolicId(long? viewId, string filterName, long? modelId, string modelName, long? projectId, string projectName, long? tableId,
            out bool strictArgCompatibility)
        {
            strictArgCompatibility = viewId != null || filterName != null || modelId != null || modelName != null || projectId != null || projectName != null || tableId != null;

            var ids = viewId != null ? GetIdsByFilterId(viewId.Value)
                : modelId != null ? new ModelViewId(GetProjectIdByModelId(modelId.Value), modelId, null)
                : new ModelViewId(projectId, null, null);
            if (ids.ProjectId == null && tableId != null)
                ids.ProjectId = PaContext.OperationWrapper(ConnectionString, dbContext => dbContext.GetProjectIdForDataTableId(tableId.Value), nameof(GetSymbolicId));
            if (ids.ProjectId == null && projectName != null)
                ids.ProjectId = GetProjects().FirstOrDefault(project => project.Name == projectName)?.ProjectId;
            if (ids.ModelId == null && modelName != null)
            {
                var model = GetModels().FirstOrDefault(item => item.Name == modelName && (ids.ProjectId == null || item.ProjectId == ids.ProjectId));
                ids.ModelId = model?.Id;
                ids.ProjectId ??= model?.ProjectId;
            }
            if (ids.ViewId == null && filterName != null && ids.ModelId != null)
                ids.ViewId = GetViewsForModel(ids.ModelId.Value, false).FirstOrDefault(view => view.Name == filterName)?.Id;

            if (ids.ProjectId != null && !SessionManager.UserHasPermissionForProject(new[] { PermissionType.Read }, ids.ProjectId.Value))
                return new ModelViewId();
            return ids;
        }

        /// <summary>
        /// The filters of the model that the current user may see (with <paramref name="visibleOnly"/>, only the active ones).
        /// </summary>
        public IEnumerable<View> GetViewsForModel(long modelId, bool visibleOnly)
            => new Common.Sql.Operations.Filters.GetFiltersForModel((InMemoryCore)this)
                .Execute(new Common.Sql.Operations.Filters.GetFiltersForModel.Request { UserId = SessionManager.CurrentUserId, ModelId = modelId, VisibleOnly = visibleOnly, CheckPermissions = true })
                .GetAwaiter().GetResult().Filters;
        #endregion
    }
}
