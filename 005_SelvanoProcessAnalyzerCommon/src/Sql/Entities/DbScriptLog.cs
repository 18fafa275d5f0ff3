/*
 * Maps PA_SCRIPT_LOG, one row per recorded script activity with timing, result text and log text.
 * Only the user is a navigation; ScriptId and OperationId are plain numbers with no navigation.
 */
namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;

[Table("PA_SCRIPT_LOG")]
public class DbScriptLog
{
    [Key]
    [Column("SCL_ID")]
    public long Id { get; set; } = default;
    
    /// <summary>
    /// Has no ForeignKey attribute or navigation, so loading a log never pulls in its script.
    /// </summary>
    [Column("SCL_SCRIPT_ID")]
    public long? ScriptId { get; set; } = default;
    
    [Column("SCL_TYPE")]
    public int? Type { get; set; } = default;
    
    [Column("SCL_FLAGS")]
    public int? Flags { get; set; } = default;
    
    [Column("SCL_START_TIME")]
    public DateTime? StartTime { get; set; } = default;
    
    [Column("SCL_END_TIME")]
    public DateTime? EndTime { get; set; } = default;
    
    /// <summary>
    /// The only navigation-backed key here; it resolves to the User property below.
    /// </summary>
    [ForeignKey(nameof(User))]
    [Column("SCL_USER_ID")]
    public int? UserId { get; set; } = default;
    
    [Column("SCL_RESULT")]
    public string Result { get; set; } = default;
    
    [Column("SCL_LOG")]
    public string Log { get; set; } = default;
    
    [Column("SCL_ADDITIONAL_DATA")]
    public string AdditionalData { get; set; } = default;
    
    [Column("SCL_OPERATION_ID")]
    public long? OperationId { get; set; } = default;
    
    public virtual DbUser User { get; set; }
}
