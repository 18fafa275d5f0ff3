/*
 * Authenticates requests that carry a bearer token from the built-in OAuth server, but only while
 * that feature is switched on in the core settings. The token is taken from the Authorization
 * header by AuthenticationHandlerHelpers and checked by the injected identity provider.
 * EnrichPrincipalWithSession then creates a ProcessAnalyzer session and adds session claims before
 * the ticket is built. A missing or invalid token gives NoResult, so other schemes may still
 * authenticate the request. A valid token whose user cannot get a session, or any exception, gives
 * Fail.
 */
using System;
using System.Security.Claims;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Selvano.ProcessAnalyzer.Common.Properties;

namespace Selvano.ProcessAnalyzer.Service.Auth;

/// <summary>
/// Authentication handler for built-in OAuth bearer tokens issued by the ProcessAnalyzer identity stack.
/// </summary>
public class BuiltInOAuthAuthenticationHandler : AuthenticationHandler<BuiltInOAuthAuthenticationOptions>
{
    private readonly IBuiltInOAuthIdentityProvider _identityProvider;
    private readonly ICoreSettings<CoreSettings> _coreSettings;

    public BuiltInOAuthAuthenticationHandler(
        IOptionsMonitor<BuiltInOAuthAuthenticationOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        IBuiltInOAuthIdentityProvider identityProvider,
        ICoreSettings<CoreSettings> coreSettings)
        : base(options, logger, encoder)
    {
        _identityProvider = identityProvider;
        _coreSettings = coreSettings;
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // Checked on every request; when disabled the handler gives no result instead of
        // rejecting, leaving the request to other schemes.
        if (!_coreSettings.Current.BuiltInOAuthEnabled)
            return Task.FromResult(AuthenticateResult.NoResult());

        if (!AuthenticationHandlerHelpers.TryExtractBearerToken(Request, out var token))
            return Task.FromResult(AuthenticateResult.NoResult());

        try
        {
            if (!_identityProvider.TryValidateToken(token, out var principal))
                return Task.FromResult(AuthenticateResult.NoResult());

            var enrichedPrincipal = AuthenticationHandlerHelpers.EnrichPrincipalWithSession(principal, Request, Logger, logPrefix: "Built-in OAuth");
            // Null here covers a missing name, a non-numeric or mismatched subject, an unknown
            // user, an absent core and a failed session creation; all of these end in a hard Fail.
            if (enrichedPrincipal == null)
                return Task.FromResult(AuthenticateResult.Fail("Unable to create SELVANO ProcessAnalyzer session for token user."));

            principal = enrichedPrincipal;
            var ticket = new AuthenticationTicket(principal, Scheme.Name);
            // FindFirst("sub") finds the token's own subject claim, which enrichment has already
            // required to equal the resolved user id.
            Logger.LogInformation(
                "Built-in OAuth authentication successful for user: {UserName} (user id: {UserId}, session id: {SessionId})",
                principal.Identity?.Name, principal.FindFirst("sub")?.Value,
                principal.FindFirst(Constants.RequestClaimNameSessionId)?.Value);

            return Task.FromResult(AuthenticateResult.Success(ticket));
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error validating built-in OAuth token.");
            return Task.FromResult(AuthenticateResult.Fail("Token validation error."));
        }
    }

}
