/*
 * Copies a project's metadata into a ProjectSnapshot and builds a new project back from one.
 * Export reads the non-deleted project and its non-deleted models, with their attributes and their
 * model-default or public filters. It also reads the project's data tables, dashboard views and
 * scripts, orders every list by id, and turns stored JSON text into tokens. Restore hands the
 * snapshot to ExtractDbObjectsFromSnapshot, which builds unsaved rows linked by navigation
 * properties instead of ids. Restore then adds all of them and saves once, so the database assigns
 * the keys. ToObject and ToJsonString convert between stored text and snapshot objects in each
 * direction.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;
using Selvano.Utils.Calc;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Common.Sql.DataServices.MetadataSnapshotting;

/// <summary>
/// Exports the metadata of a project (data tables, models with their attributes and published
/// filters, dashboards and scripts) as a snapshot, and restores snapshots as new projects.
/// </summary>
internal class MetadataSnapshottingService
{
    /// <summary>
    /// Role given to the user who restores a project (the same role a created project gives its creator).
    /// </summary>
    private const int ProjectOwnerRoleId = 1;

    /// <summary>
    /// Used by Export and Restore; the static extractor never touches it.
    /// </summary>
    private readonly PaContext db;

    public MetadataSnapshottingService(PaContext db)
    {
        this.db = db;
    }

    public ProjectSnapshot Export(long projectId)
    {
        // Null flags count as 0. An unknown or deleted project ends the export with an
        // ArgumentException naming projectId.
        var project = db.Projects.AsNoTracking().FirstOrDefault(p => p.Id == projectId && ((p.Flags ?? 0) & DbProject.Flag.IsDeleted) == 0)
            ?? throw new ArgumentException($"Project {projectId} not found.", nameof(projectId));
        // The model ids are collected once, so the attribute and filter queries can use Contains
        // over the list and the rows can be split per model in memory.
        var models = db.Models.AsNoTracking().Where(m => m.ProjectId == projectId && (m.Flags & DbModel.Flag.IsDeleted) == 0).OrderBy(m => m.Id).ToList();
        var modelIds = models.Select(m => m.Id).ToList();
        // All attributes of all exported models come in one query; each model picks its own below
        // by ModelId.
        var attributes = db.ModelAttributes.AsNoTracking().Where(a => modelIds.Contains(a.ModelId)).OrderBy(a => a.Id).ToList();
        // Only filters published for everyone travel with the model; private filters stay with their users.
        var filters = db.Filters.AsNoTracking().Where(f => f.ModelId != null && modelIds.Contains(f.ModelId.Value)
            && (f.PublishMode == PublishMode.ModelDefault || f.PublishMode == PublishMode.Public)).OrderBy(f => f.Id).ToList();

        // Every list is ordered by id, so exporting the same unchanged project twice gives the
        // same order.
        return new ProjectSnapshot
        {
            Name = project.Name,
            Description = project.Description,
            Configuration = ToObject(project.ConfigurationJson),
            DataTables = db.IntegrationTables.AsNoTracking().Where(t => t.ProjectId == projectId).OrderBy(t => t.Id).AsEnumerable()
                .Select(t => new DataTableSnapshot { Name = t.Name, Description = t.Description, Configuration = ToObject(t.Configuration) }).ToArray(),
            Models = models.Select(m => new ModelSnapshot
            {
                Name = m.Name,
                Description = m.Description,
                Configuration = ToObject(m.Configuration),
                Attributes = attributes.Where(a => a.ModelId == m.Id)
                    .Select(a => new ModelAttributeSnapshot { Type = a.Type.ToString(), Name = a.Name, Description = a.Description, Content = ToObject(a.Content) }).ToArray(),
                Filters = filters.Where(f => f.ModelId == m.Id).Select(f => new FilterSnapshot
                {
                    Name = f.Name,
                    Description = f.Description,
                    PublishMode = f.PublishMode == PublishMode.ModelDefault ? "default" : "public",
                    Rules = string.IsNullOrEmpty(f.RulesJson) ? null : SelectionConfiguration.Parse(f.RulesJson),
                }).ToArray(),
            }).ToArray(),
            // The other UI element types point at objects of this database by id; only the dashboard views are exported.
            Dashboards = db.Dashboards.AsNoTracking().Where(d => d.ProjectId == projectId && (d.Type == null || d.Type == WorkspaceElementType.View)).OrderBy(d => d.Id).AsEnumerable()
                .Select(d => new DashboardSnapshot { Name = d.Name, Description = d.Description, Identifier = d.Identifier, Content = ToObject(d.PropertiesString) }).ToArray(),
            Scripts = db.Scripts.AsNoTracking().Where(s => s.ProjectId == projectId).OrderBy(s => s.Id).AsEnumerable()
                .Select(s => new ScriptSnapshot
                {
                    Name = s.Name,
                    Description = s.Description,
                    Configuration = ToObject(s.Configuration),
                    Code = s.Text,
                    Language = ((Script.ScriptLanguage)s.Language.GetValueOrDefault()).ToString(),
                    McpPrimitiveType = s.McpPrimitiveType?.ToString(),
                }).ToArray(),
        };
    }

    /// <summary>
    /// Adds the project of the snapshot under the given parent (null: top level) and returns its id.
    /// The caller saves nothing else in between: everything is written by one SaveChanges.
    /// </summary>
    public long Restore(long? parentId, int userId, ProjectSnapshot snapshot, HashSet<PermissionType> globalPermissions)
    {
        // builtIn is false, so the extractor builds a project row and an owner role for userId. No
        // primitive filter is passed, so every script of the snapshot is kept.
        var extracted = ExtractDbObjectsFromSnapshot(parentId, userId, snapshot, globalPermissions, false, null);

        // The child rows reach the project and models only through navigation properties. Adding
        // them all lets EF order the inserts and fill each foreign key from the generated parent
        // key.
        db.Projects.Add(extracted.Project);
        db.UserRoles.Add(extracted.UserRole);
        db.IntegrationTables.AddRange(extracted.DataTables);
        db.Models.AddRange(extracted.Models.Select(m => m.Model));
        db.ModelAttributes.AddRange(extracted.Models.SelectMany(m => m.Attributes));
        db.Filters.AddRange(extracted.Models.SelectMany(m => m.Filters));
        // Only the dashboard rows are stored; the Content object kept next to each one is already
        // serialized in its PropertiesString.
        db.Dashboards.AddRange(extracted.Dashboards.Select(d => d.Dashboard));
        db.Scripts.AddRange(extracted.Scripts);
        // A single SaveChanges writes every row. EF Core runs it in one transaction, so a failing
        // row leaves none of the new rows saved.
        db.SaveChanges();

        // The id is read only after saving, once the database has generated it.
        return extracted.Project.Id;
    }

    /// <summary>
    /// Builds the database rows of a snapshot, joined through their navigation properties. Built-in
    /// objects (the system project) get no project row nor role, and their scripts get negative ids;
    /// with a primitive filter, MCP scripts whose name it does not hold are left out.
    /// </summary>
    public static ExtractedDbObjects ExtractDbObjectsFromSnapshot(long? parentId, int userId, ProjectSnapshot snapshot,
        HashSet<PermissionType> globalPermissions, bool builtIn, ICollection<string> enabledMcpPrimitives)
    {
        // One timestamp serves every created and modified date, so all rows of a restored snapshot
        // share it.
        var now = DateTime.Now;
        // For built-in objects the project stays null, so every row below is linked to no project.
        var project = builtIn ? null : new DbProject
        {
            ParentId = parentId,
            Name = snapshot.Name,
            Description = snapshot.Description ?? "",
            ConfigurationJson = ToJsonString(snapshot.Configuration),
            CreatedDate = now,
            CreatedBy = userId,
            LastModifiedDate = now,
            LastModifiedBy = userId,
            Flags = 0,
        };

        // Each model row is built before its attributes and filters, so they can point at it by
        // navigation before any id exists.
        var models = snapshot.Models.Select(m =>
        {
            var model = new DbModel
            {
                Project = project,
                Name = m.Name,
                Description = m.Description ?? "",
                Configuration = ToJsonString(m.Configuration),
                CreatedDate = now,
                CreatorId = userId,
                LastModifiedDate = now,
                LastModifierId = userId,
            };
            // Attribute types and script languages are parsed case-insensitively, and an unknown
            // name throws ArgumentException, which stops the whole extraction. A filter publish
            // mode of "default", in any case, gives ModelDefault, and any other text gives Public.
            return new ExtractedModel
            {
                Model = model,
                Attributes = m.Attributes.Select(a => new DbModelAttribute
                {
                    Model = model,
                    Type = Enum.Parse<ModelAttributeType>(a.Type, true),
                    Name = a.Name,
                    Description = a.Description,
                    Content = ToJsonString(a.Content),
                    CreatedDate = now,
                    CreatedByUserId = userId,
                    LastModifiedDate = now,
                    LastModifiedByUserId = userId,
                }).ToList(),
                Filters = m.Filters.Select(f => new DbFilter
                {
                    Model = model,
                    Name = f.Name,
                    Description = f.Description ?? "",
                    PublishMode = string.Equals(f.PublishMode, "default", StringComparison.OrdinalIgnoreCase) ? PublishMode.ModelDefault : PublishMode.Public,
                    RulesJson = f.Rules?.ToJsonString(),
                    Flags = 0,
                    CreatedDate = now,
                    CreatedByUserId = userId,
                    LastModifiedDate = now,
                    LastModifiedByUserId = userId,
                }).ToList(),
            };
        }).ToList();

        // Scripts are filtered first and numbered afterwards, so built-in ids run over the kept
        // scripts only. For example, with three MCP scripts where the second is not enabled, the
        // first and third get -1 and -2. Scripts without an MCP primitive type always pass, and id
        // 0 leaves the key to the database.
        var scripts = snapshot.Scripts
            .Where(s => enabledMcpPrimitives == null || s.McpPrimitiveType == null || enabledMcpPrimitives.Contains(s.Name))
            .Select((s, index) => new DbScript
            {
                Id = builtIn ? -(index + 1) : 0,
                Project = project,
                Name = s.Name,
                Description = s.Description ?? "",
                Text = s.Code,
                Configuration = ToJsonString(s.Configuration),
                Language = (int)Enum.Parse<Script.ScriptLanguage>(s.Language, true),
                McpPrimitiveType = s.McpPrimitiveType == null ? null : Enum.Parse<Script.McpPrimitiveTypeType>(s.McpPrimitiveType, true),
                UserId = userId,
                CreatedDate = now,
                CreatedById = userId,
                LastModifiedDate = now,
                LastModifiedById = userId,
            }).ToList();

        // The user role gives the restoring user role 1 in the new project. Dashboards are always
        // typed as views, and a dashboard without an identifier in the snapshot gets a new GUID.
        return new ExtractedDbObjects
        {
            Project = project,
            UserRole = builtIn ? null : new DbUserRole { Project = project, UserId = userId, RoleId = ProjectOwnerRoleId },
            DataTables = snapshot.DataTables.Select(t => new DbIntegrationTable
            {
                Project = project,
                Name = t.Name,
                Description = t.Description ?? "",
                Configuration = ToJsonString(t.Configuration),
                Flags = 0,
                CreatedDate = now,
                CreatedById = userId,
                LastModifiedDate = now,
                LastModifiedById = userId,
            }).ToList(),
            Models = models,
            Dashboards = snapshot.Dashboards.Select(d => new ExtractedDashboard
            {
                Content = d.Content,
                Dashboard = new DbDashboard
                {
                    Project = project,
                    Name = d.Name,
                    Description = d.Description ?? "",
                    Identifier = d.Identifier ?? Guid.NewGuid().ToString(),
                    Type = WorkspaceElementType.View,
                    PropertiesString = ToJsonString(d.Content),
                    CreatedDate = now,
                    CreatedBy = userId,
                    LastModifiedDate = now,
                    LastModifiedBy = userId,
                },
            }).ToList(),
            Scripts = scripts,
        };
    }

    /// <summary>
    /// Stored JSON text as an object of the snapshot; text that is not JSON stays a string.
    /// </summary>
    private static object ToObject(string json)
    {
        // Null and empty text give null, so an empty column exports as null instead of an empty
        // token.
        if (string.IsNullOrEmpty(json))
            return null;
        try
        {
            // Valid JSON becomes a token, so {"a":1} gives an object. Plain text such as abc fails
            // to parse and is kept as a string.
            return JToken.Parse(json);
        }
        catch (JsonReaderException)
        {
            return json;
        }
    }

    /// <summary>
    /// Reverses ToObject: a string goes back as its raw text, and a JSON string value gives its
    /// bare value, so the token "x" gives x without quotes. Anything else is serialized compactly.
    /// </summary>
    private static string ToJsonString(object value) => value switch
    {
        null => null,
        string text => text,
        JValue { Type: JTokenType.String } text => (string)text,
        _ => JsonConvert.SerializeObject(value, Formatting.None),
    };
}
