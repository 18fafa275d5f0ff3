using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

/// <summary>
/// Database entity representing a project in the PA_PROJECT table.
/// </summary>
[Table("PA_PROJECT")]
public class DbProject
{
    /// <summary>
    /// Project ID. Primary key.
    /// </summary>
    [Key]
    [Column("PRO_ID")]
    public long Id { get; set; }

    /// <summary>
    /// Parent project ID. Foreign key to parent project.
    /// </summary>
    [ForeignKey(nameof(ParentProject))]
    [Column("PRO_PARENT_ID")]
    public long? ParentId { get; set; }

    /// <summary>
    /// Project name.
    /// </summary>
    [Column("PRO_NAME")]
    [LimitedLengthString]
    public string Name { get; set; }

    /// <summary>
    /// Project description.
    /// </summary>
    [Column("PRO_DESCRIPTION")]
    public string Description { get; set; }

    /// <summary>
    /// Created date.
    /// </summary>
    [Column("PRO_CREATED_DATE")]
    public DateTime? CreatedDate { get; set; }

    /// <summary>
    /// Created by user ID. Foreign key to PA_USER table.
    /// </summary>
    [ForeignKey(nameof(CreatedByUser))]
    [Column("PRO_CREATED_BY")]
    public int? CreatedBy { get; set; }

    /// <summary>
    /// Last modified date.
    /// </summary>
    [Column("PRO_LAST_MODIFIED_DATE")]
    public DateTime? LastModifiedDate { get; set; }

    /// <summary>
    /// Last modified by user ID. Foreign key to PA_USER table.
    /// </summary>
    [ForeignKey(nameof(LastModifiedByUser))]
    [Column("PRO_LAST_MODIFIED_BY")]
    public int? LastModifiedBy { get; set; }

    /// <summary>
    /// Deleted date.
    /// </summary>
    [Column("PRO_DELETED_DATE")]
    public DateTime? DeletedDate { get; set; }

    /// <summary>
    /// Deleted by user ID. Foreign key to PA_USER table.
    /// </summary>
    [ForeignKey(nameof(DeletedByUser))]
    [Column("PRO_DELETED_BY")]
    public int? DeletedBy { get; set; }

    /// <summary>
    /// Flags / bit combination of permission related data.
    /// </summary>
    [Column("PRO_FLAGS")]
    public int? Flags { get; set; } = 0;

    /// <summary>
    /// Bits of Flags (CoreObject.Project uses the same bit for a deleted project).
    /// </summary>
    public static class Flag
    {
        public const int IsDeleted = 0x01;
    }

    /// <summary>
    /// Project configuration as JSON string.
    /// </summary>
    [Column("PRO_CONFIGURATION")]
    public string ConfigurationJson { get; set; }

    /// <summary>
    /// Models belonging to this project.
    /// </summary>
    public virtual ICollection<DbModel> Models { get; set; } = new List<DbModel>();

    /// <summary>
    /// User roles assigned to this project.
    /// </summary>
    public virtual ICollection<DbUserRole> UserRoles { get; } = new List<DbUserRole>();

    /// <summary>
    /// Dashboards belonging to this project.
    /// </summary>
    public virtual ICollection<DbDashboard> Dashboards { get; } = new List<DbDashboard>();

    /// <summary>
    /// Child projects.
    /// </summary>
    public virtual ICollection<DbProject> ChildProjects { get; set; } = new List<DbProject>();

    /// <summary>
    /// Parent project.
    /// </summary>
    public virtual DbProject ParentProject { get; set; }

    /// <summary>
    /// User that created this project.
    /// </summary>
    public virtual DbUser CreatedByUser { get; set; }

    /// <summary>
    /// User that last modified this project.
    /// </summary>
    public virtual DbUser LastModifiedByUser { get; set; }

    /// <summary>
    /// User that deleted this project.
    /// </summary>
    public virtual DbUser DeletedByUser { get; set; }
    /// <summary>
    /// Convert database entity to core project object.
    /// </summary>
    public CoreObject.Project ToCoreProject()
    {
        // Flags carries the stored permission bits, with null treated as 0.
        // A null Description becomes an empty string.
        return new CoreObject.Project(
            id: this.Id,
            parentId: this.ParentId,
            name: this.Name,
            description: this.Description ?? "",
            createdDate: this.CreatedDate,
            createdBy: this.CreatedBy,
            lastModifiedDate: this.LastModifiedDate,
            lastModifiedBy: this.LastModifiedBy,
            deletedDate: this.DeletedDate,
            deletedBy: this.DeletedBy,
            flags: this.Flags ?? 0,
            configurationJson: this.ConfigurationJson
        );
    }

    /// <summary>
    /// Get all child project IDs recursively.
    /// </summary>
    public IEnumerable<long> GetAllChildProjectIds(InMemoryCore core)
    {
        // This reads only the loaded ChildProjects navigation. If the collection is not loaded, it
        // is empty and the method returns no IDs even when children exist in the database.
        if (!ChildProjects.Any())
        {
            return new List<long>();
        }

        // The recursive lookup is delegated to the in-memory core by this project's Id. The
        // navigation collection is used only to decide whether any children exist.
        return core.GetChildProjectIds(this.Id);
    }
}
