using System;
using System.Data;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Serialization;
using Selvano.ProcessAnalyzer.Common.Integration;
using Selvano.Utils;
using SqlDatabaseOperation = Selvano.ProcessAnalyzer.Common.Sql.SqlDatabaseOperation;
using Functions = Selvano.Utils.Functions;

namespace Selvano.ProcessAnalyzer.Common.Core
{
    /// <summary>
    /// <para>Base class for providing ProcessAnalyzer server core interface utilizing SQL server. CoreService implementation uses this as base class.</para>
    /// <para>In general the user calling the methods is checked to have required permissions. The server methods taking model, view id, project id or report id
    /// as parameters are checked to user have access to those models, views or reports respectively. Additionally the CoreService is checked to have required roles
    /// for calling the methods depending on the functions. These checks can be disabled with custom parameter for callers with admin rights. Callers not having
    /// suitable role will get either silently an empty list as a method result or exceptions are thrown.
    /// </para>
    /// </summary>
    public abstract partial class SqlCore : CoreInterface
    {
        // GetReports
        //
        IEnumerable<Report> GetReports(IEnumerable<long> reportIds, SqlConnection connection, SqlTransaction transaction = null,
            IDictionary<string, string> parameters = null)
        {
            // An empty id list returns at once, because the statement would otherwise contain "IN
            // ()", which SQL Server rejects.
            if (!reportIds.Any()) return Enumerable.Empty<Report>();

            // The ids are longs, so the joined text holds only digits, minus signs and commas.
            // Example: ids 3 and 8 give "3,8" and the filter "(REP_ID IN (3,8))".
            var inPart = string.Join(",", reportIds);

            var whereSql = string.Format("(REP_ID IN ({0}))", inPart);

            var command = SqlUtils.CreateCommand(connection, transaction, GetReportRetrievalSql(whereSql, parameters), System.Data.CommandType.Text);

            Dictionary<long, Report> reports = new Dictionary<long, Report>();
            var modelIds = new HashSet<long>();

            // The command returns two result sets, report rows first and then setting rows, which
            // are read in that order.
            using (var reader = command.ExecuteStackReader())
            {
                while (reader.Read())
                {
                    var report = Report.CreateFromDatabase(this, reader);
                    modelIds.Add(report.ModelId);
                    // Keying by report id collapses duplicate rows and duplicate ids in the
                    // request into one Report each.
                    reports[report.Id] = report;
                }

                // Move to settings result set
                reader.NextResult();

                while (reader.Read())
                {
                    // Setting rows whose first column is null are skipped, so a report without
                    // settings can still produce a row here.
                    if (!reader.IsDbNull())
                    {
                        var reportId = reader.GetInt64();
                        var settingName = reader.GetString();
                        var settingValue = reader.GetString();

                        // A setting row is attached by indexing the dictionary, so a setting whose
                        // report id was not in the first result set throws KeyNotFoundException.
                        reports[reportId].AddSetting(settingName, settingValue);
                    }
                }
            }

            // Permissions are checked after reading, once per distinct model because of the
            // HashSet. A single model the user cannot access makes the whole call throw, so no
            // partial list is returned.
            modelIds.Each(item => SessionManager.CheckUserPermissionForModel(new[] { PermissionType.AccessModelOperational }, item));

            return reports.Values;
        }

        /// <summary>
        /// <para>To save the Report/bookmark configuration mainly for external applications report sheets. This will also update the AccessTime for the report.</para>
        /// </summary>
        /// <param name="report"></param>
        /// <param name="parameters">Unused currently</param>
        /// <returns>Report Id</returns>
        public long SetReport(Report report, IDictionary<string, string> parameters = null)
        {
            // The work is committed only after SetReport returns, so any exception from the
            // permission check, create or update leaves nothing committed.
            return SqlDatabaseOperation.OperationWrapper(ConnectionString, true, operation =>
            {
                long result = SetReport(report, operation);
                operation.Commit();
                return result;
            }, "SetReport");
        }

        /// <summary>
        /// <see cref="SuperClientCore.SetReport"/>
        /// </summary>
        public long SetReport(Report report, SqlDatabaseOperation operation)
        {
            // The permission check comes before the publish mode check and before any database
            // write.
            SessionManager.CheckUserPermissionForModel(new[] { PermissionType.AccessModelOperational }, report.ModelId);

            // Bookmarks holding data this server version cannot represent are refused, not saved
            // with that data dropped.
            if (report.PublishMode == PublishMode.UnsupportedByServerVersion)
            {
                throw UnsupportedOperation.Make("Unable to persist the bookmark that contains information unsupported by the used server version.");
            }

            // Reports not yet stored go through CreateReport, and the returned id is written back
            // to the report so callers can see it.
            if (!report.IsInDatabase)
            {
                report.Id = CreateReport(report, operation);
                return report.Id;
            }

            var command = SqlUtils.CreateCommand(operation.Connection, operation.Transaction, null, System.Data.CommandType.Text);

            // The three statements keep VIE_NUM_REPORTS in step when a report moves between views.
            // The old view is decremented first, while the subquery can still read the old
            // REP_VIEW_ID. The report row is updated next and the new view is incremented last. If
            // the report UPDATE ran first, the subquery would return the new view and the
            // decrement would hit the wrong row. Example: moving report 12 from view 5 to view 7
            // gives view 5 one less and view 7 one more, and saving it unchanged in view 5 nets to
            // zero.
            var sql = string.Format(@"
UPDATE {2}
SET
  VIE_NUM_REPORTS = VIE_NUM_REPORTS - 1
WHERE
  VIE_ID = (SELECT REP_VIEW_ID FROM {0} WHERE REP_ID = @reportId);

UPDATE {0}
SET 
  REP_VIEW_ID = @viewId,
  REP_NAME = @name, 
  REP_SHEET_NAME = @sheetName,
  REP_PUBLISH_MODE = @publishMode,
  REP_DESCRIPTION = @description,
  REP_LAST_MODIFIED_BY = @userId,
  REP_LAST_MODIFIED_DATE = @lastModifiedDate
WHERE 
  REP_ID = @reportId;

UPDATE {2}
SET
  VIE_NUM_REPORTS = VIE_NUM_REPORTS + 1
WHERE
  VIE_ID = @viewId;

{1}
", "PA_REPORT",
       SqlUtils.GetReportSettingInserts(report.ModelId, command, report.Settings, true), 
       "PA_VIEW");

            command.CommandText = sql;
            command.Parameters.Add(new SqlParameter("@reportId", SqlDbType.BigInt) { Value = report.Id });
            // A null ViewId is sent as DBNull, so the last UPDATE then matches no view row and no
            // counter is incremented.
            command.Parameters.AddWithValue("@viewId", (object)report.ViewId ?? DBNull.Value);
            command.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar) { Value = report.Name });
            command.Parameters.AddWithValue("@sheetName", report.SheetName != null ? report.SheetName : (object)DBNull.Value);
            command.Parameters.AddWithValue("@description", report.Description != null ? report.Description : (object)DBNull.Value);
            command.Parameters.Add(new SqlParameter("@publishMode", SqlDbType.Int) { Value = (int)report.PublishMode });
            command.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = SessionManager.CurrentUserId });
            // The modification time is the server's local time, not UTC.
            command.Parameters.Add(new SqlParameter("@lastModifiedDate", SqlDbType.DateTime) { Value = DateTime.Now });

            command.ExecuteNonQuery();

            return report.Id;
        }

        /// <summary>
        /// Create report with SqlDatabaseOperation instance.
        /// </summary>
        /// <param name="report"></param>
        /// <param name="operation"></param>
        /// <returns></returns>
        public long CreateReport(Report report, SqlDatabaseOperation operation)
        {
            // Set user id if not set
            if (report.CreatedByUserId == 0)
            {
                // Zero means "not set", so a user id supplied by the caller is kept.
                report.CreatedByUserId = SessionManager.CurrentUserId;
            }

            if (report.LastModifiedByUserId == 0)
            {
                report.LastModifiedByUserId = SessionManager.CurrentUserId;
            }

            var reportId = operation.CreateReport(report.ModelViewId, report.CreatedByUserId, report.LastModifiedByUserId,
                report.PublishMode, report.Name, report.SheetName, report.Description, report.Settings ?? new Dictionary<string, string>());

            // report id is the one generated for the new report query
            GetReport(reportId, operation.Connection, operation.Transaction, new Dictionary<string, string>
                {
                    { "IncludeHiddenReports", true.ToString(CultureInfo.InvariantCulture) }
                });

            // The GetReport call above reads the new row back inside the same transaction, with
            // hidden reports included. Its permission checks therefore run before the id is
            // returned, and a failure there throws before the caller commits.
            return reportId;
        }

        private long SaveAutomaticReport(ModelViewId ids, IDictionary<string, string> parameters)
        {
            SessionManager.CheckUserPermissionForModel(new[] { PermissionType.AccessModelOperational }, ids);

            // Automatic reports get a generated name and are always stored as Hidden with an empty
            // description.
            var name = Report.CreateAutomaticName();
            var settings = AnalysisSettings.Factory.CreateFrom(parameters);
            var sheetName = settings.SheetName;
            return SqlDatabaseOperation.OperationWrapper(ConnectionString, true, operation =>
            {
                var userId = SessionManager.CurrentUserId;
                // Always non report
                long reportId = operation.CreateReport(ids, userId, userId, PublishMode.Hidden, name, sheetName, "", parameters ?? new Dictionary<string, string>());
                operation.Commit();
                // This reads back after the commit, so no transaction is passed.
                GetReport(reportId, operation.Connection, null, null);
                return reportId;
            }, "SaveAutomaticReport");
        }
        #region Report delete/get functions

        /// <summary>
        /// <see cref="CoreInterface.DeleteReports"/>
        /// </summary>
        /// <param name="reportIds"></param>
        /// <param name="parameters"></param>
        public void DeleteReports(IEnumerable<long> reportIds, IDictionary<string, string> parameters = null)
        {
            using (new DebugTimer())
            {
                SqlDatabaseOperation.OperationWrapper(ConnectionString, true, operation =>
                {
                    // Must make sure the reports can be handled (user can access the report)
                    GetReports(reportIds, operation.Connection, operation.Transaction, new Dictionary<string, string>
                    {
                        { "IncludeHiddenReports", true.ToString(CultureInfo.InvariantCulture) }
                    }).ToList();

                    // The GetReports call above is enumerated with ToList so that its permission
                    // checks run before anything is deleted. If any report is not accessible, it
                    // throws and the delete is never committed.
                    operation.DeleteReports(reportIds);

                    operation.Commit();
                }, "DeleteReports");

            }
        }
        #endregion
        #region Model delete/creation/settings modification functions

        /// <summary>
        /// <see cref="CoreInterface.SetModel(CoreObject.Model, IDictionary&lt;string, string&gt;)"/>
        /// </summary>
        /// <param name="model"></param>
        /// <param name="parameters"></param>
        public void SetModel(Model model, IDictionary<string, string> parameters)
        {
            // A null model is ignored without error.
            if (model == null) return;


            SqlDatabaseOperation.OperationWrapper(() => new SqlDatabaseOperation(ConnectionString, model.Id) { SessionManager = this.SessionManager }, (operation) =>
            {
                // Empty model name not supported (required by UI)
                if (String.IsNullOrEmpty(model.Name))
                {
                    throw UnsupportedOperation.Make("Empty model name is not supported");
                }

                Model verificationModel;

                // Model id of zero indicates caller wants to create a new model object and create backing database for storing data.
                if(model.Id == 0)
                {
                    // Creating a model needs the create permission, checked without any model
                    // context.
                    SessionManager.CheckUserPermissionForModel(new[] { PermissionType.CreateModelAndUploadData }, (ModelViewId)null);

                    // A ProjectId of zero means no project is given.
                    var projectId = model.ProjectId == 0 ? (long?)null : model.ProjectId;

                    var createIds = CreateEmptyModel(operation, model.Name, projectId, null, null, model.ConfigurationJson);
                    // .Value throws if the creation returned no model id.
                    var modelId = createIds.ModelId.Value;
                    // If zero model id returned, caller did not have required permissions (devel project not specified)
                    if (modelId == 0)
                    {
                        throw UnauthorizedAccess.Make();
                    }
                    
                    // Query newly created model so that GetModels is used and the result is similar to as if it were queried using ModelCollection query.
                    verificationModel = GetModels(operation, new[] { modelId }).FirstOrDefault();
                    
                    // If right user could not query the created mode -> no need to continue, will throw exception now
                    if (verificationModel == null) throw UnauthorizedAccess.Make();
                    
                    // Set modelid and other information which can be used by the Save operation
                    model.ModelId = model.Id = verificationModel.Id;
                    model.ProjectId = verificationModel.ProjectId;
                    // The new model's default view comes from the creation result, not from the
                    // query that verified it.
                    model.DefaultViewId = createIds.ViewId;
                } 
                else 
                {
                    // Updating an existing model needs Admin permission on that model, and its
                    // compatibility version is checked before it is read.
                    SessionManager.CheckUserPermissionForModel(new[] { PermissionType.Admin }, model.Id);
                	operation.CheckModelCompatibilityVersion(model.Id);
                    verificationModel = GetModels(operation, new[] { model.Id }, null, true).FirstOrDefault();
                    // If right user could not query the specified mode -> not found to caller
                    if (verificationModel == null) throw UnauthorizedAccess.Make();
                }

                // Cache needs to be cleared also if model.IsDeleted status was changed as the GetModels filter has been changed.
                if (operation.SetModel(model, verificationModel, SessionManager.CurrentUserId, parameters, (Integration.SqlCore)Integration) || verificationModel.IsDeleted != model.IsDeleted)
                {
                    ResetModelCache(model.Id);
                }

				operation.Commit();
                return;

            }, "SetModel");
#if SQLCORE_OLDER_RUNSCRIPT // older RunScript generation; RunScript(long, ...) calls the one in SqlCore.ModelViewAndDefaultIds.cs, which builds
        }


        /// <summary>
        /// <para>Runs the given script</para>
        /// </summary>
        /// <param name="script">Text to run</param>
        /// <param name="contextIds">Context (view id/model id can be acquired) within which to run the script are passed in this</param>
        /// <param name="parameters">Parameters given as input, the Server internal logger will be accessible as well if 'LogInternal' parameter is defined (as bool).</param>
        /// <returns>Container holding the script run analysis.</returns>
        EtlReportIdContainer RunScript(string script, ModelViewId contextIds, IDictionary<string, string> parameters, Script scriptObject = null)
        {
            using (var timer = new DebugTimer())
            {
                return CreateImplicitOperationIfNeeded(() =>
                {
                    EtlAnalysis analysis;

                    // Precomputed sandbox data skips the sandbox process entirely, and no script
                    // file path or run log is produced.
                    if (scriptObject != null && scriptObject.SandboxDataObject != null)
                    {
                        analysis = scriptObject.SandboxDataObject.RunScript();
                        return new EtlReportIdContainer(0, operationId: null, etlAnalysis: analysis);
                    }

                    var guid = Guid.NewGuid().ToString("N");
                    // The "N" format gives 32 hex digits with no dashes, so each run gets a unique
                    // script file name in the application base directory.
                    var scriptPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Functions.SanitizeFileName(guid) + ".pascript.py");

                    var sandboxScript = new SandboxScript()
                    {
                        Id = scriptObject != null ? scriptObject.Id : -1,
                        ScriptName = scriptObject != null ? scriptObject.Name : guid + ".pascript.py",
                        LastModifiedDate = scriptObject != null ? scriptObject.LastModifiedDate : DateTime.Now,
                        ScriptText = script,
                        ScriptTextPath = scriptPath,
                    };

				    var translator = Translator.GetTranslator(parameters);

				    using (var ipcThread = new SandboxScriptCommunicationHandler())
				    {
				        var userId = SessionManager.CurrentUserId;
				        var userName = SessionManager.CurrentSession.UserName;
                        var operationId = parameters != null && parameters.Get("OperationId").IsNullOrEmpty() == false ? parameters.Get("OperationId").ToIntegerOrNull<long>() : null;
                        var sandboxRunData = sandboxScript.RunScript(ipcThread, contextIds, script, parameters, userId, userName, operationId);

				        // A null result means the sandbox run failed, and the real cause is only
				        // in the server log.
				        if(sandboxRunData == null) {
				            throw new Exception("Error in sandbox script execution. Script run failed. Check server log for more information.");
				        }
				        
				        if(sandboxRunData.Logs != null) {
				            foreach(var log in sandboxRunData.Logs) {
				                // Log from external script run
				                if(log.Scope.IsNullOrEmpty() == false) {
				                    // Sandbox log lines are written at Info level, prefixed with
				                    // their scope when one is present.
				                    Log.WriteLogEntry(log.Scope + ": " + log.Message, ErrorCode.Info, null, 2);
				                } else {
				                    // Log from IPC for any logs coming from the external Python script.
				                    Log.WriteLogEntry(log.Message, ErrorCode.Info, null, 2);
				                }
				            }
				        }
				        
				        // Missing sub-analyses are treated as a failed run rather than an empty
				        // result.
				        if(sandboxRunData.SubAnalyses == null) {
				            throw new Exception("Script run results (sub-analyses) have not been returned from sandbox.");
				        }

			            List<GenericAnalysis> analyses = GetEtlAnalysis(sandboxRunData, contextIds, script, parameters, timer, userId, userName, operationId).ChildAnalyses.ToList();

                        analysis = new EtlAnalysis(this, translator, script: script, childAnalyses: analyses,
                        reportingSettings: sandboxRunData.ReportingSettings)
                        {
                            Language = sandboxRunData.Language,
                            LanguageCulture = sandboxRunData.LanguageCulture,
                            GUID = sandboxRunData.GUID,
                            IsCancellationRequested = sandboxRunData.IsCancellationRequested
                        };
				    }
				    
				    if(parameters != null)
				    {
				        var projectIds = parameters.ToProjectIds();

                        // checking only first project id as in automatic reports only one available so it should be prioritized here
                        if(projectIds.ProjectId.HasValue && projectIds.ProjectId.Value > 0)
                        {
                            // Only a positive project id is copied, and only the first project id
                            // is considered.
                            analysis.ProjectId = projectIds.ProjectId.Value;
                        }
				    }

                    // Serialize and deserialize XML with json serializer to match the original JSON serialization
				    if (analysis.GeneralSettings != null) {
                        // The settings are round-tripped through the JSON serializer so their
                        // shape matches what JSON serialization would produce. Compare and
                        // calculated-column child settings get the same treatment on the next
                        // line.
                        analysis.GeneralSettings = JsonSerialization.Deserialize<GeneralAnalysisSettings>(JsonSerialization.Serialize(analysis.GeneralSettings, typeof(GeneralAnalysisSettings)));
                    }
                    analysis.ChildAnalyses.Where(x => x.Settings != null && (x.Settings is CompareAnalysisSettings || x.Settings is AddCalculatedColumnSettings)).Each(x => x.Settings = JsonSerialization.Deserialize<AnalysisSettings>(JsonSerialization.Serialize(x.Settings, typeof(AnalysisSettings))));

                    analysis.Finished = DateTime.Now;
                    // The duration is truncated to whole seconds, so a run taking 2.9 s records 2.
                    analysis.ExecutionTime = (int)(analysis.Finished - analysis.Started).TotalSeconds;
                    if (analysis.ChildAnalyses.Any())
                    {
                        // The result takes the Uuid of its first child analysis. With no children,
                        // the Uuid is left as it is.
                        analysis.Uuid = analysis.ChildAnalyses.First().Uuid;
                    }

                    return new EtlReportIdContainer(0, operationId: null, etlAnalysis: analysis);
                }, Functions.ExtractCallingMethodName(), parameters);
            }
#endif
        }


        /// <summary>
        /// <see cref="CoreInterface.RunScript"/>
        /// </summary>
        public EtlAnalysis RunScript(long scriptId, IDictionary<string, string> parameters)
        {
            if (!IsSqlServerMetadataDatabase)
            {
                // On the other metadata databases the script runs as the service runs it.
                return ((InMemoryCore)this).ScriptManager.RunScript(scriptId, parameters);
            }

            // No explicit ids are passed, so the context comes from the parameters, and a project
            // without a model is accepted.
            var context = SanitizeModelViewId(null, parameters, allowReturningWithoutModelWhenTryingToFindModel: true);
            var safeParameters = Functions.GetSafeParameters(parameters);
            var script = SqlDatabaseOperation.OperationWrapper(() => new SqlDatabaseOperation(ConnectionString, false) { SessionManager = this.SessionManager }, operation =>
            {
                // Underlying Script.GetScripts is aggregating results -> take only the requested one
                return Script.GetScripts(operation, new[] { scriptId }, parameters, true).FirstOrDefault();
            }, "RunScript (GetScripts)");

            // A missing script and an inaccessible script give the same error, so the caller
            // cannot tell them apart.
            if (script == null) throw UnauthorizedAccess.Make();
            if (script.ScriptText == null) throw UnsupportedOperation.Make("Script code missing: ScriptId: " + scriptId);

            var errorAnalysis = script.ValidateParameters(this, safeParameters);
            // Parameter validation failures are returned as an analysis, not thrown.
            if (errorAnalysis != null) return errorAnalysis;

            var run = RunScript(script.ScriptText, script, context, safeParameters);

            bool storeResultsAsStream = safeParameters.GetParameterValueAsBool("StoreResultsAsStream");

            if (storeResultsAsStream)
            {
                // The counter advances only for unnamed sheets. The first unnamed sheet becomes
                // "ScriptRunResult-1", the next "ScriptRunResult-2".
                int index = 1;

                string sessionId = SessionManager.CurrentSession.Id;

                foreach (var analysis in run.EtlAnalysis.ChildAnalyses)
                {
                    // Only AnalysisRowData are supported yet
                    var dataAnalysis = analysis as AnalysisRowData;
                    if (dataAnalysis != null)
                    {
                        string sheetName = dataAnalysis.Settings != null ? dataAnalysis.Settings.SheetName : dataAnalysis.Parameters.GetParameterValue("SheetName");
                        if (String.IsNullOrEmpty(sheetName)) sheetName = String.Format("ScriptRunResult-{0}", index++);

                        // Sanitize file name
                        sheetName = Functions.SanitizeFileName(sheetName + ".csv");

                        Log.WriteLogEntry(String.Format("Store to '{0}' in memory.", sheetName));
                        var streamId = Guid.NewGuid().ToString("N");
                        // Each row-data result is cached under the current session id and a fresh
                        // stream id. The client later fetches it through GetStream with that
                        // stream id.
                        CacheSet(CacheTypes.ScriptResults, GetScriptResultsCacheKey(sessionId, streamId), new Tuple<string, AnalysisRowData>(sheetName, dataAnalysis));

                        if (run.EtlAnalysis.StreamResults == null)
                        {
                            run.EtlAnalysis.StreamResults = new List<StreamResult>();
                        }
                        run.EtlAnalysis.StreamResults.Add(new StreamResult(sheetName,streamId));
                    }
                    else
                    {
                        // Non-row analyses are logged and left out of the stream results.
                        Log.WriteLogEntry(String.Format("Script run results included analysis of type {0} which is not supported type for storing.", analysis.Parameters["AnalysisType"]), ErrorCode.Warning);
                    }
                }

                // Avoid serialization of the generated csv's
                run.EtlAnalysis.ChildAnalyses = Enumerable.Empty<GenericAnalysis>();
            }

            // When results are stored as streams, ChildAnalyses was emptied just above, so only
            // the StreamResults list goes back to the client.
            return run == null ? null : run.EtlAnalysis;
        }

        #endregion

        /// <summary>
        /// Writes the script run result stored in memory as csv to the given stream.
        /// </summary>
        /// <param name="oStream">Stream to write to</param>
        /// <param name="streamId">Id of the stored script run result</param>
        /// <param name="parameters">Supports 'Compress' and 'KeepResultsAfterReadingStream'</param>
        /// <returns>Sanitized file name of the result, or null if the stream was not found</returns>
        public string GetStream(Stream oStream, string streamId, IDictionary<string, string> parameters = null)
        {
            // Compression is on unless "Compress" is false. The GZipStream is created with
            // leaveOpen true, so closing it leaves the caller's stream open.
            Stream compressedStream = parameters.GetParameterValueAsBool("Compress", true) ? new GZipStream(oStream, CompressionMode.Compress, true) : oStream;
            string sessionId = SessionManager.CurrentSession.Id.ToString(CultureInfo.InvariantCulture);

            var cached = CacheGetIfAvailable<Tuple<string, AnalysisRowData>>("RunScriptResults_" + sessionId + "_" + streamId);
            // An unknown or already consumed stream id returns null instead of throwing.
            if (cached == null)
            {
                Log.WriteLogEntry("Stream not found '" + streamId + "'");
                return null;
            }

            cached.Item2.Contents.ExportAsCsv(compressedStream, true);

            string fileName = Functions.SanitizeFileName(cached.Item1);
            Log.WriteLogEntry("Get Stream " + fileName);

            // By default a result can be read only once. "KeepResultsAfterReadingStream" keeps it
            // in the cache for further reads.
            if (!parameters.GetParameterValueAsBool("KeepResultsAfterReadingStream", false))
            {
                RemoveCachedStreamObject(sessionId, streamId);
            }

            // Only the wrapper created here is closed, and the caller's stream stays open.
            if (compressedStream != oStream)
            {
                compressedStream.Close();
            }

            return fileName;
        }

        /// <summary>
        /// see <see cref="CoreInterface.GetScripts"/>
        /// </summary>
        /// <param name="scriptIds"><see cref="CoreInterface.GetScripts"/></param>
        /// <param name="parameters"><see cref="CoreInterface.GetScripts"/></param>
        /// <returns><see cref="CoreInterface.GetScripts"/></returns>
        public IEnumerable<Script> GetScripts(IEnumerable<long> scriptIds, IDictionary<string, string> parameters = null)
        {

            using (new DebugTimer())
            {
                // Reading scripts requires the global ManageScripts permission, checked before the
                // database is opened.
                SessionManager.CheckGlobalUserPermission(PermissionType.ManageScripts);

                if (!IsSqlServerMetadataDatabase)
                {
                    // The same read through the metadata database context.
                    return Common.Sql.Entities.PaContext.OperationWrapper(ConnectionString, dbContext => Script.GetScripts(this, dbContext, scriptIds, parameters, false), nameof(GetScripts));
                }

                return SqlDatabaseOperation.OperationWrapper(() => new SqlDatabaseOperation(ConnectionString, false) { SessionManager = this.SessionManager }, operation =>
                {
                    return Script.GetScripts(operation, scriptIds, parameters, false);
                }, "GetScripts");

            }
        }

        /// <summary>Populates the script analyses result with the sandbox script run results</summary>
        /// <param name="script"></param>
        /// <param name="contextIds"></param>
        /// <param name="scriptText"></param>
        /// <param name="parameters"></param>
        /// <param name="timer"></param>
        /// <param name="userId"></param>
        /// <param name="userName"></param>
        /// <param name="operationId"></param>
        /// <returns></returns>
        internal EtlAnalysis GetEtlAnalysis(SandboxScript script, ModelViewId contextIds, string scriptText, IDictionary<string, string> parameters, DebugTimer timer, int userId, string userName, long? operationId)
        {
            var translator = Translator.GetTranslator(parameters);

            var analyses = new List<GenericAnalysis>();
            EtlAnalysis analysis = null;
            if(script.Analyses != null && script.Analyses.Any()) {
                foreach (var scriptAnalysis in script.Analyses)
                {
                    if (scriptAnalysis.Type == AnalysisType.EtlReport)
                    {
                        // A processing log entry is written only for EtlReport sub-analyses, but
                        // every sub-analysis is added to the result.
                        WriteProcessingLog(null, scriptAnalysis, contextIds, null, timer, new ObjectCounts(), AnalysisType.EtlReport, false, userId, userName);
                    }
                    
                    analyses.Add(scriptAnalysis);
                }

                analysis = new EtlAnalysis(contextCore: this, translator: translator, parameters: null, script: scriptText, childAnalyses: analyses);
            } else {
                // With no analyses, the result has null children instead of an empty list.
                analysis = new EtlAnalysis(contextCore: this, translator: translator, parameters: null, script: scriptText, childAnalyses: null);
            }
            
            analysis.CopyScriptRunData(script);
            
            if(operationId.HasValue) {
                // The operation id is echoed in the result so the caller can match it to its
                // request.
                analysis.Result["OperationId"] = operationId.ToString();
            }

            return analysis;
        }

        public ModelViewId SanitizeModelViewId(ModelViewId ids = null, IDictionary<string, string> parameters = null,
            bool tryToFindModelAndExpandDefaults = true, bool throwIfInvalid = true, bool allowReturningWithoutModelWhenTryingToFindModel = false, 
            bool convertIncompatibleModelVersionToDefaultModel = false, bool allowReturningIncompatibleModel = false)
        {
            try
            {
                ids = ids ?? new ModelViewId(parameters);

				// Allow no zero view and model ids, only null or > 0
				if (ids.ViewId == ModelViewId.ALL_VIEWS) { ids.ViewId = null; }
				// ALL_VIEWS has already been turned into null, and NEW_VIEW or zero do not count
				// as a specified view.
				bool specifiedViewId = ids.ViewId != null && ids.ViewId != 0 && ids.ViewId != ModelViewId.NEW_VIEW;
                bool specifiedModelId = ids.ModelId != null && ids.ModelId != 0;
                bool specifiedProjectId = ids.ProjectId != null && ids.ProjectId != 0;

                bool foundModelIdInViewTable;
                var foundModelViewIds = ExtendModelViewIdsFromParameters(ids, tryToFindModelAndExpandDefaults, parameters, out foundModelIdInViewTable, throwIfInvalid);

                // Check for inconsistency. Case 1: view id not found just from ModelViewId parameter when it was specified (inconsistent view id)
                // Or Case 2: the model id whose legitimacy was to be checked by foundModelViewIds was not found and the specified
                // model id is different than the legitimate one for the view id. Or Case 3 same but project id stored in view did not match
                if (!foundModelIdInViewTable)
                {
                    // These checks apply only when the model was not found through the view table.
                    // Any specified id that differs from the resolved one is treated as
                    // inconsistent.
                    if ((specifiedViewId && foundModelViewIds != null && foundModelViewIds.ViewId != ids.ViewId) ||
                        (specifiedModelId && foundModelViewIds != null && foundModelViewIds.ModelId != ids.ModelId) ||
                        (specifiedProjectId && foundModelViewIds != null && foundModelViewIds.ProjectId != ids.ProjectId))
                    {
                        if(throwIfInvalid)
                        {
                            throw UnauthorizedAccess.Make(string.Format("Inconsistent or unavailable ids: {0} (generated ids: {1})", ids, foundModelViewIds));
                        }
                        return null;
                    }
                }

                // If some context ids specified but no project or model id is set, throw exception
                if(!ids.IsEmpty && (foundModelViewIds == null || foundModelViewIds.ProjectId == null)) {
                    // Ids that are given but resolve to no project are rejected, or give null when
                    // throwing is disabled.
                    if(throwIfInvalid)
                    {
                        throw UnauthorizedAccess.Make(string.Format("User does not have access to project: {0}", ids));
                    }
                    return null;
                }

                // The resolved ids take precedence, then the input ids, then an empty set.
                var useModelViewIds = foundModelViewIds ?? ids ?? new ModelViewId();

                if (tryToFindModelAndExpandDefaults)
                {
                    // When defaults are expanded, a project with no derivable model is an error
                    // unless the caller allows returning without a model.
                    if (useModelViewIds.ProjectId != null && useModelViewIds.ModelId == null && !allowReturningWithoutModelWhenTryingToFindModel)
                    {
                        if(throwIfInvalid)
                        {
                            throw UnauthorizedAccess.Make(string.Format("Unable to derive model id for: {0}", ids));
                        }
                        return null;
                    }
                }

                if(useModelViewIds.ModelId != null && !allowReturningIncompatibleModel) {
                    try {
                        CheckModelCompatibilityVersion(useModelViewIds);
                    }
                    catch(FaultException<IncompatibleClientVersion>) {
                        if(convertIncompatibleModelVersionToDefaultModel) {
                            // The retry uses the project's default model and passes false for
                            // conversion, so it recurses at most once.
                            return SanitizeModelViewId(ModelViewId.CreateForProject(useModelViewIds.ProjectId), parameters, tryToFindModelAndExpandDefaults, 
                                throwIfInvalid, allowReturningWithoutModelWhenTryingToFindModel, false, false);
                        }

                        if(throwIfInvalid) {
                            throw;
                        }

                        return null;
                    }
                }

                return useModelViewIds;
            }
            catch (Exception ex)
            {
                // Every failure is logged here and then rethrown unchanged. An exception from the
                // nested retry is logged once at each level.
                Log.WriteLogEntryForException(ex, ErrorCode.Error);
                throw;
            }
        }
    }
}
