/*
 * Maps PA_USER_ROLE, which assigns a role to a user, optionally limited to one project. Each
 * nullable key has its own navigation.
 */
namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

[Table("PA_USER_ROLE")]
public class DbUserRole
{
    /// <summary>
    /// The explicit default(...) initializers give the same values the language would assign
    /// anyway.
    /// </summary>
    [Key]
    [Column("URO_ID")]
    public int Id { get; set; } = default(int);

    [ForeignKey(nameof(Project))]
    [Column("URO_PROJECT_ID")]
    public long? ProjectId { get; set; } = default(long?);

    [ForeignKey(nameof(User))]
    [Column("URO_USER_ID")]
    public int? UserId { get; set; } = default(int?);

    [ForeignKey(nameof(Role))]
    [Column("URO_ROLE_ID")]
    public int? RoleId { get; set; } = default(int?);
    
    public virtual DbRole Role { get; set; } = default(DbRole);

    public virtual DbUser User { get; set; } = default(DbUser);

    public virtual DbProject Project { get; set; } = default(DbProject);
}
