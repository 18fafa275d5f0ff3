/*
 * Maps PA_USER, the central entity that roles, group links, attributes and sessions point back to.
 * It refers to itself twice, once for the creator and once for the last modifier. The collections
 * start as empty lists, so they are never null on a new instance, and Entity Framework fills them
 * when they are loaded.
 */
namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

[Table("PA_USER")]
public class DbUser
{
    [Key]
    [Column("USR_ID")]
    public int Id { get; set; } = default;
    
    [Column("USR_LOGON_NAME")]
    [LimitedLengthString(440)]
    public string LogOnName { get; set; } = default;
    
    [Column("USR_PASSWORD_HASH")]
    [LimitedLengthString(255)]
    public string PasswordHash { get; set; } = default;
    
    [Column("USR_EMAIL")]
    public string Email { get; set; } = default;
    
    [Column("USR_DESCRIPTION")]
    public string Description { get; set; } = default;
    
    [Column("USR_FULL_NAME")]
    public string FullName { get; set; } = default;
    
    [Column("USR_FLAGS")]
    public int? Flags { get; set; } = default;

    [Column("USR_LAST_LOGIN_DATE")]
    public DateTime? LastLoginDate { get; set; } = default;

    [Column("USR_LOGIN_ATTEMPTS_COUNT")]
    public int? LoginAttemptsCount { get; set; } = default;
    
    [Column("USR_BLOCKED_DATE")]
    public DateTime? BlockedDate { get; set; } = default;
    
    [Column("USR_DEFAULT_DASHBOARD")]
    public string DefaultDashboard { get; set; } = default;
    
    /// <summary>
    /// Non-nullable, unlike the date columns on the other entities, so an unset value is DateTime's
    /// default and never null.
    /// </summary>
    [Column("USR_CREATED_DATE")]
    public DateTime CreatedDate { get; set; } = default;
    
    /// <summary>
    /// A non-nullable int, so an unset creator stays 0 instead of null. It points back into this
    /// same table.
    /// </summary>
    [ForeignKey(nameof(CreatedByUser))]
    [Column("USR_CREATED_BY")]
    public int CreatedByUserId { get; set; } = default;
    
    [Column("USR_LAST_MODIFIED_DATE")]
    public DateTime LastModifiedDate { get; set; } = default;
    
    [ForeignKey(nameof(LastModifiedByUser))]
    [Column("USR_LAST_MODIFIED_BY")]
    public int LastModifiedByUserId { get; set; }
    
    public virtual DbUser CreatedByUser { get; set; }
    
    public virtual DbUser LastModifiedByUser { get; set; }
    
    public virtual ICollection<DbUserRole> UserRoles { get; } = new List<DbUserRole>();
    
    /// <summary>
    /// Members and Groups both hold DbUserGroup rows. That type refers to DbUser twice, through
    /// Group and Member, so a user can appear on either side of a membership.
    /// </summary>
    public virtual ICollection<DbUserGroup> Members { get; } = new List<DbUserGroup>();
    
    public virtual ICollection<DbUserGroup> Groups { get; } = new List<DbUserGroup>();
    
    public virtual ICollection<DbUserAttribute> Attributes { get; } = new List<DbUserAttribute>();
    
    public virtual ICollection<DbSession> Sessions { get; } = new List<DbSession>();
    
}
