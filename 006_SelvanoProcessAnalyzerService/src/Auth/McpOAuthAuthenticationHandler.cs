/*
 * Authenticates Bearer tokens issued by the built-in OAuth provider and points challenged clients
 * to the protected resource metadata. HandleAuthenticateAsync returns NoResult when built-in OAuth
 * is disabled or no Bearer token is present. Otherwise it calls ValidateToken, which delegates to
 * IBuiltInOAuthIdentityProvider.TryValidateToken and rebuilds the identity under this scheme with
 * a name claim and the McpClient role. HandleChallengeAsync lets the base class build the 401
 * response and then rewrites WWW-Authenticate so it carries a resource_metadata URL under
 * /.well-known/oauth-protected-resource, which OAuthDiscoveryMiddleware serves.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.ProcessAnalyzer.Service;

namespace Selvano.ProcessAnalyzer.Service.Auth;

public class McpOAuthAuthenticationHandler : AuthenticationHandler<McpOAuthAuthenticationOptions>
{
    private const string BearerPrefix = "Bearer ";
    private readonly ICoreSettings<CoreSettings> _coreSettings;
    private readonly IBuiltInOAuthIdentityProvider _builtInOAuthProvider;

    public McpOAuthAuthenticationHandler(
        IOptionsMonitor<McpOAuthAuthenticationOptions> options,
        ILoggerFactory logger,
        System.Text.Encodings.Web.UrlEncoder encoder,
        ICoreSettings<CoreSettings> coreSettings,
        IBuiltInOAuthIdentityProvider builtInOAuthProvider)
        : base(options, logger, encoder)
    {
        _coreSettings = coreSettings;
        _builtInOAuthProvider = builtInOAuthProvider;
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // When the setting is off the handler returns NoResult, so other schemes may still
        // authenticate the request.
        if (!_coreSettings.Current.BuiltInOAuthEnabled)
            return Task.FromResult(AuthenticateResult.NoResult());

        if (!Request.Headers.TryGetValue("Authorization", out var authHeaderValues))
            return Task.FromResult(AuthenticateResult.NoResult());

        var authHeader = authHeaderValues.ToString();
        // The prefix match ignores case, so "bearer abc" is accepted. Other schemes such as Basic
        // get NoResult rather than Fail.
        if (!authHeader.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(AuthenticateResult.NoResult());

        // The prefix length is 7. For "Bearer  abc " the substring is " abc ", which is trimmed to
        // "abc".
        var token = authHeader.Substring(BearerPrefix.Length).Trim();
        if (string.IsNullOrEmpty(token))
            return Task.FromResult(AuthenticateResult.NoResult());

        try
        {
            var principal = ValidateToken(token);
            if (principal == null)
                return Task.FromResult(AuthenticateResult.Fail("Invalid OAuth token."));

            // ValidateToken makes sure a ClaimTypes.Name claim exists, and that is the default
            // name claim type, so Identity.Name normally resolves. preferred_username is the
            // fallback.
            var username = principal.Identity?.Name ?? principal.FindFirst("preferred_username")?.Value;
            if (string.IsNullOrEmpty(username))
                return Task.FromResult(AuthenticateResult.Fail("Invalid OAuth token."));

            // Create ticket with both McpClient (for MCP identification) and user claims
            var ticket = new AuthenticationTicket(principal, Scheme.Name);

            Logger.LogInformation("OAuth authentication successful for user: {UserName}", username);
            return Task.FromResult(AuthenticateResult.Success(ticket));
        }
        catch (SecurityTokenException ex)
        {
            // Token exceptions are logged as warnings and other exceptions as errors. In both
            // cases the request fails instead of the exception propagating.
            Logger.LogWarning(ex, "OAuth token validation failed.");
            return Task.FromResult(AuthenticateResult.Fail("OAuth token validation failed."));
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Unexpected error during OAuth authentication.");
            return Task.FromResult(AuthenticateResult.Fail("Authentication error."));
        }
    }

    protected override async Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        // The base challenge sets the 401 status first, and the header is edited afterwards.
        await base.HandleChallengeAsync(properties);

        if (!_coreSettings.Current.BuiltInOAuthEnabled)
            return;

        var baseUrl = Utils.GetBaseUrl(Context, _coreSettings.Current);
        var protectedResourceMetadataUrl = $"{baseUrl}/.well-known/oauth-protected-resource";

        var resourceMetadataParam = $"resource_metadata=\"{protectedResourceMetadataUrl}\"";

        // This is empty when no header is set. Multiple values are joined with commas.
        var existingHeader = Response.Headers["WWW-Authenticate"].ToString();

        if (!string.IsNullOrEmpty(existingHeader))
        {
            if (existingHeader.Equals("Bearer", StringComparison.OrdinalIgnoreCase))
            {
                Response.Headers["WWW-Authenticate"] = $"Bearer {resourceMetadataParam}";
            }
            else if (existingHeader.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase))
            {
                Response.Headers["WWW-Authenticate"] = $"{existingHeader}, {resourceMetadataParam}";
            }
            else
            {
                Response.Headers["WWW-Authenticate"] = new[] { existingHeader, BearerPrefix + resourceMetadataParam };
            }
        }
        else
        {
            Response.Headers["WWW-Authenticate"] = $"Bearer {resourceMetadataParam}";
        }
    }

    private ClaimsPrincipal? ValidateToken(string token)
    {
        // Validate using built-in OAuth provider
        if (!_builtInOAuthProvider.TryValidateToken(token, out var builtInPrincipal))
            return null;

        // Built-in OAuth token - convert to ClaimsPrincipal
        const string usernameClaimType = "preferred_username";
        // The claims are tried in order: preferred_username, sub, Name, Email. The ?? operator
        // skips only nulls, so an empty preferred_username is chosen and then rejected below.
        var username = builtInPrincipal!.FindFirst(usernameClaimType)?.Value
            ?? builtInPrincipal.FindFirst("sub")?.Value
            ?? builtInPrincipal.FindFirst(ClaimTypes.Name)?.Value
            ?? builtInPrincipal.FindFirst(ClaimTypes.Email)?.Value;

        if (string.IsNullOrEmpty(username))
        {
            Logger.LogWarning("No username claim found in OAuth token.");
            return null;
        }

        // Add McpClient role for MCP-specific authorization
        var identity = new ClaimsIdentity(builtInPrincipal!.Claims, Scheme.Name);

        // Ensure the name identity is present
        if (!identity.HasClaim(c => c.Type == ClaimTypes.Name))
        {
            // The name claim is added only when it is absent, so a name claim already in the token
            // takes precedence over the derived username.
            identity.AddClaim(new Claim(ClaimTypes.Name, username));
        }

        // The role is checked first so a token that already carries McpClient does not get it
        // twice.
        if (!identity.HasClaim(c => c.Type == ClaimTypes.Role && c.Value == "McpClient"))
        {
            identity.AddClaim(new Claim(ClaimTypes.Role, "McpClient"));
        }

        return new ClaimsPrincipal(identity);
    }
}
