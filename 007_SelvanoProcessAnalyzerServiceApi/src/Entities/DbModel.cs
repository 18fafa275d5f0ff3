/*
 * Maps one PA_MODEL row to an Entity Framework entity. It holds scalar columns, nullable statistic
 * counters and a navigation to the owning project. Callers can ask three things of it: whether it
 * is already stored (a positive id), whether a principal may access it, and whether it is active
 * (the lowest flag bit). The access check goes through the shared permission helper using the
 * model's project. MergeChangesFrom copies only the editable fields onto an entity that is already
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Security.Principal;
using Newtonsoft.Json;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Service.Api.Entities
{
    [Table("PA_MODEL")]
    public class DbModel
    {
        [Key]
        [Column("MOD_ID")]
        public long Id { get; set; }

        [ForeignKey("Project")]
        [Column("MOD_PROJECT_ID")]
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

        [Column("MOD_FLAGS")]
        public int? Flags { get; set; }

        [Column("MOD_NUM_VIEWS")]
        public long? NFilters { get; set; }

        [Column("MOD_NUM_ANALYSES")]
        public long? NAnalyzes { get; set; }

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
        /// True only for ids above zero, so a new entity with the default Id of 0 counts as not yet
        /// stored.
        /// </summary>
        public bool ExistsInDatabase {
            get { return Id > 0; }
        }

        /// <summary>
        /// Keeps the project navigation out of Json.NET output, so serializing a model does not
        /// drag in the project graph.
        /// </summary>
        [JsonIgnore]
        public virtual DbProject Project { get; set; }

        public bool IsAccessible(IPrincipal principal, ICollection<PermissionType> permissionTypes)
        {
            // Permission is checked against the owning ProjectId, not the model's own id. The
            // model counts as accessible when the helper returns at least one object.
            return Utils.GetAccessibleObjects<DbModel>(principal, new[] { this }, new List<long?> { ProjectId }, permissionTypes).Any();
        }

        public bool IsActive()
        {
            // Bit 0 of Flags marks the model inactive. Null flags or Flags = 2 give true; Flags =
            // 1 or 3 give false.
            return Flags == null || (Flags.Value & 1) != 1;
        }

        /// <summary>
        ///     Merges the changes from the specified model into the current model.
        /// </summary>
        /// <param name="model">The model.</param>
        public void MergeChangesFrom(DbModel model)
        {
            // Id, audit fields and counters are left as they were. Nulls in the source model
            // overwrite the four copied fields too.
            ProjectId = model.ProjectId;
            Name = model.Name;
            Description = model.Description;
            Configuration = model.Configuration;
        }
    }
}
