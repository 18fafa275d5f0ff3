/*
 * Serves several unrelated endpoints: sign-out, two ways of importing files, SSO dispatch, server
 * information and content translations. Both import actions buffer the request body, reject an
 * empty one, rewind it, and hand a stream plus a string-keyed parameter dictionary to
 * Utils.Core.ImportFromStream through Utils.ProcessCoreInterfaceCall. Import builds that
 * dictionary from the query string with TryPrepareImportParameters. ImportStream instead reads it
 * from a binary header at the start of the body. ServerInfo and SendSsoRequest answer from the
 * core settings, the SAML configuration and the environment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mime;
using System.Runtime.InteropServices;
using System.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Selvano.ProcessAnalyzer.Common;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Service.Auth;
using System.ComponentModel.DataAnnotations;
using Selvano.ProcessAnalyzer.Common.Session;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Selvano.Utils;
using Selvano.ProcessAnalyzer.Service.Models;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.ProcessAnalyzer.Service.Properties;
using ServiceActivationType = Selvano.Utils.ActivationType;

namespace Selvano.ProcessAnalyzer.Service.Controllers
{
    public class UtilsController: BaseController
    {
        private readonly ICoreSettings<CoreSettings> _coreSettings;
        private readonly ILogger<UtilsController> _logger;

        /// <summary>
        /// Passed to EnableBuffering as its buffer threshold: a body of up to 10 * 1024 * 1024 =
        /// 10,485,760 bytes is held in memory, and a larger one spills to a temporary file on disk.
        /// </summary>
        private const int STREAM_BUFFER_THRESHOLD = 10 * 1024 * 1024; // = 10 MiB

        public UtilsController(ICoreSettings<CoreSettings> coreSettings, ILogger<UtilsController> logger)
        {
            _coreSettings = coreSettings;
            _logger = logger;
        }

        [Auth.ProcessAnalyzerAuthorize]
        [Route("api/signout")]
        [HttpPost]
        [EnableRateLimiting("AnonymousEndpointRateLimiter")]
        public IActionResult SignOut()
        {
            var currentSessionId = Utils.GetSessionId(User);
            _logger.WriteLogEntry($"Signing out session {currentSessionId}");

            // The client address uses X-Forwarded-For only when the setting allows it, and is
            // passed to LogOff together with a caller tag.
            var remoteHost = Selvano.ProcessAnalyzer.Common.Utils.GetClientIpAddress(Request, Properties.Settings.Default.UseXForwardedForAsClientIp);
            
            Utils.Core.SessionManager.LogOff(currentSessionId, remoteHost, caller: "SignOut");
            // A successful sign-out answers 204 with no body.
            return StatusCode((int)HttpStatusCode.NoContent);
        }

        [Auth.ProcessAnalyzerAuthorize]
        [HttpPost]
        [Route("api/importFile")]
        public IActionResult Import()
        {
            // Buffering makes the request body seekable, so the one-byte probe below can be undone
            // by resetting Position.
            Request.EnableBuffering(STREAM_BUFFER_THRESHOLD);

            var importStream = Request.Body;

            // ReadByte returns -1 at end of stream, so reading one byte is enough to detect an
            // empty upload.
            if (importStream.ReadByte() < 0)
                return BadRequest("Empty content data stream.");

            // Rewinding is required or the import would miss the first byte that the probe
            // consumed.
            importStream.Position = 0;

            // The query string is checked only after the emptiness test, so an empty body is
            // reported even when its parameters are also invalid.
            if (!TryPrepareImportParameters(Request.QueryString, out var importParameters, out var errorMessage))
                return BadRequest(errorMessage);

            var result = Utils.ProcessCoreInterfaceCall(parameters => Utils.Core.ImportFromStream(importStream, parameters), Request,
                importParameters, null, "UtilsController.Import");
            var outputProject = result?.ProjectIdContainer;
            // A ModelViewId result is wrapped in a ModelFilterId before it is returned; any other
            // container, or null, is returned unchanged.
            return outputProject is ModelViewId mvId ? Ok(new ModelFilterId(mvId)) : Ok(outputProject); 
        }

        /// <summary>
        /// Imports data from a stream with binary-formatted properties
        /// </summary>
        [Route("api/importStream")]
        [Auth.ProcessAnalyzerAuthorize]
        [HttpPost]
        public IActionResult ImportStream()
        {
            Request.EnableBuffering(STREAM_BUFFER_THRESHOLD);

            var importStream = Request.Body;
            if (importStream.ReadByte() < 0)
                return BadRequest("Empty content data stream.");

            importStream.Position = 0;
            // Body layout: an Int32 pair count, then that many length-prefixed string pairs (key,
            // value), then the raw file bytes. A repeated key keeps its last value, and a count of
            // zero or less reads no pairs.
            using var reader = new BinaryReader(importStream);

            Dictionary<string, string> parameters = new();

            var count = reader.ReadInt32();
            for (var i = 0; i < count; i++)
            {
                var key = reader.ReadString();
                var value = reader.ReadString();
                parameters[key] = value;
            }

            // When the header gives no ImportMode, it defaults to Append written as its numeric
            // value ("D" format), so the core always receives the key.
            var importMode = Functions.GetParameterValue(parameters, "ImportMode") ?? ImportMode.Append.ToString("D");
            parameters["ImportMode"] = importMode;

            // The bytes left after the header are copied to a temporary file and rewound. The
            // lambda below ignores its argument and uses the captured dictionary.
            using var stream = new TemporaryFileStream();
            reader.BaseStream.CopyTo(stream);
            stream.Position = 0;

            var result = Utils.ProcessCoreInterfaceCall(_ => Utils.Core.ImportFromStream(stream, parameters), Request,
                parameters, null, "UtilsController.ImportStream");
            return Ok(result?.ProjectIdContainer);
        }

        /// <summary>
        /// Redirects to the appropriate SSO endpoint based on server configuration.
        /// If only external OAuth is configured, REDIRECTS to /api/oauth/authorize.
        /// If only SAML is configured, REDIRECTS to /api/saml.
        /// If both or neither is configured, returns an error.
        /// </summary>
        /// <returns>Redirect to the appropriate SSO endpoint</returns>
        [Route("api/sso")]
        [HttpGet]
        [EnableRateLimiting("AnonymousEndpointRateLimiter")]
        public IActionResult SendSsoRequest()
        {
            // Exactly one of the two mechanisms must be configured; with both or neither, the
            // client has to pick an endpoint itself, or is told none exists.
            var oAuthConfigured = _coreSettings.Current.ExternalOAuthEnabled;
            var samlConfigured = SAMLUtils.SamlConfigured;
            
            if (oAuthConfigured && samlConfigured)
            {
                _logger.WriteLogEntry("SSO request failed: Both OAuth and SAML are configured. Use /api/oauth/authorize or /api/saml directly.", ErrorCode.Warning);
                return BadRequest("Both OAuth and SAML are configured. Please use /api/oauth/authorize or /api/saml directly to specify the desired authentication method.");
            }
            
            if (!oAuthConfigured && !samlConfigured)
            {
                _logger.WriteLogEntry("SSO request failed: Neither OAuth nor SAML is configured.", ErrorCode.Warning);
                return BadRequest("No SSO provider is configured. Please configure either external OAuth or SAML authentication.");
            }
            
            if (oAuthConfigured)
            {
                _logger.WriteLogEntry("SSO request received, forwarding to OAuth authorization endpoint.");
                // The relative URL resolves against the request path api/sso, so the browser goes
                // to api/oauth/authorize; "saml" below resolves to api/saml in the same way.
                return Redirect("oauth/authorize");
            }
            else
            {
                _logger.WriteLogEntry("SSO request received, forwarding to SAML sign-in endpoint.");
                return Redirect("saml");
            }
        }

        /// <summary>
        /// Get server information
        /// </summary>
        [Route("api/serverinfo")]
        [HttpGet]
        [EnableRateLimiting("AnonymousEndpointRateLimiter")]
        public IActionResult ServerInfo()
        {
            _logger.WriteLogEntry("Getting server info");

            var assembly = Assembly.GetExecutingAssembly();
            // The assembly version's Build and Revision parts are the fallbacks for serverVersion
            // and codeRevision below.
            var version = assembly.GetName().Version;

            // Feature names are appended in a fixed order, one for each configured connection
            // string or enabled setting. "sso" is added when any of SAML, external OAuth or a
            // Snowpark container applies.
            var availableSystems = new List<string>();
            if (!string.IsNullOrEmpty(Utils.Core.SnowflakeConnectionString))
                availableSystems.Add("snowflake");
            if (!string.IsNullOrEmpty(Utils.Core.SqlServerConnectionString))
                availableSystems.Add("sqlserver");
            if (!string.IsNullOrEmpty(Utils.Core.RedshiftConnectionString))
                availableSystems.Add("redshift");
            if (!string.IsNullOrEmpty(Utils.Core.SparkConnectionString))
                availableSystems.Add("spark");
            if (Selvano.Utils.Constants.RunningInSnowparkContainer)
                availableSystems.Add("snowparkcontainerservices");

            var coreSettings = _coreSettings.Current;
            if (coreSettings.BuiltInOAuthEnabled)
                availableSystems.Add("oauthserver");
            if (SAMLUtils.SamlConfigured)
                availableSystems.Add("samlclient");
            if (coreSettings.ExternalOAuthEnabled)
                availableSystems.Add("oauthclient");
            if (coreSettings.McpServerEnabled)
                availableSystems.Add("mcpserver");
            if (coreSettings.MeaConnectionEnabled)
                availableSystems.Add("meaconnection");
            if (SAMLUtils.SamlConfigured || coreSettings.ExternalOAuthEnabled || Selvano.Utils.Constants.RunningInSnowparkContainer)
                availableSystems.Add("sso");

            // The model name is reported only when an API key is set; otherwise it stays null.
            string openAiModelName = null;
            if (!string.IsNullOrEmpty(Utils.Core.OpenAiApiKey))
            {
                availableSystems.Add("openai");
                openAiModelName = Utils.Core.OpenAIDefaultModelName;
            }

            // On Windows, or when the environment variables are not set, the values are taken from the assembly version.
            var serverVersion = Environment.GetEnvironmentVariable("QPRPA_VERSION");
            // On Windows the environment variables are ignored altogether. For example, version
            // 1.2.345.6789 gives serverVersion "345" and, further down, codeRevision "6789".
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) || string.IsNullOrWhiteSpace(serverVersion))
                serverVersion = version?.Build.ToString();

            var codeRevision = Environment.GetEnvironmentVariable("QPRPA_CODE_REVISION");
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) || string.IsNullOrWhiteSpace(codeRevision))
                codeRevision = version?.Revision.ToString();

            // The first day of week and 12-hour clock are sent only when explicitly configured, so
            // an unset value reaches the client as null instead of the property default. The
            // database and pacm versions are fixed literals, and hasValidActivation is false only
            // for Evaluation activation.
            var serverInfo = new ServerInformation
            {
                serverVersion = serverVersion,
                defaultUiLanguage = coreSettings.DefaultUiLanguage,
                defaultDateFormat = coreSettings.DefaultDateFormat,
                defaultFirstDayOfWeek = coreSettings.IsSystemSettingConfigured(nameof(coreSettings.DefaultFirstDayOfWeek)) ? coreSettings.DefaultFirstDayOfWeek : null,
                defaultUse12HourClock = coreSettings.IsSystemSettingConfigured(nameof(coreSettings.DefaultUse12HourClock)) ? coreSettings.DefaultUse12HourClock : null,
                databaseMajorVersion = 7.ToString(),
                databaseMinorVersion = 106.ToString(),
                databaseInitializedForVersion = Utils.Core.InitializationScriptDatabaseVersion.ToString(),
                pacmFileVersion = 10.ToString(),
                codeRevision = codeRevision,
                hasValidActivation = Utils.Core.ServiceActivationType != ServiceActivationType.Evaluation,
                openAIDefaultModel = openAiModelName,
                aiAgentDefaultModel = coreSettings.AIAgentDefaultModelName,
                enabledFeatures = availableSystems
            };


            return Ok(serverInfo);
        }

        [Route("api/contenttranslations")]
        [HttpGet]
        [Auth.ProcessAnalyzerAuthorize]
        public ActionResult<Dictionary<string, Dictionary<string, string>>> ContentTranslations()
        {
            // An empty setting and an unparseable JSON value both give null; the latter is logged
            // first. The value is expected to hold a JSON object of objects of strings.
            return Utils.ProcessCoreInterfaceCall<ActionResult<Dictionary<string, Dictionary<string, string>>>>(_ =>
            {
                if (string.IsNullOrWhiteSpace(_coreSettings.Current.ContentTranslations))
                    return null;
                
                try
                {
                    var parsed = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(_coreSettings.Current.ContentTranslations);

                    return parsed;
                }
                catch (Exception ex)
                {
                    Selvano.Utils.Log.WriteLogEntryForException(ex, "Error parsing ContentTranslations value");
                    return null;
                }
            }, Request, null, null, "api/contenttranslations:Get");
        }

        /// <summary>
        /// Maps the query string onto the core's import parameter keys. It returns false with a
        /// message on the first invalid value; otherwise errorMessage is null.
        /// </summary>
        private bool TryPrepareImportParameters(QueryString queryString, out Dictionary<string, string> importParameters, out string errorMessage)
        {
            var request = HttpUtility.ParseQueryString(queryString.ToUriComponent());
            importParameters = new Dictionary<string, string>();

            var forwardOriginalFileName = request.Get("fileName");
            // A known fileName relaxes the file type rules: a missing fileType becomes null
            // instead of "csv", and an unrecognised one is accepted by the default branch.
            var hasForwardOriginalFileName = !string.IsNullOrEmpty(forwardOriginalFileName);
            if (hasForwardOriginalFileName)
                importParameters["FileName"] = forwardOriginalFileName;

            // importMode stays Append for every non-CSV type, so those imports always address
            // TargetModelId or TargetProjectId below.
            var importMode = ImportMode.Append;
            var fileType = request.Get("fileType") ?? (hasForwardOriginalFileName ? null : "csv");
            if (!string.IsNullOrEmpty(fileType))
                fileType = fileType.ToLower();

            switch (fileType)
            {
                case "csv":
                    importParameters["FileType"] = "csv";
                    // The goto chains share the CSV option code. For example, importMode=cases
                    // sets AppendCaseColumns, "" or table sets AppendDataTable plus type
                    // conversion, and events keeps Append. Any other value is rejected.
                    switch (request.Get("importMode")?.ToLowerInvariant() ?? "")
                    {
                        case "cases":
                        case "casedata":
                            importMode = ImportMode.AppendCaseColumns;
                            goto case "events";
                        case "":
                        case "table":
                        case "datatable":
                            importMode = ImportMode.AppendDataTable;
                            importParameters["ImportConvertDataToColumnDataTypes"] = true.ToString(CultureInfo.InvariantCulture);
                            goto case "events";
                        case "events":
                            importParameters["ImportMode"] = ((int)importMode).ToString();
                            // The CSV options are copied as given, so an absent one is stored as a
                            // null value.
                            importParameters["CSVDelimiter"] = request.Get("csvDelimiter");
                            importParameters["CSVQualifier"] = request.Get("csvQualifier");
                            importParameters["CSVTimeFormat"] = request.Get("csvTimeFormat");
                            // An absent or non-numeric start line falls back to 0.
                            long.TryParse(request.Get("csvStartImportFromLine"), out var startImportFromLineNumber);
                            importParameters["CSVStartImportFromLine"] = startImportFromLineNumber.ToString(CultureInfo.InvariantCulture);
                            break;
                        default:
                            errorMessage = $"Invalid importMode parameter value: {request.Get("importMode")?.ToLowerInvariant()}.";
                            return false;
                    }

                    break;
                case "xes":
                    importParameters["FileType"] = "xes";
                    importParameters["ImportMode"] = ImportMode.Append.ToString("D");
                    break;
                case "ocel":
                    importParameters["FileType"] = "ocel";
                    importParameters["ImportMode"] = ImportMode.Append.ToString("D");
                    break;
                case "pam":
                case "pacm":
                    importParameters["FileType"] = fileType;
                    importParameters["ImportMode"] = ImportMode.Append.ToString("D");
                    break;
                default:
                    // Only a known file name lets an unknown type through, and in that case no
                    // FileType key is set.
                    if (hasForwardOriginalFileName)
                        break; // Ignore invalid fileType if filename known

                    errorMessage = $"Invalid fileType parameter value: {fileType}.";
                    return false;
            }

            // There are two ways to address the target. objectId names an existing target; the
            // older projectId plus newObjectName creates a new one. For example, a CSV with no
            // importMode and objectId=42 gives DataTableId "42".
            var deprecatedProjectId = request.Get("projectId");
            if (string.IsNullOrEmpty(deprecatedProjectId))
            {
                var modelId = request.Get("objectId");
                // A non-numeric or non-positive id parses to 0 or less and is rejected.
                long.TryParse(modelId, out var modelIdNum);
                if (modelIdNum <= 0)
                {
                    errorMessage = $"Invalid objectId parameter value: {modelId}.";
                    return false;
                }
                            
                if (importMode == ImportMode.AppendDataTable)
                    importParameters["DataTableId"] = modelIdNum.ToString(CultureInfo.InvariantCulture); 
                else
                    importParameters["TargetModelId"] = modelIdNum.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                long.TryParse(deprecatedProjectId, out var projectIdNum);
                if (projectIdNum <= 0)
                {
                    errorMessage = $"Invalid projectId parameter value: {deprecatedProjectId}.";
                    return false;
                }
                            
                var newObjectName = request.Get("newObjectName");
                if (string.IsNullOrEmpty(newObjectName))
                {
                    errorMessage = "Missing newObjectName parameter.";
                    return false;
                }

                // With projectId, a data table import gets ProjectId and DataTableName; any other
                // mode gets TargetProjectId and ModelName.
                if (importMode == ImportMode.AppendDataTable)
                {
                    importParameters["ProjectId"] = projectIdNum.ToString(CultureInfo.InvariantCulture);
                    importParameters["DataTableName"] = newObjectName;
                }
                else
                {
                    importParameters["TargetProjectId"] = projectIdNum.ToString(CultureInfo.InvariantCulture);
                    importParameters["ModelName"] = newObjectName;
                }
            }

            bool.TryParse(request.Get("append"), out var model);
            // A missing or unparseable append value is stored as "False".
            importParameters["Append"] = model.ToString(CultureInfo.InvariantCulture);

            // Reading FileType here is safe: without a fileName, the switch has either set that
            // key or already returned false. Compress is forced True for pacm, and the file name
            // is synthesised, for example "Import.csv".
            if (!hasForwardOriginalFileName)
            {
                bool.TryParse(request.Get("isCompressed"), out var compress);
                importParameters["Compress"] = (compress || importParameters["FileType"] == "pacm").ToString(CultureInfo.InvariantCulture);
                importParameters["FileName"] = $"Import.{importParameters["FileType"]}";
            }

            var matchByColumns = request.Get("matchByColumns");
            // matchByColumns is passed on even when empty, whereas connection below is passed only
            // when non-empty.
            if (matchByColumns != null)
                importParameters["MatchByColumns"] = matchByColumns;
            
            var connection = request.Get("connection");
            if (!string.IsNullOrEmpty(connection))
                importParameters["Connection"] = connection;

            errorMessage = null;
            return true;
        }
    }
}
