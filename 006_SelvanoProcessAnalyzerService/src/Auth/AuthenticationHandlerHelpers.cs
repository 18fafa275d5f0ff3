using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Service.Controllers;
using Selvano.ProcessAnalyzer.Common.Core;

namespace Selvano.ProcessAnalyzer.Service.Auth;

/// <summary>
/// Helpers for authentication handlers that create PA sessions from external identity tokens.
/// </summary>
public static class AuthenticationHandlerHelpers
{
    /// <summary>
    /// The server session of each token (by its "jti"): the session of the token's first request.
    /// </summary>
    private static readonly Selvano.Utils.Cache TokenServerSessions = new Selvano.Utils.Cache();

    /// <summary>
    /// The trailing space is part of the prefix. Matching ignores case, so "bearer abc" is
    /// accepted.
    /// </summary>
    private const string BearerPrefix = "Bearer ";

    /// <summary>
    /// Tries to extract the bearer token value from the Authorization header.
    /// </summary>
    /// <param name="request">HTTP request.</param>
    /// <param name="token">Extracted token, if present.</param>
    /// <returns>True if a bearer token was extracted.</returns>
    public static bool TryExtractBearerToken(HttpRequest request, out string token)
    {
        token = null;

        if (!request.Headers.TryGetValue("Authorization", out var authorizationHeaders))
            return false;

        // Several Authorization headers are rejected rather than picking one of them.
        if (authorizationHeaders.Count != 1)
            return false;

        var authorizationHeader = authorizationHeaders[0];
        if (string.IsNullOrWhiteSpace(authorizationHeader) ||
            !authorizationHeader.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Whitespace around the token is dropped. A header holding only the prefix yields an empty
        // token and returns false.
        token = authorizationHeader.Substring(BearerPrefix.Length).Trim();
        return !string.IsNullOrEmpty(token);
    }

    /// <summary>
    /// Enriches the principal with ProcessAnalyzer session claims and creates a PA session,
    /// based on the unique identifier from the identity token.
    /// </summary>
    /// <param name="principal">Validated identity principal.</param>
    /// <param name="request">Current HTTP request.</param>
    /// <param name="logger">Logger instance.</param>
    /// <param name="logPrefix">Optional prefix used in log messages.</param>
    /// <returns>Enriched principal if successful, otherwise null.</returns>
    public static ClaimsPrincipal EnrichPrincipalWithSession(
        ClaimsPrincipal principal,
        HttpRequest request,
        Microsoft.Extensions.Logging.ILogger logger,
        string logPrefix = "")
    {
        var username = principal.Identity?.Name;
        // The subject, taken from "sub" or else NameIdentifier, must parse as an int such as "42".
        // A missing name, a non-integer subject or an uninitialised core returns null without
        // logging.
        var subject = principal.FindFirst("sub")?.Value ?? principal.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        var validSubject = int.TryParse(subject, out var subjectUserId);
        if (string.IsNullOrEmpty(username) || (Utils.Core is null) || !validSubject)
            return null;

        try
        {
            // SSO flows must not resolve users by GUID (token indentifier always is the AD GUID) id.
            // GUID lookup should be handled in SAML/external OAuth flows before this enrichment step.

            if (!Utils.Core.ValidateLogOnWithoutPassword(username, out _, out var userId, out var logOnInfo, new Dictionary<string, string>()))
            {
                logger.LogWarning("{LogPrefix} user '{Username}' not found in ProcessAnalyzer.", logPrefix, username);
                return null;
            }

            // Check if the user is actually the one that token is referring to as identified by an invarient subject ID
            if (subjectUserId != userId.Value) 
            {
                logger.LogWarning(
                    "{LogPrefix} token subject does not match resolved ProcessAnalyzer user for '{Username}'.", logPrefix, username);
                return null;
            }

            var remoteHost = Selvano.ProcessAnalyzer.Common.Utils.GetClientIpAddress(request, Utils.Core.UseXForwardedForAsClientIp);
            // The session is created only after both checks pass.
            var session = Utils.Core.SessionManager.CreateSession(userId.Value, username, logOnInfo, remoteHost);
            // Each request gets a session of its own; the requests of one token (one signed-in client) share the server
            // session of its first request, under which its queries are found by their identifiers (api/analysis/cancel).
            // An entry is kept an hour (a token's default lifetime) after the token's last request.
            var tokenId = principal.FindFirst("jti")?.Value;
            if (!string.IsNullOrEmpty(tokenId))
                session.ServerId = TokenServerSessions.Get("ServerSession_" + tokenId, () => session.Id, TimeSpan.FromHours(1),
                    Microsoft.Extensions.Caching.Memory.CacheItemPriority.Normal);

            if (principal.Identity is ClaimsIdentity identity)
            {
                identity.AddClaim(new Claim(Constants.RequestClaimNameSessionId, session.Id));
                identity.AddClaim(new Claim("sub", userId.Value.ToString()));
                identity.AddClaim(new Claim("preferred_username", username));
            }

            return principal;
        }
        catch (Exception ex)
        {
            // Any failure returns null, which the built-in handler turns into Fail.
            logger.LogError(ex, "Failed to create PA session for {LogPrefix} user '{Username}'.", logPrefix, username);
            return null;
        }
    }
    public static IActionResult GetSsoCallbackErrorResult(
        this BaseController controller,
        string message,
        ModelDataSourceConfiguration.SsoLoginErrorCode errorCodeCode,
        bool isBuiltInOAuthFlow,
        string location)
    {
        // Built-in OAuth clients, and callbacks without a location, get a plain 400. Otherwise the
        // browser is sent back with the error code in the fragment: location "/pa" and code 3 give
        // "/pa/#?sys:showerror=3", or "/pa/ui/#?sys:showerror=3" on Windows.
        if (isBuiltInOAuthFlow || string.IsNullOrEmpty(location))
            return controller.BadRequest(message);

        string loc = $"/#?sys:showerror={(int)errorCodeCode}";

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            loc = "/ui" + loc;
        
        return controller.Redirect(location + loc);
    }
}
