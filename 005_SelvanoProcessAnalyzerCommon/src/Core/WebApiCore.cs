using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;
using Selvano.Utils.Calc;
using System.Threading;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Integration;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.ProcessAnalyzer.Common.Session;
using Functions = Selvano.Utils.Functions;
using ViewFilterType = Selvano.ProcessAnalyzer.Common.Analysis.ViewFilterType;
using ServiceReference = Selvano.ProcessAnalyzer.Service.Client.ServiceReference;

namespace Selvano.ProcessAnalyzer.Common.Core
{
    /// <summary>
    /// Core class for processing Web API requests
    /// </summary>
    public class WebApiCore : WebServiceCore
    {
        /// <summary>
        /// Set once in the constructor and never changed. A non-empty value is what makes
        /// IsFunctional true.
        /// </summary>
        private HttpClient _client;
        private readonly string _token;

        /// <summary>
        /// Always ends with "/" when a service URL was given, so request paths such as "token" or
        /// "api/models" are appended without a separator.
        /// </summary>
        public string BaseUrl { get; private set; }

        /// <summary>
        /// Class for Web API exceptions
        /// </summary>
        public class WebApiCoreException : Exception
        {
            /// <summary>
            /// Carries the server's exception type name when known, e.g.
            /// "System.Data.SqlClient.SqlException". Otherwise it is null.
            /// </summary>
            public string ExceptionType;

            public WebApiCoreException(string message, string exceptionType = null) : base(message)
            {
                ExceptionType = exceptionType;
            }
        }


        /// <summary>
        /// Checks if the core has been properly initialized
        /// </summary>
        public override bool IsFunctional => !string.IsNullOrEmpty(_token);


        /// <summary>
        /// Get current user id from the service
        /// </summary>
        /// <returns>User id</returns>
        protected override int GetCurrentUserId()
        {
            // Returns 0 instead of calling the server when no sign-in has happened.
            if (!IsFunctional)
            {
                return 0;
            }

            return TopLevelServiceCallWrapper<int>(null, delegate
            {
                // The server evaluates the expression and returns the id as text, which is then
                // converted to an integer.
                return Convert.ToInt32(EvaluateExpression(null, CalculationContextType.Normal, "CurrentUser.Id"));
            });
        }

        /// <summary>
        /// Sets the base url of the service. If only the server address is given, the default application path is appended.
        /// </summary>
        /// <param name="url">Service url</param>
        private void SetBaseUrl(string url)
        {
            BaseUrl = url;
            // A null or empty URL is kept as it is, so requests go to bare relative paths.
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            if (!BaseUrl.EndsWith("/"))
            {
                BaseUrl += "/";
            }

            var uri = new Uri(BaseUrl);
            if (uri.LocalPath == "/")
            {
                BaseUrl += "qprpa/";
            }
        }
        
        /// <summary>
        /// Web API core constructor.
        /// </summary>
        /// <param name="settings">Web API core parameters</param>
        /// <param name="activationManager">Session manager providing user authentication credentials</param>
        public WebApiCore(IDictionary<string, string> settings, IActivationManager activationManager = null, HttpClient client = null) : base(settings, activationManager)
        {
            // Set up REST connection
            if (client == null)
            {

                // Throws KeyNotFoundException if the settings have no "ServiceUrl" entry.
                SetBaseUrl(settings["ServiceUrl"]);
                _client = new HttpClient();
            }
            else
            {
                // A caller-supplied client is expected to carry its own BaseAddress, so request
                // paths stay relative.
                BaseUrl = "";
                _client = client;
            }
            // Removes the default HttpClient timeout, so long server operations such as script
            // runs and imports are not cut off on the client side.
            _client.Timeout = Timeout.InfiniteTimeSpan;
            // Password grant request. The credentials come from Parameters filled by the base
            // constructor, not directly from the settings argument.
            var content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("grant_type", "password"),
                new KeyValuePair<string, string>("username", Parameters["LogOnName"]),
                new KeyValuePair<string, string>("password", Parameters["Password"])
            });

            // Blocks on .Result, so the constructor waits synchronously for the sign-in.
            var response = _client.PostAsync(BaseUrl + "token", content).Result;


            if (!response.IsSuccessStatusCode)
            {
                try
                {
                    // Handles both error shapes: a wrapped { Exception: {...} } body and a
                    // token-endpoint { error, error_description } body.
                    dynamic result = JObject.Parse(response.Content.ReadAsStringAsync().Result);

                    throw new WebApiCoreException(string.Format(
                        "Web API core was not able to connect to server at {0}. Exception: Type: {1}; Message: {2}.",
                        BaseUrl, result.Exception?.ExceptionType ?? result.error, result.Exception?.ExceptionMessage ?? result.error_description));
                }
                catch (Exception exp) when (!(exp is WebApiCoreException))
                {
                    throw new WebApiCoreException(String.Format("Web API core was not able to connect to server at {0}. Parsing fails '{1}'. Content: {2}.", BaseUrl, exp.Message, response.Content.ReadAsStringAsync().Result));
                }
            }

            dynamic body = JObject.Parse(response.Content.ReadAsStringAsync().Result);
            // Every later request uses this bearer token through the client's default headers.
            _token = (string)body.access_token;
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            Parameters["ModelCompatibilityVersion"] = ModelCompatibilityVersion.ToString();

            var sat = (string)body.serviceActivationType;
            // If the value is missing or unknown, TryParse leaves the default enum value, and that
            // value is passed on.
            Enum.TryParse(sat, out ActivationType serviceActivationType);
            SetServiceActivationType(serviceActivationType);
        }

        /// <summary>
        /// Web API core constructor.
        /// </summary>
        /// <param name="client">Initialized HttpClient object</param>
        /// <param name="settings">Web API core parameters</param>
        /// <param name="activationManager">Session manager providing user authentication credentials</param>
        public WebApiCore(HttpClient client, IDictionary<string, string> settings, IActivationManager activationManager = null) : base(settings, activationManager)
        {
            settings.TryGetValue("ServiceUrl", out var url);

            SetBaseUrl(url ?? "");
            
            _client = client;
            // Fixed placeholder that only makes IsFunctional true. No sign-in is done and no
            // Authorization header is set, so requests carry whatever headers the given client
            // already has.
            _token = "isfunctional";
            Parameters["ModelCompatibilityVersion"] = ModelCompatibilityVersion.ToString();
        }

        /// <summary>
        /// Ensures that the Provider object destructor gets executed to release unmanaged resources 
        /// </summary>
        ~WebApiCore()
        {
            // On the finalizer path, disposing is false, so no sign-out request is sent and the
            // client is not touched.
            Dispose(false);
        }

        /// <summary>
        /// Disposes WebApiCore resources, deletes temporary files
        /// </summary>
        /// <param name="disposing">True if called by Dispose method</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Log out from service
                Functions.SafeActionWrapper(delegate
                {
                    _client.PostAsync(BaseUrl + "api/signout", null).Wait();
                    _client.Dispose();
                    // Cleared so the instance does not keep referring to a disposed client.
                    _client = null;
                });
            }
        }

        /// <summary>
        /// Send a POST method to a service and handle the response
        /// </summary>
        /// <param name="requestPath">Request path including query parameters formatted as "path" or "path?par1=val1&par2=val2"</param>
        /// <param name="jsonContent">
        /// JSON token containing the request content. 
        /// JToken.Type = JTokenType.Object is used to pass a single object, JTokenTyoe.Array is reserved for passing arrays of objects directly.
        /// </param>
        /// <param name="validateResponse">Flag indicating if the response should be validated for success.
        /// If false, the response will always be returned even in the case of failure calling. Default on is true.</param>
        /// <returns>Response object</returns>
        private HttpResponseMessage Post(string requestPath, JToken jsonContent, bool validateResponse = true)
        {
            // The whole token is serialized as the body. An object or an array is sent as it is.
            var content = new StringContent(jsonContent.ToString(), Encoding.UTF8, "application/json");
            var response = _client.PostAsync(BaseUrl + requestPath, content).Result;

            // With validateResponse false, the caller gets the failed response and must inspect it
            // itself.
            if (validateResponse && !response.IsSuccessStatusCode)
            {
                OnFailedRequest(response);
            }

            return response;
        }

        /// <summary>
        /// Send a PUT method to a service and handle the response
        /// </summary>
        /// <param name="requestPath">Request path including query parameters formatted as "path" or "path?par1=val1&par2=val2"</param>
        /// <param name="jsonContent">
        /// JSON token containing the request content. 
        /// JToken.Type = JTokenType.Object is used to pass a single object, JTokenTyoe.Array is reserved for passing arrays of objects directly.
        /// </param>
        /// <param name="validateResponse">Flag indicating if the response should be validated for success.
        /// If false, the response will always be returned even in the case of failure calling. Default on is true.</param>
        /// <returns>Response object</returns>
        private HttpResponseMessage Put(string requestPath, JToken jsonContent, bool validateResponse = true)
        {
            var content = new StringContent(jsonContent.ToString(), Encoding.UTF8, "application/json");
            var response = _client.PutAsync(BaseUrl + requestPath, content).Result;

            if (validateResponse && !response.IsSuccessStatusCode)
            {
                OnFailedRequest(response);
            }

            return response;
        }

        /// <summary>
        /// Send a DELETE method to a service and handle the response
        /// </summary>
        /// <param name="requestPath">Request path including query parameters formatted as "path" or "path?par1=val1&par2=val2"</param>
        /// <param name="jsonContent">
        /// JSON token containing the request content. 
        /// JToken.Type = JTokenType.Object is used to pass a single object, JTokenTyoe.Array is reserved for passing arrays of objects directly.
        /// </param>
        /// <param name="validateResponse">Flag indicating if the response should be validated for success.
        /// If false, the response will always be returned even in the case of failure calling. Default on is true.</param>
        private void Delete(string requestPath, JToken jsonContent, bool validateResponse = true)
        {
            var content = new StringContent(jsonContent.ToString(), Encoding.UTF8, "application/json");
            // HttpClient has no DeleteAsync overload that takes a body, so the request message is
            // built by hand to carry JSON content.
            var request = new HttpRequestMessage(HttpMethod.Delete, BaseUrl + requestPath) { Content = content };
            var response = _client.SendAsync(request).Result;

            if (validateResponse && !response.IsSuccessStatusCode)
            {
                OnFailedRequest(response);
            }
        }

        /// <summary>
        /// Send a GET method to a service request and handle the response
        /// </summary>
        /// <param name="requestPath">Request path including query parameters formatted as "path" or "path?par1=val1&par2=val2"</param>
        /// <param name="validateResponse">Flag indicating if the response should be validated for success.
        /// If false, the response will always be returned even in the case of failure calling. Default on is true.</param>
        /// <returns>Response object</returns>
        private HttpResponseMessage Get(string requestPath, bool validateResponse = true)
        {
            var response = _client.GetAsync(BaseUrl + requestPath).Result;

            if (validateResponse && !response.IsSuccessStatusCode)
            {
                OnFailedRequest(response);
            }

            return response;
        }

        /// <summary>
        /// Handles the request failing
        /// </summary>
        /// <param name="response">Response object</param>
        private void OnFailedRequest(HttpResponseMessage response)
        {
            // Called only for non-success responses. Every branch below ends in an exception, so
            // callers never continue after this call.
            var responseString = response.Content.ReadAsStringAsync().Result;
            var request = response.RequestMessage;

            try
            {
                // A body that is not JSON raises JsonReaderException, which is logged and rethrown
                // below.
                dynamic result = JObject.Parse(responseString);

                var exception = result.Exception;
                // The dynamic access yields null when "Exception" is absent, so message and
                // exceptionType become null and the generic exception at the end is thrown.
                var message = (string) exception?.Message;

                // Some server errors put the text in ExceptionMessage instead of Message.
                if (string.IsNullOrEmpty(message))
                    message = (string) exception?.ExceptionMessage;

                var exceptionType = (string) exception?.ExceptionType;

                switch (exceptionType)
                {
                    // Use same exceptions as with the DB data layer
                    case "IncompatibleClientVersion":
                        // The server gives no version here. The exception is built as requiring
                        // the next version after this client's ModelCompatibilityVersion.
                        throw IncompatibleClientVersion.MakeForModelCompatibility(ModelCompatibilityVersion, ModelCompatibilityVersion + 1);
                    case "TimeOutException":
                        // Expects Details.OperationId in the body. The dynamic access throws at
                        // runtime if Details is missing.
                        throw TimeOutException.Make((string) exception.Details.OperationId);
                    case "UnauthorizedAccess":
                        throw UnauthorizedAccess.Make(message);
                    case "UnsupportedOperation":
                        string unsupportedOperationDetail = (string)exception.Details?.Message;
                        // Details.Message takes precedence over the top-level message when
                        // present.
                        throw UnsupportedOperation.Make(String.IsNullOrEmpty(unsupportedOperationDetail) ? message : unsupportedOperationDetail);
                    case "UserInputErrorOperation":
                            throw UserInputErrorOperation.Make(message);
                    case "OperationAborted":
                        throw OperationAborted.Make("Operation was cancelled by a user.");
                    case "CalculationError":
                        throw CalculationError.Make(message);
                    case "Newtonsoft.Json.JsonSerializationException":
                        throw new JsonSerializationException(message);
                    case "System.ApplicationException":
                        throw new ApplicationException(message);
                    case "System.FormatException":
                        throw new FormatException(message);

                    case "System.AggregateException":
                        ParseAggregationException((JObject)exception, message);
                        // Not reached, because ParseAggregationException always throws.
                        return;

                    case "Selvano.Utils.Calc.CalculationException":
                        throw new Selvano.Utils.Calc.CalculationException((JObject)exception);
                    case "Selvano.Utils.Calc.ParseException":
                        throw new Selvano.Utils.Calc.ParseException((JObject)exception);

                    // Both Forbidden and NotFound are reported as UnauthorizedAccess with the
                    // server message.
                    case "Forbidden":
                        throw UnauthorizedAccess.Make(message);
                    case "NotFound":
                        throw UnauthorizedAccess.Make(message);

                    case "System.Data.SqlClient.SqlException":
                        throw new WebApiCoreException($"System.Data.SqlClient.SqlException: {message}", "System.Data.SqlClient.SqlException");
                }

                throw new WebApiCoreException(string.Format("{0} ({1}) method failed at {2}. Exception: Type: {3}; Message: {4}.", request.RequestUri, request.Method, BaseUrl, exceptionType, message ?? "<undefined>"));
            }
            catch (JsonReaderException readerException)
            {
                Log.WriteLogEntry(string.Format("Malformed response returned by request {0}:{1}{2}", request.RequestUri, Environment.NewLine, responseString), ErrorCode.MalformedResponse);
                Log.WriteLogEntryForException(readerException, ErrorCode.MalformedResponse);
                throw;
            }
        }

        /// <summary>
        /// Deserializes aggregate exception into an actual exception and throws it.
        /// </summary>
        /// <param name="exception">The aggregate exception</param>
        /// <param name="message">Message used if the inner exception cannot be read</param>
        private static void ParseAggregationException(JObject exception, string message)
        {
            // Always throws. Only the first inner exception is used, and any further ones are
            // ignored.
            var innerExceptions = exception["InnerExceptions"];
            if (innerExceptions == null || innerExceptions.Type != JTokenType.Array)
            {
                throw CalculationError.Make(message);
            }

            var array = (JArray)innerExceptions;

            if (array.Count <= 0)
            {
                throw CalculationError.Make(message);
            }

            var firstItem = array.First();

            if (firstItem == null || firstItem.Type != JTokenType.Object)
            {
                throw CalculationError.Make(message);
            }

            var innerException = (JObject)firstItem;
            string innerMessage = (string)innerException["Message"];

            /* 
             * Sometimes the aggregate exception does not have the Message propery for the inner exception
             * In this case we use the ExceptionMessage.
             */
            if (string.IsNullOrEmpty(innerMessage))
            {
                innerMessage = (string)innerException["ExceptionMessage"];
            }

            // The inner JSON is also passed as a CalculationException, so the caller keeps the
            // server-side details.
            throw CalculationError.Make(innerMessage, new Selvano.Utils.Calc.CalculationException((JObject)firstItem));
        }

        protected override void CheckIsFunctional()
        {
            if (!IsFunctional)
            {
                throw new WebApiCoreException(string.Format("Web API core is not connected to server at {0}.", BaseUrl));
            }
        }

        #region Services

        protected override T ServiceCallWrapper<T>(Func<Dictionary<string, string>, T> func,
            IDictionary<string, string> parameters, string methodName)
        {
            // A new copy of the parameters gets its own "RequestId" (32 hex digits, no dashes) per
            // call. The caller's dictionary is not modified.
            return PerformanceLogGenerationWrapper(delegate
            {
                var requestId = Guid.NewGuid().ToString("N");
                var safeParameters = Functions.GetSafeParameters(parameters);
                safeParameters["RequestId"] = requestId;

                return func(safeParameters);
            }, methodName);
        }

        #endregion

        #region Projects, Models

        /// <summary>
        /// Gets project name based on projectId
        /// </summary>
        /// <param name="projectId">The project id</param>
        /// <returns></returns>
        public override string GetProjectNameByProjectId(long projectId)
        {
            // Fetches all projects and filters them on the client. Returns null when the id is
            // unknown.
            return GetProjects(new[] { projectId }).FirstOrDefault()?.Name;
        }

        /// <summary>
        /// Gets model name based on modelId
        /// </summary>
        /// <param name="modelId">The model id</param>
        /// <returns></returns>
        public override string GetModelNameByModelId(long modelId)
        {
            return GetModels(new[] { modelId }).FirstOrDefault()?.Name;
        }

        /// <summary>
        /// Return analysis ids for a given view.
        /// In Web API core, the analyzer model id is no longer correct, so it must be obtained through a REST API
        /// </summary>
        /// <param name="filterId">Id of the filter to use. Default (GLOBAL) view is used if no viewId given.</param>
        /// <param name="reloadModelIfNeeded">Reload analyzer model if model has changed (currently ignored for ServiceCore)</param>
        /// <returns>ModelViewId object</returns>
        public override ModelViewId GetIdsByFilterId(long filterId, bool reloadModelIfNeeded = true)
        {
            // The expression asks the server for a JSON object { "modelId": ..., "projectId": ...
            // } for the filter. reloadModelIfNeeded is not used.
            dynamic result = JObject.Parse(EvaluateExpression(null, CalculationContextType.Normal, string.Format("ModelByFilterId({0}).#{{\"modelId\": Id, \"projectId\": ProjectId}}", filterId)));

            // Throws at runtime if the server returns no model for the filter, because the casts
            // need both ids.
            return new ModelViewId((long)result.projectId, (long)result.modelId, filterId);
        }

        /// <summary>
        /// Return projectId for model. Returns empty if model not found.
        /// </summary>
        /// <param name="modelId">The model id</param>
        /// <param name="reloadModelIfNeeded">Flag indicating if the model should be reloaded if the model data has been changed</param>
        /// <returns>Project id</returns>
        public override long? GetProjectIdByModelId(long modelId, bool reloadModelIfNeeded = true)
        {
            // Returns null when no model with that id is visible to the user.
            return GetModels(new[] { modelId }).FirstOrDefault()?.ProjectId;
        }

        /// <summary>
        /// Clears from cache all data related to given project
        /// </summary>
        /// <param name="projectId">Project id</param>
        public override void ClearProjectCache(long projectId)
        {
        }

        /// <summary>
        /// Clears from cache all data related to given model
        /// </summary>
        /// <param name="modelId">Model id</param>
        public override void ClearModelCache(long modelId)
        {
        }
        #endregion

        #region Staging

        /// <summary>
        /// Sets a database connection to core
        /// </summary>
        /// <param name="clientType">The type of client</param>
        /// <param name="sessionManager">The sessionmanager</param>
        /// <param name="message"></param>
        public override string InitializeConnection(string clientType, ISessionManager sessionManager, out string message)
        {
            // No database connection is opened. Only the session manager is stored, and an empty
            // result with a null message is returned.
            SessionManager = sessionManager;
            message = null;
            return "";
        }

        /// <summary>
        /// Executes a script
        /// </summary>
        public Script.ScriptResult RunScriptSimple(long id, IDictionary<string, string> parameters)
        {
            // Runs the script synchronously on the server. The parameters are sent as an array of
            // { Key, Value } pairs.
            return TopLevelServiceCallWrapper<Script.ScriptResult>(parameters, delegate (Dictionary<string, string> p)
            {
                var jsonContent = JArray.FromObject(p.Select(parameter => new Script.ScriptParameter() { Key = parameter.Key, Value = parameter.Value }).ToList());
                // Validation is off, so a ClientSideExecution error can be recognized before the
                // general error mapping.
                var response = Post($"api/scripts/runsync/{id}", jsonContent, false);

                dynamic result;

                if (!response.IsSuccessStatusCode)
                {
                    result = Newtonsoft.Json.Linq.JObject.Parse(response.Content.ReadAsStringAsync().Result);
                    // Assumes the error body has an Exception object. Other failures go to
                    // OnFailedRequest, which throws.
                    if ((string)result.Exception.ExceptionType == "ClientSideExecution")
                    {
                        var details = result.Exception.Details;
                        string operationId = (string)details.OperationId;
                        // The operation type tells whether the client must do a web service call
                        // or an import before the script can continue.
                        ClientSideOperationType clientSideOperationType = (ClientSideOperationType)details.OperationType;
                        var op = (JObject)details.Parameters;
                        var dict = op.ToObject<Dictionary<string, string>>();

                        if (clientSideOperationType == ClientSideOperationType.WebServiceCall)
                        {
                            throw ClientSideExecution.MakeWebSericeCall(operationId, dict);
                        }

                        // For imports, the server's SapWhereClauseSelect array is passed on as the
                        // list of prefetched tables.
                        var listOfPrefetchedTables =
                            ((JArray)details.SapWhereClauseSelect).ToObject<List<string>>();
                        throw ClientSideExecution.MakeImport(operationId, listOfPrefetchedTables, dict);
                    }
                    OnFailedRequest(response);
                }

                // Reached only on success, because every failure path above throws.
                result = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                return new Script.ScriptResult(this, result);
            }, $"{nameof(RunScriptSimple)} {id}");
        }

        /// <summary>
        /// Import serialized data table from IO stream to database
        /// </summary>
        public override EtlReportIdContainer ImportFromStream(Stream iStream, IDictionary<string, string> origParameters)
        {
            return TopLevelServiceCallWrapper<EtlReportIdContainer>(origParameters, delegate (Dictionary<string, string> parameters)
            {
                // Only the project or table ids are carried. The second part of the container is
                // always null here.
                return new EtlReportIdContainer(ImportStream(iStream, parameters), null);
            });
        }

        /// <summary>
        /// Sends the parameters followed by the data stream to the import service
        /// </summary>
        /// <param name="stream">Source stream</param>
        /// <param name="parameters">Import parameters</param>
        /// <returns>Ids of the imported model or data table</returns>
        public ProjectIdContainer ImportStream(Stream stream, IDictionary<string, string> parameters)
        {
            // Works on a copy, so the caller's dictionary is not changed by the stream header.
            parameters = Functions.GetSafeParameters(parameters);
            var parameterStream = new MemoryStream();
            // Stream layout: a 4-byte parameter count, then each key and value as BinaryWriter
            // length-prefixed strings, then the raw data stream.
            using (var writer = new BinaryWriter(parameterStream))
            {
                writer.Write(parameters.Count);
                foreach (var parameter in parameters)
                {
                    // Checked up front because BinaryWriter.Write(string) rejects null. This gives
                    // a clearer error and stops before anything is sent.
                    if (parameter.Key == null)
                    {
                        throw UnsupportedOperation.Make("Parameter has no name.");
                    }
                    if (parameter.Value == null)
                    {
                        throw UnsupportedOperation.Make($"Parameter {parameter.Key} has no value.");
                    }
                    writer.Write(parameter.Key);
                    writer.Write(parameter.Value);
                }

                var multiStream = new MultiStream();
                multiStream.AddStream(parameterStream);
                // The parameter header must come before the data, because the server reads the
                // count and pairs first.
                multiStream.AddStream(stream);

                // Sent as a single streamed body without a content type.
                var content = new StreamContent(multiStream);
                var response = _client.PostAsync(BaseUrl + "api/importstream", content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    OnFailedRequest(response);
                }

                var result = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                // A "ModelId" in the response means a model was imported. Otherwise the result
                // describes a data table in a project.
                if (result.ContainsKey("ModelId"))
                {
                    return result.ToObject<ModelViewId>();
                }
                return result.ToObject<ProjectTableId>();
            }
        }

        /// <summary>
        /// Import serialized data table(s) to database
        /// </summary>
        /// <param name="streams">Source streams</param>
        /// <param name="parameters">Parameters</param>
        /// <returns>Ids of the last imported object, or null if nothing was imported</returns>
        protected override ProjectIdContainer Import(DisposableList<Stream> streams, IDictionary<string, string> parameters)
        {
            // Forces the serialized-table format, overwriting any FileType given by the caller.
            parameters["FileType"] = "simpledatatable";

            if (streams == null || streams.Count == 0)
            {
                // Append defaults to true. With nothing to append, no request is made and null is
                // returned.
                if (Functions.GetParameterValue(parameters, "Append", true, true))
                {
                    Log.WriteLogEntry("There is nothing to import.", ErrorCode.SerializedDataImportStarted);
                    return null;
                }

                // In non-append mode an empty table is still imported, so the target ends up
                // existing and empty.
                Log.WriteLogEntry("Importing an empty table.", ErrorCode.SerializedDataImportStarted);
                using (var emptyStream = new TemporaryFileStream("EmptyTableStream"))
                {
                    var compress = Functions.GetParameterValueAsBool(parameters, "Compress", Settings.Default.EnableImportCompressionByDefault);
                    // The chosen compression is written back before ImportStream, so the server
                    // reads the same setting used to serialize the empty table.
                    parameters["Compress"] = compress.ToString(CultureInfo.InvariantCulture);

                    new SimpleDataTable().Serialize(emptyStream, compress);
                    emptyStream.Position = 0;
                    return ImportStream(emptyStream, parameters);
                }
            }

            Log.WriteLogEntry(string.Format("Importing {0} serialized tables.", streams.Count), ErrorCode.SerializedDataImportStarted);
            // ImportMode defaults to 0 when absent.
            var importMode = (ImportMode)Functions.GetParameterValue(parameters, "ImportMode", 0, true);

            ProjectIdContainer importedIds = null;
            for (int i = 0; i < streams.Count; i++)
            {
                Log.WriteLogEntry(string.Format("Importing serialized table ({0}/{1}) from stream of length {2} bytes.", i + 1, streams.Count, streams[i].Length), ErrorCode.SerializedDataImportStarted);
                // Rewinds each stream, because it may have been written or read before.
                streams[i].Position = 0;
                importedIds = ImportStream(streams[i], parameters);

                // ImportStream throws on HTTP failure. This branch covers only a null result, and
                // it stops the remaining imports.
                if (importedIds == null)
                {
                    Log.WriteLogEntry(string.Format("Importing serialized table ({0}/{1}) failed.", i + 1, streams.Count), ErrorCode.MalformedResponse);
                    return null;
                }

                Log.WriteLogEntry(string.Format("Importing serialized table ({0}/{1}) completed in {2}.", i + 1, streams.Count, importMode), ErrorCode.SerializedDataImportFinished);

                // In table mode the first import may create the project. The following parts must
                // go into that same project and be appended rather than replace the table.
                if (importMode == ImportMode.Table)
                {
                    // If importing a single data table, we set the ProjectId and Append parameters to use 
                    // the same project requested by the first call.
                    if (!parameters.ContainsKey("ProjectId") || parameters["ProjectId"] == "0")
                    {
                        parameters["ProjectId"] = importedIds.ProjectId.ToString();
                    }
                    // Set after the first stream, so only the first part can replace existing
                    // data.
                    parameters["Append"] = true.ToString();
                }
            }

            return importedIds;
        }

        #endregion

        #region Users

        /// <summary>
        /// Gets information about users and/or groups
        /// </summary>
        /// <param name="userIds">If null all users are returned, else only given users</param>
        /// <param name="parameters">List of parameters that can contain the following:</param>
        /// <returns>User data</returns>
        public override IEnumerable<User> GetUsers(IEnumerable<int> userIds, IDictionary<string, string> parameters)
        {
            return TopLevelServiceCallWrapper<IEnumerable<User>>(parameters, delegate (Dictionary<string, string> p)
            {
                // GroupsOnly wins when both flags are given. With neither, the server is not asked
                // to filter on group status.
                var groupsOnly = Functions.GetNullableParameterValue<bool>(parameters, "GroupsOnly", null);
                var usersOnly = Functions.GetNullableParameterValue<bool>(parameters, "UsersOnly", null);
                bool? isGroup = groupsOnly ?? (usersOnly == true ? false : (bool?)null);

                var url = new StringBuilder("api/users");
                if (isGroup != null)
                {
                    // The bool is formatted as "True" or "False", e.g. "api/users?isGroup=True".
                    url.Append(string.Format("?isGroup={0}", isGroup));
                }

                var response = Get(url.ToString());
                if (!response.IsSuccessStatusCode)
                {
                    OnFailedRequest(response);
                }

                // Deferred query. It is enumerated once by the Where/ToList below.
                var result = JArray.Parse(response.Content.ReadAsStringAsync().Result).Select(User.CreateFromJson);
                List<User> users;

                if (userIds != null)
                {
                    var userIdsHashSet = new HashSet<int>(userIds);
                    // The filtering is done on the client. Ids not found on the server are simply
                    // missing from the result.
                    users = result.Where(user => userIdsHashSet.Contains(user.IdAsInteger)).ToList();
                }
                else
                {
                    users = result.ToList();
                }

                // Collect user group information
                foreach (var user in users)
                {
                    // One extra request per user. This call validates by default, so a failure
                    // throws.
                    var memberResponse = Get("api/users/memberships/" + user.Id);
                    var memberships = JArray.Parse(memberResponse.Content.ReadAsStringAsync().Result);

                    foreach (var membership in memberships)
                    {
                        long groupId = (long)membership["GroupId"];
                        string roleText = (string)membership["RoleName"];
                        // Role names are matched case-insensitively. An unknown name throws
                        // ArgumentException.
                        var role = (User.GroupRole)Enum.Parse(typeof(User.GroupRole), roleText, true);

                        // When the membership's group is the user itself, the user is a group and
                        // the entry lists one of its members. Otherwise it names a group the user
                        // belongs to.
                        if (groupId == user.IdAsInteger)
                        {
                            // Dictionary.Add throws if the same member id appears twice.
                            user.GroupMembers.Add((int)membership["MemberId"], (int)role);
                        }
                        else
                        {
                            user.InUserGroups.Add((int)membership["GroupId"], (int)role);
                        }
                    }
                }

                // Collect user roles
                if (Functions.GetParameterValueAsBool(parameters, "IncludeRoles"))
                {
                    foreach (var user in users)
                    {
                        var roleResponse = Get("api/users/roleassignments/" + user.Id);
                        var roles = JArray.Parse(roleResponse.Content.ReadAsStringAsync().Result);

                        user.Roles = roles.Select(User.ProjectRole.CreateFromJson).ToList();
                    }
                }


                return users.ToList();
            });
        }

        /// <summary>
        /// Adds or updates the user information. 
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="parameters">List of parameters that can contain the following:</param>
        /// <returns>User id</returns>
        public override int SetUser(User user, IDictionary<string, string> parameters = null)
        {
            return TopLevelServiceCallWrapper<int>(parameters, delegate (Dictionary<string, string> p)
            {
                // An empty or missing Password parameter is not sent, so the stored password stays
                // unchanged on update.
                var json = user.ToJson();

                // Set new password, empty password must be parsed as null
                var pw = Functions.GetParameterValue(parameters, "Password", (string)null);
                if (!string.IsNullOrEmpty(pw))
                {
                    json["Password"] = pw;
                }

                // Id 0 means a new user. The server answers the POST with the new id as plain
                // text.
                if (user.IdAsInteger == 0)
                {
                    var result = Post("api/users", json).Content.ReadAsStringAsync().Result;
                    user.Id = int.Parse(result);
                }
                else
                {
                    var result = Put("api/users", json).Content.ReadAsStringAsync().Result;
                }

                return user.IdAsInteger;
            });
        }

        /// <summary>
        /// Gets available roles in the database.
        /// </summary>
        /// <returns>Roles</returns>
        public override IEnumerable<Role> GetUserRoles(IDictionary<string, string> parameters)
        {
            return TopLevelServiceCallWrapper<List<Role>>(parameters, delegate (Dictionary<string, string> p)
            {
                var jsonResult = Get("api/users/roles").Content.ReadAsStringAsync().Result;
                return JArray.Parse(jsonResult).Select(Role.CreateFromJson).ToList();
            });
        }

        /// <summary>
        /// Adds / Removes users into groups
        /// </summary>
        public override void ModifyUserRelations(IDictionary<string, string> parameters)
        {
            TopLevelServiceCallWrapper<bool>(parameters, delegate (Dictionary<string, string> p)
            {
                // Handle role assignments
                var addRoles = Functions.GetParameterValue(parameters, "AddRoles", "");
                if (!string.IsNullOrEmpty(addRoles))
                {
                    // Expected format "a:b:c,d:e:f". Each comma-separated item becomes one long
                    // array. Non-numeric parts throw FormatException, and nothing further is sent.
                    var rolesEnumerable = addRoles.Split(',').Select(item => item.Split(':').Select(long.Parse).ToArray());
                    // Roles are added, then removed, then groups are added and removed, in that
                    // order. A failure part way leaves the earlier changes applied.
                    AddOrRemoveRoles(rolesEnumerable, true);
                }

                var removeRoles = Functions.GetParameterValue(parameters, "RemoveRoles", "");
                if (!string.IsNullOrEmpty(removeRoles))
                {
                    var rolesEnumerable = removeRoles.Split(',').Select(item => item.Split(':').Select(long.Parse).ToArray());
                    AddOrRemoveRoles(rolesEnumerable, false);
                }

                // Handle group assignments
                var addGroups = Functions.GetParameterValue(parameters, "AddGroups", "");
                if (!string.IsNullOrEmpty(addGroups))
                {
                    var groupsEnumerable = addGroups.Split(',').Select(item => item.Split(':').Select(long.Parse).ToArray());
                    AddOrRemoveGroups(groupsEnumerable, true);
                }

                var removeGroups = Functions.GetParameterValue(parameters, "RemoveGroups", "");
                if (!string.IsNullOrEmpty(removeGroups))
                {
                    var groupsEnumerable = removeGroups.Split(',').Select(item => item.Split(':').Select(long.Parse).ToArray());
                    AddOrRemoveGroups(groupsEnumerable, false);
                }

                return true;
            });
        }

        /// <summary>
        /// Adds or removes user roles to groups
        /// </summary>
        /// <param name="rolesEnumerable">List of roles where each role is <projectRoleId, userOrGroupId, roleId></param>
        /// <param name="addRole">True if role assignment should be added, otherwise removed</param>
        private void AddOrRemoveRoles(IEnumerable<long[]> rolesEnumerable, bool addRole)
        {
            // Materialized once, so the parsing LINQ query is not re-run.
            var roles = rolesEnumerable as List<long[]> ?? rolesEnumerable.ToList();

            foreach (var roleData in roles)
            {
                // Each entry needs at least three numbers: Id, ProjectId, RoleId. A shorter entry
                // throws IndexOutOfRangeException.
                var id = roleData[0];
                var projectId = roleData[1];
                var roleId = roleData[2];

                var jsonContent = new JObject { { "Id", id }, { "ProjectId", projectId }, { "RoleId", roleId } };

                if (addRole)
                {
                    Put("api/users/roleassignments", jsonContent);
                }
                else
                {
                    Delete("api/users/roleassignments", jsonContent);
                }


            }
        }

        /// <summary>
        /// Adds or removes groups to users
        /// </summary>
        /// <param name="groupsEnumerable">List of groups where each group is <memberId, groupId>. Group can also be <memberId, groupId, memberRole>.</param>
        /// <param name="addGroup">True if group should be added, otherwise removed</param>
        private void AddOrRemoveGroups(IEnumerable<long[]> groupsEnumerable, bool addGroup)
        {
            var groups = groupsEnumerable as List<long[]> ?? groupsEnumerable.ToList();

            foreach (var groupData in groups)
            {
                var memberId = groupData[0];
                var groupId = groupData[1];
                // The optional third number is cast to the group role. Without it, the role is
                // Member. For example "5:9" adds member 5 to group 9 as Member.
                var memberRole = groupData.Length > 2 ? (User.GroupRole)groupData[2] : User.GroupRole.Member;

                var jsonContent = new JObject
                {
                    {"GroupId", groupId}, 
                    {"MemberId", memberId}, 
                    {"RoleName", memberRole.ToString()}
                };

                if (addGroup)
                {
                    Put("api/users/memberships", jsonContent);
                }
                else
                {
                    Delete("api/users/memberships", jsonContent);
                }
            }
        }

        #endregion

        #region Data too big to transfer with ODBC

        /// <summary>
        /// Return some part of analysis data
        /// </summary>
        /// <param name="parameters">Analysis parameters
        /// If "analysisType" is not defined, it is assumed to be Default (i.e. full Profiling analysis)</param>
        /// <returns>Analyzed data set</returns>
        public override GenericAnalysis GetAnalysis(IDictionary<string, string> parameters)
        {
            return TopLevelServiceCallWrapper<GenericAnalysis>(parameters, delegate (Dictionary<string, string> p)
            {
                // The analysis type and ids come from the wrapped parameter copy, not from the
                // caller's dictionary.
                var settings = AnalysisSettings.Factory.CreateFrom(p);
                
                var queryParams = GetIdUrlParameters(settings.ModelViewId);

                var jsonContent = JObject.FromObject(settings);

                // Example path: "api/analysis/Profiling?modelId=5&filterId=7".
                var response = Post(String.Format("api/analysis/{0}?{1}", settings.AnalysisType, queryParams), jsonContent);

                var jsonResult = response.Content.ReadAsStringAsync().Result;

                var type = GetServiceAnalysisType(settings);
                // The result type depends on the analysis type and ForceAnalysisResultType. See
                // GetServiceAnalysisType.
                var result = (ServiceReference.GenericAnalysis)JsonConvert.DeserializeObject(jsonResult, type);

                return GenericAnalysis.CreateFromServiceObject(this, result);
            });
        }

        #endregion
        #region Models, Filters

        /// <summary>
        /// Gets models without any other objects linked to model.
        /// </summary>
        /// <param name="modelIds">The model ids. If null, all models are returned.</param>
        /// <param name="parameters">Name-value pair containing parameters</param>
        /// <returns>List of models. If modelIds is not null, all listed modelIds must be in result set. If it is null,  
        /// all selected models must be in result set.</returns>
        public override IEnumerable<Model> GetModels(IEnumerable<long> modelIds = null, IDictionary<string, string> parameters = null)
        {
            return TopLevelServiceCallWrapper<List<Model>>(parameters, delegate(Dictionary<string, string> p)
            {
                // Always fetches every model, then filters on the client by "id".
                var response = Get("api/models");
                var jsonResult = response.Content.ReadAsStringAsync().Result;
                var modelsArray = JArray.Parse(jsonResult);
                
                HashSet<long> modelIdsHashSet = null;
                if (modelIds != null)
                {
                    modelIdsHashSet = new HashSet<long>(modelIds);
                }

                // Unknown ids are silently left out. A null modelIds returns every model.
                var models = modelsArray.Where(modelJson => (modelIdsHashSet == null || modelIdsHashSet.Contains((long)modelJson["id"]))).Select(Model.CreateFromJson).ToList();
                

                foreach (var model in models)
                {
                    // One extra request per model to attach its filters.
                    var viewsResponse = Get(string.Format("api/filters?modelId={0}", model.Id));
                    var jsonViews = viewsResponse.Content.ReadAsStringAsync().Result;
                    var viewsArray = JArray.Parse(jsonViews);
                    model.Views = viewsArray.Select(View.CreateFromJson).ToList();
                }

                return models;
                
            });
        }

        public override void SetModel(Model model, IDictionary<string, string> parameters)
        {
            TopLevelServiceCallWrapper<bool>(parameters, delegate(Dictionary<string, string> p)
            {
                // A model without a project first gets a new project named after the model. This
                // happens before ToJson, so the serialized model is built after ProjectId is set.
                if (model.ProjectId == 0)
                {
                    var projectJson = new JObject {{"id", 0}, {"projectId", 0}, {"identifier", model.Name}};
                    var projectResoponse = Post("api/projects", projectJson);
                    var jsonProjectResult = projectResoponse.Content.ReadAsStringAsync().Result;
                    var projectObj = JObject.Parse(jsonProjectResult);
                    model.ProjectId = Convert.ToInt64(projectObj["id"]);
                }

                var json = model.ToJson();

                if (model.Id == 0)
                {
                    var response = Post("api/models", json);
                    var jsonResult = response.Content.ReadAsStringAsync().Result;
                    var modelObj = JObject.Parse(jsonResult);
                    // Both Id and ModelId take the id assigned by the server.
                    model.ModelId = model.Id = Convert.ToInt64(modelObj["id"]);
                }
                else
                {
                    Put(string.Format("api/models/{0}", model.Id), json);
                }

                return true;
            });
        }

        /// <summary>
        /// Gets user permissions to given projects.
        /// </summary>
        /// <param name="userId">User id</param>
        /// <param name="projectIds">List of projectIds</param>
        /// <returns>Dictionary of ProjectIds as keys and user's permissions to those projects as Values</returns>
        public override IDictionary<long, HashSet<PermissionType>> GetPermissionsForUser(int userId, IEnumerable<long> projectIds)
        {
            var projectPermissions = new Dictionary<long, HashSet<PermissionType>>();
            // Used as a prefix for both global and per-project expressions.
            var permissionsExpression = string.Format("First(Users.Where(Id == {0}))", userId);

            foreach (var projectId in projectIds)
            {
                // Project id 0 stands for the user's global permissions.
                if (projectId == 0)
                {
                    // Handle global permissions,  with projectId parameter 0 returning the global permissions
                    var jsonResult = EvaluateExpression(null, CalculationContextType.Normal, permissionsExpression + ".GlobalPermissions");
                    
                    CollectUserPermissions(0, jsonResult, projectPermissions);
                }
                else
                {
                    // Handle permissions per Project
                    var jsonPermissions = EvaluateExpression(null, CalculationContextType.Normal, 
                        string.Format("let project = First(Projects.Where(Id == {0})); if (project != _empty) {1}.EffectivePermissionsFor(project); else [];", projectId, permissionsExpression));
                    
                    CollectUserPermissions(projectId, jsonPermissions, projectPermissions);
                }
            }

            return projectPermissions;
        }

        /// <summary>
        /// Adds an entry only when at least one permission exists. A repeated project id with
        /// permissions makes Dictionary.Add throw ArgumentException.
        /// </summary>
        private static void CollectUserPermissions(long projectId, string input, IDictionary<long, HashSet<PermissionType>> result)
        {
            dynamic permissions = JArray.Parse(input);
            var permissionTypes = new HashSet<PermissionType>();
            foreach (string permissionString in permissions)
            {
                // Names are matched case-sensitively. An unknown name throws ArgumentException.
                var permissionType = (PermissionType)Enum.Parse(typeof(PermissionType), permissionString);
                permissionTypes.Add(permissionType);
            }

            if (permissionTypes.Count > 0)
            {
                result.Add(projectId, permissionTypes);
            }
        }

        #endregion

        #region Projects, Filters

        /// <summary>
        /// Gets projects with priveleges 
        /// </summary>
        /// <param name="projectIds">List of project ids</param>
        /// <param name="parameters">Name-value pair containing parameters</param>
        /// <returns></returns>
        public override IEnumerable<Project> GetProjects(IEnumerable<long> projectIds = null, IDictionary<string, string> parameters = null)
        {
            return TopLevelServiceCallWrapper<List<Project>>(parameters, delegate (Dictionary<string, string> p)
            {
                var response = Get("api/projects");
                var jsonResult = response.Content.ReadAsStringAsync().Result;
                var projectsArray = JArray.Parse(jsonResult);

                HashSet<long> projectIdsHashSet = null;
                if (projectIds != null)
                {
                    projectIdsHashSet = new HashSet<long>(projectIds);
                }

                // Filters on the client by "id". Ids not found are left out, and null returns all
                // projects.
                var projects = projectsArray.Where(projectJson => (projectIdsHashSet == null || projectIdsHashSet.Contains((long)projectJson["id"]))).Select(Project.CreateFromJson).ToList();


                return projects;

            });
        }
        
        /// <summary>
        /// Add or update projects
        /// </summary>
        /// <param name="project">project to modify</param>
        /// <param name="parameters">Name-value pair containing parameters</param>
        /// 
        public override void SetProject(Project project, IDictionary<string, string> parameters)
        {
            TopLevelServiceCallWrapper<bool>(parameters, delegate (Dictionary<string, string> p)
            {
                var json = project.ToJson();

                // Id 0 creates the project, and the id assigned by the server is written back to
                // both Id and ProjectId.
                if (project.Id == 0)
                {
                    var response = Post("api/projects", json);
                    var jsonResult = response.Content.ReadAsStringAsync().Result;

                    var projectObj = JObject.Parse(jsonResult);
                    project.Id = project.ProjectId = Convert.ToInt64(projectObj["id"]);
                }
                else
                {
                    Put(string.Format("api/projects/{0}", project.Id), json);
                }

                return true;
            });
        }

        public string EvaluateExpression(ModelViewId ids, CalculationContextType contextType, string expression, string calcSessionName = null)
        {
            return TopLevelServiceCallWrapper(null, delegate (Dictionary<string, string> p)
            {
                // A null session name is still sent, as a JSON null.
                var request = new JObject { { "contextType", contextType.ToString() }, { "expression", expression }, { "sessionName", calcSessionName } };
                // Model and filter ids are added only when known, so a null ids evaluates without
                // model context.
                if (ids?.ModelId != null)
                {
                    request["modelId"] =ids.ModelId.Value;
                }
                if (ids?.ViewId != null)
                {
                    request["filterId"] = ids.ViewId.Value;
                }
                var response = Post("api/expression", request);

                var jsonResult = response.Content.ReadAsStringAsync().Result;

                // Returns the raw JSON text. Callers parse it themselves.
                return jsonResult;
            });
        }

        /// <summary>
        /// Gets event attribute types
        /// </summary>
        /// <param name="ids">ModelId and optionally ViewId to get the Model object to attach to Attribute</param>
        /// <param name="parameters">Parameters of the request</param>
        /// <returns>Attribute types</returns>
        public override IEnumerable<AttributeType> GetAttributeTypes(ModelViewId ids, IDictionary<string, string> parameters)
        {
            // VisibleAttributesOnly defaults to true, which uses the Visualization context.
            var visibleOnly = Functions.GetParameterValueAsBool(parameters, "VisibleAttributesOnly", true)
                ? CalculationContextType.Visualization
                : CalculationContextType.AllAttributes;

            // Event and case attributes are returned in one array. The "type" field tells them
            // apart.
            var jsonResult = EvaluateExpression(ids, visibleOnly, "Concat(EventAttributes.#{\"id\": Id, \"type\": \"event\", \"name\": Name, \"dataType\": DataType, \"valueOrigin\": ValueOrigin, \"calculationExpression\": CalculationExpression}, CaseAttributes.#{\"id\": Id, \"type\": \"case\", \"name\": Name, \"dataType\": DataType, \"valueOrigin\": ValueOrigin, \"calculationExpression\": CalculationExpression})");
            
            return JArray.Parse(jsonResult).Select(at => AttributeType.CreateFromJson(at, ids.SafeModelId)).ToList();
        }

        /// <summary>
        /// Gets activity types with statistics.
        /// </summary>
        /// <param name="ids">Ids</param>
        /// <param name="parameters">Parameters</param>
        /// <returns></returns>
        public override IEnumerable<Activity> GetActivities(ModelViewId ids, IDictionary<string, string> parameters)
        {
            var jsonResult = EvaluateExpression(ids, CalculationContextType.Visualization, "EventTypes.#{\"id\": Id, \"name\": Name}");

            return JArray.Parse(jsonResult).Select(at => Activity.CreateFromJson(at, ids.SafeModelId)).ToList();
        }

        /// <summary>
        /// Gets filters.
        /// </summary>
        /// <param name="viewIdsEnum">List of view ids</param>
        /// <param name="parameters">Name-value parameters</param>
        /// <returns>Views</returns>
        public override IEnumerable<View> GetViews(IEnumerable<long> viewIdsEnum, IDictionary<string, string> parameters = null)
        {
            List<long> viewIds = viewIdsEnum.ToList();
            // The model is taken from the first filter id, so an empty list throws
            // InvalidOperationException. Ids of filters in other models are not returned.
            var modelId = GetIdsByFilterId(viewIds.First()).ModelId;

            return TopLevelServiceCallWrapper<List<View>>(parameters, delegate (Dictionary<string, string> p)
            {
                var viewsResponse = Get(string.Format("api/filters?modelId={0}", modelId));
                var jsonViews = viewsResponse.Content.ReadAsStringAsync().Result;

                var viewsArray = JArray.Parse(jsonViews);

                var viewIdsHashSet = new HashSet<long>(viewIds);

                var filters =
                    viewsArray.Where(json => viewIdsHashSet.Contains((long) json["Id"])).Select(View.CreateFromJson)
                        .ToList();
                return filters;
            });
        }

        /// <summary>
        /// Add or update filter. If view.Id is 0, a new filter is created.
        /// </summary>
        /// <param name="view">Filter to add or update</param>
        /// <param name="parameters">Parameters, may contain compression settings</param>
        /// <returns>ViewId</returns>
        public override long SetView(View view, IDictionary<string, string> parameters = null)
        {
            // Only existing filters can be updated. New filters are made with ApplyAnalysisFilters
            // or CopyView.
            if (view.Id == 0)
            {
                throw new WebApiCoreException("Web API core does not support SetView method for creating a new filter.");
            }

            // The id stays the same, because the PUT keeps the filter's id.
            view.Id =  TopLevelServiceCallWrapper<long>(parameters, delegate(Dictionary<string, string> p)
            {
                var json = view.ToJson();

                var response = Put($"api/filters/{view.Id}", json);
                var jsonResult = response.Content.ReadAsStringAsync().Result;
                
                return view.Id;
            });
            return view.Id;
        }

        /// <summary>
        /// Copy filter. 
        /// </summary>
        /// <param name="viewId">Filter to copy</param>
        /// <param name="parameters">Parameters, may contain compression settings</param>
        /// <returns>ViewId</returns>
        public override long CopyView(long viewId, IDictionary<string, string> parameters = null)
        {
            return TopLevelServiceCallWrapper<long>(parameters, delegate (Dictionary<string, string> p)
            {
                var response = Put($"api/filters/copy/{viewId}", new JObject());

                var jsonResult = response.Content.ReadAsStringAsync().Result;

                // The server returns the new filter id as plain text.
                return long.Parse(jsonResult);
            });
        }

        private static string GetIdUrlParameters(ModelViewId ids)
        {
            // Examples: model 5 only gives "modelId=5". With neither id the result is "".
            var modelIdParam = ids.ModelId != null ? $"modelId={ids.ModelId.Value}" : "";
            return ids.ViewId != null ? $"{modelIdParam}{modelIdParam.IfNotEmptyReturn("&", "")}filterId={ids.ViewId.Value}" : modelIdParam;
        }

        /// <summary>
        /// Applies analysis filters to create view to analysis
        /// </summary>
        /// <param name="ids">The model and filter IDs. If filter id is null, then the default view will be used with model</param>
        /// <param name="filterType"></param>
        /// <param name="parameters">Analysis parameters, may contain piped filters</param>
        /// <returns>Id of the view (filtered analysis) / or null in failure</returns>
        public override long ApplyAnalysisFilters(ModelViewId ids, ViewFilterType filterType, IDictionary<string, string> parameters)
        {
            return TopLevelServiceCallWrapper(parameters, delegate (Dictionary<string, string> p)
            {
                var queryParams = GetIdUrlParameters(ids);
                // Works on a copy of the caller's parameters. A null dictionary becomes an empty
                // one before serialization.
                parameters = Functions.GetSafeParameters(parameters);
                var response = Post(String.Format("api/filters/{0}?{1}", filterType, queryParams), JObject.FromObject(parameters));
                var jsonResult = response.Content.ReadAsStringAsync().Result;

                return long.Parse(jsonResult);
            });
        }

        #endregion

        #region Scripts

        /// <summary>
        /// Gets scripts info from the database
        /// </summary>
        /// <param name="scriptIds">The scriptIds. If null all the scripts from the database are returned. </param>
        /// <param name="parameters">Parameters</param>
        /// <returns>Scripts data</returns>
        public override IEnumerable<Script> GetScripts(IEnumerable<long> scriptIds, IDictionary<string, string> parameters = null)
        {
            var scripts = new List<Script>();
            if (scriptIds == null)
            {
                // No ids means every script visible to the user.
                var responseText = EvaluateExpression(null, CalculationContextType.Normal, "Scripts");
                var jsonArray = JArray.Parse(responseText);
                scripts.AddRange(jsonArray.Select(item => CreateScript(item, parameters)));
            }
            else
            {
                // ScriptById returns the text "null" for an unknown id, and such ids are skipped.
                scripts.AddRange(scriptIds.Select(scriptId => EvaluateExpression(null, CalculationContextType.Normal, $"ScriptById({scriptId})")).Where(jsonResult => jsonResult != "null").Select(JObject.Parse).Select(obj => CreateScript(obj, parameters)));
            }
            return scripts;
        }

        private Script CreateScript(JToken json, IDictionary<string, string> parameters)
        {
            var script = Script.CreateFromJson(json);
            // Logs cost one more expression call per script, so they are loaded only when
            // IncludeScriptLogs is set.
            if (!Functions.GetParameterValueAsBool(parameters, "IncludeScriptLogs", false))
            {
                return script;
            }

            var logResult = EvaluateExpression(null, CalculationContextType.Normal, $"Analysis(32, #{{\"ScriptId\": {script.Id}}})");
            var rows = JObject.Parse(logResult)["Rows"];

            var log = rows.Select(Script.LogEntry.CreateFromJsonToken).ToList();
            // Sorted by log id, with a missing id treated as 0.
            log.Sort((Script.LogEntry x, Script.LogEntry y) => (int)(x.Id.GetValueOrDefault() -  y.Id.GetValueOrDefault()));

            script.Log = log;

            return script;
        }

        /// <summary>
        /// Updates or creates a script
        /// </summary>
        public override long? SetScript(Script script, IDictionary<string, string> parameters = null)
        {
            script.Id = TopLevelServiceCallWrapper(parameters, delegate (Dictionary<string, string> p)
            {
                var json = script.ToJson();
                // An existing id means update, and the id is kept. Otherwise the server's new id,
                // sent back as plain text, is stored.
                if (script.Id.HasValue)
                {
                    Put("api/scripts", json);
                    return script.Id;
                }
                
                var response = Post("api/scripts", json);
                var result = long.Parse(response.Content.ReadAsStringAsync().Result);
                return result;

            });
            return script.Id;
        }

        /// <summary>
        /// Executes a script
        /// </summary>
        /// <param name="scriptId">The script id</param>
        /// <param name="parameters">List of script parameters</param>
        /// <returns>Script results</returns>
        public override EtlAnalysis RunScript(long scriptId, IDictionary<string, string> parameters)
        {
            // Replaced by a safe copy, so the parameters kept in EtlAnalysis are not the caller's
            // dictionary.
            parameters = Functions.GetSafeParameters(parameters);

            return TopLevelServiceCallWrapper(parameters, delegate (Dictionary<string, string> p)
            {
                var responseResult = RunScriptSimple(scriptId, parameters);

                return new EtlAnalysis(this, scriptId, responseResult, parameters);
            });
        }

        /// <summary>
        /// Deletes the script
        /// </summary>
        /// <param name="scriptIds">Ids of scripts to delete</param>
        public override void DeleteScripts(IEnumerable<long> scriptIds, IDictionary<string, string> parameters = null)
        {
            TopLevelServiceCallWrapper<bool>(parameters, delegate (Dictionary<string, string> p)
            {
                foreach (var scriptId in scriptIds)
                {
                    Delete(String.Format("api/scripts/{0}", scriptId), JObject.FromObject(new {}));
                }
                return true;
            });
        }

        public override long ImportRows(long projectId, string tableName, SimpleDataTable rows, IDictionary<string, string> parameters = null)
        {
            // Checks for DataImport permission on the project before serializing anything.
            var userId = GetCurrentUserId();
            if (!GetPermissionsForUser(userId, projectId).Contains(PermissionType.DataImport))
            {
                throw UnauthorizedAccess.Make(string.Format("User with id {0} has no rights to the project with id {1}.", userId, projectId));
            }
            if (string.IsNullOrEmpty(tableName))
            {
                throw UnsupportedOperation.Make("Table name is empty or not specified.");
            }

            parameters = Functions.GetSafeParameters(parameters);
            parameters["FileType"] = "simpledatatable";
            // These values override any given by the caller: the rows are always imported into the
            // named table of this project.
            parameters["ImportMode"] = 2.ToString();
            parameters["DataTableName"] = tableName;
            parameters["ProjectId"] = projectId.ToString();
            var memStream = new MemoryStream();
            // Serialized compressed. The returned stream is rewound before upload.
            var stream = rows.Serialize(memStream, true);
            stream.Position = 0;
            // Returns the data table id, or 0 when the server gives none.
            return ((ProjectTableId)ImportFromStream(stream, parameters).ProjectIdContainer).DataTableId.GetValueOrDefault();
        }
        #endregion

        #region Delete objects

        /// <summary>
        /// Deletes the model
        /// </summary>
        public override void DeleteModel(ModelViewId ids, IDictionary<string, string> parameters = null)
        {
            TopLevelServiceCallWrapper<bool>(parameters, delegate (Dictionary<string, string> p)
            {
                var modelId = ids.ModelId;
                // A missing or zero model id is treated as nothing to delete, and no request is
                // sent.
                if (modelId == null || modelId == 0)
                    return true;

                var url = string.Format("api/models/{0}", modelId.Value);

                // Instead of deleting the model it can be removed from the database
                if (Functions.GetParameterValueAsBool(parameters, "DeleteFromDatabase"))
                {
                    // Example: "api/models/42?deletePermanently=true".
                    url += "?deletePermanently=true";
                }

                Delete(url, JObject.FromObject(new {}));
                return true;
            });
        }

        /// <summary>
        /// Deletes the project
        /// </summary>
        /// <param name="ids">Ids containing the project id</param>
        public override void DeleteProject(ModelViewId ids, IDictionary<string, string> parameters)
        {
            TopLevelServiceCallWrapper<bool>(parameters, delegate (Dictionary<string, string> p)
            {
                var projectId = ids.ProjectId;
                // A missing or zero project id is a no-op.
                if (projectId == null || projectId == 0)
                    return true;

                var json = new JObject();

                Delete($"api/projects/{projectId.Value}", json);
                return true;
            });
        }


        /// <summary>
        /// Deletes the filter
        /// </summary>
        /// <param name="viewIds"></param>
        public override void DeleteViews(IEnumerable<long> viewIds, IDictionary<string, string> parameters = null)
        {
            TopLevelServiceCallWrapper<bool>(parameters, p =>
            {
                // One DELETE per id. A failure throws and leaves the following ids untouched.
                foreach (var viewId in viewIds)
                {
                    Delete($"api/filters/{viewId}", JObject.FromObject(new {}));
                }
                return true;
            });
        }

        /// <summary>
        /// Deletes the data tables
        /// </summary>
        /// <param name="tableIds"></param>
        public override void DeleteDataTables(IEnumerable<long> tableIds, IDictionary<string, string> parameters = null)
        {
            TopLevelServiceCallWrapper<bool>(parameters, p =>
            {
                foreach (var tableId in tableIds)
                {
                    Delete($"api/datatables/{tableId}", JObject.FromObject(new {}));
                }
                return true;
            });
        }
        #endregion

        #region IntegrationTables

        /// <summary>
        /// Gets data tables
        /// </summary>
        /// <param name="integrationTableIds">List of table ids to get or null to get all</param>
        /// <param name="parameters">Name-value parameters</param>
        /// <returns>List of DataTables</returns>
        public override IEnumerable<IntegrationTable> GetIntegrationTables(IEnumerable<long> integrationTableIds, IDictionary<string, string> parameters = null)
        {
            return TopLevelServiceCallWrapper<List<IntegrationTable>>(parameters, p =>
            {
                var tables = new List<IntegrationTable>();

                // Null ids returns every table. With ProjectIdUsed, the ids are project ids.
                // Otherwise they are table ids.
                if (integrationTableIds == null)
                {
                    tables = GetDataTables(0).ToList();
                }
                else if (Functions.GetParameterValueAsBool(parameters, "ProjectIdUsed"))
                {
                    // Get tables per project
                    foreach (var projectId in integrationTableIds)
                    {
                        tables.AddRange(GetDataTables(projectId).ToList());
                    }
                }
                else
                {
                    // Get tables using global tableIds
                    var tableIdsHashSet = new HashSet<long>(integrationTableIds);
                    tables = GetDataTables(0).Where(dt => tableIdsHashSet.Contains(dt.Id)).ToList();
                }
                // Sort tables by name
                tables = tables.OrderBy(item => item.Name).ToList();
                return tables;
            });
        }



        // Gets list of integration tables
        private IEnumerable<IntegrationTable> GetDataTables(long projectId)
        {
            var urlTables = "api/datatables";
            // 0 means all projects.
            if (projectId != 0)
            {
                urlTables += $"?projectId={projectId}";
            }
            var tables = JArray.Parse(Get(urlTables).Content.ReadAsStringAsync().Result);

            // Convert to integration table objects
            var integrationTables = new List<IntegrationTable>();
            foreach (var table in tables)
            {
                // One more request per table to include its log.
                var urlTable = $"api/datatables/{table["id"]}?includeLog=true";

                var tableObject = JObject.Parse(Get(urlTable).Content.ReadAsStringAsync().Result);
                integrationTables.Add(IntegrationTable.CreateFromJson(tableObject));
            }

            return integrationTables;
        }

        #endregion

        #region Copy models

        /// <summary>
        /// Copies project and all its models from one database to another
        /// </summary>
        /// <returns></returns>
        public override ModelViewId CopyProject(ModelViewId ids, IDictionary<string, string> parameters = null)
        {
            return TopLevelServiceCallWrapper<ModelViewId>(parameters, p =>
            {
                var projectResponse = Get($"api/projects/{ids.ProjectId}");
                var project = Project.CreateFromJson(JObject.Parse(projectResponse.Content.ReadAsStringAsync().Result));

                var projectName = Functions.GetParameterValue(parameters, "ProjectName", "");
                if (string.IsNullOrEmpty(projectName))
                {
                    // With no ProjectName, " - Copy" is appended to the source name, e.g. "Sales"
                    // becomes "Sales - Copy".
                    projectName = $"{project.Name} - Copy";
                }

                project.Name = projectName;
                // Id 0 makes the server create a new project from the copied data.
                project.Id = 0;
                var json = project.ToJson();

                var response = Post("api/projects", json);
                var jsonResult = response.Content.ReadAsStringAsync().Result;

                var jsonObject = JObject.Parse(jsonResult);
                // Only the new project id is returned. Model and filter ids are null.
                return new ModelViewId(Convert.ToInt64(jsonObject["id"]), null, null);
            });
        }

        /// <summary>
        /// Copies model and all filters from one database to another
        /// </summary>
        /// <param name="ids">Ids which contain at least Model ID</param>
        /// <returns></returns>
        public override ModelViewId CopyModel(ModelViewId ids, IDictionary<string, string> parameters = null)
        {
            return TopLevelServiceCallWrapper<ModelViewId>(parameters, p =>
            {
                // The export stream is fed straight into the import service, so the copy is made
                // in this same server.
                var stream = Get($"api/models/export/{ids.ModelId}").Content.ReadAsStreamAsync().Result;
                parameters = Functions.GetSafeParameters(parameters);

                // The caller can still set Append explicitly.
                if (!parameters.ContainsKey("Append"))
                {
                    // Target model must not overwrite existing model
                    parameters["Append"] = false.ToString();
                }
                
                return (ModelViewId) ImportStream(stream, parameters);
            });
        }

        /// <summary>
        /// Exports the model
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="oStream"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public override string ExportToStream(ModelViewId ids, Stream oStream, IDictionary<string, string> parameters)
        {
            return TopLevelServiceCallWrapper<string>(parameters, p =>
            {
                // Throws if the export request fails, and nothing is written to oStream in that
                // case.
                Get($"api/models/export/{ids.ModelId}").Content.ReadAsStreamAsync().Result.CopyTo(oStream);

                // File name built from the model id, e.g. "Model42.pacm".
                return $"Model{ids.ModelId}.pacm";
            });
        }
        #endregion

        #region CacheStatus
        /// <summary>
        /// Reset the cache of a model.
        /// </summary>
        /// <param name="modelId">The model id.</param>
        public override void ResetModelCache(long modelId, IDictionary<string, string> parameters = null)
        {
            // The extra ", true" argument is added only when ReloadModel is set, e.g.
            // "ResetModelCacheByModelId(42, true)".
            var reloadModel = Functions.GetParameterValueAsBool(parameters, "ReloadModel") ? ", true" : "";
            EvaluateExpression(null, CalculationContextType.Normal, string.Format("ResetModelCacheByModelId({0}{1})", modelId, reloadModel));
        }

        /// <summary>
        /// Get cache status
        /// </summary>
        /// <param name="modelId">The model id, can be null</param>
        /// <param name="parameters">The parameters</param>
        /// <returns></returns>
        public override CacheStatus GetCacheStatus(long? modelId, IDictionary<string, string> parameters = null)
        {
            var cachedItems = JArray.Parse(EvaluateExpression(null, CalculationContextType.Normal, "CachedItems"));
            if (modelId == null)
            {
                // Without a model id, counts cover every cached item and the event log entries
                // among them.
                return new CacheStatus(cachedItems.Count, cachedItems.Count(item => ((string)item).Contains("ModelEventLog_")));
            }

            // Matches "_42_" inside a key or "_42" at its end, so model 42 does not match "_420".
            var modelEntrys = cachedItems.Where(item => ((string)item).Contains($"_{modelId}_") || ((string)item).EndsWith($"_{modelId}")).ToList();
            return new CacheStatus(modelEntrys.Count, modelEntrys.Count(item => ((string)item).Contains("ModelEventLog_")));
        }
        #endregion

        #region Operation Permissions

        /// <summary>
        /// Gets list of statuses of all operations in a given operation topic path.
        /// </summary>
        /// <param name="parameters">Analysys parameters to pass to Operation log request (may not be null)</param>
        /// <returns>OperationStatus list</returns>
        public override IEnumerable<OperationStatus> GetOperationStatuses(IDictionary<string,string> parameters)
        {
            var statuses = new List<OperationStatus>();

            if (parameters == null)
            {
                // Default operation log settings are used when none are given.
                parameters = new OperationLogAnalysisSettings();
            }

            var ard = GetAnalysis(parameters) as AnalysisRowData;
            // A result that is not row data, or has no rows, gives an empty list.
            if (ard?.Contents?.Rows == null)
            {
                return statuses;
            }

            statuses.AddRange(ard.Contents.Rows.Select(row => new OperationStatus(row)));

            return statuses;
        }

        /// <summary>
        /// Gets status of operation with an id.
        /// </summary>
        /// <param name="sessionId">Session id</param>
        /// <param name="operationId">OperationId</param>
        /// <returns>Operation status</returns>
        public override OperationStatus GetOperationStatus(string sessionId, long operationId)
        {

            // Loads all statuses and picks the matching id. Returns null when the id is not found.
            return GetOperationStatuses(null).FirstOrDefault(status => status.Id == operationId);
        }

        /// <summary>
        /// Cancels an operation (specified by operation id). 
        /// </summary>
        /// <param name="sessionId">Session id</param>
        /// <param name="operationIds">Client operation id(s)</param>
        public override void CancelOperation(string sessionId, IEnumerable<long> operationIds = null)
        {
            TopLevelServiceCallWrapper<bool>(null, delegate
            {
                // The operation ids are sent as the JSON body of the terminate request.
                Put("api/operations/terminate", (JToken)Selvano.Utils.Calc.Functions.ToJson(operationIds));
                return true;
            });
        }
        #endregion

        #region NOTSUPPORTED IN REST API YET (Custom widgets)

        /// <summary>
        /// Imports List of long values to service and represents them in temporary widget object
        /// </summary>
        /// <param name="ids">Analyzer id variables</param>
        /// <param name="objectTypeName">Object type name</param>
        /// <param name="hiddenIds">List of ids</param>
        /// <param name="parameters">Parameters</param>
        /// <returns>ObjectBasedReportId (widgetId)</returns>
        public override long ImportHiddenIds(ModelViewId ids, string objectTypeName, IEnumerable<long> hiddenIds, IDictionary<string, string> parameters)
        {
            throw new WebApiCoreException("Web API core does not implement ImportHiddenIds method.");
        }
        #endregion

        #region NOT SUPPORTED

        /// <summary>
        /// Gets default view id for given model.
        /// </summary>
        /// <param name="ids">Ids</param>
        /// <param name="parameters">Parameters</param>
        /// <returns>Global view identity object</returns>
        public override ModelViewId GetDefaultViewId(ModelViewId ids, IDictionary<string, string> parameters = null)
        {
            throw new WebApiCoreException("Web API core does not implement GetDefaultViewId method.");
        }

        /// <summary>
        /// Gets all event attributes.
        /// </summary>
        /// <param name="parameters">Analysis parameters</param>
        /// <returns>Event attributes map</returns>
        public override IEnumerable<EventObject> GetEventObjects(IDictionary<string, string> parameters)
        {
            throw new WebApiCoreException("Web API core does not implement GetEventObjects method.");
        }

        /// <summary>
        /// Gets model and view ids by given view types.
        /// </summary>
        /// <param name="ids">Ids of views. (Only filter ids are used)</param>
        /// <param name="type">View type</param>
        /// <param name="parameters">Analysis parameters</param>
        /// <returns>List of model/view ids</returns>
        public override IEnumerable<ModelViewId> GetIdsForModels(IEnumerable<long> ids, ModelType type, IDictionary<string, string> parameters = null)
        {
            throw new WebApiCoreException("Web API core does not implement GetIdsForModels method.");
        }

        /// <summary>
        /// Gets a stream (exported model zip archive)
        /// </summary>
        /// <param name="streamId">Stream identifier</param>
        /// <param name="parameters">Analysis parameters</param>
        /// <returns></returns>
        /// <returns>File name without path (but with extension if exists)</returns>
        public override string GetStream(Stream oStream, string streamId, IDictionary<string, string> parameters)
        {
            throw new WebApiCoreException("Web API core does not implement GetStream method.");
        }

        public override IDictionary<long, long?> GetObjectFlags(IEnumerable<long> objectIds, IDictionary<string, string> parameters = null)
        {
            throw new WebApiCoreException("Web API core does not implement GetObjectFlags method.");
        }

        #endregion

        internal static Type GetServiceAnalysisType(AnalysisSettings settings)
        {
            // ForceAnalysisResultType defaults to 0. Any nonzero value selects the specialized
            // result types for the first six analysis types below.
            var useDefaultAnalysisResultType =
                Functions.GetParameterValue(settings, "ForceAnalysisResultType", 0, true) == 0;

            switch (settings.AnalysisType)
            {
                case AnalysisType.Process:
                    return !useDefaultAnalysisResultType ? typeof(ServiceReference.ProcessAnalysis) : typeof(ServiceReference.AnalysisRowData);

                case AnalysisType.Duration:
                    return !useDefaultAnalysisResultType ? typeof(ServiceReference.DurationAnalysis) : typeof(ServiceReference.AnalysisRowData);

                case AnalysisType.Profiling:
                    return !useDefaultAnalysisResultType ? typeof(ServiceReference.ProfilingAnalysis) : typeof(ServiceReference.AnalysisRowData);

                case AnalysisType.Path:
                    return !useDefaultAnalysisResultType ? typeof(ServiceReference.PathAnalysis) : typeof(ServiceReference.AnalysisRowData);

                case AnalysisType.VariationsChart:
                    return !useDefaultAnalysisResultType ? typeof(ServiceReference.VariationChartAnalysis) : typeof(ServiceReference.AnalysisRowData);

                case AnalysisType.EventTypesChart:
                    return !useDefaultAnalysisResultType ? typeof(ServiceReference.EventTypeChartAnalysis) : typeof(ServiceReference.AnalysisRowData);

                case AnalysisType.Influencers:
                case AnalysisType.DurationInfluence:
                    // These types always use their own result class, whatever
                    // ForceAnalysisResultType is.
                    return typeof(ServiceReference.InfluencerAnalysis);

                case AnalysisType.Flows:
                    return typeof(ServiceReference.FlowAnalysis);

                case AnalysisType.Models:
                    return typeof(ServiceReference.ModelAnalysis);

                case AnalysisType.Etl:
                    return typeof(ServiceReference.EtlAnalysis);

                case AnalysisType.RunScript:
                    return typeof(ServiceReference.EtlAnalysis);

                case AnalysisType.ModelReport:
                    return typeof(ServiceReference.ModelReportAnalysis);

                case AnalysisType.ProjectReport:
                    return typeof(ServiceReference.ProjectReportAnalysis);

                case AnalysisType.DataTableReport:
                    return typeof(ServiceReference.DataTableReportAnalysis);

                case AnalysisType.ScriptReport:
                    return typeof(ServiceReference.ScriptReportAnalysis);

                case AnalysisType.FilterReport:
                    return typeof(ServiceReference.FilterReportAnalysis);

                case AnalysisType.FilterRuleReport:
                    return typeof(ServiceReference.FilterRuleReportAnalysis);

                case AnalysisType.ScriptLogReport:
                    return typeof(ServiceReference.ScriptLogReportAnalysis);

                case AnalysisType.Events:
                    return typeof(ServiceReference.EventAnalysis);

                default:
                    // Unlisted types are read as generic row data.
                    return typeof(ServiceReference.AnalysisRowData);
            }
        }
    }
}
