/*
 * Keeps OAuth refresh tokens as hashed rows and swaps an old refresh token for a new one. The only
 * state is the connection string given at construction, and every operation opens its own
 * PaContext from it. Plain tokens go through OAuthTokenCrypto.HashToken before any insert or
 * lookup, so stored rows and queries both work on hashes. Rotation runs inside an EF Core
 * execution strategy and a transaction. First it answers repeated requests, then it validates the
 * old row, deletes it and inserts the replacement. Expired rows are removed by a separate bulk
 * delete.
 */
using Microsoft.EntityFrameworkCore;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Sql.DataServices
{
    public class OAuthTokenStore : IOAuthTokenStore
    {
        private readonly string _connectionString;

        public OAuthTokenStore(string connectionString)
        {
            this._connectionString = connectionString;
        }

        /// <summary>
        /// Inserts one row per call without checking for an existing hash. Rotation later finds
        /// this row only by hashing the same plain token again.
        /// </summary>
        public void StoreRefreshToken(string token, string username, int userId, string clientId, string scope, DateTime createdAt, DateTime expiresAt)
        {
            using (PaContext dbContext = PaContext.CreateContextForConnectionString(_connectionString))
            {
                // Normalize: ensure null and empty string both stored as null consistently
                clientId = string.IsNullOrEmpty(clientId) ? null : clientId;

                var hashedToken = OAuthTokenCrypto.HashToken(token);

                var dbToken = new DbOAuthToken
                {
                    TokenHash = hashedToken,
                    Username = username,
                    UserId = userId,
                    ClientId = clientId,
                    Scope = scope,
                    CreatedDate = createdAt,
                    ExpiresDate = expiresAt
                };

                dbContext.OAuthTokens.Add(dbToken);
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Returns false when the old token is unknown or vanished during the exchange, leaving
        /// result null. It returns true with IsExpired or IsClientMismatch set for rejected tokens,
        /// and true with IsFirstRotation for a completed or repeated swap.
        /// </summary>
        public bool TryRotateAndStoreNewToken(string oldToken, string clientId, string newToken, DateTime newTokenExpiresAt, out RefreshTokenExchangeResult result)
        {
            result = null;

            // Normalize: ensure null and empty string both stored as null consistently
            clientId = string.IsNullOrEmpty(clientId) ? null : clientId;

            try
            {
                var oldTokenHash = OAuthTokenCrypto.HashToken(oldToken);
                var newTokenHash = OAuthTokenCrypto.HashToken(newToken);

                // This outer context only supplies the execution strategy. The delegate below
                // builds its own context, so each retried attempt starts with fresh tracking and a
                // new transaction, as EF Core requires for user transactions under a retrying
                // strategy.
                using var dbContext = PaContext.CreateContextForConnectionString(_connectionString);
                var strategy = dbContext.Database.CreateExecutionStrategy();
                (bool found, RefreshTokenExchangeResult exchangeResult) = strategy.Execute(() =>
                {
                    using (PaContext context = PaContext.CreateContextForConnectionString(_connectionString))
                    using (var transaction = context.Database.BeginTransaction())
                    {
                        // Captured once, so the expiry check and the conditional delete in this
                        // attempt compare against the same UTC instant.
                        var now = DateTime.UtcNow;

                        // Check if new token already exists (idempotency for retry after missed response)
                        if (context.OAuthTokens.AsNoTracking().Any(t => t.TokenHash == newTokenHash))
                        {
                            // Unlike the normal path, CreatedAt and ExpiresAt here come from the
                            // already stored new token's row.
                            var existingNewToken = context.OAuthTokens.AsNoTracking().First(t => t.TokenHash == newTokenHash);
                            // Committing on read-only branches just ends the transaction; nothing
                            // has been written at this point.
                            transaction.Commit();
                            return (true, new RefreshTokenExchangeResult
                            {
                                Username = existingNewToken.Username,
                                UserId = existingNewToken.UserId,
                                ClientId = existingNewToken.ClientId,
                                Scope = existingNewToken.Scope,
                                CreatedAt = existingNewToken.CreatedDate,
                                ExpiresAt = existingNewToken.ExpiresDate,
                                IsFirstRotation = true // Idempotent retry — return token details as if first time
                            });
                        }

                        // Look up old token (AsNoTracking to get a snapshot, separate from the delete query)
                        var oldTokenData = context.OAuthTokens.AsNoTracking().FirstOrDefault(t => t.TokenHash == oldTokenHash);

                        if (oldTokenData == null)
                        {
                            transaction.Commit();
                            return (false, null); // Token not found
                        }

                        // A token whose ExpiresDate equals now is rejected here, which matches the
                        // delete condition ExpiresDate > now.
                        if (oldTokenData.ExpiresDate <= now)
                        {
                            transaction.Commit();
                            return (true, new RefreshTokenExchangeResult { IsExpired = true, Username = oldTokenData.Username }); // Token expired
                        }

                        // Ordinal comparison is case-sensitive, so "abc" and "ABC" mismatch. The
                        // earlier normalization stops a stored null from mismatching an incoming
                        // empty string.
                        if (!string.Equals(oldTokenData.ClientId, clientId, StringComparison.Ordinal))
                        {
                            transaction.Commit();
                            return (true, new RefreshTokenExchangeResult { IsClientMismatch = true, Username = oldTokenData.Username }); // Client mismatch
                        }

                        // Delete old token atomically with conditions (expiry + client) to prevent TOCTOU race
                        var deleted = context.OAuthTokens.Where(t => t.TokenHash == oldTokenHash && t.ExpiresDate > now && ((t.ClientId == null && clientId == null) || t.ClientId == clientId)).ExecuteDelete();
                        // If another rotation removed the row after the read above, the repeated
                        // conditions make the delete hit zero rows. Any count other than one is
                        // reported as not found, and nothing is inserted.
                        if (deleted != 1)
                        {
                            transaction.Commit();
                            return (false, null); // Old token was deleted or failed conditions between query and delete
                        }

                        // User, user ID and scope are copied from the old row. CreatedDate takes a
                        // fresh UtcNow rather than the captured now, and expiry comes from the
                        // caller.
                        context.OAuthTokens.Add(new DbOAuthToken
                        {
                            TokenHash = newTokenHash,
                            Username = oldTokenData.Username,
                            UserId = oldTokenData.UserId,
                            ClientId = clientId,
                            Scope = oldTokenData.Scope,
                            CreatedDate = DateTime.UtcNow,
                            ExpiresDate = newTokenExpiresAt
                        });

                        // If SaveChanges throws, the transaction is disposed uncommitted and rolls
                        // back, so the delete of the old token is undone too.
                        context.SaveChanges();
                        transaction.Commit();

                        // The details returned describe the old token, including its original
                        // CreatedAt and ExpiresAt, not the new token's expiry.
                        return (true, new RefreshTokenExchangeResult
                        {
                            Username = oldTokenData.Username,
                            UserId = oldTokenData.UserId,
                            ClientId = oldTokenData.ClientId,
                            Scope = oldTokenData.Scope,
                            CreatedAt = oldTokenData.CreatedDate,
                            ExpiresAt = oldTokenData.ExpiresDate,
                            IsFirstRotation = true
                        });
                    }

                });
                // Assigned only after the strategy finishes. On an exception, result keeps the
                // null set at the start.
                result = exchangeResult;
                return found;
            }
            catch (Exception ex)
            {
                // Logged and then rethrown with its original stack, so callers still see rotation
                // failures.
                Log.WriteLogEntryForException(ex, "TryRotateAndStoreNewToken");
                throw;
            }
        }

        /// <summary>
        /// Deletes rows with ExpiresDate strictly before now in one set-based statement without
        /// loading them. A row expiring exactly now survives until a later run.
        /// </summary>
        public void CleanupExpiredTokens()
        {
            try
            {
                using (PaContext dbContext = PaContext.CreateContextForConnectionString(_connectionString))
                {
                    var now = DateTime.UtcNow;

                    dbContext.OAuthTokens
                        .Where(t => t.ExpiresDate < now)
                        .ExecuteDelete();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so a failed cleanup never reaches the caller.
                Log.WriteLogEntryForException(ex, "CleanupExpiredTokens");
            }
        }
    }
}
