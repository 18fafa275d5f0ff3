/*
 * Entity Framework context over UI elements, projects and models, connected through the core
 * connection string and using singular table names. Its main logic resolves a slash-separated
 * identifier path to UI elements. Every segment but the last walks project names downward, and the
 * last one matches element identifiers in the projects reached. A leading slash ignores the start
 * project. isRootProject restricts unanchored lookups to top-level projects and elements.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Service.Api.Entities
{
    /// <summary>
    ///     Entity framework Db context for UI 
    /// </summary>
    public class UiContext : DbContext
    {
        public UiContext()
        {
            // Set in the constructor so every context instance connects with the core setting
            // before any query runs.
            Database.Connection.ConnectionString = Utils.Core.ConnectionString;
        }

        public DbSet<DbUiElement> Elements { get; set; }
        public DbSet<DbProject> Projects { get; set; }
        public DbSet<DbModel> Models { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Without this convention, tables that have no explicit [Table] name would be looked
            // up under plural names.
            modelBuilder.Conventions.Remove<System.Data.Entity.ModelConfiguration.Conventions.PluralizingTableNameConvention>();
        }

        public DbUiElement GetElementBehindIdentifierPath(long? startProjectId, string path, bool isRootProject)
        {
            // Takes the first match of the path lookup, or null when nothing matches.
            return GetElementsBehindIdentifierPath(startProjectId, path, isRootProject).FirstOrDefault();
        }

        public IEnumerable<DbUiElement> GetElementsBehindIdentifierPath(long? startProjectId, string path, bool isRootProject)
        {
            var currentProjects = new List<DbProject>();
            // With isRootProject or no start id, the list stays empty, so the first segment is
            // searched among all projects.
            if (!isRootProject && startProjectId.HasValue)
            {
                // Find returns null for an unknown id; a relative path then yields no elements.
                currentProjects.Add(Projects.Find(startProjectId));
            }

            // For example, "/A/B/view" splits into "", "A", "B", "view"; the leading empty part is
            // dropped below.
            var parts = new Queue<string>(path.Split('/'));
            if (path.StartsWith("/"))
            {
                parts.Dequeue();
                // An absolute path drops the start project, so the walk begins from the top.
                currentProjects.Clear();
            }
            // Only a failed Find can put null here; a relative path from an unknown project yields
            // nothing.
            if (currentProjects.Contains(null))
            {
                return new List<DbUiElement>();
            }

            while (parts.Any())
            {
                var part = parts.Dequeue();
                // If more segments follow, the current one names a project; otherwise it names an
                // element.
                if (parts.Any())
                {
                    if (currentProjects.Any())
                    {
                        // Narrows to the children with this name. With several current projects,
                        // matches from every branch are kept.
                        currentProjects =
                            currentProjects.SelectMany(project => project.ChildProjects.Where(p => p.Name != null && p.Name == part)).ToList();
                    }
                    else if (isRootProject)
                    {
                        // In root mode, the first segment of a path with no start project must
                        // name a top-level project.
                        currentProjects = Projects.Where(p => p.ParentId == null && p.Name != null && p.Name == part).ToList();
                    }
                    else
                    {
                        // Otherwise the first segment may match a project at any depth. For
                        // example, "A/x" finds every project named A and then their elements named
                        // x.
                        currentProjects = Projects.Where(p => p.Name != null && p.Name == part).ToList();
                    }

                    // A segment that matches no project ends the lookup with an empty list.
                    if (!currentProjects.Any())
                    {
                        return new List<DbUiElement>();
                    }
                }
                else
                {
                    if (currentProjects.Any())
                    {
                        // The last segment is matched against the identifiers of elements owned by
                        // the reached projects.
                        return currentProjects.SelectMany(project => project.UiElements.Where(v => v.Identifier != null && v.Identifier == part));
                    }
                    if (isRootProject)
                    {
                        // In root mode, a single-segment path only matches elements that have no
                        // project.
                        return Elements.Where(v => v.ProjectId == null && v.Identifier != null && v.Identifier == part);
                    }
                    // Otherwise a single-segment path matches elements with that identifier
                    // anywhere.
                    return Elements.Where(v => v.Identifier != null && v.Identifier == part);
                }
            }
            return Enumerable.Empty<DbUiElement>();
        }
    }
}
