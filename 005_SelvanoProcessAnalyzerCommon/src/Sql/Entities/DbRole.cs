using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

/// <summary>
/// Database entity representing a role in the PA_ROLE table.
/// </summary>
[Table("PA_ROLE")]
public class DbRole
{
    /// <summary>
    /// Role ID. Primary key.
    /// </summary>
    [Key]
    [Column("ROL_ID")]
    public int Id { get; set; }

    /// <summary>
    /// Role name.
    /// </summary>
    [Column("ROL_NAME")]
    [LimitedLengthString(255)]
    public string Name { get; set; }

    /// <summary>
    /// Role flags.
    /// </summary>
    [Column("ROL_FLAGS")]
    public int? Flags { get; set; }

    /// <summary>
    /// User role assignments.
    /// </summary>
    public virtual ICollection<DbUserRole> UserRoles { get; } = [];

    /// <summary>
    /// Role permissions.
    /// </summary>
    public virtual ICollection<DbRolePermission> RolePermissions { get; } = [];
}

/// <summary>
/// Bits of ROL_FLAGS; they match CoreObject.Role.FlagsType (GlobalRole, ModelRole).
/// </summary>
[Flags]
public enum DbRoleFlags
{
    None = 0,
    SystemRole = 0x01,
    ProjectRole = 0x02
}
