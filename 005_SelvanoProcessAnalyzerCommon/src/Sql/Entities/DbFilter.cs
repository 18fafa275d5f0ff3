using Selvano.Utils;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

/// <summary>
/// Database entity representing a filter in the PA_VIEW table.
/// </summary>
[Table("PA_VIEW")]
public class DbFilter
{
    /// <summary>
    /// Filter ID. Primary key.
    /// </summary>
    [Key]
    [Column("VIE_ID")]
    public long Id { get; set; }

    /// <summary>
    /// Model ID. Foreign key to owning model.
    /// </summary>
    [ForeignKey("Model")]
    [Column("VIE_MODEL_ID")]
    public long? ModelId { get; set; }

    /// <summary>
    /// Filter name.
    /// </summary>
    [Column("VIE_NAME")]
    public string Name { get; set; }

    /// <summary>
    /// Filter description.
    /// </summary>
    [Column("VIE_DESCRIPTION")]
    public string Description { get; set; }

    /// <summary>
    /// Filter flags.
    /// </summary>
    [Column("VIE_FLAGS")]
    public int? Flags { get; set; }

    /// <summary>
    /// Created date.
    /// </summary>
    [Column("VIE_CREATED_DATE")]
    public DateTime? CreatedDate { get; set; }

    /// <summary>
    /// Created by user ID. Foreign key to PA_USER table.
    /// </summary>
    [ForeignKey(nameof(CreatedByUser))]
    [Column("VIE_CREATED_BY")]
    public int? CreatedByUserId { get; set; }

    /// <summary>
    /// Last modified date.
    /// </summary>
    [Column("VIE_LAST_MODIFIED_DATE")]
    public DateTime? LastModifiedDate { get; set; }

    /// <summary>
    /// Last modified by user ID. Foreign key to PA_USER table.
    /// </summary>
    [ForeignKey(nameof(LastModifiedByUser))]
    [Column("VIE_LAST_MODIFIED_BY")]
    public int? LastModifiedByUserId { get; set; }

    /// <summary>
    /// Filter publish mode.
    /// </summary>
    [Column("VIE_PUBLISH_MODE")]
    public PublishMode? PublishMode { get; set; }

    /// <summary>
    /// Filter rules configuration as JSON string.
    /// </summary>
    [Column("VIE_CONFIGURATION")]
    public string RulesJson { get; set; }

    /// <summary>
    /// Model that owns this filter.
    /// </summary>
    public virtual DbModel Model { get; set; }

    /// <summary>
    /// User that created this filter.
    /// </summary>
    public virtual DbUser CreatedByUser { get; set; }

    /// <summary>
    /// User that last modified this filter.
    /// </summary>
    public virtual DbUser LastModifiedByUser { get; set; }
}
