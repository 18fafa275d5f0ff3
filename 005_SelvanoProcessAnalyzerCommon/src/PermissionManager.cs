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
    }
}
