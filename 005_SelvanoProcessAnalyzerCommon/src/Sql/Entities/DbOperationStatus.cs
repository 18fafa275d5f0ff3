using Selvano.ProcessAnalyzer.Common.CoreObject;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

/// <summary>
/// Database entity representing an operation status in the PA_OPERATION_STATUS table.
/// </summary>
[Table("PA_OPERATION_STATUS")]
public class DbOperationStatus
{
    /// <summary>
    /// Operation status ID. Primary key.
    /// </summary>
    [Key]
    [Column("OPE_ID")]
    public long Id { get; set; }

    /// <summary>
    /// Operation name.
    /// </summary>
    [Column("OPE_NAME")]
    public string Name { get; set; }

    /// <summary>
    /// Session ID.
    /// </summary>
    [Column("OPE_SESSION_ID")]
    public Guid? SessionId { get; set; }

    /// <summary>
    /// Request ID.
    /// </summary>
    [Column("OPE_REQUEST_ID")]
    public string RequestId { get; set; }

    /// <summary>
    /// View ID.
    /// </summary>
    [Column("OPE_VIEW_ID")]
    public long? ViewId { get; set; }

    /// <summary>
    /// Model ID.
    /// </summary>
    [Column("OPE_MODEL_ID")]
    public long? ModelId { get; set; }

    /// <summary>
    /// User ID. Foreign key to PA_USER table.
    /// </summary>
    [ForeignKey(nameof(User))]
    [Column("OPE_USER_ID")]
    public int? UserId { get; set; }

    /// <summary>
    /// Operation status flags.
    /// </summary>
    [Column("OPE_FLAGS")]
    public OperationStatus.FlagsType? Flags { get; set; }

    /// <summary>
    /// Start time.
    /// </summary>
    [Column("OPE_START_TIME")]
    public DateTime? StartTime { get; set; }

    /// <summary>
    /// End time.
    /// </summary>
    [Column("OPE_END_TIME")]
    public DateTime? EndTime { get; set; }

    /// <summary>
    /// Operation message.
    /// </summary>
    [Column("OPE_MESSAGE")]
    public string Message { get; set; }

    /// <summary>
    /// Additional data.
    /// </summary>
    [Column("OPE_ADDITIONAL_DATA")]
    public string AdditionalData { get; set; }

    /// <summary>
    /// Operation parameters.
    /// </summary>
    [Column("OPE_PARAMETERS")]
    public string Parameters { get; set; }

    /// <summary>
    /// Last polling time.
    /// </summary>
    [Column("OPE_LAST_POLLING_TIME")]
    public DateTime? LastPollingTime { get; set; }

    /// <summary>
    /// User that owns this operation status.
    /// </summary>
    public virtual DbUser User { get; set; }
}
