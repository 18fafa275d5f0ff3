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
    /// Information about imported tables
    /// </summary>
    [Table("PA_INTEGRATION_TABLE")]
    public class DbDataTable
    {
        /// <summary>
        /// Unique ID of the entry
        /// </summary>
        [Key, Column("ITA_ID")]
        public long Id { get; set; }

        /// <summary>
        /// Id of the project the table belongs to
        /// </summary>
        [ForeignKey("Project"), Column("ITA_PROJECT_ID")]
        public long ProjectId { get; set; }

        /// <summary>
        /// Name of the table
        /// </summary>
        [Column("ITA_NAME")]
        public string Name { get; set; }

        /// <summary>
        /// Description of the table
        /// </summary>
        [Column("ITA_DESCRIPTION")]
        public string Description { get; set; }

        /// <summary>
        /// Configuration data of the table. Can be null.
        /// </summary>
        [Column("ITA_CONFIGURATION")]
        public string Configuration { get; set; }

        /// <summary>
        /// Date and time the table was created.
        /// </summary>
        [Column("ITA_CREATED_DATE")]
        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// ID of the creator of the table.
        /// </summary>
        [Column("ITA_CREATED_BY")]
        public int CreatorId { get; set; }

        /// <summary>
        /// Last modified date of the table.
        /// </summary>
        [Column("ITA_LAST_MODIFIED_DATE")]
        public DateTime LastModifiedDate { get; set; }

        /// <summary>
        /// Last modifier ID of the table.
        /// </summary>
        [Column("ITA_LAST_MODIFIED_BY")]
        public int LastModifierId { get; set; }

        /// <summary>
        /// Last import date.
        /// </summary>
        [Column("ITA_LAST_IMPORT_DATE")]
        public DateTime? LastImportedDate { get; set; }

        /// <summary>
        /// ID of the last person who did the import.
        /// </summary>
        [Column("ITA_LAST_IMPORT_BY")]
        public int? LastImporterId { get; set; }

        /// <summary>
        /// Log of the last import
        /// </summary>
        [Column("ITA_LOG")]
        public string Log { get; set; }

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
            // The table is checked through its project only. The ProjectId in the one-entry list
            // is what the user's permissions are matched against, and access is granted when the
            // single-element array comes back with at least one object. Changing ProjectId
            // therefore changes who may access the table and its import log.
            return Utils.GetAccessibleObjects(principal, new DbDataTable[] { this }, new List<long?>() { ProjectId }, permissionTypes).Count() > 0;
        }
    }
}
