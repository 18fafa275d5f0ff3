using Microsoft.IdentityModel.Tokens;
using System.Security.Claims;

namespace Selvano.ProcessAnalyzer.Service.Auth;

/// <summary>
/// Built-in OAuth identity provider. Also issues access tokens directly for OAuth endpoints.
/// </summary>
public interface IBuiltInOAuthIdentityProvider
{
    bool ValidateCredentials(string username, string password, out int userId, out string errorMessage);
    /// <summary>
    /// The PKCE challenge and its method are optional.
    /// </summary>
    string CreateAuthorizationCode(string username, int userId, string clientId, string redirectUri, string? codeChallenge, string? codeChallengeMethod, string? scope);
    /// <summary>
    /// Unlike the password and refresh grants, this one declares a nullable refresh token, so a
    /// successful exchange may return none. The verifier is nullable to match codes created without
    /// a challenge.
    /// </summary>
    bool TryExchangeAuthorizationCode(string code, string clientId, string redirectUri, string? codeVerifier, out string token, out int expiresIn, out string? refreshToken, out string errorMessage, out AuthorizationCodeInfo? codeInfo);
    bool GeneratePasswordGrantToken(string username, int userId, string clientId, string? scope, out string token, out int expiresIn, out string refreshToken, out string errorMessage);
    bool TryExchangeRefreshToken(string refreshToken, string clientId, out string token, out int expiresIn, out string newRefreshToken, out string errorMessage);
    bool ValidateClientCredentials(string clientId, string clientSecret, out string username, out int userId, out string errorMessage);
    /// <summary>
    /// Returns void, so it has no failure path. It takes the username and user ID that
    /// ValidateClientCredentials outputs.
    /// </summary>
    void GenerateClientCredentialsToken(string username, int userId, string clientId, out string token, out int expiresIn);

    /// <summary>Validate a builtin OAuth JWT token. Returns claims principal if valid.</summary>
    bool TryValidateToken(string token, out ClaimsPrincipal principal);

    /// <summary>Get the signing key as a JsonWebKey.</summary>
    JsonWebKey GetJsonWebKey();

    string Issuer { get; }
    string[] AcceptedAudiences { get; }
}
