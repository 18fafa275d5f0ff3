/*
 * Middleware that answers OAuth discovery requests itself, ahead of the rest of the pipeline.
 * InvokeAsync first answers OPTIONS preflights on the /.well-known and /builtin-oauth prefixes
 * with 204 and CORS headers. TryHandleOAuthEndpoint then matches protected resource metadata,
 * authorization server and OpenID metadata, and JWKS paths, and writes JSON through
 * WriteJsonResponse. It returns false at once when settings report built-in OAuth disabled.
 * Requests it does not handle go to the next delegate. All advertised URLs derive from
 * Utils.GetBaseUrl or the configured or provider issuer.
 */
using Microsoft.AspNetCore.Http;
using System.Text.Json;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.ProcessAnalyzer.Common;


namespace Selvano.ProcessAnalyzer.Service.Auth;

public class OAuthDiscoveryMiddleware
{
    private readonly RequestDelegate _next;

    public OAuthDiscoveryMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var path = context.Request.Path;
        var method = context.Request.Method;

        // The preflight is answered before the settings check, so OPTIONS on these prefixes gets
        // 204 even when built-in OAuth is disabled.
        if (method == HttpMethods.Options && IsOAuthRelatedPath(path))
        {
            SetOAuthResponseHeaders(context);
            context.Response.StatusCode = 204;
            return;
        }

        var handled = await TryHandleOAuthEndpoint(context, path, method);
        if (handled)
            return;

        // This is reached only when no OAuth endpoint has written a response.
        await _next(context);
    }

    public static bool IsOAuthRelatedPath(PathString path)
    {
        // StartsWithSegments matches whole segments and ignores case by default, so
        // "/.well-knownx" does not match.
        return path.StartsWithSegments("/.well-known") ||
               path.StartsWithSegments("/builtin-oauth");
    }

    private async Task<bool> TryHandleOAuthEndpoint(HttpContext context, PathString path, string method)
    {
        var coreSettings = context.RequestServices.GetService<ICoreSettings<CoreSettings>>();
        // Only an explicit false disables the endpoints. If the settings service is not
        // registered, matching continues.
        if (coreSettings != null && !coreSettings.Current.BuiltInOAuthEnabled)
            return false;

        // Protected Resource Metadata - /.well-known/oauth-protected-resource[/api/mcp]
        if (path.StartsWithSegments("/.well-known/oauth-protected-resource", StringComparison.OrdinalIgnoreCase))
        {
            // The earlier case-insensitive prefix match guarantees the same length here. For
            // ".../oauth-protected-resource/api/mcp" the leftover is "/api/mcp", which is served.
            // For ".../oauth-protected-resource/other" nothing matches, and the method ends up
            // returning false.
            var leftover = path.ToString().Substring("/.well-known/oauth-protected-resource".Length);
            
            // Allow base path or base path with /api/mcp suffix
            if (string.IsNullOrEmpty(leftover) || leftover.EndsWith("/api/mcp", StringComparison.OrdinalIgnoreCase))
            {
                await HandleProtectedResourceMetadata(context);
                return true;
            }
        }

        // Tunneled Protected Resource Metadata - /builtin-oauth/.well-known/oauth-protected-resource
        if (path.Equals("/builtin-oauth/.well-known/oauth-protected-resource", StringComparison.OrdinalIgnoreCase))
        {
            await HandleProtectedResourceMetadata(context);
            return true;
        }

        // OAuth Authorization Server Metadata (RFC 8414)
        if (path.Equals("/.well-known/oauth-authorization-server", StringComparison.OrdinalIgnoreCase) ||
            path.Equals("/builtin-oauth/.well-known/oauth-authorization-server", StringComparison.OrdinalIgnoreCase))
        {
            await HandleBuiltInOAuthMetadata(context, false);
            return true;
        }

        // OpenID Connect Discovery
        if (path.Equals("/.well-known/openid-configuration", StringComparison.OrdinalIgnoreCase) ||
            path.Equals("/builtin-oauth/.well-known/openid-configuration", StringComparison.OrdinalIgnoreCase))
        {
            await HandleBuiltInOAuthMetadata(context, true);
            return true;
        }

        // JWKS (JSON Web Key Set) Endpoint
        if (path.Equals("/builtin-oauth/.well-known/jwks", StringComparison.OrdinalIgnoreCase))
        {
            await HandleJwksEndpoint(context);
            return true;
        }

        // Handle OPTIONS preflight for the token endpoint
        if (path.Equals("/builtin-oauth/token", StringComparison.OrdinalIgnoreCase))
        {
            // For POST the CORS headers are set and the method returns false, so the token handler
            // further down the pipeline runs with those headers already on the response.
            SetOAuthResponseHeaders(context);
            if (method == HttpMethods.Options)
            {
                context.Response.StatusCode = 204;
                return true;
            }
        }

        return false;
    }

    public static void SetOAuthResponseHeaders(HttpContext context)
    {
        // The wildcard origin lets browser-based clients on any origin read these responses.
        context.Response.Headers["Access-Control-Allow-Origin"] = "*";
        context.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, PUT, DELETE, OPTIONS";
        context.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type, Authorization, mcp-protocol-version, mcp-session-id, Accept, X-Requested-With";
        context.Response.Headers["Access-Control-Expose-Headers"] = "mcp-session-id, Content-Type";
    }

    public static void SetOAuthBrowserRedirectResponseHeaders(HttpContext context)
    {
        SetOAuthResponseHeaders(context);
        // The unsafe-none policy lets a page opened from another origin keep its window.opener
        // reference.
        context.Response.Headers["Cross-Origin-Opener-Policy"] = "unsafe-none";
    }

    private static string GetBaseUrl(HttpContext context)
    {
        var coreSettings = context.RequestServices.GetService<ICoreSettings<CoreSettings>>();
        return Utils.GetBaseUrl(context, coreSettings?.Current);
    }

    private static async Task WriteJsonResponse(HttpContext context, object data, int statusCode = 200)
    {
        // The status and content type are set before WriteAsync starts the body. Property or key
        // names become the JSON field names as written.
        SetOAuthResponseHeaders(context);
        context.Response.StatusCode = statusCode;
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync(JsonSerializer.Serialize(data));
    }

    private static async Task HandleProtectedResourceMetadata(HttpContext context)
    {
        var baseUrl = GetBaseUrl(context);
        var authorizationServers = BuildAuthorizationServersList(context, baseUrl);

        // The resource is always baseUrl plus /api/mcp, regardless of which accepted path variant
        // was requested.
        var protectedResource = new
        {
            resource = baseUrl + "/api/mcp",
            authorization_servers = authorizationServers.ToArray(),
            bearer_methods_supported = OAuthConstants.BearerMethodsSupported,
            scopes_supported = OAuthConstants.ScopesSupported,
            resource_signing_alg_values_supported = OAuthConstants.ResourceSigningAlgValuesSupported,
            resource_name = "SELVANO ProcessAnalyzer API"
        };

        await WriteJsonResponse(context, protectedResource);
    }

    /// <summary>
    /// This returns an empty list when the settings service is missing or built-in OAuth is off, so
    /// authorization_servers becomes [].
    /// </summary>
    private static List<string> BuildAuthorizationServersList(HttpContext context, string baseUrl)
    {
        var servers = new List<string>();

        var coreSettings = context.RequestServices.GetService<ICoreSettings<CoreSettings>>();
        if (coreSettings?.Current.BuiltInOAuthEnabled == true)
        {
            servers.Add(baseUrl + "/builtin-oauth");
        }

        return servers;
    }

    private static async Task HandleBuiltInOAuthMetadata(HttpContext context, bool isOpenIdConfig)
    {
        var baseUrl = GetBaseUrl(context);
        var coreSettings = context.RequestServices.GetService<ICoreSettings<CoreSettings>>();
        var configuredIssuer = coreSettings?.Current?.BuiltInOAuthServerConfigurationObject?.Issuer;

        var identityProvider = context.RequestServices.GetService<IBuiltInOAuthIdentityProvider>();
        var identityProviderIssuer = identityProvider?.Issuer;
        var builtInOAuthIssuer = identityProviderIssuer ?? baseUrl + "/builtin-oauth";
        var issuer = (string.IsNullOrEmpty(configuredIssuer) ? builtInOAuthIssuer : configuredIssuer).TrimEnd('/');

        var metadata = new Dictionary<string, object>
        {
            ["issuer"] = issuer,
            ["authorization_endpoint"] = $"{issuer}/authorize",
            ["token_endpoint"] = $"{issuer}/token",
            ["registration_endpoint"] = $"{issuer}/register",
            ["jwks_uri"] = $"{issuer}/.well-known/jwks",
            ["response_types_supported"] = OAuthConstants.ResponseTypesSupported,
            ["grant_types_supported"] = OAuthConstants.GrantTypesSupported,
            ["token_endpoint_auth_methods_supported"] = OAuthConstants.TokenEndpointAuthMethodsSupported,
            ["code_challenge_methods_supported"] = OAuthConstants.CodeChallengeMethodsSupported,
            ["scopes_supported"] = OAuthConstants.ScopesSupported
        };

        // Add OpenID Connect fields for OIDC discovery
        if (isOpenIdConfig)
        {
            // Only the OpenID discovery path adds these four fields. The RFC 8414 response stops
            // at the common set.
            metadata["userinfo_endpoint"] = $"{issuer}/userinfo";
            metadata["subject_types_supported"] = OAuthConstants.SubjectTypesSupported;
            metadata["id_token_signing_alg_values_supported"] = OAuthConstants.IdTokenSigningAlgValuesSupported;
            metadata["claims_supported"] = OAuthConstants.ClaimsSupported;
        }

        await WriteJsonResponse(context, metadata);
    }

    private static async Task HandleJwksEndpoint(HttpContext context)
    {
        var identityProvider = context.RequestServices.GetService<IBuiltInOAuthIdentityProvider>();

        object jwks;
        if (identityProvider != null)
        {
            try
            {
                // Only the kty, use, kid, alg, n and e members are copied, published as a
                // single-key set.
                var jwkKey = identityProvider.GetJsonWebKey();
                jwks = new
                {
                    keys = new[]
                    {
                        new
                        {
                            kty = jwkKey.Kty,
                            use = jwkKey.Use,
                            kid = jwkKey.Kid,
                            alg = jwkKey.Alg,
                            n = jwkKey.N,
                            e = jwkKey.E
                        }
                    }
                };
            }
            catch
            {
                // Any exception while reading the key produces an empty key set, still returned
                // with status 200.
                jwks = new { keys = Array.Empty<object>() };
            }
        }
        else
        {
            // If no provider is registered, the response is the same empty key set.
            jwks = new { keys = Array.Empty<object>() };
        }

        await WriteJsonResponse(context, jwks);
    }
}
