using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

/// <summary>
/// Database entity representing an OAuth token in the PA_OAUTH_TOKENS table.
/// </summary>
[Table("PA_OAUTH_TOKENS")]
public class DbOAuthToken
{
    /// <summary>
    /// OAuth token ID. Primary key.
    /// </summary>
    [Key]
    [Column("OTK_ID")]
    public long Id { get; set; }

    /// <summary>
    /// Hashed access token.
    /// </summary>
    [Column("OTK_TOKEN_HASH")]
    [LimitedLengthString]
    public string TokenHash { get; set; }

    /// <summary>
    /// Username the token belongs to.
    /// </summary>
    [Column("OTK_USERNAME")]
    [LimitedLengthString]
    public string Username { get; set; }

    /// <summary>
    /// User ID. Foreign key to PA_USER table.
    /// </summary>
    [ForeignKey(nameof(User))]
    [Column("OTK_USER_ID")]
    public int UserId { get; set; }

    /// <summary>
    /// OAuth client identifier.
    /// </summary>
    [Column("OTK_CLIENT_ID")]
    [LimitedLengthString]
    public string ClientId { get; set; }

    /// <summary>
    /// OAuth scope.
    /// </summary>
    [Column("OTK_SCOPE")]
    public string Scope { get; set; }

    /// <summary>
    /// Created date.
    /// </summary>
    [Column("OTK_CREATED_DATE")]
    public DateTime CreatedDate { get; set; }

    /// <summary>
    /// Expiration date.
    /// </summary>
    [Column("OTK_EXPIRES_DATE")]
    public DateTime ExpiresDate { get; set; }

    /// <summary>
    /// User that this token belongs to.
    /// </summary>
    public virtual DbUser User { get; set; }
}
