/*
 * Runs an authorization-code login with PKCE against an external identity provider and turns a
 * successful login into a hand-off to the local UI. SendOAuthRequest creates a verifier, its S256
 * challenge and a random state. It stores the verifier under that state in a static in-memory
 * dictionary shared by every controller instance, then redirects the browser to the provider. The
 * provider calls back into HandleOAuthCallback, which removes the state entry, exchanges the code
 * through HandleExternalOAuthCallback, and resolves a username from the user-info endpoint or from
 * validated token claims. It then finds or creates the local user, syncs groups, stores a one-time
 * hash and redirects to the UI or to a pending built-in OAuth request. Because state lives only in
 * process memory, the callback must reach the same process that served the authorize call.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Selvano.ProcessAnalyzer.Common;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.ProcessAnalyzer.Service.Auth;
using Selvano.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;

namespace Selvano.ProcessAnalyzer.Service.Controllers
{
    /// <summary>
    /// Controller for OAuth 2.0 with PKCE authentication flow.
    /// </summary>
    public class OAuthController : BaseController
    {
        /// <summary>
        /// Every method reads settings through Current at the moment it runs instead of caching
        /// values in fields. A configuration change between the authorize redirect and the callback
        /// is therefore seen by the callback.
        /// </summary>
        private readonly ICoreSettings<CoreSettings> _coreSettings;
        private readonly Microsoft.Extensions.Logging.ILogger<OAuthController> _logger;

        // Dictionary to store state and code_verifier pairs with expiration
        private static readonly ConcurrentDictionary<string, OAuthStateInfo> OAuthStates = new ConcurrentDictionary<string, OAuthStateInfo>();

        /// <summary>
        /// Only stores the injected dependencies; all per-flow state lives in the static
        /// OAuthStates dictionary, not in the instance.
        /// </summary>
        public OAuthController(
            ICoreSettings<CoreSettings> coreSettings,
            Microsoft.Extensions.Logging.ILogger<OAuthController> logger)
        {
            this._coreSettings = coreSettings;
            this._logger = logger;
        }

        /// <summary>
        /// Initiates the OAuth 2.0 authentication flow by redirecting to the external OAuth authorization server.
        /// This endpoint generates PKCE parameters and redirects the user to the OAuth provider's authorization endpoint.
        /// </summary>
        /// <returns>Redirect to OAuth authorization endpoint or error response</returns>
        /// <remarks>
        /// This method:
        /// 1. Checks if OAuth is enabled and properly configured
        /// 2. Generates PKCE code_challenge and code_verifier
        /// 3. Generates a random state parameter for CSRF protection
        /// 4. Stores the state/code_verifier pair with expiration
        /// 5. Redirects to the OAuth authorization endpoint with all required parameters
        /// </remarks>
        [Route("api/oauth/authorize")]
        [HttpGet]
        public async Task<IActionResult> SendOAuthRequest()
        {
            // Check if OAuth is enabled
            if (!this._coreSettings.Current.ExternalOAuthEnabled)
            {
                // Returns before any state is generated or stored, so a disabled provider leaves
                // nothing behind in OAuthStates.
                return BadRequest("No OAuth identity provider is enabled.");
            }

            // Get service provider location
            string location = this._coreSettings.Current.ServiceProviderLocation;
            if (string.IsNullOrEmpty(location))
            {
                // The location is the base of the redirect_uri sent to the provider, so without it
                // no callback address can be built.
                return BadRequest("Service provider location is not defined.");
            }

            // For built-in OAuth requests, the URL contains builtin_oauth_request_id
            string builtin_oauth_request_id = this.Request.Query["builtin_oauth_request_id"].FirstOrDefault();

            // Generate PKCE code_verifier and code_challenge
            string codeVerifier = GenerateCodeVerifier();
            // Only the challenge leaves the server; the verifier is kept in OAuthStates and sent
            // later in the token request, where the provider checks it against this challenge.
            string codeChallenge = GenerateCodeChallenge(codeVerifier);

            // Generate a random state parameter for CSRF protection
            string state = GenerateState();

            // Get OAuth configuration
            var oauthConfig = this._coreSettings.Current.ExternalOAuthServerConfigurationObject;

            // Store the code_verifier with the state (expires in 10 minutes)
            var stateInfo = new OAuthStateInfo
            {
                CodeVerifier = codeVerifier,
                CreatedAt = DateTime.UtcNow,
                ExpiresAt = DateTime.UtcNow.AddMinutes(10),
                BuiltInOAuthRequestId = builtin_oauth_request_id
            };

            // Keyed by the state string so the callback can find the verifier again. The callback
            // uses TryRemove, so each entry can be used for at most one callback. The 10-minute
            // ExpiresAt is checked there, not here.
            OAuthStates[state] = stateInfo;

            // Clean up expired states (housekeeping)
            CleanupExpiredOAuthStates();

            // Construct callback URI
            string callbackUri = location + "/api/oauth/callback";

            // Construct OAuth authorization URL
            string authority = oauthConfig.Authority.TrimEnd('/');
            // The configured Audience doubles as the client id, both in this URL and in the token
            // request. It is also the expected audience when a JWT is validated.
            string clientId = oauthConfig.Audience;

            // Get or build authorization endpoint
            string authorizationEndpoint = oauthConfig.AuthorizeUrlOverride;
            // An explicit override wins; only when it is empty is the provider's discovery
            // document fetched.
            if (string.IsNullOrEmpty(authorizationEndpoint))
            {
                // Try to get from well-known configuration
                var configurationManager = oauthConfig.GetOpenIdConfigManager();

                try
                {
                    // If discovery succeeds but advertises no authorization endpoint, a path is
                    // built under the authority instead. For an authority "{a}/" trimmed to "{a}",
                    // that gives "{a}/oauth2/v2.0/authorize".
                    var configuration = await configurationManager.GetConfigurationAsync();
                    authorizationEndpoint = configuration.AuthorizationEndpoint ?? $"{authority}/oauth2/v2.0/authorize";
                }
                catch (Exception ex)
                {
                    // The message includes the metadata address and full exception text and is
                    // returned in the response body as well as logged.
                    string errMsg =
                        $"Unable to access OpenIdConnectConfiguration from url: {configurationManager.MetadataAddress}" +
                        $". Message: {ex.Message}. Exception details: {ex}";
                    _logger.WriteLogEntryForException(ex, errMsg);
                    // The state entry stored above stays in the dictionary until a later cleanup
                    // removes it after expiry.
                    return BadRequest(errMsg);
                }
            }

            // Requested scopes
            string scopes = "openid profile email";
            
            // Each value is URL-encoded except response_type and code_challenge_method, which are
            // fixed literals. The scope "openid profile email" becomes "openid+profile+email"
            // after HttpUtility encoding.
            string authUrl =
                $"{authorizationEndpoint}?" +
                $"client_id={HttpUtility.UrlEncode(clientId)}&" +
                $"redirect_uri={HttpUtility.UrlEncode(callbackUri)}&" +
                $"response_type=code&" +
                $"state={HttpUtility.UrlEncode(state)}&" +
                $"scope={HttpUtility.UrlEncode(scopes)}&" +
                $"code_challenge={HttpUtility.UrlEncode(codeChallenge)}&" +
                $"code_challenge_method=S256";

            // The browser leaves the application here; the next step arrives as a GET to
            // api/oauth/callback with code and state.
            return this.Redirect(authUrl);
        }

        /// <summary>
        /// Handles the OAuth callback from the authorization server.
        /// Exchanges the authorization code for an access token and authenticates the user.
        /// </summary>
        /// <param name="code">Authorization code from OAuth server</param>
        /// <param name="state">State parameter for CSRF protection</param>
        /// <param name="error">Error code if authentication failed</param>
        /// <param name="errorDescription">Error description</param>
        /// <returns>Redirect to application or error response</returns>
        [Route("api/oauth/callback")]
        [HttpGet]
        public async Task<IActionResult> HandleOAuthCallback(
            [FromQuery] string code,
            [FromQuery] string state,
            [FromQuery] string error,
            [FromQuery(Name = "error_description")] string errorDescription)
        {
            // Read before validation so every error path, including redirects to the UI, can use
            // the same base address.
            string location = this._coreSettings.Current.ServiceProviderLocation;
            // Local time at entry, passed to each operation log entry below as the start of this
            // login attempt.
            DateTime startTime = DateTime.Now;
            _logger.WriteLogEntry("OAuth callback received.", ErrorCode.Debug);

            // Validate service provider location
            if (string.IsNullOrEmpty(location))
            {
                return BadRequest("Service provider location is not defined.");
            }

            // Handle OAuth error response
            if (!string.IsNullOrEmpty(error))
            {
                // An error that comes with a state is logged here but not rejected yet. It falls
                // through so the state entry is still consumed and the error can go through the
                // SSO error-result path below.
                _logger.WriteLogEntry($"OAuth authorization error: {error} - {errorDescription}", ErrorCode.Warning);

                // If no state parameter, we can't redirect to a specific URL
                if (string.IsNullOrEmpty(state))
                {
                    // Without a state there is no stored entry to consult, so a plain 400 is the
                    // only response available.
                    return BadRequest($"OAuth authorization failed: {errorDescription ?? error}");
                }
            }

            // Validate state parameter
            if (string.IsNullOrEmpty(state))
            {
                // The two messages differ only in whether the code was also absent, which helps
                // tell a malformed request from one that only lost its state.
                if (string.IsNullOrEmpty(code))
                {
                    return BadRequest("Authorization code and state parameter are missing.");
                }

                return BadRequest("State parameter is missing.");
            }

            // Retrieve and validate state
            if (!OAuthStates.TryRemove(state, out OAuthStateInfo stateInfo))
            {
                // Reached when the state was never issued, was already consumed by an earlier
                // callback, or was purged by cleanup after expiry. A replayed callback therefore
                // always ends here.
                if (string.IsNullOrEmpty(code))
                {
                    return BadRequest("Authorization code is missing and state parameter is invalid.");
                }

                // A present code with an unknown state is still refused, because there is no
                // verifier to complete the PKCE exchange.
                return BadRequest("Invalid or expired state parameter.");
            }

            // Check if the request originates from the built-in OAuth endpoint
            string builtInOAuthRequestId = stateInfo.BuiltInOAuthRequestId;
            // These flags are fixed before the try block so both the error results and the catch
            // handler know whether to report back to the built-in flow.
            bool pendingRequestIsActive;
            bool pendingRequestExpired;
            bool isBuiltInOAuthFlow;
            if (!string.IsNullOrEmpty(builtInOAuthRequestId))
            {
                // Asks the built-in controller whether the stored request id is still waiting, and
                // separately whether it exists but has timed out.
                pendingRequestIsActive = BuiltInOAuthController.HasPendingRequest(builtInOAuthRequestId, out pendingRequestExpired);
                // An expired pending request still counts as the built-in flow, so errors are
                // reported in that flow's format rather than as a UI redirect.
                isBuiltInOAuthFlow = pendingRequestIsActive || pendingRequestExpired;
            }
            else
            {
                pendingRequestIsActive = false;
                pendingRequestExpired = false;
                isBuiltInOAuthFlow = false;
            }

            try
            {
                // Check if OAuth is still enabled
                if (!this._coreSettings.Current.ExternalOAuthEnabled)
                {
                    // The setting is checked again because it may have been switched off after the
                    // authorize redirect.
                    return AuthenticationHandlerHelpers.GetSsoCallbackErrorResult(
                        this, 
                        "No OAuth identity provider is enabled.",
                        ModelDataSourceConfiguration.SsoLoginErrorCode.SsoProtocolError,
                        isBuiltInOAuthFlow,
                        location);
                }

                // Check for OAuth error
                if (!string.IsNullOrEmpty(error))
                {
                    // The provider's error_description is preferred over the bare error code when
                    // both are present.
                    return AuthenticationHandlerHelpers.GetSsoCallbackErrorResult(
                        this, 
                        $"OAuth authorization failed: {errorDescription ?? error}", 
                        ModelDataSourceConfiguration.SsoLoginErrorCode.SsoProtocolError,
                        isBuiltInOAuthFlow,
                        location);
                }

                // Check for authorization code
                if (string.IsNullOrEmpty(code))
                {
                    return AuthenticationHandlerHelpers.GetSsoCallbackErrorResult(
                        this, 
                        "Authorization code is missing.",
                        ModelDataSourceConfiguration.SsoLoginErrorCode.SsoProtocolError,
                        isBuiltInOAuthFlow,
                        location);
                }

                // Validate state expiration
                if (stateInfo.ExpiresAt < DateTime.UtcNow)
                {
                    // The entry was already removed above, so an expired state cannot be retried.
                    // For example, if an entry created at time T arrives at T+11 minutes, it is
                    // past ExpiresAt (T+10) and is rejected.
                    return AuthenticationHandlerHelpers.GetSsoCallbackErrorResult(
                        this, 
                        "State parameter has expired.",
                        ModelDataSourceConfiguration.SsoLoginErrorCode.SsoProtocolError,
                        isBuiltInOAuthFlow,
                        location);
                }

                // Validate location
                if (string.IsNullOrEmpty(location))
                {
                    return AuthenticationHandlerHelpers.GetSsoCallbackErrorResult(
                        this, 
                        "Service provider location is not defined.",
                        ModelDataSourceConfiguration.SsoLoginErrorCode.SsoProtocolError,
                        isBuiltInOAuthFlow,
                        location);
                }

                // Construct callback URI for token exchange
                string callbackUri = location + "/api/oauth/callback";

                // Get issuer from request
                StringValues issuer = this.Request.Query["iss"];

                // If there is no issuer field in URL, set it to authority address
                if (string.IsNullOrEmpty(issuer))
                {
                    // The issuer is used only as a logging parameter here; token validation takes
                    // its issuer from configuration or discovery instead.
                    issuer = this._coreSettings.Current.ExternalOAuthServerConfigurationObject.Authority;
                }

                // Set DataAccess logging parameters
                var parameters = new Dictionary<string, string>
                {
                    { "host", this.Request.Host.ToString() },
                    { "issuer", issuer },
                    { "scope", this.Request.Query["scope"] },
                    { "callerIp", this.HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown" }
                };

                // Exchange authorization code for token and get user info
                var sso = await HandleExternalOAuthCallback(code, callbackUri, stateInfo.CodeVerifier);
                // On failure the attempt is logged with an empty user id, because no local user
                // has been resolved yet.
                if (!sso.Success)
                {
                    // Log failed attempt
                    Utils.Core.WriteOperationLogEntry(
                        Guid.Empty.ToString(),
                        default,
                        default,
                        "HandleOAuthAuthentication",
                        parameters,
                        sso.ErrorMessage,
                        null,
                        startTime);

                    // Return error result
                    return AuthenticationHandlerHelpers.GetSsoCallbackErrorResult(
                        this,
                        sso.ErrorMessage,
                        ModelDataSourceConfiguration.SsoLoginErrorCode.SsoProtocolError,
                        isBuiltInOAuthFlow,
                        location);
                }

                // Validation succeeded
                string username = sso.UserName;
                // Groups may be null when no groups claim is configured or the claim was absent or
                // of the wrong shape; the sync below is skipped in that case.
                string[] usergroups = sso.Groups;
                // Added only after a successful exchange so the later operation log entries carry
                // the resolved name.
                parameters["userName"] = sso.UserName;

                // Check if corresponding user is found
                int? userid;
                bool isActive;

                // A missing user and a false result both lead to creation; an existing user who is
                // inactive is refused instead.
                if (!Utils.Core.ValidateLoginName(username, out userid, out isActive)
                    || !userid.HasValue)
                {
                    _logger.WriteLogEntry($"OAuth user {username} not found in PA, creating a new user.", ErrorCode.Debug);
                    // Only the username is supplied; every other constructor argument is left at
                    // zero or null.
                    User newUser =
                        new User(
                            0,
                            username,
                            null,
                            null,
                            null,
                            0,
                            null,
                            null,
                            0,
                            0,
                            null,
                            null);

                    // Create user
                    userid = Utils.Core.SetUser(newUser, true, null);
                }
                else
                {
                    // Check that user is active
                    if (!isActive)
                    {
                        // Log failed attempt
                        string foo = "User account is inactive: " + username;
                        // The failed attempt is logged against the existing user id, unlike the
                        // token-exchange failure above.
                        Utils.Core.WriteOperationLogEntry(
                            Guid.Empty.ToString(),
                            userid,
                            default,
                            "HandleOAuthAuthentication",
                            parameters,
                            foo,
                            null,
                            startTime);

                        // Return error result
                        return AuthenticationHandlerHelpers.GetSsoCallbackErrorResult(
                        this,
                        foo,
                        ModelDataSourceConfiguration.SsoLoginErrorCode.UserLoginDisabled,
                        isBuiltInOAuthFlow,
                        location);
                    }
                }

                // Synchronize user groups with OAuth claims
                if (usergroups != null && this._coreSettings.Current.ExternalOAuthServerConfigurationObject.UserGroupsClaim != null)
                {
                    // Runs only when both the provider returned a groups list and a groups claim
                    // is configured, so an empty configured claim never clears a user's groups.
                    Utils.Core.SynchronizeUserGroups(userid.Value, usergroups);
                }

                // From here the user is authenticated, and the code below produces the credential
                // the UI uses to finish logging in.
                _logger.WriteLogEntry($"Redirecting authentication of OAuth user {username} to UI.", ErrorCode.Debug);

                // Generate a one-time hash for UI authentication
                // (UI will convert it back to an access token)
                byte[] randomData = Enumerable.Repeat<byte>(0, 128).ToArray();
                // Fills all 128 bytes with random non-zero values. Base64 of 128 bytes gives a
                // 172-character key, and only its hash is kept.
                RandomNumberGenerator.Create().GetNonZeroBytes(randomData);
                string key = Convert.ToBase64String(randomData);
                // The hash, not the key, is both stored and placed in the redirect URL, so the UI
                // presents exactly the stored value.
                string hash = Convert.ToBase64String(CryptoUtils.HashPassword(key));
                // Keyed by username, so a second login by the same user before the first is used
                // replaces the earlier hash.
                Utils.SsoHash[username] = hash;

                // Log login attempt
                Utils.Core.WriteOperationLogEntry(
                    Guid.Empty.ToString(),
                    userid,
                    default,
                    "HandleOAuthAuthentication",
                    parameters,
                    default,
                    null,
                    startTime);

                // Forwarded built-in OAuth request has expired
                if (pendingRequestExpired)
                {
                    // The expiry is checked only after the hash is stored and the login logged, so
                    // an expired forwarded request still leaves a stored hash.
                    return BadRequest("Forwarded OAuth request expired.");
                }

                // Handle built-in OAuth request
                if (pendingRequestIsActive)
                {
                    // The built-in flow takes the username and hash through its own completion URL
                    // instead of the UI fragment.
                    _logger.WriteLogEntry($"Completing pending built-in OAuth request for OAuth user {username}.", ErrorCode.Debug);

                    // Redirect back to built-in OAuth controller
                    string redirectFinalUrl = BuiltInOAuthController.GetCompleteUrl(
                        location,
                        stateInfo.BuiltInOAuthRequestId,
                        username,
                        hash);
                    // Returning here skips the UI redirect below, so the two delivery paths never
                    // both run.
                    return this.Redirect(redirectFinalUrl);
                }

                // Redirect directly to UI
                string queryParams = "/#?sys:username=" + HttpUtility.UrlEncode(username) + "&sys:oauthhash=" + HttpUtility.UrlEncode(hash);

                // Add ui path
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    // On Windows hosts the UI is served under a "/ui" prefix, so the final address
                    // becomes location + "/ui/#?..." there and location + "/#?..." elsewhere.
                    queryParams = "/ui" + queryParams;
                }

                string redirectUrl = location + queryParams;
                return this.Redirect(redirectUrl);
            }
            catch (Exception ex)
            {
                // In the built-in flow the exception is rethrown to the caller instead of being
                // turned into a UI redirect.
                if (isBuiltInOAuthFlow)
                {
                    throw;
                }

                // The exception is only logged; the browser gets a generic error flag instead of
                // the exception text.
                _logger.WriteLogEntryForException(ex);

                // Add ui and error arguments to URL
                string arg2 = "/#?sys:showerror=2";
                // The same Windows "/ui" prefix rule as the success redirect applies to the error
                // redirect.
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    arg2 = "/ui" + arg2;
                }

                return this.Redirect(location + arg2);
            }
        }

        /// <summary>
        /// Handles the OAuth callback by exchanging the authorization code for access token
        /// and extracting user information.
        /// </summary>
        /// <param name="code">Authorization code</param>
        /// <param name="redirectUri">Callback URI used in authorization</param>
        /// <param name="codeVerifier">PKCE code verifier</param>
        /// <returns>SSO result with user information or error</returns>
        private async Task<ExternalOAuthResult> HandleExternalOAuthCallback(string code, string redirectUri, string codeVerifier)
        {
            // Checked again here so the method returns a failure result rather than reading an
            // absent configuration object.
            if (!this._coreSettings.Current.ExternalOAuthEnabled)
            {
                return new ExternalOAuthResult { Success = false, ErrorMessage = "OAuth is not configured." };
            }

            var oauthConfig = this._coreSettings.Current.ExternalOAuthServerConfigurationObject;
            string authority = oauthConfig.Authority.TrimEnd('/');
            string clientId = oauthConfig.Audience;

            // The discovery document is fetched lazily and at most once per call, then reused for
            // the token endpoint, signing keys and user-info endpoint.
            OpenIdConnectConfiguration openIdConfig = null;

            // An explicit token URL override skips discovery for this step; discovery may still
            // run later for validation or user info.
            string tokenEndpoint = oauthConfig.TokenUrlOverride;

            // Any failure in discovery, HTTP, JSON parsing or validation inside this block becomes
            // a failed result rather than an exception.
            try
            {
                // Get or construct token endpoint
                if (string.IsNullOrEmpty(tokenEndpoint))
                {
                    openIdConfig = await oauthConfig.GetOpenIdConfig();
                    // The same authority-based fallback as the authorize endpoint, for example
                    // "{a}/oauth2/v2.0/token".
                    tokenEndpoint = openIdConfig.TokenEndpoint ?? $"{authority}/oauth2/v2.0/token";
                }

                // Prepare token request
                using (var httpClient = new HttpClient())
                {
                    // Asks the token endpoint for a JSON body, which the parsing below expects.
                    httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

                    // The redirect_uri and code_verifier must match the authorize request, or the
                    // provider rejects the code.
                    var tokenRequest = new Dictionary<string, string>
                    {
                        ["grant_type"] = "authorization_code",
                        ["client_id"] = clientId,
                        ["code"] = code,
                        ["redirect_uri"] = redirectUri,
                        ["code_verifier"] = codeVerifier,
                        ["scope"] = "openid profile email"
                    };

                    // Add client secret if available
                    if (!string.IsNullOrEmpty(oauthConfig.ClientSecret))
                    {
                        // The secret is sent only when configured; public clients rely on the PKCE
                        // verifier alone.
                        tokenRequest["client_secret"] = oauthConfig.ClientSecret;
                    }

                    // The token endpoint receives a form-encoded POST body.
                    var content = new FormUrlEncodedContent(tokenRequest);

                    // Exchange authorization code for token
                    HttpResponseMessage tokenResponse = await httpClient.PostAsync(tokenEndpoint, content);
                    // The body is read before the status check so that a failure response can be
                    // logged in full.
                    string tokenContent = await tokenResponse.Content.ReadAsStringAsync();

                    if (!tokenResponse.IsSuccessStatusCode)
                    {
                        _logger.WriteLogEntry($"External OAuth token exchange failed: {tokenContent}", ErrorCode.Warning);
                        // The caller gets only the status code; the body stays in the log.
                        return new ExternalOAuthResult { Success = false, ErrorMessage = $"Token exchange failed: {tokenResponse.StatusCode}" };
                    }

                    // Parse token response
                    var tokenResult = System.Text.Json.JsonDocument.Parse(tokenContent);
                    // A missing property yields null. A present but non-string value makes
                    // GetString throw, which the outer catch turns into a failure result.
                    string accessToken = tokenResult.RootElement.TryGetProperty("access_token", out var accessTokenElement) 
                        ? accessTokenElement.GetString() 
                        : null;
                    string idToken = tokenResult.RootElement.TryGetProperty("id_token", out var idTokenElement) 
                        ? idTokenElement.GetString() 
                        : null;

                    // A response carrying neither token is treated as a failed exchange.
                    if (string.IsNullOrEmpty(accessToken) && string.IsNullOrEmpty(idToken))
                    {
                        return new ExternalOAuthResult { Success = false, ErrorMessage = "No token received from authorization server." };
                    }

                    // Validate token and extract claims
                    ClaimsPrincipal principal = null;

                    // Determine which token to validate for user identity
                    string tokenToValidateOidc = idToken ?? accessToken;

                    // Only reachable when id_token is present but empty, because "??" prefers it
                    // over the access token. For example, id_token "" with access_token "x" leaves
                    // "" here and fails.
                    if (string.IsNullOrEmpty(tokenToValidateOidc))
                    {
                        return new ExternalOAuthResult { Success = false, ErrorMessage = "No token available for validation." };
                    }

                    // Check if token is JWT (contains dots)
                    bool isJwtToken = tokenToValidateOidc.Count(c => c == '.') == 2;

                    // Exactly two dots marks a JWT, so "h.p.s" is validated and an opaque token
                    // with no dots skips validation. An opaque token then depends on the user-info
                    // endpoint for identity.
                    if (isJwtToken)
                    {
                        // Signing keys and the default issuer come from discovery even when the
                        // token endpoint was overridden.
                        openIdConfig = openIdConfig ?? await oauthConfig.GetOpenIdConfig();

                        // JWT token - validate using configuration
                        var validationParameters = new TokenValidationParameters
                        {
                            ValidateIssuer = true,
                            ValidIssuer = string.IsNullOrEmpty(oauthConfig.Issuer) ? openIdConfig.Issuer : oauthConfig.Issuer,
                            ValidateAudience = true,
                            ValidAudience = clientId,
                            ValidateLifetime = true,
                            IssuerSigningKeys = openIdConfig.SigningKeys,
                            ClockSkew = TimeSpan.FromMinutes(5)
                        };

                        var handler = new JwtSecurityTokenHandler();
                        // Signature, issuer, audience (the client id) and lifetime with five
                        // minutes of skew are all checked. A failure throws a
                        // SecurityTokenException subtype, which the first catch below handles.
                        principal = handler.ValidateToken(tokenToValidateOidc, validationParameters, out var validatedToken);

                        // Guards against a handler that returns without a JWT token object or a
                        // principal.
                        if (!(validatedToken is JwtSecurityToken) || principal == null)
                        {
                            return new ExternalOAuthResult { Success = false, ErrorMessage = "Invalid token format." };
                        }
                    }

                    // Get user info endpoint
                    string userInfoEndpoint = oauthConfig.UserInfoUrlOverride;
                    // A configured user-info URL is used as given; otherwise the discovery value
                    // is used, which may itself be empty.
                    if (string.IsNullOrEmpty(userInfoEndpoint))
                    {
                        openIdConfig = openIdConfig ?? await oauthConfig.GetOpenIdConfig();
                        // A null value here means neither the override nor discovery supplied an
                        // endpoint, so only token claims remain.
                        userInfoEndpoint = openIdConfig.UserInfoEndpoint;
                    }

                    // If we have UserInfo endpoint, call it to get user details
                    if (!string.IsNullOrEmpty(userInfoEndpoint))
                    {
                        _logger.WriteLogEntry("Fetching user information from OAuth user info endpoint.", ErrorCode.Debug);
                        // When an endpoint exists, it is the identity source even if a JWT was
                        // validated above, so claims from the principal are then unused.
                        return await FetchUserInfoFromEndpoint(httpClient, userInfoEndpoint, accessToken, oauthConfig.UserNameClaim);
                    }

                    // If no UserInfo endpoint and we have claims from token validation, extract from claims
                    if (principal != null)
                    {
                        // Used only when there is no user-info endpoint and the token was a
                        // validated JWT.
                        return ExtractUserInfoFromPrincipal(principal, oauthConfig.UserNameClaim, oauthConfig.UserGroupsClaim);
                    }

                    // No way to extract user info
                    return new ExternalOAuthResult { Success = false, ErrorMessage = "UserInfoUrl is required for non-JWT access tokens." };
                }
            }
            catch (SecurityTokenException stex)
            {
                // Must come before the general catch so validation failures get their own message
                // and are logged as warnings, not as exceptions.
                _logger.WriteLogEntry($"External OAuth token validation failed: {stex.Message}", ErrorCode.Warning);
                return new ExternalOAuthResult { Success = false, ErrorMessage = $"Token validation failed: {stex.Message}" };
            }
            catch (Exception ex)
            {
                _logger.WriteLogEntryForException(ex);
                // The exception message is returned to the caller, which logs it and reports the
                // failure through its error-result path.
                return new ExternalOAuthResult { Success = false, ErrorMessage = $"OAuth callback error: {ex.Message}" };
            }
        }

        /// <summary>
        /// Fetches user information from the OAuth UserInfo endpoint using the access token.
        /// </summary>
        /// <param name="httpClient">HTTP client for API calls</param>
        /// <param name="userInfoUrl">User info endpoint URL</param>
        /// <param name="accessToken">Access token</param>
        /// <param name="usernameClaim">Username claim name</param>
        /// <returns>SSO result with user information</returns>
        private async Task<ExternalOAuthResult> FetchUserInfoFromEndpoint(HttpClient httpClient, string userInfoUrl, string accessToken, string usernameClaim)
        {
            try
            {
                // Uses the caller's HttpClient, so its default Accept header applies as well as
                // the one added here.
                using (var request = new HttpRequestMessage(HttpMethod.Get, userInfoUrl))
                {
                    // The access token authorizes the user-info request, so this path needs the
                    // access token rather than the id token.
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    request.Headers.UserAgent.Add(new ProductInfoHeaderValue("SELVANO-ProcessAnalyzer", "1.0"));

                    using (HttpResponseMessage response = await httpClient.SendAsync(request))
                    {
                        string content = await response.Content.ReadAsStringAsync();

                        // The body is read first so a failure response can be logged in full.
                        if (!response.IsSuccessStatusCode)
                        {
                            _logger.WriteLogEntry($"Failed to fetch user info: {content}", ErrorCode.Warning);
                            return new ExternalOAuthResult { Success = false, ErrorMessage = $"Failed to fetch user info: {response.StatusCode}" };
                        }

                        // Parse user info JSON response
                        using (var userInfoDoc = JsonDocument.Parse(content))
                        {
                            // Try to extract username from configured claim
                            var usernameElementName = usernameClaim ?? "preferred_username";
                            string username = null;

                            // Try configured claim name
                            if (userInfoDoc.RootElement.TryGetProperty(usernameElementName, out var usernameElement))
                            {
                                // A non-string value, such as a number or object, is treated as
                                // missing and sends the lookup to the fallbacks.
                                username = usernameElement.ValueKind == System.Text.Json.JsonValueKind.String
                                    ? usernameElement.GetString()
                                    : null;
                            }
                            // Fallback: try common username claims or alternative names
                            if (string.IsNullOrEmpty(username))
                            {
                                // Names are tried in this order, and the first non-empty string
                                // value wins. For a body with "name" and "email", "name" is
                                // chosen.
                                var fallbackNames = new[] { "login", "username", "preferred_username", "name", "email", "sub" };
                                foreach (var fallbackName in fallbackNames)
                                {
                                    if (userInfoDoc.RootElement.TryGetProperty(fallbackName, out var element) &&
                                        element.ValueKind == System.Text.Json.JsonValueKind.String)
                                    {
                                        username = element.GetString();
                                        if (!string.IsNullOrEmpty(username))
                                        {
                                            _logger.WriteLogEntry($"Username extracted from field: {fallbackName}", ErrorCode.Debug);
                                            break;
                                        }
                                    }
                                }
                            }

                            if (string.IsNullOrEmpty(username))
                            {
                                // Only the configured or default claim name is reported, even
                                // though the fallbacks were also tried.
                                return new ExternalOAuthResult { Success = false, ErrorMessage = $"Username not found in user info response. Looked for: {usernameElementName}" };
                            }

                            // Extract groups/roles
                            string[] groups = null;
                            // The groups claim name is read from settings here rather than passed
                            // in by the caller.
                            var groupsClaimName = _coreSettings.Current.ExternalOAuthServerConfigurationObject.UserGroupsClaim;

                            // An empty or missing claim name leaves groups null, which the
                            // callback treats as "do not sync".
                            if (!string.IsNullOrEmpty(groupsClaimName))
                            {
                                if (userInfoDoc.RootElement.TryGetProperty(groupsClaimName, out var groupsElement) &&
                                    groupsElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                                {
                                    // Keeps only non-empty strings, so ["a", 3, "", "b"] becomes
                                    // ["a", "b"]. A claim that is not an array leaves groups null.
                                    groups = groupsElement.EnumerateArray()
                                        .Where(g => g.ValueKind == System.Text.Json.JsonValueKind.String)
                                        .Select(g => g.GetString())
                                        .Where(g => !string.IsNullOrEmpty(g))
                                        .ToArray();
                                }
                            }

                            // The result carries no error message on success; callers check
                            // Success first.
                            return new ExternalOAuthResult
                            {
                                Success = true,
                                UserName = username,
                                Groups = groups
                            };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.WriteLogEntryForException(ex);
                // Covers network errors, invalid JSON and request failures, so this method never
                // throws to its caller.
                return new ExternalOAuthResult { Success = false, ErrorMessage = $"Failed to fetch user info: {ex.Message}" };
            }
        }

        /// <summary>
        /// Extracts user information from validated token claims.
        /// </summary>
        /// <param name="principal">Validated token principal</param>
        /// <param name="usernameClaim">Username claim name</param>
        /// <param name="groupsClaim">Groups claim name</param>
        /// <returns>SSO result with user information</returns>
        private static ExternalOAuthResult ExtractUserInfoFromPrincipal(ClaimsPrincipal principal, string usernameClaim, string groupsClaim)
        {
            // Falls back to "preferred_username" when no claim name is configured, like the
            // user-info path.
            string claimType = usernameClaim ?? "preferred_username";
            // Takes the first matching claim if the token repeats a claim type.
            string username = principal.Claims.FirstOrDefault(c => c.Type == claimType)?.Value;

            if (username == null)
            {
                // Fallbacks run only when the claim is absent (null). A present but empty value
                // skips them and fails at the emptiness check below.
                username = principal.Claims.FirstOrDefault(c => c.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name")?.Value
                             ?? principal.Claims.FirstOrDefault(c => c.Type == "email")?.Value
                             ?? principal.Claims.FirstOrDefault(c => c.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")?.Value;
            }

            if (string.IsNullOrEmpty(username))
            {
                // The message names only the primary claim, not the fallback claim types.
                return new ExternalOAuthResult { Success = false, ErrorMessage = $"Username not found in token claims. Looked for claim: {claimType}" };
            }

            // Extract groups
            string[] groups = string.IsNullOrEmpty(groupsClaim)
                ? null
                : principal.Claims.Where(c => c.Type == groupsClaim).Select(c => c.Value).ToArray();

            // Shapes the result the same way as the user-info path so the callback treats both
            // sources alike.
            return new ExternalOAuthResult
            {
                Success = true,
                UserName = username,
                Groups = groups
            };
        }

        #region Helper Methods

        /// <summary>
        /// Generates a PKCE code verifier (random string).
        /// </summary>
        /// <returns>Code verifier string</returns>
        private static string GenerateCodeVerifier()
        {
            // 32 random bytes encode to 44 Base64 characters with one "=" of padding, which leaves
            // 43 characters once trimmed.
            byte[] data = new byte[32];
            RandomNumberGenerator.Fill(data);
            // Base64url: "+" becomes "-", "/" becomes "_" and padding is dropped, so the verifier
            // is safe in a form body or a URL without escaping.
            return Convert.ToBase64String(data).Replace("+", "-").Replace("/", "_").TrimEnd('=');
        }

        /// <summary>
        /// Generates a PKCE code challenge from a code verifier.
        /// </summary>
        /// <param name="codeVerifier">Code verifier</param>
        /// <returns>Code challenge (SHA-256 hash in base64url format)</returns>
        private static string GenerateCodeChallenge(string codeVerifier)
        {
            using (var sha256 = SHA256.Create())
            {
                // Hashes the ASCII bytes of the verifier, which is pure ASCII because it is
                // Base64url output.
                byte[] hash = sha256.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier));
                // The 32-byte SHA-256 digest becomes a 43-character Base64url string, the form the
                // provider expects with code_challenge_method=S256.
                return Convert.ToBase64String(hash).Replace("+", "-").Replace("/", "_").TrimEnd('=');
            }
        }

        /// <summary>
        /// Generates a random state parameter for CSRF protection.
        /// </summary>
        /// <returns>Random state string</returns>
        private static string GenerateState()
        {
            // Same size and encoding as the verifier, giving a 43-character value that is used as
            // the dictionary key.
            byte[] data = new byte[32];
            RandomNumberGenerator.Fill(data);
            // The Base64url alphabet means the later UrlEncode of the state leaves it unchanged.
            return Convert.ToBase64String(data).Replace("+", "-").Replace("/", "_").TrimEnd('=');
        }

        /// <summary>
        /// Removes expired OAuth states from the store.
        /// </summary>
        private static void CleanupExpiredOAuthStates()
        {
            // The expired keys are collected into a list first, then removed one by one. This runs
            // only when a new authorize request arrives, so expired entries stay until the next
            // login starts.
            var expiredStates = OAuthStates.Where(kvp => kvp.Value.ExpiresAt < DateTime.UtcNow).Select(kvp => kvp.Key).ToList();
            foreach (var key in expiredStates)
            {
                // TryRemove tolerates a key that a concurrent callback or cleanup has already
                // removed.
                OAuthStates.TryRemove(key, out _);
            }
        }

        #endregion
    }
}
