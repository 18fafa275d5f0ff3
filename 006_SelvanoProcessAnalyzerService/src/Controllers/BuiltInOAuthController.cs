/*
 * Runs an OAuth 2.1 authorization server inside the service, with an authorization page and login
 * form, a token endpoint for several grant types, a userinfo endpoint and dynamic client
 * registration. A browser first calls GET authorize, which either forwards to an external SAML or
 * OAuth sign-in or renders the embedded login page; that page posts to POST authorize, which
 * issues a code and redirects to the client's redirect address. When forwarding, the original
 * request parameters are parked in a static dictionary under a random id, and the complete
 * endpoint later takes them out, checks a one-time SSO hash and issues the code. Codes and refresh
 * tokens are then exchanged at the token endpoint through the identity provider. Addresses given
 * at registration go into a second static dictionary that the authorize checks read, and both
 * dictionaries live in process memory and are shared by every controller instance.
 */
using System.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.ProcessAnalyzer.Service.Auth;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Service.Controllers;

/// <summary>
/// Controller providing built-in OAuth 2.1 authentication endpoints.
/// This controller is self-contained and does not require external SSO configuration.
/// </summary>
[ApiController]
[Route("builtin-oauth")]
public class BuiltInOAuthController : Controller
{
    /// <summary>
    /// All credential checks and all minting of codes and tokens go through this provider; the
    /// controller only validates input, shapes responses and logs.
    /// </summary>
    private readonly IBuiltInOAuthIdentityProvider _identityProvider;
    /// <summary>
    /// Database context used only by UserInfo to read the caller's group memberships.
    /// </summary>
    private readonly PaContext _db;
    /// <summary>
    /// Every use reads Current afresh instead of keeping a copy, so each request sees the settings
    /// as they are at that moment.
    /// </summary>
    private readonly ICoreSettings<CoreSettings> _coreSettings;
    private readonly ILogger _logger;

    // Store for pending OAuth requests that are waiting for external SSO completion
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, PendingOAuthRequest>
        PendingOAuthRequests = new();

    // Redirect addresses of the clients registered through the register endpoint, by client id
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string[]>
        RegisteredRedirectUris = new();

    /// <summary>
    /// Dependencies are injected per request, while the pending-request and registered-redirect
    /// dictionaries are static and outlive each instance.
    /// </summary>
    public BuiltInOAuthController(IBuiltInOAuthIdentityProvider identityProvider, PaContext context,
        ICoreSettings<CoreSettings> coreSettings, ILogger<BuiltInOAuthController> logger)
    {
        _identityProvider = identityProvider;
        _db = context;
        _coreSettings = coreSettings;
        _logger = logger;
    }

   
    /// <summary>
    /// OAuth 2.1 authorization endpoint (Authorization Code flow).
    /// </summary>
    [HttpGet("authorize")]
    [AllowAnonymous]
    [EnableRateLimiting("AnonymousEndpointRateLimiter")]
    public IActionResult Authorize(
        [FromQuery(Name = "response_type")] string responseType,
        [FromQuery(Name = "client_id")] string clientId,
        [FromQuery(Name = "redirect_uri")] string redirectUri,
        [FromQuery(Name = "state")] string state,
        [FromQuery(Name = "scope")] string scope,
        [FromQuery(Name = "code_challenge")] string codeChallenge,
        [FromQuery(Name = "code_challenge_method")] string codeChallengeMethod,
        [FromQuery(Name = "resource")] string resource,
        [FromQuery(Name = "force_sso")] bool forceSso)
    {
        // Headers are set first so that every response, including the 400s below, carries them.
        OAuthDiscoveryMiddleware.SetOAuthBrowserRedirectResponseHeaders(HttpContext);
        Core.CheckDatabaseIdChange();

        // X-Forwarded-For is used for the client address only when the setting allows it; the
        // address feeds just the log entry.
        var clientIp = Utils.GetClientIpAddress(HttpContext.Request, Properties.Settings.Default.UseXForwardedForAsClientIp);
        _logger.WriteLogEntry($"Received authorization request from {clientIp} for client '{clientId}' for resource '{resource}' with scopes '{scope}'.");
        // Validation runs before any forwarding, so a request with a bad client or redirect
        // address is never parked or sent to an external provider.
        var validationError = ValidateAuthorizeParameters(clientId, responseType, redirectUri);
        if (validationError != null) return validationError;

        // Check if external SSO forwarding should be attempted
        var shouldTryExternalSso = !_coreSettings.Current.BuiltInOAuthServerConfigurationObject.DisableExternalOAuthForwarding || forceSso;

        // Forwarding is tried unless the configuration disables it, and force_sso=true overrides
        // that switch: with forwarding disabled and force_sso false the login page is shown
        // directly, with force_sso true forwarding is still attempted.
        if (shouldTryExternalSso)
        {
            // A null result means forwarding was not possible, for example no external provider,
            // both providers or no service provider location, and the request falls through to the
            // local login page.
            var ssoRedirect = TryForwardToExternalSsoProvider(responseType, clientId, redirectUri, state, scope, codeChallenge, codeChallengeMethod, resource);
            if (ssoRedirect != null) return ssoRedirect;
        }
        // The page is rendered with no error message; the SSO button flag comes from the current
        // settings.
        var html = GenerateLoginPage(responseType, clientId, redirectUri, state, scope, codeChallenge,
            codeChallengeMethod, resource, null, ShouldShowSsoButton());
        return Content(html, "text/html", System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// The button appears only when automatic forwarding is disabled, the Constants flag checked
    /// here is false and exactly one of SAML and external OAuth is configured; the inequality of
    /// the two booleans acts as exclusive or, so SAML only gives true != false and shows it, while
    /// both or neither hides it.
    /// </summary>
    private bool ShouldShowSsoButton()
    {
        var settings = _coreSettings.Current;
        var samlConfigured = SAMLUtils.SamlConfigured;
        var externalOAuthEnabled = settings.ExternalOAuthEnabled;

        // Only show SSO button if forwarding is disabled
        // Also, don't show the button in container where SAML user will always be null (read from the headers) 
        return settings.BuiltInOAuthServerConfigurationObject.DisableExternalOAuthForwarding && !Constants.RunningInSnowparkContainer && samlConfigured != externalOAuthEnabled; // Don't allow both since it'd result in login redirect loop
    }

    /// <summary>
    /// Returns null when the request may proceed, otherwise a 400 with the first failing rule, so
    /// the order of checks decides which message the client sees; both the GET and POST authorize
    /// endpoints call it.
    /// </summary>
    private IActionResult? ValidateAuthorizeParameters(string? clientId, string? responseType, string? redirectUri)
    {
        // The enabled flag is checked before any parameter, so with the server off every request
        // gets this one message.
        if (!_coreSettings.Current.BuiltInOAuthEnabled)
        {
            return BadRequest("Built-in OAuth server is not enabled.");
        }

        if (string.IsNullOrEmpty(redirectUri))
            return BadRequest("redirect_uri is required.");

        // Relative addresses are refused here, and the parsed Uri is reused for the loopback and
        // host comparison at the end.
        if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out var redirect))
            return BadRequest("redirect_uri must be an absolute URL.");

        // The comparison ignores case, so "CODE" and "code" are both accepted.
        if (string.IsNullOrEmpty(responseType) || !string.Equals(responseType, "code", StringComparison.OrdinalIgnoreCase))
            return BadRequest("Invalid response_type. Only 'code' is supported.");

        if (string.IsNullOrEmpty(clientId))
            return BadRequest("client_id is required.");

        // A null AcceptedAudiences list lets any client id through; once the list is set, the id
        // must be one of its entries.
        var acceptedAudiences = _coreSettings.Current.BuiltInOAuthServerConfigurationObject.AcceptedAudiences;
        if (acceptedAudiences != null && !acceptedAudiences.Contains(clientId))
        {
            return BadRequest("Invalid client_id");
        }

        // The code goes only to a redirect address registered for the client, to a loopback address or to this service itself
        if (!redirect.IsLoopback
            && Uri.Compare(redirect, new Uri(Utils.GetBaseUrl(HttpContext, _coreSettings.Current)), UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0
            && !(RegisteredRedirectUris.TryGetValue(clientId, out var registeredRedirects) && registeredRedirects.Contains(redirectUri)))
            return BadRequest("redirect_uri is not registered for this client.");

        // Reached only when the redirect address passed one of three tests: its host is loopback,
        // its scheme, host and port equal those of the service's base URL, or it is an exact
        // string match of an address registered for this client id. An http address on the
        // service's own https host fails the second test, and a registered address differing only
        // by a trailing slash fails the third.
        return null;
    }

    /// <summary>
    /// Serves the login page JavaScript as an external file.
    /// </summary>
    [HttpGet("login.js")]
    [AllowAnonymous]
    [EnableRateLimiting("AnonymousEndpointRateLimiter")]
    public IActionResult LoginScript()
    {
        // Uses the plain OAuth response headers rather than the browser-redirect variant the
        // authorize endpoints set.
        OAuthDiscoveryMiddleware.SetOAuthResponseHeaders(HttpContext);
        // The script is read from the assembly's embedded resources on every request; nothing is
        // cached here.
        var script = EmbeddedResourceExtensions.ReadEmbeddedResource(typeof(BuiltInOAuthController).Assembly, "LoginScript.js");
        return Content(script, "application/javascript", System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// Handles authorization form submission.
    /// </summary>
    [HttpPost("authorize")]
    [AllowAnonymous]
    [EnableRateLimiting("AnonymousEndpointRateLimiter")]
    public IActionResult AuthorizePost(
        [FromForm] string username,
        [FromForm] string password,
        [FromForm(Name = "response_type")] string responseType,
        [FromForm(Name = "client_id")] string clientId,
        [FromForm(Name = "redirect_uri")] string redirectUri,
        [FromForm] string state,
        [FromForm] string scope,
        [FromForm(Name = "code_challenge")] string codeChallenge,
        [FromForm(Name = "code_challenge_method")] string codeChallengeMethod,
        [FromForm] string resource)
    {
        // Same header and database-id steps as the GET endpoint, in the same order.
        OAuthDiscoveryMiddleware.SetOAuthBrowserRedirectResponseHeaders(HttpContext);
        Core.CheckDatabaseIdChange();

        // Re-validate parameters on POST
        var validationError = ValidateAuthorizeParameters(clientId, responseType, redirectUri);
        // The form fields come back from the browser and may differ from what the GET request
        // carried, so client, response type and redirect address are checked again before any
        // credential is tested.
        if (validationError != null) return validationError;

        // On success the provider fills userId; on failure errorMessage may carry its reason,
        // which is passed on to the client.
        var isValid = _identityProvider.ValidateCredentials(username, password, out var userId, out var errorMessage);

        if (!isValid)
        {
            // Failed logins return a JSON 400 rather than the login page, with a fixed fallback
            // text when the provider gives no message.
            return BadRequest(new { error = "invalid_credentials", error_description = errorMessage ?? "Invalid username or password." });
        }

        // The code is tied to user, client, redirect address, PKCE challenge and scope; the token
        // endpoint later passes the code together with client id, redirect_uri and code_verifier
        // back to the provider for the exchange.
        var authCode = _identityProvider.CreateAuthorizationCode(username, userId, clientId,
            redirectUri, codeChallenge, codeChallengeMethod, scope);

        // Build redirect URI with authorization code
        var uriBuilder = new UriBuilder(redirectUri);
        // Any query already on the redirect address is kept, and code and state are added or
        // overwrite same-named keys; a redirect ending in ?x=1 becomes ?x=1&code=...&state=....
        var queryParams = HttpUtility.ParseQueryString(uriBuilder.Query);
        queryParams["code"] = authCode;
        // State is echoed only when the client sent a non-empty value.
        if (!string.IsNullOrEmpty(state))
        {
            queryParams["state"] = state;
        }

        // The collection returned by ParseQueryString URL-encodes its values when turned back into
        // a string.
        uriBuilder.Query = queryParams.ToString();

        var clientIp = Utils.GetClientIpAddress(HttpContext.Request, Properties.Settings.Default.UseXForwardedForAsClientIp);
        _logger.WriteLogEntry($"OAuth authorization code issued for user '{username}' to client '{clientId}' from {clientIp} for resource '{resource}' with scopes '{scope}'.");

        // Check if request is AJAX (from login.js)
        var isAjaxRequest = Request.Headers["X-Requested-With"] == "XMLHttpRequest" ||
                            Request.Headers.Accept.ToString().Contains("application/json");

        // A request counts as script-driven when X-Requested-With is XMLHttpRequest or the Accept
        // header mentions application/json; such callers get a JSON body with the target address,
        // all others a plain 302 redirect.
        if (isAjaxRequest)
        {
            // Return JSON with redirect URL for AJAX requests
            return Ok(new { redirectUri = uriBuilder.ToString() });
        }

        // Regular form POST - redirect directly
        return Redirect(uriBuilder.ToString());
    }

    /// <summary>
    /// Attempts to forward the OAuth request to an external SSO provider (SAML or OAuth).
    /// Returns an IActionResult with redirect if SSO forwarding is configured, otherwise null.
    /// </summary>
    private IActionResult? TryForwardToExternalSsoProvider(
        string? responseType, string? clientId, string? redirectUri,
        string? state, string? scope, string? codeChallenge,
        string? codeChallengeMethod, string? resource)
    {
        // Settings and the SAML flag are read at call time, so a change to either affects the next
        // authorization request.
        var externalOAuthEnabled = _coreSettings.Current.ExternalOAuthEnabled;
        var samlConfigured = SAMLUtils.SamlConfigured;

        // If neither external OAuth nor SAML is configured, no forwarding possible
        if (!externalOAuthEnabled && !samlConfigured)
        {
            // Null here sends the caller on to the local login page.
            return null;
        }

        // If both are configured, show the local login page with options (don't forward automatically)
        if (externalOAuthEnabled && samlConfigured)
        {
            _logger.WriteLogEntry("Both external OAuth and SAML are configured. Built-in OAuth will show local login. Use /api/oauth/authorize or /api/saml for external authentication.", ErrorCode.DebugInformation);
            // With both providers configured no automatic choice is made; the log names the
            // separate endpoints for each.
            return null;
        }

        // At this point, exactly one of external OAuth or SAML is configured
        var serviceProviderLocation = _coreSettings.Current.ServiceProviderLocation;
        if (string.IsNullOrEmpty(serviceProviderLocation))
        {
            _logger.WriteLogEntry("Service provider location is not defined. Cannot forward to external SSO provider.", ErrorCode.DebugInformation);
            // Without a service provider location no absolute forwarding address can be built, so
            // the local page is used instead.
            return null;
        }

        // Validate authorization request parameters
        if (!string.Equals(responseType, "code", StringComparison.OrdinalIgnoreCase))
        {
            // These failures return a 400 instead of null, so the caller returns the error rather
            // than showing the login page.
            return BadRequest("Invalid response_type. Only 'code' is supported.");
        }

        if (string.IsNullOrEmpty(clientId))
        {
            return BadRequest("client_id is required.");
        }

        if (string.IsNullOrEmpty(redirectUri))
        {
            return BadRequest("redirect_uri is required.");
        }

        // Store the original authorization request to resume after external SSO completion
        var requestId = GenerateRequestId();
        // All authorization parameters are kept so the code can be issued later exactly as if the
        // local form had been used; the entry expires ten minutes after creation, matching the
        // cookie lifetime below.
        var pendingRequest = new PendingOAuthRequest
        {
            ResponseType = responseType,
            ClientId = clientId,
            RedirectUri = redirectUri,
            State = state,
            Scope = scope,
            CodeChallenge = codeChallenge,
            CodeChallengeMethod = codeChallengeMethod,
            Resource = resource,
            CreatedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.AddMinutes(10)
        };

        // The indexer adds or replaces, and ids come from GenerateRequestId, which draws 32 random
        // bytes each time.
        PendingOAuthRequests[requestId] = pendingRequest;

        // Clean up expired requests
        CleanupExpiredPendingRequests();

        // The external OAuth path carries the id in the query string; the SAML path cannot, since
        // its sign-in address takes no parameter, so it uses a cookie. TryGetPendingRequestId
        // reads both places.
        if (externalOAuthEnabled)
        {
            // Forward to external OAuth provider
            _logger.WriteLogEntry("Built-in OAuth forwarding authorization request to external OAuth provider.");
            // The id is already URL-safe, and encoding it again leaves it unchanged.
            var externalAuthorizeUrl = $"{serviceProviderLocation}/api/oauth/authorize?builtin_oauth_request_id={HttpUtility.UrlEncode(requestId)}";
            return Redirect(externalAuthorizeUrl);
        }
        else
        {
            // Forward to SAML provider - store request ID in a cookie for SAML callback to retrieve
            _logger.WriteLogEntry("Built-in OAuth forwarding authorization request to SAML provider.");
            // The cookie is HttpOnly so page scripts cannot read it. SameSite=None, which browsers
            // accept only with Secure, is used only over HTTPS; over plain HTTP Lax is used, which
            // browsers send on top-level GET navigations from other sites but not on cross-site
            // POSTs.
            Response.Cookies.Append("builtin_oauth_request_id", requestId, new CookieOptions
            {
                HttpOnly = true,
                Secure = Request.IsHttps,
                SameSite = Request.IsHttps ? SameSiteMode.None : SameSiteMode.Lax,
                MaxAge = TimeSpan.FromMinutes(10)
            });
            var samlSignInUrl = $"{serviceProviderLocation}/Saml2/SignIn";
            return Redirect(samlSignInUrl);
        }
    }

    /// <summary>
    /// Completes a pending OAuth authorization request after successful external SSO authentication.
    /// </summary>
    [HttpGet("complete")]
    [AllowAnonymous]
    [EnableRateLimiting("AnonymousEndpointRateLimiter")]
    public IActionResult CompletePendingOAuthRequest(
        [FromQuery(Name = "request_id")] string requestId,
        [FromQuery] string username,
        [FromQuery(Name = "sso_hash")] string ssoHash)
    {
        // Entered after external sign-in with the parked request id, the username and the hash
        // produced for that sign-in.
        OAuthDiscoveryMiddleware.SetOAuthBrowserRedirectResponseHeaders(HttpContext);

        // All three values are required before any lookup happens, so an incomplete call consumes
        // neither the hash nor the pending request.
        if (string.IsNullOrEmpty(requestId))
        {
            return BadRequest("request_id is required.");
        }

        if (string.IsNullOrEmpty(username))
        {
            return BadRequest("username is required.");
        }

        if (string.IsNullOrEmpty(ssoHash))
        {
            return BadRequest("sso_hash is required.");
        }

        // Validate SSO hash
        if (!Utils.SsoHash.TryRemove(username, out var cachedHash) || cachedHash != ssoHash)
        {
            // The cached hash for this username was removed by the check whether or not it
            // matched, so a wrong hash also spends the entry and the external sign-in has to run
            // again.
            return BadRequest("Invalid SSO hash.");
        }

        // Retrieve the pending request
        if (!PendingOAuthRequests.TryRemove(requestId, out var pendingRequest))
        {
            // The entry is removed before its expiry is checked, so each request id completes at
            // most once and an expired entry is discarded as well.
            return BadRequest("Invalid or expired request ID.");
        }

        // Catches entries past their ten minutes that no sweep has removed yet.
        if (pendingRequest.ExpiresAt < DateTime.UtcNow)
        {
            return BadRequest("Request has expired.");
        }

        // Look up the user
        if (!Core.ValidateLoginName(username, out int? userId, out var userActive) || userId == null)
        {
            // The login name must resolve to a user id; a successful lookup with a null id is
            // treated as not found.
            return BadRequest("User not found.");
        }

        if (!userActive)
        {
            // Inactive accounts are refused even though the external provider accepted the
            // sign-in.
            return BadRequest($"User account is inactive: {username}");
        }

        // Generate authorization code
        var authCode = _identityProvider.CreateAuthorizationCode(username, userId.Value,
            pendingRequest.ClientId, pendingRequest.RedirectUri,
            pendingRequest.CodeChallenge, pendingRequest.CodeChallengeMethod,
            pendingRequest.Scope);

        // Build redirect URI with authorization code
        var uriBuilder = new UriBuilder(pendingRequest.RedirectUri);
        // Builds the redirect with the same query merge as the POST authorize endpoint, using the
        // parameters parked at forwarding time.
        var queryParams = HttpUtility.ParseQueryString(uriBuilder.Query);
        queryParams["code"] = authCode;
        if (!string.IsNullOrEmpty(pendingRequest.State))
        {
            queryParams["state"] = pendingRequest.State;
        }

        uriBuilder.Query = queryParams.ToString();

        _logger.WriteLogEntry($"Built-in OAuth authorization code issued for externally authenticated user '{username}' to client '{pendingRequest.ClientId}'");

        // Always a plain redirect here, since the browser reaches this endpoint by following a
        // redirect and not through the login script.
        return Redirect(uriBuilder.ToString());
    }
    /// <summary>
    /// Tries to get the Request ID from the request.
    /// </summary>
    /// <remarks>First checks the query, then checks the cookies.</remarks>
    public static bool TryGetPendingRequestId(HttpRequest request, out string? requestId)
    {
        // The query string is checked first, so when both query and cookie hold an id the query
        // value wins.
        requestId = request.Query["builtin_oauth_request_id"];
        if (!string.IsNullOrEmpty(requestId))
        {
            return true;
        }
        // An empty cookie value counts as no id.
        if (request.Cookies.TryGetValue("builtin_oauth_request_id", out requestId)
            && !string.IsNullOrEmpty(requestId))
        {
            return true;
        }
        // Reset to null because the cookie lookup may have left an empty string in the out
        // parameter.
        requestId = null;
        return false;
    }

    /// <summary>
    /// Gets the complete endpoint for a pending OAuth request after external SSO authentication. 
    /// </summary>
    public static string GetCompleteUrl(string serviceProviderLocation, string requestId, string username, string ssoHash)
    {
        // Each value is URL-encoded, so usernames holding characters such as '@', '&' or spaces
        // survive the trip back to the complete endpoint.
        return $"{serviceProviderLocation}/builtin-oauth/complete?" +
               $"request_id={HttpUtility.UrlEncode(requestId)}&" +
               $"username={HttpUtility.UrlEncode(username)}&" +
               $"sso_hash={HttpUtility.UrlEncode(ssoHash)}";
    }

    /// <summary>
    /// Check is a pending OAuth request exists for the given request ID.
    /// </summary>
    public static bool HasPendingRequest(string? requestId, out bool pendingRequestExpired)
    {
        // The flag lets callers tell an expired request, which yields false and true, from an
        // unknown one, which yields false and false.
        pendingRequestExpired = false;

        if (string.IsNullOrEmpty(requestId))
        {
            return false;
        }

        // TryGetValue leaves the entry in place, so a later call to the complete endpoint can
        // still remove and use it.
        if (!PendingOAuthRequests.TryGetValue(requestId, out var pendingRequest))
        {
            return false;
        }

        if (pendingRequest.ExpiresAt < DateTime.UtcNow)
        {
            // An expired entry found here is dropped at once instead of waiting for the next
            // sweep.
            PendingOAuthRequests.TryRemove(requestId, out _);
            pendingRequestExpired = true;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Generates a random request ID for tracking pending OAuth requests.
    /// </summary>
    private static string GenerateRequestId()
    {
        // 32 bytes from the cryptographic generator encode to 44 base64 characters ending in one
        // '='; swapping '+' and '/' for '-' and '_' and trimming the padding leaves a 43-character
        // id safe in URLs and cookies.
        var bytes = new byte[32];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        return Convert.ToBase64String(bytes).Replace("+", "-").Replace("/", "_").TrimEnd('=');
    }

    /// <summary>
    /// Cleans up expired pending OAuth requests.
    /// </summary>
    private static void CleanupExpiredPendingRequests()
    {
        // Keys are copied to a list first, and removal follows; the sweep runs only when a new
        // request is parked, so between forwards expired entries stay until the complete endpoint
        // or HasPendingRequest meets them.
        var expiredKeys = PendingOAuthRequests
            .Where(kvp => kvp.Value.ExpiresAt < DateTime.UtcNow)
            .Select(kvp => kvp.Key)
            .ToList();

        foreach (var key in expiredKeys)
        {
            PendingOAuthRequests.TryRemove(key, out _);
        }
    }

    private static string GenerateLoginPage(string? responseType, string? clientId, string? redirectUri,
        string? state, string? scope, string? codeChallenge, string? codeChallengeMethod, string? resource,
        string? errorMessage, bool showSsoButton)
    {
        // A missing embedded page raises an exception instead of serving an empty document.
        var assembly = typeof(BuiltInOAuthController).Assembly;
        var html = EmbeddedResourceExtensions.ReadEmbeddedResource(assembly, "LoginPage.html")
                   ?? throw new InvalidOperationException("The built-in OAuth login page resource could not be loaded.");

        // Any error text is HTML-encoded inside its div; with no error message the placeholder
        // becomes empty.
        var errorSection = string.IsNullOrEmpty(errorMessage)
            ? string.Empty
            : $"<div class=\"error\" id=\"errorMessage\">{HttpUtility.HtmlEncode(errorMessage)}</div>";

        // A null scope is shown as "openid"; the scope is split on single spaces and each part
        // becomes its own encoded badge, so "openid profile" yields two badges.
        var scopeBadges = string.Join(" ", (scope ?? "openid").Split(' ')
            .Select(s => $"<span class=\"scope-badge\">{HttpUtility.HtmlEncode(s)}</span>"));

        // Values placed inside attributes use attribute encoding, while the displayed client id
        // and scope badges use element encoding; the UI root is relative, so from a page under
        // builtin-oauth it resolves to the ui folder one level up.
        return html
            .Replace("{{UI_ROOT_URL}}", "../ui")
            .Replace("{{SHOW_SSO_BUTTON}}", showSsoButton ? "true" : "false")
            .Replace("{{RESPONSE_TYPE}}", HttpUtility.HtmlAttributeEncode(responseType ?? string.Empty))
            .Replace("{{CLIENT_ID}}", HttpUtility.HtmlAttributeEncode(clientId ?? string.Empty))
            .Replace("{{REDIRECT_URI}}", HttpUtility.HtmlAttributeEncode(redirectUri ?? string.Empty))
            .Replace("{{STATE}}", HttpUtility.HtmlAttributeEncode(state ?? string.Empty))
            .Replace("{{SCOPE}}", HttpUtility.HtmlAttributeEncode(scope ?? string.Empty))
            .Replace("{{CODE_CHALLENGE}}", HttpUtility.HtmlAttributeEncode(codeChallenge ?? string.Empty))
            .Replace("{{CODE_CHALLENGE_METHOD}}", HttpUtility.HtmlAttributeEncode(codeChallengeMethod ?? string.Empty))
            .Replace("{{RESOURCE}}", HttpUtility.HtmlAttributeEncode(resource ?? string.Empty))
            .Replace("{{CLIENT_ID_DISPLAY}}", HttpUtility.HtmlEncode(clientId ?? string.Empty))
            .Replace("{{SCOPE_BADGES}}", scopeBadges)
            .Replace("{{ERROR}}", errorSection);
    }

    /// <summary>
    /// OAuth 2.1 token endpoint.
    /// </summary>
    [HttpPost("token")]
    // the log-on of 005's WebApiCore (POST {ServiceUrl}token, password grant)
    [HttpPost("/token")]
    [AllowAnonymous]
    [Produces("application/json")]
    [EnableRateLimiting("AnonymousEndpointRateLimiter")]
    public IActionResult Token([FromForm] TokenRequest request)
    {
        // The action answers both under the controller route and at the root /token address.
        OAuthDiscoveryMiddleware.SetOAuthResponseHeaders(HttpContext);
        Core.CheckDatabaseIdChange();

        if (!_coreSettings.Current.BuiltInOAuthEnabled)
        {
            return BadRequest(new TokenErrorResponse
            {
                Error = "server_error",
                ErrorDescription = "Built-in OAuth identity provider is not enabled."
            });
        }

        // Client credentials are dispatched before the AcceptedAudiences check, so that list does
        // not apply to this grant; its client is judged by the provider's secret check instead.
        if (string.Equals(request.GrantType, "client_credentials", StringComparison.OrdinalIgnoreCase))
        {
            return HandleClientCredentialsGrant(request);
        }

        // If AcceptedAudiences is configured, the ClientId must match one of the configured values
        var acceptedAudiences = _coreSettings.Current.BuiltInOAuthServerConfigurationObject.AcceptedAudiences;
        // When the list is set, every other grant type, including unsupported ones, needs a
        // client_id from it before the grant type is even looked at.
        if (acceptedAudiences != null)
        {
            if (string.IsNullOrEmpty(request.ClientId) || !acceptedAudiences.Contains(request.ClientId))
            {
                return BadRequest(new TokenErrorResponse
                {
                    Error = "invalid_client",
                    ErrorDescription = "Invalid client_id."
                });
            }
        }

        if (string.Equals(request.GrantType, "authorization_code", StringComparison.OrdinalIgnoreCase))
        {
            return HandleAuthorizationCodeGrant(request);
        }

        if (string.Equals(request.GrantType, "password", StringComparison.OrdinalIgnoreCase))
        {
            return HandlePasswordGrant(request);
        }

        if (string.Equals(request.GrantType, "refresh_token", StringComparison.OrdinalIgnoreCase))
        {
            return HandleRefreshTokenGrant(request);
        }

        // Grant type names are compared ignoring case, so only values outside the four handled
        // ones reach this error.
        return BadRequest(new TokenErrorResponse
        {
            Error = "unsupported_grant_type",
            ErrorDescription = "Only 'authorization_code', 'password', 'client_credentials', and 'refresh_token' grant types are supported."
        });
    }

    /// <summary>
    /// Username and password are both required before the provider is called, and each missing
    /// field has its own invalid_request message.
    /// </summary>
    private IActionResult HandlePasswordGrant(TokenRequest request)
    {
        if (string.IsNullOrEmpty(request.Username))
        {
            return BadRequest(new TokenErrorResponse { Error = "invalid_request", ErrorDescription = "Username is required." });
        }

        if (string.IsNullOrEmpty(request.Password))
        {
            return BadRequest(new TokenErrorResponse { Error = "invalid_request", ErrorDescription = "Password is required." });
        }

        var clientIp = Utils.GetClientIpAddress(HttpContext.Request, Properties.Settings.Default.UseXForwardedForAsClientIp);
        _logger.WriteLogEntry($"Built-in OAuth password grant request from {clientIp} for user '{request.Username}'");

        // Bad credentials give 401 with invalid_grant, while input errors above give 400.
        if (!_identityProvider.ValidateCredentials(request.Username, request.Password, out var userId, out var errorMessage))
        {
            _logger.WriteLogEntry($"Built-in OAuth password grant failed for user '{request.Username}': {errorMessage}", ErrorCode.DebugInformation);
            return Unauthorized(new TokenErrorResponse { Error = "invalid_grant", ErrorDescription = errorMessage ?? "Invalid username or password." });
        }

        // A provider refusal at this point, after valid credentials, is reported as invalid_client
        // together with the provider's own text.
        if (!_identityProvider.GeneratePasswordGrantToken(request.Username, userId, request.ClientId, request.Scope, out var accessToken, out var expiresIn, out var refreshToken, out var tokenError))
        {
            _logger.WriteLogEntry($"Built-in OAuth password grant failed for user '{request.Username}': {tokenError}", ErrorCode.DebugInformation);
            return BadRequest(new TokenErrorResponse { Error = "invalid_client", ErrorDescription = tokenError });
        }

        _logger.WriteLogEntry($"Built-in OAuth token issued via password grant for user '{request.Username}'");

        // The scope field lists every supported scope rather than echoing the requested one.
        return Ok(new TokenResponse
        {
            AccessToken = accessToken,
            TokenType = "Bearer",
            ExpiresIn = expiresIn,
            Scope = string.Join(" ", OAuthConstants.ScopesSupported),
            RefreshToken = refreshToken,
        });
    }

    private IActionResult HandleAuthorizationCodeGrant(TokenRequest request)
    {
        // Code and redirect_uri must be present; client_id and code_verifier are passed to the
        // provider as given, even when empty.
        if (string.IsNullOrEmpty(request.Code))
        {
            return BadRequest(new TokenErrorResponse { Error = "invalid_request", ErrorDescription = "Authorization code is required." });
        }

        if (string.IsNullOrEmpty(request.RedirectUri))
        {
            return BadRequest(new TokenErrorResponse { Error = "invalid_request", ErrorDescription = "redirect_uri is required." });
        }

        var clientIp = Utils.GetClientIpAddress(HttpContext.Request, Properties.Settings.Default.UseXForwardedForAsClientIp);
        _logger.WriteLogEntry("Built-in OAuth authorization code exchange from " + clientIp);

        // All code checks happen inside the provider; authCodeInfo is used here only for the
        // success log entry.
        if (_identityProvider.TryExchangeAuthorizationCode(
            request.Code, request.ClientId, request.RedirectUri, request.CodeVerifier,
            out var accessToken, out var expiresIn, out var refreshToken, out var error,
            out var authCodeInfo))
        {
            _logger.WriteLogEntry($"Built-in OAuth token issued via authorization code exchange for user '{authCodeInfo.Username}' (id: {authCodeInfo.UserId}) for client: {authCodeInfo.ClientId}");

            return Ok(new TokenResponse
            {
                AccessToken = accessToken,
                TokenType = "Bearer",
                ExpiresIn = expiresIn,
                Scope = string.Join(" ", OAuthConstants.ScopesSupported),
                RefreshToken = refreshToken
            });
        }

        _logger.WriteLogEntry("Built-in OAuth authorization code exchange failed: " + error, ErrorCode.DebugInformation);

        // Any exchange failure is reported as invalid_grant, using the provider's message when it
        // gives one.
        return BadRequest(new TokenErrorResponse
        {
            Error = "invalid_grant",
            ErrorDescription = error ?? "Invalid authorization code."
        });
    }

    private IActionResult HandleClientCredentialsGrant(TokenRequest request)
    {
        // Client credentials may be supplied either in the body or via HTTP Basic Auth
        // (standard OAuth pattern). We accept both; body wins if both present.
        var clientId = request.ClientId;
        var clientSecret = request.ClientSecret;

        // Only the first Authorization header value is looked at, and only when it uses the Basic
        // scheme.
        var authHeader = Request.Headers.Authorization.FirstOrDefault();
        if (!string.IsNullOrEmpty(authHeader) &&
            authHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Six characters skip "Basic "; the rest is base64 of "id:secret" in UTF-8, split
                // at the first colon so a secret may itself contain colons. A value that starts
                // with a colon has no id part and is ignored.
                var encoded = authHeader.Substring(6);
                var decoded = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
                var colonIndex = decoded.IndexOf(':');
                if (colonIndex > 0)
                {
                    // The null-coalescing assignments fill only values missing from the form body,
                    // so body values take precedence over the header.
                    clientId ??= decoded.Substring(0, colonIndex);
                    clientSecret ??= decoded.Substring(colonIndex + 1);
                }
            }
            catch
            {
                // Malformed Basic header — fall through; client_id/client_secret
                // (if present in body) will still be processed below.
            }
        }

        // After both sources have been read, the id and secret must each be non-empty.
        if (string.IsNullOrEmpty(clientId))
        {
            return BadRequest(new TokenErrorResponse
            {
                Error = "invalid_request",
                ErrorDescription = "client_id is required for client_credentials grant."
            });
        }

        if (string.IsNullOrEmpty(clientSecret))
        {
            return BadRequest(new TokenErrorResponse
            {
                Error = "invalid_request",
                ErrorDescription = "client_secret is required for client_credentials grant."
            });
        }

        var clientIp = Utils.GetClientIpAddress(HttpContext.Request, Properties.Settings.Default.UseXForwardedForAsClientIp);
        _logger.WriteLogEntry($"Built-in OAuth client_credentials grant request from {clientIp} for client '{clientId}'");

        // The provider checks the secret and returns the user account this client acts as, which
        // the token is issued for.
        if (!_identityProvider.ValidateClientCredentials(clientId, clientSecret, out var mappedUser,
                out var mappedUserId, out var clientErrorMessage))
        {
            _logger.WriteLogEntry($"Built-in OAuth client_credentials grant failed for client '{clientId}': {clientErrorMessage}", ErrorCode.DebugInformation);
            return Unauthorized(new TokenErrorResponse
            {
                Error = "invalid_client",
                ErrorDescription = clientErrorMessage ?? "Invalid client credentials."
            });
        }

        // This grant returns no refresh token; the response below leaves RefreshToken unset.
        _identityProvider.GenerateClientCredentialsToken(mappedUser, mappedUserId, clientId,
            out var accessToken, out var expiresIn);

        _logger.WriteLogEntry($"Built-in OAuth token issued via client_credentials grant for client '{clientId}' (mapped user '{mappedUser}')");

        return Ok(new TokenResponse
        {
            AccessToken = accessToken,
            TokenType = "Bearer",
            ExpiresIn = expiresIn,
            Scope = string.Join(" ", OAuthConstants.ScopesSupported),
        });
    }

    private IActionResult HandleRefreshTokenGrant(TokenRequest request)
    {
        // Only the refresh token is required; the client id is passed through as sent.
        if (string.IsNullOrEmpty(request.RefreshToken))
        {
            return BadRequest(new TokenErrorResponse { Error = "invalid_request", ErrorDescription = "Refresh token is required." });
        }

        var clientIp = Utils.GetClientIpAddress(HttpContext.Request, Properties.Settings.Default.UseXForwardedForAsClientIp);
        _logger.WriteLogEntry($"Built-in OAuth refresh token exchange from {clientIp} for client '{request.ClientId}'");

        // On success the response carries the new refresh token the provider returns alongside the
        // access token.
        if (_identityProvider.TryExchangeRefreshToken(
            request.RefreshToken, request.ClientId,
            out var accessToken, out var expiresIn, out var newRefreshToken, out var error))
        {
            _logger.WriteLogEntry($"Built-in OAuth token issued via refresh token exchange from {clientIp} for client '{request.ClientId}'");

            return Ok(new TokenResponse
            {
                AccessToken = accessToken,
                TokenType = "Bearer",
                ExpiresIn = expiresIn,
                Scope = string.Join(" ", OAuthConstants.ScopesSupported),
                RefreshToken = newRefreshToken
            });
        }

        _logger.WriteLogEntry($"Built-in OAuth refresh token exchange failed from {clientIp} for client '{request.ClientId}': {error}", ErrorCode.DebugInformation);

        // Any failed exchange is reported as invalid_grant, with the provider's text when present.
        return BadRequest(new TokenErrorResponse
        {
            Error = "invalid_grant",
            ErrorDescription = error ?? "Invalid refresh token."
        });
    }

    /// <summary>
    /// OpenID Connect UserInfo endpoint. Returns claims about the authenticated user
    /// based on a valid access token.
    /// </summary>
    [HttpGet("userinfo")]
    [HttpPost("userinfo")]
    [AllowAnonymous]
    [Produces("application/json")]
    [EnableRateLimiting("AnonymousEndpointRateLimiter")]
    public IActionResult UserInfo()
    {
        // The endpoint is anonymous at the routing level and does its own bearer token check
        // below.
        OAuthDiscoveryMiddleware.SetOAuthResponseHeaders(HttpContext);

        if (!_coreSettings.Current.BuiltInOAuthEnabled)
        {
            return BadRequest(new TokenErrorResponse
            {
                Error = "server_error",
                ErrorDescription = "Built-in OAuth identity provider is not enabled."
            });
        }

        // Extract access token from Authorization header
        var authHeader = Request.Headers.Authorization.FirstOrDefault();
        // A missing header gets 401 with a bare Bearer challenge, while an invalid token further
        // down gets a challenge that names the error.
        if (string.IsNullOrEmpty(authHeader))
        {
            Response.Headers["WWW-Authenticate"] = "Bearer";
            return Unauthorized(new TokenErrorResponse
            {
                Error = "invalid_token",
                ErrorDescription = "Access token is required."
            });
        }

        string accessToken;
        // Seven characters skip "Bearer " and surrounding whitespace is trimmed; any other scheme
        // is refused.
        if (authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            accessToken = authHeader.Substring(7).Trim();
        }
        else
        {
            Response.Headers["WWW-Authenticate"] = "Bearer";
            return Unauthorized(new TokenErrorResponse
            {
                Error = "invalid_token",
                ErrorDescription = "Bearer token is required."
            });
        }

        // Validate the access token
        if (!_identityProvider.TryValidateToken(accessToken, out var principal))
        {
            // Invalid or expired tokens get an error attribute in the challenge header as well as
            // in the JSON body.
            Response.Headers["WWW-Authenticate"] = "Bearer error=\"invalid_token\"";
            return Unauthorized(new TokenErrorResponse
            {
                Error = "invalid_token",
                ErrorDescription = "The access token is invalid or expired."
            });
        }

        // Extract claims from the token
        var claims = principal!.Claims.ToList();
        // Each value tries one claim type and then falls back to another, so the lookup works
        // whichever form the validated principal carries.
        var subject = claims.FirstOrDefault(c => c.Type == System.Security.Claims.ClaimTypes.NameIdentifier)?.Value
                      ?? claims.FirstOrDefault(c => c.Type == "sub")?.Value;
        var name = claims.FirstOrDefault(c => c.Type == "preferred_username")?.Value
                   ?? claims.FirstOrDefault(c => c.Type == System.Security.Claims.ClaimTypes.Name)?.Value;
        var preferredUsername = claims.FirstOrDefault(c => c.Type == "name")?.Value
                                ?? claims.FirstOrDefault(c => c.Type == System.Security.Claims.ClaimTypes.Name)?.Value
                                ?? name;
        var email = claims.FirstOrDefault(c => c.Type == "email")?.Value
                    ?? claims.FirstOrDefault(c => c.Type == System.Security.Claims.ClaimTypes.Email)?.Value;

        // A token without any subject claim is refused with 401 even though its signature was
        // accepted.
        if (subject == null)
        {
            return Unauthorized(new TokenErrorResponse
            {
                Error = "invalid_token",
                ErrorDescription = "Token does not define a subject."
            });
        }

        // The subject is expected to be the numeric user id; int.Parse throws on any other text.
        var userId = int.Parse(subject);

        // Group rows are matched on MemberId, and Include loads each row's group so its full name
        // can be read.
        var userGroups = _db.UserGroups
            .Include(x => x.Group)
            .Where(x => x.MemberId == userId)
            .ToArray();

        // Memberships whose group or full name is null are left out of the groups list.
        var response = new
        {
            sub = subject,
            name = preferredUsername,
            preferred_username = name,
            email = email,
            groups = userGroups
                .Select(group => group.Group?.FullName)
                .Where(gn => gn != null)
                .ToList()
        };

        _logger.WriteLogEntry($"UserInfo request for user '{name}'");

        return Ok(response);
    }

    /// <summary>
    /// RFC 7591 style Dynamic Client Registration endpoint.
    /// Returns 403 when the server is configured for a static allowed audience (AcceptedAudiences).
    /// </summary>
    [HttpPost("register")]
    [AllowAnonymous]
    [Produces("application/json")]
    [EnableRateLimiting("AnonymousEndpointRateLimiter")]
    public IActionResult Register([FromBody] JObject registrationRequest)
    {
        // The request is logged with a freshly generated client id before any check, so refused
        // registrations also show up in the log.
        OAuthDiscoveryMiddleware.SetOAuthResponseHeaders(HttpContext);

        // Log the registration request for monitoring purposes
        var callerIp = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        // The caller address comes straight from the connection here, not from X-Forwarded-For as
        // in the other endpoints.
        var userAgent = Request.Headers["User-Agent"].ToString();
        var clientName = registrationRequest?["client_name"]?.ToString();
        var scope = registrationRequest?["scope"]?.ToString();
        // Client ids are "mcp-client-" followed by 32 hex digits from a new Guid.
        var generatedClientId = $"mcp-client-{Guid.NewGuid():N}";

        _logger.LogInformation(
            "Dynamic client registration request from IP: {CallerIp}, User-Agent: {UserAgent}, Client name: {ClientName}, Client URI: {ClientUri}, Scope: {Scope}, Generated clientId: {clientId}",
            callerIp,
            userAgent,
            clientName,
            registrationRequest?["client_uri"]?.ToString(),
            scope,
            generatedClientId);

        // The enabled check runs after logging, so even requests to a disabled server are
        // recorded.
        if (!_coreSettings.Current.BuiltInOAuthEnabled)
        {
            return BadRequest(new TokenErrorResponse
            {
                Error = "server_error",
                ErrorDescription = "Built-in OAuth identity provider is not enabled."
            });
        }

        // Dynamic client registration is not enabled while a static allowed audience is configured.
        if (_coreSettings.Current.BuiltInOAuthServerConfigurationObject?.AcceptedAudiences != null)
        {
            // With AcceptedAudiences set, ValidateAuthorizeParameters and the token endpoint
            // refuse any client id outside that list, so a generated id would be useless;
            // registration is therefore refused with 403.
            return StatusCode(StatusCodes.Status403Forbidden, new TokenErrorResponse
            {
                Error = "dcr_not_enabled",
                ErrorDescription = "Dynamic Client Registration is not enabled."
            });
        }

        // The auth method "none" marks a public client: no secret is issued and later token
        // requests for it rely on PKCE and the redirect address.
        var response = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["client_id"] = generatedClientId,
            ["client_id_issued_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["token_endpoint_auth_method"] = "none",
            ["grant_types"] = OAuthConstants.GrantTypesSupported,
            ["response_types"] = OAuthConstants.ResponseTypesSupported
        };

        // Handle redirect_uris override
        if (registrationRequest?.TryGetValue("redirect_uris", out var redirectUrisToken) == true)
        {
            // redirect_uris, when present, must be a JSON array; any other shape is refused with
            // 403.
            if (redirectUrisToken is JArray redirectUrisArray)
            {
                response["redirect_uris"] = redirectUrisArray.Select(u => u.ToString()).ToArray();
                var registeredRedirects = redirectUrisArray.Select(u => u.ToString()).ToArray();

                // Each address must parse as absolute and use https unless its host is loopback;
                // an http loopback address passes, an http address on any other host or a relative
                // address fails the whole registration.
                var hasInsecure = registeredRedirects.Any(uri =>
                    !Uri.TryCreate(uri, UriKind.Absolute, out var parsed) ||
                    (!string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) && !parsed.IsLoopback));

                if (hasInsecure)
                {
                    return StatusCode(StatusCodes.Status403Forbidden, new TokenErrorResponse
                    {
                        Error = "invalid_client_metadata",
                        ErrorDescription = "All redirect_uris must be absolute HTTPS URLs (or localhost loopback)."
                    });
                }

                response["redirect_uris"] = registeredRedirects;
                // Addresses are stored only after every one has passed; they live in process
                // memory, so a restart or a second instance does not know them.
                RegisteredRedirectUris[generatedClientId] = registeredRedirects;
            }
            else
            {
                return StatusCode(StatusCodes.Status403Forbidden, new TokenErrorResponse
                {
                    Error = "invalid_client_metadata",
                    ErrorDescription = "redirect_uris must be an array."
                });
            }
        }
        else
        {
            // Without redirect_uris nothing is stored, so this client can later use only loopback
            // addresses or the service's own host.
            response["redirect_uris"] = Array.Empty<string>();
        }

        // Client name and scope are echoed only when the request supplied them.
        if (clientName != null)
        {
            response["client_name"] = clientName;
        }

        if (scope != null)
        {
            response["scope"] = scope;
        }

        // Registration succeeds with 201 Created and the metadata assembled above.
        return StatusCode(StatusCodes.Status201Created, response);
    }
}
