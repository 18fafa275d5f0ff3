/*
 * Authorization filter for MVC actions that first logs the request id and session. If the service
 * is still not activated, it tries to activate it. It then validates the session from the user
 * principal and request, and attaches the session's user id as a claim. Session expiry and
 * activation failures are rethrown, except that a call to /api/signout becomes a NoContent result,
 * so signing out of a dead session does not surface an error.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.Filters;
using Selvano.ProcessAnalyzer.Common;
using Selvano.Utils;
using System.Net;
using System.Security.Claims;

namespace Selvano.ProcessAnalyzer.Service.Auth
{
    public class ProcessAnalyzerAuthorizeAttribute : AuthorizeAttribute, IAuthorizationFilter
    {

        public void OnAuthorization(AuthorizationFilterContext context)
        {
            var requestId = context.HttpContext.Items[Common.Constants.EnvironmentPropertyRequestId];
            Log.WriteLogEntry($"Authorizing {requestId} Session: {Utils.GetSessionId(context.HttpContext.User)}");
            try
            {
                // Activation is attempted again on each request while the state stays
                // NotActivated, so a later call can still activate a service that started
                // unactivated.
                if (Utils.Core.ServiceActivationType == ActivationType.NotActivated)
                {
                    string err;
                    var activationType = ((Common.Core.CoreInterface)Utils.Core).ActivationManager.ActivateServiceIfNeeded(out err);
                    if (activationType == ActivationType.NotActivated)
                    {
                        var msg = "'" + Utils.Core.ActivationMessage + "' Not activated.";
                        throw ActivationException.Make(msg);
                    }

                }
                var sessionContext = Utils.ValidateSession(context.HttpContext.User, context.HttpContext.Request);
                // An identity created without an authentication type is added alongside the
                // existing ones, carrying only the user id claim.
                var identity = new ClaimsIdentity();
                identity.AddClaim(new Claim(Constants.RequestClaimNameUserId, sessionContext.UserId.ToString()));
                context.HttpContext.User.AddIdentity(identity);


            }
            catch (FaultException<SessionExpired>)
            {
                Log.WriteLogEntry($"Authorization failed for {context.HttpContext.Request.Path} Method: {context.HttpContext.Request.Method} Session: {Utils.GetSessionId(context.HttpContext.User)}");
                ThrowNoContentIfSignOut(context);
                throw;
            }
            catch (ActivationException)
            {
                ThrowNoContentIfSignOut(context);
                throw;
            }
        }

        private void ThrowNoContentIfSignOut(AuthorizationFilterContext context)
        {
            // The comparison is exact and case-sensitive, so a trailing slash or other casing
            // falls through to the rethrow.
            if (context.HttpContext.Request.Path.Value == "/api/signout")
            {
                throw new Selvano.Utils.ErrorResultException(HttpStatusCode.NoContent);
            }
        }
    }
}
