using System;

namespace Selvano.ProcessAnalyzer.Common.Sql.DataServices;

/// <summary>
/// Defines the contract for storing and managing OAuth tokens.
/// </summary>
public interface IOAuthTokenStore
{
    /// <summary>
    /// Stores a refresh token with metadata.
    /// </summary>
    /// <param name="token">The refresh token to store</param>
    /// <param name="username">Username of the token owner</param>
    /// <param name="userId">User ID of the token owner</param>
    /// <param name="clientId">Client ID that requested the token</param>
    /// <param name="scope">OAuth scope</param>
    /// <param name="createdAt">UTC timestamp when token was created</param>
    /// <param name="expiresAt">UTC timestamp when token expires</param>
    void StoreRefreshToken(string token, string username, int userId, string clientId, string scope, DateTime createdAt, DateTime expiresAt);

    /// <summary>
    /// Attempts to rotate a refresh token by atomically validating and replacing it with a new token.
    /// This operation prevents token replay attacks by invalidating the old token and storing the new one.
    /// </summary>
    /// <param name="oldToken">The existing refresh token to rotate</param>
    /// <param name="clientId">Client ID that is requesting the rotation</param>
    /// <param name="newToken">The new refresh token to store</param>
    /// <param name="newTokenExpiresAt">UTC timestamp when new token expires</param>
    /// <param name="result">Detailed result of the rotation operation</param>
    /// <returns>True if rotation succeeded, false otherwise. </returns>
    bool TryRotateAndStoreNewToken(string oldToken, string clientId, string newToken, DateTime newTokenExpiresAt, out RefreshTokenExchangeResult result);

    /// <summary>
    /// Removes tokens that have expired and cleans up storage.
    /// Implementations should be called periodically to purge expired tokens.
    /// </summary>
    void CleanupExpiredTokens();
}
