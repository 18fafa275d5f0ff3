/*
 * Holds the shared parts of the EF Core context: start-up migration, permission lookups over roles
 * and groups, path lookup of dashboards, and edits of user roles and group memberships. It also
 * holds the model configuration with its seed rows and a bulk update of model sizes. The
 * permission query loads memberships, roles, role permissions and the project tree into memory and
 * walks each project's parent chain there. Role and group edits check the session's rights first
 * and save once. Only then do they notify the session manager for each affected user or project,
 * so cached permissions are refreshed from saved data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

public abstract partial class PaContext : DbContext
{
    /// <summary>
    /// Applies the migrations when the service starts, through the factory of the configured
    /// provider: a database without schema (or not there at all) gets it when CreateDatabase is
    /// set; one made by earlier migrations gets the pending ones when UpdateDatabaseIfNeeded is set.
    /// Returns whether migrations ran.
    /// </summary>
    public static bool UpdateDatabaseAtStartup(ApplicationOptions options, string connectionString)
    {
        // The factory chooses the provider. The migration context gets the prepared connection
        // string before anything touches the database.
        var factory = options.DatabaseConnectionFactory;
        using var context = factory.CreateMigrationContext();
        context.Database.SetConnectionString(factory.PrepareConnectionString(connectionString));

        // A database counts as having schema only if it exists and has at least one applied
        // migration; an existing database with no migrations is treated like a missing one.
        bool hasSchema = context.GetService<IRelationalDatabaseCreator>().Exists() && context.Database.GetAppliedMigrations().Any();
        // With schema, the method goes on only if UpdateDatabaseIfNeeded is set and migrations are
        // pending; without schema, only if CreateDatabase is set. For example, an up-to-date
        // database returns false without calling Migrate.
        if (hasSchema ? !options.UpdateDatabaseIfNeeded || !context.Database.GetPendingMigrations().Any() : !options.CreateDatabase)
            return false;

        // Migrate creates the database when it is missing and applies every pending migration in
        // order.
        context.Database.Migrate();
        // A new database gets its own id (configuration "DatabaseId"), by which the core notices a change of database.
        if (!hasSchema && !context.Configuration.Any(row => row.Key == "DatabaseId"))
        {
            context.Configuration.Add(new DbConfiguration { Key = "DatabaseId", Value = Guid.NewGuid().ToString() });
            context.SaveChanges();
        }
        return true;
    }

    /// <summary>
    /// Ids of the projects readable with all the given permissions in the current session: a
    /// built-in session has its own list; a user gets them from the roles of the user and the
    /// user's groups.
    /// </summary>
    public List<long> GetProjectIdsWithPermissions(IEnumerable<PermissionType> permissionTypes, Session.ISessionManager sessionManager, bool excludeDeletedProjects)
    {
        // A built-in session bypasses the role tables entirely.
        var session = sessionManager.CurrentSession;
        if (session.IsBuiltInSession)
            return session.GetProjectIdsWithPermissionsForBuiltInSession(permissionTypes).ToList();
        // Otherwise the permissions come from the user's role rows, read by the overload below.
        return GetProjectIdsWithPermissions(permissionTypes, sessionManager.CurrentUserId, excludeDeletedProjects);
    }

    /// <summary>
    /// A role assigned without a project holds in every project; one assigned in a project holds
    /// there and in its sub-projects (as PermissionManager reads them).
    /// </summary>
    public List<long> GetProjectIdsWithPermissions(IEnumerable<PermissionType> permissionTypes, int userId, bool excludeDeletedProjects)
    {
        // Materialized once because it is checked against every project.
        var required = permissionTypes.ToList();
        // The principals are the user's direct groups plus the user. Memberships of a group in
        // another group are not followed further.
        var principalIds = UserGroups.Where(membership => membership.MemberId == userId && membership.GroupId != null)
            .Select(membership => membership.GroupId.Value).ToList();
        principalIds.Add(userId);

        // Rows without a project are keyed 0, so rolesByProject[0] holds the global roles. A
        // lookup gives an empty sequence for a missing key, so projects without roles need no
        // special case.
        var rolesByProject = UserRoles
            .Where(userRole => userRole.UserId != null && principalIds.Contains(userRole.UserId.Value) && userRole.RoleId != null)
            .Select(userRole => new { userRole.ProjectId, RoleId = userRole.RoleId.Value })
            .ToList()
            .ToLookup(userRole => userRole.ProjectId ?? 0, userRole => userRole.RoleId);
        // All role permissions are loaded once; a role without rows contributes nothing.
        var permissionsByRole = RolePermissions.Select(rolePermission => new { rolePermission.RoleId, rolePermission.Permission }).ToList()
            .ToLookup(rolePermission => rolePermission.RoleId, rolePermission => rolePermission.Permission);
        // The whole project tree is loaded, deleted projects included, so a parent chain still
        // passes through a deleted ancestor.
        var projects = Projects.Select(project => new { project.Id, project.ParentId, project.Flags }).ToList();
        var parentIds = projects.ToDictionary(project => project.Id, project => project.ParentId);

        // Global permissions are the base of every project's set.
        var globalPermissions = rolesByProject[0].SelectMany(roleId => permissionsByRole[roleId]).ToHashSet();
        return projects
            .Where(project => !excludeDeletedProjects || ((project.Flags ?? 0) & DbProject.Flag.IsDeleted) == 0)
            .Where(project =>
            {
                // A fresh copy per project, so one project's roles never leak into another's set.
                var permissions = new HashSet<PermissionType>(globalPermissions);
                var visited = new HashSet<long>();
                // The walk goes from the project up to the root. A missing parent id gives null
                // and ends it, and visited stops it at a repeated id. For example, Viewer on
                // project 5 and Analyzer on its parent 3 give project 5 GenericRead, Filtering and
                // EditDashboards, while project 3 gets only the Analyzer set.
                for (long? id = project.Id; id != null && visited.Add(id.Value); id = parentIds.GetValueOrDefault(id.Value))
                    permissions.UnionWith(rolesByProject[id.Value].SelectMany(roleId => permissionsByRole[roleId]));
                // Every required permission must be present; an empty requirement matches every
                // project.
                return permissions.IsSupersetOf(required);
            })
            .Select(project => project.Id)
            .ToList();
    }

    /// <summary>
    /// The dashboards (UI elements) a path "project/sub-project/identifier" names: relative to the
    /// start project, or from the root projects when isRootProject or the path starts with "/".
    /// Several projects of the same name keep several branches open.
    /// </summary>
    public IEnumerable<DbDashboard> GetElementsBehindIdentifierPath(long? startProjectId, string path, bool isRootProject)
    {
        // A relative path starts from the start project. With isRootProject the list starts empty,
        // so the first part is matched among top-level projects.
        var projectIds = new List<long>();
        if (!isRootProject && startProjectId.HasValue)
            projectIds.Add(startProjectId.Value);

        // For example, "sales/emea/overview" gives two project parts and the identifier
        // "overview".
        var parts = new Queue<string>(path.Split('/'));
        if (path.StartsWith("/"))
        {
            // An absolute path: its first part is empty, and the start project does not count.
            parts.Dequeue();
            projectIds.Clear();
        }
        while (parts.Any())
        {
            var part = parts.Dequeue();
            if (parts.Any())
            {
                // Every part but the last names a project.
                var parentIds = projectIds;
                // Each step keeps every child of the current projects that has the part's name.
                // With no current projects the name is looked up among top-level projects when
                // isRootProject is set, and at any level otherwise.
                projectIds = parentIds.Any()
                    ? Projects.Where(p => p.ParentId != null && parentIds.Contains(p.ParentId.Value) && p.Name == part).Select(p => p.Id).ToList()
                    : Projects.Where(p => (!isRootProject || p.ParentId == null) && p.Name == part).Select(p => p.Id).ToList();
                // A part that names no project ends the search with no result.
                if (!projectIds.Any())
                    return [];
            }
            else
            {
                var ids = projectIds;
                // The last part is the dashboard identifier, looked up in every remaining project.
                // With no project ids, as for "/overview", it is looked up in all dashboards, or
                // only in those without a project when isRootProject is set.
                return ids.Any()
                    ? Dashboards.Where(d => d.ProjectId != null && ids.Contains(d.ProjectId.Value) && d.Identifier == part).ToList()
                    : Dashboards.Where(d => (!isRootProject || d.ProjectId == null) && d.Identifier == part).ToList();
            }
        }
        return [];
    }

    /// <summary>
    /// Each item is user id, project id (0: no project) and role id; adding keeps one row per item.
    /// </summary>
    private void ModifyUserRoles(Session.ISessionManager sessionManager, IEnumerable<long[]> rolesEnumerable, bool removeRole = false)
    {
        // Materialized because the list feeds the check, the loop and the cache refresh.
        var roles = rolesEnumerable.ToList();
        // The check runs before any change, so if it throws nothing is removed or added.
        sessionManager.CheckUserPermissionForUserRoleManagement(roles, removeRole);

        foreach (var role in roles)
        {
            int userId = (int)role[0];
            // Project 0 stands for a role held in no project. For example, [7, 0, 2] gives user 7
            // role 2 with a null ProjectId.
            long? projectId = role[1] != 0 ? role[1] : null;
            int roleId = (int)role[2];
            // Matching saved rows are removed first, so adding an item that already exists
            // replaces its row instead of duplicating it. With removeRole only the removal
            // happens.
            UserRoles.RemoveRange(UserRoles.Where(userRole => userRole.UserId == userId && userRole.ProjectId == projectId && userRole.RoleId == roleId));
            if (!removeRole)
                UserRoles.Add(new DbUserRole { UserId = userId, ProjectId = projectId, RoleId = roleId });
        }
        // One save covers all items; the caches below are refreshed only after it succeeds.
        SaveChanges();

        // Refresh cache for affected users and projects.
        roles.Select(role => (int)role[0]).Distinct().ToList().ForEach(sessionManager.OnUserPermissionsChanged);
        // Project ids are passed on as given, so a global role notifies project 0.
        roles.Select(role => role[1]).Distinct().ToList().ForEach(sessionManager.OnProjectPermissionsChanged);
    }

    /// <summary>
    /// Each item is member id, group id and optionally the member's role in the group. A member is
    /// added only to a group account (UserFlags.AdminUser), and a group is never a member.
    /// </summary>
    private void AddUserGroups(Session.ISessionManager sessionManager, IEnumerable<long[]> groupsEnumerable, bool skipAccessCheck)
    {
        // Each pair is checked: the group account must carry AdminUser and the member must not.
        // Pairs that fail are skipped without an error, and an id missing from Users counts as
        // flags 0.
        ModifyUserGroups(sessionManager, groupsEnumerable, skipAccessCheck, (memberId, groupId, roleId) =>
        {
            // Reads both accounts' flags in one query; null flags count as 0.
            var flags = Users.Where(user => user.Id == groupId || user.Id == memberId).ToDictionary(user => user.Id, user => user.Flags ?? 0);
            if ((flags.GetValueOrDefault(groupId) & (int)UserFlags.AdminUser) == 0 || (flags.GetValueOrDefault(memberId) & (int)UserFlags.AdminUser) != 0)
                return;
            // An existing membership is replaced, so its role becomes the one given, or none.
            UserGroups.RemoveRange(UserGroups.Where(membership => membership.GroupId == groupId && membership.MemberId == memberId));
            UserGroups.Add(new DbUserGroup { GroupId = groupId, MemberId = memberId, RoleId = roleId });
        });
    }

    /// <summary>
    /// Without a role the membership goes whatever its role; with role 0 only one without a role.
    /// </summary>
    private void RemoveUserGroups(Session.ISessionManager sessionManager, IEnumerable<long[]> groupsEnumerable, bool skipAccessCheck)
    {
        // A stored null role is read as 0, so a membership saved with role 0 also matches role 0.
        ModifyUserGroups(sessionManager, groupsEnumerable, skipAccessCheck, (memberId, groupId, roleId) =>
            UserGroups.RemoveRange(UserGroups.Where(membership => membership.GroupId == groupId && membership.MemberId == memberId
                                                                  && (roleId == null || (membership.RoleId ?? 0) == roleId))));
    }

    private void ModifyUserGroups(Session.ISessionManager sessionManager, IEnumerable<long[]> groupsEnumerable, bool skipAccessCheck, Action<int, int, int?> modify)
    {
        var groups = groupsEnumerable.ToList();
        // The check gets group ids and member ids as two sequences in item order.
        if (!skipAccessCheck)
            sessionManager.CheckUserPermissionForUserGroupManagement(groups.Select(item => (int)item[1]), groups.Select(item => (int)item[0]));

        foreach (var group in groups)
            modify((int)group[0], (int)group[1], group.Length > 2 ? (int)group[2] : null);
        SaveChanges();

        // Refresh cache for affected users, including the groups themselves as they do not contain themselves.
        groups.SelectMany(group => new[] { (int)group[0], (int)group[1] }).Distinct().ToList().ForEach(sessionManager.OnUserPermissionsChanged);
    }

    /// <summary>
    /// Model configuration shared by all providers: indexes, relationships (with their constraint
    /// names), defaults and the rows every new database starts with. Provider subclasses call this
    /// first and then set their column types over it.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // HasData rows become part of migrations, so changing a seeded value needs a new
        // migration.
        modelBuilder.Entity<DbConfiguration>(entity =>
        {
            entity.HasKey(e => e.Key).HasName("PK_PA_CONFIGURATION");

            // Each default setting is seeded as its own row keyed by its name.
            entity.HasData(DefaultConfiguration.Select(x => new DbConfiguration { Key = x.Key, Value = x.Value }));
        });

        modelBuilder.Entity<DbDashboard>(entity =>
        {
            // Index names are given explicitly, so every provider creates the same names.
            entity.HasIndex(e => e.CreatedBy, "PA_UI_ELEMENT_CREATED_BY");
            entity.HasIndex(e => e.LastModifiedBy, "PA_UI_ELEMENT_LAST_MODIFIED_BY");
            entity.HasIndex(e => e.ProjectId, "PA_UI_ELEMENT_PROJECT_ID");
            entity.HasIndex(e => e.Type, "PA_UI_ELEMENT_TYPE");
            // Two dashboards in the same project cannot share a name.
            entity.HasIndex(e => new { e.ProjectId, e.Name }, "PA_UI_ELEMENT_UNIQUE_NAME_IN_PROJECT").IsUnique();

            // Each relationship names its constraint, so the constraint names are the same on
            // every provider.
            entity.HasOne(e => e.CreatedByUser).WithMany().HasForeignKey(e => e.CreatedBy).HasConstraintName("PA_UI_ELEMENT_CREATED_BY_USER_ID");
            entity.HasOne(e => e.LastModifiedByUser).WithMany().HasForeignKey(e => e.LastModifiedBy).HasConstraintName("PA_UI_ELEMENT_LAST_MODIFIED_BY_USER_ID");
            entity.HasOne(e => e.Project).WithMany(p => p.Dashboards).HasForeignKey(e => e.ProjectId).HasConstraintName("PA_UI_ELEMENT_PROJECT");
        });

        modelBuilder.Entity<DbFilter>(entity =>
        {
            entity.HasIndex(e => e.CreatedByUserId, "PA_VIEW_CREATED_BY");
            entity.HasIndex(e => e.LastModifiedByUserId, "PA_VIEW_LAST_MODIFIED_BY");
            entity.HasIndex(e => e.ModelId, "PA_VIEW_MODEL_ID");

            entity.HasOne(e => e.CreatedByUser).WithMany().HasForeignKey(e => e.CreatedByUserId).HasConstraintName("PA_VIEW_CREATED_BY");
            entity.HasOne(e => e.LastModifiedByUser).WithMany().HasForeignKey(e => e.LastModifiedByUserId).HasConstraintName("PA_VIEW_LAST_MODIFIED_BY");
            entity.HasOne(e => e.Model).WithMany(m => m.Filters).HasForeignKey(e => e.ModelId).HasConstraintName("PA_VIEW_MODEL");
        });

        modelBuilder.Entity<DbIntegrationTable>(entity =>
        {
            entity.HasIndex(e => e.CreatedById, "PA_INTEGRATION_TABLE_CREATED_BY");
            entity.HasIndex(e => e.LastImportById, "PA_INTEGRATION_TABLE_LAST_IMPORT_BY");
            entity.HasIndex(e => e.LastModifiedById, "PA_INTEGRATION_TABLE_LAST_MODIFIED_BY");
            entity.HasIndex(e => e.ProjectId, "PA_INTEGRATION_TABLE_PROJECT_ID");
            entity.HasIndex(e => new { e.ProjectId, e.Name }, "PA_INTEGRATION_TABLE_UNIQUE_NAME_IN_PROJECT").IsUnique();

            entity.HasOne(e => e.CreatedByUser).WithMany().HasForeignKey(e => e.CreatedById).HasConstraintName("PA_INTEGRATION_TABLE_CREATED_BY");
            entity.HasOne(e => e.LastImportByUser).WithMany().HasForeignKey(e => e.LastImportById).HasConstraintName("PA_INTEGRATION_TABLE_LAST_IMPORT_BY");
            entity.HasOne(e => e.LastModifiedByUser).WithMany().HasForeignKey(e => e.LastModifiedById).HasConstraintName("PA_INTEGRATION_TABLE_LAST_MODIFIED_BY");
            // NoAction: the database refuses to delete a project while data tables still point at
            // it.
            entity.HasOne(e => e.Project).WithMany().HasForeignKey(e => e.ProjectId).OnDelete(DeleteBehavior.NoAction).HasConstraintName("PA_INTEGRATION_TABLE_PROJECT");
        });

        modelBuilder.Entity<DbKeyValueStore>(entity =>
        {
            entity.HasIndex(e => e.ProjectId, "PA_KEY_VALUE_STORE_PROJECT_ID");

            entity.HasOne(e => e.Project).WithMany().HasForeignKey(e => e.ProjectId).HasConstraintName("PA_KEY_VALUE_STORE_PROJECT");
        });

        modelBuilder.Entity<DbModel>(entity =>
        {
            // Rows inserted without flags get 0, which the unique-name filter below counts as not
            // deleted.
            entity.Property(e => e.Flags).HasDefaultValue(0);

            entity.HasIndex(e => e.CreatorId, "PA_MODEL_CREATED_BY");
            entity.HasIndex(e => e.LastModifierId, "PA_MODEL_LAST_MODIFIED_BY");
            entity.HasIndex(e => e.ProjectId, "PA_MODEL_PROJECT_ID");
            // A deleted model (flag 1) does not hold its name in the project.
            entity.HasIndex(e => new { e.ProjectId, e.Name }, "PA_MODEL_UNIQUE_NAME_IN_PROJECT")
                .IsUnique()
                .HasFilter("[MOD_PROJECT_ID] IS NOT NULL AND [MOD_NAME] IS NOT NULL AND [MOD_FLAGS] <> 1");

            entity.HasOne(e => e.CreatedByUser).WithMany().HasForeignKey(e => e.CreatorId).HasConstraintName("PA_MODEL_CREATED_BY");
            entity.HasOne(e => e.LastModifiedByUser).WithMany().HasForeignKey(e => e.LastModifierId).HasConstraintName("PA_MODEL_LAST_MODIFIED_BY");
            entity.HasOne(e => e.Project).WithMany(p => p.Models).HasForeignKey(e => e.ProjectId).HasConstraintName("PA_MODEL_PROJECT");
        });

        modelBuilder.Entity<DbModelAttribute>(entity =>
        {
            // Name and Content are required, so the columns are NOT NULL.
            entity.Property(e => e.Name).IsRequired();
            entity.Property(e => e.Content).IsRequired();

            entity.HasIndex(e => e.CreatedByUserId, "PA_MODEL_ATTRIBUTE_CREATED_BY");
            entity.HasIndex(e => e.LastModifiedByUserId, "PA_MODEL_ATTRIBUTE_LAST_MODIFIED_BY");
            entity.HasIndex(e => new { e.Type, e.ModelId }, "PA_MODEL_ATTRIBUTE_MODEL_ID");
            // A name is unique per model and attribute type, so the same name may appear under two
            // types.
            entity.HasIndex(e => new { e.Type, e.ModelId, e.Name }, "PA_MODEL_ATTRIBUTE_MODEL_ID_NAME").IsUnique();
            entity.HasIndex(e => e.ModelId, "PA_MODEL_ATTRIBUTE_MODEL_ID_ONLY");

            entity.HasOne(e => e.CreatedByUser).WithMany().HasForeignKey(e => e.CreatedByUserId).OnDelete(DeleteBehavior.NoAction).HasConstraintName("PA_MODEL_ATTRIBUTE_CREATED_BY_USER_ID");
            entity.HasOne(e => e.LastModifiedByUser).WithMany().HasForeignKey(e => e.LastModifiedByUserId).OnDelete(DeleteBehavior.NoAction).HasConstraintName("PA_MODEL_ATTRIBUTE_LAST_MODIFIED_BY_USER_ID");
            // Deleting a model deletes its attributes in the database.
            entity.HasOne(e => e.Model).WithMany().HasForeignKey(e => e.ModelId).OnDelete(DeleteBehavior.Cascade).HasConstraintName("PA_MODEL_ATTRIBUTE_MODEL");
        });

        modelBuilder.Entity<DbOAuthToken>(entity =>
        {
            entity.HasIndex(e => e.ExpiresDate, "PA_OAUTH_TOKEN_EXPIRES_DATE");
            // One stored token per hash; lookups by hash use this index.
            entity.HasIndex(e => e.TokenHash, "PA_OAUTH_TOKEN_HASH").IsUnique();
            entity.HasIndex(e => e.UserId, "PA_OAUTH_TOKEN_USER_ID");

            // Deleting a user deletes that user's OAuth tokens.
            entity.HasOne(e => e.User).WithMany().HasForeignKey(e => e.UserId).OnDelete(DeleteBehavior.Cascade).HasConstraintName("PA_OAUTH_TOKEN_USER");
        });

        modelBuilder.Entity<DbOperationStatus>(entity =>
        {
            entity.HasIndex(e => e.SessionId, "PA_OPERATION_STATUS_SESSION_ID");
            entity.HasIndex(e => e.StartTime, "PA_OPERATION_STATUS_START_TIME");
            entity.HasIndex(e => e.UserId, "PA_OPERATION_STATUS_USER_ID");

            entity.HasOne(e => e.User).WithMany().HasForeignKey(e => e.UserId).HasConstraintName("PA_OPERATION_STATUS_USER");
        });

        modelBuilder.Entity<DbProject>(entity =>
        {
            entity.HasIndex(e => e.CreatedBy, "PA_PROJECT_CREATED_BY");
            entity.HasIndex(e => e.DeletedBy, "PA_PROJECT_DELETED_BY");
            entity.HasIndex(e => e.LastModifiedBy, "PA_PROJECT_LAST_MODIFIED_BY");
            entity.HasIndex(e => e.ParentId, "PA_PROJECT_PARENT_ID");

            entity.HasOne(e => e.CreatedByUser).WithMany().HasForeignKey(e => e.CreatedBy).HasConstraintName("PA_PROJECT_CREATED_BY");
            entity.HasOne(e => e.DeletedByUser).WithMany().HasForeignKey(e => e.DeletedBy).HasConstraintName("PA_PROJECT_DELETED_BY");
            entity.HasOne(e => e.LastModifiedByUser).WithMany().HasForeignKey(e => e.LastModifiedBy).HasConstraintName("PA_PROJECT_LAST_MODIFIED_BY");
            // ParentProject and ChildProjects form the tree that GetProjectIdsWithPermissions
            // walks by ParentId.
            entity.HasOne(e => e.ParentProject).WithMany(p => p.ChildProjects).HasForeignKey(e => e.ParentId).HasConstraintName("PA_PROJECT_PARENT_ID");
        });

        modelBuilder.Entity<DbRole>(entity =>
        {
            // Administrator (1) is both a system and a project role, ModelCreator (2) only a
            // system role, and Designer, Analyzer and Viewer only project roles. Id 3 is not
            // seeded.
            int systemAndProjectRole = (int)(DbRoleFlags.SystemRole | DbRoleFlags.ProjectRole);
            entity.HasData(
                new DbRole { Id = 1, Name = "Administrator", Flags = systemAndProjectRole },
                new DbRole { Id = 2, Name = "ModelCreator", Flags = (int)DbRoleFlags.SystemRole },
                new DbRole { Id = 4, Name = "Designer", Flags = (int)DbRoleFlags.ProjectRole },
                new DbRole { Id = 5, Name = "Analyzer", Flags = (int)DbRoleFlags.ProjectRole },
                new DbRole { Id = 6, Name = "Viewer", Flags = (int)DbRoleFlags.ProjectRole });
        });

        modelBuilder.Entity<DbRolePermission>(entity =>
        {
            entity.HasIndex(e => e.RoleId, "PA_ROLE_PERMISSION_ROLE_ID");

            // NoAction: the database refuses to delete a role while its permission rows remain.
            entity.HasOne(e => e.Role).WithMany(r => r.RolePermissions).HasForeignKey(e => e.RoleId).OnDelete(DeleteBehavior.NoAction).HasConstraintName("PA_PA_ROLE_PERMISSION_ROLE");

            // Ids follow in the order of the roles and their permissions.
            int id = 0;
            // Role 1 has 15 permissions, so they get ids 1 to 15. Role 2 gets 16, role 4 gets 17
            // to 21, role 5 gets 22 to 24 and role 6 gets 25, so inserting a permission early in
            // the list shifts every later seeded id.
            entity.HasData(DefaultRolePermissions.SelectMany(rp => rp.Permissions.Select(p => new DbRolePermission { Id = ++id, RoleId = rp.RoleId, Permission = p })).ToArray());
        });

        modelBuilder.Entity<DbScript>(entity =>
        {
            entity.HasIndex(e => e.CreatedById, "PA_SCRIPT_CREATED_BY");
            entity.HasIndex(e => e.LastModifiedById, "PA_SCRIPT_LAST_MODIFIED_BY");
            entity.HasIndex(e => e.ProjectId, "PA_SCRIPT_PROJECT");
            // Script names are unique within a project.
            entity.HasIndex(e => new { e.ProjectId, e.Name }, "PA_SCRIPT_UNIQUE_NAME_IN_PROJECT").IsUnique();
            entity.HasIndex(e => e.UserId, "PA_SCRIPT_USER");

            entity.HasOne(e => e.CreatedByUser).WithMany().HasForeignKey(e => e.CreatedById).HasConstraintName("PA_SCRIPT_CREATED_BY");
            entity.HasOne(e => e.LastModifiedByUser).WithMany().HasForeignKey(e => e.LastModifiedById).HasConstraintName("PA_SCRIPT_LAST_MODIFIED_BY");
            entity.HasOne(e => e.Project).WithMany().HasForeignKey(e => e.ProjectId).HasConstraintName("PA_SCRIPT_PROJECT");
        });

        modelBuilder.Entity<DbScriptLog>(entity =>
        {
            entity.HasIndex(e => e.EndTime, "PA_SCRIPT_LOG_END_TIME");
            entity.HasIndex(e => e.OperationId, "PA_SCRIPT_LOG_OPERATION_ID");
            // Newest runs first; the provider contexts add the included columns.
            entity.HasIndex(e => new { e.ScriptId, e.Type, e.Id }, "PA_SCRIPT_LOG_SCRIPT_TYPE_ID").IsDescending(false, false, true);
            // Both columns are descending, so reading from the newest start time needs no sort.
            entity.HasIndex(e => new { e.StartTime, e.Id }, "PA_SCRIPT_LOG_START_TIME_ID").IsDescending();
            entity.HasIndex(e => e.Type, "PA_SCRIPT_LOG_TYPE");
            entity.HasIndex(e => e.UserId, "PA_SCRIPT_LOG_USER_ID");

            entity.HasOne(e => e.User).WithMany().HasForeignKey(e => e.UserId).HasConstraintName("PA_SCRIPT_LOG_USER_ID");
        });

        modelBuilder.Entity<DbSession>(entity =>
        {
            entity.HasIndex(e => e.FinishedDate, "PA_SESSION_FINISHED_DATE");
            entity.HasIndex(e => e.SessionId, "PA_SESSION_SESSION_ID");
            entity.HasIndex(e => e.UserId, "PA_SESSION_USER_ID");

            entity.HasOne(e => e.User).WithMany(u => u.Sessions).HasForeignKey(e => e.UserId).HasConstraintName("PA_SESSION_USER");
        });

        modelBuilder.Entity<DbUser>(entity =>
        {
            entity.HasIndex(e => e.CreatedByUserId, "PA_USER_CREATED_BY");
            entity.HasIndex(e => e.LastModifiedByUserId, "PA_USER_LAST_MODIFIED_BY");
            // Log-on names are unique across all users.
            entity.HasIndex(e => e.LogOnName, "PA_USER_UNIQUE_LOGON_NAME").IsUnique();

            // NoAction on these self-references: the database refuses to delete a user while other
            // users name it as creator or last modifier.
            entity.HasOne(e => e.CreatedByUser).WithMany().HasForeignKey(e => e.CreatedByUserId).OnDelete(DeleteBehavior.NoAction).HasConstraintName("PA_USER_CREATED_BY");
            entity.HasOne(e => e.LastModifiedByUser).WithMany().HasForeignKey(e => e.LastModifiedByUserId).OnDelete(DeleteBehavior.NoAction).HasConstraintName("PA_USER_LAST_MODIFIED_BY");

            // The built-in administrator created itself.
            var created = new DateTime(2000, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified);
            // Id 1 is the user that the DbUserRole seed below gives role 1.
            entity.HasData(new DbUser
            {
                Id = 1,
                LogOnName = "Administrator",
                PasswordHash = "JoqYnjEaPhamr6jntlqXbuOE5V5TbFOCprROfoQgOXie3wsOXNwpGyPF4ZihbNwj",
                CreatedByUserId = 1,
                CreatedDate = created,
                LastModifiedByUserId = 1,
                LastModifiedDate = created
            });
        });

        modelBuilder.Entity<DbUserAttribute>(entity =>
        {
            // A row inserted without a value gets the text "3" from the database.
            entity.Property(e => e.Value).IsRequired().HasDefaultValue("3");

            entity.HasIndex(e => e.DashboardId, "PA_USER_ATTRIBUTE_DASHBOARD_ID");
            entity.HasIndex(e => e.Key, "PA_USER_ATTRIBUTE_KEY");
            entity.HasIndex(e => e.ModelId, "PA_USER_ATTRIBUTE_MODEL_ID");
            entity.HasIndex(e => e.ProjectId, "PA_USER_ATTRIBUTE_PROJECT_ID");
            entity.HasIndex(e => e.UserId, "PA_USER_ATTRIBUTE_USER_ID");

            // Deleting a dashboard deletes its user attributes. Deleting a user is refused while
            // attributes still point at it.
            entity.HasOne(e => e.Dashboard).WithMany(d => d.UserAttributes).HasForeignKey(e => e.DashboardId).OnDelete(DeleteBehavior.Cascade).HasConstraintName("PA_USER_ATTRIBUTE_DASHBOARD");
            entity.HasOne(e => e.Model).WithMany().HasForeignKey(e => e.ModelId).HasConstraintName("PA_USER_ATTRIBUTE_MODEL");
            entity.HasOne(e => e.Project).WithMany().HasForeignKey(e => e.ProjectId).HasConstraintName("PA_USER_ATTRIBUTE_PROJECT");
            entity.HasOne(e => e.User).WithMany(u => u.Attributes).HasForeignKey(e => e.UserId).OnDelete(DeleteBehavior.NoAction).HasConstraintName("PA_USER_ATTRIBUTE_USER");
        });

        modelBuilder.Entity<DbUserGroup>(entity =>
        {
            entity.HasIndex(e => e.GroupId, "PA_USER_GROUP_GROUP_ID");
            entity.HasIndex(e => e.MemberId, "PA_USER_GROUP_MEMBER_ID");

            // A group is itself a user row: Group and Member both point at users, which is why
            // AddUserGroups reads both accounts' flags from Users.
            entity.HasOne(e => e.Group).WithMany(u => u.Members).HasForeignKey(e => e.GroupId).HasConstraintName("PA_USER_GROUP_GROUP");
            entity.HasOne(e => e.Member).WithMany(u => u.Groups).HasForeignKey(e => e.MemberId).HasConstraintName("PA_USER_GROUP_MEMBER");
        });

        modelBuilder.Entity<DbUserRole>(entity =>
        {
            entity.HasIndex(e => e.ProjectId, "PA_USER_ROLE_PROJECT_ID");
            entity.HasIndex(e => e.RoleId, "PA_USER_ROLE_ROLE_ID");
            entity.HasIndex(e => e.UserId, "PA_USER_ROLE_USER_ID");

            // A global role has a null ProjectId, which ModifyUserRoles stores for project 0.
            entity.HasOne(e => e.Project).WithMany(p => p.UserRoles).HasForeignKey(e => e.ProjectId).HasConstraintName("PA_USER_ROLE_PROJECT");
            entity.HasOne(e => e.Role).WithMany(r => r.UserRoles).HasForeignKey(e => e.RoleId).HasConstraintName("PA_USER_ROLE_ROLE");
            entity.HasOne(e => e.User).WithMany(u => u.UserRoles).HasForeignKey(e => e.UserId).HasConstraintName("PA_USER_ROLE_USER");

            // The administrator holds the Administrator role.
            entity.HasData(new DbUserRole { Id = 1, UserId = 1, RoleId = 1 });
        });
    }

    /// <summary>
    /// Permissions of the built-in roles (role ids as seeded above).
    /// </summary>
    private static readonly (int RoleId, PermissionType[] Permissions)[] DefaultRolePermissions =
    [
        (1, [PermissionType.GenericRead, PermissionType.GenericWrite, PermissionType.DeleteModel, PermissionType.CreateModel, PermissionType.ResetDatabase,
             PermissionType.Filtering, PermissionType.ManageUsers, PermissionType.ManageOperations, PermissionType.ManageViews, PermissionType.ManageReports,
             PermissionType.ManageIdeas, PermissionType.ManageProject, PermissionType.ManageIntegrations, PermissionType.ManageScripts, PermissionType.EditDashboards]),
        (2, [PermissionType.CreateModel]),
        (4, [PermissionType.GenericRead, PermissionType.GenericWrite, PermissionType.CreateModel, PermissionType.Filtering, PermissionType.EditDashboards]),
        (5, [PermissionType.GenericRead, PermissionType.Filtering, PermissionType.EditDashboards]),
        (6, [PermissionType.GenericRead]),
    ];

    /// <summary>
    /// System settings (PA_CONFIGURATION) of a new database.
    /// </summary>
    private static readonly (string Key, string Value)[] DefaultConfiguration =
    [
        ("ApiRestrictedSettings", "[]"),
        ("DatabaseBulkCopyTimeout", "600"),
        ("DatabaseBulkCopyBatchSize", "5000"),
        ("DatabaseAvailabilityMode", "0"),
        ("SessionIdleTimeout", "3600"),
        ("SessionMaximumDuration", "86400"),
        ("DeleteModelsInRecycleBinOnStartup", "0"),
        ("SandboxDatabaseConnectionString", ""),
        ("SandboxDatabaseBulkCopyTimeout", "600"),
        ("SandboxDatabaseBulkCopyBatchSize", "5000"),
        ("StartupModelLoadingMaxParallelism", "2"),
        ("AllowExternalDatasources", "true"),
        ("ServiceProviderLocation", ""),
        ("SAMLMetadataUrl", ""),
        ("SAMLUserIdAttribute", ""),
        ("SAMLEncryptionCertificate", ""),
        ("SAMLSigningCertificate", ""),
        ("DefaultUiLanguage", ""),
        ("NumberOfParallelModelReaders", "4"),
        ("AllowNonTemporaryETLTargetTable", "false"),
        ("AuthenticationMethod", "1"),
        ("LDAPConnectionString", ""),
        ("LDAPUserFilter", ""),
        ("LDAPUserSearchBase", ""),
        ("LDAPUserIdAttributeName", ""),
        ("LDAPServerUserName", ""),
        ("LDAPServerPassword", ""),
        ("SmtpServer", ""),
        ("SmtpPort", "25"),
        ("SmtpAuthenticationUsername", ""),
        ("SmtpAuthenticationPassword", ""),
        ("SmtpEnableSSL", "false"),
        ("SmtpFromAddress", ""),
        ("RedshiftConnectionString", ""),
        ("SqlServerConnectionString", ""),
        ("SnowflakeConnectionString", ""),
        ("MeaConnectionString", ""),
        ("QueryTimeout", "300"),
        ("DefaultDataSource", "Snowflake"),
        ("OpenAIAPIKey", ""),
        ("OpenAIUrl", "https://api.openai.com/v1/chat/completions"),
        ("OpenAIDefaultModelName", ""),
        ("CacheOnlyPrimaryKeysForFilters", "0"),
        ("DatabaseVersion", "106"),
        ("InitializationScriptDatabaseVersion", "106"),
        ("MinimumDatabaseVersion", "106"),
        ("DefaultColorPalette", ""),
        ("ExternalOAuthServerConfiguration", ""),
        ("BuiltInOAuthServerConfiguration", ""),
        ("McpServerConfiguration", ""),
        ("AIAgentDefaultModelName", ""),
        ("ContentTranslations", ""),
        ("DefaultCortexAgentsModelName", ""),
    ];
    /// <summary>
    /// Corrects the stored sizes of a model (events, cases, activities, attribute types) from a
    /// loaded event log, as SqlUtils.UpdateModelInformation does on the raw-SQL path.
    /// </summary>
    public void UpdateModelInformation(long modelId, ObjectCounts objectCounts, int eventAttributeCount, int caseAttributeCount)
    {
        // ExecuteUpdate runs a single UPDATE in the database at once, outside change tracking and
        // SaveChanges. Tracked DbModel instances keep their old counts, and an unknown model id
        // updates nothing.
        Models.Where(m => m.Id == modelId).ExecuteUpdate(setters => setters
            .SetProperty(m => m.NEvents, objectCounts.NTotalEvents)
            .SetProperty(m => m.NCases, objectCounts.NTotalCases)
            .SetProperty(m => m.NEventTypes, objectCounts.NTotalEventTypes)
            .SetProperty(m => m.NEventAttributes, eventAttributeCount)
            .SetProperty(m => m.NCaseAttributes, caseAttributeCount));
    }
}
