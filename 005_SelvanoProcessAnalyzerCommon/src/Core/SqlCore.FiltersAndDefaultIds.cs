using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql;

using Selvano.Utils;

using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Linq;

using EtlReportIdContainer = Selvano.ProcessAnalyzer.Common.CoreObject.EtlReportIdContainer;
using Model = Selvano.ProcessAnalyzer.Common.CoreObject.Model;
using System.Globalization;
using System.Collections;
using Selvano.ProcessAnalyzer.Common.Serialization;
using System.IO.Compression;
using Selvano.Utils.Calc;
using System.IO;
using Selvano.ProcessAnalyzer.Common.Core;
using System.Xml.Linq;
using System.Data.Common;
using ViewFilterType = Selvano.ProcessAnalyzer.Common.Analysis.ViewFilterType;
using SqlUtils = Selvano.ProcessAnalyzer.Common.Sql.SqlUtils;
using Functions = Selvano.Utils.Functions;

namespace Selvano.ProcessAnalyzer.Common.Core
{
    public abstract partial class SqlCore : CoreInterface
    {
        #region Private

        private ModelViewId ExtendModelViewIdsFromParameters(ModelViewId originalIds, bool tryToFindModelAndExpandDefaults, IDictionary<string, string> parameters, out bool reportApplied, bool throwIfInvalid = true)
        {
            ModelViewId ids = new ModelViewId(originalIds, null, null);

            long reportId = parameters.GetParameterValue("ReportId", 0L);
            if (reportId != 0)
            {
                parameters = ExpandAllReportParameters(parameters);
                parameters.Remove("ReportId");
                reportApplied = true;
                return SanitizeModelViewId(null, parameters, tryToFindModelAndExpandDefaults, throwIfInvalid, false, false, false);
            }
            reportApplied = false;

            // Workaround for a bug situation where the web UI passes ViewId -1 to point to the default filter:
            if (ids.ViewId == -1 && ids.ModelId == null && ids.ProjectId == null)
            {
                ids.ViewId = null;
            }

            ModelViewId validIds;
            if (ids.ViewId == 0 || ids.ModelId == 0 || ids.ProjectId == 0)
            {
                // user gave empty 0 as value for ids
                validIds = GetCurrentIdsOrDefaultIds(ids);
            }
            else
            {
                string filterName = Functions.GetFilterNameParameterValue(parameters);
                string modelName = Functions.GetParameterValue(parameters, "ModelName", null);
                string projectName = Functions.GetParameterValue(parameters, "ProjectName", null);
                long? tableId = Functions.GetNullableParameterValue<long>(parameters, "DataTableId", null);
                bool strictArgCompatibility;
                validIds = GetSymbolicId(ids.ViewId, filterName, ids.ModelId, modelName, ids.ProjectId, projectName, tableId, out strictArgCompatibility);
                if (!strictArgCompatibility && tryToFindModelAndExpandDefaults && (validIds == null || validIds.ModelId == null))
                {
                    // When the arguments are not strictly compatible and no model was found,
                    // the defaults of the current user are expanded.
                    validIds = GetCurrentIdsOrDefaultIds(validIds);
                }
            }

            if (originalIds != null && originalIds.ViewId == -1 && validIds != null)
            {
                validIds.ViewId = null;
            }

            return validIds;
        }
        #endregion

        /// <summary>
        /// Applies a filter to events based on given arguments
        /// </summary>
        public long ApplyAnalysisFilters(ModelViewId ids, ViewFilterType filterType, IDictionary<string, string> parameters)
        {
            ids = SanitizeModelViewId(ids, parameters, true, true, false, false, false);
            CheckModelCompatibilityVersion(ids);
            SessionManager.CheckUserPermissionForModel(PermissionType.ModelCalculate, ids);

            using (new DebugTimer("Apply analysis filters"))
            {
                if (filterType == ViewFilterType.JsonFilter)
                {
                    return CreateJsonFilter(ids, parameters);
                }

                if (filterType == ViewFilterType.Recalculate)
                {
                    if (!ids.ViewId.HasValue)
                    {
                        throw UnsupportedOperation.Make(
                            string.Format("Recalculation not possible without a defined filter id {0}", ids.ViewId));
                    }
                    SqlDatabaseOperation.OperationWrapper(ConnectionString, false, operation =>
                        {
                            var view = GetView(
                                ids.ViewId.Value,
                                operation.Connection,
                                operation.Transaction,
                                new Dictionary<string, string>
                                {
                                    {"IncludeFilterRules", true.ToString(CultureInfo.InvariantCulture)}
                                },
                                true
                            );
                            if (view == null)
                            {
                                throw UnsupportedOperation.Make(string.Format(
                                    "Invalid filter id {0}", ids.ViewId));
                            }
                            if (!view.IsValidForCalculation)
                            {
                                throw UnsupportedOperation.Make(string.Format(
                                    "Unable to recalculate unsupported view rule in filter having id {0}", ids));
                            }
                        },
                        "ApplyAnalysisFilter_Recalculate");

                    return ids.ViewId.Value;
                }

                if (filterType == ViewFilterType.RemoveFilterRules)
                {
                    if (!ids.ViewId.HasValue)
                    {
                        throw UnsupportedOperation.Make(string.Format(
                            "Removing filter rules is not possible without a defined filter id {0}", ids));
                    }

                    string filterRuleIdString = Functions.GetParameterValue(parameters, "FilterRuleIds", "");
                    if (string.IsNullOrEmpty(filterRuleIdString))
                    {
                        throw UnsupportedOperation.Make("Required property 'FilterRuleIds' was not given");
                    }

                    var filterRuleIds = filterRuleIdString.Split(',')
                        .Select(item => Convert.ToInt64(item.Trim()))
                        .ToArray();

                    return CoreObject.View.CreateViewWithRemovedFilterRules(this, ids.ViewId.Value, filterRuleIds, parameters).Id;
                }

                return SqlDatabaseOperation.OperationWrapper(ConnectionString, false, operation =>
                {
                    HashSet<long> hiddenEventTypes = new HashSet<long>();
                    HashSet<long> hiddenCaseTypes = new HashSet<long>();
                    HashSet<long> hiddenActivityTypes = new HashSet<long>();
                    if (ids.ViewId.HasValue)
                    {
                        operation.GetHiddenIds(ids.ViewId.Value, hiddenEventTypes, hiddenCaseTypes, hiddenActivityTypes);
                    }

                    List<FilterRule> rules = CreateFilterRulesForSelection(operation, ids, filterType, hiddenEventTypes, parameters);

                    // We have to remove the JSON filter, as otherwise it's rebuilt to the new filter, on view update (zombie issue):
                    parameters?.Remove("Filter");

                    return AddFilterRules(ids, operation, true, rules, parameters);
                }, "ApplyAnalysisFilters");
            }
        }

        protected long GetDefaultCaseSampleSize()
        {
            return Properties.Settings.Default.DefaultCaseSampleSize;
        }

        /// <summary>
        /// Creates a filter from JSON rules. Requires a model.
        /// </summary>
        /// <param name="ids">Only modelId is used</param>
        /// <param name="parameters">Parameter 'Filter'</param>
        private long CreateJsonFilter(ModelViewId ids, IDictionary<string, string> parameters)
        {
            using (DebugTimer dt = new DebugTimer("Create json filter"))
            {
                return SqlDatabaseOperation.OperationWrapper(ConnectionString, true, operation =>
                {
                    var newView = CreateView(ids, operation, false, parameters, out CoreObject.View parentView);

                    OnViewCreated(operation, newView);

                    operation.Commit(false);
                    return ids.ViewId.Value;
                }, "CreateJsonFilter");
            }
        }


        protected virtual void UpdateViewForModel(CoreObject.View view, bool created)
        {
            throw UnsupportedOperation.Make(string.Format("UpdateViewForModel is not supported for core of type {0}", GetType()));
        }

        private void DeleteViewForModel(CoreObject.View view)
        {
            ProgressHelper.AddMessage($"Deleting view {view.Id} from model {view.ModelId}", ErrorCode.Progress);
            lock (_metaModelUpdateLock)
            {
                Model modelInformation = GetModelInformation(view.ModelId.Value);
                List<CoreObject.View> views = modelInformation.Views.ToList();
                views.RemoveAll(v => v.Id == view.Id);
                modelInformation.Views = views;
                modelInformation.NViews = views.Count;
                CacheSet(CacheTypes.ModelMetadata, GetModelMetadataCacheKey(modelInformation.Id), modelInformation, modelInformation);
            }

            RemoveCachedDataForView(view);
        }

        public virtual ProjectIdContainer SqlImport(string sqlStatement, IDictionary<string, string> parameters)
        {
            using (new DebugTimer("SQL import."))
            {
                return Importer(parameters, operation =>
                {
                    string connection = Functions.GetParameterValue(parameters, "SQLConnectionString", "");
                    using (var sourceOp = new SqlImportDatabaseOperation(this, connection))
                    {
                        SqlCommand sqlCommand = sourceOp.CreateCommand(
                            sqlStatement,
                            timeout: 10000);
                        switch ((ImportMode)parameters.GetParameterValue("ImportMode", 0))
                        {
                            case ImportMode.Events:
                                {
                                    operation.SqlImportEvents(sqlCommand);
                                    break;
                                }
                            case ImportMode.CaseData:
                                {
                                    operation.SqlImportCaseExtraData(sqlCommand);
                                    break;
                                }
                            case ImportMode.Table:
                                {
                                    operation.ProjectId = parameters.GetParameterValue<int>("ProjectId", 0);
                                    operation.SqlImportDataTable(sqlCommand, parameters);
                                    break;
                                }
                        }
                        sourceOp.Commit();
                    }
                });
            }
        }

        /// <summary>
        /// If inputs does not still refer to values that actually exist in the database, or the user does not have access,
        /// alternative existing values are given (using the modified values within the input ModelViewId).
        /// </summary>
        public ModelViewId GetDefaultViewId(ModelViewId ids, IDictionary<string, string> parameters = null)
        {
            return SanitizeModelViewId(ids, parameters, true, false, true, true, false);
        }

#if SQLCORE_OLDER_DEFAULT_VIEW // older GetDefaultModelViewIdForCurrentUser; callers use GetCurrentIdsOrDefaultIds in SqlCore.ModelViewAndDefaultIds.cs
        private ModelViewId GetDefaultModelViewIdForCurrentUser(ModelViewId ids)
        {
            return SqlUtils.ExecuteDeadlockingAction(() =>
            {
                // Would use SqlDatabaseOperation.ModelView here, but need to consider user permissions, which would increase complexity there
                var settings = CloneConnectionSettingsWithMaxPoolSize(ConnectionSettings, 1);
                using (var connection = CreateConnectionFactory().CreateConnection(settings, GetSqlConnectionString(settings)))
                {
                    connection.Open();
                    using (SqlTransaction transaction = connection.CreateSafeTransaction(IsolationLevel.ReadUncommitted))
                    {
                        // 1. View determines prevailing ids
                        // 2. Model determines prevailing view, as defined by viewId unnecessary or null.
                        // 3. User determines prevailing model, or viewId expressed as NOT NULL.

                        ModelViewId validIds = new ModelViewId();

                        if (ids.ViewId.HasValue)
                        {
                            // Bind ids as much as possible based on view, then after view either look for given model, or defaults.
                            ModelViewProjection recognizedIds = SqlUtils.ModelViewId(connection, transaction, ids.ViewId);

                            // View was found and user may access it (otherwise modelId would have been null and all ids null). Inherit all ids permitted by the view.
                            if (ids.ProjectId.HasValue)
                            {
                                validIds.ProjectId = ids.ProjectId == recognizedIds.ProjectId ? ids.ProjectId : null;
                            }
                            else if (ids.ModelId.HasValue)
                            {
                                validIds.ProjectId = ids.ModelId == recognizedIds.ModelId ? recognizedIds.ProjectId : null;
                            }

                            if (ids.ModelId.HasValue)
                            {
                                validIds.ModelId = ids.ModelId == recognizedIds.ModelId ? ids.ModelId : null;
                            }
                            else if (ids.ProjectId.HasValue && !ids.ModelId.HasValue)
                            {
                                // The view has to be in the inputted project, given ids don't specify an alternative model
                                validIds.ModelId = ids.ProjectId == recognizedIds.ProjectId ? recognizedIds.ModelId : null;
                            }

                            validIds.ViewId = ids.ModelId == recognizedIds.ModelId &&
                                              ids.ProjectId == recognizedIds.ProjectId
                                ? ids.ViewId
                                : null;
                        }

                        // Scenario (but not necessarily): given IDs expected to work, but don't
                        if (!validIds.ViewId.HasValue)
                        {
                            if (ids.ModelId.HasValue)
                            {
                                // Bind ids as much as possible based on model, then after model look for default.
                                ModelViewProjection recognizedIds = SqlUtils.ModelViewId(connection, transaction, ids.ModelId);
                                validIds.ProjectId = ids.ModelId == recognizedIds.ModelId &&
                                                     ids.ProjectId == recognizedIds.ProjectId
                                    ? ids.ProjectId
                                    : null;
                                validIds.ModelId = ids.ModelId == recognizedIds.ModelId ? ids.ModelId : null;
                            }
                            else if (ids.ProjectId.HasValue)
                            {
                                // Without an inputted model ID, we have to get the default model view from the inputted project
                                validIds.ProjectId = ids.ProjectId;
                                validIds.ModelId = null;
                            }

                            if (!validIds.ModelId.HasValue)
                            {
                                // Don't find defaults of models or views given in ids. Given projectId is verified to be a valid, however
                                ModelViewProjection validIdsGlobal = SqlUtils.ModelViewId(connection, transaction);
                                if (!validIds.ProjectId.HasValue)
                                {
                                    validIds.ProjectId = validIdsGlobal.ProjectId;
                                }
                                validIds.ModelId = validIdsGlobal.ModelId;
                                // View id will picked by GetDefaultIdsForModel
                            }

                            if (ids != null && ids.ViewId != null)
                            {
                                // Drop view id from defaults if it does not prevail
                                validIds.ViewId = null;
                            }

                            // At this point:
                            // 1. Project ID has been resolved (either inputted, model's default, or the causally first project)
                            // 2. Model ID has been resolved (either inputted, default, or the causally first model)
                            // 3. View ID is not yet resolved.

                            // Find project default model:
                            if (!validIds.ModelId.HasValue)
                            {
                                ProjectIdContainer defaultProjectContainer = GetDefaultProjectIdForModelOrProjectId(validIds);
                                if (defaultProjectContainer?.ProjectId == null)
                                {
                                    transaction.Commit();
                                    return validIds;
                                }
                                validIds.ProjectId = defaultProjectContainer.ProjectId.Value;

                                long? defaultModelId = GetStoredDefaultModelId(connection, transaction, validIds.ProjectId.Value, preferProjectDefaultModel: true);
                                if (defaultModelId == null)
                                {
                                    transaction.Commit();
                                    return validIds;
                                }
                                validIds.ModelId = defaultModelId;
                            }
                            // WARNING: notice nested return
                            ModelViewId result = GetDefaultIdsForModel(connection, transaction, validIds.ModelId.Value, true);
                            transaction.Commit();
                            return result;
                        }
                        else
                        {
                            transaction.Commit();
                        }

                        if (ids.ModelId.HasValue)
                        {
                            validIds = new ModelViewId(
                                validIds.ProjectId,
                                validIds.ModelId,
                                validIds.ViewId);
                        }
                        else if (ids.ProjectId.HasValue)
                        {
                            validIds = new ModelViewId(
                                validIds.ProjectId,
                                null,
                                null);
                        }

                        return validIds;
                    }
                }
            }, null);
        }


#endif
        /// <summary>
        /// <see cref="GetDefaultIdsForModel(SqlConnection, SqlTransaction, long, bool)"/> with the stored default view read through the metadata
        /// database context.
        /// </summary>
        private ModelViewId GetDefaultIdsForModel(long modelId, bool preferUserDefaultView = true)
        {
            if (!SessionManager.UserHasPermissionForModel(new[] { PermissionType.ModelRead }, modelId))
            {
                return null;
            }
            long? viewId = preferUserDefaultView ? Common.Sql.Entities.PaContext.OperationWrapper(ConnectionString, dbContext => GetStoredDefaultViewId(dbContext, modelId), nameof(GetDefaultIdsForModel)) : null;
            if (viewId != null)
            {
                return GetIdsByFilterId(viewId.Value);
            }
            Model model = GetModel(modelId, new Dictionary<string, string> {{"PublicViewsOnly", "true"}}, true);
            return model == null ? null : new ModelViewId(model.ProjectId, model.Id, model.DefaultViewId);
        }

        private ModelViewId GetDefaultIdsForModel(SqlConnection connection, SqlTransaction transaction, long modelId, bool preferUserDefaultView = true)
        {
            if (!SessionManager.UserHasPermissionForModel(new[] { PermissionType.ModelRead }, modelId))
            {
                return null;
            }

            // Next we check the user's default views stored to the db
            if (preferUserDefaultView)
            {
                long? viewId = GetStoredDefaultViewId(connection, transaction, modelId);
                if (viewId != null)
                {
                    return GetIdsByFilterId(viewId.Value);
                }
            }

            Model model = GetModel(modelId, new Dictionary<string, string> {{"PublicViewsOnly", "true"}}, true);
            if (model == null)
            {
                return null;
            }
            return new ModelViewId(model.ProjectId, model.Id, model.DefaultViewId);
        }

        /// <returns>Filename</returns>
        public string ExportToStream(ModelViewId ids, Stream oStream, IDictionary<string, string> parameters = null)
        {
            ids = SanitizeModelViewId(ids, parameters, true, true, false, false, false);
            Stream zipStream = Functions.GetParameterValueAsBool(parameters, "Compress", true)
                ? new GZipStream(oStream, CompressionMode.Compress, true)
                : oStream;
            new XesLike(this).ExportToStream(ids, zipStream, out string filename, parameters);
            filename = Functions.SanitizeFileName(filename);
            if (zipStream != oStream)
            {
                zipStream.Close();
                filename += ".pacm";
            }
            else
            {
                filename += ".pam";
            }
            return filename;
        }

        public EtlReportIdContainer ImportFromStream(Stream iStream, IDictionary<string, string> parameters = null)
        {
            return ImportFromStream(iStream, parameters, false);
        }

        private EtlReportIdContainer ImportFromStream(Stream iStream, IDictionary<string, string> parameters, bool copyingProject)
        {
            string filename = Functions.GetParameterValue(parameters, "FileName", "") ?? "";
            bool forceFellows = !String.IsNullOrEmpty(filename); // If filename given, try to verify its extension
            string fileType = Functions.GetParameterValue(parameters, "FileType", "");
            bool isCsvFile = fileType.Equals("csv", StringComparison.InvariantCultureIgnoreCase);
            bool isXesFile = fileType.Equals("xes", StringComparison.InvariantCultureIgnoreCase);
            bool maybeCompressed = filename.EndsWith(".gz", true, CultureInfo.InvariantCulture);
            if (maybeCompressed)
            {
                filename = filename.Substring(0, filename.Length - 3);
            }
            maybeCompressed |= filename.EndsWith(".pacm", true, CultureInfo.InvariantCulture);
            isCsvFile |= filename.EndsWith(".csv", true, CultureInfo.InvariantCulture);
            isXesFile |= filename.EndsWith(".xes", true, CultureInfo.InvariantCulture);
            bool useDefaultType = !isCsvFile && !isXesFile;
            bool isCompressed = Functions.GetParameterValueAsBool(parameters, "Compress", forceFellows ? maybeCompressed : useDefaultType);
            bool isSimpleDataTable = fileType.Equals("simpledatatable", StringComparison.InvariantCultureIgnoreCase);
            bool isOcelFile = fileType.Equals("ocel", StringComparison.InvariantCultureIgnoreCase);
            // If compress given as param, use that. Otherwise, if filename given, check that. Otherwise, used pa log type.

            Stream zipStream = isCompressed
                ? new GZipStream(iStream, CompressionMode.Decompress, true)
                : iStream;

            Log.WriteLogEntry($"Filetype: '{fileType}' Filename: '{filename}'. CSV: {isCsvFile} XES: {isXesFile} PA: {useDefaultType} SimpleDataTable: {isSimpleDataTable} Compressed: {isCompressed}");

            try
            {
                // On other metadata databases the rows of every kind go into data tables, and those of an OCEL log on every one
                // (OcelFile works through PaContext); the rest of the default type is a native model stream
                if (!IsSqlServerMetadataDatabase || isOcelFile)
                {
                    return new EtlReportIdContainer(ImportToDataTables(zipStream, parameters, isCsvFile, useDefaultType && !isSimpleDataTable && !isOcelFile));
                }

                using (new DebugTimer("Import from stream."))
                {
                    return new EtlReportIdContainer(Importer(parameters, operation =>
                    {
                        if (isCsvFile)
                        {
                            new CsvFile(this).ImportFromStream(operation, zipStream, parameters);
                            return;
                        }
                        if (isSimpleDataTable)
                        {
                            ImportSimpleDataTableFromStream(operation, zipStream, parameters);
                            return;
                        }
                        if (isXesFile)
                        {
                            new XesFile(this).ImportFromStream(operation, zipStream, parameters);
                            return;
                        }

                        new XesLike(this, operation, parameters)
                            .ImportFromStream(operation, zipStream, parameters);
                    }, copyingProject));
                }
            }
            finally
            {
                if (zipStream != iStream)
                {
                    zipStream.Close();
                }
            }
        }

        private void ImportSimpleDataTableFromStream(SqlImportDatabaseOperation operation, Stream stream, IDictionary<string, string> parameters)
        {
            SimpleDataTable table = SimpleDataTable.DeserializeUnsafe(stream);
            if (table == null)
            {
                throw UnsupportedOperation.Make("Attempted to import empty table");
            }

            ImportSimpleDataTable(table, parameters, operation);
        }

        public void DeleteModel(ModelViewId ids, IDictionary<string, string> parameters = null)
        {
            ids = SanitizeModelViewId(ids, parameters, true, true, false, false, false);
            CheckModelCompatibilityVersion(ids);

            SessionManager.CheckUserPermissionForModel(PermissionType.ModelDelete, ids);

            using (new DebugTimer("Delete model"))
            {
                ResetModelCache(ids.ModelId.Value);
                var deleteFromDatabase = Functions.GetParameterValue(parameters, "DeleteFromDatabase", false);
                if (!IsSqlServerMetadataDatabase)
                {
                    Common.Sql.Entities.PaContext.DeleteModel((InMemoryCore)this, ids.ModelId.Value, SessionManager.CurrentUserId, deleteFromDatabase);
                    return;
                }
                SqlDatabaseOperationBase.OperationWrapper(() => new SqlDatabaseOperation(ConnectionString)
                    {
                        SessionManager = SessionManager
                    },
                    operation =>
                    {
                        operation.DeleteModel(ids.ModelId.Value, SessionManager.CurrentUserId, deleteFromDatabase);
                        operation.Commit(false);
                    },
                    "DeleteModel"
                );
            }
        }

        public IEnumerable<AttributeType> GetAttributeTypes(ModelViewId ids, IDictionary<string, string> parameters)
        {
            ids = SanitizeModelViewId(ids, parameters, true, true, false, false, false);
            CheckModelCompatibilityVersion(ids);

            SessionManager.CheckUserPermissionForModel(PermissionType.ModelRead, ids);

            return CoreDependentGetAttributeTypes(ids, parameters);
        }

        public IEnumerable<Activity> GetActivities(ModelViewId ids, IDictionary<string, string> parameters)
        {
            ids = SanitizeModelViewId(ids, parameters, true, true, false, false, false);
            CheckModelCompatibilityVersion(ids);

            SessionManager.CheckUserPermissionForModel(PermissionType.ModelRead, ids);

            return GetActivitiesCoreSpecific(ids, parameters);
        }

        public void SetUserRoles(SqlDatabaseOperation operation, long userId, IEnumerable<int> roles, long modelId = 0)
        {
            string queryText = modelId != 0 ?
                @"
INSERT INTO PA_USER_ROLE (URO_PROJECT_ID, URO_USER_ID, URO_ROLE_ID) VALUES (@projectId, @userId, @roleId)
" :
                @"
INSERT INTO PA_USER_ROLE (URO_USER_ID, URO_ROLE_ID) VALUES (@userId, @roleId)
";
            foreach (int role in roles)
            {
                SqlCommand command = SqlUtils.CreateCommand(operation.Connection, operation.Transaction, queryText);

                command.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId });
                command.Parameters.Add(new SqlParameter("@roleId", SqlDbType.Int) { Value = role });
                if (modelId != 0)
                {
                    command.Parameters.Add(new SqlParameter("@projectId", SqlDbType.BigInt) { Value = modelId });
                }

                command.ExecuteNonQuery();
            }
        }
        
        public int SetUser(CoreObject.User user, IDictionary<string, string> parameters = null)
        {
            return SetUser(user, false, parameters);
        }

        /// <summary>
        /// Adds filter rules to a new view and saves them to the database.
        /// If view parameters are not defined, values are inherited from the parent view (if it is defined and parameters don't yield default values: 0 / null / "")
        /// </summary>
        protected long AddFilterRules(ModelViewId ids, SqlDatabaseOperation operation, bool inheritFromParent, IEnumerable<FilterRule> filterRules, IDictionary<string, string> parameters = null)
        {
            SessionManager.CheckUserPermissionForModel(new[] { PermissionType.ModelCalculate }, ModelViewId.CreateForModel(ids.ModelId));

            using (new DebugTimer("Add filter rules"))
            {
                operation.BeginTransaction();

                CoreObject.View view = CreateView(ids, operation, inheritFromParent, parameters, out CoreObject.View parentView);
                if (inheritFromParent && parentView != null)
                {
                    view.InheritFilterRules(this, parentView);
                    if (parameters == null || !parameters.ContainsKey("CaseSampleSize"))
                    {
                        operation.UpdateViewCaseSampleSize(ids.ViewId.Value, parentView.CaseSampleSize);
                    }
                }
                view.AddRules(filterRules);
                view.WriteRulesToDatabase(operation);

                OnViewCreated(operation, view);

                operation.Commit(false);

                return ids.ViewId.Value;
            }
        }

        private void OnViewCreated(SqlDatabaseOperation operation, CoreObject.View view)
        {
            operation.OnViewChanged(view.Id, SessionManager.CurrentUserId);
            UpdateViewForModel(view, true);
            operation.SetUserDefaultView(SessionManager.CurrentUserId, view.ModelViewId);
        }

        /// <summary>
        /// Creates a view, using the view given in ids as its parent if there is one.
        /// </summary>
        /// <param name="ids">Gets the id of the new view. Contains at least the Model Id.</param>
        private CoreObject.View CreateView(ModelViewId ids, SqlDatabaseOperation operation, bool inheritFromParent, IDictionary<string, string> parameters, out CoreObject.View parentView)
        {
            long? parentViewId = ids.ViewId;
            CoreObject.View parentViewInternal = null;
            if (parentViewId != null)
            {
                parentViewInternal = operation.GetViews(
                        this,
                        new[] { parentViewId.Value },
                        new Dictionary<string, string> { { "IncludeFilterRules", true.ToString(CultureInfo.InvariantCulture) } })
                    .First();

                if (parentViewInternal == null)
                {
                    throw UnsupportedOperation.Make($"Invalid parent filter id: {parentViewId}");
                }
            }

            string name = Functions.GetParameterValue(parameters, "FilterName", "");
            if (String.IsNullOrEmpty(name))
            {
                name = parentViewInternal != null
                    ? SqlUtils.GetViewNameForParentViewName(operation.Connection, operation.Transaction, ids, parentViewInternal.Name)
                    : "Default";
            }

            long sampleSize = parameters.GetParameterValue<long>("CaseSampleSize", GetDefaultCaseSampleSize());
            if (sampleSize < 0)
            {
                throw UnsupportedOperation.Make("Invalid value for parameter: CaseSampleSize");
            }

            var publishMode = parameters.GetParameterValueAsEnum("PublishMode", PublishMode.Private);
            switch (publishMode)
            {
                default:
                    throw UnsupportedOperation.Make($"Publish mode '{publishMode}' is not supported in this operation");
                case PublishMode.Shared:
                case PublishMode.Private:
                case PublishMode.PrivateRestricted:
                case PublishMode.PublicFilterPrivateData:
                    // ok
                    break;
            }

            string jsonFilter = Functions.GetParameterValue(parameters, "Filter", null);

            ids.ViewId = SqlUtils.CreateView(
                operation.Connection,
                operation.Transaction,
                ids.ModelId.Value,
                SessionManager.CurrentUserId,
                parentViewInternal != null ? (inheritFromParent ? parentViewInternal.Id : parentViewInternal.ParentId) : 0,
                publishMode,
                name,
                sampleSize,
                jsonFilter
            );

            parentView = parentViewInternal;
            CoreObject.View view = operation.GetViews(
                this,
                new[] { ids.ViewId.Value }).First();

            if (view == null)
            {
                throw UnsupportedOperation.Make($"Invalid new filter id: {ids.ViewId.Value}");
            }
            return view;
        }
    }
}
