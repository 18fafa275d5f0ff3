/*
 * Builds and runs the user rights report, which lists each user with the roles they hold on
 * projects, either directly or through group membership. PrepareAnalysisQueryContext assembles one
 * SQL statement from optional fragments picked by UserRightsAnalysisSettings.
 * CreateNewAnalysisWithContents builds a matching empty result table from the same settings.
 * GetUserAnalysis and GetAnalysisWithReaderAction hand both to the shared row data analysis, with
 * UserPermission.CreateFromDatabase turning each reader row into a data object.
 */
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;

namespace Selvano.ProcessAnalyzer.Common.Core.Sql
{
    public class UserRightAnalysis
    {
        SqlCore _sqlCore;

        public UserRightAnalysis(SqlCore sqlCore)
        {
            _sqlCore = sqlCore;
        }

        /// <summary>
        /// Wraps the request parameters and the core's query manager in a new context. The callers
        /// dispose it or pass it on.
        /// </summary>
        private SqlQueryContext CreateAnalysisQueryContext(SqlDatabaseOperation operation, IDictionary<String, String> parameters)
        {
            return new SqlQueryContext(parameters, _sqlCore.QueryManager);
        }

        /// <summary>
        /// Non-admin users see only their own rows. COALESCE lets a user with no role (PRO_FLAGS is
        /// NULL) still pass the disabled-project test, so that user keeps one row with empty
        /// project columns.
        /// </summary>
        private void PrepareAnalysisQueryContext(SqlQueryContext context, IDictionary<String, String> parameters)
        {
            String additionalWhereClause = "";
            if (!_sqlCore.SessionManager.UserHasGlobalPermission(PermissionType.ADMIN))
            {
                additionalWhereClause += $"WHERE (USR_ID = {_sqlCore.SessionManager.CurrentUserId}) AND (COALESCE(PRO_FLAGS, 0) & {(Int32)ProjectFlags.IS_DISABLED} = 0)";
            }

            // Each flag read here adds its own SELECT, JOIN and ORDER BY fragments. The same
            // settings are read again in InitializeDataTable, so the query and the table stay in
            // step.
            var analysisSettings = new UserRightsAnalysisSettings(parameters, false);

            String additionalSelectClause = "";
            String joinDefinition = "";
            String orderByClause = "";
            String userDetailSelect = "";
            String groupDetailSelect = "";

            if (analysisSettings.ShowModels)
            {
                additionalSelectClause += ", MOD_ID, MOD_NAME";
                joinDefinition += $@"
LEFT OUTER JOIN PA_MODEL AS model ON MOD_PROJECT_ID = URO_PROJECT_ID
";
                orderByClause += ", MOD_NAME";

                // Model description is added only when models are also shown, because ShowDetails
                // alone adds no model join.
                if (analysisSettings.ShowDetails)
                {
                    additionalSelectClause += $", MOD_DESCRIPTION";
                }
            }
            if (analysisSettings.ShowPermissions)
            {
                additionalSelectClause += ", PER_ID, PER_NAME";
                joinDefinition += $@"
LEFT OUTER JOIN PA_ROLE_PERMISSION ON ROL_ID = ROP_ROLE_ID
LEFT OUTER JOIN PA_PERMISSION ON ROP_PERMISSION_ID = PER_ID
";
                orderByClause += ", PER_NAME";
            }

            // Each user detail column becomes NULL when every bit of @userFlags (the inactive
            // flag) is set on the user, so inactive users show no details.
            if (analysisSettings.ShowDetails)
            {
                userDetailSelect = @"
  (CASE WHEN (USR_FLAGS & @userFlags = @userFlags) THEN
     NULL
   ELSE
     USR_FLAGS
   END) AS USR_FLAGS,
  (CASE WHEN (USR_FLAGS & @userFlags = @userFlags) THEN
     NULL
   ELSE
     USR_DESCRIPTION
   END) AS USR_DESCRIPTION,
  (CASE WHEN (USR_FLAGS & @userFlags = @userFlags) THEN
     NULL
   ELSE
     USR_LOGON_MESSAGE
   END) AS USR_LOGON_MESSAGE,
  (CASE WHEN (USR_FLAGS & @userFlags = @userFlags) THEN
     NULL
   ELSE
     USR_INACTIVE_ACCOUNT_MESSAGE
   END) AS USR_INACTIVE_ACCOUNT_MESSAGE,
  
  (CASE WHEN (USR_FLAGS & @userFlags = @userFlags) THEN
     NULL
   ELSE
     USR_LAST_LOGIN_DATE
   END) AS USR_LAST_LOGIN_DATE,
"
                ;

                // Group email and description stay NULL for a role the user holds directly, unless
                // that user is inactive. Otherwise they are looked up on the PA_USER row of the
                // group that holds the role.
                groupDetailSelect = $@"
  (CASE WHEN (USR_ID = URO_USER_ID AND COALESCE(USR_FLAGS, 0) & @userFlags = 0) THEN
     NULL
   ELSE
     (SELECT USR_EMAIL FROM PA_USER WHERE USR_ID = URO_USER_ID)
   END) AS USR_GROUP_EMAIL,
  (CASE WHEN (USR_ID = URO_USER_ID AND COALESCE(USR_FLAGS, 0) & @userFlags = 0) THEN
     NULL
   ELSE
     (SELECT USR_DESCRIPTION FROM PA_USER WHERE USR_ID = URO_USER_ID)
   END) AS USR_GROUP_DESCRIPTION,
";
            }

            // The interpolation turns {{n}} and {"{6}"} into plain {n} placeholders for
            // string.Format below. The user role join matches roles held by the user or by any
            // group the user belongs to. For example, user 5 in group 9, where group 9 holds a
            // role on project 3, gives a row with URO_USER_ID 9, so the group columns show group
            // 9. A role held by user 5 directly has URO_USER_ID 5, so its group columns are NULL.
            // The ROW_NUMBER and the outer ORDER BY both append {6}, so the extra sort columns
            // follow ROL_NAME.
            var sqlStatementFormat = $@"
SELECT
  ROW_NUMBER() OVER (ORDER BY USR_LOGON_NAME, PRO_NAME, USR_GROUP_NAME, ROL_NAME{"{6}"}),
*
FROM
( SELECT

  (CASE WHEN (USR_FLAGS & @userFlags = @userFlags) THEN
     NULL
   ELSE
     USR_ID
   END) AS USR_ID,
  (CASE WHEN (USR_FLAGS & @userFlags = @userFlags) THEN
     NULL
   ELSE
     USR_LOGON_NAME
   END) AS USR_LOGON_NAME,
  (CASE WHEN (USR_FLAGS & @userFlags = @userFlags) THEN
     NULL
   ELSE
     USR_FULL_NAME
   END) AS USR_FULL_NAME,
  (CASE WHEN (USR_FLAGS & @userFlags = @userFlags) THEN
     NULL
   ELSE
     USR_EMAIL
   END) AS USR_EMAIL,
{{9}}
  (CASE WHEN (USR_ID = COALESCE(URO_USER_ID, USR_ID) AND COALESCE(USR_FLAGS, 0) & @userFlags = 0) THEN
     NULL
   ELSE
     COALESCE(URO_USER_ID, USR_ID)
   END) AS USR_GROUP_ID,
  (CASE WHEN (USR_ID = COALESCE(URO_USER_ID, USR_ID) AND COALESCE(USR_FLAGS, 0) & @userFlags = 0) THEN
     NULL
   ELSE
     (SELECT USR_LOGON_NAME FROM PA_USER T2 WHERE T2.USR_ID = COALESCE(URO_USER_ID, T1.USR_ID)) 
	END) AS USR_GROUP_NAME,
  (CASE WHEN (USR_ID = COALESCE(URO_USER_ID, USR_ID) AND COALESCE(USR_FLAGS, 0) & @userFlags = 0) THEN
     NULL
   ELSE
     (SELECT USR_FULL_NAME FROM PA_USER T2 WHERE T2.USR_ID = COALESCE(URO_USER_ID, T1.USR_ID))
   END) AS USR_GROUP_FULL_NAME,
 {{10}}
  URO_PROJECT_ID,
  PRO_NAME,
  PRO_DESCRIPTION,
  ROL_ID,
  ROL_NAME,
  ROL_FLAGS
  {{4}}
FROM
  {{0}} T1
    LEFT OUTER JOIN {{1}} ON 
      USR_ID = URO_USER_ID OR
      URO_USER_ID IN (SELECT USG_GROUP_ID FROM {{7}} WHERE USG_MEMBER_ID = USR_ID)
    LEFT OUTER JOIN {{2}} ON URO_PROJECT_ID = PRO_ID
    LEFT OUTER JOIN {{3}} ON URO_ROLE_ID = ROL_ID
    {{5}}
{{8}}

) list
ORDER BY
  USR_LOGON_NAME, USR_FULL_NAME, PRO_NAME, USR_GROUP_NAME, ROL_NAME{"{6}"}
";

            // Argument positions must match the placeholders: 0 to 3 and 7 are table names, 4 to 6
            // are the select, join and order fragments, and 8 to 10 are the where clause and the
            // two detail fragments. Every fragment that is added starts with its own comma or
            // newline.
            var sqlStatement = string.Format(
                sqlStatementFormat,
                "PA_USER",
                "PA_USER_ROLE",
                "PA_PROJECT",
                "PA_ROLE",
                additionalSelectClause,
                joinDefinition,
                orderByClause,
                "PA_USER_GROUP",
                additionalWhereClause,
                userDetailSelect,
                groupDetailSelect
                );
            context.AddSql(sqlStatement);
            // The query refers to @userFlags, so it must be bound on the same context as the SQL
            // before the query runs.
            context.AddParameter(new SqlParameter("@userFlags", SqlDbType.Int) { Value = (Int32)UserFlags.IS_INACTIVE });
        }

        /// <summary>
        /// The context is prepared here and disposed when the method returns. The last lambda lets
        /// the shared analysis build an empty, correctly shaped result when it needs one.
        /// </summary>
        public GenericAnalysis GetUserAnalysis(SqlDatabaseOperation operation, ModelViewId ids, Translator translator, IDictionary<String, String> parameters = null)
        {
            using (var context = CreateAnalysisQueryContext(operation, parameters))
            {
                PrepareAnalysisQueryContext(context, parameters);

                Func<SqlQueryContext, SqlDataStackReader, IFilterableRowDataObject> dataObjectActivator = (cont, reader) => UserPermission.CreateFromDatabase(reader, cont);
                var result = _sqlCore.RowDataAnalysis.GetNonModelBoundAnalysis(dataObjectActivator, context, ids, AnalysisType.UserPermissions, -1, translator, parameters, () => CreateNewAnalysisWithContents(translator, parameters));
                return result;
            }
        }

        /// <summary>
        /// Here RowDataAnalysis gets factories instead of a ready context, so it creates and
        /// prepares the context itself. The rows go to resultHandlingAction rather than being
        /// returned.
        /// </summary>
        internal void GetAnalysisWithReaderAction(SqlDatabaseOperation operation, ModelViewId ids, Translator translator, Action<SimpleDataTable> resultHandlingAction, IDictionary<String, String> parameters)
        {
            _sqlCore.RowDataAnalysis.GetNonModelBoundAnalysisWithReaderAction(
                CreateNewAnalysisWithContents(translator, parameters),
                ids, 
                AnalysisType.UserPermissions,
                () => CreateAnalysisQueryContext(operation, parameters),
                context => PrepareAnalysisQueryContext(context, parameters),
                (context, reader) => UserPermission.CreateFromDatabase(reader, context), resultHandlingAction);
        }

        /// <summary>
        /// Contents must be set before InitializeDataTypes, which reads that table.
        /// InitializeDataTable also stores the settings on the analysis.
        /// </summary>
        private Selvano.ProcessAnalyzer.Common.Analysis.UserRightAnalysis CreateNewAnalysisWithContents(Translator translator, IDictionary<String, String> parameters)
        {
            var analysis = new Selvano.ProcessAnalyzer.Common.Analysis.UserRightAnalysis(_sqlCore, translator, parameters);
            analysis.Contents = InitializeDataTable(analysis);
            analysis.InitializeDataTypes(analysis.Contents);
            return analysis;
        }


        /// <summary>
        /// Always adds all 24 columns in a fixed order whatever the settings. Columns tied to a
        /// switched-off setting get true as the fourth argument. Model description gets it when
        /// either models or details are off, matching the SQL, which selects it only when both are
        /// on.
        /// </summary>
        private static SimpleDataTable InitializeDataTable(AnalysisRowData analysis)
        {
            var analysisSettings = new UserRightsAnalysisSettings(analysis.Parameters, false);
            analysis.Settings = analysisSettings;

            var queryResult = new SimpleDataTable(analysis.Translate("User Rights"));
            queryResult.AddColumn(analysis.Translate("Id"), ColumnSortMode.Automatic, false);
            queryResult.AddColumn(analysis.Translate("User Id"), ColumnSortMode.Automatic, false);
            queryResult.AddColumn(analysis.Translate("User Login Name"), ColumnSortMode.Automatic, false);
            queryResult.AddColumn(analysis.Translate("User Full Name"), ColumnSortMode.Automatic, false);
            queryResult.AddColumn(analysis.Translate("User Email"), ColumnSortMode.Automatic, false);
            queryResult.AddColumn(analysis.Translate("User Active"), ColumnSortMode.Automatic, false, !analysisSettings.ShowDetails);
            queryResult.AddColumn(analysis.Translate("User Description"), ColumnSortMode.Automatic, false, !analysisSettings.ShowDetails);
            queryResult.AddColumn(analysis.Translate("User Message OK"), ColumnSortMode.Automatic, false, !analysisSettings.ShowDetails);
            queryResult.AddColumn(analysis.Translate("User Message Inactive"), ColumnSortMode.Automatic, false, !analysisSettings.ShowDetails);
            queryResult.AddColumn(analysis.Translate("User Last Login"), ColumnSortMode.Automatic, false, !analysisSettings.ShowDetails);
            queryResult.AddColumn(analysis.Translate("Group Id"), ColumnSortMode.Automatic, false);
            queryResult.AddColumn(analysis.Translate("Group Name"), ColumnSortMode.Automatic, false);
            queryResult.AddColumn(analysis.Translate("Group Email"), ColumnSortMode.Automatic, false, !analysisSettings.ShowDetails);
            queryResult.AddColumn(analysis.Translate("Group Description"), ColumnSortMode.Automatic, false, !analysisSettings.ShowDetails);
            queryResult.AddColumn(analysis.Translate("Project Id"), ColumnSortMode.Automatic, false);
            queryResult.AddColumn(analysis.Translate("Project Name"), ColumnSortMode.Automatic, false);
            queryResult.AddColumn(analysis.Translate("Project Description"), ColumnSortMode.Automatic, false, !analysisSettings.ShowDetails);
            queryResult.AddColumn(analysis.Translate("Model Id"), ColumnSortMode.Automatic, false, !analysisSettings.ShowModels);
            queryResult.AddColumn(analysis.Translate("Model Name"), ColumnSortMode.Automatic, false, !analysisSettings.ShowModels);
            queryResult.AddColumn(analysis.Translate("Model Description"), ColumnSortMode.Automatic, false, !analysisSettings.ShowModels || !analysisSettings.ShowDetails);
            queryResult.AddColumn(analysis.Translate("Role Id"), ColumnSortMode.Automatic, false);
            queryResult.AddColumn(analysis.Translate("Role Name"), ColumnSortMode.Automatic, false);
            queryResult.AddColumn(analysis.Translate("Permission Id"), ColumnSortMode.Automatic, false, !analysisSettings.ShowPermissions);
            queryResult.AddColumn(analysis.Translate("Permission Name"), ColumnSortMode.Automatic, false, !analysisSettings.ShowPermissions);
            return queryResult;
        }
    }
}
