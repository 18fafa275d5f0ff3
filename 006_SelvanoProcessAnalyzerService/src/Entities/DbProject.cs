/*
 * Maps PA_PROJECT rows to a project entity that forms a tree through ParentId, with navigation to
 * the parent, the child projects and the UI elements. A project can convert itself to the core
 * Project object and check access using its own Id. It lists descendant ids by delegating to a
 * shared helper, but only when it holds children.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Security.Principal;
using static Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Service.Entities
{
    [Table("PA_PROJECT")]
    public class DbProject
    {
        /// <summary>
        /// Starting both collections empty lets GetAllChildProjectIds call Any() on a fresh
        /// instance without a null check.
        /// </summary>
        public DbProject()
        {
            UiElements = new HashSet<DbUiElement>();
            ChildProjects = new HashSet<DbProject>();
        }

        [Key]
        [Column("PRO_ID")]
        public long Id { get; set; }
        
        [Column("PRO_PARENT_ID")]
        [ForeignKey(nameof(ParentProject))]
        public long? ParentId { get; set; }
        /// <summary>
        /// New instances start with flags 0 rather than null.
        /// </summary>
        [Column("PRO_FLAGS")]
        public int? Flags { get; set; } = 0;
        [Column("PRO_NAME")]
        public string Name { get; set; }
        [Column("PRO_DESCRIPTION")]
        public string Description { get; set; }
        [Column("PRO_CREATED_DATE")]
        public DateTime? CreatedDate { get; set; }
        [Column("PRO_CREATED_BY")]
        public int? CreatedBy { get; set; }
        [Column("PRO_LAST_MODIFIED_DATE")]
        public DateTime? LastModifiedDate { get; set; }
        [Column("PRO_LAST_MODIFIED_BY")]
        public int? LastModifiedBy { get; set; }
        [Column("PRO_DELETED_DATE")]
        public DateTime? DeletedDate { get; set; }
        [Column("PRO_DELETED_BY")]
        public int? DeletedBy { get; set; }

        [Column("PRO_CONFIGURATION")]
        public string ConfigurationJson { get; set; }

        #region Virtual Properties

        /// <summary>
        /// Null for a root project, which ends the upward walk in DbUiElement.GetProjectPath.
        /// </summary>
        public virtual DbProject ParentProject { get; set; }
        public virtual ICollection<DbUiElement> UiElements { get; set; }
        public virtual ICollection<DbProject> ChildProjects { get; set; }


        #endregion

        #region Methods


        /// <summary>
        /// Unlike models and UI elements, a project passes its own Id as the project key, so its
        /// access is judged on itself.
        /// </summary>
        public bool IsAccessible(IPrincipal principal, ICollection<PermissionType> permissionTypes)
        {
            return Utils.GetAccessibleObjects(principal, new List<DbProject> { this }, new List<long?> { this.Id }, permissionTypes).Any();
        }

        public Project ToCoreProject()
        {
            // Description is passed as an empty string when null, the stored flags as 0 when null.
            var coreProject = new Project(
                this.Id,
                this.ParentId,
                this.Name,
                this.Description ?? "",
                this.CreatedDate,
                this.CreatedBy,
                this.LastModifiedDate,
                this.LastModifiedBy,
                this.DeletedDate,
                this.DeletedBy,
                this.Flags ?? 0,
                this.ConfigurationJson
                );

            return coreProject;
        }

        /// <summary>
        /// The check reads the in-memory ChildProjects collection: an empty one returns an empty
        /// sequence without calling the helper, and otherwise the ids come from
        /// Core.GetChildProjectIds for this Id.
        /// </summary>
        public IEnumerable<long> GetAllChildProjectIds()
        {
            if (!this.ChildProjects.Any())
            {
                return Enumerable.Empty<long>();
            }
            var ids = Selvano.Utils.Core.GetChildProjectIds(this.Id);
            return ids;
        }
        #endregion
    }
}
