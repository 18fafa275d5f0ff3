/*
 * Runs SQL Server T-SQL on the platform's main database for projects, models, views, reports,
 * client sessions, user roles and groups, the model work queue and model compatibility checks. The
 * static wrappers build an operation through GetSafeOperation and pass it to the base
 * OperationWrapper, optionally inside SqlUtils.ExecuteDeadlockingAction. Instance methods share
 * the one connection and transaction held by the base class and often commit part-way, so later
 * steps run in fresh transaction units. Deletion is staged: a model or project is first flagged
 * archived, and only a real delete removes dependent rows table by table, each chunk committed on
 * its own and reported through ProgressHelper. SessionManager must be set before any method that
 * checks permissions or announces permission changes, because those paths dereference it without a
 * null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selvano.Utils;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Session;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Microsoft.Data.SqlClient;
using System.Diagnostics;
using System.Data;
using Newtonsoft.Json;
using Selvano.ProcessAnalyzer.Common.Analysis;
using System.Data.SqlTypes;
using System.Text;
using System.Dynamic;
using System.Text.RegularExpressions;
using System.Globalization;
using Selvano.ProcessAnalyzer.Common.Integration;
using Functions = Selvano.Utils.Functions;

namespace Selvano.ProcessAnalyzer.Common.Sql
{
    /// <summary>
    /// Adds to the base operation the ids of the current project and model, the session manager
    /// used for permission checks and cache refreshes, and the SQL for each domain area; one
    /// instance is meant to be used by one caller at a time, since several members write shared
    /// properties such as ProjectId and ModelId.
    /// </summary>
    public class SqlDatabaseOperation : SqlDatabaseOperationBase
    {
        /// <summary>
        /// The statements here are T-SQL for SQL Server, so the connection and transaction are
        /// SqlClient's.
        /// </summary>
        public new SqlConnection Connection => (SqlConnection)base.Connection;

        /// <summary>
        /// Null when the operation was built without a transaction; the instance
        /// ExecuteDeadlockingAction checks for that before committing or rolling back.
        /// </summary>
        public new SqlTransaction Transaction => (SqlTransaction)base.Transaction;

        /// <summary>
        /// Hands the base OperationWrapper a factory rather than a ready instance, so the operation
        /// is built inside the wrapper; no session manager is attached, so callbacks must not use
        /// paths that need SessionManager.
        /// </summary>
        public static TResult OperationWrapper<TResult>(string connectionString, bool beginTransaction, Func<SqlDatabaseOperation, TResult> func, string dbOperationName)
        {
            return OperationWrapper(() => GetSafeOperation(connectionString, null, beginTransaction), func, dbOperationName);
        }

        public static void OperationWrapper(string connectionString, bool beginTransaction, Action<SqlDatabaseOperation> action, string dbOperationName)
        {
            // Same as the generic overload for callbacks that return nothing.
            OperationWrapper(() => GetSafeOperation(connectionString, null, beginTransaction), action, dbOperationName);
        }

        /// <summary>
        /// The deadlock handler wraps the whole OperationWrapper call, so any repeat it makes calls
        /// the factory again and builds a fresh operation instead of reusing one whose transaction
        /// was rolled back.
        /// </summary>
        public static TResult OperationWrapperWithDeadlockHandling<TResult>(string connectionString, bool beginTransaction, Func<SqlDatabaseOperation, TResult> func, string dbOperationName = null)
        {
            return SqlUtils.ExecuteDeadlockingAction(() => OperationWrapper(() => GetSafeOperation(connectionString, null, beginTransaction), func, dbOperationName));
        }

        public static void OperationWrapperWithDeadlockHandling(string connectionString, bool beginTransaction, Action<SqlDatabaseOperation> action, string dbOperationName = null)
        {
            SqlUtils.ExecuteDeadlockingAction(() => OperationWrapper(() => GetSafeOperation(connectionString, null, beginTransaction), action, dbOperationName));
        }

        /// <summary>
        /// Variant for callers that need a custom constructor, for example one sharing an existing
        /// connection; the factory is called again on every attempt.
        /// </summary>
        public static TResult OperationWrapperWithDeadlockHandling<TResult>(Func<SqlDatabaseOperation> operationConstructor, Func<SqlDatabaseOperation, TResult> func, string dbOperationName = null)
        {
            return SqlUtils.ExecuteDeadlockingAction(() => OperationWrapper(operationConstructor, func, dbOperationName));
        }

        /// <summary>
        /// Adapts the action into a function that returns true so it can reuse the generic
        /// overload; the boolean result is discarded.
        /// </summary>
        public static void OperationWrapperWithDeadlockHandling(Func<SqlDatabaseOperation> operationConstructor, Action<SqlDatabaseOperation> action, string dbOperationName = null)
        {
            OperationWrapperWithDeadlockHandling(operationConstructor, operation =>
            {
                action(operation);
                return true;
            }, dbOperationName);
        }

        /// <summary>
        /// Set by CreateProject to the identity of the inserted project; null until then.
        /// </summary>
        public long? ProjectId { get; set; }
        /// <summary>
        /// Set by the constructors and by CreateModel; ProcessModelWorkQueueItems falls back to it
        /// when no operation id is given, and a value of 0 means no model is selected.
        /// </summary>
        public long ModelId { get; set; }
        public long TableId { get; set; }
        public long DefaultViewId { get; set; }
        /// <summary>
        /// Needed by CreateProject, CreateModel, DeleteModel, SetModel, SetProject, the project
        /// deletion methods and the permission queries; they call it directly, so a null value
        /// fails with a NullReferenceException.
        /// </summary>
        public ISessionManager SessionManager { get; set; }
        /// <summary>
        /// Becomes true only after CreateModel has committed the new model row and its attribute
        /// tables.
        /// </summary>
        public bool ModelCreated { get; private set; }

        // Bulk copy settings for writing results into the sandbox database (defaults as in PA_CONFIGURATION).
        public int SandboxBulkCopyTimeout { get; set; } = 600;
        public int SandboxBulkCopyBatchSize { get; set; } = 5000;

        /// <summary>
        /// Always asks the base class to begin a transaction; connectionToPaMainDatabase is
        /// forwarded unchanged, and registerMessageListener false leaves server info messages
        /// unforwarded.
        /// </summary>
        public SqlDatabaseOperation(
            string connectionString,            
            long modelId = 0,
            bool connectionToPaMainDatabase = true,
            bool registerMessageListener = true)
            : base(connectionString, true, connectionToPaMainDatabase)
        {
            ModelId = modelId;
            if (registerMessageListener)
            {
                RegisterConnectionMessageWriter();
            }
        }

        /// <summary>
        /// Used by GetSafeOperation when no ambient operation exists; here the caller decides
        /// whether a transaction is begun, and info messages are always forwarded.
        /// </summary>
        public SqlDatabaseOperation(string connectionString, bool beginTransaction) : base(connectionString, beginTransaction, true)
        {
            RegisterConnectionMessageWriter();
        }

        /// <summary>
        /// Wraps a connection that already exists; ModelId defaults to 0 when not given.
        /// </summary>
        public SqlDatabaseOperation(
            SqlConnection connection,            
            long modelId = 0)
            : base(connection, true)
        {
            ModelId = modelId;
            RegisterConnectionMessageWriter();
        }

        /// <summary>
        /// Joins an existing connection and transaction; with makeConnectionOwner left false, as in
        /// GetSafeOperation, the flag passed to the base is false.
        /// </summary>
        public SqlDatabaseOperation(
            SqlConnection connection,
            SqlTransaction transaction,
            bool makeConnectionOwner = false,
            long modelId = 0)
            : base(connection, transaction, makeConnectionOwner)
        {
            ModelId = modelId;
            RegisterConnectionMessageWriter();
        }

        /// <summary>
        /// Returns an open reader whose rows are (VAR_ID, VAR_HASH_STRING); the caller owns and
        /// must dispose it, and reads the two columns in that order.
        /// </summary>
        private SqlDataStackReader GetVariationPathsReader(ModelViewId ids)
        {
            // A view id takes precedence: its model is looked up through PA_VIEW in a subquery, so
            // a view id with no PA_VIEW row yields no variations at all.
            if (ids.ViewId.HasValue)
            {
                var cmd = CreateCommand(@"
SELECT 
  VAR_ID, 
  VAR_HASH_STRING 
FROM PA_VARIATION
WHERE VAR_MODEL_ID = (SELECT VIE_MODEL_ID FROM PA_VIEW WHERE VIE_ID = @viewId)
");
                cmd.Parameters.Add(new SqlParameter("@viewId", SqlDbType.BigInt) { Value = ids.ViewId.Value });
                return cmd.ExecuteStackReader();
            }
            else
            {
                var cmd = CreateCommand(@"
SELECT 
  VAR_ID, 
  VAR_HASH_STRING 
FROM PA_VARIATION
WHERE VAR_MODEL_ID = @modelId
");
                // Reached only without a view id; ModelId.Value throws InvalidOperationException
                // when the ids carry neither a view nor a model.
                cmd.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = ids.ModelId.Value });
                return cmd.ExecuteStackReader();
            }
        }

        /// <summary>
        /// Maps every variation id of the model to its path as an id array decoded by
        /// VariationCore; a repeated id would overwrite the earlier entry.
        /// </summary>
        public IDictionary<long, long[]> GetVariationPaths(ModelViewId ids)            
        {
            using (var reader = GetVariationPathsReader(ids))
            {
                var result = new Dictionary<long, long[]>();
                while (reader.Read())
                {
                    var id = reader.GetInt64();
                    var s = reader.GetString();
                    result[id] = VariationCore.VariationPathStringToArray(s);
                }

                return result;
            }
        }

        /// <summary>
        /// Like GetVariationPaths but keeps each path as a string after
        /// VariationCore.ApplyHiddenIdsToPathString has applied the hidden event types, so that
        /// different variations can end up with equal strings; GetCombinedVariationPathsForView
        /// relies on that to group them.
        /// </summary>
        public IDictionary<long, string> GetVariationPathsAsStrings(ModelViewId ids, IEnumerable<long> hiddenEventTypes)
        {
            using (var reader = GetVariationPathsReader(ids))
            {
                // Materialised once so the enumerable is not re-enumerated for every row; a null
                // list stays null and is passed on as null.
                var hiddenEventTypesArr = hiddenEventTypes?.ToArray();
                var result = new Dictionary<long, string>();
                while (reader.Read())
                {
                    var id = reader.GetInt64();
                    var s = reader.GetString();
                    result[id] = VariationCore.ApplyHiddenIdsToPathString(s, hiddenEventTypesArr);
                }

                return result;
            }
        }

        /// <summary>
        /// Forwards SQL Server info messages to ProgressHelper, except when the event carries
        /// exactly one error and its number is 8153 or 2701; if several errors arrive together, all
        /// are forwarded even when one of them has such a number.
        /// </summary>
        private void AddMessage(object sender, SqlInfoMessageEventArgs e)
        {
            if (!(e.Errors.Count == 1 && 
                (e.Errors[0].Number == 8153 || e.Errors[0].Number == 2701)))
            {
                ProgressHelper.AddMessage(e.Message);
            }
        }

        private void RegisterConnectionMessageWriter()
        {
            if (Connection != null)
            {
                // Remove first to make sure the handler is not registered multiple times.
                Connection.InfoMessage -= AddMessage;
                Connection.InfoMessage += AddMessage;
            }
        }

        /// <summary>
        /// When ProgressHelper already holds a database operation and no new transaction is
        /// requested, the new operation shares that connection and transaction without owning them,
        /// so its statements join the ambient transaction and connectionString is ignored;
        /// otherwise a new connection is opened from connectionString, with a transaction only when
        /// beginTransaction is true.
        /// </summary>
        public static SqlDatabaseOperation GetSafeOperation(
            string connectionString,
            ISessionManager sessionManager = null, 
            bool beginTransaction = false)
        {
            // A crude way to control correct transaction usage.
            if (ProgressHelper.DatabaseOperation != null && !beginTransaction)
            {
                var primaryDatabaseSettings = ProgressHelper.DatabaseOperation;
                // Uses the four-argument constructor with makeConnectionOwner false, so disposing
                // this operation is not meant to close the shared connection; ModelId stays 0
                // here.
                var op = new SqlDatabaseOperation((SqlConnection)primaryDatabaseSettings.Connection, (SqlTransaction)primaryDatabaseSettings.Transaction);
                op.SessionManager = sessionManager;
                return op;
            }            

            return new SqlDatabaseOperation(connectionString, beginTransaction) { SessionManager = sessionManager };
        }

        #region Create project, model, activity and view


        /// <summary>
        /// Returns ids of models named modelName that the user may see with Present permission;
        /// CreateModel uses the count to decide whether a name-based replacement is unique.
        /// </summary>
        private IEnumerable<long> GetAvailableModelIdsForModelName(string modelName, int userId)
        {
            // PermissionManager builds the statement and the name condition is spliced in; the
            // statement expects @userId, @modelName and @compatibilityVersion, which are supplied
            // next.
            string sql = PermissionManager.GetModelIdsWithPermissionsSql(new[] { PermissionType.Present }, true, false, true,
                @"(MOD_NAME = @modelName)");
            var cmd = CreateCommand(sql);
            cmd.Parameters.Add(new SqlParameter("@userId", SqlDbType.BigInt) { Value = userId });
            cmd.Parameters.Add(new SqlParameter("@modelName", SqlDbType.NVarChar) { Value = modelName });
            cmd.Parameters.AddWithValue("@compatibilityVersion", 3);
            using (var reader = cmd.ExecuteStackReader())
            {
                return reader.GetInt64List();
            }
        }

        /// <summary>
        /// Inserts the project, records its id, commits, grants the creator role id 1 on it and
        /// refreshes the session manager's project permission cache; the whole block is repeated by
        /// SqlUtils.ExecuteDeadlockingAction if that handler retries.
        /// </summary>
        public long CreateProject(
            string name,
            string description,
            int flags,            
            int userId,
            long? parentProjectId = null
            )
        {
            return SqlUtils.ExecuteDeadlockingAction(() =>
            {
                // SCOPE_IDENTITY returns the id generated by this insert; @createdDate and @userId
                // fill both the created and the last-modified columns, so a new project starts
                // with equal values.
                string sql = @"
INSERT INTO PA_PROJECT
(PRO_NAME, PRO_DESCRIPTION, PRO_FLAGS, PRO_CREATED_DATE, PRO_CREATED_BY, PRO_LAST_MODIFIED_DATE, PRO_LAST_MODIFIED_BY, PRO_PARENT_ID) 
VALUES (@name, @description, @flags, @createdDate, @userId, @createdDate, @userId, @parentProjectId); 
SELECT SCOPE_IDENTITY();
";
                var cmd2 = CreateCommand(sql);
                cmd2.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar) { Value = name });
                cmd2.Parameters.Add(new SqlParameter("@description", SqlDbType.NVarChar) { Value = description });
                cmd2.Parameters.Add(new SqlParameter("@flags", SqlDbType.Int) { Value = flags });
                cmd2.Parameters.Add(new SqlParameter("@createdDate", SqlDbType.DateTime) { Value = new SqlDateTime(DateTime.Now) });
                cmd2.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId });
                // A null parent is sent as DBNull, which makes the project a root project.
                cmd2.Parameters.AddWithValue("@parentProjectId", (object)parentProjectId ?? DBNull.Value);
                var newProjectId = Convert.ToInt64(cmd2.ExecuteScalar());

                ProjectId = newProjectId;

                // Committing first means a rollback triggered while granting the role, through the
                // instance ExecuteDeadlockingAction, cannot undo the project insert.
                Commit();
                GrantRole(userId, 1, newProjectId);
                // SessionManager must be set; its cache is refreshed only after the role row is
                // committed by GrantRole.
                SessionManager.OnProjectPermissionsChanged(newProjectId);

                return newProjectId;
            });
        }

        /// <summary>
        /// Optionally archives a model being replaced, inserts the new model row with the user's
        /// complexity limits, creates the default attribute tables when the configuration does not
        /// name external case or event sources, commits, and returns the new id;
        /// checkUserPermissionForModelDeletion is called with the user id and the model id before
        /// any replacement.
        /// </summary>
        public long CreateModel(string modelName, string overwriteStr, long projectId, int userId, Action<int, long> checkUserPermissionForModelDeletion, string configurationJson = null)
        {
            return SqlUtils.ExecuteDeadlockingAction(() =>
            {
                long overwrite = 0;
                SqlCommand cmd;
                // overwriteStr rules: null or empty replaces nothing; text that is not a boolean
                // must be a model id, so "42" replaces model 42 and "abc" throws FormatException;
                // "True" replaces the only visible model of the same name; "False" replaces
                // nothing.
                if (!string.IsNullOrEmpty(overwriteStr))
                {
                    if (!bool.TryParse(overwriteStr, out var replaceAny))
                    {
                        overwrite = long.Parse(overwriteStr);
                    }
                    else if (replaceAny)
                    {
                        var availableModels = GetAvailableModelIdsForModelName(modelName, userId).ToList();
                        // Two visible models sharing the name leave no single target, so the call
                        // is refused instead of guessing.
                        if (availableModels.Count > 1)
                        {
                            throw UnsupportedOperation.Make("There are multiple models with name \"" + modelName + "\".");
                        }

                        // When replaceAny is true and no model of this name is visible, nothing is
                        // replaced.
                        overwrite = availableModels.FirstOrDefault();
                    }
                    if (overwrite != 0)
                    {
                        checkUserPermissionForModelDeletion(userId, overwrite);
                        // DeleteModel is called with reallyDelete left false, so the replaced
                        // model is only moved to the recycle bin, and that move is committed
                        // before the new model is inserted.
                        DeleteModel(overwrite, userId);
                    }
                }

                // The three limits read here are stored on the model row; a maximum event count of
                // exactly 0 means the user may not create models.
                SqlUtils.GetMaximumModelComplexityForUser(Connection, Transaction,
                    userId, out var maxModelEvents, out var maxModelEventAttributes, out var maxModelCaseAttributes);

                if (maxModelEvents == 0)
                {
                    throw UnauthorizedAccess.Make();
                }

                // The configuration column and its value are added to the insert only when JSON is
                // supplied, so an empty string leaves MOD_CONFIGURATION unset.
                var configurationJsonBlock = String.IsNullOrEmpty(configurationJson) ? "" : ", MOD_CONFIGURATION";
                var configurationJsonValueBlock = String.IsNullOrEmpty(configurationJson) ? "" : ", @configurationJson";

                // When replacing, the same batch points the old model's MOD_REPLACED_BY_MODEL_ID
                // at the new id held in the @modelId output variable, so the link exists as soon
                // as the insert succeeds.
                var replacedModelParameter = overwrite != 0 ?
$@"
UPDATE PA_MODEL 
SET MOD_REPLACED_BY_MODEL_ID = @modelId
WHERE MOD_ID = @replacedModelId
" : "";

                cmd = CreateCommand($@"
INSERT INTO PA_MODEL
(MOD_NAME, MOD_PROJECT_ID, MOD_CREATED_DATE, MOD_CREATED_BY, MOD_MAX_NUM_EVENTS, 
 MOD_MAX_NUM_EVENT_ATTRIBUTE_TYPES, MOD_MAX_NUM_CASE_ATTRIBUTE_TYPES{configurationJsonBlock}) 
VALUES 
(@modelName, @projectId, @createdDate, @userId, @maxNumEvents, 
@maxNumEventAttributes, @maxNumCaseAttributes{configurationJsonValueBlock}); 
SELECT @modelId = SCOPE_IDENTITY();
{replacedModelParameter}
");
                cmd.Parameters.Add(new SqlParameter("@modelName", SqlDbType.NVarChar) { Value = modelName });
                cmd.Parameters.Add(new SqlParameter("@projectId", SqlDbType.BigInt) { Value = projectId });
                cmd.Parameters.Add(new SqlParameter("@createdDate", SqlDbType.DateTime) { Value = new SqlDateTime(DateTime.Now) });
                cmd.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId });
                // Always supplied, even when the UPDATE block is absent and the parameter goes
                // unused.
                cmd.Parameters.Add(new SqlParameter("@replacedModelId", SqlDbType.BigInt) { Value = overwrite });
                var modelIdParam = new SqlParameter("@modelId", SqlDbType.BigInt) { Direction = ParameterDirection.Output };
                cmd.Parameters.Add(modelIdParam);
                cmd.Parameters.AddWithValue("@maxNumEvents", (object)maxModelEvents ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@maxNumEventAttributes", (object)maxModelEventAttributes ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@maxNumCaseAttributes", (object)maxModelCaseAttributes ?? DBNull.Value);
                if (!String.IsNullOrEmpty(configurationJson))
                {
                    cmd.Parameters.Add(new SqlParameter("@configurationJson", SqlDbType.NVarChar) { Value = configurationJson });
                }
                cmd.ExecuteNonQuery();

                // Read from the output parameter filled by SELECT @modelId = SCOPE_IDENTITY(); the
                // property then feeds the attribute table names below and the return value.
                ModelId = Convert.ToInt64(modelIdParam.Value);
                var configuration = Model.GetConfigurationFromJson(configurationJson);
                var additionalCommands = "";
                // A configuration without a Cases data source (or no configuration at all) gets a
                // key-only case attribute table; for ModelId 17 it is named PA_ATTRIBUTE_CASE_17_1
                // with primary key CA_CASE_ID and fill factor 80.
                if (configuration?.DataSource?.Cases == null)
                {
                    additionalCommands += string.Format(@"
CREATE TABLE {0} (
CA_CASE_ID BIGINT PRIMARY KEY WITH FILLFACTOR = {1}
)
", string.Format("PA_ATTRIBUTE_{0}_{1}_{2}", "CASE", ModelId, 1), 80);
                }
                // Same rule for events, producing for example PA_ATTRIBUTE_EVENT_17_1 keyed by
                // EA_EVENT_ID.
                if (configuration?.DataSource?.Events == null)
                {
                    additionalCommands += string.Format(@"
CREATE TABLE {0} (
EA_EVENT_ID BIGINT PRIMARY KEY WITH FILLFACTOR = {1}
)
", string.Format("PA_ATTRIBUTE_{0}_{1}_{2}", "EVENT", ModelId, 1), 80);
                }
                // Both CREATE TABLE statements run in one batch; when both data sources are
                // configured nothing is executed.
                if (!String.IsNullOrEmpty(additionalCommands))
                {
                    cmd = CreateCommand(additionalCommands);
                    cmd.ExecuteNonQuery();
                }

                // The commit comes before ModelCreated and the session manager notification, so
                // both reflect committed data.
                Commit();

                ModelCreated = true;

                SessionManager.OnModelPermissionsChanged(ModelId);

                return ModelId;
            });
        }

        /// <summary>
        /// Delegates to SqlUtils.AddActivity on the shared connection and transaction; unlike
        /// CreateView it is not wrapped in deadlock handling.
        /// </summary>
        public long CreateActivity(long modelId, string activityName)
        {
            return SqlUtils.AddActivity(Connection, Transaction, modelId, activityName);
        }

        /// <summary>
        /// The view is created through SqlUtils inside deadlock handling; the trailing null
        /// argument is passed through unchanged.
        /// </summary>
        public long CreateView(long modelId, int userId, long parentViewId, PublishMode publishMode, string name, DateTime createdDate, long caseSampleSize)
        {
            return SqlUtils.ExecuteDeadlockingAction(() =>
            {
                return SqlUtils.CreateView(Connection, Transaction, modelId, userId, parentViewId, publishMode, name, createdDate, caseSampleSize, null);
            });
        }

        #endregion

        #region Model and view cache handling

        public void DropExpiredCacheTables()
        {
            // The LEFT JOIN keeps views without a model; their MOD_FLAGS is NULL, coalesces to 0
            // and never counts as archived, so only the Closed publish mode can select them.
            string sql = SqlUtils.GetCachedEventTableDeletionSql($@"
SELECT 
  VIE_ID
FROM
  PA_VIEW
    LEFT OUTER JOIN PA_MODEL ON
      VIE_MODEL_ID = MOD_ID
WHERE
  ((COALESCE(MOD_FLAGS, 0) & {(int) ModelFlags.Archived} = {(int) ModelFlags.Archived}) OR 
   (VIE_PUBLISH_MODE = {(int) PublishMode.Closed})) AND 
  ((VIE_LAST_CACHE_ACCESS IS NULL) OR
   (CAST(DATEDIFF(s, VIE_LAST_CACHE_ACCESS, GETDATE()) AS FLOAT) >= @expirationTimeout))
");
            var cmd = CreateCommand(sql);
            // 86400 seconds, or 24 hours: a closed view last read 25 hours ago (90000 seconds)
            // qualifies, one read 23 hours ago (82800) does not. GetViewObjectCountUpdateSql
            // refreshes VIE_LAST_CACHE_ACCESS, which restarts this clock.
            cmd.Parameters.Add(new SqlParameter("@expirationTimeout", SqlDbType.BigInt) { Value = 86400 });
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Drops the cache tables of every view with no condition on model state, publish mode or
        /// access time.
        /// </summary>
        public void DropAllCacheTables()
        {
            string sql = SqlUtils.GetCachedEventTableDeletionSql(@"
SELECT 
  VIE_ID
FROM
  PA_VIEW
");

            var cmd = CreateCommand(sql);
            cmd.ExecuteNonQuery();
        }

        #endregion

        #region Delete model

        /// <summary>
        /// Archives a model: clears links from models that were replaced by it, sets the Archived
        /// flag and archive date, records who did it when userId is given, and commits; it accounts
        /// for two progress steps.
        /// </summary>
        public void MoveModelToRecycleBin(long modelId, int? userId)
        {
            ProgressHelper.IncreaseProgressMaximum(2);

            // The WHERE clause skips models already archived, so a second call changes nothing and
            // keeps the first archive date and user.
            string sql = $@"
UPDATE PA_MODEL 
SET MOD_REPLACED_BY_MODEL_ID = NULL 
WHERE MOD_REPLACED_BY_MODEL_ID = @modelId

UPDATE PA_MODEL 
SET 
  MOD_FLAGS = (COALESCE(MOD_FLAGS, 0) | {(int)ModelFlags.Archived}),
  MOD_ARCHIVED_DATE = GETDATE()
  {(userId != null ? ", MOD_ARCHIVED_BY = @userId" : "")}
WHERE (MOD_ID = @modelId) AND (COALESCE(MOD_FLAGS, 0) & {(int)ModelFlags.Archived} = 0)
";

            var cmd = CreateCommand(sql);
            cmd.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
            // Always supplied, as 0 when userId is null, although the statement references @userId
            // only when a user is given.
            cmd.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId ?? 0 });
            cmd.ExecuteCancelableNonQuery();
            ProgressHelper.AdvanceProgress(1);

            // Commits on its own, so callers inside DeleteChunk get one more commit from
            // DeleteChunk afterwards.
            Commit();
            ProgressHelper.AdvanceProgress(1);
        }

        /// <summary>
        /// Runs one deletion step under deadlock handling, commits it and advances progress by one;
        /// every step is its own transaction unit, so a failure later leaves earlier steps
        /// committed.
        /// </summary>
        private void DeleteChunk(Action deleteChunkAction)
        {
            // The instance ExecuteDeadlockingAction commits pending work before the step, so a
            // rollback on retry only discards the step itself.
            ExecuteDeadlockingAction(deleteChunkAction);
            Commit();
            ProgressHelper.AdvanceProgress(1);
        }

        /// <summary>
        /// Without reallyDelete the model is only archived and the method returns after refreshing
        /// model permissions; with reallyDelete it then deletes dependent rows table by table,
        /// drops the model's extended attribute tables and finally removes the PA_MODEL row itself.
        /// </summary>
        public void DeleteModel(long modelId, int? userId, bool reallyDelete = false)
        {
            // Raises the progress maximum before any work starts; DeleteChunkInChunks raises it
            // further when a table needs more than one chunk.
            ProgressHelper.IncreaseProgressMaximum(reallyDelete ? 37 : 1);

            DeleteChunk(() =>
            {
                // Update the model so that there will be no foreign key reference to this model.
                MoveModelToRecycleBin(modelId, userId);
                ProgressHelper.AdvanceProgress(1);
            });

            SessionManager.OnModelPermissionsChanged(modelId);

            // If not actually deleting the model from the database, return here.
            if (!reallyDelete)
            {
                return;
            }

            // Report settings are removed before reports, and filter rule parameters before filter
            // rules, so rows that point at other rows go first.
            DeleteChunkInChunks("PA_REPORT_SETTING", "RES_MODEL_ID", modelId);            

            DeleteChunkInChunks("PA_REPORT", "REP_MODEL_ID", modelId);            

            DeleteChunkInChunks("PA_VIEW_FILTER_RULE_PARAMETER", "VFP_MODEL_ID", modelId);            

            DeleteChunkInChunks("PA_VIEW_FILTER_RULE", "VFR_MODEL_ID", modelId);            

            // The TABLOCKX hint is passed into every DELETE TOP issued for PA_VIEW.
            DeleteChunkInChunks("PA_VIEW", "VIE_MODEL_ID", modelId, "WITH (TABLOCKX)");            

            DeleteChunk(() =>
            {
                // Drops every table whose name begins PA_ATTRIBUTE_CASE_{modelId}_; the brackets
                // make underscores literal in LIKE, so for model 17 the pattern matches
                // PA_ATTRIBUTE_CASE_17_1 but not PA_ATTRIBUTE_CASE_170_1, because an underscore
                // must follow the id directly.
                string dropExtendedCaseAttributeTablesSql = string.Format(@"
DECLARE @tableName SYSNAME, @dynamicSql NVARCHAR(MAX)
DECLARE TableNameCursor CURSOR FOR
  SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WITH (READUNCOMMITTED) WHERE TABLE_NAME LIKE 'PA[_]ATTRIBUTE[_]CASE[_]{0}[_]%'

OPEN TableNameCursor

FETCH NEXT FROM TableNameCursor INTO @tableName
WHILE @@FETCH_STATUS = 0
BEGIN
  SET @dynamicSql = 'DROP TABLE ' + @tableName;
  EXEC (@dynamicSql)
  FETCH NEXT FROM TableNameCursor INTO @tableName
END
CLOSE TableNameCursor
DEALLOCATE TableNameCursor
 ", modelId);
                // Table names come from a cursor and each DROP is run as dynamic SQL, since DROP
                // TABLE cannot take its name from a variable.
                CreateCommand(dropExtendedCaseAttributeTablesSql).ExecuteCancelableNonQuery();
                ProgressHelper.AdvanceProgress(1);

                // Same loop for the event attribute tables, using the PA_ATTRIBUTE_EVENT_ prefix.
                string dropExtendedEventAttributeTablesSql = string.Format(@"
DECLARE @tableName SYSNAME, @dynamicSql NVARCHAR(MAX)
DECLARE TableNameCursor CURSOR FOR
  SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WITH (READUNCOMMITTED) WHERE TABLE_NAME LIKE 'PA[_]ATTRIBUTE[_]EVENT[_]{0}[_]%'

OPEN TableNameCursor

FETCH NEXT FROM TableNameCursor INTO @tableName
WHILE @@FETCH_STATUS = 0
BEGIN
  SET @dynamicSql = 'DROP TABLE ' + @tableName;
  EXEC (@dynamicSql)
  FETCH NEXT FROM TableNameCursor INTO @tableName
END
CLOSE TableNameCursor
DEALLOCATE TableNameCursor
 ", modelId);
                CreateCommand(dropExtendedEventAttributeTablesSql).ExecuteCancelableNonQuery();
                ProgressHelper.AdvanceProgress(1);
            });

            // Events are removed before cases and activities, and cases before variations, so rows
            // that reference cases, activities or variations go before the rows they reference.
            DeleteChunkInChunks("PA_ATTRIBUTE_TYPE", "ATY_MODEL_ID", modelId);                       

            DeleteChunkInChunks("PA_EVENT", "EVT_MODEL_ID", modelId);            

            DeleteChunkInChunks("PA_CASE", "CAS_MODEL_ID", modelId);
            
            DeleteChunkInChunks("PA_ACTIVITY", "ACT_MODEL_ID", modelId);            

            DeleteChunkInChunks("PA_VARIATION", "VAR_MODEL_ID", modelId);
            
            DeleteChunkInChunks("PA_USER_ATTRIBUTE", "UAT_MODEL_ID", modelId);

            DeleteChunk(() =>
            {
                // Delete script data.
                string sql = @"
DELETE FROM PA_SCRIPT_PARAMETER WHERE SCP_SCRIPT_ID IN (SELECT SCR_ID FROM PA_SCRIPT WHERE SCR_MODEL_ID = @modelId);
DELETE FROM PA_SCRIPT_LOG WHERE SCL_SCRIPT_ID IN (SELECT SCR_ID FROM PA_SCRIPT WHERE SCR_MODEL_ID = @modelId);
DELETE FROM PA_SCRIPT WHERE SCR_MODEL_ID = @modelId;
";
                var cmd3 = CreateCommand(sql);
                cmd3.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
                cmd3.ExecuteCancelableNonQuery();
                ProgressHelper.AdvanceProgress(1);
            });

            DeleteChunk(() =>
            {
                // Runs again right before the model row is deleted, so replacement links that
                // point at this model and were created after the archive step are also cleared.
                string sql =
@"
UPDATE PA_MODEL 
SET MOD_REPLACED_BY_MODEL_ID = NULL 
WHERE MOD_REPLACED_BY_MODEL_ID = @modelId
";
                var cmd3 = CreateCommand(sql);
                cmd3.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
                cmd3.ExecuteCancelableNonQuery();
                ProgressHelper.AdvanceProgress(1);
            });

            DeleteChunkInChunks("PA_MODEL_WORK_QUEUE", "MOQ_MODEL_ID", modelId);

            // The model row goes last, after every table keyed by this model id has been emptied.
            DeleteChunkInChunks("PA_MODEL", "MOD_ID", modelId);
        }

        /// <summary>
        /// Deletes all rows of tableName whose modelFieldName equals modelId in DELETE TOP batches,
        /// each committed separately by DeleteChunk; withs, such as "WITH (TABLOCKX)", is placed
        /// right after the table name.
        /// </summary>
        private void DeleteChunkInChunks(string tableName, string modelFieldName, long modelId, string withs = null)
        {
            // A chunk size of 0 makes the division below throw DivideByZeroException.
            int chunkSize = Properties.Settings.Default.ModelDeletionChunkSize;
            var command = CreateCommand($@"
SELECT COUNT(1) FROM {tableName} WHERE {modelFieldName} = @modelId;
");
            command.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
            var rowCount = (int)command.ExecuteCancelableScalar();
            // An empty table returns before any progress change or message.
            if (rowCount == 0)
            {
                return;
            }

            ProgressHelper.AddMessage($"Deleting {rowCount} rows from table {tableName} related to model {modelId} using chunk size {chunkSize}.", ErrorCode.Debug);
            // Integer division plus one: 12000 rows with chunk size 5000 gives 1 + 2 = 3 chunks
            // (5000, 5000, 2000); exactly 10000 rows also gives 3, and the last DELETE then
            // removes nothing.
            var chunkCount = 1 + rowCount / chunkSize;
            if (chunkCount > 1)
            {
                // The maximum grows only by the chunks beyond the first.
                ProgressHelper.IncreaseProgressMaximum(chunkCount - 1);
            }

            for (int i = 0; i < chunkCount; i++)
            {
                DeleteChunk(() =>
                {
                    // The captured command variable is replaced for each chunk; the chunk size and
                    // names are interpolated into the text while the model id stays a parameter.
                    command = CreateCommand($@"
DELETE TOP ({chunkSize}) FROM {tableName} {withs ?? ""} WHERE {modelFieldName} = @modelId;
");
                    command.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
                    command.ExecuteCancelableNonQuery();
                });
                ProgressHelper.AddMessage($"Deleted chunk {i + 1}/{chunkCount} from table {tableName}.", ErrorCode.Debug);
            }
        }

        #endregion

        protected IDictionary<string, long> GetNameToIdMappingFromDatabase(long modelId, string selectSqlStr, int extraId32)
        {
            // The instance ExecuteDeadlockingAction commits pending work first, so this read
            // starts a new transaction unit.
            return ExecuteDeadlockingAction(() =>
            {
                var result = new Dictionary<string, long>(StringComparer.InvariantCultureIgnoreCase);
                var cmd = CreateCommand(selectSqlStr);
                cmd.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
                cmd.Parameters.Add(new SqlParameter("@extraId32", SqlDbType.Int) { Value = extraId32 });
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result[reader.GetString(0)] = reader.GetInt64(1);
                    }
                }

                return result;
            });
        }

        #region Project setting handling

        public long GetOrCreateViewForModel(long modelId, int userId, string name, DateTime createdDate, long caseSampleSize)
        {
            return SqlUtils.GetOrCreateViewForModel(Connection, Transaction, modelId, userId, name, createdDate, caseSampleSize);
        }

        /// <summary>
        /// The statement text comes from the base class's GetProjectIdByModelIdSql; a missing row
        /// and a NULL project id both give null.
        /// </summary>
        public long? GetProjectIdForModelId(long modelId)
        {
            using (var cmd = CreateCommand(GetProjectIdByModelIdSql("@modelId")))
            {
                cmd.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
                var result = cmd.ExecuteScalar();
                return result != null && result != DBNull.Value ? (long?)Convert.ToInt64(result) : null;
            }
        }


        #endregion

        #region Statistics

        public void OnViewChanged(long viewId, int userId)
        {
            SqlUtils.OnViewChanged(Connection, Transaction, viewId, userId);
        }

        /// <summary>
        /// Model id 0 is ignored, so callers can pass an unset id without a guard.
        /// </summary>
        public void OnModelChanged(long modelId, int userId, bool newDataImported = false)
        {
            if (modelId != 0)
            {
                SqlUtils.OnModelChanged(Connection, Transaction, modelId, userId, newDataImported);
            }
        }

        /// <summary>
        /// Counts are always written through SqlUtils; attribute type rows are synchronised only
        /// for models that use the PA database as their data source, case types before event types.
        /// </summary>
        public void UpdateModelInformation(long modelId, ObjectCounts objectCounts, int eventAttributeCount, int caseAttributeCount, Model modelInformation)
        {
            SqlUtils.UpdateModelInformation(Connection, Transaction, modelId, objectCounts, eventAttributeCount, caseAttributeCount);

            if (modelInformation.UsesPaDatabaseAsDataSource)
            {
                UpdateAttributes(modelId, ExtraAttributeType.Case, modelInformation);
                UpdateAttributes(modelId, ExtraAttributeType.Event, modelInformation);
            }
        }

        /// <summary>
        /// Compares the model's attribute types of one kind and of Database origin with the
        /// PA_ATTRIBUTE_TYPE rows and hands both to SqlBatchOperationHelper.ImportAttributeTypes;
        /// nothing is imported when the list is null or empty.
        /// </summary>
        private void UpdateAttributes(long modelId, ExtraAttributeType attributeType, Model modelInformation)
        {
            // Names are upper-cased, and the returned map compares keys case-insensitively anyway,
            // so "Amount" and "AMOUNT" count as the same attribute.
            var selectSql = @"
SELECT UPPER(ATY_NAME), ATY_ID
  FROM PA_ATTRIBUTE_TYPE WITH (XLOCK, ROWLOCK)
  WHERE ATY_MODEL_ID = @modelId AND ATY_TYPE = @extraId32";
            var existingAttributes = GetNameToIdMappingFromDatabase(modelId, selectSql, (int)attributeType);

            var attributeList = modelInformation.AttributeTypes?.Where(item => item.Type == attributeType && item.ValueOrigin == AttributeValueOrigin.Database)
                    .Select(item => item.Name).ToList();

            ProgressHelper.AddMessage($"{attributeType}(s): '{(string.Join(", ", attributeList ?? new List<string>()))}'");
            // Joining a dictionary formats each pair as "[NAME, id]", so the log shows entries
            // such as "[AMOUNT, 12], [REGION, 13]".
            ProgressHelper.AddMessage($"Existing {attributeType}(s) in database: '{(string.Join(", ", existingAttributes))}'");

            if (attributeList != null && attributeList.Count > 0)
            {
                ExecuteDeadlockingAction(() =>
                    SqlBatchOperationHelper.ImportAttributeTypes(this, modelId, attributeList, existingAttributes,
                        attributeType)
                );
            }
        }

        #endregion

        #region User permission handling

        /// <summary>
        /// Grants the role under deadlock handling, then commits, so the grant is durable when the
        /// method returns.
        /// </summary>
        public void GrantRole(int userId, int roleId, long projectId)
        {
            ExecuteDeadlockingAction(() =>
            {
                SqlUtils.GrantRole(Connection, Transaction, userId, roleId, projectId);
            });

            Commit();
        }


        #endregion        

        #region Logon and user handling

        /// <summary>
        /// Each role array is [userId, projectId, roleId]; access is checked for the whole list
        /// before any command is queued, and a projectId of 0 means no project: the project
        /// parameter becomes DBNull and sqlCommandStrForNullProjects is used when given.
        /// </summary>
        public void ModifyUserRoles(
            ISessionManager sessionManager,
            IEnumerable<long[]> rolesEnumerable,
            string sqlCommandStr,
            string sqlCommandStrForNullProjects = "",
            bool removeRole = false)
        {
            // Materialised once because the list is read for the permission check, the loop and
            // both cache refreshes.
            var roles = rolesEnumerable as List<long[]> ?? rolesEnumerable.ToList();

            // Check access rights
            sessionManager.CheckUserPermissionForUserRoleManagement(roles, removeRole);            

            using (var helper = new SqlBatchOperationHelper(this))
            {
                foreach (var role in roles)
                {
                    var userId = role[0];
                    var projectId = role[1];
                    var roleId = role[2];

                    helper.AddParameter(new SqlParameter("@userId", SqlDbType.BigInt) { Value = userId });
                    helper.AddParameter(new SqlParameter("@projectId", SqlDbType.BigInt) { Value = projectId != 0 ? (object)projectId : DBNull.Value });
                    helper.AddParameter(new SqlParameter("@roleId", SqlDbType.BigInt) { Value = roleId });

                    // Each command is queued after its three parameters; the strings built in
                    // ModifyUserRelations use {0}, {1} and {2} in the same user, project, role
                    // order.
                    helper.AddCommand(projectId == 0 && !string.IsNullOrEmpty(sqlCommandStrForNullProjects)
                        ? sqlCommandStrForNullProjects
                        : sqlCommandStr
                        );
                }

                // Refresh cache for affected users and projects.
                roles.Select(role => (int) role[0]).Distinct().ToList().ForEach(sessionManager.OnUserPermissionsChanged);
                roles.Select(role => role[1]).Distinct().ToList().ForEach(sessionManager.OnProjectPermissionsChanged);
            }
        }
        
        /// <summary>
        /// Each array holds two ids and an optional third element with a role id; without that
        /// element the role is NULL and sqlCommandStrForNullRoleId is used when it is not empty,
        /// otherwise sqlCommandStr.
        /// </summary>
        public void ModifyUserGroups(
            ISessionManager sessionManager,
            IEnumerable<long[]> groupsEnumerable,
            string sqlCommandStr,
            string sqlCommandStrForNullRoleId = "",
            bool skipAccessCheck = false)
        {
            var groups = groupsEnumerable as List<long[]> ?? groupsEnumerable.ToList();

            var affectedMemberIds = groups.Select(item => (int)item[1]);
            var groupsToAffect = groups.Select(item => (int)item[0]);
            
            // Check access rights
            if (!skipAccessCheck)
            {
                // skipAccessCheck true bypasses the session manager check entirely;
                // ModifyUserRelations passes its own flag through only for additions.
                sessionManager.CheckUserPermissionForUserGroupManagement(affectedMemberIds, groupsToAffect);
            }            

            using (var helper = new SqlBatchOperationHelper(this))
            {
                foreach (var group in groups)
                {
                    var memberId = group[0];
                    var groupId = group[1];
                    long? roleId = group.Length > 2 ? group[2] : (long?)null;

                    helper.AddParameter(new SqlParameter("@groupId", SqlDbType.BigInt) { Value = groupId });
                    helper.AddParameter(new SqlParameter("@memberId", SqlDbType.BigInt) { Value = memberId });
                    helper.AddParameter(new SqlParameter("@roleId", SqlDbType.BigInt) { Value = roleId.HasValue ? (object)roleId : DBNull.Value });
                    helper.AddCommand(!roleId.HasValue && !string.IsNullOrEmpty(sqlCommandStrForNullRoleId) ? sqlCommandStrForNullRoleId : sqlCommandStr);
                }

                // Refresh cache for affected users, including the groups themselves as they do not contain themselves.
                groups.SelectMany(group => new[] {(int)group[0], (int)group[1]}).Distinct().ToList().ForEach(sessionManager.OnUserPermissionsChanged);
            }
        }

        #endregion

        #region Operation status handling

        /// <summary>
        /// Writes a line to the text log and inserts a PA_OPERATION_STATUS row, returning its
        /// identity; slow inserts are reported through ProgressHelper.
        /// </summary>
        public long WriteOperationLogEntry(
            string sessionId,
            int? userId,
            ModelViewId ids,
            string operationName,
            string additionalData,
            long? maxValue,
            int databaseVersion,
            DateTime? startTime = null,
            DateTime? endTime = null,
            string message = null,
            Exception exception = null,
            int flags = 0)
        {
            Guid sessionGuid = Guid.Empty;
            // A session id that is not a GUID is logged, kept in additionalData with an
            // EXTERNAL_SESSION= prefix, and the row gets Guid.Empty as its session id.
            if (sessionId != null)
            {
                if (!Guid.TryParse(sessionId, out sessionGuid))
                {
                    Log.WriteLogEntry("Attempted to write external session id into operation status log:" + sessionId, ErrorCode.InvalidSessionId);
                    additionalData = "EXTERNAL_SESSION=" + sessionId + additionalData.IfNotEmptyReturn(";", "") + additionalData;
                }
            }
            string cleanedAdditionalData = null;
            if (!string.IsNullOrEmpty(additionalData))
            {
                // \p{C} matches Unicode control, format, private-use, surrogate and unassigned
                // characters; splitting on '\n' first and joining back with '\n' keeps line
                // breaks, which would otherwise be stripped as control characters themselves.
                var regex = new Regex(@"\p{C}+");
                cleanedAdditionalData = String.Join('\n'.ToString(), additionalData.Split('\n').Select(line => regex.Replace(line, "")));                
            }
            // Only the text log uses the cleaned data; the database row below receives
            // additionalData unchanged.
            Log.WriteLogEntry(operationName + " \t" + sessionId + " \t" + (userId?.ToString() ?? "<no user>") + " \t" + (ids?.ToString() ?? "<no context>") + " \t" + (message ?? "<no message>") + " \t" + (cleanedAdditionalData ?? "<no additional data>"));
            using (var timer = new DebugTimer("Write operationLog entry"))
            {
                var operationId = ExecuteDeadlockingAction(() =>
                {
                    // Schema version 63 and later have OPE_MODEL_ID; older schemas get the
                    // statement without that column, and the @modelId parameter is still supplied
                    // but unused.
                    var cmd2 = CreateCommand(databaseVersion >= 63 ? @"
INSERT INTO PA_OPERATION_STATUS
(OPE_SESSION_ID, OPE_USER_ID, OPE_MODEL_ID, OPE_VIEW_ID, OPE_FLAGS, OPE_START_TIME, OPE_END_TIME, OPE_MAX_VALUE, OPE_VALUE, OPE_NAME, OPE_ADDITIONAL_DATA, OPE_MESSAGE) 
VALUES 
(@sessionId, @userId, @modelId, @viewId, @flags, @startTime, @endTime, @maxValue, 0, @name, @additionalData, @message); SELECT SCOPE_IDENTITY()
" : @"
INSERT INTO PA_OPERATION_STATUS
(OPE_SESSION_ID, OPE_USER_ID, OPE_VIEW_ID, OPE_FLAGS, OPE_START_TIME, OPE_END_TIME, OPE_MAX_VALUE, OPE_VALUE, OPE_NAME, OPE_ADDITIONAL_DATA, OPE_MESSAGE) 
VALUES 
(@sessionId, @userId, @viewId, @flags, @startTime, @endTime, @maxValue, 0, @name, @additionalData, @message); SELECT SCOPE_IDENTITY()
");
                    cmd2.Parameters.Add(new SqlParameter("@sessionId", SqlDbType.UniqueIdentifier) { Value = sessionGuid });
                    // User id 0 is stored as NULL, the same as no user.
                    cmd2.Parameters.AddWithValue("@userId", (object)(userId == 0 ? null : userId) ?? DBNull.Value);
                    cmd2.Parameters.AddWithValue("@viewId", (object)ids?.ViewId ?? DBNull.Value);
                    cmd2.Parameters.AddWithValue("@modelId", (object)ids?.ModelId ?? DBNull.Value);
                    cmd2.Parameters.Add(new SqlParameter("@flags", SqlDbType.Int) { Value = flags });
                    // A missing start time defaults to the local time of the insert; the end time
                    // and maximum value stay NULL when not given.
                    cmd2.Parameters.Add(new SqlParameter("@startTime", SqlDbType.DateTime) { Value = startTime ?? DateTime.Now });
                    cmd2.Parameters.AddWithValue("@endTime", (object)endTime ?? DBNull.Value);
                    cmd2.Parameters.AddWithValue("@maxValue", (object)maxValue ?? DBNull.Value);
                    // An empty or null operation name is stored as "Unknown".
                    cmd2.Parameters.Add(new SqlParameter("@name", SqlDbType.NText) { Value = String.IsNullOrEmpty(operationName) ? "Unknown" : operationName });
                    cmd2.Parameters.AddWithValue("@additionalData", string.IsNullOrEmpty(additionalData) ? (object)DBNull.Value : additionalData);
                    var exceptionText = exception?.GetFullExceptionText();
                    if (!string.IsNullOrEmpty(exceptionText))
                    {
                        // The separator is the literal eight characters \r\n\r\n, since the
                        // escaped backslashes produce backslash characters rather than line
                        // breaks; with no message the exception text stands alone.
                        message = string.IsNullOrEmpty(message) ? exceptionText : message + "\\r\\n\\r\\n" + exceptionText;
                    }

                    cmd2.Parameters.AddWithValue("@message", string.IsNullOrEmpty(message) ? (object)DBNull.Value : message);
                    return Convert.ToInt64(cmd2.ExecuteScalar());
                });

                // SqlUtils judges the elapsed time; any result other than ErrorCode.OK adds a
                // slow-insert message with the measured time.
                if (SqlUtils.SqlQueryDurationErrorCodesForLogWrite(timer.GetElapsedTime(1000000000)) != ErrorCode.OK)
                {
                    ProgressHelper.AddMessage("Slow SQL insert. Write operationLog entry completed " + timer.GetElapsedTimeString() + ".", ErrorCode.InvalidSessionId);
                }

                return operationId;
            }
        }

        #endregion

        #region Reports

        public void DeleteReports(IEnumerable<long> reportIds)
        {
            SqlUtils.DeleteReports(Connection, Transaction, reportIds);
        }

        public long CreateReport(ModelViewId ids, int createdByUserId, int lastModifiedByUserId, PublishMode publishMode, string name,
            string sheetName, string description, IDictionary<string, string> settings)
        {
            return SqlUtils.CreateReport(Connection, Transaction, ids, createdByUserId, lastModifiedByUserId, publishMode, name,
                sheetName, description, settings);
        }

        /// <summary>
        /// setSql is passed to SqlUtils as given, together with the model ids.
        /// </summary>
        public void UpdateModelCounters(IEnumerable<long> modelIds, string setSql)
        {
            SqlUtils.UpdateModelCounters(Connection, Transaction, modelIds, setSql);
        }

        #endregion

        #region ExecuteDeadlockingAction

        /// <summary>
        /// Commits pending work, passing whether a transaction exists, before handing the action to
        /// SqlUtils.ExecuteDeadlockingAction with a rollback callback, so a rollback on retry
        /// cannot discard earlier work of this operation.
        /// </summary>
        public void ExecuteDeadlockingAction(Action action)
        {
            Commit(Transaction != null);
            SqlUtils.ExecuteDeadlockingAction(action, () => Rollback(Transaction != null));
        }

        /// <summary>
        /// Same pattern for functions, but calls Commit and Rollback without arguments.
        /// </summary>
        public T ExecuteDeadlockingAction<T>(Func<T> func)
        {
            Commit();
            return SqlUtils.ExecuteDeadlockingAction(func, () => Rollback());
        }
        #endregion

        /// <summary>
        /// Reads AddRoles, RemoveRoles, AddGroups and RemoveGroups, each a comma-separated list of
        /// colon-separated numbers, and applies them in that order; "5:12:3,6:0:2" becomes [5, 12,
        /// 3] and [6, 0, 2], and any part that is not a number throws FormatException while the
        /// lazy sequence is materialised.
        /// </summary>
        public void ModifyUserRelations(ISessionManager sessionManager, IDictionary<string, string> parameters, bool skipAccessCheck = false)
        {
            var addRolesStr = Functions.GetParameterValue(parameters, "AddRoles", "");
            if (!string.IsNullOrEmpty(addRolesStr))
            {
                var roles = addRolesStr.Split(',').Select(item => item.Split(':').Select(long.Parse).ToArray());
                // string.Format inserts the table name while the doubled braces survive as the
                // {0}, {1}, {2} placeholders; deleting before inserting leaves exactly one row
                // even when the role was already granted.
                ModifyUserRoles(sessionManager, roles, string.Format(@"
DELETE FROM {0} 
WHERE
  URO_USER_ID={{0}} AND URO_PROJECT_ID={{1}} AND URO_ROLE_ID={{2}};
INSERT INTO {0} (URO_USER_ID, URO_PROJECT_ID, URO_ROLE_ID) VALUES ({{0}},{{1}},{{2}});
", "PA_USER_ROLE"), string.Format(@"
DELETE FROM {0} 
WHERE
  URO_USER_ID={{0}} AND URO_PROJECT_ID IS NULL AND URO_ROLE_ID={{2}};
INSERT INTO {0} (URO_USER_ID, URO_PROJECT_ID, URO_ROLE_ID) VALUES ({{0}},{{1}},{{2}});
", "PA_USER_ROLE"));
            }

            var removeRolesStr = Functions.GetParameterValue(parameters, "RemoveRoles", "");
            if (!string.IsNullOrEmpty(removeRolesStr))
            {
                var roles = removeRolesStr.Split(',').Select(item => item.Split(':').Select(long.Parse).ToArray());
                // removeRole true is passed to the permission check; the second statement matches
                // a projectless role by URO_PROJECT_ID IS NULL, because = NULL never matches.
                ModifyUserRoles(sessionManager, roles, @"
DELETE FROM PA_USER_ROLE 
WHERE
  URO_USER_ID={0} AND URO_PROJECT_ID={1} AND URO_ROLE_ID={2};
", @"
DELETE FROM PA_USER_ROLE 
WHERE
  URO_USER_ID={0} AND URO_PROJECT_ID IS NULL AND URO_ROLE_ID={2};
", true);
            }           

            var addGroupsStr = Functions.GetParameterValue(parameters, "AddGroups", "");
            if (!string.IsNullOrEmpty(addGroupsStr))
            {
                var groups = addGroupsStr.Split(',').Select(item => item.Split(':').Select(long.Parse).ToArray());
                // The insert runs only when the user row for {0} has the UserFlags.AdminUser bit
                // set and the row for {1} does not; otherwise the batch entry changes nothing. No
                // null-role variant is given, so every pair uses this statement.
                ModifyUserGroups(sessionManager, groups, string.Format(@"
IF ((SELECT COALESCE(USR_FLAGS, 0) FROM {1} WHERE USR_ID={{0}}) & {2} = {2}) AND 
   ((SELECT COALESCE(USR_FLAGS, 0) FROM {1} WHERE USR_ID={{1}}) & {2} = 0)
BEGIN
  DELETE FROM {0} 
  WHERE
    USG_GROUP_ID={{0}} AND USG_MEMBER_ID={{1}};
  INSERT INTO {0} (USG_GROUP_ID, USG_MEMBER_ID, USG_ROLE_ID) VALUES ({{0}},{{1}},{{2}});
END
", "PA_USER_GROUP", "PA_USER", (int) UserFlags.AdminUser), null, skipAccessCheck);
            }

            var removeGroupsStr = Functions.GetParameterValue(parameters, "RemoveGroups", "");
            if (!string.IsNullOrEmpty(removeGroupsStr))
            {
                var groups = removeGroupsStr.Split(',').Select(item => item.Split(':').Select(long.Parse).ToArray());
                // With a role id the row must match COALESCE(USG_ROLE_ID, 0), so role 0 matches a
                // NULL role; without a role id the second statement removes the membership
                // whatever its role. The access check is always applied for removals.
                ModifyUserGroups(sessionManager, groups, @"
DELETE FROM PA_USER_GROUP 
WHERE
  USG_GROUP_ID={0} AND USG_MEMBER_ID={1} AND COALESCE(USG_ROLE_ID, 0)={2};
", @"
DELETE FROM PA_USER_GROUP 
WHERE
  USG_GROUP_ID={0} AND USG_MEMBER_ID={1};
", false);
            }            
        }

        /// <summary>
        /// Updates name, type, description and optionally flags, configuration and project of a
        /// model, may move linked integration tables with the model, archives it when it is newly
        /// marked deleted, and returns true only when a new configuration differing from the stored
        /// one was written.
        /// </summary>
        public bool SetModel(Model model, Model originalModel, int userId, IDictionary<string, string> parameters, Integration.SqlCore sqlCore)
        {
            var additionalSql = "";
            var moveLinkedTablesSql = "";
            var moveLinkedTablesParamsSql = "";
            long? eventsDataTableId = 0L;
            long? casesDataTableId = 0L;
            var dataTableMatched = false;

            // Restoring from the recycle bin requires that the owning project is not deleted;
            // First() throws InvalidOperationException when that project is not returned at all.
            if (originalModel.IsDeleted && !model.IsDeleted)
            {
                if (GetProjects(new [] { originalModel.ProjectId }, new Dictionary<string, string>() { { "IncludeDeletedProjects", true.ToString(CultureInfo.InvariantCulture) } }).First().IsDeleted)
                {
                    throw UnsupportedOperation.Make("Restoring a model in a deleted project is not supported.");
                }

                // Restoring writes model.Flags as given and clears the archive date and user.
                additionalSql = ", MOD_FLAGS = @flags, MOD_ARCHIVED_DATE = NULL, MOD_ARCHIVED_BY = NULL";
            }

            var configurationJson = "";
            var checkConfigurationSql = "SELECT 0";
            if (model.ConfigurationJson != null)
            {
                configurationJson = model.ConfigurationJson;
                additionalSql += ", MOD_CONFIGURATION = @configurationJson";

                dataTableMatched = true;
                // Runs before the UPDATE in the same batch and returns a row only when the stored
                // configuration already equals the new one.
                checkConfigurationSql = @"
SELECT  0
 FROM PA_MODEL
 WHERE 
  MOD_ID = @modelId
  AND  MOD_CONFIGURATION = @configurationJson";
            }


            // Moving to another project needs Create permission on the target and Archive
            // permission on the source.
            if (model.ProjectId != 0 && model.ProjectId != originalModel.ProjectId)
            {
                SessionManager.CheckUserPermissionForProject(new[] { PermissionType.Create }, model.ProjectId);
                SessionManager.CheckUserPermissionForProject(new[] { PermissionType.Archive }, originalModel.ProjectId);

                additionalSql += ", MOD_PROJECT_ID = @projectId";

                // Linked tables move by default; a table is moved only when it is found by name in
                // the old project and the target project has no table of the same name, so an
                // existing table there is used instead of being displaced.
                if (Functions.GetParameterValue(parameters, "MoveLinkedDatatables", true))
                {
                    var oldModelConfiguration = originalModel.Configuration?.DataSource;
                    if (oldModelConfiguration?.Events?.DataSourceType == Model.DataSourceTypes.DataTable &&
                        !string.IsNullOrEmpty(oldModelConfiguration.Events.DataTableName))
                    {
                        eventsDataTableId = sqlCore.GetTableIdByName(originalModel.ProjectId, oldModelConfiguration.Events.DataTableName);
                        var eventTableNeedsMoving = eventsDataTableId.HasValue &&
                                                    !sqlCore.GetTableIdByName(model.ProjectId, oldModelConfiguration.Events.DataTableName).HasValue;
                        if (eventTableNeedsMoving)
                        {
                            moveLinkedTablesSql =
                                "UPDATE PA_INTEGRATION_TABLE SET ITA_PROJECT_ID = @projectId WHERE ITA_ID = @eventsDataTableId";
                        }
                    } 
                    if (oldModelConfiguration?.Cases?.DataSourceType == Model.DataSourceTypes.DataTable &&
                        !string.IsNullOrEmpty(oldModelConfiguration.Cases.DataTableName))                    {
                        casesDataTableId = sqlCore.GetTableIdByName(originalModel.ProjectId, oldModelConfiguration.Cases.DataTableName);
                        var caseTableNeedsMoving = casesDataTableId.HasValue &&
                                                    !sqlCore.GetTableIdByName(model.ProjectId, oldModelConfiguration.Cases.DataTableName).HasValue;

                        if (caseTableNeedsMoving)
                        {
                            moveLinkedTablesParamsSql = 
                                "UPDATE PA_INTEGRATION_TABLE SET ITA_PROJECT_ID = @projectId WHERE ITA_ID = @casesDataTableId";
                        }
                    
                    }
                }
            }
            
            var cmd = SqlUtils.CreateCommand(Connection, Transaction, $@"
{checkConfigurationSql}
UPDATE PA_MODEL
SET 
  MOD_TYPE = @type,
  MOD_NAME = @name, 
  MOD_DESCRIPTION = @description
  {additionalSql}
WHERE 
  MOD_ID = @modelId;
{moveLinkedTablesSql}
{moveLinkedTablesParamsSql}
");
            cmd.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = model.Id });
            cmd.Parameters.Add(new SqlParameter("@projectId", SqlDbType.BigInt) { Value = model.ProjectId });
            cmd.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar) { Value = model.Name });
            cmd.Parameters.Add(new SqlParameter("@description", SqlDbType.NVarChar) { Value = model.Description });
            cmd.Parameters.Add(new SqlParameter("@flags", SqlDbType.Int) { Value = model.Flags });
            cmd.Parameters.Add(new SqlParameter("@type", SqlDbType.Int) { Value = model.IntType });
            cmd.Parameters.Add(new SqlParameter("@configurationJson", SqlDbType.NVarChar) { Value = configurationJson ?? ""});
            if (!string.IsNullOrEmpty(moveLinkedTablesSql))
            {
                cmd.Parameters.Add(new SqlParameter("@eventsDataTableId", SqlDbType.BigInt) { Value = eventsDataTableId });
            }
            if (!string.IsNullOrEmpty(moveLinkedTablesParamsSql))
            {
                cmd.Parameters.Add(new SqlParameter("@casesDataTableId", SqlDbType.BigInt) { Value = casesDataTableId });
            }
            // ExecuteScalar reads the first result: an unchanged configuration returns 0 and sets
            // the result to false; a changed one returns no row, so res is null and true stands;
            // with no configuration "SELECT 0" always yields false.
            var res = cmd.ExecuteScalar();
            if (res != null && Convert.ToInt64(res) == 0)
            {
                dataTableMatched = false;
            }

            // Archiving happens after the update, so the new name and description are saved before
            // the model moves to the recycle bin.
            if (!originalModel.IsDeleted && model.IsDeleted)
            {
                MoveModelToRecycleBin(model.Id, userId);
            }

            SessionManager.OnModelPermissionsChanged(ModelId);

            OnModelChanged(ModelId, userId);

            return dataTableMatched;
        }

        public Dictionary<int, string> GetUserIds(SqlImportDatabaseOperation operation)
        {
            return SqlUtils.GetUserIds(Connection, Transaction);
        }

        /// <summary>
        /// Drops the cache tables of every view of the given model, regardless of publish mode or
        /// access time.
        /// </summary>
        public void DeleteCacheTablesForModel(long modelId)
        {
            string sql = SqlUtils.GetCachedEventTableDeletionSql(@"
SELECT 
  VIE_ID
FROM
  PA_VIEW
WHERE
  VIE_MODEL_ID = @modelId
");
            var cmd = CreateCommand(sql);
            cmd.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
            cmd.ExecuteCancelableNonQuery();
        }

        /// <summary>
        /// Stores the hidden ids of a view as comma-separated text with their counts; [3, 7] is
        /// written as "3,7" with count 2, while null or empty lists are written as NULL with count
        /// 0. A null view id returns without a query.
        /// </summary>
        public void UpdateViewSettings(long? viewId, IEnumerable<long> hiddenEventTypesEnumer, IEnumerable<long> hiddenCaseAttributesEnumer, IEnumerable<long> hiddenEventAttributesEnumer)
        {
            if (!viewId.HasValue)
            {
                return;
            }

            // Materialised once outside the retry block so every attempt writes the same values.
            var hiddenEventTypes = hiddenEventTypesEnumer?.ToList();
            var hiddenCaseAttributes = hiddenCaseAttributesEnumer?.ToList();
            var hiddenEventAttributes = hiddenEventAttributesEnumer?.ToList();

            using (new DebugTimer())
            {
                SqlUtils.ExecuteDeadlockingAction(() =>
                {
                    string sql =
                        @"
UPDATE PA_VIEW 
SET
  VIE_HIDDEN_EVENT_TYPE_IDS = @eventTypeIds,
  VIE_NUM_HIDDEN_EVENT_TYPES = @numHiddenEventTypes,
  VIE_HIDDEN_CASE_ATTRIBUTE_IDS = @caseAttributeIds,
  VIE_NUM_HIDDEN_CASE_ATTRIBUTES = @numHiddenCaseAttributes,
  VIE_HIDDEN_EVENT_ATTRIBUTE_IDS = @eventAttributeIds,
  VIE_NUM_HIDDEN_EVENT_ATTRIBUTES = @numHiddenEventAttributes
WHERE
  VIE_ID = @viewId
";
                    var cmd = CreateCommand(sql);
                    cmd.Parameters.AddWithValue("@eventTypeIds", hiddenEventTypes != null && hiddenEventTypes.Any() ? (object)string.Join(",", hiddenEventTypes) : DBNull.Value);
                    cmd.Parameters.Add(new SqlParameter("@numHiddenEventTypes", SqlDbType.BigInt) { Value = hiddenEventTypes?.Count() ?? 0 });
                    cmd.Parameters.AddWithValue("@caseAttributeIds", hiddenCaseAttributes != null && hiddenCaseAttributes.Any() ? (object)string.Join(",", hiddenCaseAttributes) : DBNull.Value);
                    cmd.Parameters.Add(new SqlParameter("@numHiddenCaseAttributes", SqlDbType.BigInt) { Value = hiddenCaseAttributes?.Count() ?? 0 });
                    cmd.Parameters.AddWithValue("@eventAttributeIds", hiddenEventAttributes != null && hiddenEventAttributes.Any() ? (object)string.Join(",", hiddenEventAttributes) : DBNull.Value);
                    cmd.Parameters.Add(new SqlParameter("@numHiddenEventAttributes", SqlDbType.BigInt) { Value = hiddenEventAttributes?.Count() ?? 0 });
                    cmd.Parameters.Add(new SqlParameter("@viewId", SqlDbType.BigInt) { Value = viewId });
                    cmd.ExecuteNonQuery();
                });
            }
        }

        /// <summary>
        /// Same storage format as UpdateViewSettings, limited to attribute lists and leaving hidden
        /// event types untouched; it runs without deadlock handling.
        /// </summary>
        public void UpdateVisibleAttributesViewSettings(long viewId, IEnumerable<long> hiddenCaseAttributesEnumer, IEnumerable<long> hiddenEventAttributesEnumer)
        {
            var hiddenCaseAttributes = hiddenCaseAttributesEnumer?.ToList();
            var hiddenEventAttributes = hiddenEventAttributesEnumer?.ToList();

            using (new DebugTimer())
            {
                string sql =
                    @"
UPDATE PA_VIEW 
SET
  VIE_HIDDEN_CASE_ATTRIBUTE_IDS = @caseAttributeIds,
  VIE_NUM_HIDDEN_CASE_ATTRIBUTES = @numHiddenCaseAttributes,
  VIE_HIDDEN_EVENT_ATTRIBUTE_IDS = @eventAttributeIds,
  VIE_NUM_HIDDEN_EVENT_ATTRIBUTES = @numHiddenEventAttributes
WHERE
  VIE_ID = @viewId
";
                var cmd = CreateCommand(sql);
                cmd.Parameters.AddWithValue("@caseAttributeIds", hiddenCaseAttributes != null && hiddenCaseAttributes.Any() ? (object)string.Join(",", hiddenCaseAttributes) : DBNull.Value);
                cmd.Parameters.Add(new SqlParameter("@numHiddenCaseAttributes", SqlDbType.BigInt) { Value = hiddenCaseAttributes != null ? hiddenCaseAttributes.Count() : 0 });
                cmd.Parameters.AddWithValue("@eventAttributeIds", hiddenEventAttributes != null && hiddenEventAttributes.Any() ? (object)string.Join(",", hiddenEventAttributes) : DBNull.Value);
                cmd.Parameters.Add(new SqlParameter("@numHiddenEventAttributes", SqlDbType.BigInt) { Value = hiddenEventAttributes != null ? hiddenEventAttributes.Count() : 0 });
                cmd.Parameters.Add(new SqlParameter("@viewId", SqlDbType.BigInt) { Value = viewId });
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes only the sample size of the view; other view settings are left as they are.
        /// </summary>
        public void UpdateViewCaseSampleSize(long viewId, long caseSampleSize)
        {
            using (new DebugTimer())
            {
                string sql =
                    @"
UPDATE PA_VIEW 
SET
  VIE_CASE_SAMPLE_SIZE = @caseSampleSize
WHERE
  VIE_ID = @viewId
";
                var cmd = CreateCommand(sql);
                cmd.Parameters.Add(new SqlParameter("@caseSampleSize", SqlDbType.BigInt) { Value = caseSampleSize });
                cmd.Parameters.Add(new SqlParameter("@viewId", SqlDbType.BigInt) { Value = viewId });                
                cmd.ExecuteNonQuery();
            }
        }

        public IEnumerable<long> GetCaseIdsForVariationIds(IEnumerable<long> variationIds)
        {
            return SqlUtils.GetCaseIdsForVariationIds(Connection, Transaction, variationIds);
        }

        public void SetUserDefaultView(int userId, ModelViewId ids)
        {
            SqlUtils.SetUserDefaultView(Connection, Transaction, userId, ids, "DefaultViewId");
        }

        public void FinishSession(string sessionId, int sessionIdleTimeout, int sessionMaximumDuration)
        {
            SqlUtils.FinishSession(Connection, Transaction, sessionId, sessionIdleTimeout, sessionMaximumDuration);
        }

        public void FinishUserSessions(int userId)
        {
            SqlUtils.FinishUserSessions(Connection, Transaction, userId);
        }

        /// <summary>
        /// Records a client session in PA_SESSION_SERVICE inside its own transaction: a GUID
        /// session id is stored as the session id and may set the ClientSideImportAllowed flag on
        /// the server session, while any other text is kept as the external id and a fresh NEWID()
        /// becomes the session id.
        /// </summary>
        public static void CreateClientSession(string connectionString, string sessionId, string serverSessionId, int userId, string logOnName, string userIpAddress, AuthenticationMethod authMethod, bool clientSideImportAllowed)
        {
            OperationWrapper(connectionString, true, operation =>
            {
                var created = Guid.TryParse(sessionId, out var sessionGuid);

                string setClientSideImportFlagBlock = (clientSideImportAllowed ? $@"
UPDATE 
 PA_SESSION
 SET SES_FLAGS = COALESCE(SES_FLAGS,0) | {(int)SessionFlags.ClientSideImportAllowed}
WHERE
    SES_SESSION_ID =  @serverSessionId
" : "");
                SqlCommand cmd;
                if (created)
                {
                    cmd = operation.CreateCommand($@"
INSERT INTO PA_SESSION_SERVICE
  (SSE_SESSION_ID, SSE_SERVER_SESSION_ID, SSE_USER_ID, SSE_USER_LOGON_NAME, SSE_CREATED_DATE, SSE_USER_IP_ADDRESS, SSE_AUTHENTICATION_METHOD) 
VALUES (@sessionId, @serverSessionId, @userId, @logOnName, @now, @userIpAddress, @authMethod); 
{setClientSideImportFlagBlock}
");
                    cmd.Parameters.Add(new SqlParameter("@sessionId", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(sessionId) });

                }
                else
                {
                    cmd = operation.CreateCommand(@"
INSERT INTO PA_SESSION_SERVICE
  (SSE_SESSION_ID, SSE_EXTERNAL_SESSION_ID, SSE_SERVER_SESSION_ID, SSE_USER_ID, SSE_USER_LOGON_NAME, SSE_CREATED_DATE, SSE_USER_IP_ADDRESS, SSE_AUTHENTICATION_METHOD) 
VALUES (NEWID(), @externalSessionId, @serverSessionId, @userId, @logOnName, @now, @userIpAddress, @authMethod); 
");
                    cmd.Parameters.Add(new SqlParameter("@externalSessionId", SqlDbType.NVarChar) { Value = sessionId });
                }
                // The server session id must be a GUID; Guid.Parse throws FormatException
                // otherwise.
                cmd.Parameters.Add(new SqlParameter("@serverSessionId", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(serverSessionId) });
                cmd.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId });
                cmd.Parameters.Add(new SqlParameter("@logOnName", SqlDbType.NVarChar) { Value = logOnName });
                cmd.Parameters.Add(new SqlParameter("@now", SqlDbType.DateTime) { Value = DateTime.Now });
                cmd.Parameters.Add(new SqlParameter("@userIpAddress", SqlDbType.NVarChar) { Value = userIpAddress });
                cmd.Parameters.Add(new SqlParameter("@authMethod", SqlDbType.Int) { Value = (int)authMethod });
                cmd.ExecuteNonQuery();

                // Commits inside the callback, before the wrapper finishes.
                operation.Commit(false);
            }, "CreateClientSession");
        }

        public static Session.Session GetClientSessionStatic(ISessionManager sessionManager, string connectionString, string sessionId, string userIpAddress, bool remoteAuthentication = false)
        {
            return OperationWrapperWithDeadlockHandling(connectionString, false, operation =>
            {
                // Get session
                return operation.GetClientSession(sessionManager, sessionId, userIpAddress, remoteAuthentication);
            }, "GetClientSessionStatic");
        }
        
        /// <summary>
        /// Resolves a client session that is not yet finished and asks the session manager to
        /// create the session object; a GUID is looked up as SSE_SESSION_ID, any other text as
        /// SSE_EXTERNAL_SESSION_ID.
        /// </summary>
        public Session.Session GetClientSession(ISessionManager sessionManager, string sessionId, string userIpAddress, bool remoteAuthentication = false)
        {
            var isSessionIdCorrectGuid = Guid.TryParse(sessionId, out var sessionGuid);            

            string whereClause = isSessionIdCorrectGuid ? "SSE_SESSION_ID = @sessionId" : "SSE_EXTERNAL_SESSION_ID = @externalSessionId";

            var sql =
$@"
SELECT
SSE_USER_ID, SSE_USER_LOGON_NAME, SSE_SERVER_SESSION_ID, SSE_AUTHENTICATION_METHOD
FROM
PA_SESSION_SERVICE
  WHERE
    {whereClause}
    AND SSE_FINISHED_DATE IS NULL

SELECT COALESCE(SES_FLAGS, 0) & {(int)SessionFlags.ClientSideImportAllowed}
FROM 
  PA_SESSION
  WHERE
    SES_SESSION_ID = (SELECT
      SSE_SERVER_SESSION_ID
      FROM
        PA_SESSION_SERVICE
      WHERE
        {whereClause}
)
";
            var cmd = CreateCommand(sql);
            if (isSessionIdCorrectGuid)
            {
                cmd.Parameters.Add(new SqlParameter("@sessionId", SqlDbType.UniqueIdentifier) { Value = sessionGuid });                
            }
            else
            {
                cmd.Parameters.Add(new SqlParameter("@externalSessionId", SqlDbType.NVarChar) { Value = sessionId });
            }

            using (var reader = cmd.ExecuteStackReader())
            {
                // No unfinished session row means the session is expired: remote authentication
                // gets null, other callers a SessionExpired exception naming the client address.
                if (!reader.Read())
                {
                    if (remoteAuthentication)
                    {
                        return null;
                    }
                    throw SessionExpired.Make(userIpAddress);
                }
                // Columns are read in select order: user id, logon name, server session id,
                // authentication method.
                var userId = reader.GetInt32();
                var logOnName = reader.GetString();
                var serverSessionId = reader.GetGuid().ToString();
                var authMethod = (AuthenticationMethod)reader.GetInt32();
                reader.NextResult();
                reader.Read();
                var importFlags = reader.GetNullableInt32();
                var clientSideImportAllowed = (importFlags & (int)SessionFlags.ClientSideImportAllowed) ==
                                                 (int)SessionFlags.ClientSideImportAllowed;                                                 
                return sessionManager.CreateSessionObject(userId, logOnName, sessionId, userIpAddress);
            }
        }

        /// <summary>
        /// Marks the session finished instead of deleting it; rows already finished are untouched,
        /// so a repeated call changes nothing.
        /// </summary>
        public static void DeleteClientSession(string connectionString, string sessionId)
        {
            SqlUtils.ExecuteDeadlockingAction(() => OperationWrapper(connectionString, true, operation =>
            {
                SqlCommand cmd;
                if (Guid.TryParse(sessionId, out var sessionGuid))
                {
	                cmd = operation.CreateCommand($@"
	UPDATE 
	  PA_SESSION_SERVICE
	SET 
	  SSE_FINISHED_DATE = @now
	WHERE
	  SSE_SESSION_ID = @sessionId AND
	  SSE_FINISHED_DATE IS NULL;
	");
                    cmd.Parameters.Add(new SqlParameter("@sessionId", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(sessionId) });
                }
                else
                {
	                cmd = operation.CreateCommand($@"
	UPDATE 
	  PA_SESSION_SERVICE
	SET 
	  SSE_FINISHED_DATE = @now
	WHERE
	  SSE_EXTERNAL_SESSION_ID = @externalSessionId AND
	  SSE_FINISHED_DATE IS NULL;
	");
                    cmd.Parameters.Add(new SqlParameter("@externalSessionId", SqlDbType.NVarChar) { Value = sessionId });

                }

                cmd.Parameters.Add(new SqlParameter("@now", SqlDbType.DateTime) { Value = DateTime.Now });

                cmd.ExecuteNonQuery();

                operation.Commit(false);
            }, "DeleteClientSession"));
                    
        }

        /// <summary>
        /// Prefers the external session id and falls back to the session GUID as text; no matching
        /// row gives null.
        /// </summary>
        public static string GetInterfaceSessionIdForServerSessionId(string connectionString, string serverSessionId)
        {
            return OperationWrapper(connectionString, false, operation =>
            {
                var cmd = operation.CreateCommand($@"
SELECT
  COALESCE(SSE_EXTERNAL_SESSION_ID, CAST(SSE_SESSION_ID AS NVARCHAR(128)))
FROM
  PA_SESSION_SERVICE
WHERE
  SSE_SERVER_SESSION_ID = @serverSessionId
;
");
                cmd.Parameters.Add(new SqlParameter("@serverSessionId", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(serverSessionId) });
                var obj = cmd.ExecuteScalar();

                return obj == null || obj == DBNull.Value ? null : (string)obj;
            }, "GetInterfaceSessionIdForServerSessionId");            
        }

        #region Deleting Models from Recycle Bin

        /// <summary>
        /// Archived models whose compatibility version, with NULL as 0, is at most 3, the same
        /// limit used by the compatibility checks below.
        /// </summary>
        private IList<long> GetModelsInRecycleBin()
        {
            var cmd = CreateCommand($@"
SELECT
  MOD_ID
FROM
  PA_MODEL
WHERE
  (COALESCE(MOD_COMPATIBILITY_VERSION, 0) <= @compatibilityVersion)
  AND (COALESCE(MOD_FLAGS, 0) & {(int)ModelFlags.Archived} = {(int)ModelFlags.Archived})
");
            cmd.Parameters.AddWithValue("@compatibilityVersion", 3);
            using (var reader = cmd.ExecuteStackReader())
            {
                return reader.GetInt64List();
            }
        }

        /// <summary>
        /// Deletes every model in the recycle bin for good, one model at a time, checking
        /// abortTestFunc before each one; with 3 models the first log line reads "2 models left in
        /// delete queue".
        /// </summary>
        public void DeleteModelsInRecycleBin(Action<string> writeLogEntry, Func<bool> abortTestFunc)
        {
            var modelsLeftInRecycleBin = GetModelsInRecycleBin();
            if (modelsLeftInRecycleBin == null || !modelsLeftInRecycleBin.Any())
            {
                writeLogEntry("No models found in recycle bin.");
            }
            else
            {
                writeLogEntry($"Found {modelsLeftInRecycleBin.Count} models in recycle bin.");
            }

            if (modelsLeftInRecycleBin == null)
            {
                return;
            }

            var numModelsLeft = modelsLeftInRecycleBin.Count;

            foreach (var modelId in modelsLeftInRecycleBin)
            {
                if (abortTestFunc())
                {
                    writeLogEntry($"Model deletion aborted. {--numModelsLeft} models were left in delete queue.");
                    return;
                }

                writeLogEntry($"Deleting model with id {modelId}. {--numModelsLeft} models left in delete queue.");

                // No user id is given, and the archive step inside DeleteModel skips these already
                // archived models.
                DeleteModel(modelId, null, true);
            }

            writeLogEntry("All models found in the recycle bin have been deleted from the database.");
        }

        /// <summary>
        /// Reads the DeleteModelsInRecycleBinOnStartup flag and resets it to 0 in the same
        /// committed batch, so only the first call after the flag is set sees true; a missing key
        /// reads as false and leaves a row with value 0.
        /// </summary>
        public static bool QueryDeleteModelsInRecycleBinFlag(string connectionString)
        {
            return OperationWrapper(connectionString, true, operation =>
            {
                var cmd = operation.CreateCommand(@"
SELECT
  COALESCE(CFG_VALUE, 0)
FROM
  PA_CONFIGURATION
WHERE
  CFG_KEY = 'DeleteModelsInRecycleBinOnStartup';

DELETE FROM PA_CONFIGURATION WHERE CFG_KEY = 'DeleteModelsInRecycleBinOnStartup';
INSERT INTO PA_CONFIGURATION (CFG_KEY, CFG_VALUE) VALUES ('DeleteModelsInRecycleBinOnStartup', 0);
");
                var obj = cmd.ExecuteScalar();
                var result = obj != null && obj != DBNull.Value && Convert.ToInt32(obj) != 0;
                operation.Commit(false);
                return result;
            }, "QueryDeleteModelsInRecycleBinFlag");
        }

        /// <summary>
        /// A built-in session limits models by the projects it may access, with no per-user
        /// permission query and an empty list when it has none; any other session filters by the
        /// current user's permissions.
        /// </summary>
        public List<long> GetModelIdsWithPermissions(IEnumerable<PermissionType> permissionTypes, bool excludeDeletedModels, bool excludeIncompatibleModels)
        {
            var session = SessionManager.CurrentSession;
            SqlCommand cmd;
            if (session.IsBuiltInSession)
            {
                var projectIds = session.GetProjectIdsWithPermissionsForBuiltInSession(permissionTypes).ToList();
                if (!projectIds.Any())
                {
                    return new List<long>();
                }

                // Project ids are written into the SQL text as a comma-separated IN list rather
                // than passed as parameters.
                string sql = PermissionManager.GetModelIdsWithoutPermissionsSql(excludeDeletedModels, excludeIncompatibleModels,
                    " AND (MOD_PROJECT_ID IN (" + string.Join(",", projectIds) + "))");
                cmd = CreateCommand(sql);
            }
            else
            {
                var userId = SessionManager.CurrentUserId;
                string sql = PermissionManager.GetModelIdsWithPermissionsSql(permissionTypes, excludeDeletedModels, excludeIncompatibleModels, false);
                cmd = CreateCommand(sql);
                cmd.Parameters.Add(new SqlParameter("@userId", SqlDbType.BigInt) { Value = userId });
            }

            cmd.Parameters.AddWithValue("@compatibilityVersion", 3);
            using (var reader = cmd.ExecuteStackReader())
            {
                return reader.GetInt64ListDef().ToList();
            }
        }

        public List<long> GetModelIdsWithoutPermissions(bool excludeDeletedModels, bool excludeIncompatibleModels)
        {
            string sql = PermissionManager.GetModelIdsWithoutPermissionsSql(excludeDeletedModels, excludeIncompatibleModels);
            var cmd = CreateCommand(sql);
            cmd.Parameters.AddWithValue("@compatibilityVersion", 3);
            using (var reader = cmd.ExecuteStackReader())
            {
                return reader.GetInt64ListDef().ToList();
            }
        }

        #endregion

        #region Project administration

        public List<long> GetProjectIdsWithPermissions(IEnumerable<PermissionType> permissionTypes, bool excludeDeletedProjects = false)
        {
             return GetProjectIdsWithPermissions(permissionTypes, SessionManager.CurrentUserId, excludeDeletedProjects);
        }

        /// <summary>
        /// Reads projects with aggregate counters and default model and view ids; empty or missing
        /// ids mean every project the user may see, and given ids are first converted from view or
        /// model ids when the parameters say so, then filtered by Present permission.
        /// </summary>
        public IEnumerable<Project> GetProjects(IEnumerable<long> projectIds, IDictionary<string, string> parameters)
        {
            using (new DebugTimer())
            {
                var includeDeletedProjects = Functions.GetParameterValue(parameters, "IncludeDeletedProjects", false);
                var includeNonDeletedProjects = Functions.GetParameterValue(parameters, "IncludeNonDeletedProjects", true);
                var projectName = Functions.GetParameterValue(parameters, "ProjectName", "");

                // Deleted projects are included only when the session manager grants access to
                // them, whatever the parameter says.
                includeDeletedProjects = includeDeletedProjects && SessionManager.UserHasAccessToDeletedProjects();
                var idsAsIndividualIds = projectIds as List<long> ?? projectIds?.ToList();

                if (idsAsIndividualIds == null || !idsAsIndividualIds.Any())
                {
                    projectIds = GetProjectIdsWithPermissions(new[] { PermissionType.Present });
                }
                else
                {
                    switch (GenericModel.GetIdTypeFromParameters(parameters))
                    {
                        case GenericModel.IdType.Filter:
                            idsAsIndividualIds = SqlUtils.GetProjectIdsForViewIds(Connection, Transaction, idsAsIndividualIds).Distinct().ToList();
                            break;
                        case GenericModel.IdType.Model:
                            idsAsIndividualIds = GetProjectIdsForModelIds(idsAsIndividualIds).Distinct().ToList();
                            break;
                    }

                    projectIds = idsAsIndividualIds.Where(projectId => SessionManager.UserHasPermissionForProject(new[] { PermissionType.Present }, projectId)).ToList();
                }

                if (!projectIds.Any())
                {
                    return Enumerable.Empty<Project>();
                }

                // Including both kinds adds no flag filter; including deleted projects without
                // non-deleted ones requires the Archived bit, and every other combination requires
                // it to be clear.
                string whereSql = (includeDeletedProjects && includeNonDeletedProjects)
                    ? ""
                    : $"AND (COALESCE(x.PRO_FLAGS, 0) & {(int)ProjectFlags.Archived} = {(includeDeletedProjects ? (int)ProjectFlags.Archived : 0)})";
                if(!string.IsNullOrWhiteSpace(projectName)) {
                    whereSql += " AND PRO_NAME = @projectName ";
                }
                var projectCache = new Dictionary<long, Project>();

                using (new DebugTimer("Get projects"))
                {
                    // Counters sum only non-archived models per project; the default model is the
                    // lowest non-archived model id, the default view the lowest public view id,
                    // and the user's own default view is read from the DefaultViewId user
                    // attribute of that default model.
                    var sql = $@"
WITH PA_PROJECT_COUNTERS AS (
  SELECT
    x.MOD_PROJECT_ID AS PRO_ID,
	CAST(SUM(x.MOD_NUM_VIEWS) AS BIGINT) AS PRO_NUM_VIEWS,
	CAST(SUM(x.MOD_NUM_REPORTS) AS BIGINT) AS PRO_NUM_REPORTS,
	CAST(SUM(x.MOD_NUM_ANALYSES) AS BIGINT) AS PRO_NUM_ANALYSES,
	CAST(SUM(x.MOD_NUM_EVENTS) AS BIGINT) AS PRO_NUM_EVENTS,
	CAST(SUM(x.MOD_NUM_CASES) AS BIGINT) AS PRO_NUM_CASES,
	CAST(SUM(x.MOD_NUM_ACTIVITIES) AS BIGINT) AS PRO_NUM_EVENT_TYPES,
	CAST(SUM(x.MOD_NUM_EVENT_ATTRIBUTE_TYPES) AS BIGINT) AS PRO_NUM_EVENT_ATTRIBUTE_TYPES,
	CAST(SUM(x.MOD_NUM_CASE_ATTRIBUTE_TYPES) AS BIGINT) AS PRO_NUM_CASE_ATTRIBUTE_TYPES,
    MAX(x.MOD_COMPATIBILITY_VERSION) AS PRO_COMPATIBILITY_VERSION,
	CAST(COUNT(1) AS BIGINT) AS PRO_NUM_MODELS
  FROM
    PA_MODEL as x
  WHERE
    COALESCE(x.MOD_FLAGS, 0) & {(int)ModelFlags.Archived} = 0
  GROUP BY
    x.MOD_PROJECT_ID
)
, PA_PROJECT_VIEWS AS (
  SELECT
    y.MOD_PROJECT_ID AS PRO_ID,
	MIN(y.MOD_ID) AS PRO_DEFAULT_MODEL_ID,
	MIN(VIE_ID) AS PRO_DEFAULT_VIEW_ID,
    (
      SELECT 
        TOP 1
        CAST(UAT_VALUE AS BIGINT)
      FROM 
        PA_USER_ATTRIBUTE AS a
          INNER JOIN PA_MODEL AS b ON
		    MIN(y.MOD_ID) = b.MOD_ID AND
            COALESCE(b.MOD_FLAGS, 0) & {(int)ModelFlags.Archived} = 0 AND
            UAT_KEY = @viewKey AND 
            UAT_USER_ID = @userId AND 
            UAT_MODEL_ID = b.MOD_ID
    ) AS PRO_DEFAULT_VIEW_FOR_USER_ID

  FROM
    PA_VIEW AS x
	  LEFT OUTER JOIN PA_MODEL AS y ON
	    VIE_MODEL_ID = y.MOD_ID AND
        COALESCE(y.MOD_FLAGS, 0) & {(int)ModelFlags.Archived} = 0
  WHERE
    COALESCE(VIE_PUBLISH_MODE, 0) = {(int)PublishMode.Public}
  GROUP BY
    y.MOD_PROJECT_ID
)
SELECT
  x.PRO_ID, 
  PRO_PARENT_ID,
  PRO_NAME, 
  PRO_DESCRIPTION,
  PRO_COMPATIBILITY_VERSION,
  PRO_CREATED_DATE,
  PRO_CREATED_BY,
  PRO_LAST_MODIFIED_DATE,
  PRO_LAST_MODIFIED_BY,
  PRO_DELETED_DATE,
  PRO_DELETED_BY,
  PRO_FLAGS,
  PRO_NUM_VIEWS,
  PRO_NUM_REPORTS,
  PRO_NUM_ANALYSES,
  PRO_NUM_EVENTS,
  PRO_NUM_CASES,
  PRO_NUM_EVENT_TYPES,
  PRO_NUM_EVENT_ATTRIBUTE_TYPES,
  PRO_NUM_CASE_ATTRIBUTE_TYPES,
  PRO_NUM_MODELS,
  PRO_DEFAULT_MODEL_ID,
  PRO_DEFAULT_VIEW_ID,
  PRO_DEFAULT_VIEW_FOR_USER_ID
FROM 
  PA_PROJECT AS x
    LEFT OUTER JOIN PA_PROJECT_COUNTERS AS y ON
	  x.PRO_ID = y.PRO_ID
    LEFT OUTER JOIN PA_PROJECT_VIEWS AS z ON
	  x.PRO_ID = z.PRO_ID
WHERE 
  x.PRO_ID IN ({string.Join(",", projectIds)})
  {whereSql}
ORDER BY PRO_CREATED_DATE
";
                    var cmd = SqlUtils.CreateCommand(Connection, Transaction, sql);

                    cmd.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = SessionManager.CurrentUserId });
                    cmd.Parameters.Add(new SqlParameter("@viewKey", SqlDbType.NVarChar) { Value = "DefaultViewId" });
                    if (!string.IsNullOrWhiteSpace(projectName))
                    {
                        cmd.Parameters.Add(new SqlParameter("@projectName", SqlDbType.NVarChar) { Value = projectName });
                    }

                    using (var reader = cmd.ExecuteStackReader())
                    {
                        while (reader.Read())
                        {
                            // Results are keyed by project id, so a project appears at most once.
                            projectCache[reader.Reader.GetInt64(0)] = Project.CreateFromDatabase(reader);
                        }
                    }
                }

                return projectCache.Values.ToList();
            }
        }

        /// <summary>
        /// Creates the project when its id is 0; otherwise updates name, description and parent,
        /// restores flags when undeleting, and archives it afterwards when it is newly marked
        /// deleted.
        /// </summary>
        public void SetProject(Project project, IDictionary<string, string> parameters = null)
        {
            if (project.ParentProjectId != null)
            {
                SessionManager.CheckUserPermissionForProject(new[] { PermissionType.Present }, project.ParentProjectId.Value);
            }

            // Creation checks the model-level Create permission, then writes the new id into both
            // Id and ProjectId.
            if (project.Id == 0)
            {
                SessionManager.CheckUserPermissionForModel(new[] { PermissionType.Create });
                project.ProjectId = project.Id =
                    CreateProject(project.Name, project.Description, project.Flags, SessionManager.CurrentUserId, project.ParentProjectId);                
                return;
            }

            // Deleted projects are included in the lookup so they can be restored; a project the
            // user cannot see is treated as unauthorised.
            var existingProject = GetProjects(new[] { project.Id }, new Dictionary<string, string>() { { "IncludeDeletedProjects", true.ToString(CultureInfo.InvariantCulture) } }).FirstOrDefault();
            if (existingProject == null)
            {
                throw UnauthorizedAccess.Make();
            }

            if (existingProject.IsDeleted)
            {
                SessionManager.CheckUserPermissionForModel(new[] { PermissionType.Undelete, PermissionType.Create });
            }
            else
            {
                SessionManager.CheckUserPermissionForProject(new[] { PermissionType.Undelete }, project.Id);
            }

            var additionalSql = existingProject.IsDeleted && !project.IsDeleted ? ", PRO_FLAGS = @flags, PRO_DELETED_DATE = NULL, PRO_DELETED_BY = NULL" : "";

            var cmd = SqlUtils.CreateCommand(Connection, Transaction, $@"
UPDATE PA_PROJECT
SET 
  PRO_NAME = @name, 
  PRO_DESCRIPTION = @description,
  PRO_PARENT_ID = @parentProjectId
  {additionalSql}
WHERE 
  PRO_ID = @projectId
");
            cmd.Parameters.Add(new SqlParameter("@projectId", SqlDbType.BigInt) { Value = project.Id });
            cmd.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar) { Value = project.Name });
            cmd.Parameters.Add(new SqlParameter("@description", SqlDbType.NText) { Value = project.Description });
            cmd.Parameters.Add(new SqlParameter("@flags", SqlDbType.Int) { Value = project.Flags });
            cmd.Parameters.AddWithValue("@parentProjectId", project.ParentProjectId != null ? project.ParentProjectId.Value : (object)DBNull.Value);
            cmd.ExecuteNonQuery();

            SessionManager.OnProjectPermissionsChanged(project.Id);

            if (!existingProject.IsDeleted && project.IsDeleted)
            {
                // No parameters are passed, so DeleteFromDatabase defaults to false and the
                // project and its models are only archived.
                DeleteProject(project.Id, null);
            }
        }

        /// <summary>
        /// Archives, or with DeleteFromDatabase removes, a project together with all its
        /// descendants; every permission check runs before any project is touched.
        /// </summary>
        public void DeleteProject(long rootProjectId, IDictionary<string, string> parameters = null, bool checkPermissions = true)
        {
            var projectIds = GetChildProjectIds(rootProjectId);
            projectIds.Reverse();

            if (checkPermissions)
            {
                projectIds.ForEach(projectId => SessionManager.CheckUserPermissionForProject(new[] { PermissionType.Archive }, projectId));
            }

            foreach (var oneProjectId in projectIds)
            {
                DeleteOneProject(oneProjectId, parameters, checkPermissions);
            }
        }

        /// <summary>
        /// Returns the root id together with every descendant found by following PRO_PARENT_ID; SQL
        /// Server stops the recursion with an error after its default limit of 100 levels.
        /// </summary>
        internal List<long> GetChildProjectIds(long parentProjectId)
        {
            string sql = @"
WITH children(id, parent) AS
(
SELECT
  PRO_ID,
  PRO_PARENT_ID
FROM
  PA_PROJECT
WHERE PRO_ID = @projectId
UNION ALL
SELECT
  PRO_ID,
  PRO_PARENT_ID
FROM 
  PA_PROJECT
    INNER JOIN children AS c
      ON PRO_PARENT_ID = c.id
)
SELECT id FROM children;";
            var cmd = CreateCommand(sql);
            cmd.Parameters.AddWithValue("@projectId", parentProjectId);

            using (var reader = cmd.ExecuteStackReader())
            {
                return reader.GetInt64List();
            }
        }

        /// <summary>
        /// Permanent deletion requires the model-level Archive permission and archiving requires
        /// project Archive permission; both also require project Undelete permission, and any model
        /// newer than compatibility version 3 stops the call.
        /// </summary>
        public void DeleteOneProject(long projectId, IDictionary<string, string> parameters = null, bool checkPermissions = true)
        {
            var deleteFromDatabase = Functions.GetParameterValue(parameters, "DeleteFromDatabase", false);

            if (checkPermissions)
            {
                if (deleteFromDatabase)
                {
                    SessionManager.CheckUserPermissionForModel(new[] { PermissionType.Archive });
                }
                else
                {
                    SessionManager.CheckUserPermissionForProject(new[] { PermissionType.Archive }, projectId);
                }

                SessionManager.CheckUserPermissionForProject(new[] { PermissionType.Undelete }, projectId);
            }

            CheckModelCompatibilityVersionForProject(projectId);

            var modelIds = SqlUtils.GetModelIds(Connection, Transaction, projectId, null, null).ToList();

            // Budgets 16 steps for the project plus 2 per model.
            ProgressHelper.IncreaseProgressMaximum(16 + modelIds.Count * 2);

            // All models are archived and the project flagged Archived in one chunk; projects
            // already archived keep their original deletion date and user.
            DeleteChunk(() =>
            {
                foreach (var modelId in modelIds)
                {
                    using (new ProgressLevel())
                    {
                        MoveModelToRecycleBin(modelId, SessionManager.CurrentUserId);
                    }
                    ProgressHelper.AdvanceProgress(1);
                }
                
                // Delete the project itself.
                string sql =
$@"
UPDATE PA_PROJECT 
SET 
  PRO_FLAGS = (COALESCE(PRO_FLAGS, 0) | {(int)ProjectFlags.Archived}),
  PRO_DELETED_DATE = GETDATE(),
  PRO_DELETED_BY = @userId
WHERE (PRO_ID = @projectId) AND (COALESCE(PRO_FLAGS, 0) & {(int)ProjectFlags.Archived} = 0)
";

                var cmd = CreateCommand(sql);
                cmd.Parameters.Add(new SqlParameter("@projectId", SqlDbType.BigInt) { Value = projectId });
                cmd.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = SessionManager.CurrentUserId });
                cmd.ExecuteCancelableNonQuery();
                ProgressHelper.AdvanceProgress(1);
            }
            );

            foreach (var modelId in modelIds)
            {
                using (new ProgressLevel())
                {
                    // Each model is then deleted for good only when DeleteFromDatabase is set;
                    // otherwise DeleteModel just re-runs the archive step.
                    DeleteModel(modelId, SessionManager.CurrentUserId, deleteFromDatabase);
                }
                ProgressHelper.AdvanceProgress(1);
            }

            SessionManager.OnProjectPermissionsChanged(projectId);

            if (!deleteFromDatabase)
            {
                return;
            }

            DeleteChunk(() =>
            {
                var cmd = CreateCommand($@"DELETE FROM PA_KEY_VALUE_STORE WHERE KVS_PROJECT_ID = @projectId");
                cmd.Parameters.Add(new SqlParameter("@projectId", SqlDbType.BigInt) { Value = projectId });
                cmd.ExecuteCancelableNonQuery();
                ProgressHelper.AdvanceProgress(1);
            }
            );

            DeleteChunk(() =>
            {
                var cmd = CreateCommand($@"DELETE FROM PA_UI_ELEMENT WHERE UIE_PROJECT_ID = @projectId");
                cmd.Parameters.Add(new SqlParameter("@projectId", SqlDbType.BigInt) { Value = projectId });
                cmd.ExecuteCancelableNonQuery();
                ProgressHelper.AdvanceProgress(1);
            }
            );

            DeleteChunk(() =>
            {
                var cmd = CreateCommand($@"DELETE FROM PA_USER_ATTRIBUTE WHERE UAT_PROJECT_ID = @projectId");
                cmd.Parameters.Add(new SqlParameter("@projectId", SqlDbType.BigInt) { Value = projectId });
                cmd.ExecuteCancelableNonQuery();
                ProgressHelper.AdvanceProgress(1);
            }
            );

            // Project data owned by the integration layer is removed through an integration
            // operation built on this operation and its session manager.
            DeleteChunk(() =>
            {
                var op = new Integration.SqlDatabaseOperation(this, SessionManager);
                op.OnDeleteProject(projectId);
                ProgressHelper.AdvanceProgress(1);
            }
            );

            DeleteChunk(() =>
            {
                var cmd = CreateCommand($@"DELETE FROM PA_USER_ROLE WHERE URO_PROJECT_ID = @projectId");
                cmd.Parameters.Add(new SqlParameter("@projectId", SqlDbType.BigInt) { Value = projectId });
                cmd.ExecuteCancelableNonQuery();
                ProgressHelper.AdvanceProgress(1);
            }
            );

            DeleteChunk(() =>
            {
                // Delete script data.
                string sql = @"
DELETE FROM PA_SCRIPT_PARAMETER WHERE SCP_SCRIPT_ID IN (SELECT SCR_ID FROM PA_SCRIPT WHERE SCR_PROJECT_ID = @projectId);
DELETE FROM PA_SCRIPT_LOG WHERE SCL_SCRIPT_ID IN (SELECT SCR_ID FROM PA_SCRIPT WHERE SCR_PROJECT_ID = @projectId);
DELETE FROM PA_SCRIPT WHERE SCR_PROJECT_ID = @projectId;
";
                var cmd3 = CreateCommand(sql);
                cmd3.Parameters.Add(new SqlParameter("@projectId", SqlDbType.BigInt) { Value = projectId });
                cmd3.ExecuteCancelableNonQuery();
                ProgressHelper.AdvanceProgress(1);
            }
            );

            // The project row goes last, after every table keyed by the project id has been
            // emptied.
            DeleteChunk(() =>
            {
                string sql = @"DELETE FROM PA_PROJECT WHERE PRO_ID = @projectId";
                var cmd2 = CreateCommand(sql);
                cmd2.Parameters.Add(new SqlParameter("@projectId", SqlDbType.BigInt) { Value = projectId });
                cmd2.ExecuteCancelableNonQuery();
                ProgressHelper.AdvanceProgress(1);
            }
            );
        }

        /// <summary>
        /// Runs a script batch by batch on one command; batches are separated only where a CR LF is
        /// followed by GO, and Split drops the GO text.
        /// </summary>
        public void RunSqlScript(string script, SqlParameter[] parameters = null, SqlParameter[] parametersForLast = null, int timeout = 10000)
        {
            var scriptBlocks = script.Split(new []
            {
                "\r\nGO"
            }, StringSplitOptions.None).ToList();
            var cmd = CreateCommand(null, CommandType.Text, timeout);
            for (int i = 0; i < scriptBlocks.Count; i++)
            {
                var sqlBlock = scriptBlocks[i];
                // The last batch gets parametersForLast when given, and every other batch,
                // including the last one without parametersForLast, gets parameters.
                if (i == scriptBlocks.Count - 1 && parametersForLast != null)
                {
                    cmd.Parameters.AddRange(parametersForLast);
                }
                else if (parameters != null)
                {
                    cmd.Parameters.AddRange(parameters);
                }

                cmd.CommandText = sqlBlock;
                cmd.ExecuteNonQuery();

                // Cleared because the same parameter objects are added again for the next batch.
                cmd.Parameters.Clear();
            }
        }

        public long? GetModelIdForViewId(long viewId)
        {
            return SqlUtils.GetModelIdForViewId(Connection, Transaction, viewId);
        }

        /// <summary>
        /// Returns project, model and view ids for a view, or null when the view does not exist.
        /// </summary>
        public ModelViewId GetIdsForViewId(long viewId)
        {
            var cmd = CreateCommand(@"
SELECT 
  MOD_PROJECT_ID,
  VIE_MODEL_ID
FROM 
  PA_VIEW
    LEFT OUTER JOIN PA_MODEL ON
      MOD_ID = VIE_MODEL_ID
WHERE 
  VIE_ID = @viewId
");
            cmd.Parameters.Add(new SqlParameter("@viewId", SqlDbType.BigInt) { Value = viewId });

            using (var reader = cmd.ExecuteStackReader())
            {
                if (!reader.Read())
                {
                    return null;
                }

                return new ModelViewId(reader.GetInt64(), reader.GetInt64(), viewId);
            }
        }

        /// <summary>
        /// The ids are copied into a table source whose name and parameters
        /// SqlUtils.CopyIdsToTableVariable supplies; a null list is treated as empty.
        /// </summary>
        public IEnumerable<ModelViewId> GetIdsForModelIds(IEnumerable<long> modelIds)
        {
            string modelIdsTable = null;
            SqlParameter[] modelIdsParameters;
            SqlUtils.CopyIdsToTableVariable(modelIds ?? Enumerable.Empty<long>(), ref modelIdsTable, out modelIdsParameters);
            var cmd = CreateCommand(@"
SELECT 
  MOD_PROJECT_ID,
  MOD_ID
FROM 
  " + modelIdsTable + @"
    LEFT OUTER JOIN PA_MODEL ON
      VALUE_1 = MOD_ID
");
            cmd.Parameters.AddRange(modelIdsParameters);

            using (var reader = cmd.ExecuteStackReader())
            {
                var result = new List<ModelViewId>();
                while (reader.Read())
                {
                    var projectId = reader.GetInt64();
                    var modelId = reader.GetInt64();

                    result.Add(new ModelViewId(projectId, modelId, null));
                }

                return result;
            }
        }

        /// <summary>
        /// The id type in the parameters decides the meaning of id: a model id maps to its project,
        /// a project id is returned as is, and anything else is treated as a view id, which throws
        /// UnauthorizedAccess when no project is found.
        /// </summary>
        public long GetProjectIdFromViewIdAndParameters(long id, IDictionary<string, string> parameters = null)
        {
            switch (GenericModel.GetIdTypeFromParameters(parameters))
            {
                case GenericModel.IdType.Model:
                    return GetProjectIdsForModelIds(new[] {id}).First();
                case GenericModel.IdType.Project:
                    return id;
                default:
                    // Get project id
                    var projectIds = SqlUtils.GetProjectIdsForViewIds(Connection, Transaction, new[] { id }).ToList();
                    if (!projectIds.Any())
                    {
                        throw UnauthorizedAccess.Make();
                    }
                    return projectIds.First();
            }
        }
        #endregion

        public IDictionary<long, string> GetAttributeTypeNames(long modelId, long? viewId, string extraWheres = "")
        {
            return SqlUtils.GetAttributeTypeNames(Connection, Transaction, modelId, extraWheres, viewId);
        }

        /// <summary>
        /// A model that is missing or has no project counts as deleted, just like one carrying the
        /// Archived flag.
        /// </summary>
        public bool IsDeletedModel(long modelId)
        {
            var modelFlags = GetModelFlags(new[] { modelId })[modelId];
            return !modelFlags.HasValue || ((ModelFlags)modelFlags.Value & ModelFlags.Archived) == ModelFlags.Archived;
        }

        /// <summary>
        /// Returns the flags of each requested model, with null for models that are missing or have
        /// no project; [4, 9] with 9 missing gives {4: flags, 9: null}. An empty list returns an
        /// empty map without a query.
        /// </summary>
        public Dictionary<long, long?> GetModelFlags(IEnumerable<long> modelIdsEnumerable)
        {
            var modelIds = modelIdsEnumerable as List<long> ?? modelIdsEnumerable.ToList();
            if (!modelIds.Any())
            {
                return new Dictionary<long, long?>();
            }

            return SqlUtils.ExecuteDeadlockingAction(() =>
            {
                // The ids are written into the IN list as text; MOD_FLAGS is coalesced to 0 so
                // present models never read as null.
                string sql = @"
SELECT 
  MOD_ID,
  COALESCE(MOD_FLAGS, 0)
FROM
  PA_MODEL
WHERE
  (MOD_ID IN (" + string.Join(",", modelIds) + @")) AND 
  (MOD_PROJECT_ID IS NOT NULL)
";
                var cmd = CreateCommand(sql);
                using (var reader = cmd.ExecuteStackReader())
                {
                    // Return the non-deleted values found from the database.
                    var result = new Dictionary<long, long?>();
                    while (reader.Read())
                    {
                        result[reader.GetInt64()] = reader.GetInt32();
                    }

                    // Check which of the model ids are missing and mark them as deleted.
                    modelIds.ForEach(item =>
                    {
                        if (!result.ContainsKey(item))
                        {
                            result[item] = null;
                        }
                    });
                    return result;
                }                
            });
        }


        /// <summary>
        /// PLEASE NOTE: If key is null it is just skipped.
        /// </summary>
        public IDictionary<string, string> GetStringDictionaryFromDatabase(SqlDataStackReader reader, IDictionary<string, string> to = null)
        {
            to = to ?? new Dictionary<string, string>();
            while (reader.Read())
            {
                var key = reader.GetNullableString();
                var value = Convert.ToString(reader.GetValue(), CultureInfo.InvariantCulture);
                if (key != null)
                {
                    to[key] = value;
                }
            }

            return to;
        }

        /// <summary>
        /// Read a single dictionary from database.
        /// PLEASE NOTE: If key is null it is just skipped.
        /// </summary>
        public IDictionary<string, string> GetStringDictionaryFromDatabase(SqlCommand command, IDictionary<string, string> to = null)
        {
            // The result is assigned inside the callback that reads the command's result set.
            IDictionary<string, string> result = null;
            command.ExecuteCancelableStackReader(reader => result = GetStringDictionaryFromDatabase(reader, to));
            return result;
        }

        /// <summary>
        /// Read one or more dictionaries from database.
        /// PLEASE NOTE: If key is null it is just skipped.
        /// PLEASE NOTE II: Each selected result is expected to have two columns.
        /// </summary>
        public List<Dictionary<string, string>> GetStringDictionariesFromDatabase(SqlCommand command)
        {
            var result = new List<Dictionary<string, string>>();
            // The do-while reads the first result set before calling NextResult, and an empty
            // result set still adds an empty dictionary, so list positions match result set
            // positions.
            command.ExecuteCancelableStackReader(reader =>
            {
                do
                {
                    var cache = new Dictionary<string, string>();
                    while (reader.Read())
                    {
                        var key = reader.GetNullableString();
                        var value = Convert.ToString(reader.GetValue(), CultureInfo.InvariantCulture);
                        if (key != null)
                        {
                            cache[key] = value;
                        }
                    }

                    result.Add(cache);
                } while (reader.NextResult());
            });
            return result;
        }

        public long? GetModelDefaultViewId(long modelId)
        {
            return SqlUtils.GetModelDefaultViewId(Connection, Transaction, modelId);
        }


        /// <summary>
        /// Returns null when the view has a model the user may not see with Present permission; a
        /// missing view also returns null, and ids without a model id are returned without a
        /// permission check.
        /// </summary>
        public ModelViewId GetAccessibleIdsForViewId(long viewId)
        {
            var ids = GetIdsForViewId(viewId);

            // Check if user has access to the view, if not return null
            if (ids?.ModelId != null && !SessionManager.UserHasPermissionForModel(new[] {PermissionType.Present}, ids))
            {
                return null;
            }

            return ids;
        }

        /// <summary>
        /// Gives the selection a callback that expands a variation id into all variations whose
        /// path strings become equal once hidden event types are applied; the path map is loaded on
        /// the first call and reused, falling back to just the given id when it is unknown.
        /// </summary>
        public ObjectSelection GetObjectSelection(ModelViewId ids, IDictionary<string, string> parameters,
            Func<ModelViewId, long> getDefaultProcessStarterActivityIdFunc)
        {
            IDictionary<string, ICollection<long>> variationPaths = null;
            IDictionary<long, string> variationPathStrings = null;
            var selection = new ObjectSelection(parameters, variationId =>
            {
                // Hidden event types are read again on each callback, but they only affect the map
                // built on the first call.
                var hiddenEventTypes = SqlUtils.GetHiddenEventTypes(Connection, Transaction, ids.ViewId).ToList();
                GetCombinedVariationPathsForView(ids, hiddenEventTypes, ref variationPathStrings, ref variationPaths);
                if (!variationPathStrings.TryGetValue(variationId, out var variationPathString) || variationPaths == null)
                {
                    return (ICollection<long>)new[] { variationId };
                }

                return variationPaths[variationPathString];
            });

            // When activity paths are given without a root event type, the caller-supplied
            // function picks the default process starter activity.
            if (selection.ActivityPaths != null && selection.ActivityPaths.Any() && selection.RootEventType == 0)
            {
                selection.RootEventType = getDefaultProcessStarterActivityIdFunc(ids);
            }

            return selection;
        }

        /// <summary>
        /// Fills both maps only when the string map is still null; the second map groups variation
        /// ids by path string, so if variations 10 and 11 end up with the same string both appear
        /// under it.
        /// </summary>
        private void GetCombinedVariationPathsForView(ModelViewId ids, IEnumerable<long> hiddenEventTypes,
            ref IDictionary<long, string> variationPathStrings, ref IDictionary<string, ICollection<long>> variationPaths)
        {
            if (variationPathStrings == null)
            {
                variationPathStrings = GetVariationPathsAsStrings(ids, hiddenEventTypes);
                variationPaths = new Dictionary<string, ICollection<long>>();
                var vp = variationPaths;
                variationPathStrings.Each(item =>
                {
                    if (!vp.TryGetValue(item.Value, out var list))
                    {
                        list = new List<long>();
                        vp[item.Value] = list;
                    }

                    list.Add(item.Key);
                });
            }
        }

        #region Hidden ids handling

        /// <summary>
        /// Appends a view's hidden ids to the collections the caller supplies without clearing
        /// them; NULL columns or a missing view add nothing, and text not in the comma-separated
        /// format written by UpdateViewSettings throws FormatException.
        /// </summary>
        public void GetHiddenIds(long viewId, ICollection<long> hiddenEventTypes, ICollection<long> hiddenCaseAttributes,
            ICollection<long> hiddenEventAttributes)
        {
            string sql = $@"
SELECT VIE_HIDDEN_EVENT_TYPE_IDS, VIE_HIDDEN_CASE_ATTRIBUTE_IDS, VIE_HIDDEN_EVENT_ATTRIBUTE_IDS
FROM PA_VIEW
WHERE VIE_ID = @viewId
";
            var cmd = CreateCommand(sql);
            cmd.Parameters.Add(new SqlParameter("@viewId", SqlDbType.BigInt) { Value = viewId });
            using (var reader = cmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    (reader.IsDBNull(0)
                        ? new List<long>()
                        : reader.GetString(0).Split(',').Select(long.Parse).ToList()).Each(hiddenEventTypes.Add);
                    (reader.IsDBNull(1)
                        ? new List<long>()
                        : reader.GetString(1).Split(',').Select(long.Parse).ToList()).Each(hiddenCaseAttributes.Add);
                    (reader.IsDBNull(2)
                        ? new List<long>()
                        : reader.GetString(2).Split(',').Select(long.Parse).ToList()).Each(hiddenEventAttributes.Add);
                }
            }
        }

        #endregion

        public IEnumerable<ObjectIdName> GetProjectNames()
        {
            var projectIds = GetProjectIdsWithPermissions(
                new[] { PermissionType.Present }, SessionManager.CurrentUserId, false);

            // Only projects the current user may see with Present permission are named.
            return SqlUtils.GetProjectNames(Connection, Transaction, projectIds);
        }

        /// <summary>
        /// A built-in session takes its project ids from the session and ignores userId and
        /// excludeDeletedProjects; other sessions use the base query.
        /// </summary>
        public override List<long> GetProjectIdsWithPermissions(IEnumerable<PermissionType> permissionTypes, int userId, bool excludeDeletedProjects = false)
        {
            var session = SessionManager.CurrentSession;
            if (session.IsBuiltInSession)
            {
                return session.GetProjectIdsWithPermissionsForBuiltInSession(permissionTypes).ToList();
            }
            return base.GetProjectIdsWithPermissions(permissionTypes, userId, excludeDeletedProjects);
        }

        /// <summary>
        /// Deleted and incompatible models are included, since both exclusion flags are false.
        /// </summary>
        public IEnumerable<ObjectIdName> GetModelNames()
        {
            var modelIds = GetModelIdsWithPermissions(
                new[] { PermissionType.Present }, false, false);

            return SqlUtils.GetModelNames(Connection, Transaction, modelIds);
        }

        #region Model work queue processing

        /// <summary>
        /// Recomputes case variations for every model with pending ModifiedCaseVariations work
        /// items, narrowed by the optional where condition; the queue rows of a model are removed
        /// in the same batch that rebuilds its variations.
        /// </summary>
        private void ProcessModelWorkQueueItem_ModifiedCaseVariations(string where)
        {
            ProgressHelper.AddMessage("Updating variations for cases.");
            using (var timer = new DebugTimer())
            {
                List<long> modelIds;
                using (var reader = CreateCommand($@"
SELECT
  DISTINCT MOQ_MODEL_ID
FROM
  PA_MODEL_WORK_QUEUE
WHERE
  MOQ_TYPE = {(int) WorkItemType.ModifiedCaseVariations}
  {(where.IfNotEmptyReturn("AND " + where))};
").ExecuteStackReader())
                {
                    modelIds = reader.GetInt64List();
                }

                foreach (var modelId in modelIds)
                {
                    ProgressHelper.AddMessage($"Updating variations for cases in model {modelId}.");

                    // The first result set is the user of the newest queue item and the second the
                    // number of distinct cases; DECLARE, SELECT INTO and DELETE return no result
                    // sets, so the reader below sees these two first.
                    var cmd = CreateCommand($@"
/*
  Collect all unique changed case ids into @allCasesStr
*/
DECLARE @allCasesStr VARCHAR(MAX)

SELECT
  MOQ_ID,
  MOQ_USER_ID,
  MOQ_CREATED_DATE,
  MOQ_VALUE
INTO
  #Cases
FROM
  PA_MODEL_WORK_QUEUE
WHERE
  MOQ_TYPE = {(int)WorkItemType.ModifiedCaseVariations} AND MOQ_MODEL_ID = @modelId;

DELETE FROM PA_MODEL_WORK_QUEUE
WHERE
  MOQ_ID IN (SELECT MOQ_ID FROM #Cases); 

SELECT
  TOP 1
  MOQ_USER_ID
FROM
  #Cases
ORDER BY
  MOQ_CREATED_DATE DESC;

SELECT
  @allCasesStr = COALESCE(@allCasesStr+',' ,'') + MOQ_VALUE
FROM
  #Cases;

SELECT
  DISTINCT ID AS CAS_ID
INTO
  #DistinctCases
FROM
  dbo.ConvertDelimitedIdsToTable(@allCasesStr, ',');

SELECT 
  COUNT(1)
FROM 
  #DistinctCases;

/*
  Collect case variation data.
*/
SELECT
  CAS_ID,
  CAS_VARIATION_HASH_STRING,
  (CASE WHEN (LEN(CAS_VARIATION_HASH_STRING) > 4000) THEN
     CAST(master.sys.fn_repl_hash_binary(CAST(CAS_VARIATION_HASH_STRING AS VARBINARY(MAX))) AS BIGINT)
   ELSE
     CAST(HashBytes('MD5', CAS_VARIATION_HASH_STRING) AS BIGINT)
   END) AS CAS_VARIATION_HASH
INTO 
  #CaseVariationTable
FROM
  (SELECT
     CAS_ID,
     (SELECT
       ('#' + STUFF((
         SELECT '..' + CONVERT(NVARCHAR(MAX), EVT_ACTIVITY_ID)
         FROM PA_EVENT 
         WHERE EVT_CASE_ID = CAS_ID
         ORDER BY EVT_START_TIME ASC, EVT_ID ASC
         FOR XML PATH('')), 1, 1, '') + '.#')) AS CAS_VARIATION_HASH_STRING
   FROM
     #DistinctCases
) AS caseVariation;

CREATE INDEX CaseVariationTable_HASH ON #CaseVariationTable (CAS_VARIATION_HASH);

/* 
 Add new variations
*/
INSERT INTO PA_VARIATION (
  VAR_MODEL_ID,
  VAR_HASH,
  VAR_HASH_STRING
)
SELECT
  @modelId,
  CAS_VARIATION_HASH,
  CAS_VARIATION_HASH_STRING
FROM
  #CaseVariationTable
    LEFT OUTER JOIN PA_VARIATION WITH (XLOCK, ROWLOCK) ON
      VAR_HASH = CAS_VARIATION_HASH 
        AND VAR_HASH_STRING COLLATE DATABASE_DEFAULT = CAS_VARIATION_HASH_STRING COLLATE DATABASE_DEFAULT
WHERE
  VAR_ID IS NULL
GROUP BY
  CAS_VARIATION_HASH, CAS_VARIATION_HASH_STRING;

/* 
  Update variation references to cases.
*/
UPDATE PA_CASE
SET CAS_VARIATION_ID = VAR_ID
FROM
  #CaseVariationTable AS source
    LEFT OUTER JOIN PA_VARIATION ON
      VAR_HASH = CAS_VARIATION_HASH 
        AND VAR_HASH_STRING COLLATE DATABASE_DEFAULT = CAS_VARIATION_HASH_STRING COLLATE DATABASE_DEFAULT
WHERE
  PA_CASE.CAS_ID = source.CAS_ID  

/*
  Drop temporary tables.
*/
DROP TABLE #CaseVariationTable;
");
                    cmd.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
                    long reportingModelId = modelId;
                    int reportingUserId = 0;
                    // Reads the user id, then the distinct case count for the progress message;
                    // without a first row nothing is reported and the user stays 0.
                    cmd.ExecuteCancelableStackReader(reader =>
                    {
                        if (reader.Read())
                        {
                            reportingUserId = reader.GetInt32();
                            if (reader.NextResult())
                            {
                                if (reader.Read())
                                {
                                    var distinctCases = reader.GetInt32();
                                    ProgressHelper.AddMessage($"Updating variations for {distinctCases} cases.");
                                }
                            }
                        }
                    });
                    Commit();
                    // Model statistics are refreshed only when a user id was found, after the
                    // variation changes are committed.
                    if (reportingUserId != 0)
                    {
                        OnModelChanged(reportingModelId, reportingUserId, true);
                    }

                    // This may be redundant.
                    Commit();
                }
                if (modelIds.Any())
                {
                    ProgressHelper.AddMessage("Variation update completed. " + timer.GetElapsedTimeString());
                }
            }
        }

        /// <summary>
        /// Copies the matching EventImportFinished queue rows into a temporary table, returns their
        /// model and user ids and deletes exactly those rows, so items queued in the meantime stay
        /// for the next run.
        /// </summary>
        private void ProcessModelWorkQueueItem_EventImportFinished(string where)
        {
            ProgressHelper.AddMessage("Processing event import finalization tasks.");

            var cmd = CreateCommand($@"
SELECT
  MOQ_ID,
  MOQ_MODEL_ID,
  MOQ_USER_ID
INTO
  #Models
FROM
  PA_MODEL_WORK_QUEUE
WHERE
  MOQ_TYPE = {(int) WorkItemType.EventImportFinished}
  {(where.IfNotEmptyReturn("AND " + where))}
ORDER BY
  MOQ_ID;

SELECT
  MOQ_MODEL_ID,
  MOQ_USER_ID
FROM
  #Models;

DELETE FROM PA_MODEL_WORK_QUEUE
WHERE
  MOQ_ID IN (SELECT MOQ_ID FROM #Models);
");
            var models = new List<Tuple<long, int>>();
            using (var reader = cmd.ExecuteStackReader())
            {
                while (reader.Read())
                {
                    models.Add(new Tuple<long, int>(reader.GetInt64(), reader.GetInt32()));
                }

            }

            // The queue deletion is committed before statistics are refreshed, and each model's
            // refresh is committed separately.
            Commit();

            models.ForEach(model =>
            {
                ProgressHelper.AddMessage($"Processing event import finalization tasks for model {model.Item1}.");
                OnModelChanged(model.Item1, model.Item2, true);
                Commit();
            });
        }

        /// <summary>
        /// Reads the model and user ids of CaseImportFinished queue items, deletes the items with
        /// the same filter, commits, and refreshes each model's statistics with its own commit.
        /// </summary>
        private void ProcessModelWorkQueueItem_CaseImportFinished(string where)
        {
            ProgressHelper.AddMessage("Processing case import finalization tasks.");
            var cmd = CreateCommand($@"
SELECT
  MOQ_MODEL_ID,
  MOQ_USER_ID
FROM
  PA_MODEL_WORK_QUEUE
WHERE
  MOQ_TYPE = {(int) WorkItemType.CaseImportFinished}
  {(where.IfNotEmptyReturn("AND " + where))};

DELETE FROM PA_MODEL_WORK_QUEUE
WHERE
  MOQ_TYPE = {(int)WorkItemType.CaseImportFinished}
  {(where.IfNotEmptyReturn("AND " + where))};
");
            var models = new List<Tuple<long, int>>();
            using (var reader = cmd.ExecuteStackReader())
            {
                while (reader.Read())
                {
                    models.Add(new Tuple<long, int>(reader.GetInt64(), reader.GetInt32()));
                }

            }

            Commit();
            models.ForEach(model =>
            {
                ProgressHelper.AddMessage($"Processing case import finalization tasks for model {model.Item1}.");
                OnModelChanged(model.Item1, model.Item2, true);
                Commit();
            });
        }

        /// <summary>
        /// Counts matching queue items, where queue items without a model count as compatibility
        /// version 0, and does nothing when there are none; otherwise it runs the three processors
        /// in a fixed order, each under deadlock handling that commits pending work first. The
        /// where text is inserted into the SQL as given.
        /// </summary>
        public void DoProcessModelWorkQueueItems(Core.SqlCore core, string where)
        {
            var cmd = CreateCommand($@"
SELECT
  COUNT(1)
FROM
  PA_MODEL_WORK_QUEUE
    LEFT OUTER JOIN PA_MODEL ON
      MOD_ID = MOQ_MODEL_ID
WHERE
  (COALESCE(MOD_COMPATIBILITY_VERSION, 0) <= @compatibilityVersion) AND ({where})
");
            cmd.Parameters.AddWithValue("@compatibilityVersion", 3);
            var taskCountObj = cmd.ExecuteScalar();
            var taskCount = taskCountObj == null ? 0 : Convert.ToInt64(taskCountObj);
            if (taskCount == 0)
            {
                return;
            }
            ProgressHelper.AddMessage($"Starting to process model work queue having {taskCount} tasks.");
            ExecuteDeadlockingAction(() => ProcessModelWorkQueueItem_ModifiedCaseVariations(where));
            ExecuteDeadlockingAction(() => ProcessModelWorkQueueItem_EventImportFinished(where));
            ExecuteDeadlockingAction(() => ProcessModelWorkQueueItem_CaseImportFinished(where));
            ProgressHelper.AddMessage("Model work queue processing finished.");
        }

        /// <summary>
        /// Without an operation id the current ModelId is used, and a ModelId of 0 processes
        /// nothing apart from the log message.
        /// </summary>
        public void ProcessModelWorkQueueItems(Core.SqlCore core, long? operationId)
        {
            if (operationId == null)
            {
                ProgressHelper.AddMessage($"SqlDatabaseOperation.ProcessModelWorkQueueItems called with null operationId. Processing items in model {ModelId} instead.");
                if (ModelId != 0)
                {
                    ProcessModelWorkQueueItemsForModel(core, ModelId);
                }
            }
            else
            {
                DoProcessModelWorkQueueItems(core, $"MOQ_OPERATION_ID = {operationId}");
            }
        }

        public void ProcessModelWorkQueueItemsForModel(Core.SqlCore core, long modelId)
        {
            DoProcessModelWorkQueueItems(core, $"MOQ_MODEL_ID = {modelId}");
        }

        #endregion

        #region Statistics

        /// <summary>
        /// Besides the counts, the statement stamps VIE_LAST_CACHE_ACCESS with the current time,
        /// which DropExpiredCacheTables measures expiry against; a NULL valid-case count falls back
        /// to the sampled-case count.
        /// </summary>
        private static string GetViewObjectCountUpdateSql()
        {
            var update = @"
UPDATE PA_VIEW 
SET
  VIE_LAST_CACHE_ACCESS = GETDATE(),
  VIE_NUM_HIDDEN_EVENT_TYPES = @numHiddenEventTypes,
  VIE_NUM_HIDDEN_CASES = @numHiddenCases,
  VIE_NUM_HIDDEN_VARIATIONS = @numHiddenVariations,
  VIE_NUM_SAMPLED_CASES = @numSampledCases,
  VIE_NUM_SAMPLED_EVENTS = @numSampledEvents,
  VIE_NUM_SAMPLED_EVENT_TYPES = @numSampledEventTypes
 ,VIE_NUM_VALID_CASES = COALESCE(@numValidCases, @numSampledCases)
WHERE
  VIE_ID = @viewId;
";
            return update;
        }

        /// <summary>
        /// Hidden counts are derived by subtraction: 120 total cases with 100 visible are stored as
        /// 20 hidden cases, and event types and variations are derived the same way.
        /// </summary>
        internal void UpdateObjectCountsForFilter(long filterId, ObjectCounts objectCounts)
        {
            SqlUtils.ExecuteDeadlockingAction(() =>
            {
                string update = GetViewObjectCountUpdateSql();
                var cmd = CreateCommand(update);
                cmd.Parameters.AddWithValue("@viewId", filterId);
                cmd.Parameters.AddWithValue("@numHiddenEventTypes", objectCounts.NTotalEventTypes - objectCounts.NVisibleActivities);
                cmd.Parameters.AddWithValue("@numHiddenCases", objectCounts.NTotalCases - objectCounts.NVisibleCases);
                cmd.Parameters.AddWithValue("@numHiddenVariations", objectCounts.NTotalVariations - objectCounts.NVisibleVariations);
                cmd.Parameters.AddWithValue("@numSampledCases", objectCounts.NSampledCases);
                cmd.Parameters.AddWithValue("@numSampledEvents", objectCounts.NSampledEvents);
                cmd.Parameters.AddWithValue("@numSampledEventTypes", objectCounts.NSampledEventTypes);

                cmd.Parameters.AddWithValue("@numValidCases", objectCounts.NValidCases);

                cmd.ExecuteCancelableNonQuery();
            });
        }
        #endregion

        #region Visible attributes calculation        

        /// <summary>
        /// Evaluates only the case and event attribute include and exclude rules of a view, grouped
        /// under their highest parent rules, and writes the resulting hidden attribute lists
        /// through the context callback; a view without such rules is left unchanged.
        /// </summary>
        public void RecalculateVisibleAttributes(View view)
        {
            if (!view.IsValidForCalculation)
            {
                throw UnsupportedOperation.Make("Unable to recalculate unsupported view rule");
            }

            var hiddenEventTypes = new HashSet<long>();
            var hiddenBreadcrumbActivities = new HashSet<long>();
            var hiddenVariationIds = new HashSet<long>();
            var hiddenCaseAttributes = new HashSet<long>();
            var hiddenEventAttributes = new HashSet<long>();

            var visibleAttributesCalculationRules
                = view.AllExpressions.Where(item =>
                    item is IncludeCaseAttributesExpression || item is ExcludeCaseAttributesExpression ||
                    item is IncludeEventAttributesExpression || item is ExcludeEventAttributesExpression).ToList();
            // All expressions are needed so GetHighestParent can walk from each rule to its
            // top-level parent.
            var allExpressions = view.AllExpressions.ToList();

            if (!visibleAttributesCalculationRules.Any())
            {
                return;
            }

            ProgressHelper.AddMessage(
                $"Calculating Visible Attributes filter rules for filter '{view.Name}' having id: {view.Id}.");

            // Distinct keeps a parent that owns several attribute rules from being evaluated more
            // than once.
            var uniqueTopParentCalculationRulesOnly = visibleAttributesCalculationRules.Select(
                item => item.GetHighestParent(allExpressions))
                               .Distinct().ToList();

            // Run top-level visible attribute calculation rules only. This should be enough to fill the hidden attribute lists.
            view.EvaluateRules(this, ref hiddenEventTypes, ref hiddenBreadcrumbActivities, ref hiddenVariationIds,
                ref hiddenCaseAttributes, ref hiddenEventAttributes,
                (context) =>
                {
                    context.UpdateVisibleAttributesViewSettings();
                }, uniqueTopParentCalculationRulesOnly);

            ProgressHelper.AddMessage(
                $"Visible Attributes filter rules calculation finished for filter {view.Id}. # Hidden Case Attributes: {hiddenCaseAttributes.Count()}, # Hidden Event Attributes: {hiddenEventAttributes.Count()}.");
        }

        #endregion

        #region Read from database

        /// <summary>
        /// Reads the reports (without settings) named reportName in the view of ids, or in its model
        /// when ids has no view. When more than one matches, ambiguous is set and the first one (lowest
        /// id) is returned only if returnFirstIfAmbiguous is set.
        /// </summary>
        public Report GetSimpleReportsByNameInView(string reportName, ModelViewId ids, bool returnFirstIfAmbiguous, out bool ambiguous, bool includeHiddenReports)
        {
            // Both the view and model parameters are always supplied, with DBNull for the missing
            // one, though the WHERE clause references only one; hidden reports are excluded unless
            // includeHiddenReports is set.
            var cmd = CreateCommand($@"
SELECT
  REP_MODEL_ID, REP_VIEW_ID, REP_ID, REP_NAME, REP_SHEET_NAME, REP_DESCRIPTION, REP_FLAGS,
  REP_CREATED_DATE, REP_CREATED_BY, REP_LAST_MODIFIED_DATE, REP_LAST_MODIFIED_BY, REP_PUBLISH_MODE, REP_NUM_OPENS
FROM
  PA_REPORT
WHERE
  REP_NAME = @reportName AND {(ids.ViewId.HasValue ? "REP_VIEW_ID = @viewId" : "REP_MODEL_ID = @modelId")}{(includeHiddenReports ? "" : " AND REP_PUBLISH_MODE <> @hiddenPublishMode")}
ORDER BY
  REP_ID;
", CommandType.Text);
            cmd.Parameters.AddWithValue("@reportName", reportName);
            cmd.Parameters.AddWithValue("@viewId", (object)ids.ViewId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@modelId", (object)ids.ModelId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@hiddenPublishMode", (int)PublishMode.Hidden);

            var reports = new List<Report>();
            using (var reader = cmd.ExecuteStackReader())
            {
                while (reader.Read())
                    reports.Add(Report.CreateFromDatabase(null, reader));
            }

            // No matching report returns null with ambiguous false.
            ambiguous = reports.Count > 1;
            return ambiguous && !returnFirstIfAmbiguous ? null : reports.FirstOrDefault();
        }

        /// <summary>
        /// A null or empty id list returns an empty array without a query; ids are inlined into the
        /// condition, and with a null core no object name cache function is passed.
        /// </summary>
        public ICollection<View> GetViews(Core.SqlCore core, IEnumerable<long> viewIdsEnum, IDictionary<string, string> parameters = null, Action<View> onViewAddedAction = null)
        {
            if (viewIdsEnum == null)
            {
                return new View[0];
            }
            var viewIds = viewIdsEnum as long[] ?? viewIdsEnum.ToArray();
            if (!viewIds.Any())
            {
                return new View[0];
            }
            string viewIdsStr = string.Join(",", viewIds);

            return SqlUtils.ExecuteDeadlockingAction(() => View.ReadViewsFromDatabase(this, "VIE_ID IN (" + viewIdsStr + ")", onViewAddedAction, core == null ? null : new Func<long, Func<Type, long, string>>(modelId => core.GetObjectNameCache(this, modelId)), parameters).Values);
        }

        /// <summary>
        /// FilterId, with -2 meaning absent, takes precedence over ModelId; with neither set an
        /// empty condition is passed to View.ReadViewsFromDatabase.
        /// </summary>
        public ICollection<View> GetFiltersReport(Core.SqlCore core, IDictionary<string, string> parameters = null)
        {
            string whereConditions = "";
            long specifiedFilterId = Functions.GetParameterValue(parameters, "FilterId", (long)-2);
            if (specifiedFilterId != -2)
            {
                whereConditions = $"VIE_ID = {specifiedFilterId}";
            }
            else
            {
                int modelId = Functions.GetParameterValue(parameters, "ModelId", 0);
                if (modelId != 0)
                {
                    whereConditions = $"VIE_MODEL_ID = {modelId}";
                }
            }

            // core is dereferenced when the name cache function is called, so this method needs a
            // non-null core.
            return SqlUtils.ExecuteDeadlockingAction(() => View.ReadViewsFromDatabase(this, whereConditions, null, (long modelId) => core.GetObjectNameCache(this, modelId), parameters).Values);
        }

        #endregion

        #region Model compatibility version

        /// <summary>
        /// Refuses data changes for models newer than compatibility version 3 or whose configured
        /// data sources are not data tables: an Events import needs an events DataTable source and
        /// a CaseData import needs a cases DataTable source; a model without configuration JSON
        /// passes and returns null configuration.
        /// </summary>
        public void CheckModelCompatibilityVersionAndSupportOfModelDataChange(long modelId, ImportMode importMode, out Model.ModelConfiguration modelConfiguration)
        {
            modelConfiguration = null;
            int compatibilityVersion = GetModelCompatibilityVersionAndModelConfiguration(modelId, out var modelConfigurationJson) ?? 0;
            if (compatibilityVersion > 3)
            {
                throw IncompatibleClientVersion.MakeForModelCompatibility(3, compatibilityVersion);
            }

            if (String.IsNullOrWhiteSpace(modelConfigurationJson))
            {
                return;
            }

            modelConfiguration = Model.GetConfigurationFromJson(modelConfigurationJson);
            if (modelConfiguration.DataSource != null)
            {
                if (importMode == ImportMode.Events && modelConfiguration.DataSource.Events?.DataSourceType != Model.DataSourceTypes.DataTable ||
                    (importMode == ImportMode.CaseData && modelConfiguration.DataSource.Cases?.DataSourceType != Model.DataSourceTypes.DataTable)                    
                    )
                {
                    throw UnsupportedOperation.Make($"Model (Id: {modelId}) has {modelConfiguration.DataSource.Events?.DataSourceType} DataSource defined and does not support changes of cases or events");
                }
            } 
        }
        /// <summary>
        /// Returns the compatibility version and raw configuration text of a model; a missing model
        /// gives null for both.
        /// </summary>
        public int? GetModelCompatibilityVersionAndModelConfiguration(long modelId, out string modelConfiguration)
        {
            var cmd = CreateCommand(@"
SELECT
  MOD_COMPATIBILITY_VERSION,
  MOD_CONFIGURATION
FROM
  PA_MODEL
WHERE
  MOD_ID = @modelId
");
            cmd.Parameters.AddWithValue("@modelId", modelId);
            int? result = null;
            modelConfiguration = null;

            using (var reader = cmd.ExecuteStackReader())
            {
                while (reader.Read())
                {
                    result = reader.GetNullableInt32();
                    modelConfiguration = reader.GetStringDef();
                }
            }

            return result;
        }
        /// <summary>
        /// A missing model reads as int.MaxValue in GetModelCompatibilityVersion and therefore
        /// throws here too.
        /// </summary>
        public void CheckModelCompatibilityVersion(long modelId)
        {
            var modelCompatibilityVersion = GetModelCompatibilityVersion(modelId) ?? 0;
            if (modelCompatibilityVersion > 3)
            {
                throw IncompatibleClientVersion.MakeForModelCompatibility(3, modelCompatibilityVersion);
            }            
        }

        /// <summary>
        /// False for models newer than version 3 and for missing models.
        /// </summary>
        public bool HasAccessibleModelCompatibilityVersion(long modelId)
        {
            var modelCompatibilityVersion = GetModelCompatibilityVersion(modelId) ?? 0;
            
            return modelCompatibilityVersion <= 3;
        }

        /// <summary>
        /// No row gives int.MaxValue, a NULL version gives 0, and any other value is returned as
        /// stored, so missing models are treated as incompatible.
        /// </summary>
        public int? GetModelCompatibilityVersion(long modelId)
        {
            var cmd = CreateCommand(@"
SELECT
  MOD_COMPATIBILITY_VERSION
FROM
  PA_MODEL
WHERE
  MOD_ID = @modelId
");
            cmd.Parameters.AddWithValue("@modelId", modelId);
            var obj = cmd.ExecuteScalar();
            return obj == null ? (int?)int.MaxValue : (obj == DBNull.Value ? 0 : Convert.ToInt32(obj));
        }

        /// <summary>
        /// Uses the highest version among all models of the project, archived ones included; a
        /// project without models counts as version 0.
        /// </summary>
        public void CheckModelCompatibilityVersionForProject(long projectId)
        {
            var cmd = CreateCommand(@"
SELECT
  MAX(MOD_COMPATIBILITY_VERSION)
FROM
  PA_MODEL
WHERE
  MOD_PROJECT_ID = @projectId
");
            cmd.Parameters.AddWithValue("@projectId", projectId);
            var obj = cmd.ExecuteScalar();
            var modelCompatibilityVersion = obj == null || obj == DBNull.Value ? 0 : Convert.ToInt32(obj);
            if (modelCompatibilityVersion > 3)
            {
                throw IncompatibleClientVersion.MakeForModelCompatibility(3, modelCompatibilityVersion);
            }
        }
        /// <summary>
        /// A view without a model passes without any check.
        /// </summary>
        public void CheckModelCompatibilityVersionByViewId(long viewId)
        {
            var modelId = SqlUtils.GetModelIdForViewId(Connection, Transaction, viewId);
            if (!modelId.HasValue)
            {
                return;
            }
            CheckModelCompatibilityVersion(modelId.Value);
        }
        /// <summary>
        /// Only ever raises the version: a model at 2 set to 3 becomes 3, and a model at 3 set to 2
        /// stays 3. ids.ModelId must be set.
        /// </summary>
        public void UpdateModelCompatibilityVersionForModel(ModelViewId ids, int modelCompatibilityVersionToSet)
        {
            SqlUtils.ExecuteDeadlockingAction(() =>
            {
                var sql = $@"
DECLARE @cv INT;

SELECT
  @cv = COALESCE(MOD_COMPATIBILITY_VERSION, 0)
FROM
  PA_MODEL
WHERE
  MOD_ID = @modelId;

IF (@cv < @compatibilityVersion)
BEGIN
  UPDATE PA_MODEL
  SET MOD_COMPATIBILITY_VERSION = @compatibilityVersion
  WHERE MOD_ID = @modelId;
END;";
                var cmd = CreateCommand(sql);
                cmd.Parameters.AddWithValue("@modelId", ids.ModelId.Value);
                cmd.Parameters.AddWithValue("@compatibilityVersion", modelCompatibilityVersionToSet);
                cmd.ExecuteNonQuery();
            });
        }
        #endregion

        /// <summary>
        /// With a view id the model id is taken from the view, or 0 when none is found, and
        /// VisibleAttributesOnly, default true, limits the list; without one modelId must be
        /// non-null.
        /// </summary>
        private IList<AttributeType> GetAttributeTypes(long? modelId, long? viewId,
            IDictionary<string, string> parameters, ObjectCache objectCache = null)
        {
            var result = new List<AttributeType>();
            using (new DebugTimer("Get attribute types"))
            {
                SqlCommand cmd;
                if (viewId != null)
                {
                    var visibleOnly = Functions.GetParameterValueAsBool(parameters, "VisibleAttributesOnly", true);
                    modelId = GetModelIdForViewId(viewId.Value) ?? 0;
                    cmd = SqlUtils.GetAttributeTypesQueryCommand(Connection, Transaction, viewId, modelId.Value,
                        "ATY_MODEL_ID, ATY_ID, ATY_TYPE, ATY_NAME", "", visibleOnly);

                } else {
                    cmd = SqlUtils.GetAttributeTypesQueryCommand(Connection, Transaction, null, modelId.Value,
                        "ATY_MODEL_ID, ATY_ID, ATY_TYPE, ATY_NAME", "");
                }
                using (var reader = cmd.ExecuteStackReader())
                {
                    // AttributeType.CreateFromDatabase reads one attribute per call, carrying its
                    // column position and extra column count between calls through the ref
                    // arguments, and ends the loop by returning something other than an
                    // AttributeType.
                    int columnIndex = 1;
                    int extraColumnCount = 0;
                    while (AttributeType.CreateFromDatabase(objectCache, reader, modelId.Value, ref columnIndex, ref extraColumnCount) is AttributeType at)
                    {
                        result.Add(at);
                    }
                }
            }
            return result;
        }

        public IList<AttributeType> GetAttributeTypesForView(long viewId, IDictionary<string, string> parameters, ObjectCache objectCache = null)
        {
            return GetAttributeTypes(null, viewId, parameters, objectCache);
        }

        public IList<AttributeType> GetAttributeTypesForModel(long modelId, IDictionary<string, string> parameters, ObjectCache objectCache = null)
        {
            return GetAttributeTypes(modelId, null, parameters, objectCache);
        }

        /// <summary>
        /// Stamps the last access time of an unfinished server session in its own transaction; a
        /// session id that is not a GUID throws FormatException.
        /// </summary>
        public static void UpdateSessionLastAccess(string connectionString, string sessionId)
        {
            OperationWrapperWithDeadlockHandling(connectionString, true, operation =>
            {
                var cmd = operation.CreateCommand(@"
UPDATE 
  PA_SESSION
SET 
  SES_LAST_ACCESS = @now
WHERE
  SES_SESSION_ID = @sessionId AND SES_FINISHED_DATE IS NULL;
");
                cmd.Parameters.AddWithValue("@sessionId", Guid.Parse(sessionId));
                cmd.Parameters.AddWithValue("@now", DateTime.Now);
                cmd.ExecuteNonQuery();

                operation.Commit(false);
            });
        }

        /// <summary>
        /// Counts a model's events with a non-zero id, cases, activities, variations and event and
        /// case attribute types, and passes them to EventLog.GetMemoryUsageEstimateForEventLog.
        /// </summary>
        internal long GetMemoryUsageEstimateForEventLog(long modelId)
        {
            ProgressHelper.AddMessage("In-memory: Estimating EventLog size");
            var timer = new Stopwatch();
            timer.Start();
            var cmd = CreateCommand($@"
(
  SELECT COUNT_BIG(1) 
  FROM PA_EVENT AS N
  WHERE
    EVT_MODEL_ID = @modelId AND
    NULLIF(EVT_ID, 0) IS NOT NULL
) UNION ALL (
  SELECT COUNT_BIG(1) 
  FROM PA_CASE AS N
  WHERE
    CAS_MODEL_ID = @modelId
) UNION ALL (
  SELECT COUNT_BIG(1) 
  FROM PA_ACTIVITY AS N
  WHERE
    ACT_MODEL_ID = @modelId
) UNION ALL (
  SELECT COUNT_BIG(1) 
  FROM PA_VARIATION AS N
  WHERE
    VAR_MODEL_ID = @modelId
)

SELECT ATY_TYPE, COUNT_BIG(1) 
FROM PA_ATTRIBUTE_TYPE AS N
WHERE
  (ATY_MODEL_ID = @modelId) AND (ATY_TYPE IN ({(int)ExtraAttributeType.Event}, {(int)ExtraAttributeType.Case}))
GROUP BY ATY_TYPE
");
            cmd.Parameters.AddWithValue("@modelId", modelId);
            long result;
            using (var reader = cmd.ExecuteStackReader())
            {
                // The four counts are read as four rows in the order of the UNION ALL branches.
                reader.Read();
                var events = reader.GetInt64();
                reader.Read();
                var cases = reader.GetInt64();
                reader.Read();
                var activities = reader.GetInt64();
                reader.Read();
                var variations = reader.GetInt64();
                reader.NextResult();
                var eventAttributeType = (int) ExtraAttributeType.Event;
                long eventAttributes = 0;
                long caseAttributes = 0;
                // The second result set has up to one row per attribute kind; the first row's type
                // column decides which count it is, and a second row is read by column index 1. A
                // kind with no row stays 0, so a model with only case attribute types has
                // eventAttributes 0.
                if (reader.Read())
                {
                    if (reader.GetInt32() == eventAttributeType)
                    {
                        eventAttributes = reader.GetInt64();
                        if (reader.Read())
                        {
                            caseAttributes = reader.GetInt64(1);
                        }
                    }
                    else
                    {
                        caseAttributes = reader.GetInt64();
                        if (reader.Read())
                        {
                            eventAttributes = reader.GetInt64(1);
                        }
                    }
                }

                result = Analysis.EventLog.GetMemoryUsageEstimateForEventLog(events, eventAttributes, cases, caseAttributes, activities, variations);
            }
            ProgressHelper.AddMessage($"In-memory: EventLog size estimation completed. Estimated size: {result} bytes. Estimation duration: {timer.ElapsedMilliseconds} ms.");
            return result;
        }

        /// <summary>
        /// Returns those of the given project ids whose project carries the Archived flag; ids
        /// without a project row are dropped by the inner join, and an empty input returns an empty
        /// list.
        /// </summary>
        public List<long> GetDeletedProjects(ICollection<long> projectIds)
        {
            if (!projectIds.Any())
            {
                return projectIds.ToList();
            }
            string modelIdsTable = null;
            SqlParameter[] modelIdsParameters;
            SqlUtils.CopyIdsToTableVariable(projectIds ?? Enumerable.Empty<long>(), ref modelIdsTable, out modelIdsParameters);
            var cmd = CreateCommand($@"
SELECT 
  VALUE_1
FROM 
  {modelIdsTable}
    INNER JOIN PA_PROJECT ON
      VALUE_1 = PRO_ID
WHERE
  (COALESCE(PRO_FLAGS, 0) & {(int)ProjectFlags.Archived} = {(int)ProjectFlags.Archived})
");
            cmd.Parameters.AddRange(modelIdsParameters);

            using (var reader = cmd.ExecuteStackReader())
            {
                return reader.GetInt64List();
            }
        }

        /// <summary>
        /// A NULL logon name gives null; a missing user makes ExecuteScalar return null, which
        /// Convert.ToString turns into an empty string.
        /// </summary>
        public string GetUserLogonName(int userId)
        {
            var cmd = CreateCommand(@"
SELECT
  USR_LOGON_NAME
FROM 
  PA_USER
WHERE
  USR_ID = @userId
");
            cmd.Parameters.AddWithValue("@userId", userId);
            var obj = cmd.ExecuteScalar();
            return obj == DBNull.Value ? null : Convert.ToString(obj, CultureInfo.InvariantCulture);
        }
    }
}
