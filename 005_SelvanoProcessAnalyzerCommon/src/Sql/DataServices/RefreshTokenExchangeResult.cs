using System;

namespace Selvano.ProcessAnalyzer.Common.Sql.DataServices;

/// <summary>
/// Outcome of a refresh token rotation (IOAuthTokenStore.TryRotateAndStoreNewToken): the details
/// of the stored token, or why the old one was refused.
/// </summary>
public class RefreshTokenExchangeResult
{
    public string Username { get; set; }

    public int UserId { get; set; }

    public string ClientId { get; set; }

    public string Scope { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime ExpiresAt { get; set; }

    /// <summary>
    /// The old token was replaced by this call (or a retry of it found the new token stored).
    /// </summary>
    public bool IsFirstRotation { get; set; }

    public bool IsExpired { get; set; }

    /// <summary>
    /// The old token belongs to another client than the one asking.
    /// </summary>
    public bool IsClientMismatch { get; set; }
}
