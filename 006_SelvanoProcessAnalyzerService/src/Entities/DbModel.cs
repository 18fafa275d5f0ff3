/*
 * Maps PA_MODEL rows to a model entity that belongs to one project and carries configuration text,
 * audit fields and nullable counts of events, cases, activities and attribute types. Access checks
 * go through the shared accessible-objects helper using the parent project id. MergeChangesFrom
 * applies edited fields from another instance onto this one.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Security.Principal;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using static Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Service.Entities
{
    [Table("PA_MODEL")]
    public class DbModel
    {
        [Key]
        [Column("MOD_ID")]
        public long Id { get; set; }
        [Column("MOD_PROJECT_ID")]
        [ForeignKey("Project")]
        public long ProjectId { get; set; }
        [Column("MOD_NAME")]
        public string Name { get; set; }
        [Column("MOD_DESCRIPTION")]
        public string Description { get; set; }
        [Column("MOD_CONFIGURATION")]
        public string Configuration { get; set; }

        [Column("MOD_CREATED_DATE")]
        public DateTime CreatedDate { get; set; }
        [Column("MOD_CREATED_BY")]
        public int CreatorId { get; set; }
        [Column("MOD_LAST_MODIFIED_DATE")]
        public DateTime LastModifiedDate { get; set; }
        [Column("MOD_LAST_MODIFIED_BY")]
        public int LastModifierId { get; set; }
        [Column("MOD_LAST_IMPORT_DATE")]
        public DateTime? LastImportDate { get; set; }
        [Column("MOD_LAST_IMPORT_BY")]
        public int? LastImporterId { get; set; }
        [Column("MOD_FLAGS")]
        public int? Flags { get; set; }

        [Column("MOD_NUM_EVENTS")]
        public long? NEvents { get; set; }

        [Column("MOD_NUM_CASES")]
        public long? NCases { get; set; }

        [Column("MOD_NUM_ACTIVITIES")]
        public long? NEventTypes { get; set; }

        [Column("MOD_NUM_EVENT_ATTRIBUTE_TYPES")]
        public long? NEventAttributes { get; set; }

        [Column("MOD_NUM_CASE_ATTRIBUTE_TYPES")]
        public long? NCaseAttributes { get; set; }

        /// <summary>
        /// True only for a positive key, so a new instance left at the default Id of 0 reads false.
        /// </summary>
        public bool ExistsInDatabase => Id > 0;


        #region Virtual Properties

        [JsonIgnore]
        public virtual DbProject Project { get; set; }


        #endregion

        #region Methods


        /// <summary>
        /// Wraps this model and its ProjectId in one-item lists for the helper, so access is judged
        /// through the owning project; the result is true when the helper returns any object.
        /// </summary>
        public bool IsAccessible(IPrincipal principal, ICollection<PermissionType> permissionTypes)
        {
            return Utils.GetAccessibleObjects(principal, new List<DbModel> { this }, new List<long?> { this.ProjectId }, permissionTypes).Any();
        }

        public bool IsActive()
        {
            // Bit 1 of Flags marks the model inactive: Flags 3 gives 3 & 1 = 1, so false, while
            // Flags 2 gives 0, so true; null flags count as active.
            if (this.Flags.HasValue)
            {
                return (this.Flags.Value & 1) != 1;
            }
            return true;
        }

        /// <summary>
        /// Copies only project, name, description and configuration; Id, audit dates and users,
        /// flags and counts keep their current values.
        /// </summary>
        public void MergeChangesFrom(DbModel model)
        {
            this.ProjectId = model.ProjectId;
            this.Name = model.Name;
            this.Description = model.Description;
            this.Configuration = model.Configuration;
        }
        #endregion
    }
}
