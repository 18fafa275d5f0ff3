using Selvano.Utils;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

/// <summary>
/// Database entity representing a role permission in the PA_ROLE_PERMISSION table.
/// </summary>
[Table("PA_ROLE_PERMISSION")]
public class DbRolePermission
{
    /// <summary>
    /// Role permission ID. Primary key.
    /// </summary>
    [Key]
    [Column("ROP_ID")]
    public int Id { get; set; }

    /// <summary>
    /// Role ID. Foreign key to PA_ROLE table.
    /// </summary>
    [ForeignKey(nameof(Role))]
    [Column("ROP_ROLE_ID")]
    public int RoleId { get; set; }

    /// <summary>
    /// Permission type.
    /// </summary>
    [Column("ROP_PERMISSION_ID")]
    public PermissionType Permission { get; set; }

    /// <summary>
    /// Role that this permission belongs to.
    /// </summary>
    public virtual DbRole Role { get; set; }
}
