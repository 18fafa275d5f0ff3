using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Security.Principal;

namespace Selvano.ProcessAnalyzer.Service.Api.Models
{
    /// <summary>
    /// Model Table where model definitions are stored.
    /// </summary>
    [Table("PA_MODEL")]
    public class DbModel
    {
        /// <summary>
        /// Unique ID of the entry
        /// </summary>
        [Key, Column("MOD_ID")]
        public long Id { get; set; }

        /// <summary>
        /// Id of the project the model belongs to
        /// </summary>
        [ForeignKey("Project"), Column("MOD_PROJECT_ID")]
        public long ProjectId { get; set; }

        /// <summary>
        /// Name of the model
        /// </summary>
        [Column("MOD_NAME")]
        public string Name { get; set; }

        /// <summary>
        /// Description of the model
        /// </summary>
        [Column("MOD_DESCRIPTION")]
        public string Description { get; set; }

        /// <summary>
        /// Configuration data of the model. Can be null.
        /// </summary>
        [Column("MOD_CONFIGURATION")]
        public string Configuration { get; set; }

        /// <summary>
        /// Date and time the model was created.
        /// </summary>
        [Column("MOD_CREATED_DATE")]
        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// ID of the creator of the model.
        /// </summary>
        [Column("MOD_CREATED_BY")]
        public int CreatorId { get; set; }

        /// <summary>
        /// Last modified date of the model.
        /// </summary>
        [Column("MOD_LAST_MODIFIED_DATE")]
        public DateTime LastModifiedDate { get; set; }

        /// <summary>
        /// Last modifier ID of the model.
        /// </summary>
        [Column("MOD_LAST_MODIFIED_BY")]
        public int LastModifierId { get; set; }

        /// <summary>
        /// Flags
        /// </summary>
        [Column("MOD_FLAGS")]
        public int? Flags { get; set; }

        /// <summary>
        /// Number of filters
        /// </summary>
        [Column("MOD_NUM_VIEWS")]
        public long? NFilters { get; set; }

        /// <summary>
        /// Number of analyzes
        /// </summary>
        [Column("MOD_NUM_ANALYSES")]
        public long? NAnalyzes { get; set; }

        /// <summary>
        /// Number of events
        /// </summary>
        [Column("MOD_NUM_EVENTS")]
        public long? NEvents { get; set; }

        /// <summary>
        /// Number of cases
        /// </summary>
        [Column("MOD_NUM_CASES")]
        public long? NCases { get; set; }

        /// <summary>
        /// Number of event types.
        /// </summary>
        [Column("MOD_NUM_ACTIVITIES")]
        public long? NEventTypes { get; set; }

        /// <summary>
        /// Number of event attributes
        /// </summary>
        [Column("MOD_NUM_EVENT_ATTRIBUTE_TYPES")]
        public long? NEventAttributes { get; set; }

        /// <summary>
        /// Number of case attributes.
        /// </summary>
        [Column("MOD_NUM_CASE_ATTRIBUTE_TYPES")]
        public long? NCaseAttributes { get; set; }

        /// <summary>
        /// Returns true if the entity is from the database
        /// </summary>
        public bool ExistsInDatabase { get { return Id > 0; } }

        /// <summary>
        /// Navigation property to <see cref="DbProject"/>
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public virtual DbProject Project { get; set; }

        /// <summary>
        /// Checks if the user has permissions to access the object.
        /// </summary>
        public bool IsAccessible(IPrincipal principal, ICollection<PermissionType> permissionTypes)
        {
            // The single-element array and the one-entry project list go together: the entity's
            // own ProjectId is matched against the user's permissions, and the user may access
            // this model only if at least one object comes back. An entity not yet stored still
            // carries a ProjectId, so the check runs the same way before and after saving.
            return Utils.GetAccessibleObjects(principal, new DbModel[] { this }, new List<long?>() { ProjectId }, permissionTypes).Count() > 0;
        }

        /// <summary>
        /// Returns true if the model is active (and should be included in the status updates)
        /// </summary>
        public bool IsActive()
        {
            // Bit 0 of Flags marks the model as inactive. Every other bit is ignored here, so
            // Flags = 3 gives inactive while Flags = 2 gives active. The mask must stay 1, because
            // comparing against 1 only tests that single bit.
            if (Flags != null)
                return (Flags.Value & 1) != 1;
            // A null Flags means no flags were ever set, so the model counts as active and stays
            // in status updates.
            return true; // Activate by default
        }

        /// <summary>
        /// Merges changes from another model
        /// </summary>
        public void MergeChangesFrom(DbModel model)
        {
            // Only the user-editable fields are copied. Id, the created and modified stamps, Flags
            // and the statistic counts keep this instance's values, so merging never turns a
            // stored entity into a new one or overwrites its counts. ProjectId is copied, which
            // can move the model to another project and so changes which permissions IsAccessible
            // checks afterwards.
            this.ProjectId = model.ProjectId;
            this.Name = model.Name;
            this.Description = model.Description;
            this.Configuration = model.Configuration;
        }
    }
}
