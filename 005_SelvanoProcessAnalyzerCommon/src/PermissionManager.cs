using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common
{
    /// <summary>
    /// Reads the permissions of users from the metadata database: a user has the permissions of the roles given to
    /// the user or to a group the user is a member of, globally (no project) or for the project or one of its parents.
    /// </summary>
    public class PermissionManager
    {
        private readonly SqlCore _core;

        public PermissionManager(SqlCore core)
        {
            _core = core;
        }

        /// <summary>
        /// Gets the permissions of the user for the project; project id 0 gives the global permissions.
        /// </summary>
        public HashSet<PermissionType> GetUserPermissionsForProject(int userId, long projectId)
        {
            return PaContext.OperationWrapper(_core.ConnectionString, dbContext =>
            {
                var principalIds = dbContext.UserGroups.Where(membership => membership.MemberId == userId && membership.GroupId != null)
                    .Select(membership => membership.GroupId.Value).ToList();
                principalIds.Add(userId);

                var projectIds = new List<long>();
                for (long? id = projectId == 0 ? null : projectId; id != null && !projectIds.Contains(id.Value);
                     id = dbContext.Projects.Where(project => project.Id == id.Value).Select(project => project.ParentId).FirstOrDefault())
                {
                    projectIds.Add(id.Value);
                }

                var roleIds = dbContext.UserRoles
                    .Where(userRole => userRole.UserId != null && principalIds.Contains(userRole.UserId.Value) && userRole.RoleId != null
                                       && (userRole.ProjectId == null || projectIds.Contains(userRole.ProjectId.Value)))
                    .Select(userRole => userRole.RoleId.Value).Distinct().ToList();

                return dbContext.RolePermissions.Where(rolePermission => roleIds.Contains(rolePermission.RoleId))
                    .Select(rolePermission => rolePermission.Permission).ToHashSet();
            }, nameof(GetUserPermissionsForProject));
        }

        /// <summary>
        /// Throws <see cref="UnauthorizedAccess"/> unless the user has all the given permissions for the project.
        /// </summary>
        public void CheckUserPermissionsForProject(int userId, long projectId, IEnumerable<PermissionType> permissionTypes)
        {
            var requested = permissionTypes.ToList();
            if (!GetUserPermissionsForProject(userId, projectId).IsSupersetOf(requested))
                throw UnauthorizedAccess.Make($"User doesn't have permissions {string.Join(", ", requested)} to project {projectId} (user id: {userId})");
        }

        /// <summary>
        /// Gets the roles defined in the database with their permissions.
        /// </summary>
        public IEnumerable<Role> GetUserRoles()
        {
            return PaContext.OperationWrapper(_core.ConnectionString, dbContext =>
            {
                var permissions = dbContext.RolePermissions.ToList().ToLookup(rolePermission => rolePermission.RoleId, rolePermission => (int)rolePermission.Permission);
                return dbContext.Roles.ToList()
                    .Select(role =>
                    {
                        var result = new Role(role.Id, role.Name, role.Flags ?? (int)Role.FlagsType.Default);
                        result.Permissions.UnionWith(permissions[role.Id]);
                        return result;
                    })
                    .ToList();
            }, nameof(GetUserRoles));
        }

        /// <summary>
        /// T-SQL selecting the MOD_IDs of the models whose project gives the user @userId (directly or
        /// through a group) all the permission types: a role assigned without a project holds in every
        /// project, one assigned in a project holds there and in its sub-projects. useNoLock reads
        /// without shared locks. Deleted models are the archived (recycle bin) ones, incompatible ones
        /// have a compatibility version above @compatibilityVersion.
        /// </summary>
        public static string GetModelIdsWithPermissionsSql(IEnumerable<PermissionType> permissionTypes, bool excludeDeleted, bool excludeIncompatible,
            bool useNoLock, string extraWhere = null)
        {
            var permissionIds = permissionTypes.Select(permissionType => ((int)permissionType).ToString(System.Globalization.CultureInfo.InvariantCulture)).Distinct().ToList();
            var noLock = useNoLock ? " WITH(NOLOCK)" : "";
            return $@"
WITH Principals (PRINCIPAL_ID) AS (
  SELECT @userId
  UNION
  SELECT USG_GROUP_ID FROM PA_USER_GROUP{noLock} WHERE USG_MEMBER_ID = @userId AND USG_GROUP_ID IS NOT NULL
),
ProjectAncestors (PROJECT_ID, ANCESTOR_ID) AS (
  SELECT PRO_ID, PRO_ID FROM PA_PROJECT{noLock}
  UNION ALL
  SELECT ProjectAncestors.PROJECT_ID, PA_PROJECT.PRO_PARENT_ID
  FROM ProjectAncestors INNER JOIN PA_PROJECT{noLock} ON PA_PROJECT.PRO_ID = ProjectAncestors.ANCESTOR_ID
  WHERE PA_PROJECT.PRO_PARENT_ID IS NOT NULL
),
PermittedProjects (PROJECT_ID) AS (
  SELECT ProjectAncestors.PROJECT_ID
  FROM ProjectAncestors
    INNER JOIN PA_USER_ROLE{noLock} ON URO_PROJECT_ID = ProjectAncestors.ANCESTOR_ID OR URO_PROJECT_ID IS NULL
    INNER JOIN Principals ON URO_USER_ID = PRINCIPAL_ID
    INNER JOIN PA_ROLE_PERMISSION{noLock} ON ROP_ROLE_ID = URO_ROLE_ID
  WHERE ROP_PERMISSION_ID IN ({(permissionIds.Any() ? string.Join(",", permissionIds) : "NULL")})
  GROUP BY ProjectAncestors.PROJECT_ID
  HAVING COUNT(DISTINCT ROP_PERMISSION_ID) = {permissionIds.Count}
)
SELECT MOD_ID FROM PA_MODEL{noLock}
WHERE MOD_PROJECT_ID IN (SELECT PROJECT_ID FROM PermittedProjects)
{GetModelConditionsSql(excludeDeleted, excludeIncompatible, extraWhere)}";
        }

        /// <summary>
        /// T-SQL selecting the MOD_IDs of all models, permissions not considered.
        /// </summary>
        public static string GetModelIdsWithoutPermissionsSql(bool excludeDeleted, bool excludeIncompatible, string extraWhere = null)
        {
            return $@"
SELECT MOD_ID FROM PA_MODEL
WHERE 1 = 1
{GetModelConditionsSql(excludeDeleted, excludeIncompatible, extraWhere)}";
        }

        private static string GetModelConditionsSql(bool excludeDeleted, bool excludeIncompatible, string extraWhere)
        {
            var conditions = "";
            if (excludeDeleted) conditions += $" AND (COALESCE(MOD_FLAGS, 0) & {(int)Sql.ModelFlags.Archived} = 0)";
            if (excludeIncompatible) conditions += " AND (COALESCE(MOD_COMPATIBILITY_VERSION, 0) <= @compatibilityVersion)";
            // The extra condition is given both with and without its leading AND.
            if (!string.IsNullOrWhiteSpace(extraWhere))
                conditions += extraWhere.TrimStart().StartsWith("AND ", StringComparison.OrdinalIgnoreCase) ? " " + extraWhere.Trim() : " AND " + extraWhere.Trim();
            return conditions;
        }
    }
}
