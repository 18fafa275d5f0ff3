/*
 * Reads, saves and deletes filters (views) and builds the SQL that loads reports. When the
 * metadata database is not SQL Server, filter reads and deletes go through the GetFilters and
 * DeleteFilters operations on this core cast to InMemoryCore. Otherwise they run inside
 * SqlDatabaseOperation wrappers on a shared connection and transaction. Reads check model
 * compatibility and read permission once per distinct model, then refresh each view's cache.
 * SetView validates the view, creates its row when the id is zero, checks rights against the
 * stored copy, updates PA_VIEW and optionally its rules, then syncs the model's copy. DeleteViews
 * refuses filters used by bookmarks, reparents child views, detaches dependent rows and updates
 * model counters after commit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Serialization;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;
using Selvano.Utils.Calc;
using Functions = Selvano.Utils.Functions;
using SqlUtils = Selvano.ProcessAnalyzer.Common.Sql.SqlUtils;

namespace Selvano.ProcessAnalyzer.Common.Core
{
	public abstract partial class SqlCore : CoreInterface, ICoreInterface, IDisposable
	{
		#region Filters

		/// <summary>
		/// The parameters dictionary is used only on the SQL Server path; the context path always
		/// checks permissions.
		/// </summary>
		public IEnumerable<View> GetViews(IEnumerable<long> viewIds, IDictionary<string, string> parameters = null)
		{
			if (!IsSqlServerMetadataDatabase) return GetViewsFromContext(viewIds, true);
			return SqlDatabaseOperation.OperationWrapper(() => SqlDatabaseOperation.GetSafeOperation(ConnectionString, SessionManager), 
				(operation) => GetViews(viewIds, parameters, operation.Connection, operation.Transaction, true), "GetViews (viewIds, no connection)");
		}

		public View GetView(long viewId)
		{
			// Both paths turn an empty result into UnauthorizedAccess, so a missing id and a
			// hidden one look the same to the caller.
			if (!IsSqlServerMetadataDatabase) return GetViewsFromContext(new[] { viewId }, true).FirstOrDefault() ?? throw UnauthorizedAccess.Make($"Unable to access filter with id {viewId}");
			return SqlDatabaseOperation.OperationWrapper(() => SqlDatabaseOperation.GetSafeOperation(ConnectionString, SessionManager), 
				(operation) => { var result = GetView(viewId, operation.Connection, operation.Transaction, null, true); if (result == null) throw UnauthorizedAccess.Make($"Unable to access filter with id {viewId}"); return result; }, "GetView");
		}

		/// <summary>
		/// The filters read through the metadata database context (on the other providers than SQL Server), kept in the view cache as the
		/// views read by SQL are.
		/// </summary>
		internal View[] GetViewsFromContext(IEnumerable<long> viewIds, bool checkPermissions)
		{
			// Blocks on the asynchronous Execute through GetAwaiter().GetResult(); the cast
			// requires this core to be an InMemoryCore, or it throws InvalidCastException.
			var views = new Common.Sql.Operations.Filters.GetFilters((InMemoryCore)this).Execute(new Common.Sql.Operations.Filters.GetFilters.Request
				{ UserId = SessionManager.CurrentUserId, FilterIds = viewIds, CheckPermissions = checkPermissions }).GetAwaiter().GetResult().Filters;
			// Refreshing each view's cache here keeps context-read filters cached the same way as
			// filters read through SQL.
			views.Each(view => view.RefreshCache(this));
			return views;
		}

		/// <summary>
		/// Returns null when the id is not returned, unlike GetView(long), which throws in that
		/// case.
		/// </summary>
		public View GetView(long viewId, SqlConnection connection, SqlTransaction transaction = null, IDictionary<string, string> parameters = null, bool checkPermissions = true)
		{
			return GetViews(new[] { viewId }, parameters, connection, transaction, checkPermissions).FirstOrDefault();
		}

		public IEnumerable<View> GetViews(IEnumerable<long> viewIds, IDictionary<string, string> parameters, SqlConnection connection, SqlTransaction transaction = null, bool checkPermissions = true)
		{
			// Filled by the per-view callback, so it holds each distinct model id once; views
			// without a model id are recorded as 0.
			var checkModels = new HashSet<long>();
			var viewsRequested = SqlDatabaseOperation.OperationWrapper(() => new SqlDatabaseOperation(connection, transaction) { SessionManager = SessionManager },
				(operation) =>
				{
					var result = operation.GetViews(this, viewIds, parameters, view => { checkModels.Add(view.ModelId ?? 0); });
					// Runs inside the operation, so compatibility is checked on the same
					// connection and transaction before any permission check.
					checkModels.Each(operation.CheckModelCompatibilityVersion);
					return result;
				}, "GetViews");
			// Read permission is checked once per distinct model, not per view, and only after the
			// views have been loaded.
			if (checkPermissions)
				checkModels.Each(item => SessionManager.CheckUserPermissionForModel(new[] { PermissionType.Read }, item));
			// ToList forces the sequence to be enumerated so every returned view refreshes its
			// cache before the sequence is handed back.
			viewsRequested.ToList().ForEach(item => item.RefreshCache(this));
			return viewsRequested;
		}


		/// <summary>
		/// Creates a new filter for a model.
		/// </summary>
		/// <param name="view">Filter (view) to be created.</param>
		/// <param name="operation">Loaded database operation.</param>
		/// <param name="skipCreate">If true, the view has already been created earlier, and it only needs to be set.</param>
		/// <param name="idMapper">Mapping from previous serialized view ids to the new ids of the POCO's.</param>
		/// <param name="parameters">A dictionary containing optional parameters for some advanced implementation scenarios.</param>
		public void CreateNewView(View view, SqlDatabaseOperation operation, bool skipCreate, IdMapper idMapper, IDictionary<string, string> parameters = null)
		{
			// Kept so the caller's object gets its previous id back if creation or SetView fails,
			// and is not left with an id from an unfinished insert.
			var oldViewId = view.Id;
			try
			{
				if (!skipCreate)
				{
					// Unlike the create path in SetView, this keeps the view's own creator and
					// publish mode instead of the current user and Private.
					view.Id = SqlUtils.CreateView(operation.Connection, operation.Transaction, view.ModelId ?? 0, view.CreatedByUserId, view.ParentId, view.PublishMode, view.Name, GetDefaultCaseSampleSize());
					// An old id of 0 means the view had no serialized id, so there is nothing to
					// map; e.g. serialized id 12 created as 345 records 12→345.
					if (oldViewId != 0)
						idMapper.AddViewIdMapping(oldViewId, view.Id);
				}
				// No permission check, directCopy keeps creator and modification details, and
				// creatingViewCopy skips the re-read before the model update.
				SetView(view, operation, false, true, parameters, idMapper, true);
				view.RefreshCache(this);
			}
			catch (Exception)
			{
				view.Id = oldViewId;
				throw;
			}
		}

		/// <summary>
		/// Runs SetView with permission checks in its own operation, commits, and returns the id,
		/// which is the new one if the view was created.
		/// </summary>
		public long SetView(View view, IDictionary<string, string> parameters = null)
		{
			return SqlDatabaseOperation.OperationWrapper(ConnectionString, true, (operation) =>
			{
				SetView(view, operation, true, false, parameters);
				operation.Commit();
				return view.Id;
			}, "SetView");
		}

		/// <summary>
		/// Creates or updates a filter.
		/// </summary>
		/// <param name="view">Filter (view) to be created or updated.</param>
		/// <param name="operation">Loaded database operation.</param>
		/// <param name="checkPermissions">If true, user's permissions will be asserted.</param>
		/// <param name="directCopy">If true, SetView will not modify creator and modification details.</param>
		/// <param name="parameters">A dictionary containing optional parameters for some advanced implementation scenarios.</param>
		/// <param name="idMapper">Mapping from previous serialized view ids to the new ids of the POCO's.</param>
		/// <param name="creatingViewCopy">If true, view is being created from a copy and the application of the copy method will take care of updating model cache for the new view, and SetView should skip that.</param>
		public void SetView(View view, SqlDatabaseOperation operation, bool checkPermissions = true, bool directCopy = false, IDictionary<string, string> parameters = null, IdMapper idMapper = null, bool creatingViewCopy = false)
		{
			// Rejects content that the server version cannot calculate before anything is written.
			if (!view.IsValidForCalculation)
				throw UnsupportedOperation.Make("Unable to persist the view that contains information unsupported by the used server version.");

			var isNew = false;
			// A view needs either its own id or a model id; with neither there is no model to
			// check or attach it to.
			if ((view.Id == 0) && (view.ModelId == null))
				throw UnsupportedOperation.Make("Either model id or view id should be specified when calling SetView.");
			if (view.Id != 0)
				operation.CheckModelCompatibilityVersionByViewId(view.Id);
			else
				operation.CheckModelCompatibilityVersion(view.ModelId ?? 0);
			// Existing views are checked at filter level, new ones at model level; the else binds
			// to the inner if.
			if (checkPermissions)
				if (view.Id != 0)
					SessionManager.CheckUserPermissionForFilter(new [] { PermissionType.ModifyModelDefaultAndOwnedFilters }, view.Id);
				else
					SessionManager.CheckUserPermissionForModel(new[] { PermissionType.ModifyModelDefaultAndOwnedFilters }, view.ModelId ?? 0);
			if (view.Id == 0)
			{
				// New rows always start as Private and owned by the current user; the UPDATE below
				// then writes the requested publish mode, so promoting a new view to Default still
				// passes the rights check.
				view.Id = SqlUtils.CreateView(operation.Connection, operation.Transaction, view.ModelId ?? 0, SessionManager.CurrentUserId, view.ParentId, PublishMode.Private, view.Name, DateTime.Now, GetDefaultCaseSampleSize(), view.RulesJson);
				isNew = true;
			}
			// Loads the stored state, or the just-created row, to compare publish mode, owner,
			// model and case sample size against.
			var oldView = operation.GetViews(this, new [] { view.Id }).First();
			// Touching a Default filter, or making one Default, needs model-level manage rights;
			// any other change by a non-creator needs OwnerRead on the project.
			if ((oldView.PublishMode == PublishMode.Default) || ((oldView.PublishMode != view.PublishMode) && (view.PublishMode == PublishMode.Default)))
				CheckUserManageViewsRights(view.ModelId ?? 0, (oldView.PublishMode == PublishMode.Default) ? "modify model default filter" : $"change publish mode to '{view.PublishMode}'");
			else if ((oldView.CreatedByUserId != SessionManager.CurrentUserId) && (!SessionManager.UserHasPermissionForProject(new[] { PermissionType.OwnerRead }, oldView.ProjectId)))
				throw UnsupportedOperation.Make($"User does not have rights to modify filter '{oldView.Name}' (Id={oldView.Id}) in model (Id={oldView.ModelId})");
			if (oldView.ModelId != view.ModelId)
				throw UnsupportedOperation.Make($"Can not move filter (id={view.Id}) in model (Id={oldView.ModelId}) to another model (Id={view.ModelId}).");
			// Only an existing Default filter that is demoted triggers this compatibility update
			// for the model view.
			if (!isNew && oldView.PublishMode == PublishMode.Default && view.PublishMode != PublishMode.Default)
				operation.UpdateModelCompatibilityVersionForModel(view.ModelViewId, 3);

			if (oldView.PublishMode != view.PublishMode)
			{
				var chageDescription = isNew ? $"set to {view.PublishMode}" : $"changed from {oldView.PublishMode} to {view.PublishMode}";
				Log.WriteLogEntry($"Publish mode {chageDescription} in filter (id={view.Id}) in model (Id={view.ModelId}).");
			}

			oldView.RefreshCache(this);

			// When the filter becomes Default, SQL from GetModelDefaultsToPublicSql is prepended
			// to the same batch so it runs before the UPDATE; otherwise nothing is prepended.
			var modelUpdateSavepoint = (view.PublishMode == PublishMode.Default) && (oldView.PublishMode != PublishMode.Default) ? SqlUtils.GetModelDefaultsToPublicSql() : "";

			// The creator column is written only for direct copies; ordinary saves leave the
			// original creator.
			var command = SqlUtils.CreateCommand(operation.Connection, operation.Transaction, $@"
{modelUpdateSavepoint}

UPDATE PA_VIEW
SET 
  VIE_NAME = @viewName, 
  VIE_CASE_SAMPLE_SIZE = @caseSampleSize,
  VIE_PUBLISH_MODE = @publishMode,
  VIE_DESCRIPTION = @description,
  VIE_LAST_MODIFIED_BY = @userId,
  VIE_LAST_MODIFIED_DATE = @lastModifiedDate,
  VIE_RECALCULATION_MODE = @recalculationMode,
  VIE_CONFIGURATION = @json
  {(directCopy ? ", VIE_CREATED_BY = @createdByUserId" : "")}
WHERE 
  VIE_ID = @viewId
");
			command.Parameters.Add(new SqlParameter("@viewId", SqlDbType.BigInt) { Value = view.Id });
			command.Parameters.Add(new SqlParameter("@viewName", SqlDbType.NVarChar) { Value = view.Name });
			command.Parameters.Add(new SqlParameter("@caseSampleSize", SqlDbType.BigInt) { Value = view.CaseSampleSize });
			command.Parameters.Add(new SqlParameter("@publishMode", SqlDbType.Int) { Value = (int) view.PublishMode });
			command.Parameters.Add(new SqlParameter("@recalculationMode", SqlDbType.Int) { Value = view.IntRecalculationMode });
			command.Parameters.Add(new SqlParameter("@description", SqlDbType.NText) { Value = view.Description });
			// A null RulesJson is stored as database NULL.
			command.Parameters.AddWithValue("@json", (object) view.RulesJson ?? DBNull.Value);
			// Direct copies keep the source's modifier and modification date (see the date
			// parameter below); ordinary saves stamp the current user and DateTime.Now.
			command.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = directCopy ? view.LastModifiedByUserId : SessionManager.CurrentUserId });
			command.Parameters.Add(new SqlParameter("@createdByUserId", SqlDbType.Int) { Value = view.CreatedByUserId });
			command.Parameters.Add(new SqlParameter("@lastModifiedDate", SqlDbType.DateTime) { Value = directCopy ? view.LastModifiedDate : DateTime.Now });
			command.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = view.ModelId });
			command.ExecuteNonQuery();
			// Rule rows, hidden settings and visible-attribute recalculation run only when
			// IncludeFilterRules is true, which defaults to false, so a plain save updates just
			// the PA_VIEW row.
			var viewRulesUpdated = Functions.GetParameterValue(parameters, "IncludeFilterRules", false);
			var caseSampleSizeChanged = oldView.CaseSampleSize != view.CaseSampleSize;
			if (viewRulesUpdated)
			{
				view.WriteRulesToDatabase(operation, idMapper);
				var recalculateVisibleAttributes = Functions.GetParameterValue(parameters, "RecalculateVisibleAttributes", false);
				// Hidden event types and attributes are written only when the view reports them as
				// valid.
				if (view.HiddenObjectsValid)
					operation.UpdateViewSettings(view.Id, view.HiddenEventTypes.ToList(), view.HiddenCaseAttributes.ToList(), view.HiddenEventAttributes.ToList());
				if (recalculateVisibleAttributes)
					operation.RecalculateVisibleAttributes(view);
			}

			operation.OnViewChanged(view.Id, SessionManager.CurrentUserId);

			// Cached results are discarded when rules were written or the sample size changed,
			// e.g. 1000 to 5000; a rename alone keeps them.
			if (viewRulesUpdated || caseSampleSizeChanged)
				RemoveCachedDataForView(view);
			var fromCopy = isNew || creatingViewCopy;

			// Existing views are reloaded with rules and pretty expression parameters so the model
			// gets the stored state; only the local variable is replaced, not the caller's object.
			if (!fromCopy)
				view = operation.GetViews(this, new[] { view.Id }, new Dictionary<string, string> { { "IncludeFilterRules", true.ToString(CultureInfo.InvariantCulture) }, { "IncludePrettyExpressionParameters", true.ToString(CultureInfo.InvariantCulture) } }).First();
			UpdateViewForModel(view, fromCopy);
		}


		/// <summary>
		/// Step up of the views tree structure until a valid, existing view id is found.
		/// </summary>
		/// <param name="views">Dictionary with all views in this model.</param>
		/// <param name="viewId">View id we have to find the parent for.</param>
		private long GetValidParentId(IDictionary<long,View> views, long viewId)
		{
			// Walks up while the parent is itself in the dictionary. E.g. deleting B (parent A)
			// and C (parent B): for C the parent B is in the set, B's parent A is not, so A is
			// returned. A null parent ends as 0; viewId itself must be a key.
			long? parentId = viewId;
			do
			{
				parentId = views[parentId ?? 0].ParentId;
			} while (views.ContainsKey(parentId ?? 0));
			return parentId ?? 0;
		}

		public void DeleteViews(IEnumerable<long> viewIds, IDictionary<string, string> parameters = null)
		{
			// Other metadata providers delete through the DeleteFilters operation and skip every
			// SQL step below.
			if (!IsSqlServerMetadataDatabase)
			{
				new Common.Sql.Operations.Filters.DeleteFilters((InMemoryCore)this).Execute(new Common.Sql.Operations.Filters.DeleteFilters.Request
					{ UserId = SessionManager.CurrentUserId, FilterIds = viewIds }).GetAwaiter().GetResult();
				return;
			}
			using (new DebugTimer("", true))
			{

				SqlDatabaseOperation.OperationWrapper(ConnectionString, true, (operation) =>
				{
					// Get all views to delete
					var viewsToDelete = GetViews(viewIds, null, operation.Connection, operation.Transaction).ToArray();
					foreach (var view in viewsToDelete)
						if (view.PublishMode == PublishMode.Default)
							CheckUserManageViewsRights(view.ModelId ?? 0, "delete model default filter");
						else if ((view.CreatedByUserId != SessionManager.CurrentUserId) && (!SessionManager.UserHasPermissionForProject(new[] { PermissionType.OwnerRead }, view.ProjectId)))
							throw UnsupportedOperation.Make($"User does not have rights to delete filter '{view.Name}' (Id={view.Id}) in model (Id={view.ModelId})");
					// Compatibility is checked once per distinct model of the views being deleted.
					viewsToDelete.Select(item => item.ModelId).Distinct().ToList().ForEach(item => { operation.CheckModelCompatibilityVersion(item ?? 0); });
					var existingViews = viewsToDelete.ToDictionary(view => view.Id, view => view);
					// Two progress steps per view, matching the two AdvanceProgress calls in the
					// loop.
					ProgressHelper.IncreaseProgressMaximum(existingViews.Count * 2, false);
					// Actually delete them from database
					foreach (var view in viewsToDelete)
					{
						var dependentBookmarks = new Dictionary<long, string>();

						// The id must be followed by ';' or end the setting value, so a longer id
						// with the same leading digits does not match.
						SqlCommand resCommand = operation.CreateCommand(@"
SELECT RES_REPORT_ID, REP_NAME
FROM PA_REPORT_SETTING
INNER JOIN PA_REPORT
  ON RES_REPORT_ID = REP_ID
WHERE REP_MODEL_ID = @modelId AND RES_KEY = 'BenchmarkSettings' AND 
      (RES_VALUE LIKE '%FilterId\=' + CONVERT(VARCHAR(255), @viewId) + ';%' OR
       RES_VALUE LIKE '%FilterId\=' + CONVERT(VARCHAR(255), @viewId) )
", CommandType.Text, 10000);
						resCommand.Parameters.Add(new SqlParameter("@viewId", SqlDbType.BigInt) { Value = view.Id });
						resCommand.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = view.ModelId });
						using (var resReader = resCommand.ExecuteStackReader())
							while (resReader.Read())
								dependentBookmarks[resReader.GetInt64()] = resReader.GetString();
						// Any bookmark whose benchmark settings use this filter aborts the whole
						// call, with each bookmark listed by name and id.
						if (dependentBookmarks.Count > 0)
						{
							var bookmarksList = string.Join(Environment.NewLine, dependentBookmarks.Keys.Select(item => $"{dependentBookmarks[item]} (id: {item.ToString(CultureInfo.InvariantCulture)})"));
							throw UnsupportedOperation.Make($"Filter can not be deleted. The following bookmarks use this filter in their analysis settings: {Environment.NewLine}{bookmarksList}");
						}

						// Rule inheritance links, child views and reports are detached first; then
						// parameters, rules and finally the PA_VIEW row are deleted.
						var command = operation.CreateCommand(@"
UPDATE 
  PA_VIEW_FILTER_RULE
SET 
  VFR_INHERITED_FROM_ID = NULL
WHERE
  VFR_INHERITED_FROM_ID IN (SELECT VFR_ID FROM PA_VIEW_FILTER_RULE WHERE VFR_VIEW_ID = @viewId);

UPDATE 
  PA_VIEW
SET
  VIE_PARENT_ID = @parentViewId
WHERE
  VIE_ID IN 
    (
      SELECT
        VIE_ID
      FROM
        PA_VIEW
      WHERE
        VIE_PARENT_ID = @viewId  
    );

UPDATE 
  PA_REPORT
SET
  REP_VIEW_ID = NULL
WHERE
  REP_VIEW_ID = @viewId;

DELETE FROM PA_VIEW_FILTER_RULE_PARAMETER WHERE VFP_FILTER_RULE_ID IN (SELECT VFR_ID FROM PA_VIEW_FILTER_RULE WHERE VFR_VIEW_ID = @viewId);
DELETE FROM PA_VIEW_FILTER_RULE WHERE VFR_VIEW_ID = @viewId;
DELETE FROM PA_VIEW WHERE VIE_ID = @viewId;
", CommandType.Text, 10000);

						// Uses the whole deletion set so children are never reparented onto
						// another view deleted in this call; 0 becomes NULL, making them
						// top-level.
						var parentViewId = GetValidParentId(existingViews, view.Id);
						command.Parameters.Add(new SqlParameter("@viewId", SqlDbType.BigInt) { Value = view.Id });
						command.Parameters.AddWithValue("@parentViewId", parentViewId != 0 ? (object) parentViewId : DBNull.Value);
						command.ExecuteNonQuery();
						ProgressHelper.AdvanceProgress(1);
						DeleteViewForModel(view);
						ProgressHelper.AdvanceProgress(1);
					}

					// Counters are recomputed from PA_VIEW after commit, once per model of the
					// deleted views.
					operation.Commit();
					if (viewsToDelete.Any())
						operation.UpdateModelCounters(viewsToDelete.Select(item => item.ModelId ?? 0), "MOD_NUM_VIEWS = (SELECT COUNT(1) FROM PA_VIEW WITH(NOLOCK) WHERE VIE_MODEL_ID = MOD_ID)");
				}, "DeleteViews");
			}
		}

		/// <summary>
		/// Model id 0 always fails, so a Default filter without a model can never be modified or
		/// deleted.
		/// </summary>
		private void CheckUserManageViewsRights(long modelId, string action)
		{
			if ((modelId == 0) || (!SessionManager.UserHasPermissionForModel(new[] { PermissionType.OwnerRead }, modelId)))
				throw UnsupportedOperation.Make($"User not have rights to {action} in model (Id={modelId})");
		}
		#endregion

		#region Reports
		/// <summary>
		/// Opens its own operation and delegates to the connection-based overload.
		/// </summary>
		public IEnumerable<Report> GetReports(IEnumerable<long> reportIds, IDictionary<string, string> parameters = null)
		{
			return SqlDatabaseOperation.OperationWrapper(ConnectionString, false, (operation) => GetReports(reportIds, operation.Connection, operation.Transaction, parameters), "GetReports");
		}

		/// <summary>
		/// Returns null when the report is not returned.
		/// </summary>
		public Report GetReport(long reportId, SqlConnection connection, SqlTransaction transaction = null, IDictionary<string, string> parameters = null)
		{
			return GetReports(new[] { reportId }, connection, transaction, parameters).FirstOrDefault();
		}

		private static string GetReportRetrievalSql(string whereConditions, IDictionary<string, string> parameters, string joinSql = "", string initTemporaryTableSql = "", string finalizeTemporaryTableSql = "")
		{
			// Hidden reports are excluded unless IncludeHiddenReports is true; " AND " is added
			// only when conditions already exist, e.g. "REP_MODEL_ID = 5" becomes "REP_MODEL_ID =
			// 5 AND (REP_PUBLISH_MODE <> …)".
			whereConditions += Functions.GetParameterValue(parameters, "IncludeHiddenReports", false) ? "" : whereConditions.IfNotEmptyReturn(" AND ", "") + $"(REP_PUBLISH_MODE <> {(int) PublishMode.Hidden})";
			// Returns two result sets with the same joins and filter: the report rows, then their
			// settings. The RIGHT OUTER JOIN yields a row per report even with no settings
			// (nulls). The optional init and finalize SQL wrap both queries.
			return $@"
{initTemporaryTableSql}
SELECT 
  REP_MODEL_ID,
  REP_VIEW_ID,
  REP_ID,
  REP_NAME, 
  REP_SHEET_NAME,
  REP_DESCRIPTION,
  REP_FLAGS,
  REP_CREATED_DATE,
  REP_CREATED_BY,
  REP_LAST_MODIFIED_DATE,
  REP_LAST_MODIFIED_BY,
  REP_PUBLISH_MODE,
  REP_NUM_OPENS
FROM 
  PA_REPORT
    {joinSql}
{whereConditions.IfNotEmptyReturn("WHERE " + whereConditions, "")};

SELECT
  RES_REPORT_ID,
  RES_KEY,
  RES_VALUE
FROM
  PA_REPORT_SETTING
    RIGHT OUTER JOIN PA_REPORT ON
      REP_ID = RES_REPORT_ID
    {joinSql}
{whereConditions.IfNotEmptyReturn("WHERE " + whereConditions, "")}
ORDER BY
  RES_REPORT_ID;

{finalizeTemporaryTableSql}
";
		}
		#endregion
	}
}
