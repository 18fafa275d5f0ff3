/*
 * Runs SAML single sign-on for the service. The first endpoint redirects the browser to the
 * sign-in path under the configured service provider location. The cookie-authenticated callback
 * reads a user identifier claim, then finds or creates the local user and optionally synchronizes
 * groups from a configured claim. It then creates a random secret and stores its hash in
 * Utils.SsoHash under the user name. It ends by completing a pending built-in OAuth request
 * through BuiltInOAuthController or by redirecting to the UI with the user name and hash, logging
 * each outcome through Utils.Core.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.ProcessAnalyzer.Service.Auth;
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Web;

namespace Selvano.ProcessAnalyzer.Service.Controllers
{
    public class SamlController : BaseController
    {

        /// <summary>
        /// Gives access to ServiceProviderLocation, SAMLUserIdAttribute and SAMLGroupsAttribute,
        /// which are read from Current on each request rather than cached.
        /// </summary>
        private readonly ICoreSettings<CoreSettings> _coreSettings;
        private readonly Microsoft.Extensions.Logging.ILogger<SamlController> _logger;

        public SamlController(ICoreSettings<CoreSettings> coreSettings, Microsoft.Extensions.Logging.ILogger<SamlController> logger)
        {
            _coreSettings = coreSettings;
            _logger = logger;
        }

        /// <summary>
        /// Sends a SAML request to the identity provider.
        /// </summary>
        /// <returns>Redirect to the SAML identity provider</returns>
        [Route("api/saml")]
        [HttpGet]
        public IActionResult SendSamlRequest()
        {
            _logger.WriteLogEntry("SAML login request received, redirecting to the identity provider.", Selvano.Utils.ErrorCode.DebuggingInfo);

            string serviceProviderLocation = _coreSettings.Current.ServiceProviderLocation;
            // Without a location there is no base for the sign-in URL, so the request gets a 400
            // response instead of a redirect.
            if (string.IsNullOrEmpty(serviceProviderLocation))
            {
                return BadRequest("Service provider location is not defined.");
            }
            return this.Redirect($"{serviceProviderLocation}/Saml2/SignIn");
        }

        /// <summary>
        /// Handles a SAML response from the identity provider.
        /// </summary>
        /// <returns>Redirect to PA UI</returns>
        [Authorize(AuthenticationSchemes = "Cookies")]
        [Route("api/saml/signin")]
        [HttpGet]
        public IActionResult HandleSamlResponse()
        {
            string serviceProviderLocation = _coreSettings.Current.ServiceProviderLocation;
            if (string.IsNullOrEmpty(serviceProviderLocation))
            {
                return BadRequest("Service provider location is not defined.");
            }

            // Captured once so that every operation log entry written for this callback carries
            // the same start time.
            DateTime operationDt = DateTime.Now;
            bool forwardedRequest = false;
            // HasPendingRequest runs only when the request carries an id, so forwardedRequest
            // stays false when no id is found.
            bool hasPendingRequest = BuiltInOAuthController.TryGetPendingRequestId(Request, out var pendingId) &&
                BuiltInOAuthController.HasPendingRequest(pendingId, out forwardedRequest);
            // True when the request is still pending or was forwarded. It selects the kind of
            // error result and decides whether exceptions are rethrown instead of redirected.
            bool isBuiltInOAuth = hasPendingRequest | forwardedRequest;
            try
            {
                // get user name attribute of from SAML response
                string? samlUserName = null;
                string? errorMessage = null;
                string? config = _coreSettings.Current.SAMLUserIdAttribute;
                if (string.IsNullOrEmpty(config))
                {
                    // Used when no attribute is configured; the claim type is matched
                    // case-insensitively.
                    config = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier";
                }
                var claims = HttpContext.User.Claims.ToList();
                if (claims.Exists(a => a.Type.Equals(config, StringComparison.OrdinalIgnoreCase)))
                {
                    // If several claims share the type, the first one is used. A present but empty
                    // claim and a missing claim give different error messages.
                    var claim = claims.Find(a => a.Type.Equals(config, StringComparison.OrdinalIgnoreCase));
                    samlUserName = claim?.Value;
                    if (string.IsNullOrEmpty(samlUserName))
                    {
                        errorMessage = "User identifier attribute " + config + " in the SAML user assertion has no value.";
                    }
                }
                else
                {
                    errorMessage = "User identifier attribute " + config + " not found in the SAML user assertion.";
                }
                var debugInfoAdditional = new Dictionary<string, string>()
                {
                    { "host", Request.Host.ToString() },
                    { "callerIp", HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown" }
                };
                if (errorMessage != null)
                {
                    // No user is resolved yet, so the entry is written with an empty GUID and a
                    // null user id.
                    Utils.Core.WriteOperationLogEntry(Guid.Empty.ToString(), null, null, "HandleSamlAuthentication", debugInfoAdditional, errorMessage, null, operationDt);
                    return AuthenticationHandlerHelpers.GetSsoCallbackErrorResult(this, errorMessage, ModelDataSourceConfiguration.SsoLoginErrorCode.PANotFound, isBuiltInOAuth, serviceProviderLocation);
                }
                debugInfoAdditional["userName"] = samlUserName!;
                int? userInfoId = null;
                // A name counts as known only when validation succeeds and an id comes back. Known
                // but inactive users are rejected with PAUserNotActive.
                bool loginNameOk = Utils.Core.ValidateLoginName(samlUserName!, out userInfoId, out bool isUserActive) && userInfoId != null;
                if (loginNameOk && !isUserActive)
                {
                    errorMessage = "User account is inactive: " + samlUserName;
                    Utils.Core.WriteOperationLogEntry(Guid.Empty.ToString(), userInfoId, null, "HandleSamlAuthentication", debugInfoAdditional, errorMessage, null, operationDt);
                    return AuthenticationHandlerHelpers.GetSsoCallbackErrorResult(this, errorMessage, ModelDataSourceConfiguration.SsoLoginErrorCode.PAUserNotActive, isBuiltInOAuth, serviceProviderLocation);
                }
                else if (!loginNameOk)
                {
                    _logger.WriteLogEntry("SAML user " + samlUserName + " not found in PA, creating a new user.", Selvano.Utils.ErrorCode.DebuggingInfo);
                    // The user is built from the SAML name alone. The id that SetUser returns
                    // fills userInfoId, which the group sync and the success log below rely on.
                    var user = new Selvano.ProcessAnalyzer.Common.CoreObject.User(0, samlUserName, null, null, null, 0, null, null, 0, 0, null, null);
                    userInfoId = Utils.Core.SetUser(user, true);
                }

                // resolve and synchronize groups from SAML attribute, if configured
                string? groupsAttribute = _coreSettings.Current.SAMLGroupsAttribute;
                if (!string.IsNullOrWhiteSpace(groupsAttribute))
                {
                    // Every claim of the group type adds its trimmed value and blank values are
                    // dropped. The sync is still called with an empty array when no group claim is
                    // present.
                    string[] incomingGroupExternalIds = claims
                        .Where(x => string.Equals(x.Type, groupsAttribute, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(x.Value))
                        .Select(x => x.Value.Trim())
                        .ToArray();
                    Utils.Core.SynchronizeUserGroups(userInfoId!.Value, incomingGroupExternalIds);
                }
                _logger.WriteLogEntry("Redirecting authentication of SAML user " + samlUserName + " to UI.", Selvano.Utils.ErrorCode.DebuggingInfo);

                // generate login hash (128bytes) with the user name
                byte[] loginHashBytes = Enumerable.Repeat((byte)0, 128).ToArray();
                var rnd = RandomNumberGenerator.Create();
                rnd.GetNonZeroBytes(loginHashBytes);
                // Only the hash of this string is stored and sent on; an earlier SsoHash entry for
                // the same user name is replaced.
                string newPassword = Convert.ToBase64String(loginHashBytes);

                // compute password hash
                string passwordHash = Convert.ToBase64String(CryptoUtils.HashPassword(newPassword));

                // add login hash and user name to sso dictionary for login from UI or from OAuth/OIDC consumer
                Utils.SsoHash[samlUserName!] = passwordHash;

                if (string.IsNullOrEmpty(serviceProviderLocation))
                {
                    return BadRequest("Service provider location is not defined.");
                }

                Utils.Core.WriteOperationLogEntry(Guid.Empty.ToString(), userInfoId!.Value, null, "HandleSamlAuthentication", debugInfoAdditional, null, null, operationDt);
                if (hasPendingRequest)
                {
                    _logger.WriteLogEntry("Completing pending built-in OAuth request for SAML user " + samlUserName + ".", Selvano.Utils.ErrorCode.DebuggingInfo);
                    // The cookie holding the pending request id is removed, so the finished
                    // request is not picked up again on a later sign-in.
                    Response.Cookies.Delete("builtin_oauth_request_id");
                    // The completion URL is built from the pending id, the user name and the
                    // password hash.
                    var location = BuiltInOAuthController.GetCompleteUrl(serviceProviderLocation, pendingId!, samlUserName!, passwordHash);
                    return Redirect(location);
                }
                if (forwardedRequest)
                {
                    // A request that was forwarded but is no longer pending ends with a 400
                    // response and no UI redirect.
                    return BadRequest("Forwarded SAML request expired.");
                }

                // change location for common UI for direct SSO login
                string url = $"/#?sys:username={HttpUtility.UrlEncode(samlUserName)}&sys:samlhash={HttpUtility.UrlEncode(passwordHash)}";
                // Both values are URL-encoded because Base64 may contain '+', '/' and '='. On
                // Windows the UI sits under /ui, giving location +
                // "/ui/#?sys:username=…&sys:samlhash=…".
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    url = "/ui" + url;
                }
                var uriAbsolute = serviceProviderLocation + url;
                return Redirect(uriAbsolute);
            }
            catch (Exception ex)
            {
                // In OAuth flows the exception propagates to the caller. Otherwise it is logged
                // and the browser is sent to the UI with the showerror flag.
                if (isBuiltInOAuth)
                    throw;

                _logger.WriteLogEntryForException(ex, null);

                string url = "/#?sys:showerror=2";
                // Uses the same Windows /ui prefix rule as the success redirect.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    url = "/ui" + url;
                }
                return Redirect(serviceProviderLocation + url);
            }
        }
    }
}
