/*
 * Maps PA_USER_GROUP, which links two PA_USER rows: one acts as the group and one as the member.
 */
namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

[Table("PA_USER_GROUP")]
public class DbUserGroup
{
    [Key]
    [Column("USG_ID")]
    public long Id { get; set; } = default;
    
    [ForeignKey(nameof(Group))]
    [Column("USG_GROUP_ID")]
    public int? GroupId { get; set; }
    
    [ForeignKey(nameof(Member))]
    [Column("USG_MEMBER_ID")]
    public int? MemberId { get; set; }
    
    /// <summary>
    /// A plain number with no ForeignKey attribute or navigation.
    /// </summary>
    [Column("USG_ROLE_ID")]
    public int? RoleId { get; set; }
    
    public virtual DbUser Group { get; set; }
    
    public virtual DbUser Member { get; set; }
}
