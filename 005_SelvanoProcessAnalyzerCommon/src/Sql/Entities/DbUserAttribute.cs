/*
 * Maps PA_USER_ATTRIBUTE, a key/value pair that belongs to one user. It can also be scoped to a
 * model, a project or a dashboard through optional keys.
 */
namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

[Table("PA_USER_ATTRIBUTE")]
public class DbUserAttribute
{
    [Key]
    [Column("UAT_ID")]
    public long Id { get; set; } = default;
    
    /// <summary>
    /// Non-nullable, so every attribute belongs to some user. The three scope keys below may each
    /// be null.
    /// </summary>
    [ForeignKey(nameof(User))]
    [Column("UAT_USER_ID")]
    public int UserId { get; set; } = default;
    
    [ForeignKey(nameof(Model))]
    [Column("UAT_MODEL_ID")]
    public long? ModelId { get; set; } = default;
    
    [ForeignKey(nameof(Project))]
    [Column("UAT_PROJECT_ID")]
    public long? ProjectId { get; set; } = default;
    
    [ForeignKey(nameof(Dashboard))]
    [Column("UAT_DASHBOARD_ID")]
    public long? DashboardId { get; set; } = default;
    
    [Column("UAT_KEY")]
    [LimitedLengthString(440)]
    public string Key { get; set; } = default;
    
    /// <summary>
    /// The property is named Value but maps to the UAT_VALUE2 column.
    /// </summary>
    [Column("UAT_VALUE2")]
    public string Value { get; set; } = default;
    
    public virtual DbUser User { get; set; }
    
    public virtual DbModel Model { get; set; }
    
    public virtual DbProject Project { get; set; }
    
    public virtual DbDashboard Dashboard { get; set; }
}
