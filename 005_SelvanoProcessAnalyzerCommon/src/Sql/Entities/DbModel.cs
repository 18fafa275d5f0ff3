using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

/// <summary>
/// Database entity representing a model in the PA_MODEL table.
/// </summary>
[Table("PA_MODEL")]
public class DbModel
{
    /// <summary>
    /// Model ID. Primary key.
    /// </summary>
    [Key]
    [Column("MOD_ID")]
    public long Id { get; set; }

    /// <summary>
    /// Project ID. Foreign key to owning project.
    /// </summary>
    [ForeignKey("Project")]
    [Column("MOD_PROJECT_ID")]
    public long? ProjectId { get; set; }

    /// <summary>
    /// Model name.
    /// </summary>
    [Column("MOD_NAME")]
    [LimitedLengthString]
    public string Name { get; set; }

    /// <summary>
    /// Model description.
    /// </summary>
    [Column("MOD_DESCRIPTION")]
    public string Description { get; set; }

    /// <summary>
    /// Created date.
    /// </summary>
    [Column("MOD_CREATED_DATE")]
    public DateTime? CreatedDate { get; set; }

    /// <summary>
    /// Created by user ID. Foreign key to PA_USER table.
    /// </summary>
    [ForeignKey(nameof(CreatedByUser))]
    [Column("MOD_CREATED_BY")]
    public int? CreatorId { get; set; }

    /// <summary>
    /// Last modified date.
    /// </summary>
    [Column("MOD_LAST_MODIFIED_DATE")]
    public DateTime? LastModifiedDate { get; set; }

    /// <summary>
    /// Last modified by user ID. Foreign key to PA_USER table.
    /// </summary>
    [ForeignKey(nameof(LastModifiedByUser))]
    [Column("MOD_LAST_MODIFIED_BY")]
    public int? LastModifierId { get; set; }

    /// <summary>
    /// Last import date.
    /// </summary>
    [Column("MOD_LAST_IMPORT_DATE")]
    public DateTime? LastImportDate { get; set; }

    /// <summary>
    /// Last import by user ID.
    /// </summary>
    [Column("MOD_LAST_IMPORT_BY")]
    public int? LastImporterId { get; set; }

    /// <summary>
    /// Archived date.
    /// </summary>
    [Column("MOD_ARCHIVED_DATE")]
    public DateTime? ArchivedDate { get; set; }

    /// <summary>
    /// Archived by user ID.
    /// </summary>
    [Column("MOD_ARCHIVED_BY")]
    public int? ArchivedByUserId { get; set; }

    /// <summary>
    /// Model flags.
    /// </summary>
    [Column("MOD_FLAGS")]
    public int Flags { get; set; }

    /// <summary>
    /// Bits of Flags (CoreObject.Model uses the same bit for a deleted/archived model).
    /// </summary>
    public static class Flag
    {
        public const int IsDeleted = 0x01;
    }

    /// <summary>
    /// Number of events in the model.
    /// </summary>
    [Column("MOD_NUM_EVENTS")]
    public long? NEvents { get; set; }

    /// <summary>
    /// Number of activities in the model.
    /// </summary>
    [Column("MOD_NUM_ACTIVITIES")]
    public long? NEventTypes { get; set; }

    /// <summary>
    /// Number of cases in the model.
    /// </summary>
    [Column("MOD_NUM_CASES")]
    public long? NCases { get; set; }

    /// <summary>
    /// Number of event attribute types in the model.
    /// </summary>
    [Column("MOD_NUM_EVENT_ATTRIBUTE_TYPES")]
    public long? NEventAttributes { get; set; }

    /// <summary>
    /// Number of case attribute types in the model.
    /// </summary>
    [Column("MOD_NUM_CASE_ATTRIBUTE_TYPES")]
    public long? NCaseAttributes { get; set; }

    /// <summary>
    /// Model configuration as JSON string.
    /// </summary>
    [Column("MOD_CONFIGURATION")]
    public string Configuration { get; set; }

    /// <summary>
    /// Filters assigned to this model.
    /// </summary>
    public virtual ICollection<DbFilter> Filters { get; } = new HashSet<DbFilter>();

    /// <summary>
    /// Project that owns this model.
    /// </summary>
    public virtual DbProject Project { get; set; }

    /// <summary>
    /// User that created this model.
    /// </summary>
    public virtual DbUser CreatedByUser { get; set; }

    /// <summary>
    /// User that last modified this model.
    /// </summary>
    public virtual DbUser LastModifiedByUser { get; set; }

    /// <summary>
    /// Check if the model is active.
    /// </summary>
    public bool IsActive()
    {
        // Bit 0 of Flags marks the model as inactive. For example, Flags 0 or 2 gives true, while
        // Flags 1 or 3 gives false. Any other bits do not affect the result.
        return (this.Flags & 1) != 1;
    }

    /// <summary>
    /// Merge changes from another model entity.
    /// </summary>
    public void MergeChangesFrom(DbModel model)
    {
        // ProjectId is copied, so a merge can move the model to another project. Id, Flags, the
        // counts and the audit fields are left unchanged.
        this.ProjectId = model.ProjectId;
        this.Name = model.Name;
        this.Description = model.Description;
        this.Configuration = model.Configuration;
    }
}
