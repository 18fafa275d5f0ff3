using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;
using System;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
    /// <summary>
    /// One row of the user rights table (Core.Sql.UserRightAnalysis): a user, the group the role
    /// comes through, the project, role and optionally model and permission.
    /// </summary>
    public class UserPermission : IFilterableRowDataObject
    {
        #region IFilterableRowDataObject interface

        /// <summary>
        /// Rows sort by the row number the query gives them.
        /// </summary>
        public object Order => Id;

        #endregion

        public long Id { get; private set; }

        object userId, userLogOnName, userFullName, userEmail, userActive, userDescription, userLogOnMessage, userInactiveMessage, userLastLogin;
        object groupId, groupName, groupEmail, groupDescription;
        object projectId, projectName, projectDescription;
        object modelId, modelName, modelDescription;
        object roleId, roleName, permissionId, permissionName;

        /// <summary>
        /// Reads the columns by name, because the detail, model and permission columns are in the
        /// result only when their settings are on.
        /// </summary>
        public static UserPermission CreateFromDatabase(SqlDataStackReader reader, SqlQueryContext context)
        {
            object Column(string name)
            {
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    if (string.Equals(reader.Reader.GetName(i), name, StringComparison.OrdinalIgnoreCase))
                        return reader[i] is DBNull ? null : reader[i];
                }
                return null;
            }

            var userFlags = Column("USR_FLAGS");
            return new UserPermission
            {
                Id = Convert.ToInt64(reader[0]),
                userId = Column("USR_ID"),
                userLogOnName = Column("USR_LOGON_NAME"),
                userFullName = Column("USR_FULL_NAME"),
                userEmail = Column("USR_EMAIL"),
                // Inactive users come with their user columns (flags included) set to NULL.
                userActive = userFlags == null ? 0 : ((Convert.ToInt32(userFlags) & (int)UserFlags.IS_INACTIVE) == 0 ? 1 : 0),
                userDescription = Column("USR_DESCRIPTION"),
                userLogOnMessage = Column("USR_LOGON_MESSAGE"),
                userInactiveMessage = Column("USR_INACTIVE_ACCOUNT_MESSAGE"),
                userLastLogin = Column("USR_LAST_LOGIN_DATE"),
                groupId = Column("USR_GROUP_ID"),
                groupName = Column("USR_GROUP_NAME"),
                groupEmail = Column("USR_GROUP_EMAIL"),
                groupDescription = Column("USR_GROUP_DESCRIPTION"),
                projectId = Column("URO_PROJECT_ID"),
                projectName = Column("PRO_NAME"),
                projectDescription = Column("PRO_DESCRIPTION"),
                modelId = Column("MOD_ID"),
                modelName = Column("MOD_NAME"),
                modelDescription = Column("MOD_DESCRIPTION"),
                roleId = Column("ROL_ID"),
                roleName = Column("ROL_NAME"),
                permissionId = Column("PER_ID"),
                permissionName = Column("PER_NAME")
            };
        }

        /// <summary>
        /// Writes the row in the column order of UserRightAnalysis' table.
        /// </summary>
        public void WriteRow(AnalysisRowData analysis, SimpleDataTable contents)
        {
            contents.AddRow(Id, userId, userLogOnName, userFullName, userEmail,
                userActive, userDescription, userLogOnMessage, userInactiveMessage, userLastLogin,
                groupId, groupName, groupEmail, groupDescription,
                projectId, projectName, projectDescription,
                modelId, modelName, modelDescription,
                roleId, roleName, permissionId, permissionName);
        }
    }
}
