/*
 * Implements the OAuth password grant: every client is accepted, then
 * GrantResourceOwnerCredentials gathers request headers and the client IP and calls
 * ValidateLogOnPassword, which checks an optional one-time SAML hash, delegates the credential
 * check to Utils.Core and opens a session. On success CreateClaim loads the user through
 * ApplicationUserManager and, through the new session, builds a ticket whose only claim is the
 * session id and whose properties carry user info, settings, permissions, language and default
 * project, model and filter ids. TokenEndpoint copies those properties into the token response so
 * the client gets them with the access token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Threading.Tasks;

using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Selvano.ProcessAnalyzer.Common;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Session;
using Selvano.ProcessAnalyzer.Service.Controllers;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Service.Auth
{
    public class AuthorizationServerProvider : OAuthAuthorizationServerProvider
    {
        /// <summary>
        /// Marks every request as validated without checking a client id or secret, so only the
        /// user's credentials decide the outcome.
        /// </summary>
        public override async Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            context.Validated();
        }

        /// <summary>
        /// Returns a new session, or null when the SAML hash does not match or credential
        /// validation fails; the out values come from the SAML failure branch or from
        /// Utils.Core.ValidateLogOnPassword.
        /// </summary>
        public Session ValidateLogOnPassword(string logOnName, string password, string samlHash, out bool isInActive, out int? userId, out string message, bool skipPasswordCheck, string ipAddress, IDictionary<string, string> parameters)
        {
            // A non-empty samlHash marks a SAML login, which must match the hash stored for this
            // login name.
            bool isSamlUser = !string.IsNullOrEmpty(samlHash);

            if (isSamlUser)
            {
                string expectedSamlHash;
                // The Count check skips the lookup when no hashes are stored; string.Equals
                // compares the hashes ordinally and case-sensitively.
                if (UtilsController.SamlHash.Count > 0 && UtilsController.SamlHash.TryGetValue(logOnName, out expectedSamlHash) && samlHash.Equals(expectedSamlHash))
                {
                    // saml2 user
                    String samlUser;
                    // Removing the entry makes each stored hash good for a single login, so a
                    // repeated request with the same hash fails the lookup.
                    UtilsController.SamlHash.TryRemove(logOnName, out samlUser);
                }
                else
                {
                    // Every out parameter must be assigned before returning; this failure reports
                    // userId as 0 rather than null.
                    isInActive = false;
                    userId = 0;
                    message = "SAML hash not found for user " + logOnName;
                    Log.WriteLogEntry(message, ErrorCode.LicenceError);
                    return null;
                }
            }


            parameters = Functions.GetSafeParameters(parameters);
            // Client IP and the executing assembly's version are added to the parameters that are
            // logged and passed on to validation.
            parameters["ClientIPAddress"] = ipAddress;
            parameters["ServerVersion"] = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            // allParameters additionally gets AdditionalData built from the parameters and is what
            // credential validation sees, while parameters goes to the failure handler and the
            // operation log.
            var allParameters = Functions.GetSafeParameters(parameters);

            string userAdditionalData = Common.Utils.GetAdditionalDataString(parameters);
            allParameters["AdditionalData"] = userAdditionalData ?? "";
            Utils.Core.CheckDatabaseIdChange();

            string userType;

            
            if (!Utils.Core.ValidateLogOnPassword(logOnName, password, out isInActive, out userId, out userType, out message, isSamlUser, allParameters))
            {
                // The failed attempt is reported with the base parameters, and null tells the
                // caller the login was rejected.
                Utils.Core.HandleUnsuccessfulLogin(logOnName, userId, isInActive, parameters);
                return null;
            }

            // A userId left null by validation becomes 0 here.
            var session = Utils.SessionManager.CreateSession(userId.GetValueOrDefault(), logOnName, userType, ipAddress);

            Utils.Core.WriteOperationLogEntry(session.Id, userId, null, "Token.Authenticate", parameters, null, null);

            return session;
        }

        public override async Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            string ip = Utils.GetClientIpAddress(context.Request) ?? "0.0.0.0";

            var parameters = new Dictionary<string, string>
            {
                {"UserAgent", context.Request.Headers.Get("User-Agent") ?? "<undefined>"},
                {"Host", context.Request.Headers.Get("Host") ?? "<undefined>"},
                {"Referer", context.Request.Headers.Get("Referer") ?? "<undefined>"},
                {"Origin", context.Request.Headers.Get("Origin") ?? "<undefined>"}
            };

            try
            {
                var session = ValidateLogOnPassword(context.UserName, context.Password, context.Request.Query["samlhash"], out bool isInActive, out int? userId, out string message, false, ip, parameters);
                // A session for an inactive user is not accepted; control falls through to the
                // generic invalid_grant message below.
                if (session != null && !isInActive)
                {
                    Log.WriteLogEntry(String.Format("Created session {0} for user {1} (id={2})", session.Id, context.UserName, userId), ErrorCode.Information);

                    AuthenticationTicket ticket = await CreateClaim(context, userId, session);

                    // Validating the ticket lets the middleware issue the access token; the return
                    // skips the error at the end.
                    context.Validated(ticket);

                    return;
                }
            }
            catch (Exception e)
            {
                // Any exception becomes an invalid_grant error carrying the exception message with
                // a period appended.
                Log.WriteLogEntryForException(e);


                context.SetError("invalid_grant", e.Message + ".");
                return;
            }

            // Reached when validation returned null or the user is inactive; the message does not
            // say which.
            context.SetError("invalid_grant", "The user name or password is incorrect.");
        }

        /// <summary>
        /// Resolves the ids of the groups the user belongs to into their display names.
        /// </summary>
        private static IEnumerable<string> GetUserGroups(User user)
        {
            var groupIds = user.InUserGroups.GetAllUsers();
            var groups = Utils.Core.GetUserPublicData(groupIds);
            return groups.Select(item => item.DisplayName);
        }

        /// <summary>
        /// Builds a dictionary of all roles keyed by id and maps the user's roles with ProjectId 0
        /// to their names; a RoleId missing from that dictionary throws KeyNotFoundException.
        /// </summary>
        private static IEnumerable<string> GetUserRoles(User user)
        {
            var roleCache = Utils.Core.GetUserRoles(null).ToDictionary(x => x.Id, x => x);
            return user.Roles?.Where(role => role.ProjectId == 0).Select(role => roleCache[role.RoleId].Name);
        }

        /// <summary>
        /// Loads the user via the OWIN user manager, then runs the remaining lookups through
        /// Utils.AccessCoreUsingSession with the new session and returns the ticket built there.
        /// </summary>
        private static async Task<AuthenticationTicket> CreateClaim(OAuthGrantResourceOwnerCredentialsContext context,
            int? userId, Session session)
        {
            var userManager = context.OwinContext.GetUserManager<ApplicationUserManager>();
            var user = await userManager.FindByIdAsync(userId.ToString());

            var identity = new ClaimsIdentity(context.Options.AuthenticationType);
            // sessionId is the only claim in the identity and links the bearer token to the server
            // session.
            identity.AddClaim(new Claim("sessionId", session.Id));

            return Utils.AccessCoreUsingSession(session, () =>
            {
                var userInfoJson = JsonConvert.SerializeObject(new UserInfo
                {
                    id = userId.Value,
                    loginName = user.Name,
                    fullName = user.FullName,
                    email = user.EMail,
                    description = user.Description,
                    groups = GetUserGroups(user).ToList(),
                    globalRoles = GetUserRoles(user).ToList()
                });


                var userView = Utils.Core.GetUserAllSystemLevelAttributes(userId.Value);

                // Serialize back to json
                var userAttributesJson = JsonConvert.SerializeObject(userView);

                // Falls back to the DefaultUiLanguage configuration parameter when the user has no
                // UiLanguage attribute; uiLanguage.ToString() below needs one of the two to be
                // non-null.
                object uiLanguage = Utils.Core.GetUserAttribute(userId.Value, null, "UiLanguage", null) ??
                          Common.Sql.SqlUtils.GetConfigurationParameter(Utils.ConnectionString, "DefaultUiLanguage", null);


                // The first call, from filter id 0, supplies the project, model and user default
                // filter; only when it resolves a model is a second call made with no id, whose
                // ViewId is sent as defaultFilterIdForModel.
                var defaultId = Utils.Core.SanitizeModelViewId(ModelViewId.CreateForFilter(0), null, true, false, false, false, false);
                long? defaultFilterIdForModel = null;
                if (defaultId?.ModelId != null)
                {
                    var defaultModelViewId = Utils.Core.SanitizeModelViewId(null, null, true, false, false, false, false);
                    defaultFilterIdForModel = defaultModelViewId?.ViewId;
                }

                // Each entry becomes an authentication property that TokenEndpoint copies into the
                // token response; defaults is a JSON string in which unresolved ids appear as
                // null.
                var attributes = new Dictionary<string, string>
                {
                    {"globalPermissions", String.Join(",", user.GetPermissions(Utils.Core).Select(permission => permission.ToString() ))},
                    {"serverVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString()},
                    {"userSettings", userAttributesJson},
                    {"userInfo", userInfoJson},
                    {"uiLanguage", uiLanguage.ToString()},
                    {
                        "defaults", new JObject(
                            new JProperty("projectId", defaultId?.ProjectId),
                            new JProperty("modelId", defaultId?.ModelId),
                            new JProperty("defaultFilterIdForUser", defaultId?.ViewId),
                            new JProperty("defaultFilterIdForModel", defaultFilterIdForModel)
                        ).ToString()
                    },
                    {"serviceActivationType", Utils.Core.ServiceActivationType.ToString()}
                };

                var properties = new AuthenticationProperties(attributes);
                return new AuthenticationTicket(identity, properties);
            });
        }

        /// <summary>
        /// Copies every ticket property, including the middleware's own .issued and .expires
        /// entries, into the token response; Add throws if a key is already present there.
        /// </summary>
        public override Task TokenEndpoint(OAuthTokenEndpointContext context)
        {
            foreach (var item in context.Properties.Dictionary)
            {
                context.AdditionalResponseParameters.Add(item.Key, item.Value);
            }

            return Task.FromResult<object>(null);
        }
    }
}
