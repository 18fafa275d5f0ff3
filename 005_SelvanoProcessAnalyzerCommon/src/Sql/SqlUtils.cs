/*
 * Provides static data-access helpers for the ProcessAnalyzer SQL Server schema. These are
 * table-name constants, builders of T-SQL text, and methods that run that text and turn the rows
 * into ids, names, counts or out parameters. Most methods take a SqlConnection and SqlTransaction
 * from the caller and never commit, so several calls can share one unit of work. The methods that
 * take a connection string run through SqlDatabaseOperation instead and commit where they write.
 * Id lists reach SQL either inlined as comma-joined numbers or through a table-valued parameter
 * built by CopyRecordsToTemporaryTable, optionally copied into a #temp table by init and finalize
 * SQL handed back to the caller. Session validation, access and FinishSession all run the same
 * expiry snippet from GetExpireSessionSql before touching the session row, and session access is
 * retried on deadlock by ExecuteDeadlockingAction with per-thread exponential backoff.
 */
namespace Selvano.ProcessAnalyzer.Common.Sql
{
    using Microsoft.Data.SqlClient.Server;
    using Selvano.ProcessAnalyzer.Common.Properties;
    using Selvano.Utils;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using Microsoft.Data.SqlClient;
    using System.Data.SqlTypes;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;

    public static class SqlUtils
    {
        public const string MODEL_TABLE = "PA_MODEL";

        public const string PROJECT_TABLE = "PA_PROJECT";

        public const string ACTIVITY_TABLE = "PA_ACTIVITY";

        public const string ATTRIBUTE_TYPE_TABLE = "PA_ATTRIBUTE_TYPE";

        /// <summary>
        /// Composite format string with three slots, so
        /// string.Format(ATTRIBUTE_TABLE_NAME_TEMPLATE, 5, 2, 1) yields PA_ATTRIBUTE_5_2_1.
        /// </summary>
        public const string ATTRIBUTE_TABLE_NAME_TEMPLATE = "PA_ATTRIBUTE_{0}_{1}_{2}";

        /// <summary>
        /// Same shape as the template above, but each underscore is wrapped in brackets. In a T-SQL
        /// LIKE pattern a bare underscore matches any single character, while [_] matches only a
        /// literal underscore.
        /// </summary>
        public const string ATTRIBUTE_TABLE_NAME_TEMPLATE_FOR_SEARCH = "PA[_]ATTRIBUTE[_]{0}[_]{1}[_]{2}";

        public const int ATTRIBUTE_TABLE_COLUMN_MAX = 300;

        public const string CASE_TABLE = "PA_CASE";

        public const string CONFIGURATION_TABLE = "PA_CONFIGURATION";

        public const string EVENT_TABLE = "PA_EVENT";

        public const string VARIATION_TABLE = "PA_VARIATION";

        public const string VIEW_TABLE = "PA_VIEW";

        public const string VIEW_FILTER_RULE_TABLE = "PA_VIEW_FILTER_RULE";

        public const string VIEW_FILTER_RULE_PARAMETER_TABLE = "PA_VIEW_FILTER_RULE_PARAMETER";

        public const string REPORT_TABLE = "PA_REPORT";

        public const string REPORT_SETTING_TABLE = "PA_REPORT_SETTING";

        public const string USER_TABLE = "PA_USER";

        public const string USER_ROLE_TABLE = "PA_USER_ROLE";

        public const string USER_GROUP_TABLE = "PA_USER_GROUP";

        public const string ROLE_TABLE = "PA_ROLE";

        public const string ROLE_PERMISSION_TABLE = "PA_ROLE_PERMISSION";

        public const string PERMISSION_TABLE = "PA_PERMISSION";

        public const string OPERATION_STATUS_TABLE = "PA_OPERATION_STATUS";

        public const string USER_ATTRIBUTE_TABLE = "PA_USER_ATTRIBUTE";

        public const string UI_ELEMENT_TABLE = "PA_UI_ELEMENT";

        public const string KEY_VALUE_STORE_TABLE = "PA_KEY_VALUE_STORE";

        public const string SESSION_TABLE = "PA_SESSION";

        /// <summary>
        /// Mask to SES_FLAGS to get SES_CLIENTSIDE_IMPORT_ALLOWED
        /// </summary>
        public const int SESSION_TABLE_CLIENTSIDE_IMPORT_ALLOWED_FLAG = 2;

        public const string SESSION_SERVICE_TABLE = "PA_SESSION_SERVICE";

        public const string SCRIPT_TABLE = "PA_SCRIPT";

        public const string SCRIPT_PARAMETER_TABLE = "PA_SCRIPT_PARAMETER";

        public const string SCRIPT_LOG_TABLE = "PA_SCRIPT_LOG";

        public const string MODEL_WORK_QUEUE_TABLE = "PA_MODEL_WORK_QUEUE";

        public const string FIRST_AGGREGATE_FUNCTION_NAME = "MAX";

        public const string GET_MODEL_ID_BY_VIEW_ID_SQL = "(SELECT VIE_MODEL_ID FROM PA_VIEW WHERE VIE_ID = @viewId)";

        /// <summary>
        /// Besides its name, ExecuteDeadlockingAction uses this value as both the number of retries
        /// and the starting upper bound, in milliseconds, of the random backoff sleep.
        /// </summary>
        public const int BULK_OPERATION_MAXIMUM_SIZE = 10;

        /// <summary>
        /// Names of user-defined table types that a Structured SqlParameter must reference. Their
        /// column layout has to agree with the SqlMetaData that CopyRecordsToTemporaryTable builds
        /// (VALUE_1, VALUE_2, ...).
        /// </summary>
        public const string DB_TABLE_TYPE_BIGINT = "PA_TABLETYPE_BigInt";

        public const string DB_TABLE_TYPE_NVARCHARMAX = "PA_TABLETYPE_NVarCharMax";

        public const string CONNECTION_TIMEOUT_WATCHER_NAME = "SQL connection timeout watcher thread";

        public const int CONNECTION_TIMEOUT = 30000;

        public const string CONNECTION_TIMEOUT_MESSAGE = "Timeout triggered while connecting to configured database. This usually means that the database configuration is incorrect.";

        /// <summary>
        /// Result of GetConnectionStringType: Missing for blank input, Invalid when the string
        /// cannot be parsed or has no data source, LocalDb when the data source is the LocalDB
        /// named pipe, and Custom for anything else.
        /// </summary>
        public enum ConnectionStringType
        {
            Missing,
            Invalid,
            LocalDb,
            Custom
        };

        /// <summary>
        /// Per-thread ceiling in milliseconds for the random sleep between deadlock retries. It
        /// doubles after each retry and is reset to BULK_OPERATION_MAXIMUM_SIZE once an action
        /// succeeds or finally fails, so a burst of deadlocks on one thread does not slow later
        /// operations on that thread.
        /// </summary>
        [ThreadStatic]
        private static int DeadlockMaximumSleepForThread = BULK_OPERATION_MAXIMUM_SIZE;

        /// <summary>
        /// Every helper here builds commands through this wrapper. The optional text and type let a
        /// caller create an empty command first and set CommandText later, as CreateReport does
        /// after its parameters are added.
        /// </summary>
        public static SqlCommand CreateCommand(SqlConnection connection, SqlTransaction transaction = null, string commandStr = null, CommandType commandType = CommandType.Text)
        {
            return connection.CreateCommand(transaction, commandStr, commandType);
        }

        /// <summary>
        /// Maps a measured query duration to a log severity using strict comparisons. For example,
        /// 0.8 and 1.0 give ActionSucceeded, 2.5 and 3.0 give DatabaseLatencyWarning, and 3.01
        /// gives DatabaseLatencySevere.
        /// </summary>
        public static ErrorCode SqlQueryDurationErrorCodesForLogWrite(double duration)
        {
            if (duration > 3)
            {
                return ErrorCode.DatabaseLatencySevere;
            }
            if (duration > 1)
            {
                return ErrorCode.DatabaseLatencyWarning;
            }

            return ErrorCode.ActionSucceeded;
        }

        /// <summary>
        /// Runs a whole script in its own SqlDatabaseOperation and commits it. With
        /// consumeExceptions set, a SqlException is logged as DatabaseError and swallowed, so the
        /// caller cannot tell that the script failed. Otherwise the work goes through
        /// OperationWrapper, labelled with operationName.
        /// </summary>
        internal static void RunSqlScript(string connectionString, string script, bool createTransaction = true, bool consumeExceptions = true, string operationName = "RunSqlScript")
        {
            if (consumeExceptions)
            {
                try
                {
                    // The using block disposes the operation even when RunSqlScript throws before
                    // Commit is reached.
                    using (SqlDatabaseOperation operation = new SqlDatabaseOperation(connectionString, createTransaction))
                    {
                        operation.RunSqlScript(script);
                        operation.Commit();
                    }
                }
                catch (SqlException e)
                {
                    // Only SqlException is caught here; any other exception type still propagates
                    // to the caller.
                    Log.WriteLogEntryForException(e, ErrorCode.DatabaseError);
                }
            }
            else
            {
                // Without consumption, error handling is left to OperationWrapper; the script and
                // the commit run inside the same delegate.
                SqlDatabaseOperation.OperationWrapper(connectionString, createTransaction, (operation) =>
                {
                    operation.RunSqlScript(script);
                    operation.Commit();
                }, operationName);
            }
        }

        /// <summary>
        /// Rebuilds the schema in three ordered steps: delete, initialize, optimize. The DebugTimer
        /// measures the whole sequence for the final log line.
        /// </summary>
        public static void InitializeDatabase(string connectionString)
        {
            using (var timer = new DebugTimer("", true))
            {
                // The connection string is logged only after
                // RemoveRestrictedParametersFromConnectionString has processed it, and the raw
                // string is used for the actual work.
                string connectionStringForLogging = connectionString.RemoveRestrictedParametersFromConnectionString();
                Log.WriteLogEntry("Initializing ProcessAnalyzer database using connection string: " + connectionStringForLogging, ErrorCode.ActionSucceeded);

                // The delete runs with the default consumeExceptions = true, so a failing delete
                // script is only logged and initialization still proceeds.
                DeleteDatabase(connectionString);
                // The initialize script runs with exceptions propagating, so a broken schema
                // script stops InitializeDatabase here and the optimize step is never reached.
                RunSqlScript(connectionString, Resources.initializedb, consumeExceptions: false, operationName: "Run SQL: initialize PA database");

                Log.WriteLogEntry("Database optimization.", ErrorCode.InfoRow);
                // The optimize script runs without a transaction (createTransaction: false) and
                // with exceptions consumed, so its failures appear only in the log.
                RunSqlScript(connectionString, Resources.optimizedb, createTransaction: false, operationName: "Run SQL: optimizze PA database");
                Log.WriteLogEntry("Database initialization finished. " + timer.GetElapsedTimeString(), ErrorCode.ActionSucceeded);
            }
        }

        public static void DeleteDatabase(string connectionString)
        {
            RunSqlScript(connectionString, Resources.deletedb, operationName: "Run SQL: delete PA database");
        }

        /// <summary>
        /// Inserts one activity row and returns its identity. The batch ends with SELECT
        /// SCOPE_IDENTITY(), whose numeric result ExecuteScalar returns and Convert.ToInt64 narrows
        /// to long.
        /// </summary>
        public static long AddActivity(SqlConnection connection, SqlTransaction transaction, long modelId, string activityName)
        {
            var command = CreateCommand(connection, transaction, $"INSERT INTO {ACTIVITY_TABLE} (ACT_MODEL_ID, ACT_NAME) VALUES (@modelId, @name); SELECT SCOPE_IDENTITY()", CommandType.Text);
            command.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
            command.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar) { Value = activityName });
            return Convert.ToInt64(command.ExecuteScalar());
        }

        /// <summary>
        /// Convenience overload that stamps the view with the local DateTime.Now as both created
        /// and last-modified date.
        /// </summary>
        public static long CreateView(SqlConnection connection, SqlTransaction transaction, long modelId, int userId, long? parentViewId, PublishMode publishMode, string name, long caseSampleSize, string configurationJson = null)
        {
            return CreateView(connection, transaction, modelId, userId, parentViewId, publishMode, name, DateTime.Now, caseSampleSize, configurationJson);
        }

        /// <summary>
        /// Inserts a view and returns its new id, then recounts MOD_NUM_VIEWS for the model in the
        /// same batch. For a public view, the batch is prefixed with GetModelDefaultsToPublicSql,
        /// so existing views of the model in publish mode 0 are switched to mode 1 before the
        /// insert.
        /// </summary>
        public static long CreateView(SqlConnection connection, SqlTransaction transaction, long modelId, int userId, long? parentViewId, PublishMode publishMode, string name, DateTime createdDate, long caseSampleSize, string configurationJson)
        {
            // Note that this SQL also sets all models of this project to public (as default)
            // if we're creating a new public view of the models
            string publicModelSql = publishMode == PublishMode.Public ? GetModelDefaultsToPublicSql() : "";
            // The column list order must match the VALUES list in the batch below position by
            // position.
            const string VIEW_TABLE_FIELDS = "(VIE_MODEL_ID, VIE_PARENT_ID, VIE_NAME, VIE_PUBLISH_MODE, VIE_CREATED_DATE, VIE_CREATED_BY, VIE_LAST_MODIFIED_DATE, VIE_LAST_MODIFIED_BY, VIE_CASE_SAMPLE_SIZE, VIE_CONFIGURATION)";
            // The order of statements matters for ExecuteScalar. The leading UPDATE and the
            // trailing UPDATE return no result set, so the first result set is the SCOPE_IDENTITY
            // select, and that is the value returned.
            var viewCreationCommand = CreateCommand(connection, transaction, $@"
{publicModelSql}

INSERT INTO 
  {VIEW_TABLE} {VIEW_TABLE_FIELDS} 
VALUES 
  (@modelId, @parentViewId, @name, @publishMode, @createdDate, @createdBy, @lastModifiedDate, @lastModifiedBy, @caseSampleSize, @json); 
SELECT SCOPE_IDENTITY();

UPDATE 
  {MODEL_TABLE}
SET 
  MOD_NUM_VIEWS = (SELECT COUNT(1) FROM {VIEW_TABLE} WITH(NOLOCK) WHERE VIE_MODEL_ID = MOD_ID)
WHERE
  MOD_ID = @modelId;
", CommandType.Text);
            viewCreationCommand.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
            // A parentViewId of null or 0 is stored as NULL, so 0 means "no parent";
            // GetOrCreateViewForModel relies on this when it passes 0.
            viewCreationCommand.Parameters.AddWithValue("@parentViewId", (parentViewId == null || parentViewId == 0) ? (object)DBNull.Value : parentViewId);
            viewCreationCommand.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar) { Value = name });
            viewCreationCommand.Parameters.Add(new SqlParameter("@publishMode", SqlDbType.Int) { Value = (int)publishMode });
            // Wrapping in SqlDateTime makes a DateTime outside SQL datetime's range throw while
            // the parameter is built, before anything is sent to the server.
            viewCreationCommand.Parameters.Add(new SqlParameter("@createdDate", SqlDbType.DateTime) { Value = new System.Data.SqlTypes.SqlDateTime(createdDate) });
            viewCreationCommand.Parameters.Add(new SqlParameter("@createdBy", SqlDbType.Int) { Value = userId });
            viewCreationCommand.Parameters.Add(new SqlParameter("@lastModifiedDate", SqlDbType.DateTime) { Value = new System.Data.SqlTypes.SqlDateTime(createdDate) });
            viewCreationCommand.Parameters.Add(new SqlParameter("@lastModifiedBy", SqlDbType.Int) { Value = userId });
            viewCreationCommand.Parameters.Add(new SqlParameter("@caseSampleSize", SqlDbType.BigInt) { Value = caseSampleSize });
            // A null configurationJson becomes DBNull; otherwise AddWithValue infers NVarChar from
            // the string.
            viewCreationCommand.Parameters.AddWithValue("@json", (configurationJson == null) ? (object)DBNull.Value : configurationJson);

            // SCOPE_IDENTITY is read from the same batch, so the id belongs to this insert even if
            // other sessions insert views at the same time.
            return Convert.ToInt64(viewCreationCommand.ExecuteScalar());
        }

        public static string GetModelDefaultsToPublicSql()
        {
            return @"
UPDATE PA_VIEW
SET 
  VIE_PUBLISH_MODE = 1
WHERE 
  VIE_MODEL_ID = @modelId AND VIE_PUBLISH_MODE = 0
";
        }

        /// <summary>
        /// Returns the newest public view of the model, or creates a public view when none exists.
        /// A null result and an id of 0 both take the create branch, and parent id 0 is stored as
        /// NULL by CreateView.
        /// </summary>
        public static long GetOrCreateViewForModel(SqlConnection connection, SqlTransaction transaction, long modelId, int userId, string name, DateTime createdDate, long caseSampleSize)
        {
            long? viewId = GetModelDefaultViewId(connection, transaction, modelId);
            return viewId.GetValueOrDefault() == 0 ? CreateView(connection, transaction, modelId, userId, 0, PublishMode.Public, name, createdDate, caseSampleSize, null) : viewId.Value;
        }

        /// <summary>
        /// Returns the default view ID for given model. Null if model does not have any public views.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <param name="modelId"></param>
        /// <returns></returns>
        public static long? GetModelDefaultViewId(SqlConnection connection, SqlTransaction transaction, long modelId)
        {
            // TOP 1 with ORDER BY VIE_CREATED_DATE DESC picks the most recently created public
            // view; the publish-mode value is inlined as a number.
            var modelCommand = CreateCommand(connection, transaction, $@"
SELECT 
  TOP 1 
  VIE_ID 
FROM 
  {VIEW_TABLE}
WHERE 
  VIE_MODEL_ID = @modelId AND
  VIE_PUBLISH_MODE = {(int)PublishMode.Public}
ORDER BY VIE_CREATED_DATE DESC
", CommandType.Text);

            // The @modelId parameter is only added when modelId is non-zero; the SQL text
            // references @modelId in both cases.
            if (modelId != 0)
            {
                modelCommand.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
            }

            var object_ = modelCommand.ExecuteScalar();
            // ExecuteScalar yields null when no row matches, which maps to a null result.
            return object_ == null ? (long?)null : Convert.ToInt64(object_);
        }

        /// <summary>
        /// Returns the owning model of a view, or null when the view id matches no row.
        /// </summary>
        public static long? GetModelIdForViewId(SqlConnection connection, SqlTransaction transaction, long viewId)
        {
            var modelCommand = CreateCommand(connection, transaction, "SELECT VIE_MODEL_ID FROM PA_VIEW WHERE VIE_ID = @viewId", CommandType.Text);
            modelCommand.Parameters.Add(new SqlParameter("@viewId", SqlDbType.BigInt) { Value = viewId });
            var object_ = modelCommand.ExecuteScalar();
            return object_ == null ? (long?)null : Convert.ToInt64(object_);
        }

        /// <summary>
        /// Returns the owning model of a report, or null when the report id matches no row.
        /// </summary>
        public static long? GetModelIdForReportId(SqlConnection connection, SqlTransaction transaction, long reportId)
        {
            var modelCommand = CreateCommand(connection, transaction, "SELECT REP_MODEL_ID FROM PA_REPORT WHERE REP_ID = @reportId", CommandType.Text);
            modelCommand.Parameters.Add(new SqlParameter("@reportId", SqlDbType.BigInt) { Value = reportId });
            var object_ = modelCommand.ExecuteScalar();
            return object_ == null ? (long?)null : Convert.ToInt64(object_);
        }

        /// <summary>
        /// Returns the project IDs of given view ids.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <param name="viewIds"></param>
        /// <returns></returns>
        public static IEnumerable<long> GetProjectIdsForViewIds(SqlConnection connection, SqlTransaction transaction, IEnumerable<long> viewIds)
        {
            // The view ids are inlined into an IN list as numbers rather than sent as parameters.
            // The LEFT OUTER JOIN keeps views whose model row is absent, and such views produce a
            // NULL project id.
            using (var reader = connection.CreateCommand(transaction, $@"
SELECT 
  MOD_PROJECT_ID
FROM 
  {VIEW_TABLE}
    LEFT OUTER JOIN {MODEL_TABLE} ON
      VIE_MODEL_ID = MOD_ID
WHERE 
  VIE_ID IN ({String.Join(",", viewIds)})
").ExecuteStackReader())
            {
                // Distinct collapses duplicates, since several views can belong to models in the
                // same project. For example, views 1, 2 and 3 on two models of project 7 give just
                // 7.
                return reader.GetInt64List().Distinct();
            }
        }

        /// <summary>
        /// Maps attribute type id to name for the model's first-value-index attribute types, with
        /// hidden ones removed when a view id is given. A repeated id overwrites the earlier entry
        /// rather than throwing.
        /// </summary>
        public static Dictionary<long, string> GetAttributeTypeNames(SqlConnection connection, SqlTransaction transaction, long modelId, string extraWheres = "", long? viewId = null, bool getOnlyVisibleAttributes = true)
        {
            // The column text is ATY_ID then ATY_NAME, and the loop below reads them in that
            // order.
            var typesCommand = GetAttributeTypesQueryCommand(connection, transaction, viewId, modelId, $@"ATY_ID, ATY_NAME", extraWheres, getOnlyVisibleAttributes);
            Dictionary<long, string> attributeNames = new Dictionary<long, string>();
            using (var dataParser = typesCommand.ExecuteStackReader())
            {
                while (dataParser.Read())
                {
                    attributeNames[dataParser.GetInt64()] = dataParser.GetString();
                }
            }
            return attributeNames;
        }

        /// <summary>
        /// Same query as GetAttributeTypeNames but returns only the ids, in ATY_NAME order.
        /// </summary>
        public static List<long> GetAttributeTypeIds(SqlConnection connection, SqlTransaction transaction, long? viewId, long modelId, string extraWheres = "", bool getOnlyVisibleAttributes = true)
        {
            var typesCommand = GetAttributeTypesQueryCommand(connection, transaction, viewId, modelId, $@"ATY_ID", extraWheres, getOnlyVisibleAttributes);
            List<long> attributeTypeIds = new List<long>();
            using (var dataParser = typesCommand.ExecuteStackReader())
            {
                while (dataParser.Read())
                {
                    attributeTypeIds.Add(dataParser.GetInt64());
                }
            }
            return attributeTypeIds;
        }

        /// <summary>
        /// Builds, but does not run, the attribute type query. The caller supplies the select list
        /// in columnSql and any extra raw SQL conditions in extraWheres. When a view is given and
        /// only visible attributes are wanted, the view's hidden case and event attribute ids are
        /// sent as a table-valued parameter and excluded with an anti-join.
        /// </summary>
        public static SqlCommand GetAttributeTypesQueryCommand(SqlConnection connection, SqlTransaction transaction, long? viewId, long modelId, string columnSql, string extraWheres, bool getOnlyVisibleAttributes = true)
        {
            string tableCommand = null;
            SqlParameter[] parameters = null;
            var hiddenAttributeTypeIds = new List<long>();
            var whereStr = "ATY_MODEL_ID = @modelId";
            // extraWheres is raw SQL appended with AND through IfNotEmptyReturn, and any
            // parameters it refers to must be added to the returned command by the caller.
            whereStr += extraWheres.IfNotEmptyReturn(" AND " + extraWheres);
            // Hidden attributes are looked up only when both conditions hold. With viewId null or
            // getOnlyVisibleAttributes false, the list stays empty and no join is added.
            if (getOnlyVisibleAttributes && viewId != null)
            {
                hiddenAttributeTypeIds = GetHiddenAttributes(connection, transaction, viewId.Value);
            }
            // The table-valued parameter is built only for a non-empty list.
            if (hiddenAttributeTypeIds.Any())
            {
                string temporaryTableName = null;
                // Passing a null name makes CopyIdsToTableVariable generate a unique
                // @PA_TMP_Ids_<guid> name. That name is both the SQL table name used in the join
                // and the name of the Structured parameter returned in parameters.
                CopyIdsToTableVariable(hiddenAttributeTypeIds, ref temporaryTableName, out parameters);
                // LEFT OUTER JOIN plus the IS NULL condition below keeps only attribute types
                // whose id is absent from the hidden list. For example, with types 10, 11 and 12
                // and hidden {11}, rows 10 and 12 remain.
                tableCommand = $@"
LEFT OUTER JOIN {temporaryTableName} AS HiddenAttributeTypes ON HiddenAttributeTypes.VALUE_1=ATY_ID
";
                whereStr += $@"
AND HiddenAttributeTypes.VALUE_1 IS NULL
";
            }
            // Only rows with ATY_VALUE_INDEX = 1 are returned, ordered by name.
            var typesCommand = CreateCommand(connection, transaction, $@"
SELECT
  {columnSql}
FROM {ATTRIBUTE_TYPE_TABLE}
{tableCommand}
WHERE {whereStr}
AND ATY_VALUE_INDEX = 1
ORDER BY ATY_NAME", CommandType.Text);
            typesCommand.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
            // parameters stays null when there were no hidden ids, so nothing extra is attached in
            // that case.
            if (parameters != null)
            {
                typesCommand.Parameters.AddRange(parameters);
            }
            return typesCommand;
        }

        /// <summary>
        /// Maps activity id to name for one model; a repeated id overwrites rather than throws.
        /// </summary>
        public static Dictionary<long, string> GetActivityNames(SqlConnection connection, SqlTransaction transaction, long modelId)
        {
            var activityCommand = CreateCommand(connection, transaction, $@"
SELECT ACT_ID, ACT_NAME FROM {ACTIVITY_TABLE} WHERE ACT_MODEL_ID = @modelId
", CommandType.Text);
            activityCommand.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
            Dictionary<long, string> activityNames = new Dictionary<long, string>();
            using (var dataParser = activityCommand.ExecuteStackReader())
            {
                while (dataParser.Read())
                {
                    activityNames[dataParser.GetInt64()] = dataParser.GetString();
                }
            }
            return activityNames;
        }

        /// <summary>
        /// Maps case id to case name for one model; a repeated id overwrites rather than throws.
        /// </summary>
        public static Dictionary<long, string> GetCaseNames(SqlConnection connection, SqlTransaction transaction, long modelId)
        {
            var caseNameCommand = CreateCommand(connection, transaction, $@"
SELECT CAS_ID, CAS_NAME FROM {CASE_TABLE} WHERE CAS_MODEL_ID = @modelId
", CommandType.Text);
            caseNameCommand.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
            Dictionary<long, string> caseNames = new Dictionary<long, string>();
            using (var dataParser = caseNameCommand.ExecuteStackReader())
            {
                while (dataParser.Read())
                {
                    caseNames[dataParser.GetInt64()] = dataParser.GetString();
                }
            }
            return caseNames;
        }

        /// <summary>
        /// Returns all activity ids for given model id.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <param name="modelId"></param>
        /// <returns></returns>
        public static IEnumerable<long> GetAllActivityIds(SqlConnection connection, SqlTransaction transaction, long modelId)
        {
            // Reads the ids into a list and closes the reader explicitly instead of using a using
            // block; the reader is closed only when the loop completes without an exception.
            var command = CreateCommand(connection, transaction, $"SELECT ACT_ID FROM PA_ACTIVITY WHERE ACT_MODEL_ID = @modelId", CommandType.Text);
            command.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
            SqlDataStackReader dataParser = command.ExecuteStackReader();

            var activityIds = new List<long>();
            while (dataParser.Read())
            {
                activityIds.Add(dataParser.GetInt64());
            }
            // Closing the reader frees the connection for the next command, since a SqlConnection
            // without MARS supports one open reader at a time.
            dataParser.Close();

            return activityIds;
        }

        /// <summary>
        /// Returns all case ids for given model id.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <param name="modelId"></param>
        /// <returns></returns>
        public static IEnumerable<long> GetAllCaseIds(SqlConnection connection, SqlTransaction transaction, long modelId)
        {
            // Returns the case ids of one model through GetInt64List, read inside the using block
            // before the reader is disposed.
            var command = CreateCommand(connection, transaction, $"SELECT CAS_ID FROM PA_CASE WHERE CAS_MODEL_ID = @modelId", CommandType.Text);
            command.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
            using (var reader = command.ExecuteStackReader())
            {
                return reader.GetInt64List();
            }
        }

        /// <summary>
        /// Returns the model name, or null when the model id matches no row; a non-null value is
        /// converted with the invariant culture.
        /// </summary>
        public static string GetModelName(SqlConnection connection, SqlTransaction transaction, long modelId)
        {
            var command = CreateCommand(connection, transaction, $"SELECT MOD_NAME FROM PA_MODEL WHERE MOD_ID = @modelId", CommandType.Text);
            command.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
            var object_ = command.ExecuteScalar();
            return object_ == null ? null : Convert.ToString(object_, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Updates the view tables etc. when a view is changed.
        /// </summary>
        public static void OnViewChanged(SqlConnection connection, SqlTransaction transaction, long viewId, int userId)
        {
            // Stamps the view with the modifying user and the local DateTime.Now. No other view
            // column changes, and 0 rows are affected when the id does not exist.
            var command = CreateCommand(connection, transaction, $@"
UPDATE {VIEW_TABLE}
SET 
  VIE_LAST_MODIFIED_BY = @userId,
  VIE_LAST_MODIFIED_DATE = @date
WHERE 
  VIE_ID = @viewId
", CommandType.Text);

            command.Parameters.Add(new SqlParameter("@viewId", SqlDbType.BigInt) { Value = viewId });
            command.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId });
            command.Parameters.Add(new SqlParameter("@date", SqlDbType.DateTime) { Value = DateTime.Now });
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Looks up an active logon row and checks the password with validatePasswordFunc(password,
        /// hash). It returns true only for an account that is not inactive and whose hash
        /// validates. userId is set whenever a row is found, even when the method returns false.
        /// message receives the logon message on success or the inactive-account message for an
        /// inactive account, and stays null for a wrong password.
        /// </summary>
        public static bool ValidateLogOnPassword(SqlConnection connection, string logOnName, string password, string flagsFieldName, out bool isInActive, out int? userId, out string message, Func<string, string, bool> validatePasswordFunc)
        {
            message = null;
            isInActive = false;
            userId = null;

            // flagsFieldName is inlined as a column name. Rows whose flags have bit 1 set (NULL
            // treated as 0) are excluded, so such an account reads as "not found" and the method
            // returns false.
            var logOnCommand = CreateCommand(connection, null, $@"
SELECT USR_ID, {flagsFieldName}, USR_PASSWORD_HASH, USR_LOGON_MESSAGE, USR_INACTIVE_ACCOUNT_MESSAGE FROM PA_USER WHERE USR_LOGON_NAME = @logOnName AND (COALESCE({flagsFieldName}, 0) & 1) = 0
", CommandType.Text);
            logOnCommand.Parameters.Add(new SqlParameter("@logOnName", SqlDbType.NVarChar) { Value = logOnName });

            SqlDataStackReader dataParser = null;
            try
            {
                try
                {
                    dataParser = logOnCommand.ExecuteStackReader();
                }
                catch (SqlException e)
                {
                    // On SQL error 207 the command is retried with NULL in place of the two
                    // message columns. Any other SqlException from the first attempt is swallowed,
                    // dataParser stays null and the method returns false.
                    if (e.Number == 207)
                    {
                        // Probably the db is not updated, try without optional fields
                        logOnCommand.CommandText = $"SELECT USR_ID, {flagsFieldName}, USR_PASSWORD_HASH, NULL, NULL FROM PA_USER WHERE USR_LOGON_NAME = @logOnName AND (COALESCE({flagsFieldName}, 0) & 1) = 0";
                        try
                        {
                            dataParser = logOnCommand.ExecuteStackReader();
                        }
                        catch (SqlException e2)
                        {
                            // A second 207 leads to a last attempt against USR_FLAGS with no flag
                            // filter in the WHERE clause. A different error on the second attempt
                            // is swallowed like the first.
                            if (e2.Number == 207)
                            {
                                // Probably the db is not updated, try without any fields
                                logOnCommand.CommandText = $"SELECT USR_ID, USR_FLAGS, USR_PASSWORD_HASH, NULL, NULL FROM PA_USER WHERE USR_LOGON_NAME = @logOnName";
                                // This third attempt is not inside a try, so any failure here
                                // propagates to the caller; the finally block still closes
                                // nothing, because dataParser is still null.
                                dataParser = logOnCommand.ExecuteStackReader();
                            }
                        }
                    }
                }

                // The stack reader hands out columns in select order, so each Get call below
                // consumes the next column: id, flags, hash, logon message, inactive message.
                if (dataParser != null && dataParser.Read())
                {
                    userId = dataParser.GetInt32();
                    // A NULL flags value reads as 0, which counts as active.
                    var flags = dataParser.GetInt32Def(0);
                    var pwHash = dataParser.GetString();
                    // Bit 2 marks an inactive account. For example, flags 2 and 6 are inactive,
                    // while 0 and 4 are active.
                    isInActive = (flags & 2) == 2;
                    // The && short-circuit means the password function is never called for an
                    // inactive account. On success, the next column read is the 4th, the logon
                    // message.
                    if (!isInActive && validatePasswordFunc(password, pwHash))
                    {
                        // Succeeded
                        message = dataParser.GetStringDef(null);
                        return true;
                    }
                    // For an inactive account the 4th column is skipped to reach the 5th, the
                    // inactive-account message. A blank or NULL message is replaced with a fixed
                    // text.
                    if (isInActive)
                    {
                        // Need to read the 4th column too, before closing
                        dataParser.Skip();
                        message = dataParser.GetStringDef(null);
                        if (String.IsNullOrWhiteSpace(message))
                        {
                            message = "Your user account is inactive. Please contact system administrator.";
                        }
                    }
                }
            }
            finally
            {
                // The finally block closes the reader on every path, including the early return
                // true and an exception from validatePasswordFunc.
                if (dataParser != null)
                {
                    dataParser.Close();
                }
            }
            return false;
        }

        /// <summary>
        /// Gives a user a role in a project. The DELETE before the INSERT means granting the same
        /// triple twice still leaves exactly one row. The int ids are sent as BigInt parameters.
        /// </summary>
        public static void GrantRole(SqlConnection connection, SqlTransaction transaction, int userId, int roleId, long projectId)
        {
            var grantCommand = CreateCommand(connection, transaction, $@"
DELETE FROM 
  {USER_ROLE_TABLE}
WHERE
  URO_USER_ID = @userId AND
  URO_ROLE_ID = @roleId AND
  URO_PROJECT_ID = @projectId;
INSERT INTO {USER_ROLE_TABLE} (URO_PROJECT_ID, URO_USER_ID, URO_ROLE_ID) VALUES (@projectId, @userId, @roleId);
", CommandType.Text);
            grantCommand.Parameters.Add(new SqlParameter("@userId", SqlDbType.BigInt) { Value = userId });
            grantCommand.Parameters.Add(new SqlParameter("@roleId", SqlDbType.BigInt) { Value = roleId });
            grantCommand.Parameters.Add(new SqlParameter("@projectId", SqlDbType.BigInt) { Value = projectId });
            grantCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the input unchanged if every comma-separated item parses as a long; otherwise
        /// long.Parse throws. Null and empty input are returned as they are. For example, "1, 2"
        /// passes because long.Parse accepts surrounding white space, while "1,,2" and "1,x" throw
        /// FormatException and "99999999999999999999" throws OverflowException.
        /// </summary>
        public static string ValidateCommaSeparatedInt64(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // All stops at the first false, but the lambda always returns true, so every item is
            // parsed; the result of All is discarded.
            value.Split(',').All(item =>
            {
                long.Parse(item);
                return true;
            });

            return value;
        }

        /// <summary>
        /// Returns the name for newly created copy of views. This method generates a name
        /// in format X.Y, where X is the parent view name and Y is the sequence number
        /// which is the next available number in the model.
        /// For example, if view BaseView is called BaseView.2, 
        /// when making a copy of BaseView.2, the created view's name will be BaseView.3.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <param name="ids"></param>
        /// <param name="parentName"></param>
        /// <returns></returns>
        public static string GetViewNameForParentViewName(SqlConnection connection, SqlTransaction transaction, ModelViewId ids, string parentName)
        {
            // Works out the next free numeric suffix for copies of parentName among all view names
            // of the model; the names are filtered and parsed client-side.
            string sql = $@"
SELECT 
  VIE_NAME 
FROM 
  PA_VIEW
WHERE
  VIE_MODEL_ID=@modelId
";
            var command = CreateCommand(connection, transaction, sql, CommandType.Text);
            // ids.ModelId must have a value, or .Value throws InvalidOperationException before any
            // SQL runs.
            command.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = ids.ModelId.Value });
            // Captures the run of digits at the very end of the text after the prefix, so both "3"
            // and "copy3" yield 3.
            var viewNameEndRegex = new Regex("([0-9]+)$", RegexOptions.IgnoreCase);
            List<int> sequenceNumbers = new List<int>();
            using (var dataParser = command.ExecuteStackReader())
            {
                while (dataParser.Read())
                {
                    var viewName = dataParser.GetStringDef("");
                    // Only names starting with parentName plus a dot count, so "BaseView" itself
                    // and "BaseView2" are ignored when parentName is "BaseView".
                    if (viewName.StartsWith(parentName + "."))
                    {
                        viewName = viewName.Substring(parentName.Length + ".".Length);
                        var match = viewNameEndRegex.Match(viewName);
                        int sequenceNumber;
                        // TryParse drops digit runs too large for int instead of throwing.
                        if (match.Success && int.TryParse(match.Groups[1].Value, out sequenceNumber))
                        {
                            sequenceNumbers.Add(sequenceNumber);
                        }
                    }
                }
            }
            // Ascending sort, so the loop below can walk the numbers in order.
            sequenceNumbers.Sort((item1, item2) => item1 - item2);
            int nextSequenceNumber = 1;
            // Each number equal to the current candidate bumps the candidate, so the result is the
            // first gap starting from 1. For example, [1, 2, 4] gives 1→2→3, 4 is skipped, and the
            // result is 3. [2, 3] gives 1, and duplicates [1, 1, 2] give 3.
            foreach (var u in sequenceNumbers)
            {
                if (u == nextSequenceNumber)
                {
                    nextSequenceNumber++;
                }
            }

            // With parentName "BaseView" and existing BaseView.1, BaseView.2 and BaseView.4, the
            // result is "BaseView.3".
            return parentName + "." + nextSequenceNumber;
        }

        /// <summary>
        /// Updates the model information.
        /// </summary>
        public static void OnModelChanged(SqlConnection connection, SqlTransaction transaction, long modelId, int userId, bool newDataImported)
        {
            // Recomputes the model's cached counters from the child tables and stamps the modifier
            // with the local DateTime.Now. Event attribute types are counted with ATY_TYPE = 2 and
            // case attribute types with ATY_TYPE = 3, matching the columns they feed. The
            // WITH(NOLOCK) subqueries read uncommitted rows. When newDataImported is true, the
            // import user and date are set from the same parameters.
            var command = CreateCommand(connection, transaction, $@"
UPDATE 
  {MODEL_TABLE}
SET 
  MOD_LAST_MODIFIED_BY = @userId,
  MOD_LAST_MODIFIED_DATE = @lastModifiedDate,
  MOD_NUM_EVENTS = (SELECT COUNT(EVT_ID) FROM {EVENT_TABLE} WITH(NOLOCK) WHERE EVT_MODEL_ID = MOD_ID),
  MOD_NUM_CASES = (SELECT COUNT(CAS_ID) FROM {CASE_TABLE} WITH(NOLOCK) WHERE CAS_MODEL_ID = MOD_ID),
  MOD_NUM_ACTIVITIES = (SELECT COUNT(ACT_ID) FROM {ACTIVITY_TABLE} WITH(NOLOCK) WHERE ACT_MODEL_ID = MOD_ID),
  MOD_NUM_EVENT_ATTRIBUTE_TYPES = (SELECT COUNT(1) FROM {ATTRIBUTE_TYPE_TABLE} WITH(NOLOCK) WHERE ATY_MODEL_ID = MOD_ID AND ATY_TYPE = 2),
  MOD_NUM_CASE_ATTRIBUTE_TYPES = (SELECT COUNT(1) FROM {ATTRIBUTE_TYPE_TABLE} WITH(NOLOCK) WHERE ATY_MODEL_ID = MOD_ID AND ATY_TYPE = 3)
  {(newDataImported ? @"
  , MOD_LAST_IMPORT_BY = @userId
  , MOD_LAST_IMPORT_DATE = @lastModifiedDate
" : "")}
WHERE 
  MOD_ID = @modelId
", CommandType.Text);
            command.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
            command.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId });
            command.Parameters.Add(new SqlParameter("@lastModifiedDate", SqlDbType.DateTime) { Value = DateTime.Now });
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Writes counters that the caller already knows, instead of recounting them in SQL as
        /// OnModelChanged does.
        /// </summary>
        public static void UpdateModelInformation(SqlConnection connection, SqlTransaction transaction, long modelId, ObjectCounts objectCounts, int eventAttributeCount, int caseAttributeCount)
        {
            var command = CreateCommand(connection, transaction, $@"
UPDATE 
  PA_MODEL
SET 
  MOD_NUM_EVENTS = @eventCount,
  MOD_NUM_CASES = @caseCount,
  MOD_NUM_ACTIVITIES = @activityCount,
  MOD_NUM_EVENT_ATTRIBUTE_TYPES = @eventAttributeCount,
  MOD_NUM_CASE_ATTRIBUTE_TYPES = @caseAttributeCount
WHERE 
  MOD_ID = @modelId
", CommandType.Text);

            command.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
            command.Parameters.Add(new SqlParameter("@eventCount", SqlDbType.BigInt) { Value = objectCounts.NTotalEvents });
            command.Parameters.Add(new SqlParameter("@caseCount", SqlDbType.BigInt) { Value = objectCounts.NTotalCases });
            // The activity count is taken from ObjectCounts.NTotalEventTypes.
            command.Parameters.Add(new SqlParameter("@activityCount", SqlDbType.BigInt) { Value = objectCounts.NTotalEventTypes });
            command.Parameters.Add(new SqlParameter("@eventAttributeCount", SqlDbType.BigInt) { Value = eventAttributeCount });
            command.Parameters.Add(new SqlParameter("@caseAttributeCount", SqlDbType.BigInt) { Value = caseAttributeCount });
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the model owning an attribute type, or 0 when there is no such row (null) or its
        /// model column is NULL (DBNull); Convert.ToInt64 would throw on DBNull.
        /// </summary>
        public static long GetModelIdForAttributeType(SqlConnection connection, SqlTransaction transaction, SqlInt64 atyId)
        {
            string sql = $@"
SELECT 
  ATY_MODEL_ID
FROM
  {ATTRIBUTE_TYPE_TABLE}
WHERE
  ATY_ID = @atyId;
";
            var command = CreateCommand(connection, transaction, sql, CommandType.Text);
            command.Parameters.Add(new SqlParameter("@atyId", SqlDbType.BigInt) { Value = atyId });

            var object_ = command.ExecuteScalar();
            return (object_ == null || object_ is DBNull) ? 0 : Convert.ToInt64(object_);
        }

        /// <summary>
        /// Returns the number of columns attribute of given type for given model. Also returns the
        /// number of tables used for all attributes.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <param name="attributeType"></param>
        /// <param name="modelId"></param>
        /// <returns></returns>
        public static long GetCountOfAttributeColumns(SqlConnection connection, SqlTransaction transaction, ExtraAttributeType attributeType, SqlInt64 modelId, out long attributeTableIndex)
        {
            // Returns the number of attribute types of one kind for a model and sets
            // attributeTableIndex to their highest ATY_VALUE_INDEX. For example, three event
            // attribute types with value indexes 1, 2 and 2 give a count of 3 and an index of 2.
            // With no matching types, COUNT_BIG gives 0, MAX gives NULL, and both out values
            // become 0.
            long count = 0;
            attributeTableIndex = 0;

            var countString = $@"
-- PASQLCore GetLastAttributeColumnId
SELECT
  COUNT_BIG(ATY_ID),
  MAX(ATY_VALUE_INDEX)
  FROM
    {ATTRIBUTE_TYPE_TABLE}
  WHERE 
    ATY_MODEL_ID = @modelId
    AND ATY_TYPE = @atyType;
";
            var queryCommand = CreateCommand(connection, transaction, countString, CommandType.Text);
            // The attribute type enum is sent as its integer value and compared with ATY_TYPE.
            queryCommand.Parameters.Add(new SqlParameter("@atyType", SqlDbType.BigInt) { Value = (int)attributeType });
            queryCommand.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
            using (var reader = queryCommand.ExecuteStackReader())
            {
                if (reader.Read())
                {
                    count = reader.GetInt64Def(0);
                    attributeTableIndex = reader.GetInt64Def(0);
                }
            }

            return count;
        }

        /// <summary>
        /// Returns the attribute IDs for the input model and attributeType as a dictionary.
        /// This returns the data suitable for reading CSV files with different
        /// schemes - one model might have the same ID in two different positions in attribute columns.
        /// 
        /// The dictionary in the return value:
        /// Key = Attribute ID
        /// Value = Attribute position in the attribute columns (same as used in SQL data)
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <param name="attributeType"></param>
        /// <param name="modelId"></param>
        /// <returns></returns>
        public static IDictionary<long, long> GetModelAllAttributeIdsWithIndex(SqlConnection connection, SqlTransaction transaction, ExtraAttributeType attributeType, SqlInt64 modelId)
        {
            // Maps each attribute type id of one kind to its ATY_VALUE_INDEX, which is the
            // position used in the attribute columns.
            Dictionary<long, long> attributeIdToIndexMap = new Dictionary<long, long>();
            var countString = $@"
-- PASQLCore GetModelAllAttributeIdsWithIndex
SELECT
  ATY_ID,
  ATY_VALUE_INDEX
  FROM
    {ATTRIBUTE_TYPE_TABLE}
  WHERE 
    ATY_MODEL_ID = @modelId
    AND ATY_TYPE = @atyType;
";
            var queryCommand = CreateCommand(connection, transaction, countString, CommandType.Text);
            queryCommand.Parameters.Add(new SqlParameter("@atyType", SqlDbType.BigInt) { Value = (int)attributeType });
            queryCommand.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
            using (var reader = queryCommand.ExecuteStackReader())
            {
                while (reader.Read())
                {
                    long attributeId = reader.GetInt64Def(0);
                    long attributeIndex = reader.GetInt64Def(0);
                    // Dictionary.Add throws ArgumentException if the query ever returns the same
                    // ATY_ID twice, rather than keeping either row.
                    attributeIdToIndexMap.Add(attributeId, attributeIndex);
                }
            }

            return attributeIdToIndexMap;
        }

        public static Dictionary<long, long> GetCaseIdToVariationIdMap(SqlConnection connection, SqlTransaction transaction, IEnumerable<long> caseIds)
        {
            Dictionary<long, long> caseIdToVariationIdMap = new Dictionary<long, long>();
            // Null or empty input returns an empty map without touching the database, so
            // CopyCommaSeparatedIdsToTemporaryTable is never asked to build an empty table.
            if (caseIds == null || !caseIds.Any())
            {
                return caseIdToVariationIdMap;
            }

            // Build the temporary data view
            string initSql;
            string finalizeSql;
            SqlParameter[] idsParameter = null;
            // useTableVar is false, so the ids land in a #temp table. initSql creates and fills it
            // from the Structured parameter, and finalizeSql drops it at the end of the same
            // batch.
            string caseIdViewName = SqlUtils.CopyCommaSeparatedIdsToTemporaryTable(SqlUtils.DB_TABLE_TYPE_BIGINT, String.Join(",", caseIds), "BIGINT", out initSql, out finalizeSql, out idsParameter, false);
            // The batch order is create and fill the temp table, select the joined rows, then drop
            // the table. The SELECT is the only statement returning rows, so the reader sees it as
            // the first result set.
            var dataCommand = CreateCommand(connection, transaction, $@"
{initSql}
SELECT
  CAS_ID,
  CAS_VARIATION_ID
FROM
  {CASE_TABLE}
INNER JOIN {caseIdViewName}
ON CAS_ID = {caseIdViewName}.VALUE_1

{finalizeSql}
", CommandType.Text);

            dataCommand.Parameters.AddRange(idsParameter);

            using (var reader = dataCommand.ExecuteStackReader())
            {
                while (reader.Read())
                {
                    // A NULL CAS_VARIATION_ID is stored as 0.
                    caseIdToVariationIdMap[reader.GetInt64()] = reader.GetInt64Def(0);
                }
            }
            return caseIdToVariationIdMap;
        }

        /// <summary>
        /// Returns the ids in the view's VIE_HIDDEN_EVENT_TYPE_IDS column as a list. No view id, no
        /// matching row, or a NULL or empty column all give an empty list.
        /// </summary>
        public static List<long> GetHiddenEventTypes(SqlConnection connection, SqlTransaction transaction, long? viewId)
        {
            if (!viewId.HasValue)
            {
                return new List<long>();
            }
            var command = CreateCommand(connection, transaction, $@"
SELECT VIE_HIDDEN_EVENT_TYPE_IDS 
FROM {VIEW_TABLE}
WHERE VIE_ID = @viewId
", CommandType.Text);

            command.Parameters.Add(new SqlParameter("@viewId", SqlDbType.BigInt) { Value = viewId });
            var object_ = command.ExecuteScalar();
            string includedEventTypesStr = object_ == null ? null : Convert.ToString(object_);
            if (string.IsNullOrEmpty(includedEventTypesStr))
            {
                return new List<long>();
            }

            // The column holds comma-separated longs. Spaces around items are accepted by
            // long.Parse, but an empty item such as in "1,,2" throws FormatException.
            return includedEventTypesStr.Split(',').Select(long.Parse).ToList();            
        }
        
        /// <summary>
        /// Returns a cursor batch that, for every value produced by viewSelectSql, drops that
        /// view's cache table if present and clears VIE_LAST_CACHE_ACCESS. viewSelectSql must
        /// return exactly one column. Its values are concatenated into both the table name and the
        /// WHERE clause, so view 42 targets PA_CACHE_EVENT_ORDERED_42 and VIE_ID=42.
        /// </summary>
        public static string GetCachedEventTableDeletionSql(string viewSelectSql)
        {
            return $@"
DECLARE @viewId SYSNAME
DECLARE ViewIdCursor CURSOR FOR
  {viewSelectSql}

DECLARE @dynamicSql NVARCHAR(MAX)
OPEN ViewIdCursor

FETCH NEXT FROM ViewIdCursor INTO @viewId
WHILE @@FETCH_STATUS = 0
BEGIN
  SET @dynamicSql = '
    IF (EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WITH (READUNCOMMITTED) WHERE TABLE_SCHEMA = ''dbo'' AND TABLE_NAME = ''PA_CACHE_EVENT_ORDERED_' + @viewId + ''')) BEGIN 
      DROP TABLE PA_CACHE_EVENT_ORDERED_' + @viewId + '; 
    END;
    UPDATE {VIEW_TABLE} SET VIE_LAST_CACHE_ACCESS=NULL WHERE VIE_ID=' + @viewId + ';
  '
  EXEC (@dynamicSql)
  FETCH NEXT FROM ViewIdCursor INTO @viewId
END
CLOSE ViewIdCursor
DEALLOCATE ViewIdCursor
";
        }

        /// <summary>
        /// Reads one user attribute value for the given scope. A null ids, or a null ModelId or
        /// ProjectId, turns that condition into IS NULL, so global, project-level and model-level
        /// values live in separate rows. It returns null when no row matches.
        /// </summary>
        public static object GetUserAttribute(SqlConnection connection, SqlTransaction transaction, int userId, ModelViewId ids, string key)
        {
            var selectCommand = CreateCommand(connection, transaction, $@"
SELECT UAT_VALUE
FROM {USER_ATTRIBUTE_TABLE}
WHERE 
  UAT_USER_ID = @userId AND
  {"(UAT_MODEL_ID " + (ids?.ModelId == null ? "IS NULL" : "= @modelId") + ") AND (UAT_PROJECT_ID " + (ids?.ProjectId == null ? "IS NULL" : "= @projectId") + ")"} AND
  UAT_KEY = @key
", CommandType.Text);

            selectCommand.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId });
            // Both scope parameters are always added, defaulting to 0, even when the SQL uses IS
            // NULL and never references them; unused parameters are harmless to SQL Server.
            selectCommand.Parameters.Add(new SqlParameter("@projectId", SqlDbType.BigInt) { Value = ids?.ProjectId ?? 0 });
            selectCommand.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = ids?.ModelId ?? 0 });
            selectCommand.Parameters.Add(new SqlParameter("@key", SqlDbType.NVarChar) { Value = key });

            return selectCommand.ExecuteScalar();
        }

        /// <summary>
        /// Replaces one user attribute in the given scope by deleting any existing row and
        /// inserting the new one. A null value only deletes, which is how a setting is cleared.
        /// </summary>
        public static void SetUserAttribute(SqlConnection connection, SqlTransaction transaction, int userId, ModelViewId ids, string key, object value)
        {
            var defaultCommand = CreateCommand(connection, transaction, $@"
DELETE FROM {USER_ATTRIBUTE_TABLE} 
WHERE
  UAT_USER_ID = @userId AND
  {"(UAT_MODEL_ID " + (ids?.ModelId == null ? "IS NULL" : "= @modelId") + ") AND (UAT_PROJECT_ID " + (ids?.ProjectId == null ? "IS NULL" : "= @projectId") + ")"} AND
  UAT_KEY = @key
", CommandType.Text);
            // The INSERT version keeps the same DELETE first, so repeated calls leave at most one
            // row per user, scope and key.
            if (value != null)
            {
                defaultCommand.CommandText = $@"
DELETE FROM {USER_ATTRIBUTE_TABLE} 
WHERE
  UAT_USER_ID = @userId AND
  {"(UAT_MODEL_ID " + (ids?.ModelId == null ? "IS NULL" : "= @modelId") + ") AND (UAT_PROJECT_ID " + (ids?.ProjectId == null ? "IS NULL" : "= @projectId") + ")"} AND
  UAT_KEY = @key;
INSERT INTO {USER_ATTRIBUTE_TABLE} 
(UAT_USER_ID, UAT_PROJECT_ID, UAT_MODEL_ID, UAT_KEY, UAT_VALUE) 
VALUES (@userId, @projectId, @modelId, @key, @value);
";
            }

            defaultCommand.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId });
            // A null scope id is sent as DBNull and stored as NULL, which GetUserAttribute matches
            // with its IS NULL branch.
            defaultCommand.Parameters.AddWithValue("@projectId", ids?.ProjectId ?? (object)DBNull.Value);
            defaultCommand.Parameters.AddWithValue("@modelId", ids?.ModelId ?? (object)DBNull.Value);
            defaultCommand.Parameters.Add(new SqlParameter("@key", SqlDbType.NVarChar) { Value = key });
            if (value != null)
            {
                // Variant lets UAT_VALUE hold values of different SQL types; it must be a type
                // that sql_variant accepts.
                defaultCommand.Parameters.Add(new SqlParameter("@value", SqlDbType.Variant) { Value = value });
            }

            defaultCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Stores two attributes in one batch. DefaultModelId has a NULL model scope and holds the
        /// model id, so each user has one. DefaultViewId is scoped to the model and holds the view
        /// id, so each user has one per model. Each is replaced by a delete followed by an insert.
        /// </summary>
        public static void SetUserDefaultView(SqlConnection connection, SqlTransaction transaction, int userId, ModelViewId ids, string userAttributeDefaultViewId)
        {
            // Delete and insert both the default model and default view options
            var defaultCommand = CreateCommand(connection, transaction, $@"
DELETE FROM {USER_ATTRIBUTE_TABLE} 
WHERE
  UAT_USER_ID = @userId AND
  UAT_MODEL_ID IS NULL AND
  UAT_KEY = @defaultModelKey;
INSERT INTO {USER_ATTRIBUTE_TABLE} 
(UAT_USER_ID, UAT_KEY, UAT_VALUE) 
VALUES (@userId, @defaultModelKey, @modelId);

DELETE FROM {USER_ATTRIBUTE_TABLE} 
WHERE
  UAT_USER_ID = @userId AND
  UAT_MODEL_ID = @modelId AND
  UAT_KEY = @defaultViewKey;
INSERT INTO {USER_ATTRIBUTE_TABLE} 
(UAT_USER_ID, UAT_MODEL_ID, UAT_KEY, UAT_VALUE) 
VALUES (@userId, @modelId, @defaultViewKey, @viewId);
");
            defaultCommand.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId });
            defaultCommand.Parameters.AddWithValue("@modelId", ids.ModelId.HasValue ? (object)ids.ModelId.Value : DBNull.Value);
            defaultCommand.Parameters.AddWithValue("@viewId", ids.ViewId.HasValue ? (object)ids.ViewId.Value : DBNull.Value);
            // The key names are fixed here; readers of these defaults have to use the same strings
            // through GetUserAttribute.
            defaultCommand.Parameters.Add(new SqlParameter("@defaultViewKey", SqlDbType.NVarChar) { Value = "DefaultViewId" });
            defaultCommand.Parameters.Add(new SqlParameter("@defaultModelKey", SqlDbType.NVarChar) { Value = "DefaultModelId" });
            defaultCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the complexity check related fields from the user account.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <param name="userId"></param>
        /// <param name="maxNumEvents"></param>
        /// <param name="maxNumEventAttributes"></param>
        /// <param name="maxNumCaseAttributes"></param>
        public static void GetMaximumModelComplexityForUser(SqlConnection connection, SqlTransaction transaction, int userId, out long? maxNumEvents, out long? maxNumEventAttributes, out long? maxNumCaseAttributes)
        {
            // Aggregates the model-size limits over the user's global roles, both direct and
            // inherited through groups (URO_USER_ID matching a group the user belongs to), that
            // grant CreateModel. A NULL limit means unlimited and is COALESCEd to the sentinel
            // 999999999999, so MAX picks the sentinel whenever any role is unlimited. For example,
            // roles with limits 5000 and NULL give the sentinel, which becomes null.
            string sql = $@"
SELECT
  COUNT(1),
  MAX(COALESCE(ROL_MODEL_MAX_NUM_EVENTS, CAST(999999999999 AS BIGINT))),
  MAX(COALESCE(ROL_MODEL_MAX_NUM_EVENT_ATTRIBUTE_TYPES, CAST(999999999999 AS BIGINT))),
  MAX(COALESCE(ROL_MODEL_MAX_NUM_CASE_ATTRIBUTE_TYPES, CAST(999999999999 AS BIGINT)))
FROM
  {USER_TABLE}
    LEFT OUTER JOIN {USER_ROLE_TABLE} ON
      URO_USER_ID=USR_ID OR
      URO_USER_ID IN (SELECT USG_GROUP_ID FROM {USER_GROUP_TABLE} WHERE USG_MEMBER_ID = USR_ID)
    LEFT OUTER JOIN {ROLE_TABLE} ON
      URO_ROLE_ID=ROL_ID
    LEFT OUTER JOIN {ROLE_PERMISSION_TABLE} ON
      ROP_ROLE_ID = ROL_ID
    LEFT OUTER JOIN {PERMISSION_TABLE} ON
      PER_ID = ROP_PERMISSION_ID
WHERE
  USR_ID=@userId AND URO_PROJECT_ID IS NULL AND PER_NAME='CreateModel'
";
            var command = CreateCommand(connection, transaction, sql, CommandType.Text);
            command.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId });
            using (var dataParser = command.ExecuteStackReader())
            {
                if (dataParser.Read())
                {
                    // The COUNT(1) column says whether any global CreateModel role was found, and
                    // the three MAX columns follow in select order.
                    if (dataParser.GetInt32() > 0)
                    {
                        maxNumEvents = dataParser.GetInt64();
                        // The sentinel turns back into null, meaning no limit.
                        if (maxNumEvents == 999999999999L)
                        {
                            maxNumEvents = null;
                        }
                        maxNumEventAttributes = dataParser.GetInt64();
                        if (maxNumEventAttributes == 999999999999L)
                        {
                            maxNumEventAttributes = null;
                        }
                        maxNumCaseAttributes = dataParser.GetInt64();
                        if (maxNumCaseAttributes == 999999999999L)
                        {
                            maxNumCaseAttributes = null;
                        }

                    }
                    else
                    {
                        // With no global CreateModel role, all three limits are 0, so any model
                        // exceeds them.
                        maxNumEvents = 0;
                        maxNumEventAttributes = 0;
                        maxNumCaseAttributes = 0;
                    }
                }
                else
                {
                    // No rows found
                    maxNumEvents = null;
                    maxNumEventAttributes = null;
                    maxNumCaseAttributes = null;
                }
            }
        }

        /// <summary>
        /// Returns the complexity check related fields from the model itself.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <param name="modelId"></param>
        /// <param name="maxNumEvents"></param>
        /// <param name="maxNumEventAttributes"></param>
        /// <param name="maxNumCaseAttributes"></param>
        public static void GetModelComplexity(SqlConnection connection, SqlTransaction transaction, long modelId, out long numEvents, out long numEventAttributes, out long numCaseAttributes, out long? maxNumEvents, out long? maxNumEventAttributes, out long? maxNumCaseAttributes)
        {
            // Reads the model's stored counters and limits in select order. NULL counters read as
            // 0 and NULL limits as null (unlimited); a missing model gives zeros and nulls.
            string sql = $@"
SELECT
  MOD_NUM_EVENTS,
  MOD_NUM_EVENT_ATTRIBUTE_TYPES,
  MOD_NUM_CASE_ATTRIBUTE_TYPES,
  MOD_MAX_NUM_EVENTS,
  MOD_MAX_NUM_EVENT_ATTRIBUTE_TYPES,
  MOD_MAX_NUM_CASE_ATTRIBUTE_TYPES
FROM
  {MODEL_TABLE}
WHERE
  MOD_ID = @modelId
";
            var command = CreateCommand(connection, transaction, sql, CommandType.Text);
            command.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
            using (var dataParser = command.ExecuteStackReader())
            {
                if (dataParser.Read())
                {
                    numEvents = dataParser.GetInt64Def(0);
                    numEventAttributes = dataParser.GetInt64Def(0);
                    numCaseAttributes = dataParser.GetInt64Def(0);
                    // IsDbNull decides between a null limit and the stored value.
                    maxNumEvents = dataParser.IsDbNull() ? (long?)null : dataParser.GetInt64();
                    maxNumEventAttributes = dataParser.IsDbNull() ? (long?)null : dataParser.GetInt64();
                    maxNumCaseAttributes = dataParser.IsDbNull() ? (long?)null : dataParser.GetInt64();
                }
                else
                {
                    // No rows found
                    numEvents = numEventAttributes = numCaseAttributes = 0;
                    maxNumEvents = null;
                    maxNumEventAttributes = null;
                    maxNumCaseAttributes = null;
                }
            }
        }

        /// <summary>
        /// Gets the count of created models for given user account. Note that only users
        /// who has permission CreateModel in global level are counted. This method
        /// also returns the maximum allowed count (taken from all user roles) or null if there
        /// is no restriction. Returns 0 if user has no CreateModel permission on global level.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public static long GetCreatedModelCount(SqlConnection connection, SqlTransaction transaction, int userId, out int? maximumCount)
        {
            // Runs two result sets in one batch. The first computes the user's model quota from
            // global CreateModel roles, with the same sentinel scheme as
            // GetMaximumModelComplexityForUser. The second counts models whose MOD_CREATED_BY is
            // the user, and that count is returned. maximumCount is null for unlimited and 0 when
            // no such role exists.
            string sql = $@"
SELECT
  COUNT(1),
  MAX(COALESCE(ROL_MAX_NUM_MODELS, CAST(999999999999 AS BIGINT)))
FROM
  {USER_TABLE}
    LEFT OUTER JOIN {USER_ROLE_TABLE} ON
      URO_USER_ID = USR_ID OR
      URO_USER_ID IN (SELECT USG_GROUP_ID FROM {USER_GROUP_TABLE} WHERE USG_MEMBER_ID = USR_ID)
    LEFT OUTER JOIN {ROLE_TABLE} ON
      URO_ROLE_ID = ROL_ID
    LEFT OUTER JOIN {ROLE_PERMISSION_TABLE} ON
      ROP_ROLE_ID = ROL_ID
    LEFT OUTER JOIN {PERMISSION_TABLE} ON
      PER_ID = ROP_PERMISSION_ID
WHERE
  USR_ID = @userId AND URO_PROJECT_ID IS NULL AND PER_NAME = 'CreateModel';

SELECT
  COUNT(1)
FROM 
  {MODEL_TABLE}
WHERE
  MOD_CREATED_BY = @userId;
";
            var command = CreateCommand(connection, transaction, sql, CommandType.Text);
            command.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId });
            using (var dataParser = command.ExecuteStackReader())
            {
                if (dataParser.Read())
                {
                    if (dataParser.GetInt32() > 0)
                    {
                        long maxValue = dataParser.GetInt64();
                        // A finite quota above int.MaxValue makes Convert.ToInt32 throw
                        // OverflowException; only the exact sentinel maps to null.
                        maximumCount = maxValue == 999999999999L ? null : (int?)Convert.ToInt32(maxValue);
                    }
                    else
                    {
                        maximumCount = 0;
                    }
                }
                else
                {
                    // No rows found
                    maximumCount = null;
                }
                // NextResult moves from the quota result set to the model count; if there is no
                // second set, 0 is returned.
                if (!dataParser.NextResult())
                {
                    // No data
                    return 0;
                }
                dataParser.Read();
                // COUNT(1) is read as Int32, so the return value is the number of models created
                // by the user.
                return dataParser.GetInt32();
            }
        }

        /// <summary>
        /// A minimal round trip to the server, used to measure latency.
        /// </summary>
        public static void TestLatency(SqlConnection connection)
        {
            var command = CreateCommand(connection, null, "SELECT 1", CommandType.Text);
            command.ExecuteScalar();
        }

        public static void TestReadPerformance(SqlConnection connection)
        {
            // Requests REPLICATE('z', 51200), with 100 * 512 computed in C# and inlined into the
            // text, so the result travels back to the client as the read load.
            var command = CreateCommand(connection, null, $"SELECT REPLICATE('z', {100 * 512})", CommandType.Text);
            command.ExecuteScalar();
        }

        /// <summary>
        /// Sends testData as an NVarChar parameter and inserts it into a table variable that
        /// disappears when the batch ends, so the write leaves nothing behind.
        /// </summary>
        public static void TestWritePerformance(SqlConnection connection, string testData)
        {
            var command = CreateCommand(connection, null, @"
DECLARE @test TABLE (
  TEST_VALUE NVARCHAR(MAX)
)

INSERT INTO
  @test (TEST_VALUE)
VALUES (@value);
", CommandType.Text);
            command.Parameters.Add(new SqlParameter("@value", SqlDbType.NVarChar) { Value = testData });
            command.ExecuteScalar();
        }
        
        public static string GetModelIdFromViewIdSql()
        {
            return $@"
DECLARE @modelId BIGINT
SELECT @modelId = VIE_MODEL_ID FROM {VIEW_TABLE} WHERE VIE_ID = @viewId;
";
        }

        public static void CopyIdsToTableVariable(IEnumerable<long> ids, ref string tableName, out SqlParameter[] parameters)
        {
            string dummyStr1 = "";
            string dummyStr2 = "";
            tableName = CopyRecordsToTemporaryTable(DB_TABLE_TYPE_BIGINT, ids.Select(id => id.ToString(System.Globalization.CultureInfo.InvariantCulture)), "BIGINT", ref dummyStr1, ref dummyStr2, out parameters, true, tableName);
        }

        /// <summary>
        /// Same as CopyIdsToTableVariable but copies the rows into a #temp table. It appends the
        /// CREATE/INSERT to initSql and the DROP to finalizeSql, which the caller must place before
        /// and after its own SQL.
        /// </summary>
        public static void CopyIdsToTemporaryTable(IEnumerable<long> ids, ref string tableName, out SqlParameter[] parameters, ref string initSql, ref string finalizeSql)
        {
            tableName = CopyRecordsToTemporaryTable(DB_TABLE_TYPE_BIGINT, ids.Select(id => id.ToString(System.Globalization.CultureInfo.InvariantCulture)), "BIGINT", ref initSql, ref finalizeSql, out parameters, false, tableName);
        }

        /// <summary>
        /// Copies given IDs to a temporary table in database and returns the name of the data variable.
        /// Parameter tableType must be DB_TABLE_TYPE_BIGINT or DB_TABLE_TYPE_NVARCHARMAX.
        /// ids can be one string containing comma separated values or list of strings.
        /// itemTypesStr can be comma separated string:
        /// e.g. for a table having two columns: 'INT, NVARCHAR(MAX)'
        /// Similarly for comma separated values ids: '2,test'
        /// NOTE: int is 32 bit integer and not supported as id type in SQL server. Only BIGINT is supported as id.
        /// SQL_VARIANT is final supported type as data type.
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="tableName"></param>
        /// <param name="parameters"></param>
        public static string CopyCommaSeparatedIdsToTemporaryTable(string tableType, string ids, string itemTypesStr, out string initSql, out string finalizeSql, out SqlParameter[] parameters, bool useTableVar = true)
        {
            initSql = "";
            finalizeSql = "";
            // Null or empty input returns a null table name with no parameters; initSql and
            // finalizeSql were already reset to empty above.
            if (string.IsNullOrEmpty(ids))
            {
                parameters = new SqlParameter[] { };
                return null;
            }
            // Each comma-separated item becomes one row. With several column types in
            // itemTypesStr, a row's values are separated by ';', because
            // CopyRecordsToTemporaryTable splits each record on ';'.
            string[] ids_ = ids.Split(',');
            return CopyRecordsToTemporaryTable(tableType, ids_, itemTypesStr, ref initSql, ref finalizeSql, out parameters, useTableVar, null);
        }

        /// <summary>
        /// Unlike the comma-separated variant, this appends its SQL to whatever initSql and
        /// finalizeSql already hold, so one caller can build several temp tables into the same
        /// batch. An empty list returns null and leaves both strings untouched.
        /// </summary>
        public static string CopyStringListToTemporaryTable(string tableType, IList<string> records, string itemTypesStr, ref string initSql, ref string finalizeSql, out SqlParameter[] parameters, bool useTableVar = true)
        {
            if (!records.Any())
            {
                parameters = new SqlParameter[] { };
                return null;
            }
            string initSql_ = "";
            string finalizeSql_ = "";
            var tableVarName = CopyRecordsToTemporaryTable(tableType, records, itemTypesStr, ref initSql_, ref finalizeSql_, out parameters, useTableVar, null);
            initSql += initSql_;
            finalizeSql += finalizeSql_;
            return tableVarName;
        }

        /// <summary>
        /// Copies given IDs to a temporary table in database and returns the name of the data variable.
        /// Parameter tableType must be DB_TABLE_TYPE_BIGINT or DB_TABLE_TYPE_NVARCHARMAX.
        /// ids can be one string containing comma separated values or list of strings.
        /// itemTypesStr can be comma separated string:
        /// e.g. for a table having two columns: 'INT, NVARCHAR(MAX)'
        /// Similarly for comma separated values ids: '2,test'
        /// NOTE: int is 32 bit integer and not supported as id type in SQL server. Only BIGINT is supported as id.
        /// SQL_VARIANT is final supported type as data type.
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="tableName"></param>
        /// <param name="parameters"></param>
        private static string CopyRecordsToTemporaryTable(string tableType, IEnumerable<string> records, string itemTypesStr, ref string initSql, ref string finalizeSql, out SqlParameter[] parameters, bool useTableVar, string tableVariableName = null)
        {
            // A GUID in "N" format (32 hex digits, no hyphens) makes every generated table and
            // parameter name unique, so several temp tables can coexist in one batch.
            string tempTableId = "_" + Guid.NewGuid().ToString("N");
            // tableName is the Structured parameter name, and also the table name when useTableVar
            // is true.
            var tableName = String.IsNullOrEmpty(tableVariableName) ? "@PA_TMP_Ids" + tempTableId : tableVariableName;
            // With useTableVar false, a separate #PA_TMP_Ids_<guid> name is used for the session
            // temp table that the init SQL fills from the parameter.
            var tempTableName = useTableVar ? tableName : "#PA_TMP_Ids" + tempTableId;
            // Types are trimmed after splitting, so "BIGINT, NVARCHAR(MAX)" gives "BIGINT" and
            // "NVARCHAR(MAX)". Matching in the switch is exact and case-sensitive.
            var itemTypes = itemTypesStr.Split(',').Select(item => item.Trim()).ToArray();
            int itemTypesCount = itemTypes.Length;
            var metaData = new List<SqlDataRecord>();

            // For each column position, pairs the SqlMetaData named VALUE_<n> with a setter that
            // parses the text into that column. Only INT, BIGINT, NVARCHAR(MAX) and SQL_VARIANT
            // have entries.
            var mapping = itemTypes.Select((item, index) =>
            {
                string fieldName = $"VALUE_{index + 1}";
                switch (item)
                {
                    case "INT":
                        return new Tuple<SqlMetaData, Action<SqlDataRecord, string>>(new SqlMetaData(fieldName, SqlDbType.Int), (record, val) => record.SetInt32(index, int.Parse(val)));
                    case "BIGINT":
                        return new Tuple<SqlMetaData, Action<SqlDataRecord, string>>(new SqlMetaData(fieldName, SqlDbType.BigInt), (record, val) => record.SetInt64(index, long.Parse(val)));
                    case "NVARCHAR(MAX)":
                        // The record metadata declares NVarChar with length 4000, while the SQL
                        // column type written below stays NVARCHAR(MAX).
                        return new Tuple<SqlMetaData, Action<SqlDataRecord, string>>(new SqlMetaData(fieldName, SqlDbType.NVarChar, 4000), (record, val) => record.SetString(index, val));
                    case "SQL_VARIANT":
                        return new Tuple<SqlMetaData, Action<SqlDataRecord, string>>(new SqlMetaData(fieldName, SqlDbType.Variant), (record, val) => record.SetValue(index, val));
                }
                return null;
            }).ToList();
            var sqlMetaDataArray = mapping.Select(item => item.Item1).ToArray();
            var actionArray = mapping.Select(item => item.Item2).ToArray();
            foreach (var record in records)
            {
                var metaDataRecord = new SqlDataRecord(sqlMetaDataArray);
                // With several columns, a record such as "5;abc" with types "BIGINT,
                // NVARCHAR(MAX)" gives VALUE_1 = 5 and VALUE_2 = "abc". A record with more ';'
                // parts than declared types throws IndexOutOfRangeException.
                if (itemTypesCount > 1)
                {
                    var recordItems = record.Split(';');
                    for (int x = 0; x < recordItems.Length; x++)
                    {
                        actionArray[x](metaDataRecord, recordItems[x]);
                    }
                }
                else
                {
                    // With one column, the whole record string is parsed into VALUE_1, so it may
                    // contain ';'.
                    actionArray[0](metaDataRecord, record);
                }
                metaData.Add(metaDataRecord);
            }

            string varList = "";
            string indexList = "";
            string valueList = "";
            // Builds three lists in step. For two types they come out as varList "VALUE_1
            // BIGINT,VALUE_2 NVARCHAR(MAX)" and valueList "VALUE_1,VALUE_2", which feed the CREATE
            // TABLE and INSERT ... SELECT below.
            for (int i = 0; i < itemTypesCount; i++)
            {
                if (i > 0)
                {
                    varList += ",";
                    valueList += ",";
                    // Index statements are produced only inside the i > 0 branch, so VALUE_2
                    // onwards get an index in the #temp table and VALUE_1 does not.
                    if (!useTableVar)
                    {
                        indexList +=
$"CREATE INDEX {tempTableName}_VALUE_{i+1} ON {tempTableName} (VALUE_{i+1});";
                    }
                }
                varList +=
$"VALUE_{i+1} {itemTypes[i]}";
                valueList +=
$"VALUE_{i+1}";
            }

            // The table-variable path adds nothing. The temp-table path appends a CREATE TABLE,
            // its indexes and an INSERT that copies every row from the parameter table into the
            // #temp table.
            initSql = (initSql ?? "") + (useTableVar ? "" : 
$@"
CREATE TABLE {tempTableName} (
  {varList}
)
{indexList}

INSERT INTO {tempTableName}({valueList})
SELECT 
  {valueList}
FROM 
  {tableName};

");
            // The Structured parameter carries the SqlDataRecord list and must name a table type
            // whose columns match the metadata. SqlClient rejects an empty SqlDataRecord
            // enumeration when the command runs; the comma-separated and string-list wrappers
            // return null on empty input before reaching here.
            parameters = new SqlParameter[]
            {
                new SqlParameter(tableName, SqlDbType.Structured)
                {
                    Direction = ParameterDirection.Input,
                    TypeName = tableType,
                    Value = metaData
                }
            };

            // The matching DROP TABLE for the temp-table path, appended to whatever the caller
            // already had.
            finalizeSql = (finalizeSql ?? "") + (useTableVar ? "" : 
$"DROP TABLE {tempTableName};");
            // The caller uses the returned name in FROM or JOIN clauses: the @ parameter itself
            // for the table-variable path, or the #temp name otherwise.
            return tempTableName;
        }

        /// <summary>
        ///  Returns an SQL snippet to insert given report settings to the database.
        ///  Comma separated values is used to separate added values.
        /// </summary>
        /// <param name="modelId"></param>
        /// <param name="command"></param>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static string GetReportSettingInserts(long modelId, SqlCommand command, IDictionary<string, string> settings, bool deleteOldValues = false)
        {
            // Returns INSERT statements for a report's settings and adds their parameters to the
            // given command. The statements use @reportId, which the caller must provide;
            // CreateReport fills it from SCOPE_IDENTITY. Call this once per command, because the
            // numbering restarts at 1 and a second call would add duplicate parameter names.
            string sql = deleteOldValues ?
$@"
DELETE FROM {REPORT_SETTING_TABLE} WHERE RES_REPORT_ID = @reportId;
" : "";
            if (settings != null)
            {
                int i = 1;
                foreach (var kvp in settings)
                {
                    // Each setting gets numbered parameters. For example, settings {a: x, b: y}
                    // produce two INSERTs, using @key1/@value1 and @key2/@value2, with @modelId1
                    // and @modelId2 both holding modelId.
                    sql +=
$"INSERT INTO {REPORT_SETTING_TABLE} (RES_REPORT_ID, RES_MODEL_ID, RES_KEY, RES_VALUE) VALUES (@reportId, @modelId{i}, @key{i}, @value{i});\r\n";
                    command.Parameters.Add(new SqlParameter("@modelId" + i, SqlDbType.BigInt) { Value = modelId }); // Just in case
                    command.Parameters.Add(new SqlParameter("@key" + i, SqlDbType.NVarChar) { Value = kvp.Key });
                    command.Parameters.Add(new SqlParameter("@value" + i, SqlDbType.NVarChar) { Value = kvp.Value });
                    i++;
                }
            }
            return sql;
        }

        public static long CreateReport(SqlConnection connection, SqlTransaction transaction, ModelViewId ids, int createdByUserId, int lastModifiedByUserId, PublishMode publishMode, string name, string sheetName, string description, IDictionary<string, string> settings)
        {
            var command = CreateCommand(connection, transaction);
            // The settings' parameters are added to the command before its text exists;
            // CommandText is assigned only after the full batch is assembled.
            var settingsSql = GetReportSettingInserts(ids.ModelId.Value, command, settings);
            // The batch inserts the report, puts SCOPE_IDENTITY into @reportId before the settings
            // INSERTs that use it, and then recounts MOD_NUM_REPORTS for the model and
            // VIE_NUM_REPORTS for the view.
            settingsSql = 
$@"
INSERT INTO {REPORT_TABLE} 
  (REP_MODEL_ID, REP_VIEW_ID, REP_NAME, REP_SHEET_NAME, REP_DESCRIPTION, REP_FLAGS, REP_PUBLISH_MODE, REP_CREATED_DATE, REP_CREATED_BY, REP_LAST_MODIFIED_DATE, REP_LAST_MODIFIED_BY) 
VALUES 
  (@modelId, @viewId, @name, @sheetName, @description, 0, @publishMode, @createdDate, @createdBy, @lastModifiedDate, @lastModifiedBy); 
SELECT @reportId = SCOPE_IDENTITY();
{settingsSql}

UPDATE 
  {MODEL_TABLE}
SET 
  MOD_NUM_REPORTS = (SELECT COUNT(1) FROM {REPORT_TABLE} WITH(NOLOCK) WHERE REP_MODEL_ID = MOD_ID)
WHERE
  MOD_ID = @modelId;

UPDATE 
  {VIEW_TABLE}
SET 
  VIE_NUM_REPORTS = (SELECT COUNT(1) FROM {REPORT_TABLE} WITH(NOLOCK) WHERE REP_VIEW_ID = VIE_ID)
WHERE
  VIE_ID = @viewId;
";

            command.CommandText = settingsSql;
            command.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = ids.ModelId.Value });
            // ids has already been dereferenced above, so the null-conditional only matters for
            // ViewId. A null view is stored as NULL, and the view recount then matches no row.
            command.Parameters.AddWithValue("@viewId", ids?.ViewId ?? (object)DBNull.Value);
            command.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar) { Value = name });
            command.Parameters.AddWithValue("@sheetName", sheetName ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@description", description ?? (object)DBNull.Value);
            command.Parameters.Add(new SqlParameter("@publishMode", SqlDbType.Int) { Value = (int)publishMode });
            DateTime now = DateTime.Now;
            command.Parameters.Add(new SqlParameter("@createdDate", SqlDbType.DateTime) { Value = now });
            command.Parameters.Add(new SqlParameter("@createdBy", SqlDbType.Int) { Value = createdByUserId });
            command.Parameters.Add(new SqlParameter("@lastModifiedDate", SqlDbType.DateTime) { Value = now });
            command.Parameters.Add(new SqlParameter("@lastModifiedBy", SqlDbType.Int) { Value = lastModifiedByUserId });
            // @reportId is an output parameter. The batch assigns it with SELECT @reportId =
            // SCOPE_IDENTITY(), so the new id is read from the parameter after ExecuteNonQuery
            // rather than returned as a result set.
            var reportIdParam = command.Parameters.Add(new SqlParameter("@reportId", SqlDbType.BigInt) { Direction = ParameterDirection.Output });

            command.ExecuteNonQuery();
            return Convert.ToInt64(reportIdParam.Value);
        }

        /// <summary>
        /// Deletes reports by id and refreshes the report counters of the affected models and their
        /// views in one batch. The ids are inlined as numbers into the IN lists.
        /// </summary>
        public static void DeleteReports(SqlConnection connection, SqlTransaction transaction, IEnumerable<long> reportIds)
        {
            // A single comma-joined string is reused in every IN clause of the batch.
            string idStr = String.Join(",", reportIds);
            // The affected model ids are captured into @models before the delete, because the
            // report rows that link reports to models are gone afterwards. Settings are deleted
            // before reports so no setting row is left pointing at a deleted report. The view
            // recount covers every view of the captured models.
            var command = connection.CreateCommand(transaction, 
$@"
DECLARE @models TABLE ( MOD_ID BIGINT );
INSERT INTO @models (MOD_ID)
  SELECT DISTINCT REP_MODEL_ID
  FROM {REPORT_TABLE}
  WHERE REP_ID IN ({idStr}) AND REP_MODEL_ID IS NOT NULL;

DECLARE @views TABLE ( VIE_ID BIGINT );
INSERT INTO @views (VIE_ID)
  SELECT DISTINCT REP_VIEW_ID
  FROM {REPORT_TABLE}
  WHERE REP_ID IN ({idStr}) AND REP_VIEW_ID IS NOT NULL;

DELETE FROM {REPORT_SETTING_TABLE} WHERE RES_REPORT_ID IN ({idStr});
DELETE FROM {REPORT_TABLE} WHERE REP_ID IN ({idStr});

UPDATE 
  {MODEL_TABLE}
SET 
  MOD_NUM_REPORTS = (SELECT COUNT(1) FROM {REPORT_TABLE} WITH(NOLOCK) WHERE REP_MODEL_ID = MOD_ID)
WHERE
  MOD_ID IN (SELECT MOD_ID FROM @models);

UPDATE 
  {VIEW_TABLE}
SET 
  VIE_NUM_REPORTS = (SELECT COUNT(1) FROM {REPORT_TABLE} WITH(NOLOCK) WHERE REP_VIEW_ID = VIE_ID)
WHERE
  VIE_MODEL_ID IN (SELECT MOD_ID FROM @models);
");
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the ids of the groups the user is a direct member of, as recorded in
        /// PA_USER_GROUP.
        /// </summary>
        public static IEnumerable<int> GetGroupsForUser(SqlConnection connection, SqlTransaction transaction, int userId)
        {
            var getUsersCommand = connection.CreateCommand(transaction, $@"
SELECT USG_GROUP_ID FROM {USER_GROUP_TABLE} WHERE USG_MEMBER_ID = @userId
");
            getUsersCommand.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId });
            getUsersCommand.ExecuteNonQuery();
            var ids = new List<int>();
            using (var reader = getUsersCommand.ExecuteStackReader())
            {
                while (reader.Read())
                {
                    ids.Add(reader.GetInt32());
                }
            }
            return ids;
        }

        /// <summary>
        /// Applies a caller-built SET clause to the listed models. setSql is raw SQL, and the ids
        /// are inlined into the IN list.
        /// </summary>
        public static void UpdateModelCounters(SqlConnection connection, SqlTransaction transaction, IEnumerable<long> modelIds, string setSql)
        {
            var command = connection.CreateCommand(transaction, $@"
UPDATE 
  {MODEL_TABLE}
SET 
  {setSql}
WHERE
  MOD_ID IN ({String.Join(",", modelIds)});
");
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Maps every user id to its logon name; there is no filter, so inactive users are
        /// included.
        /// </summary>
        public static Dictionary<int, string> GetUserIds(SqlConnection connection, SqlTransaction transaction)
        {
            var command = CreateCommand(connection, transaction, $@"
SELECT USR_ID, USR_LOGON_NAME FROM {SqlUtils.USER_TABLE}
");
            var userNames = new Dictionary<int, string>();
            using (var dataParser = command.ExecuteStackReader())
            {
                while (dataParser.Read())
                {
                    userNames[dataParser.GetInt32()] = dataParser.GetString();
                }
            }
            return userNames;
        }

        /// <summary>
        /// Returns the ids of all cases in the given variations. Null or empty input short-circuits
        /// to an empty sequence without a query; otherwise the ids are inlined into the IN list.
        /// </summary>
        public static IEnumerable<long> GetCaseIdsForVariationIds(SqlConnection connection, SqlTransaction transaction, IEnumerable<long> variationIds)
        {
            if (variationIds == null || !variationIds.Any())
            {
                return Enumerable.Empty<long>();
            }
            using (var reader = CreateCommand(connection, transaction, $@"
SELECT
  CAS_ID
FROM
  {CASE_TABLE}
WHERE
  CAS_VARIATION_ID IN ({String.Join(",", (variationIds.Select(item => item.ToString()).ToArray()))})
").ExecuteStackReader())
            {
                return reader.GetInt64List();
            }
        }

        /// <summary>
        /// Lists view ids of a model. Optional raw extraWheres is ANDed onto the filter, and any
        /// parameters it uses are passed in parameters.
        /// </summary>
        public static IList<long> GetViewIds(SqlConnection connection, SqlTransaction transaction, long modelId, string extraWheres = null, IEnumerable<SqlParameter> parameters = null)
        {
            var command = CreateCommand(connection, transaction, $@"
SELECT
  VIE_ID
FROM
  {VIEW_TABLE}
WHERE
  VIE_MODEL_ID = @modelId 
  {(String.IsNullOrEmpty(extraWheres) ? "" : " AND " + extraWheres)}
");
            command.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
            if (parameters != null)
            {
                command.Parameters.AddRange(parameters.ToArray());
            }
            using (var reader = command.ExecuteStackReader())
            {
                return reader.GetInt64List();
            }
        }

        /// <summary>
        /// Lists model ids of a project, with the same extraWheres and parameters convention as
        /// GetViewIds.
        /// </summary>
        public static IList<long> GetModelIds(SqlConnection connection, SqlTransaction transaction, long projectId, string extraWheres = null, IEnumerable<SqlParameter> parameters = null)
        {
            var command = CreateCommand(connection, transaction, $@"
SELECT
  MOD_ID
FROM
  {MODEL_TABLE}
WHERE
  MOD_PROJECT_ID = @projectId 
  {(String.IsNullOrEmpty(extraWheres) ? "" : " AND " + extraWheres)}
");
            command.Parameters.Add(new SqlParameter("@projectId", SqlDbType.BigInt) { Value = projectId });
            if (parameters != null)
            {
                command.Parameters.AddRange(parameters.ToArray());
            }
            using (var reader = command.ExecuteStackReader())
            {
                return reader.GetInt64List();
            }
        }

        /// <summary>
        /// Uses the GetViewIds extension point with a parameterised condition instead of inlining
        /// the mode.
        /// </summary>
        public static IEnumerable<long> GetViewIdsHavingRecalculationMode(SqlConnection connection, SqlTransaction transaction, long modelId, int recalculationMode)
        {
            return GetViewIds(connection, transaction, modelId, "VIE_RECALCULATION_MODE = @recalculationMode", new[] { new SqlParameter("@recalculationMode", SqlDbType.Int) { Value = recalculationMode } });
        }

        /// <summary>
        /// Adapts an Action to the Func&lt;T&gt; overload by returning a dummy 0, so both forms
        /// share one retry loop.
        /// </summary>
        public static void ExecuteDeadlockingAction(Action action, Action rollbackAction = null)
        {
            ExecuteDeadlockingAction(() => { action(); return 0;}, rollbackAction);
        }

        /// <summary>
        /// Runs func, and when it fails with SQL error 1205 or 4891, runs rollbackAction if given,
        /// sleeps a random time and tries again. Any other SqlException, and any non-SQL exception,
        /// is not retried. func must be safe to run more than once, since a retried attempt repeats
        /// all of its work.
        /// </summary>
        public static T ExecuteDeadlockingAction<T>(Func<T> func, Action rollbackAction = null)
        {
            // remainingTries starts at 10 and is tested with a post-decrement, so attempts 10 down
            // to 1 pass. That allows 10 retries, for up to 11 calls of func, before the 11th
            // failure is rethrown.
            int remainingTries = BULK_OPERATION_MAXIMUM_SIZE;
            var randomGenerator = new Random();
            while (true)
            {
                try
                {
                    var returnValue = func();
                    // A success resets this thread's backoff ceiling, so the next deadlock starts
                    // again from the small value.
                    DeadlockMaximumSleepForThread = BULK_OPERATION_MAXIMUM_SIZE;
                    return returnValue;                    
                }
                catch (SqlException e)
                {
                    // HandleWrapperSqlException sees every SqlException before the retry decision
                    // is made.
                    Functions.HandleWrapperSqlException(e);
                    if (e.Number == 1205 || e.Number == 4891)
                    {
                        if (remainingTries-- > 0)
                        {
                            // Deadlock (1205) or transaction rejected due to insufficient resources (e.g. memory or space on disk)
                            string kindOfError = e.Number == 1205 ? "Deadlock" : $"Error {e.Number}";
                            if (rollbackAction != null)
                            {
                                Log.WriteLogEntry($"{kindOfError} caught. Running rollback action (retry attempts left: {remainingTries}).", ErrorCode.TransientDatabaseError);
                                // rollbackAction runs before the sleep, so the caller can undo
                                // partial work, such as a doomed transaction, before func is
                                // called again.
                                rollbackAction();
                            }
                            else
                            {
                                Log.WriteLogEntry($"{kindOfError} detected. Retrying (attempts left: {remainingTries})...", ErrorCode.TransientDatabaseError);
                            }
                            // Random.Next(max) returns 0 to max - 1, and the ceiling doubles after
                            // each retry. Starting from 10 ms, the bounds are 10, 20, 40 and so
                            // on, up to 5120 ms before the tenth retry.
                            Thread.Sleep(randomGenerator.Next(DeadlockMaximumSleepForThread));
                            DeadlockMaximumSleepForThread = DeadlockMaximumSleepForThread * 2; // exponential backoff
                        }
                        else
                        {
                            // Once the retries are used up, the ceiling is reset before the
                            // original exception is rethrown with its stack trace intact.
                            DeadlockMaximumSleepForThread = BULK_OPERATION_MAXIMUM_SIZE;
                            throw;
                        }
                    }
                    else
                    {
                        // Exceptions that are not retried also reset the ceiling, so this thread's
                        // later calls are not slowed by an earlier backoff.
                        DeadlockMaximumSleepForThread = BULK_OPERATION_MAXIMUM_SIZE;
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Inserts a session row and returns its id. OUTPUT inserted.SES_SESSION_ID hands back the
        /// GUID the insert produced, so no second query is needed. The logon name is copied from
        /// PA_USER at creation, and a null userId stores NULL for both the user and the logon name.
        /// </summary>
        public static Guid CreateSession(SqlConnection connection, SqlTransaction transaction, int? userId, string userIpAddress, string clientVersion, string serverVersion, string additionalData)
        {
            var command = CreateCommand(connection, transaction, @"
INSERT INTO PA_SESSION
  (SES_USER_ID, SES_USER_LOGON_NAME, SES_CREATED_DATE, SES_LAST_ACCESS, SES_USER_IP_ADDRESS, 
   SES_CLIENT_VERSION, SES_SERVER_VERSION, SES_ADDITIONAL_DATA)
OUTPUT inserted.SES_SESSION_ID
VALUES 
  (@userId, (SELECT USR_LOGON_NAME FROM PA_USER WHERE USR_ID = @userId), @now, @now, @userIpAddress,
   @clientVersion, @serverVersion, @additionalData); 
", CommandType.Text);
            command.Parameters.AddWithValue("@userId", userId ?? (object)DBNull.Value);
            command.Parameters.Add(new SqlParameter("@now", SqlDbType.DateTime) { Value = DateTime.Now });
            command.Parameters.AddWithValue("@userIpAddress", userIpAddress ?? (object)DBNull.Value);
            command.Parameters.Add(new SqlParameter("@clientVersion", SqlDbType.NVarChar) { Value = clientVersion });
            command.Parameters.Add(new SqlParameter("@serverVersion", SqlDbType.NVarChar) { Value = serverVersion });
            command.Parameters.Add(new SqlParameter("@additionalData", SqlDbType.NVarChar) { Value = additionalData });

            // The direct cast assumes the OUTPUT column arrives as a Guid, which matches
            // SES_SESSION_ID being compared with a UniqueIdentifier parameter elsewhere.
            return (Guid)command.ExecuteScalar();
        }

        public static bool ValidateLocalSession(SqlConnection connection, Guid sessionId, int sessionIdleTimeout, int sessionMaximumDuration, out string userName, out DateTime lastActive, out int? userId)
        {
            // The expiry runs first, so a session that just passed a limit is marked finished and
            // the following UPDATE skips it. For example, with an idle timeout of 600 and a last
            // access 700 seconds ago, the expiry sets SES_FINISHED_DATE and the method returns
            // false.
            var command = CreateCommand(connection, null, $@"
{GetExpireSessionSql()};

DECLARE @tmp table ( 
   TMP_USER_ID INT, 
  TMP_USER_LOGON_NAME NVARCHAR(440), 
  TMP_LAST_ACCESS DATETIME );

UPDATE 
  PA_SESSION
SET 
  SES_LAST_ACCESS = @now
OUTPUT
  inserted.SES_USER_ID,
  inserted.SES_USER_LOGON_NAME,
  inserted.SES_LAST_ACCESS
INTO
  @tmp
WHERE
  SES_SESSION_ID = @sessionId 
  AND SES_FINISHED_DATE IS NULL
  AND (CAST(DATEDIFF(s, SES_LAST_ACCESS, @now) AS FLOAT) < @idleTimeout)
 ;

SELECT * FROM @tmp;

", CommandType.Text);

            command.Parameters.Add(new SqlParameter("@sessionId", SqlDbType.UniqueIdentifier) { Value = sessionId });
            command.Parameters.Add(new SqlParameter("@idleTimeout", SqlDbType.BigInt) { Value = sessionIdleTimeout });
            command.Parameters.Add(new SqlParameter("@maximumDuration", SqlDbType.BigInt) { Value = sessionMaximumDuration });
            // Both statements use the same client-side DateTime.Now, so the expiry and the access
            // update judge the session against one instant.
            command.Parameters.Add(new SqlParameter("@now", SqlDbType.DateTime) { Value = DateTime.Now });
            using (var reader = command.ExecuteStackReader())
            {
                if (reader.Read())
                {
                    // Columns arrive in @tmp order: user id (which may be NULL), logon name (NULL
                    // becomes an empty string), then the new last access time.
                    userId = reader.GetNullableInt32();
                    userName = reader.GetStringDef(""); 
                    lastActive = reader.GetDateTime();
                    return true;
                }
                else
                {
                    // On failure, every out value gets a neutral default: DateTime ticks 0, an
                    // empty name and no user.
                    lastActive = new DateTime(0);
                    userName = "";
                    userId = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns an SQL snippet that, when used in data manipulation command
        /// with @sessionId and @now param, will expire the inactive sessions.
        /// </summary>
        /// <returns></returns>
        private static string GetExpireSessionSql(bool expireSessionsWithTotalDurationLongerThanMaximum = true)
        {
            // Marks one open session as finished when it exceeds the idle limit, or also the
            // total-duration limit when the flag is true. The embedding command must declare
            // @idleTimeout as well, and @maximumDuration unless the flag is false. SES_FLAGS is
            // overwritten with 1, which also clears the bit that
            // SESSION_TABLE_CLIENTSIDE_IMPORT_ALLOWED_FLAG masks. DATEDIFF(s, ...) counts second
            // boundaries crossed between the two times.
            return $@"
UPDATE 
  PA_SESSION
SET 
  SES_FINISHED_DATE = @now,
  SES_FLAGS = 1
WHERE
  SES_SESSION_ID = @sessionId 
  AND SES_FINISHED_DATE IS NULL
  AND 
  (
    (CAST(DATEDIFF(s, SES_LAST_ACCESS, @now) AS FLOAT) >= @idleTimeout)
    {(expireSessionsWithTotalDurationLongerThanMaximum ? @"OR (CAST(DATEDIFF(s, SES_CREATED_DATE, @now) AS FLOAT) >= @maximumDuration)" : "")}
  )
;
"; 
        }

        public static void FinishSession(SqlConnection connection, SqlTransaction transaction, string sessionId, int sessionIdleTimeout, int sessionMaximumDuration)
        {
            var command = CreateCommand(connection, transaction, $@"
UPDATE 
  PA_SESSION
SET 
  SES_FINISHED_DATE = @now,
  SES_LAST_ACCESS = @now
WHERE
  SES_SESSION_ID = @sessionId 
  AND SES_FINISHED_DATE IS NULL
  AND (CAST(DATEDIFF(s, SES_LAST_ACCESS, GETDATE()) AS FLOAT) < @idleTimeout)
  AND (CAST(DATEDIFF(s, SES_CREATED_DATE, GETDATE()) AS FLOAT) < @maximumDuration);

{GetExpireSessionSql()}
", CommandType.Text);

            // Guid.Parse throws FormatException for a malformed sessionId before anything is sent.
            command.Parameters.Add(new SqlParameter("@sessionId", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(sessionId) });
            command.Parameters.Add(new SqlParameter("@now", SqlDbType.DateTime) { Value = DateTime.Now });
            command.Parameters.Add(new SqlParameter("@idleTimeout", SqlDbType.BigInt) { Value = sessionIdleTimeout });
            command.Parameters.Add(new SqlParameter("@maximumDuration", SqlDbType.BigInt) { Value = sessionMaximumDuration });
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Closes every open session of the user, with no timeout checks and no change to
        /// SES_FLAGS; sessions already finished are left alone.
        /// </summary>
        public static void FinishUserSessions(SqlConnection connection, SqlTransaction transaction, int userId)
        {
            var command = CreateCommand(connection, transaction, $@"
UPDATE 
  {SESSION_TABLE}
SET 
  SES_FINISHED_DATE = @now,
  SES_LAST_ACCESS = @now
WHERE
  SES_USER_ID = @userId 
  AND SES_FINISHED_DATE IS NULL
", CommandType.Text);

            command.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId });
            command.Parameters.Add(new SqlParameter("@now", SqlDbType.DateTime) { Value = DateTime.Now });
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Deadlock fix: curiously, first executes an update and does a separate SELECT COUNT() query assuming that a deadlock does not occur... might not be necessary anymore due to the update updating first? However, uncertain due to there having to be two queries instead of a combined query?
        /// </summary>
        public static bool AccessSession(SqlConnection connection, SqlTransaction transaction, string sessionId, int sessionIdleTimeout, int sessionMaximumDuration, bool validateSessionTotalDuration, out bool sessionExpired)
        {
            // Out parameters cannot be captured inside a lambda, so the retried delegate writes
            // the local expired, which is copied to sessionExpired after the retries finish.
            bool expired = sessionExpired = false;
            // A null session id returns false immediately, with sessionExpired false and no
            // database access.
            if (sessionId == null) return false;
            // The whole access runs under ExecuteDeadlockingAction, so on deadlock both queries
            // are repeated; expired holds the value from the last attempt.
            bool accessed = ExecuteDeadlockingAction(() =>
            {
                // The expiry snippet runs first. The access UPDATE then refreshes SES_LAST_ACCESS
                // only for a still-open session inside the idle limit, and also inside the
                // total-duration limit when validateSessionTotalDuration is set. COUNT(1) over
                // @tmp tells whether the row was refreshed.
                var accessCommand = CreateCommand(connection, transaction, $@"
{GetExpireSessionSql(validateSessionTotalDuration)};

DECLARE @tmp table ( USR_ID INT );

UPDATE 
  PA_SESSION
SET 
  SES_LAST_ACCESS = @now
OUTPUT
  COALESCE(inserted.SES_USER_ID, 0)
INTO
  @tmp
WHERE
  SES_SESSION_ID = @sessionId 
  AND SES_FINISHED_DATE IS NULL
  AND (CAST(DATEDIFF(s, SES_LAST_ACCESS, @now) AS FLOAT) < @idleTimeout)
  {(validateSessionTotalDuration ? @"AND (CAST(DATEDIFF(s, SES_CREATED_DATE, @now) AS FLOAT) < @maximumDuration)" : "")};

SELECT COUNT(1) FROM @tmp;
", CommandType.Text);

                accessCommand.Parameters.Add(new SqlParameter("@sessionId", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(sessionId) });
                accessCommand.Parameters.Add(new SqlParameter("@now", SqlDbType.DateTime) { Value = DateTime.Now });
                accessCommand.Parameters.Add(new SqlParameter("@idleTimeout", SqlDbType.BigInt) { Value = sessionIdleTimeout });
                accessCommand.Parameters.Add(new SqlParameter("@maximumDuration", SqlDbType.BigInt) { Value = sessionMaximumDuration });
                var object_ = accessCommand.ExecuteScalar();

                // success is true only when the count is positive; COUNT always returns a value,
                // so a 0 here means no row was refreshed.
                bool success = object_ != null && Convert.ToInt64(object_) > 0;
                // After a failed access, a second query decides whether the session exists but is
                // no longer usable. It reads SES_LAST_ACCESS without any idle or finished-date
                // filter, applying only the total-duration condition when validation is on.
                if (!success)
                {
                    // Check if it expired
                    var timeCommand = CreateCommand(connection, transaction, $@"
	SELECT
	  SES_LAST_ACCESS
	FROM
	  PA_SESSION
	WHERE
	  SES_SESSION_ID = @sessionId 
	  {(validateSessionTotalDuration ? @"AND (CAST(DATEDIFF(s, SES_CREATED_DATE, @now) AS FLOAT) < @maximumDuration)" : "")};
	", CommandType.Text);

                    timeCommand.Parameters.Add(new SqlParameter("@sessionId", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(sessionId) });
                    timeCommand.Parameters.Add(new SqlParameter("@now", SqlDbType.DateTime) { Value = DateTime.Now });
                    timeCommand.Parameters.Add(new SqlParameter("@maximumDuration", SqlDbType.BigInt) { Value = sessionMaximumDuration });
                    object_ = timeCommand.ExecuteScalar();
                    // expired is true when that row was found with a non-NULL last access, for
                    // example a session idle past the timeout or already finished. An unknown
                    // session id gives no row and therefore false. With total-duration validation
                    // on, a session past its maximum duration is excluded by the WHERE clause and
                    // also gives false.
                    expired = object_ != null && object_ != DBNull.Value;
                }
                return success;
            });
            sessionExpired = expired;
            return accessed;
        }

        /// <summary>
        /// Refreshes a session and reopens it by clearing SES_FINISHED_DATE, with no timeout
        /// checks. It returns true whenever a row with that id exists, and the update is retried on
        /// deadlock.
        /// </summary>
        public static bool ForcedAccessSession(SqlConnection connection, SqlTransaction transaction, string sessionId)
        {
            return ExecuteDeadlockingAction(() =>
            {
                var accessCommand = CreateCommand(connection, transaction, $@"
DECLARE @tmp table ( USR_ID INT );

UPDATE 
  PA_SESSION
SET 
  SES_LAST_ACCESS = @now,
  SES_FINISHED_DATE = NULL
OUTPUT
  inserted.SES_USER_ID
INTO
  @tmp
WHERE
  SES_SESSION_ID = @sessionId;

SELECT COUNT(1) FROM @tmp;
", CommandType.Text);

                accessCommand.Parameters.Add(new SqlParameter("@sessionId", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(sessionId) });
                accessCommand.Parameters.Add(new SqlParameter("@now", SqlDbType.DateTime) { Value = DateTime.Now });
                var object_ = accessCommand.ExecuteScalar();

                return object_ != null && Convert.ToInt64(object_) > 0;
            });
        }

        /// <summary>
        /// Collects every user id recorded as creator, modifier or importer of the model, or as
        /// creator or modifier of its views and reports. UNION removes duplicates, so each user
        /// appears once.
        /// </summary>
        public static List<int> GetUserIdsRelatedToModel(SqlConnection connection, SqlTransaction transaction, long modelId)
        {
            var command = CreateCommand(connection, transaction, 
$@"
(
  SELECT MOD_CREATED_BY
  FROM {MODEL_TABLE}
  WHERE MOD_ID = @modelId AND MOD_CREATED_BY IS NOT NULL
)
UNION
(
  SELECT MOD_LAST_MODIFIED_BY
  FROM {MODEL_TABLE}
  WHERE MOD_ID = @modelId AND MOD_LAST_MODIFIED_BY IS NOT NULL
)
UNION
(
  SELECT MOD_LAST_IMPORT_BY
  FROM {MODEL_TABLE}
  WHERE MOD_ID = @modelId AND MOD_LAST_IMPORT_BY IS NOT NULL
)
UNION
(
  SELECT VIE_CREATED_BY
  FROM {VIEW_TABLE}
  WHERE VIE_MODEL_ID = @modelId AND VIE_CREATED_BY IS NOT NULL
)
UNION
(
  SELECT VIE_LAST_MODIFIED_BY
  FROM {VIEW_TABLE}
  WHERE VIE_MODEL_ID = @modelId AND VIE_LAST_MODIFIED_BY IS NOT NULL
)
UNION
(
  SELECT REP_CREATED_BY
  FROM {REPORT_TABLE}
  WHERE REP_MODEL_ID = @modelId AND REP_CREATED_BY IS NOT NULL
)
UNION
(
  SELECT REP_LAST_MODIFIED_BY
  FROM {REPORT_TABLE}
  WHERE REP_MODEL_ID = @modelId AND REP_LAST_MODIFIED_BY IS NOT NULL
)
");
            // AddWithValue infers BigInt from the long modelId.
            command.Parameters.AddWithValue("@modelId", modelId);
            using (var reader = command.ExecuteStackReader())
            {
                return reader.GetInt32List();
            }
        }

        /// <summary>
        /// Stores the sandbox connection string under the fixed key that GetSandboxConnectionString
        /// reads back.
        /// </summary>
        public static void SetSandboxConnectionString(string connectionString, string sandboxDatabaseConnectionString)
        {
            SetConfigurationParameter(connectionString, "SandboxDatabaseConnectionString", sandboxDatabaseConnectionString);
        }

        /// <summary>
        /// Replaces a configuration entry in its own transactional operation by deleting then
        /// inserting, so each key has at most one row. A null value is stored as NULL. The commit
        /// happens inside the delegate, and the operation is labelled with the key.
        /// </summary>
        public static void SetConfigurationParameter(string connectionString, string key, object value)
        {
            SqlDatabaseOperation.OperationWrapper(connectionString, true, operation =>
            {
                var command = operation.CreateCommand(
@"DELETE FROM PA_CONFIGURATION WHERE CFG_KEY = @key;
INSERT INTO PA_CONFIGURATION (CFG_KEY, CFG_VALUE) VALUES (@key, @value);", CommandType.Text);
                command.Parameters.AddWithValue("@key", key);
                command.Parameters.AddWithValue("@value", value == null ? (object)DBNull.Value : value);
                command.ExecuteNonQuery();
                operation.Commit();
            }, "SetConfigurationParameter:" + key);
        }

        /// <summary>
        /// Reads the sandbox connection string without a transaction, returning an empty string
        /// when the key has no row. The delegate writes the captured local, which is returned after
        /// OperationWrapper finishes.
        /// </summary>
        public static string GetSandboxConnectionString(string connectionString)
        {
            string sandboxDatabaseConnectionString = "";
            SqlDatabaseOperation.OperationWrapper(connectionString, false, operation =>
            {
                using (var dataParser = operation.CreateCommand(
$@"
SELECT CFG_VALUE
FROM {CONFIGURATION_TABLE} WHERE CFG_KEY='SandboxDatabaseConnectionString';
"
, CommandType.Text).ExecuteStackReader())
                {
                    if (dataParser.Read())
                    {
                        sandboxDatabaseConnectionString = dataParser.GetString();
                    }
                }
            }, "GetSandboxConnectionString");
            return sandboxDatabaseConnectionString;
        }

        /// <summary>
        /// Classifies a connection string without connecting. For example, null or "   " gives
        /// Missing, a string that SqlConnectionStringBuilder rejects gives Invalid, one without a
        /// data source gives Invalid, a LocalDB named pipe gives LocalDb, and
        /// "Server=dbhost;Database=pa" gives Custom.
        /// </summary>
        public static ConnectionStringType GetConnectionStringType(string connectionString)
        {
            if (String.IsNullOrWhiteSpace(connectionString))
            {
                return ConnectionStringType.Missing;
            }
            try
            {
                var sqlCsr = new SqlConnectionStringBuilder(connectionString);
                if (String.IsNullOrWhiteSpace(sqlCsr.DataSource))
                {
                    return ConnectionStringType.Invalid;
                }
                // The match is a case-sensitive prefix test on the LocalDB named-pipe form of
                // DataSource; a data source such as "(localdb)\instance" does not match this
                // prefix and is classed as Custom.
                if (sqlCsr.DataSource.StartsWith(@"np:\\.\pipe\LOCALDB"))
                {
                    return ConnectionStringType.LocalDb;
                }
            }
            catch (Exception)
            {
                return ConnectionStringType.Invalid;
            }
            return ConnectionStringType.Custom;
        }

        /// <summary>
        /// Returns database server edition, e.g. LocalDB.
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        public static string GetDatabaseServerEdition(string connectionString)
        {
            // Returns the server's edition string, with " (LocalDB)" appended when
            // SERVERPROPERTY('IsLocalDB') is 1.
            return SqlDatabaseOperation.OperationWrapper(connectionString, false, operation =>
            {
                return operation.CreateCommand("SELECT CONCAT(CONVERT(VARCHAR(MAX),SERVERPROPERTY ('edition')),  CASE SERVERPROPERTY ('IsLocalDB') WHEN 1 THEN ' (LocalDB)' ELSE '' END)", CommandType.Text).ExecuteScalar().ToString();
            }, "GetDatabaseServerEdition");
        }

        /// <summary>
        /// This checks if given database exists in the database server.
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="databaseName"></param>
        /// <returns></returns>
        public static bool CheckIfDatabaseExists(string connectionString, string databaseName)
        {
            // Checks master.dbo.sysdatabases for a database with exactly this name; no row or a
            // DBNull result both give false.
            return SqlDatabaseOperation.OperationWrapper(connectionString, false, operation =>
            {
                var command = operation.CreateCommand(
@"
SELECT name 
FROM master.dbo.sysdatabases 
WHERE name = @name
", CommandType.Text);
                command.Parameters.AddWithValue("@name", databaseName);
                var object_ = command.ExecuteScalar();
                return object_ != null && (!(object_ is DBNull));
            }, "CheckIfDatabaseExists");
        }

        // Returns a list of project names with flags.
        public static IEnumerable<ObjectIdName> GetProjectNames(SqlConnection connection, SqlTransaction transaction, IEnumerable<long> projectIds)
        {
            // The HashSet removes duplicate requested ids and makes each membership test constant
            // time.
            var idSet = new HashSet<long>(projectIds);
            // Reads every project row and filters client-side against the requested ids, so the
            // output follows the row order returned by the server and unknown ids are simply
            // absent.
            var command = CreateCommand(connection, transaction, $@"
SELECT PRO_ID, PRO_NAME, PRO_FLAGS FROM {PROJECT_TABLE};
");

            List<ObjectIdName> names = new List<ObjectIdName>();
            using (var reader = command.ExecuteStackReader())
            {
                while (reader.Read())
                {
                    long id = reader.GetInt64();
                    // For a row that is not requested, the name and flags are never read; the next
                    // Read moves on to the next row.
                    if (idSet.Contains(id))
                    {
                        names.Add(new ObjectIdName(id, reader.GetString(), reader.GetInt32Def(0)));
                    }
                }
            }
            return names;
        }

        // Returns a list of model names with flags.
        public static IEnumerable<ObjectIdName> GetModelNames(SqlConnection connection, SqlTransaction transaction, IEnumerable<long> modelIds)
        {
            // Same client-side filtering as GetProjectNames, applied to models; NULL flags read as
            // 0.
            var idSet = new HashSet<long>(modelIds);
            var command = CreateCommand(connection, transaction, $@"
SELECT MOD_ID, MOD_NAME, MOD_FLAGS FROM {MODEL_TABLE};
");

            List<ObjectIdName> names = new List<ObjectIdName>();
            using (var reader = command.ExecuteStackReader())
            {
                while (reader.Read())
                {
                    long id = reader.GetInt64();
                    if (idSet.Contains(id))
                    {
                        names.Add(new ObjectIdName(id, reader.GetString(), reader.GetInt32Def(0)));
                    }
                }
            }
            return names;
        }

        /// <summary>
        /// Returns the view's hidden case attribute ids followed by its hidden event attribute ids
        /// as one list. An unknown view or empty columns give an empty list, and
        /// GetAttributeTypesQueryCommand uses the result to exclude attribute types.
        /// </summary>
        public static List<long> GetHiddenAttributes(SqlConnection connection, SqlTransaction transaction, long filterId)
        {
            var cmd = CreateCommand(connection, transaction, $@"
SELECT VIE_HIDDEN_CASE_ATTRIBUTE_IDS, VIE_HIDDEN_EVENT_ATTRIBUTE_IDS
FROM {VIEW_TABLE}
WHERE VIE_ID = @filterId
", CommandType.Text);
            cmd.Parameters.Add(new SqlParameter("@filterId", SqlDbType.BigInt) { Value = filterId });

            var selectedAttributes = new List<long>();
            using (var reader = cmd.ExecuteStackReader())
            {
                if (!reader.Read())
                {
                    return selectedAttributes;
                }

                // NULL or empty columns are skipped, while a malformed item makes long.Parse
                // throw.
                string attributeIds = reader.GetStringDef(null);
                if (!String.IsNullOrEmpty(attributeIds))
                {
                    selectedAttributes.AddRange(attributeIds.Split(',').Select(long.Parse).ToList());
                }
                attributeIds = reader.GetStringDef(null);
                if (!String.IsNullOrEmpty(attributeIds))
                {
                    selectedAttributes.AddRange(attributeIds.Split(',').Select(long.Parse).ToList());
                }
            }
            return selectedAttributes;            
        }

        /// <summary>
        /// Reads one configuration value through its own read-only operation and returns it as the
        /// reader produces it. defaultValue is returned only when the key has no row at all, not
        /// when the stored value is NULL.
        /// </summary>
        public static object GetConfigurationParameter(string connectionString, string configurationKey, object defaultValue)
        {
            return SqlDatabaseOperation.OperationWrapper(connectionString, false, operation =>
            {
                var command = operation.CreateCommand(
string.Format(@"
SELECT CFG_VALUE
FROM {0} WHERE CFG_KEY=@key;
", CONFIGURATION_TABLE)
, CommandType.Text);
                // A null key is sent as an empty string, so the lookup still runs and returns
                // defaultValue unless an entry with an empty key exists.
                command.Parameters.AddWithValue("@key", configurationKey ?? "");
                using (var dataParser = command.ExecuteStackReader())
                {
                    if (dataParser.Read())
                    {
                        return dataParser.GetValue();
                    }
                }

                return defaultValue;
            }, $"Get configuration parameter: {configurationKey}");
        }
    }
}
