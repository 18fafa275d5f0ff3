/*
 * Reads a model tree, runs scripts in a sandbox, records a user's default view, and resolves which
 * project, model and view ids a user should land on. GetModelViewFromDatabase loads models through
 * the metadata cache, then fills in views, attribute types and event types. It hides unpublished
 * views and reports, then hands everything to DropFileContainer. RunScript checks permissions,
 * runs the script, and calls the Script object's start and finish hooks, each in its own SQL
 * operation. GetCurrentIdsOrDefaultIds narrows the requested ids by permission, falls back to
 * stored defaults and then to the first readable model or project; it has a SQL Server path and a
 * context-based path with the same steps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Runtime.Caching;
using System.Threading;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Serialization;
using Selvano.ProcessAnalyzer.Common.Sql;
using static Selvano.ProcessAnalyzer.Common.Utils;
using Selvano.Utils;
using Selvano.Utils.Calc;
using Functions = Selvano.Utils.Functions;

namespace Selvano.ProcessAnalyzer.Common.Core
{
    public abstract partial class SqlCore : CoreInterface
    {
        /// <summary>
        /// Kinds of cache entry; only AnalysisResults is used here, cast to its underlying value 3
        /// as the cache type for brief report loads.
        /// </summary>
        public enum CacheTypes
        {
            ModelMetadata,
            Models,
            Filters,
            AnalysisResults,
            ScriptResults,
            DataTables
        }

        /// <summary>
        /// Builds the model dictionary in stages, each in a fresh operation: models, then views,
        /// then attribute types, then event types, then permission filtering and Initialize. Later
        /// stages only touch models added by the first stage.
        /// </summary>
        public override ModelViewDropFileContainer GetModelViewFromDatabase(ModelViewId ids, bool raw, CoreObject.GetModel getModel = CoreObject.GetModel.Reports, List<long> reportIds = null)
        {
            DebugTimer timer = new DebugTimer("GetModelViewFromDatabase");

            // Defaulted so DropFileContainer never gets a null report id list.
            if (reportIds == null)
                reportIds = new List<long>();

            Dictionary<long, Model> result = new Dictionary<long, Model>();

            bool visibleViewsOnly = getModel.HasFlag(CoreObject.GetModel.VisibleViewsOnly);
            bool visibleReportsOnly = getModel.HasFlag(CoreObject.GetModel.VisibleReportsOnly);

            // Nullable ToString gives an empty string when there is no current user.
            long? currentUserId = SessionManager.CurrentUserId;
            bool isGlobalAdmin = false;

            var parameters = new Dictionary<string, string>();

            //Temporary until we have Global Project
            parameters[Constants.PARAMETER_LOCAL_USER_ID] = currentUserId.ToString();

            using (var operation = CreateOperation())
            {
                // Global read permission, checked once, decides later whether views and reports
                // are filtered for this user.
                isGlobalAdmin = operation.SessionManager.UserHasGlobalPermission(new[] { PermissionType.Read });
            }

            var sqlWheres = "";
            if (ids != null && !ids.IsEmpty)
            {
                sqlWheres = ids.CreateSqlWheres("[1]");
            }

            // When neither report flag is set, nothing is added to result, so the later stages
            // find no models.
            if (getModel.HasFlag(CoreObject.GetModel.ReportsFull) || getModel.HasFlag(CoreObject.GetModel.ReportsBrief))
            {
                // Only brief loads go through the AnalysisResults cache type; full loads pass
                // null.
                long? cacheType = getModel.HasFlag(CoreObject.GetModel.ReportsBrief) ? (long?)CacheTypes.AnalysisResults : null;

                // The loader reads with ReportsFull even for brief requests, so a brief load gets
                // full report data from the database.
                var resultList = GetModelMetadataList(cacheType, sqlWheres, string.Empty, operation =>
                {
                    return Model.ReadModelsFromDatabase(operation, sqlWheres,
                            string.Empty, null, raw, string.Empty, CoreObject.GetModel.ReportsFull).ToList();
                });

                // All or nothing: models are added only if every entry has a ModelId and, when ids
                // names a model, every ModelId matches it. A single mismatch leaves result empty
                // and the method returns an empty container.
                if (resultList.All(r => r.ModelId.HasValue && ((!ids?.ModelId.HasValue ?? true) || r.ModelId.Value == ids.ModelId)))
                {
                    foreach (var m in resultList)
                        result.Add(m.ModelId.Value, m);
                }

                if (result.Count == 0)
                {
                    return new ModelViewDropFileContainer();
                }
            }

            using (var operation = CreateOperation())
            {
                string modelIdsTempTable = null, initTemporaryTableSql = "", finalizeTemporaryTableSql = "";
                // Writes the loaded model ids into a temporary table and yields the SQL to create
                // and drop it. The join below then limits views to models already in result.
                Common.Sql.SqlUtils.CopyIdsToTemporaryTable(result.Select(kv => kv.Key), ref modelIdsTempTable, out SqlParameter[] sqlParameters, ref initTemporaryTableSql, ref finalizeTemporaryTableSql);

                View.ReadViewsFromDatabase(operation, sqlWheres,
                        view =>
                        {
                            // Views are attached to their owning model by ModelId; this relies on
                            // the join above returning only views of loaded models.
                            result[view.ModelId.GetValueOrDefault()].Views.Add(view);
                        },
                        modelId => GetObjectNameCache(operation, modelId),
                        parameters,
                        $@"
INNER JOIN {modelIdsTempTable}
  ON VIE_MODEL_ID = {modelIdsTempTable}.VALUE_1",
                        initTemporaryTableSql, finalizeTemporaryTableSql, sqlParameters);
            }

            // With IncludeAttributeTypes and a ViewId, every model gets the attribute types of
            // that one view; otherwise each model gets its own model-wide types.
            long? includeAttributeTypesForFilterId = getModel.HasFlag(CoreObject.GetModel.IncludeAttributeTypes) ? ids?.ViewId : null;

            using (var operation = CreateOperation())
            {
                var resultList = result.Values.ToArray();

                Array.ForEach(resultList, model =>
                {
                    model.AttributeTypes = includeAttributeTypesForFilterId.HasValue
                        ? operation.GetAttributeTypesForView(includeAttributeTypesForFilterId.Value, parameters, ObjectCache)
                        : operation.GetAttributeTypesForModel(model.Id, parameters, ObjectCache);
                });
            }

            long? includeEventTypesForFilterId = getModel.HasFlag(CoreObject.GetModel.IncludeEventTypes) ? ids?.ViewId : null;

            using (SqlDatabaseOperationBase operation = CreateOperation())
            {
                {
                    foreach (Model model in result.Values)
                    {
                        // includeEventTypesForFilterId is null whenever the IncludeEventTypes flag
                        // is absent or ids has no ViewId, and is then passed on as null. A value of
                        // -1 means no view filter, so event types are read for
                        // the whole model.
                        ModelViewId eventTypeViewIds = model.ModelViewId.ReplaceViewId(includeEventTypesForFilterId != -1 ? includeEventTypesForFilterId : null);//Notice replacing filterId!!
                        // Event types are read per model through GetActivitiesCoreSpecific with
                        // the same parameters dictionary.
                        model.EventTypes = GetActivitiesCoreSpecific(eventTypeViewIds, parameters);
                    }
                }
            }

            // This flag skips all view and report filtering, even for non-admins.
            bool viewsWithoutPermissionCheck = getModel.HasFlag(CoreObject.GetModel.ViewsWithoutPermissionCheck);

            foreach (Model m in result.Values)
            {
                if (!viewsWithoutPermissionCheck)
                {
                    if (m.Views != null)
                    {
                        // Global admins see everything unless the caller asked for visible views
                        // only; everyone else keeps published, all-content or self-created views.
                        if (!isGlobalAdmin || visibleViewsOnly)
                        {
                            m.Views = m.Views.Where(view => view.PublishMode == PublishMode.Published ||
                                                            view.PublishMode == PublishMode.AllConent ||
                                                            view.CreatedByUserId == currentUserId).ToList();
                        }
                    }

                    if (m.Reports != null)
                    {
                        if (!isGlobalAdmin || visibleReportsOnly)
                        {
                            m.Reports = m.Reports.Where(report =>
                                report.PublishMode == PublishMode.Published ||
                                report.PublishMode == PublishMode.AllConent ||
                                report.CreatedByUserId == currentUserId).ToList();
                        }
                    }
                }
                // Initialize runs for every model whether or not filtering happened.
                m.Initialize(this);
            }

            // c carries the requested ModelId into the timer checks only when
            // ModelsAndDropFileContent is set.
            var c = getModel.HasFlag(CoreObject.GetModel.ModelsAndDropFileContent) ? ids?.ModelId : null;

            timer.Check("GetModelViewFromDatabase and DropFileContainer start", true, c);

            var dropFileContainer = DropFileContainer.GetDropFileContainer(ids, raw, getModel, reportIds, result, this);

            timer.Check("GetModelViewFromDatabase total time", true, c);

            return dropFileContainer;
        }

        /// <summary>
        /// Permission check, start hook, sandbox run, analysis build, optional background hand-off,
        /// finish hook, in that order.
        /// </summary>
        public EtlReportIdContainer RunScript(string script, Script scriptObject, ModelViewId contextIds, IDictionary<string, string> parameters)
        {
            DebugTimer timer = new DebugTimer("RunScript");
            parameters = Functions.GetSafeParameters(parameters);

            // The broadest context given decides the check. A model with a project needs Read and
            // EditData on the model and also sets TargetModelId. A project alone needs those on
            // the project. Anything else needs global EditData.
            if (contextIds != null && contextIds.ProjectId != null && contextIds.ModelId != null)
            {
                SessionManager.CheckUserPermissionForModel(new[] { PermissionType.Read, PermissionType.EditData }, contextIds.ModelId.Value);
                // Invariant culture keeps the id free of locale digit grouping when the script
                // reads it back.
                parameters["TargetModelId"] = contextIds.ModelId.Value.ToString(CultureInfo.InvariantCulture);
            }
            else if (contextIds != null && contextIds.ProjectId != null)
            {
                SessionManager.CheckUserPermissionForProject(new[] { PermissionType.Read, PermissionType.EditData }, contextIds.ProjectId.Value);
            }
            else
            {
                //This is used from etl tests, not ok in real environments
                SessionManager.CheckGlobalUserPermission(new[] { PermissionType.EditData });
            }

            var sandboxScriptObject = new SandboxScript(this, scriptObject, contextIds);

            // The start hook runs before the script, with the sandbox's StartTime, in a separate
            // operation from the script itself.
            if (scriptObject != null)
            {
                SqlDatabaseOperation.OperationWrapper(() => new SqlDatabaseOperation(ConnectionString, true)
                {
                    SessionManager = SessionManager
                },
                    operation =>
                    {
                        scriptObject.OnScriptRunStarted(operation, sandboxScriptObject.StartTime, parameters);
                    }, "RunScript (RunStarted)");
            }

            sandboxScriptObject.RunScript(script, parameters);

            // Falls back to "<unknown>" when there is no current user object.
            EtlAnalysis etlAnalysis = GetEtlAnalysis(sandboxScriptObject, contextIds, script, parameters, timer, SessionManager.CurrentUserId, SessionManager.CurrentUser?.Name ?? "<unknown>", SessionManager.CurrentOperationId);

            // When the script handed work to a background worker, this thread blocks on the event
            // with no timeout. It reads the operation and session ids the worker reports through
            // the callback, then puts them in the result.
            if (sandboxScriptObject.BackgroundWorker != null)
            {
                long? operationId = null;
                string sessionId = "";
                var manualResetEvent = new ManualResetEvent(initialState: false);
                sandboxScriptObject.BackgroundWorker.Start(
                    new Tuple<Action<long?, string>, ManualResetEvent>((opeId, sesId) =>
                    {
                        operationId = opeId;
                        sessionId = sesId;
                    }, manualResetEvent));
                manualResetEvent.WaitOne();

                etlAnalysis.Result["MessageText"] = $"Script execution continues in background. OperationId: {operationId}";
                etlAnalysis.Result["BackgroundOperationId"] = operationId.ToString();
                etlAnalysis.Result["BackgroundSesssionId"] = sessionId;
            }

            EtlReportIdContainer reportIdContainer = new EtlReportIdContainer(sandboxScriptObject.ModelImportContext,
                etlAnalysis
                );

            // The finish hook is skipped when work continues in the background, because the
            // analysis then only describes the hand-off.
            if (scriptObject != null && sandboxScriptObject.BackgroundWorker == null && etlAnalysis != null)
            {
                SqlDatabaseOperation.OperationWrapper(() => new SqlDatabaseOperation(ConnectionString, true)
                {
                    SessionManager = SessionManager
                },
                        operation =>
                        {
                            scriptObject.OnScriptRunFinished(operation, etlAnalysis, parameters);
                        }, "RunScript (RunFinished)");
            }

            return reportIdContainer;
        }

        /// <summary>
        /// Stores the user's default ids and bumps analysis counters for the report, model and
        /// view, all in one writable operation committed together.
        /// </summary>
        public override void SetUserDefaultViewCore(ModelViewId ids, string reportName)
        {
            // No user means nothing is stored and no counter changes.
            if (SessionManager?.CurrentUser == null)
                return;

            int userId = SessionManager.CurrentUserId;

            //Store default ids and increment analyses numbers
            using (var operation = CreateWritableOperation())
            {
                string sqlCommand = "";

                // -1 stays when no report matches. The @reportId parameter is still added, but no
                // statement uses it then.
                int reportId = -1;
                // A report is looked up by name within the given ids; the ambiguity flag is not
                // used here.
                var report = operation.GetSimpleReportsByNameInView(reportName, ids, true, out bool ambigious, true);

                if (report != null)
                {
                    reportId = (int)report.Id;
                    sqlCommand += @"
UPDATE 
PA_REPORT
SET 
REP_NUM_ANALYSES = COALESCE(REP_NUM_ANALYSES, 0) + 1
WHERE 
REP_ID = @reportId
";
                }

                // The default view is written in the same transaction before the counter batch, so
                // Commit saves both or neither.
                operation.SetUserDefaultView(userId, ids);

                // COALESCE makes a NULL counter start at 0, so its first analysis stores 1.
                sqlCommand += @"
UPDATE 
PA_MODEL
SET 
MOD_NUM_ANALYSES = COALESCE(MOD_NUM_ANALYSES, 0) + 1
WHERE 
MOD_ID = @modelId
";

                if (ids.ViewId.HasValue)
                {
                    sqlCommand += @"
UPDATE 
PA_VIEW
SET 
VIE_NUM_ANALYSES = COALESCE(VIE_NUM_ANALYSES, 0) + 1
WHERE 
VIE_ID = @viewId
";
                }

                SqlCommand command = operation.CreateCommand(sqlCommand, CommandType.Text);

                if (ids.ViewId.HasValue)
                {
                    command.Parameters.Add(new SqlParameter("@viewId", SqlDbType.BigInt) { Value = ids.ViewId.Value });
                }

                // ids.ModelId must have a value; Value throws on a null model id.
                command.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = ids.ModelId.Value });
                command.Parameters.Add(new SqlParameter("@reportId", SqlDbType.BigInt) { Value = reportId });

                command.ExecuteNonQuery();

                operation.Commit();
            }
        }

        /// <summary>
        /// Resolves ids in stages. First the request is narrowed by permission, then stored
        /// defaults fill gaps, then a final permission check. Last resort is the first readable
        /// model, else the first readable project, else null.
        /// </summary>
        public override ModelViewId GetCurrentIdsOrDefaultIds(ModelViewId ids)
        {
            // Other metadata database providers go through the context-based twin below.
            if (!IsSqlServerMetadataDatabase) return GetCurrentIdsOrDefaultIdsFromContext(ids);
            try
            {
                bool userHasAccessToDeletedModels = SessionManager.UserHasAccessToDeletedModels();

                using (SqlDatabaseOperation operation = SqlDatabaseOperation.GetSafeOperation(ConnectionString))
                {
                    //If certain model or project is selected make sure user has permission to view it
                    if (ids != null && ids.ModelId != null && ids.ModelId != 0)
                    {
                        // With a model and a readable project, the ids survive only if the model
                        // has an accessible compatibility version and is not deleted, unless
                        // deleted models are visible to this user. Otherwise they shrink to the
                        // project alone.
                        if (ids.ProjectId != null && ids.ProjectId != 0 &&
                        SessionManager.UserHasPermissionForProject(new[] { PermissionType.Read }, ids.ProjectId.Value))
                        {
                            if (operation.HasAccessibleModelCompatibilityVersion(ids.ModelId.Value) &&
                                (userHasAccessToDeletedModels ||
                                 !operation.IsDeletedModel(ids.ModelId.Value)))
                            {
                                //OK
                            }
                            else if (ids.ProjectId != null)
                            {
                                //Projectin pointterina, anna oikeutta
                                ids = ModelViewId.CreateForProject(ids.ProjectId.Value);
                            }
                        }
                        else if (ids.ProjectId != null)
                        {
                            // A model with project id 0 or an unreadable project is dropped
                            // entirely. A model with no project id passes through unchanged.
                            ids = null;
                        }
                    }

                    var storedIds = GetStoredDefaultProjectModelAndViewId();
                    bool modelFoundInProject = false;

                    if (ids?.ProjectId != null && ids.ProjectId != 0)
                    {
                        //Project is defined so we redefine model based on that, and override any viewId
                        if ((ids.ModelId == null || ids.ModelId == 0))
                        {
                            // When the stored default is already in this project, this step is
                            // skipped and the stored model is used below instead of the first one
                            // found.
                            if (
                                storedIds?.ProjectId != ids.ProjectId)
                            {
                                if (!SessionManager.UserHasPermissionForProject(new[] { PermissionType.Read }, ids.ProjectId.Value))
                                {
                                    // An unreadable project yields empty ids rather than null.
                                    return new ModelViewId();
                                }

                                //dynamically finds first possible model in project
                                ids = GetFirstAccessibleModelIdInProject(ids.ProjectId) ??
                                      ModelViewId.CreateForProject(ids.ProjectId);

                                // A project with no accessible model is returned as project-only
                                // ids.
                                if (ids.ModelId == null)
                                    return ids;

                                modelFoundInProject = true;
                            }
                        }
                    }

                    //Fall back to stored defaults (cookies and stuff)
                    if (!modelFoundInProject && storedIds?.ModelId != null && storedIds.ModelId != 0)
                    {
                        // An explicitly requested model that differs from the stored one wins over
                        // the stored defaults.
                        if (ids?.ModelId != null && ids.ModelId != 0 && ids.ModelId != storedIds.ModelId)
                        {
                            //Nothing to update
                        }
                        else if (ids != null && ids.ViewId == 0)
                        {
                            // ViewId 0 asks for the stored model's default ids rather than the
                            // stored view.
                            ids = GetDefaultIdsForModel(operation.Connection, operation.Transaction, storedIds.ModelId.Value);
                        }
                        else
                        {
                            // Example: request project 5 with no model, stored project 5, model
                            // 12, view 3. The project step is skipped, ids becomes project 5,
                            // model 12 with no view, and the final check asks
                            // GetDefaultIdsForModel for model 12.
                            ids = storedIds;
                            ids.ViewId = null; //Dangerous combination (takes the latest view).
                        }
                    }
                }

                //Last assure: user must have permission to selected
                if (ids?.ProjectId != null)
                {
                    // The first operation is already disposed here, so the default-view lookup
                    // below opens its own.
                    if (SessionManager.UserHasPermissionForProject(new[] { PermissionType.Read }, ids.ProjectId.Value))
                    {
                        if (ids.ModelId != null &&
                            ids.ModelId != 0 && HasAccessibleModelCompatibilityVersion(ids.ModelId.Value))
                        {
                            //Add viewId for base ModelId if it is not There
                            if (ids.ViewId == null || ids.ViewId == 0)
                            {
                                using (SqlDatabaseOperation operation2 = SqlDatabaseOperation.GetSafeOperation(ConnectionString))
                                {
                                    return GetDefaultIdsForModel(operation2.Connection, operation2.Transaction, ids.ModelId.Value, false);
                                }
                            }

                            return ids;
                        }
                    }
                }

                // Reached when the ids are null, have no readable project, or have no usable
                // model.
                var modelIds = GetModelIdsWithPermissions(new[] { PermissionType.Read });

                if (!modelIds.Any())
                {
                    List<long> projectIds = GetProjectIdsWithPermissions(new[] { PermissionType.Read });

                    if (!projectIds.Any())
                    {
                        return null;
                    }

                    // With no readable model, the first readable project is returned without a
                    // model or view.
                    long? projectId = projectIds.First();
                    return new ModelViewId(projectId, null, null);
                }
                else
                {
                    using (SqlDatabaseOperation operation = SqlDatabaseOperation.GetSafeOperation(ConnectionString))
                    {
                        return GetDefaultIdsForModel(operation.Connection, operation.Transaction, modelIds.First());
                    }
                }
            }
            catch (FaultException<UnauthorizedAccess>)
            {
                // Any UnauthorizedAccess fault in the steps above yields null instead of
                // propagating.
                return null;
            }
        }

        /// <summary>
        /// <see cref="GetCurrentIdsOrDefaultIds"/> on the metadata databases of the other providers: the same steps, read through the
        /// metadata database context.
        /// </summary>
        private ModelViewId GetCurrentIdsOrDefaultIdsFromContext(ModelViewId ids)
        {
            // Same steps as the SQL Server path; the deleted-model check runs through PaContext,
            // and GetDefaultIdsForModel needs no explicit connection.
            try
            {
                bool userHasAccessToDeletedModels = SessionManager.UserHasAccessToDeletedModels();

                //If certain model or project is selected make sure user has permission to view it
                if (ids != null && ids.ModelId != null && ids.ModelId != 0)
                {
                    var modelId = ids.ModelId.Value;
                    if (ids.ProjectId != null && ids.ProjectId != 0 &&
                        SessionManager.UserHasPermissionForProject(new[] { PermissionType.Read }, ids.ProjectId.Value))
                    {
                        // Short-circuiting means the deleted-model query runs only when the model
                        // is compatible and the user cannot see deleted models.
                        if (!HasAccessibleModelCompatibilityVersion(modelId) ||
                            (!userHasAccessToDeletedModels && Common.Sql.Entities.PaContext.OperationWrapper(ConnectionString, dbContext => dbContext.IsDeletedModel(modelId), nameof(GetCurrentIdsOrDefaultIds))))
                        {
                            ids = ModelViewId.CreateForProject(ids.ProjectId.Value);
                        }
                    }
                    else if (ids.ProjectId != null)
                    {
                        ids = null;
                    }
                }

                var storedIds = GetStoredDefaultProjectModelAndViewId();
                bool modelFoundInProject = false;

                //Project is defined so we redefine model based on that, and override any viewId
                if (ids?.ProjectId != null && ids.ProjectId != 0 && (ids.ModelId == null || ids.ModelId == 0) && storedIds?.ProjectId != ids.ProjectId)
                {
                    if (!SessionManager.UserHasPermissionForProject(new[] { PermissionType.Read }, ids.ProjectId.Value))
                    {
                        return new ModelViewId();
                    }

                    //dynamically finds first possible model in project
                    ids = GetFirstAccessibleModelIdInProject(ids.ProjectId) ?? ModelViewId.CreateForProject(ids.ProjectId);
                    if (ids.ModelId == null)
                        return ids;
                    modelFoundInProject = true;
                }

                //Fall back to stored defaults
                if (!modelFoundInProject && storedIds?.ModelId != null && storedIds.ModelId != 0 &&
                    !(ids?.ModelId != null && ids.ModelId != 0 && ids.ModelId != storedIds.ModelId))
                {
                    if (ids != null && ids.ViewId == 0)
                    {
                        ids = GetDefaultIdsForModel(storedIds.ModelId.Value);
                    }
                    else
                    {
                        ids = storedIds;
                        // Like the SQL Server path, the stored view is cleared so the final step
                        // picks the model's default view.
                        ids.ViewId = null;
                    }
                }

                //Last assure: user must have permission to selected
                if (ids?.ProjectId != null && SessionManager.UserHasPermissionForProject(new[] { PermissionType.Read }, ids.ProjectId.Value) &&
                    ids.ModelId != null && ids.ModelId != 0 && HasAccessibleModelCompatibilityVersion(ids.ModelId.Value))
                {
                    //Add viewId for base ModelId if it is not There
                    return ids.ViewId == null || ids.ViewId == 0 ? GetDefaultIdsForModel(ids.ModelId.Value, false) : ids;
                }

                // Same fallback order as the SQL Server path: first readable model, else first
                // readable project, else null.
                var modelIds = GetModelIdsWithPermissions(new[] { PermissionType.Read });
                if (!modelIds.Any())
                {
                    var projectIds = GetProjectIdsWithPermissions(new[] { PermissionType.Read });
                    return projectIds.Any() ? new ModelViewId(projectIds.First(), null, null) : null;
                }
                return GetDefaultIdsForModel(modelIds.First());
            }
            catch (FaultException<UnauthorizedAccess>)
            {
                return null;
            }
        }
    }
}
