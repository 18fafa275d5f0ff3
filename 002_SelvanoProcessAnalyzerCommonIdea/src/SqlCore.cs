/*
 * Reads, saves and soft-deletes ideas against SQL Server and filters the results by the current
 * session's permissions. DoGetIdeas builds one text query: for a Model, Project or other
 * non-IdeaId id type, a recursive CTE walks from the chosen roots down through IDE_PARENT_ID
 * links; when no ids are given for an IdeaId query, model and project rows are added as
 * idea-shaped feed rows. GetIdeas then drops rows the user cannot read and sets IsEditable and
 * IsDeletable. SetIdea and DeleteIdeas call GetIdeas first, so the read filter and those flags
 * decide whether a write may go ahead.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Linq;
using Selvano.Utils;
using Selvano.ProcessAnalyzer.Common.Sql;

namespace Selvano.ProcessAnalyzer.Common.IdeaFeed {
	public class SqlCore : IIdeaFeedCore {

		/// <summary>
		/// Supplies the current user id and all permission checks; every read and write in this
		/// class depends on it.
		/// </summary>
		private readonly ISessionManagerBase sessionManager;

		/// <summary>
		/// Used to open a new operation or connection whenever the caller does not pass an existing
		/// operation.
		/// </summary>
		public string ConnectionString { get; private set; }

		public SqlCore(ISessionManagerBase sessionManager, string connectionString) {
			this.sessionManager = sessionManager;
			ConnectionString = connectionString;
		}

		/// <summary>
		/// Presents a PA_MODEL row as a ModelFeed idea: the model id fills both IDE_ID and
		/// IDE_MODEL_ID, the name becomes the header, and last-modified values fall back to the
		/// created values. The inner Format fills in the type and the prefix and turns {{0}} into
		/// {0}. The outer Format then inserts the three NULL related-object columns when
		/// finalizeFields is true, or nothing when it is false. Example: prefix "m." gives
		/// "m.MOD_ID AS IDE_ID".
		/// </summary>
		private static string GetModelFeedSelectFromDatabaseFields(string fieldPrefix = "", bool finalizeFields = false) {
			//Idea.IdeaType.ModelFeed = 2
			//Idea.IdeaType.ProjectFeed = 3
			return string.Format(string.Format(@"
{1}MOD_ID AS IDE_ID,
CAST(NULL AS BIGINT) AS IDE_PROJECT_ID,
{1}MOD_ID AS IDE_MODEL_ID,
CAST(NULL AS BIGINT) AS IDE_PARENT_ID,
CAST(NULL AS BIGINT) AS IDE_FEED_ID,
CAST(NULL AS INT) AS IDE_RELATED_TO_OBJECT_TYPE,
CAST(NULL AS BIGINT) AS IDE_RELATED_TO_OBJECT_ID,
{{0}}
CAST({1}MOD_NAME AS NVARCHAR(MAX)) AS IDE_HEADER,
{1}MOD_DESCRIPTION AS IDE_TEXT,
{0} AS IDE_TYPE,  
0 AS IDE_FLAGS,
{1}MOD_CREATED_DATE AS IDE_CREATED_DATE,
{1}MOD_CREATED_BY AS IDE_CREATED_BY,
COALESCE({1}MOD_LAST_MODIFIED_DATE, {1}MOD_CREATED_DATE) AS IDE_LAST_MODIFIED_DATE,
COALESCE({1}MOD_LAST_MODIFIED_BY, {1}MOD_CREATED_BY) AS IDE_LAST_MODIFIED_BY
", (int)Idea.IdeaType.ModelFeed, fieldPrefix), finalizeFields ? @"
CAST(NULL AS NVARCHAR(MAX)) AS IDE_RELATED_TO_OBJECT_NAME,
CAST(NULL AS DATETIME) AS IDE_RELATED_TO_OBJECT_CREATED_DATE,
CAST(NULL AS INT) AS IDE_RELATED_TO_OBJECT_CREATED_BY_USER_ID,
" : ""
			);
		}

		/// <summary>
		/// Same shape as the model variant but for PA_PROJECT rows as ProjectFeed ideas: the
		/// project id fills IDE_ID and IDE_PROJECT_ID, and IDE_MODEL_ID stays NULL. The column
		/// order must match the model variant and the idea columns, or the UNION ALL queries no
		/// longer line up.
		/// </summary>
		private static string GetProjectFeedSelectFromDatabaseFields(string fieldPrefix = "", bool finalizeFields = false) {
			//Idea.IdeaType.ModelFeed = 2
			//Idea.IdeaType.ProjectFeed = 3
			return string.Format(string.Format(@"
{1}PRO_ID AS IDE_ID,
{1}PRO_ID AS IDE_PROJECT_ID,
CAST(NULL AS BIGINT) AS IDE_MODEL_ID,
CAST(NULL AS BIGINT) AS IDE_PARENT_ID,
CAST(NULL AS BIGINT) AS IDE_FEED_ID,
CAST(NULL AS INT) AS IDE_RELATED_TO_OBJECT_TYPE,
CAST(NULL AS BIGINT) AS IDE_RELATED_TO_OBJECT_ID,
{{0}}
CAST({1}PRO_NAME AS NVARCHAR(MAX)) AS IDE_HEADER,
{1}PRO_DESCRIPTION AS IDE_TEXT,
{0} AS IDE_TYPE,  
0 AS IDE_FLAGS,
{1}PRO_CREATED_DATE AS IDE_CREATED_DATE,
{1}PRO_CREATED_BY AS IDE_CREATED_BY,
COALESCE({1}PRO_LAST_MODIFIED_DATE, {1}PRO_CREATED_DATE) AS IDE_LAST_MODIFIED_DATE,
COALESCE({1}PRO_LAST_MODIFIED_BY, {1}PRO_CREATED_BY) AS IDE_LAST_MODIFIED_BY
", (int)Idea.IdeaType.ProjectFeed, fieldPrefix), finalizeFields ? @"
CAST(NULL AS NVARCHAR(MAX)) AS IDE_RELATED_TO_OBJECT_NAME,
CAST(NULL AS DATETIME) AS IDE_RELATED_TO_OBJECT_CREATED_DATE,
CAST(NULL AS INT) AS IDE_RELATED_TO_OBJECT_CREATED_BY_USER_ID,
" : ""
			);
		}
		/// <summary>
		/// Runs a single query on the given operation and turns each row into an Idea, with no
		/// permission filtering; GetIdeas does that. The query is built in layers: an optional CTE
		/// prefix (ideaSource), a source that may be wrapped in a union with feed rows, the shared
		/// select and join fragments, and then WHERE and ORDER BY.
		/// </summary>
		private IEnumerable<Idea> DoGetIdeas(IEnumerable<long> ids, IDictionary<string, string> parameters, SqlDatabaseOperationBase operation) {
			var result = new List<Idea>();

			//build restricitions on the result set
			String whereClause = "";
			// Flat listings sort by header; hierarchical queries replace this with HierarchyOrder
			// so that children follow their parents.
			string orderBy = "IDE_HEADER";

			String tableName = Constants.IDEA_TABLE;
			string ideaSource = "";

			//fields selected maintain the same sequence and datatype of fields in the database table and in the Idea class
			string selectFields, selectDataFields, selectJoin;
			// Fills the data columns, the full select list and the join clause, all prefixed
			// "fieldSource."; every later SELECT aliases its source as fieldSource so these
			// fragments fit unchanged.
			Idea.GetSelectFromDatabaseFields("fieldSource.", out selectDataFields, out selectFields, out selectJoin);

			// Flat results report depth 0; the hierarchy branch replaces this with the depth
			// computed in the CTE.
			string hierarchyListing = "0 AS IDE_HIERARCHY_DEPTH";

			// Set only for an IdeaId query with null ids, where they add every model and project
			// as a feed row; the idea-type filter below may clear them again.
			bool modelFeedsAsIdeas = false;
			bool projectFeedsAsIdeas = false;

			//Parameters used to specify what child rows of a primary row (i.e. a where Model Guid etc..) To retrive 
			int feedType = Functions.GetParameterValue(parameters, Constants.PARAMETER_FEED_TYPE, -1);
			// A feed type of -1 means none was given; the id type defaults to IdeaId.
			int idType = Functions.GetParameterValue<int>(parameters, Constants.PARAMETER_ID_TYPE, (int)IdParameterTypes.IdeaId); //IDEA for default

			// Without a feed type, the ids are read as the kind the id type names. When both are
			// given, only the Model-to-Project pair translates the ids, replacing model ids with
			// project ids; other differing pairs keep the ids but query by the feed type.
			if (feedType == -1) {
				feedType = idType;
			} else {
				if ((idType != feedType) && (idType == (int)IdParameterTypes.Model) && (feedType == (int)IdParameterTypes.Project)) {
					//first convert the model id to project id
					ids = operation.GetProjectIdsForModelIds(ids).ToList();
				}
			}

			// For IdeaId, a non-null list restricts the query to exactly those ideas with no
			// hierarchy, and a null list selects every idea and turns on both feed sources.
			var idParameterType = (IdParameterTypes)feedType;
			if (idParameterType == IdParameterTypes.IdeaId) {
				//non hierarchical operations: PARAMETER_ID_TYPE id basically ignored
				if (ids != null)
					whereClause = String.Format(@"
(IDE_ID IN ({0}))
", String.Join(",", ids));
				else {
					modelFeedsAsIdeas = true;
					projectFeedsAsIdeas = true;
				}
			} else {
				string hirearchyColumns, recusrivePart;

				// Anchor rows are the chosen models shown as ModelFeed ideas. Each gets a row
				// number by last-modified date, zero-padded to seven digits so that text order
				// matches number order; for example, the third becomes "0000003". A child joins a
				// parent that is not a feed through IDE_PARENT_ID, and a top-level idea joins its
				// ModelFeed anchor through IDE_MODEL_ID.
				if (idParameterType == IdParameterTypes.Model) {
					hirearchyColumns = String.Format(@"
    SELECT 
{2}
      , RIGHT('0000000'+ (CAST(ROW_NUMBER() OVER (ORDER BY MOD_LAST_MODIFIED_DATE ASC) AS NVARCHAR(MAX))), 7) AS HierarchyOrder
      , 0 AS IDE_HIERARCHY_DEPTH
    FROM {0}
    WHERE (MOD_ID IN ({1}))
", "PA_MODEL"
 , String.Join(",", ids ?? Enumerable.Empty<long>())
 , GetModelFeedSelectFromDatabaseFields() //(object with onject type id = 2
);
					//Get child hierarchy
					recusrivePart = String.Format(@"
	    ((res.IDE_ID = fieldSource.IDE_PARENT_ID) AND (res.IDE_TYPE <> {0}))
		 OR 
		((fieldSource.IDE_PARENT_ID IS NULL) AND (res.IDE_ID = fieldSource.IDE_MODEL_ID) AND (res.IDE_TYPE = {0}))
", (int)Idea.IdeaType.ModelFeed
);
				} else if (idParameterType == IdParameterTypes.Project) {
					// Project variant: the anchors are projects shown as ProjectFeed ideas, and
					// top-level ideas attach to them through IDE_PROJECT_ID.
					hirearchyColumns = String.Format(@"
    SELECT 
{2}
      , RIGHT('0000000'+ (CAST(ROW_NUMBER() OVER (ORDER BY PRO_LAST_MODIFIED_DATE ASC) AS NVARCHAR(MAX))), 7) AS HierarchyOrder
      , 0 AS IDE_HIERARCHY_DEPTH
    FROM {0}
    WHERE (PRO_ID IN ({1}))
", "PA_PROJECT"
 , String.Join(",", ids ?? Enumerable.Empty<long>())
 , GetProjectFeedSelectFromDatabaseFields()
);
					//Get child hierarchy
					recusrivePart = String.Format(@"
	    ((res.IDE_ID = fieldSource.IDE_PARENT_ID) AND (res.IDE_TYPE <> {0}))
		 OR 
		((fieldSource.IDE_PARENT_ID IS NULL) AND (res.IDE_ID = fieldSource.IDE_PROJECT_ID) AND (res.IDE_TYPE = {0}))
", (int)Idea.IdeaType.ProjectFeed
);
				} else {
					// Any other id type treats the ids as idea ids: the anchors are those ideas
					// themselves, and descendants are reached only through IDE_PARENT_ID.
					hirearchyColumns = String.Format(@"
    SELECT 
      {2} 
      , RIGHT('0000000'+ (CAST(ROW_NUMBER() OVER (ORDER BY fieldSource.IDE_LAST_MODIFIED_DATE ASC) AS NVARCHAR(MAX))), 7) AS HierarchyOrder
      , 0 AS IDE_HIERARCHY_DEPTH
    FROM {0} AS fieldSource
    WHERE (IDE_ID IN ({1}))
", tableName
 , String.Join(",", ids ?? Enumerable.Empty<long>())
 , selectDataFields
);

					//Get child hierarchy
					recusrivePart = String.Format(@"
	    ((res.IDE_ID = fieldSource.IDE_PARENT_ID) AND (res.IDE_TYPE <> {0}))
", (int)Idea.IdeaType.ModelFeed
);

				}

				// The recursive step appends a zero-padded row number, ordered newest first, to
				// the parent's HierarchyOrder and adds one to the depth. For example, root
				// "0000002" with a child numbered 1 gives "0000002.0000001" at depth 1, so sorting
				// by the text lists each subtree right after its root.
				ideaSource = String.Format(@"
WITH PA_FEED_HIERARCHY AS (
  (
    {1}
  )
UNION ALL
  SELECT 
    {2}
    , (res.HierarchyOrder + '.' + RIGHT('0000000'+ (CAST(ROW_NUMBER() OVER (ORDER BY fieldSource.IDE_LAST_MODIFIED_DATE DESC) AS NVARCHAR(MAX))), 7)) AS HierarchyOrder
    , (res.IDE_HIERARCHY_DEPTH + 1) AS IDE_HIERARCHY_DEPTH
  FROM 
    {0} AS fieldSource
      INNER JOIN PA_FEED_HIERARCHY res ON 
        {3}
)
", tableName
 , hirearchyColumns
 , selectDataFields
 , recusrivePart
);
				// The outer query now reads from the CTE rather than the idea table.
				tableName = "PA_FEED_HIERARCHY";
				orderBy = @"HierarchyOrder";
				hierarchyListing = "fieldSource.IDE_HIERARCHY_DEPTH";

			}

			//Parameter used in conjuction with the feed id parameter to further restrict and define retrieved results
			string ideaTypes = Functions.GetParameterValue(parameters, Constants.PARAMETER_IDEA_TYPE, "");
			// Expects comma-separated numeric idea types, such as "2,5"; an entry that is not a
			// number makes long.Parse throw.
			if (!String.IsNullOrEmpty(ideaTypes)) {
				var ideaTypesList = ideaTypes.Split(',').Select(long.Parse).ToList();
				// A feed source stays on only if its feed type is in the list.
				modelFeedsAsIdeas = modelFeedsAsIdeas && ideaTypesList.Any(item => item == (int)Idea.IdeaType.ModelFeed);
				projectFeedsAsIdeas = projectFeedsAsIdeas && ideaTypesList.Any(item => item == (int)Idea.IdeaType.ProjectFeed);

				// Joined with AND to any id filter, for example "(IDE_ID IN (1,2)) AND (IDE_TYPE
				// IN (2,5))".
				whereClause += (!String.IsNullOrEmpty(whereClause) ? " AND " : "") + string.Format(@"(IDE_TYPE IN ({0}))", String.Join(",", ideaTypesList));
			}

			// Wraps the current source (the idea table or the CTE) in a derived table with the
			// enabled feed sources unioned ahead of it. The feed selects pass finalizeFields true,
			// so they carry the three related-object columns as NULLs.
			if (modelFeedsAsIdeas || projectFeedsAsIdeas) {
				// Leaves out models whose MOD_FLAGS has its lowest bit set; NULL flags count as 0.
				string modelFeedsSource = (!modelFeedsAsIdeas ? "" : String.Format(@"
  (
    SELECT
      {1}
    FROM
      {0}
    WHERE
      COALESCE(MOD_FLAGS, 0) & 1 = 0
  )
  UNION ALL
", "PA_MODEL", GetModelFeedSelectFromDatabaseFields("", true)));

				// Same exclusion rule for projects, applied to PRO_FLAGS.
				string projectFeedsSource = (!projectFeedsAsIdeas ? "" : String.Format(@"
  (
    SELECT
      {1}
    FROM
      {0}
    WHERE
      COALESCE(PRO_FLAGS, 0) & 1 = 0
  )
  UNION ALL
", "PA_PROJECT", GetProjectFeedSelectFromDatabaseFields("", true)));
				tableName = string.Format(@"
(
  {0}
  (
    SELECT
      {2}
    FROM
      {1} AS fieldSource
        {3}
  )
)
", modelFeedsSource + projectFeedsSource, tableName, selectFields, selectJoin);
			}

			// Assembles the final statement: CTE prefix, the shared select list plus depth, the
			// source with its join, and then WHERE and ORDER BY, each added only when non-empty.
			using (var reader = operation.CreateCommand(string.Format(@"
{1}
SELECT
  {0},
  {4}
FROM 
  {2} AS fieldSource
    {3}
{5}
{6}
", selectFields, ideaSource, tableName, selectJoin, hierarchyListing, (String.IsNullOrEmpty(whereClause) ? "" : "WHERE ") + whereClause, (String.IsNullOrEmpty(orderBy) ? "" : "ORDER BY ") + orderBy)
, CommandType.Text, 10000).ExecuteStackReader()) {

				// Idea.CreateFromDatabase returns null when the rows run out, which ends the loop.
				while (true) {
					Idea newObject = Idea.CreateFromDatabase(reader);
					if (newObject == null)
						break;
					result.Add(newObject);
				}
			}
			return result;
		}

		/// <summary>
		/// Passes no operation, so the other overload opens one of its own.
		/// </summary>
		public IEnumerable<Idea> GetIdeas(IEnumerable<long> ids, IDictionary<string, string> parameters) {
			return GetIdeas(ids, parameters, null);
		}
		/// <summary>
		/// Runs DoGetIdeas on paramOperation when one is given, otherwise inside a new operation
		/// opened by OperationWrapper for the current user; then it filters and flags the rows.
		/// </summary>
		public IEnumerable<Idea> GetIdeas(IEnumerable<long> ids, IDictionary<string, string> parameters, SqlDatabaseOperationBase paramOperation) {
			using (new DebugTimer()) {
				var result = paramOperation != null ? DoGetIdeas(ids, parameters, paramOperation) : SqlDatabaseOperation.OperationWrapper(ConnectionString, sessionManager.CurrentUserId, false, operation => DoGetIdeas(ids, parameters, operation), "GetIdeas");
				
				var userId = sessionManager.CurrentUserId;
				// Checked once with no scope, so it reflects global Administration rights.
				var isAdmin = sessionManager.UserHasPermission(new[] { PermissionType.Administration }, null);

				// Filters and flags in one pass, then ToList makes the permission checks and flag
				// changes run once rather than on every enumeration.
				result = result
					.Where(item => {
						// A non-admin keeps an item only with Read on its project or on its model;
						// an item with neither id is dropped.
						if (!isAdmin) {
							//check project & model permissions
							if (item.ProjectId.HasValue && sessionManager.UserHasPermission(new[] { PermissionType.Read }, ModelViewId.CreateForProject(item.ProjectId)))
								return true;
							if (item.ModelId.HasValue && sessionManager.UserHasPermission(new[] { PermissionType.Read }, ModelViewId.CreateForModel(item.ModelId)))
								return true;
							return false;
						}
						return true;
					})
					.Select(item => {
						// Feed rows and deleted ideas are never editable. Otherwise a global
						// admin, the creator, or anyone with Administration on the idea's project
						// or model can edit it.
						item.IsEditable =
							//feed cannot be edited
							((item.Type != Idea.IdeaType.ModelFeed) && (item.Type != Idea.IdeaType.ProjectFeed) &&
							//deleted idea cannot be edited
							(!item.IsDeleted) &&
							//user should have edit rights
							(isAdmin
							|| (userId == item.CreatedByUserId)
							|| (item.ProjectId != null && sessionManager.UserHasPermission(new[] { PermissionType.Administration }, ModelViewId.CreateForProject(item.ProjectId)))
							|| (item.ModelId != null && sessionManager.UserHasPermission(new[] { PermissionType.Administration }, ModelViewId.CreateForModel(item.ModelId)))
							));

						// Deletability follows the same rule as editability.
						item.IsDeletable = item.IsEditable;

						return item;
					}).ToList();
				return result;
			}
		}

		/// <summary>
		/// Resolves an idea's project from its own IDE_PROJECT_ID, or else from the project of its
		/// IDE_MODEL_ID. It returns null for a null or unknown id, or when neither column leads to
		/// a project.
		/// </summary>
		private long? GetProjectIdForIdeaId(long? ideaId) {
			if (ideaId == null)
				return null;

			using (SqlConnection connection = Functions.CreateSqlConnection(ConnectionString, MethodBase.GetCurrentMethod())) {
				connection.Open();
				SqlCommand command = connection.CreateCommand(String.Format(@"
SELECT
  COALESCE(IDE_PROJECT_ID, ({1}))
FROM
  {0}
WHERE
  IDE_ID = @ideaId
",
					 Constants.IDEA_TABLE,
					 SqlDatabaseOperationBase.GetProjectIdByModelIdSql("IDE_MODEL_ID")), CommandType.Text);
				command.Parameters.Add(new SqlParameter("@ideaId", SqlDbType.BigInt) { Value = ideaId.Value });
				var result = command.ExecuteScalar();
				// No row (null) and a NULL value (DBNull) both become null.
				return (result == null || result is DBNull ? null : (long?)Convert.ToInt64(result));
			}
		}

		/// <summary>
		/// Project for a new top-level idea: its own ProjectId if set, otherwise its model's
		/// MOD_PROJECT_ID, otherwise null.
		/// </summary>
		private long? GetProjectIdForNewRootLevelIdea(Idea idea) {
			if (idea.ProjectId != null)
				return idea.ProjectId;
			if (idea.ModelId == null)
				return null;

			using (SqlConnection connection = Functions.CreateSqlConnection(ConnectionString, MethodBase.GetCurrentMethod())) {
				connection.Open();
				SqlCommand command = connection.CreateCommand(String.Format(@"
SELECT
  MOD_PROJECT_ID
FROM
  {0}
WHERE
  MOD_ID = @modelId
",
					 "PA_MODEL"), CommandType.Text);
				command.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = idea.ModelId.Value });
				var result = command.ExecuteScalar();
				return (result == null || result is DBNull ? null : (long?)Convert.ToInt64(result));
			}
		}

		/// <summary>
		/// Returns 0 for a null idea and rejects feed types.
		/// </summary>
		public long SetIdea(Idea idea, IDictionary<string, string> parameters = null) {
			using (new DebugTimer()) {
				//check premission
				if (idea == null)
					return 0;
				if (idea.Type == Idea.IdeaType.ModelFeed || idea.Type == Idea.IdeaType.ProjectFeed)
					throw UnsupportedOperation.Make("Modifying project or model feeds is not supported.");

				// An existing idea must come back from GetIdeas, must not be deleted and must be
				// editable; each failure is reported as unauthorized. A new idea needs Read on the
				// project found through its parent, or through its own project or model.
				if (idea.Id != null) {
					//idea already exists - check if user hs permission to modify the idea
					var existingIdea = GetIdeas(new[] { idea.Id.Value }, null).ToList();
					if (!existingIdea.Any())
						throw UnauthorizedAccess.Make();

					//idea exists. Check if deleted:
					var dbIdea = existingIdea.First();
					if (dbIdea.IsDeleted)
						throw UnauthorizedAccess.Make();

					//if owner of idea ok, else check if user is admin
					if (!dbIdea.IsEditable)
						throw UnauthorizedAccess.Make();
				} else {
					//new idea. Check if user has read permission
					var projectId = (idea.ParentId != null ? GetProjectIdForIdeaId(idea.ParentId) : GetProjectIdForNewRootLevelIdea(idea));

					//check project read permission
					sessionManager.CheckUserPermission(new[] { PermissionType.Read }, ModelViewId.CreateForProject(projectId));
				}

				// The id is read after WriteToDatabase, so a new idea returns whatever id that
				// call leaves on the object, or 0 if none.
				return SqlDatabaseOperation.OperationWrapper(ConnectionString, sessionManager.CurrentUserId, true, operation => {
					idea.WriteToDatabase(operation);
					operation.Commit(false);
					return idea.Id ?? 0;
				}, "SetIdea");
			}
		}

		/// <summary>
		/// Soft-delete: sets the Deleted bit with a bitwise OR and keeps the rows and their other
		/// flags. An empty list returns before any query.
		/// </summary>
		public void DeleteIdeas(IEnumerable<long> ids, IDictionary<string, string> parameters = null) {
			var idsList = ids.ToList();
			if (!idsList.Any())
				return;

			var result = GetIdeas(idsList, null).ToList();
			// Every id must come back from GetIdeas, so a missing or unreadable idea fails. A
			// repeated id also fails, because the IN query returns that row only once.
			if (result.Count != idsList.Count)
				throw UnauthorizedAccess.Make();

			//check permissions
			var userId = sessionManager.CurrentUserId;
			// A non-admin needs Administration on the model and the project of each idea they did
			// not create; ideas they created need no further check. The ids are made distinct, so
			// each scope is checked once.
			if (!sessionManager.UserHasPermission(new[] { PermissionType.Administration }, null)) {
				//admin rights are not available -> must own those processes that are not owned by this user
				var modelIds = result.Where(item => (item.CreatedByUserId != userId) && item.ModelId != null).Select(item => item.ModelId ?? 0).Distinct().ToList();
				var projectIds = result.Where(item => (item.CreatedByUserId != userId) && item.ProjectId != null).Select((item => item.ProjectId ?? 0)).Distinct().ToList();

				modelIds.ForEach(item => sessionManager.CheckUserPermission(new[] { PermissionType.Administration }, ModelViewId.CreateForModel(item)));
				projectIds.ForEach(item => sessionManager.CheckUserPermission(new[] { PermissionType.Administration }, ModelViewId.CreateForProject(item)));
			}

			SqlDatabaseOperation.OperationWrapper(ConnectionString, sessionManager.CurrentUserId,
				true, operation => {
					var command = operation.CreateCommand(String.Format(@"
UPDATE {0}
SET 
  IDE_FLAGS = IDE_FLAGS | @deletedFlag
WHERE 
  IDE_ID IN ({1});
",	 Constants.IDEA_TABLE, String.Join(",", idsList))
					, CommandType.Text, 10000);
					// OR-ing the flag means an idea that is already deleted stays deleted and the
					// call still succeeds.
					command.Parameters.Add(new SqlParameter("@deletedFlag", SqlDbType.Int) { Value = (int)Idea.FlagsType.Deleted });
					command.ExecuteNonQuery();
					operation.Commit(false);
				}, "DeleteIdeas");
		}
	}
}
