/*
 * Represents a project tree as a string-keyed dictionary whose typed properties map to keys such
 * as identifier, createdAt and childProjects. A project is built either from a database entity,
 * recursing into its children, or from a JObject. ToDbProject copies name, description,
 * configuration and id back to an entity. GetAllChildProjects flattens the tree, and
 * SetPermissions walks it, storing each project's permission names from a precomputed map.
 * GetProjectPath builds a slash-separated path by following parent ids upward from one project.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Service.Models
{
    public class Project : Dictionary<string, object>
    {
        public Int64 Id { get => Convert.ToInt64(this["id"]); }
        public Int64 ProjectId { get => Convert.ToInt64(this["projectId"]); }
        public string Identifier { get => Convert.ToString(this["identifier"], CultureInfo.InvariantCulture); set { this["identifier"] = value; } }
        /// <summary>
        /// Description and Configuration use TryGetValue, so a missing key gives null or a new
        /// default configuration instead of throwing. Configuration converts whatever is stored, a
        /// typed object or a JObject, through a fresh JObject on every read.
        /// </summary>
        public string Description { get => TryGetValue("description", out object value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : null; set { this["description"] = value; } }
        public ProjectConfiguration Configuration { get => TryGetValue("configuration", out object value) ? JObject.FromObject(value).ToObject<ProjectConfiguration>() : new ProjectConfiguration(); set { this["configuration"] = value; } }
        /// <summary>
        /// This is a direct cast, so the key must exist and hold a list of Project; both the entity
        /// constructor and CreateFromJObject store a List&lt;Project&gt;.
        /// </summary>
        public IList<Project> ChildProjects { get => (IList<Project>)this["childProjects"]; }
        public DateTime CreatedDate { get => Convert.ToDateTime(this["createdAt"], CultureInfo.InvariantCulture); }
        public Int64 CreatedBy { get => Convert.ToInt64(this["createdBy"], CultureInfo.InvariantCulture); }
        public DateTime LastModifiedDate { get => Convert.ToDateTime(this["updatedAt"], CultureInfo.InvariantCulture); }
        public Int64 LastModifiedBy { get => Convert.ToInt64(this["updatedBy"], CultureInfo.InvariantCulture); }
        public IList<string> Permissions { get => (IList<string>)this["permissions"]; set { this["permissions"] = value; } }
        public Project() { }

        public Project(DbProject dbProject)
        {
            this["id"] = dbProject.Id;
            // The parent id is stored under projectId, so ProjectId returns the parent, not this
            // project.
            this["projectId"] = dbProject.ParentId;
            this["identifier"] = dbProject.Name;
            this["description"] = dbProject.Description;
            this["createdAt"] = dbProject.CreatedDate;
            this["createdBy"] = dbProject.CreatedBy;
            this["updatedAt"] = dbProject.LastModifiedDate;
            this["updatedBy"] = dbProject.LastModifiedBy;
            // A null configuration column deserializes from an empty object, giving a default
            // ProjectConfiguration.
            this["configuration"] = JsonConvert.DeserializeObject<ProjectConfiguration>(dbProject.ConfigurationJson ?? "{}");
            // Recursion follows ChildProjects on each entity, so the subtree here is as deep as
            // the entities that were loaded.
            this["childProjects"] = dbProject.ChildProjects.Select((DbProject project) => new Project(project)).ToList();
        }

        public static Project CreateFromJObject(JObject jObject)
        {
            var project = jObject.ToObject<Project>();
            // Deserializing into the dictionary leaves childProjects as a JArray, so it is
            // replaced with a list of projects built recursively. The key must exist and hold an
            // array, or the cast fails.
            project["childProjects"] = ((JArray)project["childProjects"]).Select(project => CreateFromJObject((JObject)project)).ToList();
            return project;
        }

        public DbProject ToDbProject()
        {
            // Only name, description and configuration are mapped; the parent id, dates and
            // children are not copied.
            var dbProject = new DbProject {
                Name = Identifier,
                Description = Description,
                ConfigurationJson = JsonConvert.SerializeObject(Configuration)
            };

            // Id is set only when the key is present, so a new project without an id keeps the
            // entity's default.
            if (TryGetValue("id", out var id))
            {
                dbProject.Id = Convert.ToInt64(id, CultureInfo.InvariantCulture);
            }

            return dbProject;
        }

        public IList<Project> GetAllChildProjects()
        {
            // Direct children come first, and then each child's descendants are appended in turn.
            // Example: A has children B and C, and B has child D; the list starts as [B, C], B
            // adds [D], and C adds nothing, giving [B, C, D].
            var projects = new List<Project>(ChildProjects);
            foreach (var project in ChildProjects)
            {
                var childProjects = project.GetAllChildProjects();
                projects.AddRange(childProjects);
            }
            return projects;
        }

        public void SetPermissions(IPrincipal principal, IDictionary<long, System.Collections.Generic.HashSet<PermissionType>> allProjectPermissions)
        {
            // A project with no entry in the map keeps whatever permissions it already had.
            bool configurePermissions = allProjectPermissions.TryGetValue(this.Id, out HashSet<PermissionType> permissions);

            if (configurePermissions)
                this.Permissions = permissions.Select(p => p.ToString()).OrderBy(p => p).ToList();

            // Recursion reaches every child, whether or not this project had an entry in the map.
            if (this.ChildProjects != null && this.ChildProjects.Any())
                this.ChildProjects.Each(p => p.SetPermissions(principal, allProjectPermissions));
        }

        /// <summary>
        /// Loads the id, parent id and name of every project in one query, then walks from
        /// projectId up through the parents until it reaches contextProjectId or the root. It
        /// returns false as soon as a project on the way is not in projects, leaving projectPath
        /// empty.
        /// </summary>
        public static bool GetProjectPath(PaContext dbContext, long? projectId, HashSet<long> projects, out string projectPath, long? contextProjectId = null)
        {
            var projectsDictionary = dbContext
                .Projects
                .Select(x => new { x.Id, x.ParentId, x.Name })
                .ToDictionary(x => x.Id);

            projectPath = "";
            List<string> names = [];
            // A null or unknown projectId skips the walk, leaving names empty.
            var project = projectId.HasValue ? projectsDictionary.GetValueOrDefault(projectId.Value) : null;

            while (project != null && project.Id != contextProjectId)
            {
                if (!projects.Contains(project.Id))
                    return false;

                names.Add(project.Name);
                project = project.ParentId != null ? projectsDictionary.GetValueOrDefault((long)project.ParentId) : null;
            }

            // Names are collected from the leaf upward, so they are reversed to read from the top
            // down.
            names.Reverse();

            // The leading slash appears when there is no context project, or when the context is 0
            // and the walk reached the root. Example: root R has child C and projectId is C. With
            // no context, the path is "/R/C/". With R's id as the context, the walk stops at R and
            // gives "C/". A null projectId with no context gives "/".
            projectPath = (!contextProjectId.HasValue || (contextProjectId == 0 && project == null) ? "/" : "") + string.Join("/", names) + (names.Count > 0 ? "/" : "");
            return true;
        }
    }
}
