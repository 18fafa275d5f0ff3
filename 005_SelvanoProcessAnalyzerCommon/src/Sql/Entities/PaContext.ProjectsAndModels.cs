/*
 * Handles the lifecycle of projects and models in the process analyzer database: soft and hard
 * deletion, role grants, listing projects and their descendants, permission-filtered model id
 * lookups, and model creation with an optional overwrite. The static deletion helpers run each
 * step through DeleteChunk, which gives every step its own short-lived context, so the
 * ExecuteUpdate and ExecuteDelete calls of different steps share no change tracking. Deletion
 * first flags rows as deleted and notifies the session manager and core of permission and metadata
 * changes. Rows are physically removed only when the caller asks for it. Every model id lookup
 * ends in GetModelIdsWithoutPermissions, and the permission-aware variants first narrow the set of
 * project ids.
 */
using Microsoft.EntityFrameworkCore;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;


/// <summary>
/// Entity framework database context for process analyzer.
/// </summary>
public abstract partial class PaContext : DbContext
{
    
    /// <summary>
    /// Deletes project from the database. This will also delete any integration tables (as well as their data) associated 
    /// with the project.
    /// </summary>
    /// <param name="core">Core</param>
    /// <param name="projectId">If of the project to delete</param>
    /// <param name="parameters">Parameters telling if the model deletion should be hard (whether the database rows will be deleted off when deleting the model).</param>
    /// <param name="checkPermissions">Whether to check permissions</param>
    public static void DeleteOneProject(InMemoryCore core, long projectId, IDictionary<string, string>? parameters = null, bool checkPermissions = true)
    {
        Session.ISessionManager sessionManager = core.SessionManager;
        // The "DeleteFromDatabase" parameter defaults to false. When it is true, the project is
        // hard-deleted: model rows first, then the project-owned data, and the project row last.
        bool deleteObjectsOutsideProjectModels = Functions.GetParameterValue<bool>(parameters, "DeleteFromDatabase", false);
        if (checkPermissions)
        {
            // Hard deletion needs Administer checked with a null model id, while soft deletion
            // needs only Administer on the project. Both also need Own on the project.
            if(deleteObjectsOutsideProjectModels) sessionManager.CheckUserPermissionForModel(PermissionType.Administer, null);
            else sessionManager.CheckUserPermissionForProject(PermissionType.Administer, projectId);
            sessionManager.CheckUserPermissionForProject(PermissionType.Own, projectId);
        }

        // The model ids are read and materialized before anything changes, so the same list drives
        // both the soft-delete pass below and the later DeleteModel calls.
        var modelIds = GetModelIds(core.ConnectionString, projectId).ToList();
        DeleteChunk(core, (dbContext) =>
        {
            foreach (long modelId in modelIds)
            {
                dbContext.MoveModelToRecycleBin(modelId, sessionManager.CurrentUserId);
            }

            int userId = sessionManager.CurrentUserId;
            DateTime now = DateTime.Now;
            // The IsDeleted condition means a project that is already flagged is not updated, so a
            // repeated call keeps the first DeletedDate and DeletedBy. A null Flags value is
            // treated as 0.
            dbContext.Projects
                .Where(p => p.Id == projectId && ((p.Flags ?? 0) & DbProject.Flag.IsDeleted) == 0)
                .ExecuteUpdate(setters => setters
                .SetProperty(p => p.Flags, p => (p.Flags ?? 0) | DbProject.Flag.IsDeleted)
                .SetProperty((p => p.DeletedDate), (_) => now)
                .SetProperty((p => p.DeletedBy), (_) => userId));
        });
        foreach (long modelId in modelIds)
        {
            // The models are already flagged at this point, so this call mainly raises the
            // per-model permission and metadata notifications. When hard deletion is requested, it
            // also removes each model's filters, user attributes and model row.
            DeleteModel(core, modelId, core.SessionManager.CurrentUserId, deleteObjectsOutsideProjectModels);
        }
        // These notifications run for both soft and hard deletion.
        core.SessionManager.OnProjectPermissionsChanged(projectId);
        core.OnProjectMetadataChanged(projectId);


        // Soft deletion stops here and leaves every project-owned row in place.
        if (!deleteObjectsOutsideProjectModels) return;


        // Each dependent table is cleared in its own context, and the project row is deleted only
        // after all of them.
        DeleteChunk(core, dbContext =>
        {
            dbContext.KeyValueStore.Where(store => store.ProjectId == projectId).ExecuteDelete();
        });
        DeleteChunk(core, dbContext =>
        {
            dbContext.Dashboards.Where(d => d.ProjectId == projectId).ExecuteDelete();
        });
        DeleteChunk(core, dbContext =>
        {
            dbContext.UserAttributes.Where(ua => ua.ProjectId == projectId).ExecuteDelete();
        });
        DeleteChunk(core, dbContext =>
        {
            core.DataTableManager.DeleteProjectTables(dbContext, projectId);
        });
        DeleteChunk(core, dbContext =>
        {
            dbContext.UserRoles.Where(ur => ur.ProjectId == projectId).ExecuteDelete();
        });
        DeleteChunk(core, dbContext =>
        {
            // Script logs are matched through ScriptId, not through the project, so the script ids
            // are collected first and the logs are deleted before the scripts. When the project
            // has no scripts, both deletes are skipped.
            var scriptIds = dbContext.Scripts.Where(s => s.ProjectId == projectId).Select(s => s.Id).ToList();
            if (scriptIds.Any())
            {
                dbContext.ScriptLogs.Where(sl => sl.ScriptId != null && scriptIds.Contains(sl.ScriptId.Value)).ExecuteDelete();
                dbContext.Scripts.Where(s => s.ProjectId == projectId).ExecuteDelete();
            }
        });
        DeleteChunk(core, dbContext =>
        {
            dbContext.Projects.Where(p => p.Id == projectId).ExecuteDelete();
        });
    }


    /// <summary>
    /// Any identical user, role and project row is deleted first, so granting the same role twice
    /// still leaves a single row. The delete runs immediately, and the insert runs at SaveChanges.
    /// </summary>
    public void GrantRole(int userId, int roleId, long projectId)
    {
        UserRoles.Where(uro => uro.UserId == userId && uro.RoleId == roleId && uro.ProjectId == projectId).ExecuteDelete();
        var ur = new DbUserRole { ProjectId = projectId, UserId = userId, RoleId = roleId };
        UserRoles.Add(ur);
        SaveChanges();
    }


    public List<CoreObject.Project> GetProjects(IEnumerable<long> projectIds)
    {
        using (new DebugTimer($"Get projects", detailed: true, "GetProjects"))
        {
            // Results are ordered by CreatedDate. Ids with no matching project are simply missing
            // from the result, and repeated ids do not produce repeated projects.
            var projects = Projects.Where(p => projectIds.Contains(p.Id)).OrderBy(p => p.CreatedDate)
                .Select(p => CoreObject.Project.CreateFromDatabase(p)).ToList();
            return projects;
        }
    }

    /// <summary>
    /// Note that this function is too slow to be executed on every query!
    /// </summary>
    internal List<long> GetChildProjectIds(long parentProjectId)
    {
        // Every project's id and parent id is loaded into memory once, then the tree is walked
        // breadth-first. The processed set stops cycles and repeated visits. Example: if project 1
        // has children 2 and 3, and 2 has child 4, the result is [1, 2, 3, 4]. The parent id is
        // always the first entry, even when no such project exists.
        var items = Projects.Select(p => new { p.Id, p.ParentId }).ToList();
        HashSet<long> processed = [parentProjectId];
        List<long> res = [parentProjectId];
        Queue<long> toProcess = new(items.Where(x => x.ParentId == parentProjectId).Select(x => x.Id));
        while (toProcess.TryDequeue(out var projectId))
        {
            if (processed.Add(projectId))
            {
                res.Add(projectId);
                foreach(var t in items.Where(x => x.ParentId == projectId))
                {
                    toProcess.Enqueue(t.Id);
                }
            }
        }
        return res;
    }

    public static IList<long> GetModelIds(string connectionString, long projectId)
    {
        // This opens its own context from the connection string and disposes it before returning.
        // Deleted models are included because flags are not filtered.
        using (var dbContext = CreateContextForConnectionString(connectionString))
        {
            var modelIds = dbContext.Models.Where(m => m.ProjectId == projectId).Select(m => m.Id).ToList();
            return modelIds;
        }
    }


    /// <summary>
    /// The two branches differ only in whether ArchivedByUserId is set. Models that are already
    /// flagged are not touched, so their first ArchivedDate is kept.
    /// </summary>
    public void MoveModelToRecycleBin(long modelId, int? userId)
    {
        if (userId.HasValue)
        {
            Models.Where(m => m.Id == modelId && (m.Flags & DbModel.Flag.IsDeleted) == 0)
                .ExecuteUpdate(s => 
                s.SetProperty(m => m.Flags, m => m.Flags | DbModel.Flag.IsDeleted)
                .SetProperty(m => m.ArchivedDate, DateTime.Now)
                .SetProperty(m => m.ArchivedByUserId, userId.Value));
        }
        else
        {
            Models.Where(m => m.Id == modelId && (m.Flags & DbModel.Flag.IsDeleted) == 0)
                .ExecuteUpdate(s => 
                s.SetProperty(m => m.Flags, m => m.Flags | DbModel.Flag.IsDeleted)
                .SetProperty(m => m.ArchivedDate, DateTime.Now));
        }
    }

    public static void DeleteModel(InMemoryCore core, long modelId, int? userId, bool reallyDelete = false)
    {
        // Flagging, notifying and hard deletion each use a separate context.
        DeleteChunk(core, dbContext =>
        {
            // Just flag as deleted for the moment (just in case):
            dbContext.MoveModelToRecycleBin(modelId, userId);
        });
        core.SessionManager.OnModelPermissionsChanged(modelId);
        core.ModelManager.OnModelMetadataChanged(modelId);

        if (!reallyDelete)
            return;

        using (var dbContext = CreateContextForConnectionString(core.ConnectionString))
        {
            // Filters and user attributes that reference the model are removed before the model
            // row itself.
            dbContext.Filters.Where(x => x.ModelId == modelId).ExecuteDelete();
            dbContext.UserAttributes.Where(x => x.ModelId == modelId).ExecuteDelete();
            dbContext.Models.Where(x => x.Id == modelId).ExecuteDelete();
        }
    }
    /// <summary>
    /// Creates a context for the action and disposes it as soon as the action returns or throws.
    /// </summary>
    private static void DeleteChunk(InMemoryCore core, Action<PaContext> deleteChunkAction)
    {
        using (var dbContext = PaContext.CreateContextForConnectionString(core.ConnectionString))
        {
            deleteChunkAction(dbContext);
        }
    }

    /// <summary>
    /// Returns project id associated with the data table id.
    /// </summary>
    public long? GetProjectIdForDataTableId(long tableId)
    {
        // Runs as a no-tracking query and returns null when no table has that id.
        var results = IntegrationTables.AsNoTracking().Where(dt => dt.Id == tableId).Select(dt => dt.ProjectId).ToArray();
        if (results.Length == 0) return null;
        return results[0];
    }


    /// <summary>
    /// Returns project id with the name.
    /// </summary>
    public long? GetProjectIdByName(string projectName)
    {
        // Returns null when no project has the name. Because the query has no ordering, if several
        // projects share a name, which id is returned is not determined.
        return Projects.Where(p => p.Name == projectName).Select(p => (long?)p.Id).FirstOrDefault();
    }

    /// <summary>
    /// Each filter narrows the query further. A null projectIds applies no project filter, while an
    /// empty list matches nothing. Models without a ProjectId are excluded whenever a list is
    /// given. Ids come back newest first.
    /// </summary>
    public List<long> GetModelIdsWithoutPermissions(bool excludeDeletedModels, List<long>? projectIds = null, string? modelName = null)
    {
        var query = Models.AsQueryable();
        if (excludeDeletedModels)
            query = query.Where(m => (m.Flags & DbModel.Flag.IsDeleted) == 0);
        if (!string.IsNullOrEmpty(modelName))
            query = query.Where(m => m.Name == modelName);
        if (projectIds != null)
            query = query.Where(m => m.ProjectId != null && projectIds.Contains(m.ProjectId.Value));

        return query.OrderByDescending(m => m.CreatedDate).Select(m => m.Id).ToList();
    }

    public List<long> GetModelIdsWithPermissions(Session.ISessionManager sessionManager, IEnumerable<PermissionType> permissionTypes, bool excludeDeletedModels)
    {
        var session = sessionManager.CurrentSession;
        // Built-in sessions supply their permitted project ids directly. When there are none, an
        // empty list is returned without querying models.
        if (session.IsBuiltInSession)
        {
            var projectIds = session.GetProjectIdsWithPermissionsForBuiltInSession(permissionTypes).ToList();
            if (!projectIds.Any())
                return [];

            return GetModelIdsWithoutPermissions(excludeDeletedModels, projectIds);
        }

        // Other sessions resolve their permitted project ids through GetProjectIdsWithPermissions,
        // which is also told whether deleted models are excluded.
        return GetModelIdsWithPermissions(sessionManager, excludeDeletedModels, permissionTypes.ToArray());
    }
    private List<long> GetModelIdsWithPermissions(Session.ISessionManager sessionManager, bool excludeDeletedModels, PermissionType[] permissionTypes, string? modelName = null)
    {
        var projectIds = this.GetProjectIdsWithPermissions(permissionTypes, sessionManager, excludeDeletedModels);
        return GetModelIdsWithoutPermissions(excludeDeletedModels, projectIds, modelName);
    }

    public long CreateModel(InMemoryCore core, string modelName, string description, string overwriteStr, long projectId,
        string configurationJson)
    {
        var userId = core.SessionManager.CurrentUserId;

        // When overwriteStr is "true", the code looks for a readable, non-deleted model with the
        // same name in any permitted project, not only in projectId. "false" means no overwrite.
        // Any other text is parsed as a model id, so "42" overwrites model 42, and non-numeric
        // text makes long.Parse throw.
        if (!string.IsNullOrEmpty(overwriteStr))
        {
            long modelIdToOverwriteWith = 0;
            bool b;
            if (bool.TryParse(overwriteStr, out b))
            {
                if (b)
                {
                    var overlappingModelIds = GetModelIdsWithPermissions(core.SessionManager, excludeDeletedModels: true,
                        [PermissionType.Read], modelName);
                    // More than one same-named match is an error, and a missing match leaves the
                    // id at 0, so nothing is overwritten.
                    if (overlappingModelIds.Count > 1)
                        throw UnsupportedOperation.Make($"There are multiple models with name \"{modelName}\".");
                    modelIdToOverwriteWith = overlappingModelIds.FirstOrDefault();
                }
            }
            else
                modelIdToOverwriteWith = long.Parse(overwriteStr);
            if (modelIdToOverwriteWith != 0)
            {
                // Overwriting requires Administer on the target model. The target is only
                // soft-deleted, since reallyDelete is left false, and this happens before the new
                // row is inserted.
                core.SessionManager.CheckUserPermissionForModel(PermissionType.Administer, modelIdToOverwriteWith);
                DeleteModel(core, modelIdToOverwriteWith, userId);
            }
        }

        var model = new DbModel()
        {
            Name = modelName,
            ProjectId = projectId,
            Description = description,
            CreatedDate = DateTime.Now,
            LastModifiedDate = DateTime.Now,
            CreatorId = userId,
            LastModifierId = userId,
            Configuration = configurationJson
        };
        Models.Add(model);
        try
        {
            SaveChanges();
        }
        catch (Exception ex) when (Utils.IsUniqueIndexViolation(ex.GetBaseException()))
        {
            // A unique index violation raised by the database is reported as a duplicate model
            // name within the project.
            throw MultipleObjectsHavingSameName.Make(MultipleObjectsHavingSameName.TypeName.Model, name: model.Name, projectId: model.ProjectId);
        }
        // The Id is filled in by SaveChanges.
        var modelId = model.Id;
        // Raised so that cached permissions pick up the new model.
        core.SessionManager.OnModelPermissionsChanged(modelId);
        return modelId;
    }
}
