using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

/// <summary>
/// Database entity representing an integration table in the PA_INTEGRATION_TABLE table.
/// </summary>
[Table("PA_INTEGRATION_TABLE")]
public class DbIntegrationTable
{
    /// <summary>
    /// Integration table ID. Primary key.
    /// </summary>
    [Key]
    [Column("ITA_ID")]
    public long Id { get; set; }

    /// <summary>
    /// Project ID. Foreign key to owning project.
    /// </summary>
    [ForeignKey(nameof(Project))]
    [Column("ITA_PROJECT_ID")]
    public long ProjectId { get; set; }

    /// <summary>
    /// Integration table name.
    /// </summary>
    [Column("ITA_NAME")]
    [LimitedLengthString]
    public string Name { get; set; }

    /// <summary>
    /// Integration table description.
    /// </summary>
    [Column("ITA_DESCRIPTION")]
    public string Description { get; set; }

    /// <summary>
    /// Integration table configuration as JSON string.
    /// </summary>
    [Column("ITA_CONFIGURATION")]
    public string Configuration { get; set; }

    /// <summary>
    /// Integration table flags.
    /// </summary>
    [Column("ITA_FLAGS")]
    public int? Flags { get; set; }

    /// <summary>
    /// Created date.
    /// </summary>
    [Column("ITA_CREATED_DATE")]
    public DateTime? CreatedDate { get; set; }

    /// <summary>
    /// Created by user ID. Foreign key to PA_USER table.
    /// </summary>
    [ForeignKey(nameof(CreatedByUser))]
    [Column("ITA_CREATED_BY")]
    public int? CreatedById { get; set; }

    /// <summary>
    /// Last modified date.
    /// </summary>
    [Column("ITA_LAST_MODIFIED_DATE")]
    public DateTime? LastModifiedDate { get; set; }

    /// <summary>
    /// Last modified by user ID. Foreign key to PA_USER table.
    /// </summary>
    [ForeignKey(nameof(LastModifiedByUser))]
    [Column("ITA_LAST_MODIFIED_BY")]
    public int? LastModifiedById { get; set; }

    /// <summary>
    /// Last import date.
    /// </summary>
    [Column("ITA_LAST_IMPORT_DATE")]
    public DateTime? LastImportDate { get; set; }

    /// <summary>
    /// Last import by user ID. Foreign key to PA_USER table.
    /// </summary>
    [ForeignKey(nameof(LastImportByUser))]
    [Column("ITA_LAST_IMPORT_BY")]
    public int? LastImportById { get; set; }

    /// <summary>
    /// Last change commit date.
    /// </summary>
    [Column("ITA_LAST_CHANGE_COMMIT_DATE")]
    public DateTime? LastChangeCommitDate { get; set; }

    /// <summary>
    /// Last change commit token.
    /// </summary>
    [Column("ITA_LAST_CHANGE_COMMIT_TOKEN")]
    [LimitedLengthString(40)]
    public string LastChangeCommitToken { get; set; }

    /// <summary>
    /// Integration table log.
    /// </summary>
    [Column("ITA_LOG")]
    public string Log { get; set; }

    /// <summary>
    /// Maximum number of columns allowed.
    /// </summary>
    [Column("ITA_MAX_NUM_COLUMNS")]
    public long? MaxNumColumns { get; set; }

    /// <summary>
    /// Maximum number of rows allowed.
    /// </summary>
    [Column("ITA_MAX_NUM_ROWS")]
    public long? MaxNumRows { get; set; }

    /// <summary>
    /// Current number of rows.
    /// </summary>
    [Column("ITA_NUM_ROWS")]
    public long? NumRows { get; set; }

    /// <summary>
    /// Project that owns this integration table.
    /// </summary>
    public virtual DbProject Project { get; set; }

    /// <summary>
    /// User that created this integration table.
    /// </summary>
    public virtual DbUser CreatedByUser { get; set; }

    /// <summary>
    /// User that last imported data to this integration table.
    /// </summary>
    public virtual DbUser LastImportByUser { get; set; }

    /// <summary>
    /// User that last modified this integration table.
    /// </summary>
    public virtual DbUser LastModifiedByUser { get; set; }
}
