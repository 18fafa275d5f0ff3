using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using static Selvano.ProcessAnalyzer.Common.CoreObject.Model;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.ProcessAnalyzer.Common.Serialization;
using Selvano.Utils;
using Selvano.Utils.Calc;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Linq;
using System;
using Selvano.ProcessAnalyzer.Common.Integration;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Globalization;
using SqlDatabaseOperation = Selvano.ProcessAnalyzer.Common.Sql.SqlDatabaseOperation;
using DataSourceTypes = Selvano.Utils.DataSourceTypes;
using Functions = Selvano.Utils.Functions;
using SqlUtils = Selvano.ProcessAnalyzer.Common.Sql.SqlUtils;

using Resources = Selvano.ProcessAnalyzer.Common.Properties.Resources;

namespace Selvano.ProcessAnalyzer.Common.Core
{
    /// <summary>
    /// A base class for a sql based core
    /// </summary>
    public abstract partial class SqlCore : CoreInterface
    {
        #region Cases

        /// <summary>
        /// Modifies user relations
        /// </summary>
        /// <param name="parameters">Parameters for modifying user relations</param>
        public void ModifyUserRelations(IDictionary<string, string> parameters)
        {
            if (!IsSqlServerMetadataDatabase)
            {
                // The metadata database context's version of the same changes.
                Common.Sql.Entities.PaContext.OperationWrapper(ConnectionString, dbContext => dbContext.ModifyUserRelations(SessionManager, parameters), nameof(ModifyUserRelations));
                return;
            }
            using (new DebugTimer("", true))
            {
                SqlDatabaseOperation.OperationWrapper(ConnectionString, true, operation =>
                {
                    operation.ModifyUserRelations(SessionManager, parameters);
                    operation.Commit();
                }, "ModifyUserRelations");
            }
        }

        #endregion Cases

        #region Core features

        /// <summary>
        /// Copies a project and its models
        /// </summary>
        /// <param name="ids">The Ids for the project to copy</param>
        /// <param name="parameters">Any parameters used when copying</param>
        /// <returns>Ids for the new project</returns>
        public ModelViewId CopyProject(ModelViewId ids, IDictionary<string, string> parameters = null)
        {
            ids = SanitizeModelViewId(ids, parameters, false, true);

            using (new DebugTimer("", true))
            {
                // The whole export and import is repeated if a deadlock occurs, so progress steps
                // and parameter changes may run more than once.
                return SqlUtils.ExecuteDeadlockingAction(() =>
                {
                    ProgressHelper.IncreaseProgressMaximum(3);
                    ProgressHelper.AdvanceProgress(1);

                    SessionManager.CheckUserPermissionForProject(new[] { PermissionType.CopyProject }, ids.ProjectId.Value);

                    parameters = Functions.GetSafeParameters(parameters);
                    // The default is stored as an invariant "False" string so the parameter read
                    // below, whose default is true, does not compress unless the caller asked for
                    // it.
                    if (!parameters.ContainsKey("Compress")) {parameters["Compress"] = false.ToString(CultureInfo.InvariantCulture);}

                    using (var file = new TemporaryFileStream("SqlCore_CopyProject"))
                    {

                        Stream stream = Functions.GetParameterValueAsBool(parameters, "Compress", true)
                            ? new GZipStream(file, CompressionMode.Compress, true)
                            : (Stream)file;

                        //Wrap the file into a GZipStream
                        using(new ProgressLevel())
                        {
                            new XesLike(this, parameters).ExportProjectToStream(ids.ProjectId.Value, stream, parameters);
                        }
                        ProgressHelper.AdvanceProgress(1);
                        // The GZipStream was opened with leaveOpen true, so closing it flushes the
                        // compressed data and keeps the file open; the file is then rewound and
                        // the import decompresses it by the same Compress parameter.
                        if (stream != file) { stream.Dispose(); stream = file; }
                        stream.Position = 0;

                        //Check if ProjectName is present
                        if (string.IsNullOrEmpty(Functions.GetParameterValue(parameters, "ProjectName", "", true)))
                        {
                            //Set project name to a temporary value
                            parameters["ProjectName"] = "{0} - Copy";
                        }
                        ModelViewId returnValue;
                        using (new ProgressLevel())
                        {
                            returnValue = (ModelViewId)ImportFromStream(stream, parameters, true).ProjectIdContainer;
                        }
                        ProgressHelper.AdvanceProgress(1);

                        return returnValue;
                    }
                });
            }
        }

        /// <summary>
        /// Copies a model with the provided ids
        /// </summary>
        /// <param name="ids">The Ids for the project to copy</param>
        /// <param name="parameters">Any parameters used when copying</param>
        /// <returns>Ids for the new project</returns>
        public ModelViewId CopyModel(ModelViewId ids, IDictionary<string, string> parameters = null)
        {
            ids = SanitizeModelViewId(ids, parameters, true, true);

            CheckModelCompatibilityVersion(ids);

            SessionManager.CheckUserPermissionForModel(new[] { PermissionType.CopyModel }, ids);

            using (new DebugTimer("", true))
            {
                ProgressHelper.IncreaseProgressMaximum(3);
                ProgressHelper.AdvanceProgress(1);

                parameters = Functions.GetSafeParameters(parameters);
                if (!parameters.ContainsKey("Compress")) { parameters["Compress"] = false.ToString(CultureInfo.InvariantCulture); }

                // All model data is exported so the copy holds the full event and case data, not
                // only the model definition.
                parameters["ExportAllData"] = true.ToString();

                using (var file = new TemporaryFileStream("SqlCore_CopyModel"))
                {
                    Stream stream = Functions.GetParameterValueAsBool(parameters, "Compress", true)
                        ? new GZipStream(file, CompressionMode.Compress, true)
                        : (Stream)file;
                    //Wrap the file into a GZipStream

                    string analysisType;
                    using (new ProgressLevel())
                    {
                        new XesLike(this, parameters).ExportToStream(ids, stream, out analysisType, parameters);
                    }
                    ProgressHelper.AdvanceProgress(1);
                    if (stream != file) { stream.Dispose(); stream = file; }
                    stream.Position = 0;

                    ModelViewId returnValue;
                    using (new ProgressLevel())
                    {
                        // Append is forced to false so the import creates a new model rather than
                        // adding data to an existing one.
                        parameters["Append"] = false.ToString(CultureInfo.InvariantCulture);
                        returnValue = (ModelViewId)ImportFromStream(stream, parameters).ProjectIdContainer;
                    }
                    ProgressHelper.AdvanceProgress(1);

                    return returnValue;
                }
            }
        }

        /// <summary>
        /// Copies a view with the provided id (or the default view if not specified)
        /// </summary>
        /// <param name="viewId">The view to copy, or if zero, the DefaultViewId</param>
        /// <param name="parameters">Ditto</param>
        /// <returns>The new view Id</returns>
        public long CopyView(long viewId, IDictionary<string, string> parameters = null)
        {
            // A zero view id is returned unchanged with no copy made, despite the documented
            // fallback to the default view.
            if (viewId == 0)
            {
                return viewId;
            }

            CheckModelCompatibilityVersionByViewId(viewId);

            SessionManager.CheckUserPermissionForFilter(new[] { PermissionType.CopyView }, viewId);

            if (!IsSqlServerMetadataDatabase)
            {
                // The copy through the metadata database context: a draft of the current user with the original's rules, named as
                // the context names copies of a filter.
                var original = GetViewsFromContext(new[] { viewId }, true).FirstOrDefault();
                if (original == null)
                {
                    return viewId;
                }
                return new Common.Sql.Operations.Filters.CreateFilter((InMemoryCore)this).Execute(new Common.Sql.Operations.Filters.CreateFilter.Request
                {
                    ModelId = original.ModelId.GetValueOrDefault(), Name = original.Name, Description = original.Description, PublishMode = PublishMode.Draft,
                    Rules = original.RulesJson == null ? null : Newtonsoft.Json.JsonConvert.DeserializeObject<SelectionConfiguration>(original.RulesJson),
                    UserId = SessionManager.CurrentUserId, GenerateNewName = true
                }).GetAwaiter().GetResult().Filter.Id;
            }

            using (new DebugTimer("", true))
            {
                return SqlDatabaseOperation.OperationWrapper(ConnectionString, true, operation =>
                {
                    var viewParameters = new Dictionary<string, string> { { "IncludeFilterRules", true.ToString(CultureInfo.InvariantCulture) } };
                    var originalView = GetView(viewId, operation.Connection, operation.Transaction, viewParameters, true);
                    if (originalView == null)
                    {
                        // A view that cannot be read returns the original id, so callers cannot
                        // tell from the result whether a copy was made.
                        return viewId;
                    }
                    if (!originalView.IsValidForCalculation)
                    {
                        throw UnsupportedOperation.Make("Unable copy a view containing information unsupported by the used server version.");
                    }

                    // The new row is created as a private view owned by the current user, whatever
                    // the publish mode of the original.
                    var copiedViewId = SqlUtils.CreateView(operation.Connection, operation.Transaction,
                        originalView.ModelId.GetValueOrDefault(), SessionManager.CurrentUserId,
                        originalView.ParentId, PublishMode.PrivateView, originalView.Name,
                        GetDefaultCaseSampleSize(), null);
                    var copiedView = originalView.MakeCopy(this);
                    copiedView.Id = copiedViewId;
                    copiedView.PublishMode = PublishMode.PrivateView;
                    // The mapping lets SetView rewrite references from the original view id to the
                    // new one while saving the copied rules.
                    var idMapper = new IdMapper(true);
                    idMapper.AddViewIdMapping(originalView.Id, copiedViewId);

                    copiedView.Name = $"{copiedView.Name} - Copy";

                    SetView(copiedView, operation, false, false, viewParameters, idMapper, true);
                    operation.Commit();
                    return copiedView.Id;
                }, "CopyView");
            }
        }

        /// <summary>
        /// Drops expired cache tables on the core
        /// </summary>
        public void DropExpiredCacheTables()
        {
            SqlDatabaseOperation.OperationWrapper(ConnectionString, true, operation =>
            {
                operation.DropExpiredCacheTables();
                operation.Commit();
            }, "DropExpiredCacheTables");
        }

        #region User attributes

        /// <summary>
        /// Gets an user attribute from the database.
        /// </summary>
        /// <param name="userId">The user id for assemlbing a full unique key for the attribute, also necessary for the model, instance and view levels.</param>
        /// <param name="ids">The Ids for a view could be project, model and view qualified.
        /// The innermost (last one has priority) unspecified id will be used to bind the attibute to the level
        /// Only the system level will not use ids (though they might be provided and overload given parameters)</param>
        /// <param name="key">The attribute key, used to tag the value</param>
        /// <param name="parameters">Ditto. Optional.</param>
        /// <returns>UserAttribute value</returns>
        public object GetUserAttribute(int userId, ModelViewId ids, string key, IDictionary<string, string> parameters = null)
        {
            using (var connection = Functions.CreateSqlConnection(ConnectionString, MethodBase.GetCurrentMethod()))
            {
                connection.Open();
                return SqlUtils.GetUserAttribute(connection, null, userId, ids, key);
            }
        }

        /// <summary>
        /// Sets a user attribute in the database.
        /// </summary>
        /// <param name="userId">The user id for assemlbing a full unique key for the attribute, also necessary for the model, instance and view levels.</param>
        /// <param name="ids">The Ids for a view could be project, model and view qualified.
        /// The innermost (last one has priority) unspecified id will be used to bind the attibute to the level
        /// Only the system level will not use ids (though they might be provided and overload given parameters)</param>
        /// <param name="key">The attribute key, used to tag the value</param>
        /// <param name="value">The value that will be serialized</param>
        /// <param name="parameters">Ditto. Optional.</param>
        public void SetUserAttribute(int userId, ModelViewId ids, string key, object value, IDictionary<string, string> parameters = null)
        {
            ids = SanitizeModelViewId(ids, parameters, false, true);
            if (!IsSqlServerMetadataDatabase)
            {
                // The same replace (a null value only deletes) on the metadata database context, whose table keeps the value as text.
                long? projectId = ids?.ProjectId, modelId = ids?.ModelId;
                Common.Sql.Entities.PaContext.OperationWrapper(ConnectionString, dbContext =>
                {
                    dbContext.UserAttributes.RemoveRange(dbContext.UserAttributes.Where(attribute => attribute.UserId == userId && attribute.ModelId == modelId && attribute.ProjectId == projectId && attribute.Key == key));
                    if (value != null)
                        dbContext.UserAttributes.Add(new Common.Sql.Entities.DbUserAttribute { UserId = userId, ProjectId = projectId, ModelId = modelId, Key = key, Value = Convert.ToString(value, CultureInfo.InvariantCulture) });
                    dbContext.SaveChanges();
                }, nameof(SetUserAttribute));
                return;
            }
            SqlDatabaseOperation.OperationWrapper(ConnectionString, true, operation =>
            {
                SqlUtils.SetUserAttribute(operation.Connection, operation.Transaction, userId, ids, key, value);
                operation.Commit();
            }, "SetUserAttribute");
        }

        #endregion User attributes

        #region private functions

        /// <summary>
        /// Should perform operation after the analysis has been created within the operation
        /// </summary>
        /// <param name="operation">The database operation where the generation is done</param>
        /// <param name="model">The model</param>
        /// <param name="result">The result</param>
        /// <param name="timer">Execution timer for logging. Optional.</param>
        /// <param name="objectCounts">Counts for logging</param>
        /// <param name="boundToModel">Whether the analysis has been bound to model by the SPF</param>
        /// <param name="userId">User's Core Id</param>
        /// <param name="ids">Ids for the analysis</param>
        /// <param name="isPrimaryView">whether the analysis is primary (engine mode) or secondary (instance mode)</param>
        /// <param name="analysisType">The type of analysis generated</param>
        private void OnAnalysisCreated(SqlDatabaseOperation operation, Model model, GenericAnalysis result, DebugTimer timer, ObjectCounts objectCounts, bool boundToModel, int userId, ModelViewId ids, bool isPrimaryView, AnalysisType analysisType)
        {
            if (result == null) { return; }
            OnAnalysisUpdateParameters(ids, result.Parameters);
            WriteProcessingLog(operation, result, ids, model, timer, objectCounts, analysisType, boundToModel, userId);
            // Only primary views count as opens; secondary (instance mode) analyses still get
            // their parameters updated and a processing log entry.
            if (!isPrimaryView) { return; }
            IncreaseAnalysisOpenCounts(operation, userId, ids, result.Parameters);
        }

        /// <summary>
        /// Should perform operation after the analysis has been created within the operation
        /// </summary>
        /// <param name="operation">The database operation where the generation is done</param>
        /// <param name="userId">User's Core Id</param>
        /// <param name="ids">The model/view Ids</param>
        /// <param name="isPrimaryView">Whether the analysis is primary (engine mode) or secondary (instance mode)</param>
        /// <param name="parameters">The rest of the generation parameters</param>
        private void OnAnalysisWithoutResultsCreated(SqlDatabaseOperation operation, int userId, ModelViewId ids, bool isPrimaryView, IDictionary<string, string> parameters)
        {
            OnAnalysisUpdateParameters(ids, parameters);
            if (!isPrimaryView) { return; }
            IncreaseAnalysisOpenCounts(operation, userId, ids, parameters);
        }

        /// <summary>
        /// Update parameters in analysis
        /// </summary>
        /// <param name="ids">The model/view Ids, optional</param>
        /// <param name="parameters">The rest of the generation parameters</param>
        private void OnAnalysisUpdateParameters(ModelViewId ids, IDictionary<string, string> parameters)
        {
            ids?.AddIdsToParameterContainer(parameters);
            // The database id is written after the model and view ids so every analysis result
            // carries which database it came from.
            parameters["DatabaseId"] = DatabaseId.ToString();
        }

        private static void IncreaseAnalysisOpenCounts(SqlDatabaseOperation operation, int userId, ModelViewId ids, IDictionary<string, string> parameters)
        {
            // Increase open counts for the report and the view
            string sqlCommand = "";
            var reportId = Functions.GetParameterValue(parameters, "ReportId", 0);
            if (reportId != 0)
            {
                sqlCommand += $@"
UPDATE 
  {Resources.SqlTableNameReport}
SET 
  REP_NUM_OPENS = COALESCE(REP_NUM_OPENS, 0) + 1
WHERE 
  REP_ID = @reportId
";
            }

            if (ids?.ModelId != null)
            {
                // The default view is stored and the open counters are raised inside one
                // deadlock-retried action, so a retry repeats both together before the commit.
                operation.ExecuteDeadlockingAction(() =>
                {
                    operation.SetUserDefaultView(userId, ids);
                    // The model and view updates are appended to any report update built above, so
                    // one batch raises all counters. Without a model id nothing runs, including
                    // the report update.
                    sqlCommand += $@"
UPDATE 
{Resources.SqlTableNameModel}
SET 
{Resources.SqlColumnModelNumAnalyses} = COALESCE({Resources.SqlColumnModelNumAnalyses}, 0) + 1
WHERE 
{Resources.SqlColumnModelId} = @modelId
";
                    if (ids.ViewId != null)
                    {
                        sqlCommand += $@"
UPDATE 
{Resources.SqlTableNameView}
SET 
{Resources.SqlColumnViewNumAnalyses} = COALESCE({Resources.SqlColumnViewNumAnalyses}, 0) + 1
WHERE 
{Resources.SqlColumnViewId} = @viewId
";
                    }

                    // Example: a ReportId of 5 with model 7 and view 12 raises REP_NUM_OPENS for
                    // report 5 and the analysis counters for model 7 and view 12 by one each,
                    // treating NULL counters as 0.
                    var command = operation.CreateCommand(sqlCommand, CommandType.Text, 10000);
                    if (ids.ViewId != null)
                    {
                        command.Parameters.Add(new SqlParameter("@viewId", SqlDbType.BigInt) { Value = ids.ViewId.Value });
                    }
                    command.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = ids.ModelId.Value });
                    // @reportId is always bound, even as 0 when no report update was added,
                    // because the batch text may or may not reference it.
                    command.Parameters.Add(new SqlParameter("@reportId", SqlDbType.BigInt) { Value = reportId });
                    command.ExecuteNonQuery();
                    operation.Commit();
                });
            }
        }

        /// <summary>
        /// Executes Sql script to get user default ids from UserAttributes
        /// </summary>
        /// <param name="connection">Sql connection to use</param>
        /// <param name="transaction">Sql transaction for the operation, null if none</param>
        /// <param name="userId">User to get ids</param>
        private static ModelViewId GetStoredDefaultProjectModelAndViewId(SqlConnection connection, SqlTransaction transaction, int userId)
        {
            // The first statement resolves the stored default model only when the model still
            // exists, belongs to a project and is not flagged private; otherwise @modelId and
            // @projectId stay NULL. The second statement then looks up the default view for that
            // model, and its single value is what ExecuteScalar returns.
            string sql = $@"
SELECT @modelId = UAT_VALUE, @projectId = MOD_PROJECT_ID
FROM 
  PA_USER_ATTRIBUTE
    LEFT OUTER JOIN PA_MODEL ON
      UAT_KEY = @modelKey AND MOD_ID = CAST(UAT_VALUE AS BIGINT)
WHERE 
  UAT_USER_ID = @userId AND
  UAT_MODEL_ID IS NULL AND
  UAT_KEY = @modelKey AND
  MOD_ID IS NOT NULL AND
  MOD_PROJECT_ID IS NOT NULL AND
  COALESCE(MOD_FLAGS, 0) & {(int)ModelFlags.PrivateModel} = 0;

SELECT UAT_VALUE
FROM PA_USER_ATTRIBUTE
WHERE 
  UAT_USER_ID = @userId AND
  UAT_MODEL_ID = @modelId AND
  UAT_KEY = @viewKey;
";
            SqlCommand command = SqlUtils.CreateCommand(connection, transaction, sql, CommandType.Text);

            command.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId });
            // @viewId is declared as output but the script never assigns it; the view id comes
            // from the result set instead.
            command.Parameters.Add(new SqlParameter("@viewId", SqlDbType.Variant) { Direction = ParameterDirection.Output });
            var modelIdParameter = new SqlParameter("@modelId", SqlDbType.Variant) { Direction = ParameterDirection.Output };
            command.Parameters.Add(modelIdParameter);
            var projectIdParameter = new SqlParameter("@projectId", SqlDbType.Variant) { Direction = ParameterDirection.Output };
            command.Parameters.Add(projectIdParameter);
            command.Parameters.Add(new SqlParameter("@modelKey", SqlDbType.NVarChar) { Value = "DefaultModelId" });
            command.Parameters.Add(new SqlParameter("@viewKey", SqlDbType.NVarChar) { Value = "DefaultViewId" });
            var viewId = command.ExecuteScalar();

            // A NULL project id means no usable default model was found, so no defaults are
            // returned at all, even if a view attribute exists.
            if (projectIdParameter.Value == DBNull.Value)
            {
                return null;
            }

            var projectId = Convert.ToInt64(projectIdParameter.Value);
            // The model id can only be NULL here if the project id was NULL too, so the zero
            // fallback is not reached after the check above.
            var modelId = modelIdParameter.Value == DBNull.Value ? (long?)0 : Convert.ToInt64(modelIdParameter.Value);
            // ExecuteScalar returns null, not DBNull, when the second statement yields no rows, so
            // a user with a default model but no default view reaches Convert.ToInt64 with null,
            // which gives 0 rather than a null view id.
            var viewId2 = viewId != DBNull.Value ? Convert.ToInt64(viewId) : (long?)null;
            return new ModelViewId(projectId, modelId, viewId2);
        }

        /// <summary>
        /// Executes Sql script to get user default view id from user attributes
        /// </summary>
        /// <param name="connection">Sql connection to use</param>
        /// <param name="transaction">Sql transaction for the operation, null if none</param>
        /// <param name="modelId">Model Id for the view</param>
        /// <returns>Stored default ViewId</returns>
        private long? GetStoredDefaultViewId(SqlConnection connection, SqlTransaction transaction, long modelId)
        {
            string sql = @"
SELECT UAT_VALUE
FROM PA_USER_ATTRIBUTE
WHERE 
  UAT_USER_ID = @userId AND
  UAT_MODEL_ID = @modelId AND
  UAT_KEY = @viewKey;
";
            SqlCommand command = SqlUtils.CreateCommand(connection, transaction, sql, CommandType.Text);

            command.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = SessionManager.CurrentUserId });
            command.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
            command.Parameters.Add(new SqlParameter("@viewKey", SqlDbType.NVarChar) { Value = "DefaultViewId" });
            var result = command.ExecuteScalar();

            return result != null && result != DBNull.Value ? Convert.ToInt64(result) : (long?)null;
        }

        /// <summary>
        /// The stored default view of the model for the current user, read through the metadata database context.
        /// </summary>
        private long? GetStoredDefaultViewId(Common.Sql.Entities.PaContext dbContext, long modelId)
        {
            var userId = SessionManager.CurrentUserId;
            var value = dbContext.UserAttributes.Where(attribute => attribute.UserId == userId && attribute.ModelId == modelId && attribute.Key == "DefaultViewId")
                .Select(attribute => attribute.Value).FirstOrDefault();
            return long.TryParse(value, out var viewId) ? viewId : null;
        }

        /// <summary>
        /// Executes Sql script to get user default ids from UserAttributes
        /// </summary>
        private ModelViewId GetStoredDefaultProjectModelAndViewId()
        {
            if (!IsSqlServerMetadataDatabase)
            {
                // The same read through the metadata database context: the stored default model, when it exists in a project and is
                // not private, with the stored default view of that model.
                var userId = SessionManager.CurrentUserId;
                return Common.Sql.Entities.PaContext.OperationWrapper(ConnectionString, dbContext =>
                {
                    var modelIds = dbContext.UserAttributes.Where(attribute => attribute.UserId == userId && attribute.ModelId == null && attribute.Key == "DefaultModelId")
                        .Select(attribute => attribute.Value).ToList().Select(value => long.TryParse(value, out var id) ? id : 0).ToList();
                    var model = dbContext.Models.FirstOrDefault(item => modelIds.Contains(item.Id) && item.ProjectId != null && (item.Flags & (int)ModelFlags.PrivateModel) == 0);
                    return model == null ? null : new ModelViewId(model.ProjectId, model.Id, GetStoredDefaultViewId(dbContext, model.Id));
                }, nameof(GetStoredDefaultProjectModelAndViewId));
            }
            return SqlDatabaseOperation.OperationWrapper(() => SqlDatabaseOperation.GetSafeOperation(ConnectionString), operation => GetStoredDefaultProjectModelAndViewId(operation.Connection, operation.Transaction, SessionManager.CurrentUserId), "GetStoredDefaultProjectModelAndViewId");
        }

        /// <summary>
        /// Remove events via SPF
        /// </summary>
        /// <param name="modelId">The id of the model to remove events from</param>
        /// <param name="writeToLogAction">If provided will be called instead of logging to the log file</param>
        /// <param name="eventIds">The event id list to remove. In case of null, all events are removed.</param>
        /// <returns>List of changed case ids</returns>
        public List<long> RemoveEvents(long modelId, List<long> eventIds = null, Action<string, ErrorCode> writeToLogAction = null)
        {
            return SqlDatabaseOperation.OperationWrapper(() => SqlDatabaseOperation.GetSafeOperation(ConnectionString), operation =>
            {

                ModelConfiguration modelConfiguration;
                operation.CheckModelCompatibilityVersionAndSupportOfModelDataChange(modelId, ImportMode.Events, out modelConfiguration);
                // Models whose events come from any external data source are rejected here, so the
                // data table branch in the overload below is reached only through other callers
                // that pass a configuration.
                if (modelConfiguration?.DataSource?.Events?.DataSourceType != null)
                {
                    throw UnsupportedOperation.Make($"Model (Id: {modelId}) has {modelConfiguration.DataSource.Events.DataSourceType} DataSource defined and does not support changes of cases or events");
                }

                // Change ModelId
                operation.ModelId = modelId;
                return RemoveEvents(operation, eventIds, writeToLogAction, modelConfiguration);
            }, "RemoveEvents");
        }

        /// <summary>
        /// Remove events via SPF with operation
        /// </summary>
        /// <param name="operation">Operation to use</param>
        /// <param name="writeToLogAction">If provided will be called instead of logging to the log file</param>
        /// <param name="eventIds">The event id list to remove. In case of null, all events are removed.</param>
        /// <returns>List of changed case ids</returns>
        public List<long> RemoveEvents(SqlDatabaseOperation operation, List<long> eventIds = null, Action<string, ErrorCode> writeToLogAction = null, ModelConfiguration modelConfiguration = null)
        {
            var model = GetModel(operation.ModelId, null, true);

            if (writeToLogAction == null)
            {
                writeToLogAction = (message, errorCode) =>
                {
                    ProgressHelper.AddMessage(message, ErrorCode.Info);
                };
            }

            writeToLogAction($"Remove events for model id={model.Id} started", ErrorCode.Info);
            writeToLogAction($"Number of events in model (before): {model.NEvents}", ErrorCode.Info);

            // For data table sources all rows of the integration table named "<model name> events"
            // are deleted, whatever eventIds holds, and no case ids are returned.
            if (modelConfiguration?.DataSource?.Events?.DataSourceType == Model.DataSourceTypes.DataTable)
            {
                writeToLogAction("Remove all events", ErrorCode.Info);

                var tableId = ((Integration.SqlCore)Integration).GetTableIdByName(model.ProjectId, $"{model.Name} events");
                if (tableId == null)
                {
                    // Without a matching integration table nothing is removed and no commit
                    // happens.
                    return null;
                }
                ((Integration.SqlCore)Integration).DeleteDataFromIntegrationTable(operation, tableId.Value);
                //Remove cached data
                RemoveCachedDataForModel(operation.ModelId, false);
                operation.OnModelChanged(operation.ModelId, SessionManager.CurrentUserId, false);
                operation.Commit(true);

                writeToLogAction($"Removing all events finished for model id={model.Id}", ErrorCode.Info);

                return null;
            }

            // list given but empty
            if (eventIds != null && !eventIds.Any())
            {
                writeToLogAction("Number of events to be removed: 0", ErrorCode.Info);
                return null;
            }

            List<long> modifiedCaseIds = null;
            operation.ExecuteDeadlockingAction(() =>
            {
                if (eventIds != null)
                {
                    writeToLogAction($"Number of events to be removed: {eventIds.Count}", ErrorCode.Info);
                    string table = null;
                    long numberOfDeletedEvents = 0;
                    SqlUtils.CopyIdsToTableVariable(eventIds, ref table, out SqlParameter[] parameters);
                    // Case ids are read before the deletes, because afterwards the events linking
                    // them are gone. The attribute table with suffix _1 is cleared first, then the
                    // events, and ROWCOUNT_BIG reports only the PA_EVENT delete.
                    var command = operation.CreateCommand(@"
-- PASQLCore RemoveEvents withIds
SELECT DISTINCT EVT_CASE_ID FROM PA_EVENT
WHERE 
  EVT_MODEL_ID = @modelId
  AND EVT_ID IN (SELECT * FROM " + table + @");

DELETE FROM PA_ATTRIBUTE_EVENT_" + operation.ModelId + @"_1
WHERE
  EA_EVENT_ID IN (SELECT * FROM " + table + @");

DELETE FROM PA_EVENT
WHERE 
  EVT_MODEL_ID = @modelId
  AND EVT_ID IN (SELECT * FROM " + table + @");

SELECT ROWCOUNT_BIG();
", CommandType.Text, timeout: 10000);
                    command.Parameters.AddRange(parameters);
                    command.Parameters.AddWithValue("@modelId", operation.ModelId);
                    command.ExecuteCancelableStackReader(reader =>
                    {
                        modifiedCaseIds = reader.GetInt64List();
                        if (reader.NextResult() && reader.Read())
                        {
                            numberOfDeletedEvents = reader.GetInt64();
                        }
                    });
                    writeToLogAction($"Number of events removed: {numberOfDeletedEvents}", ErrorCode.Info);
                    // Example: 100 ids requested and 92 rows deleted logs 8 not found; ids of
                    // other models count as not found.
                    writeToLogAction($"Number of events not found: {eventIds.Count - numberOfDeletedEvents}", ErrorCode.Info);
                }
                else
                {
                    writeToLogAction("Remove all events", ErrorCode.Info);
                    // Every per-model attribute event table is truncated before the event rows are
                    // deleted, which is faster than row deletes but is not fully logged.
                    var command = operation.CreateCommand(@"
-- PASQLCore RemoveEvents all
DECLARE @tableName SYSNAME, @dynamicSql NVARCHAR(MAX)
DECLARE TableNameCursor CURSOR FOR
  SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WITH (READUNCOMMITTED) WHERE TABLE_NAME LIKE 'PA[_]ATTRIBUTE[_]EVENT[_]" + operation.ModelId + @"[_]%'

OPEN TableNameCursor

FETCH NEXT FROM TableNameCursor INTO @tableName
WHILE @@FETCH_STATUS = 0
BEGIN
  SET @dynamicSql = 'TRUNCATE TABLE ' + @tableName;
  EXEC (@dynamicSql)
  FETCH NEXT FROM TableNameCursor INTO @tableName
END
CLOSE TableNameCursor
DEALLOCATE TableNameCursor

DELETE FROM PA_EVENT
WHERE 
  EVT_MODEL_ID = @modelId;

", CommandType.Text, timeout: 10000);
                    command.Parameters.AddWithValue("@modelId", operation.ModelId);
                    command.ExecuteNonQuery();
                }
            });

            // Drop cache tables
            operation.DeleteCacheTablesForModel(operation.ModelId);

            //Remove cached data
            RemoveCachedDataForModel(operation.ModelId, false);

            operation.OnModelChanged(operation.ModelId, SessionManager.CurrentUserId, false);
            // The removal is committed before the count is read again and before cleanup is
            // queued, so the cleanup step runs in its own transaction.
            operation.Commit(true);

            model = GetModel(operation.ModelId, null, true);
            writeToLogAction($"Number of events in model (after): {model.NEvents}", ErrorCode.Info);

            operation.ExecuteDeadlockingAction(() =>
            {
                // Activate cleanup
                SqlCommand command;
                if (eventIds == null)
                {
                    // After removing all events the subquery on PA_EVENT for this model may find
                    // no cases, so this branch can queue nothing.
                    command = operation.CreateCommand(SqlImportDatabaseOperation.GetVariationUpdateSql(SessionManager.CurrentOperationId, SessionManager.CurrentUserId, $@"
(SELECT DISTINCT EVT_CASE_ID AS CAS_ID FROM PA_EVENT WHERE EVT_MODEL_ID = @modelId) AS cleanupCases
", "CAS_ID"), CommandType.Text, timeout: 10000);
                }
                else if (modifiedCaseIds != null && modifiedCaseIds.Any())
                {
                    string table = null;
                    SqlUtils.CopyIdsToTableVariable(modifiedCaseIds, ref table, out SqlParameter[] parameters);
                    command = operation.CreateCommand(SqlImportDatabaseOperation.GetVariationUpdateSql(SessionManager.CurrentOperationId, SessionManager.CurrentUserId, table, "VALUE_1"), CommandType.Text, timeout: 10000);
                    command.Parameters.AddRange(parameters);
                }
                else { return; }

                command.Parameters.AddWithValue("@modelId", operation.ModelId);
                command.ExecuteCancelableNonQuery();
            });

            operation.Commit();

            // Null is returned when all events were removed; otherwise the list holds cases that
            // lost events, possibly empty.
            return modifiedCaseIds;
        }

        #endregion
        #endregion
    }
}
