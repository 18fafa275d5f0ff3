/*
 * Maps PA_SESSION, which holds one row per session. A row records when the session was created,
 * finished and last accessed, who owned it, and client and server details. The user link goes
 * through UserId to the User navigation.
 */
namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

[Table("PA_SESSION")]
public class DbSession
{
    [Key]
    [Column("SES_ID")]
    public long Id { get; set; } = default;
    
    /// <summary>
    /// A Guid separate from the numeric Id key. It is non-nullable, so it always holds a value even
    /// when never assigned.
    /// </summary>
    [Column("SES_SESSION_ID")]
    public Guid SessionId { get; set; } = default;
    
    [Column("SES_CREATED_DATE")]
    public DateTime? CreatedDate { get; set; } = default;
    
    [Column("SES_FINISHED_DATE")]
    public DateTime? FinishedDate { get; set; } = default;
    
    [Column("SES_LAST_ACCESS")]
    public DateTime? LastAccess { get; set; } = default;
    
    [ForeignKey(nameof(User))]
    [Column("SES_USER_ID")]
    public int? UserId { get; set; } = default;
    
    /// <summary>
    /// Stores the logon name as text in the row itself, next to the UserId key. The row therefore
    /// keeps a name even when User is not loaded.
    /// </summary>
    [Column("SES_USER_LOGON_NAME")]
    [LimitedLengthString(440)]
    public string UserLogonName { get; set; } = default;
    
    [Column("SES_USER_IP_ADDRESS")]
    public string UserIpAddress { get; set; } = default;
    
    [Column("SES_FLAGS")]
    public int? Flags { get; set; } = default;
    
    [Column("SES_CLIENT_VERSION")]
    public string ClientVersion { get; set; } = default;
    
    [Column("SES_SERVER_VERSION")]
    public string ServerVersion { get; set; } = default;
    
    [Column("SES_ADDITIONAL_DATA")]
    public string AdditionalData { get; set; } = default;
    
    [Column("SES_AUTHENTICATION_METHOD")]
    public int? AuthenticationMethod { get; set; } = default;
    
    public virtual DbUser User { get; set; }
}
