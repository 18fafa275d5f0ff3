using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using Selvano.ProcessAnalyzer.Common;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using static Selvano.ProcessAnalyzer.Service.Api.Commons.Utils;
using Selvano.ProcessAnalyzer.Service.Api.Commons;
using Selvano.ProcessAnalyzer.Service.Api.Auth;
using Selvano.ProcessAnalyzer.Common.Core;
using System.ServiceModel.Channels;
using Selvano.ProcessAnalyzer.Common.Sql;
using System.Reflection;
using Microsoft.Owin;
using SAML2;
using SAML2.Schema.Core;
using Selvano.Utils;
using System.Collections.Concurrent;
using System.Runtime.Caching;

namespace Selvano.ProcessAnalyzer.Service.Api.Controllers
{
    /// <summary>
    /// System related utilities controller.
    /// </summary>
    public class UtilsController : BaseController
    {
        /// <summary>
        /// One cache for the process lifetime, shared by all requests and handed to every SAML
        /// assertion check.
        /// </summary>
        private static readonly MemoryCache samlCache = new MemoryCache("samlCache");

        /// <summary>
        /// A mapping from login name to the base-64 encoded SAML hash.
        /// After a SAML sign-in the UI is redirected to an URL whose query string
        /// contains sys:username = the login name of the user and
        /// sys:samlhash = the base-64 encoded SAML hash.
        /// </summary>
        public static ConcurrentDictionary<string, string> SamlHash = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Signs out the current user on the server by terminating the user's session.
        /// </summary>
        /// <returns>Http status code (No content)</returns>
        [Route("api/signout")]
        [ResponseType(typeof(void))]
        [HttpPost]
        [ProcessAnalyzerAuthorize]
        public IHttpActionResult SignOut()
        {
            // The session starts as null and is passed by reference; only the session id taken
            // from the caller identifies which session ends.
            Session session = null;
            string userSessionId = GetSessionId(User);
            Log.WriteLogEntry("Signing out session " + userSessionId, ErrorCode.OK);
            // Create new logout item to the user session log.
            SessionManager.Instance.LogOff(ref session, userSessionId, GetClientIpAddress(Request));
            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Import data from a data stream.
        /// </summary>
        /// <returns>Response message containing an ModelFilterId object for preconfigured ProcessViews and 
        /// ProjectIdContainer in other cases.</returns>
        [ResponseType(typeof(void))]
        [HttpPost]
        [ProcessAnalyzerAuthorize]
        [Route("api/importFile")]
        public IHttpActionResult Import(
            [FromContent()]
            System.IO.Stream content)
        {
            // Rejects a missing or zero-length body before any query parameters are read.
            if (content == null || content.Length == 0) return BadRequest("Empty content data stream.");

            // All import options come from the query string, not from the route or the body.
            var query = HttpUtility.ParseQueryString(Request.RequestUri.Query);

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            // Only the csv branch changes the mode, so xes and pacm imports always target process
            // views, never data tables.
            ImportMode mode = ImportMode.Log;

            // Configure common parameters
            var fileType = query.Get("fileType");
            // Lower-casing makes fileType case-insensitive; a missing fileType stays null and
            // falls to the pacm default.
            if (!String.IsNullOrEmpty(fileType))
            {
                fileType = fileType.ToLower();
            }
            switch (fileType)
            {
                case "csv":
                    parameters["FileType"] = "csv";

                    var importMode = query.Get("importMode");
                    if (!String.IsNullOrEmpty(importMode))
                    {
                        importMode = importMode.ToLower();
                    }
                    // A missing importMode is null and hits the default, so csv imports must name
                    // a mode.
                    switch (importMode)
                    {
                        case "events":
                            mode = ImportMode.Log;
                            break;
                        case "cases":
                        case "casedata":
                            mode = ImportMode.CaseData;
                            break;
                        case "table":
                        case "datatable":
                            mode = ImportMode.DataTable;
                            break;
                        default:
                            return BadRequest("Invalid importMode parameter value: " + importMode + ".");
                    }
                    // The mode is passed as its integer value, not its name.
                    parameters["ImportMode"] = ((int)mode).ToString();
                    parameters["CSVDelimiter"] = query.Get("csvDelimiter");
                    parameters["CSVQualifier"] = query.Get("csvQualifier");
                    parameters["CSVTimeFormat"] = query.Get("csvTimeFormat");
                    Int64 startLine;
                    // A missing or non-numeric start line leaves 0, so "0" is sent.
                    Int64.TryParse(query.Get("csvStartImportFromLine"), out startLine);
                    parameters["CSVStartImportFromLine"] = startLine.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "xes":
                    parameters["FileType"] = "xes";
                    break;
                default:
                    parameters["FileType"] = "pacm";
                    break;
            }

            // Configure filter/target project common parameters
            var projectId = query.Get("projectId");
            // Without projectId the data goes into an existing object named by objectId; with it a
            // new object is created in that project.
            if (String.IsNullOrEmpty(projectId))
            {
                // import to a ProcessView
                var objectId = query.Get("objectId");
                Int64 modelViewId;
                Int64.TryParse(objectId, out modelViewId);
                // A failed parse leaves 0, so non-numeric, zero and negative ids are all rejected
                // the same way.
                if (modelViewId <= 0) return BadRequest("Invalid objectId parameter value: " + objectId + ".");

                // Data tables and process views use different target keys for the same id.
                if (mode == ImportMode.DataTable)
                    parameters["DataTableId"] = modelViewId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                else
                    parameters["TargetModelId"] = modelViewId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                Int64 pid;
                Int64.TryParse(projectId, out pid);
                if (pid <= 0) return BadRequest("Invalid projectId parameter value: " + projectId + ".");

                var newObjectName = query.Get("newObjectName");
                // Creating an object in a project needs a name; an empty one is rejected.
                if (String.IsNullOrEmpty(newObjectName)) return BadRequest("Missing newObjectName parameter.");

                if (mode == ImportMode.DataTable)
                { // import to a new DataTable, target is a project.
                    parameters["ProjectId"] = pid.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    parameters["DataTableName"] = newObjectName;
                }
                else
                { // import to a new ProcessView, target is a project.
                    parameters["TargetProjectId"] = pid.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    parameters["ModelName"] = newObjectName;
                }
            }

            // Configure other common parameters.
            Boolean append;
            // A missing or unparsable append flag means false.
            Boolean.TryParse(query.Get("append"), out append);
            parameters["Append"] = append.ToString(System.Globalization.CultureInfo.InvariantCulture);

            Boolean compress;
            Boolean.TryParse(query.Get("isCompressed"), out compress);
            // pacm is always marked compressed whatever isCompressed says; a request without
            // fileType gets FileType pacm and Compress "True".
            parameters["Compress"] = (compress || parameters["FileType"] == "pacm").
                ToString(System.Globalization.CultureInfo.InvariantCulture);

            // The name follows the file type, for example "Import.csv".
            parameters["FileName"] = "Import." + parameters["FileType"];

            // If the call wrapper returns null, the container is null and Ok is returned with no
            // object.
            ProjectIdContainer projectIdContainer = ProcessCoreInterfaceCall(p => 
                Core.ImportFromStream(content, p), Request, 
                User, parameters, null, true, "UtilsController.Import")?.ProjectIdContainer;

            // Process view results are wrapped in ModelFilterId; other containers are returned as
            // they are.
            if (projectIdContainer is ModelViewId modelViewIdContainer)
            {
                return Ok(new ModelFilterId(modelViewIdContainer));
            }
            return Ok(projectIdContainer);
        }

        /// <summary>
        /// Redirects the user to single sign-on server if
        /// the server is configured for single sign-on.
        /// </summary>
        /// <returns>Response containing HTTP Location header</returns>
        [Route("api/saml")]
        [ResponseType(typeof(void))]
        [HttpGet]
        public IHttpActionResult SendSamlRequest()
        {
            Log.WriteLogEntry("SAML login request received, redirecting to the identity provider.", ErrorCode.OK);
            // Walk through security middleware components
            var owinContext = Request.GetOwinContext();
            // Challenges every registered authentication type; the returned 401 lets the
            // challenging middleware turn the response into its redirect.
            owinContext.Authentication.Challenge(
                owinContext.Authentication.GetAuthenticationTypes().Select(d => d.AuthenticationType).ToArray());
            // Return unauthorized to stop the pipeline
            return Unauthorized();
        }

        /// <summary>
        /// Server endpoint for single signon.
        /// Uses SAML response to create a new user if not already
        /// one and then redirects the UI to a target screen, giving eligible
        /// login informaation as an URL query string.
        /// </summary>
        /// <returns></returns>
        [Route("api/samlsignin")]
        [ResponseType(typeof(void))]
        [HttpPost]
        public async Task<IHttpActionResult> SamlSignInAsync()
        {
            Log.WriteLogEntry("SAML login response received.", ErrorCode.OK);
            // Get posted data
            var stream = await Request.GetOwinContext().Request.ReadFormAsync();
            // SAMLResponse is the form field name used by the SAML HTTP-POST binding.
            string samlresponse = stream["SAMLResponse"];

            if (string.IsNullOrEmpty(samlresponse))
                return BadRequest("SAML response not found.");

            // Handle the assertion according to the trust models
            Saml20Assertion assertion = SAMLUtils.HandleAssertion(samlresponse, samlCache);

            // Get the user identifier from user.
            // Null produces identifier User.Id(). Others produce attribute identified value.
            String userIdAttribute = Convert.ToString(
                SqlUtils.GetConfigurationParameter(ConnectionString, "SAMLUserIdAttribute"));

            string loginNameFromAssertion;

            // Default to Subject, if attribute not configured
            if (string.IsNullOrEmpty(userIdAttribute))
            {
                // With no attribute configured, the assertion subject is the login name.
                loginNameFromAssertion = assertion.Subject.Value;
                if (string.IsNullOrEmpty(loginNameFromAssertion))
                    return BadRequest("SAML user assertion has no subject.");
            }
            // Otherwise fetch user identification from configured attribute
            else if (assertion.Attributes.Exists(a => a.Name.Equals(userIdAttribute)))
            {
                // The name match is case-sensitive, and only the first matching attribute and its
                // first value are used.
                loginNameFromAssertion = assertion.Attributes.
                        Find(a => a.Name.Equals(userIdAttribute)).
                        AttributeValue[0];
                if (string.IsNullOrEmpty(loginNameFromAssertion))
                    return BadRequest("User identifier attribute " + userIdAttribute +
                        " in the SAML user assertion has no value.");
            }
            else
            {
                return BadRequest("User identifier attribute " + userIdAttribute +
                    " not found in the SAML user assertion.");
            }

            // If user is not found, create a new user with that login name
            if (!Core.ValidateLoginName(loginNameFromAssertion, out int? userId) ||
                !userId.HasValue)
            {
                Log.WriteLogEntry("SAML user " + loginNameFromAssertion +
                    " not found in PA, creating a new user.", ErrorCode.OK);
                // A user that cannot be validated, or validates without an id, is created with id
                // 0 and only the login name set.
                User user = new User(0, loginNameFromAssertion, null, null, null);
                Core.SetUser(user, true);
            }

            Log.WriteLogEntry("Redirecting authentication of SAML user " + loginNameFromAssertion +
                " to UI.", ErrorCode.OK);

            // The hash is taken over the whole raw SAML response; one entry is kept per login
            // name, so a newer sign-in replaces the earlier hash.
            string base64encodedhash = Convert.ToBase64String(CryptoUtils.HashPassword(samlresponse));
            SamlHash[loginNameFromAssertion] = base64encodedhash;
            // Both values are URL-encoded because base-64 text can contain +, / and =.
            String appendix = "ui/#?sys:username=" + HttpUtility.UrlEncode(loginNameFromAssertion) +
                "&sys:samlhash=" + HttpUtility.UrlEncode(base64encodedhash);
            // Swapping the endpoint path keeps scheme, host and base path: …/api/samlsignin
            // becomes …/ui/#?sys:username=….
            string response = Request.RequestUri.ToString().Replace("api/samlsignin", appendix);
            return Redirect(response);
        }

        /// <summary>
        /// Provides some basic server information parameters.
        /// </summary>
        /// <returns></returns>
        [Route("api/serverinfo")]
        [ResponseType(typeof(ServerInformation))]
        [HttpGet]
        public IHttpActionResult ServerInfo()
        {
            Log.WriteLogEntry("Getting server info", ErrorCode.OK);
            ServerInformation serverInfo = new ServerInformation
            {
                serverVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                ssoConfigured = SAMLUtils.SamlConfigured,
                defaultUiLanguage = Convert.ToString(
                    SqlUtils.GetConfigurationParameter(ConnectionString, "DefaultUiLanguage"))
            };
            return Ok(serverInfo);
        }

        /// <summary>
        /// Server information class.
        /// </summary>
        public class ServerInformation
        {
            /// <summary>
            /// Server version.
            /// </summary>
            public string serverVersion;

            /// <summary>
            /// The server is configured with single signon. 
            /// </summary>
            public bool ssoConfigured;

            /// <summary>
            /// Configuration parameter DefaultUiLanguage.
            /// </summary>
            public string defaultUiLanguage;
        }
    }
}
