using System;
using System.Security.Cryptography;
using System.Text;

namespace Selvano.ProcessAnalyzer.Common.Sql.DataServices;

/// <summary>
/// Tokens are stored only as their hash (PA_OAUTH_TOKENS.OAT_TOKEN_HASH).
/// </summary>
public static class OAuthTokenCrypto
{
    /// <summary>
    /// SHA-256 of the token's UTF-8 bytes as upper-case hex: the same token always gives the same hash.
    /// </summary>
    public static string HashToken(string token)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
    }
}
