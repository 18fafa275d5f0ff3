/*
 * Maps PA_PROJECT rows to an entity that forms a tree through ParentId, ParentProject and
 * ChildProjects, with audit and deletion columns. It converts itself to the core Project object.
 * It asks the core helper for all descendant ids, and checks permissions through the shared helper
 * using its own id rather than a parent's.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Security.Principal;
using Selvano.ProcessAnalyzer.Common;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Service.Api.Entities
{
    [Table("PA_PROJECT")]
    public class DbProject
    {
        /// <summary>
        /// Starts both collections empty, so a project built in code can be walked or added to
        /// without null checks.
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
        [ForeignKey("ParentProject")]
        public long? ParentId { get; set; }

        [Column("PRO_NAME")]
        public string Name { get; set; }

        [Column("PRO_DESCRIPTION")]
        public string Description { get; set; }

        [Column("PRO_FLAGS")]
        public int? Flags { get; set; } = 0;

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

        public virtual DbProject ParentProject { get; set; }

        public virtual ICollection<DbUiElement> UiElements { get; set; }

        public virtual ICollection<DbProject> ChildProjects { get; set; }


        public bool IsAccessible(IPrincipal principal, ICollection<PermissionType> permissionTypes)
        {
            // Unlike DbModel, the check is made against this project's own Id.
            return Utils.GetAccessibleObjects<DbProject>(principal, new[] { this }, new long?[] { Id }, permissionTypes).Any();
        }

        public Project ToCoreProject()
        {
            // A null Description becomes an empty string. The fifth constructor argument is always
            // passed as null here.
            return new Project(Id, ParentId, Name, Description ?? "", null, CreatedDate, CreatedBy, LastModifiedDate, LastModifiedBy, DeletedDate, DeletedBy);
        }

        public IEnumerable<long> GetAllChildProjectIds()
        {
            // When the loaded ChildProjects collection is empty, this returns an empty sequence
            // without calling the core helper. Otherwise the whole lookup, including deeper
            // levels, is delegated by Id.
            return !ChildProjects.Any() ? Enumerable.Empty<long>() : Utils.Core.GetChildProjectIds(Id);
        }
    }
}
