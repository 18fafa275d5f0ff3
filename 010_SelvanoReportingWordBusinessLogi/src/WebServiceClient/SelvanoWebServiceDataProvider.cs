using System;
using System.Drawing;
using System.IO;
using System.ServiceModel;
using Ninject.Core;
using Ninject.Core.Infrastructure;
using Ninject.Core.Logging;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Constant;
using Selvano.WebServices.BaseInterface.Objects;
using Selvano.WebServices.Client;
using Selvano.WebServices.Client.SelvanoService;

namespace Selvano.Reporting.Word.BusinessLogic.WebServiceClient
{
    /// <summary>
    /// Implementation of <see cref="ISelvanoWebServiceDataProvider"/>.
    /// </summary>
    public class SelvanoWebServiceDataProvider : DisposableObject, ISelvanoWebServiceDataProvider
    {
        /// <summary>
        /// Session fields are kept after a failed connection so CheckServiceClient can reopen the
        /// session with the same endpoint and credentials.
        /// </summary>
        private readonly ILogger logger;
        private readonly IWebServiceResultCache queryResultCache;

        private ServiceClient serviceClient;

        // Properties of current session, needed when creating a new client
        private string sessionId;
        private string sessionUserName;
        private string sessionPassword;
        private Uri sessionServerEndpoint;

        private bool isLicensed;

        /// <summary>
        /// Initializes a new instance of the <see cref="SelvanoWebServiceDataProvider"/> class.
        /// </summary>
        /// <param name="cacheInstance">Instance of <see cref="WebServiceResultCache"/> to be used for caching the query results.</param>
        /// <param name="loggerInstance">An <see cref="ILogger"/> instance.</param>
        [Inject]
        public SelvanoWebServiceDataProvider(IWebServiceResultCache cacheInstance, ILogger loggerInstance)
        {
            queryResultCache = cacheInstance;
            logger = loggerInstance;
        }

        /// <summary>
        /// Gets or sets a value indicating whether integrated windows authentication is used when opening session with SELVANO ServicePortal.
        /// </summary>
        public bool UseIwa { get; set; }

        /// <summary>
        /// Opens a new session with SELVANO ServicePortal.
        /// </summary>
        /// <param name="serverEndpoint">The service endpoint URI.</param>
        /// <param name="userName">User name to use for logging in to a ServicePortal.</param>
        /// <param name="password">Password to use for logging in to a ServicePortal.</param>
        /// <returns>True if session is opened; false otherwise.</returns>
        /// <exception cref="SelvanoWebServiceException">If service client initialization or session initialization fails.</exception>
        /// <exception cref="ObjectDisposedException">If this instance has been disposed.</exception>
        public bool OpenSession(Uri serverEndpoint, string userName, string password)
        {
            // A session that is already open is reused, but the license is checked again so an
            // unlicensed instance keeps throwing on every call.
            if (IsSessionOpen())
            {
                CheckLicense();
                return true;
            }

            bool result;
            try
            {
                // Create the client and authenticate the session
                serviceClient = WebServicesClientFactory.CreateServiceClient(new Uri(serverEndpoint.AbsoluteUri), UseIwa, new NetworkLayerExceptionReport(logger));

                if (UseIwa)
                {
                    // With integrated Windows authentication there is no session token, so an
                    // empty id stands for an authenticated session; IsSessionOpen accepts that
                    // only while UseIwa is true.
                    sessionId = string.Empty;
                    result = true;
                }
                else
                {
                    sessionId = serviceClient.Authenticate(userName, password);
                    // A null or empty token from Authenticate means the login failed, so false is
                    // returned instead of an exception.
                    result = !string.IsNullOrEmpty(sessionId);
                }

                // Credentials are stored only when authentication succeeded, so a failed attempt
                // does not replace the values used for reconnecting.
                if (result)
                {
                    // Let's store session properties for later use, e.g. in recreating the client.
                    sessionUserName       = userName;
                    sessionPassword       = password;
                    sessionServerEndpoint = serverEndpoint;
                }

                // The license is checked even when authentication failed, so an unlicensed product
                // throws before the false result can reach the caller.
                isLicensed = serviceClient.CheckLicense(FeatureLicense.Word);

                CheckLicense();
            }
            catch (FaultException<SelvanoException> ex)
            {
                // Just want to register that SELVANO threw an exception.
                if (ex.Detail.Severity == ExceptionSeverity.Warning)
                {
                    // A fault with warning severity is treated as bad user input, such as wrong
                    // credentials, and any other severity as a server error.
                    logger.Warn("Failed to open session for {0}.", userName);
                    throw new SelvanoWebServiceException(WebServiceExceptionType.UserInputError, ex.Message, ex);
                }

                logger.Error(ex, "Server-side Error while opening session for {0}.", userName);
                throw new SelvanoWebServiceException(WebServiceExceptionType.InternalServerError, ex.Message, ex);
            }
            catch (FaultException ex)
            {
                // ...or maybe some "normal" error.
                logger.Error(ex, "Server-side Error while opening session for {0}.", userName);
                throw new SelvanoWebServiceException(WebServiceExceptionType.InternalServerError, ex.Message, ex);
            }
            catch (ProtocolException ex)
            {
                // ...or may be something related to the protocol (e.g. invalid response)?
                logger.Error(ex, "Protocol exception while opening session for {0}.", userName);
                throw new SelvanoWebServiceException(WebServiceExceptionType.ProtocolError, ex.Message, ex);
            }
            catch (CommunicationException ex)
            {
                // No luck with anything regarding the service?
                logger.Error(ex, "Communication error while opening session for {0}.", userName);
                throw new SelvanoWebServiceException(WebServiceExceptionType.UnspecifiedError, ex.Message, ex);
            }

            return result;
        }

        /// <summary>
        /// Closes the current session.
        /// </summary>
        /// <exception cref="ObjectDisposedException">If this instance has been disposed.</exception>
        public void CloseSession()
        {
            // Closing a session that is not open does nothing, so CloseSession can be called more
            // than once.
            if (!IsSessionOpen())
            {
                return;
            }

            // Try to close the session.
            try
            {
                serviceClient.LogOff(sessionId);

                // Session fields are cleared only after LogOff succeeds; if LogOff fails they are
                // kept, but the client is closed in either case.
                sessionId             = string.Empty;
                sessionUserName       = string.Empty;
                sessionPassword       = string.Empty;
                sessionServerEndpoint = null;
            }
            catch (FaultException ex)
            {
                logger.Error(ex, "Server-side error while closing the session.");
            }
            catch (CommunicationException ex)
            {
                logger.Error(ex, "Communication error while closing the session.");
            }
            catch (TimeoutException ex)
            {
                logger.Error(ex, "Timeout while closing the session.");
            }

            // Runs even when LogOff fails, so the channel is always released.
            CloseServiceClient();
        }

        /// <summary>
        /// Gets a property value for given object.
        /// </summary>
        /// <param name="objectId">The target object id.</param>
        /// <param name="propertyName">The target property name.</param>
        /// <returns>Property value converted to string. If the property does not exist than empty string is returned.</returns>
        /// <exception cref="SelvanoWebServiceException">If querying the property fails.</exception>
        /// <exception cref="ObjectDisposedException">If this instance has been disposed.</exception>
        public string GetProperty(string objectId, string propertyName)
        {
            CheckServiceClient();
            // Every cache key begins with the session id, so results are never shared between
            // sessions.
            string value = queryResultCache.GetValue<string>(sessionId, objectId, propertyName);
            if (value != null)
            {
                return value;
            }

            try
            {
                // The property value is not added to the cache here, so a lookup hits the cache
                // only if another path stored that key.
                return SelvanoWebServiceGenericDataProvider.GetPropertyValue(
                    propertyName,
                    objectId,
                    (id, attribute) => serviceClient.GetAttributeAsString(sessionId, id, attribute, string.Empty));
            }
            catch (FaultException ex)
            {
                logger.Error(ex, "Server-side error while getting property '{1}' value from object {0}.", objectId, propertyName);
                throw new SelvanoWebServiceException(WebServiceExceptionType.InternalServerError, ex.Message, ex);
            }
            catch (CommunicationException ex)
            {
                logger.Error(ex, "Communication error while getting property '{1}' value from object {0}.", objectId, propertyName);
                throw new SelvanoWebServiceException(WebServiceExceptionType.UnspecifiedError, ex.Message, ex);
            }
        }

        /// <summary>
        /// Gets a property value for given object, with options for specialization attributes.
        /// </summary>
        /// <param name="objectId">The target object id.</param>
        /// <param name="propertyName">The target property name.</param>
        /// <param name="options">The options for specialization attributes.</param>
        /// <returns>Property value converted to string.</returns>
        /// <exception cref="SelvanoWebServiceException">If querying the property fails.</exception>
        public string GetProperty(string objectId, string propertyName, string options)
        {
            CheckServiceClient();
            string value = queryResultCache.GetValue<string>(sessionId, objectId, propertyName, options);
            if (value != null)
            {
                return value;
            }

            try
            {
                return SelvanoWebServiceGenericDataProvider.GetPropertyValue(
                    propertyName,
                    objectId,
                    (id, attribute) => serviceClient.GetAttributeAsString(sessionId, id, attribute, options));
            }
            catch (FaultException ex)
            {
                logger.Error(ex, "Server-side error while getting property '{1}' value from object {0} with options '{2}'.", objectId, propertyName, options);
                throw new SelvanoWebServiceException(WebServiceExceptionType.InternalServerError, ex.Message, ex);
            }
            catch (CommunicationException ex)
            {
                logger.Error(ex, "Communication error while getting property '{1}' value from object {0} with options '{2}'.", objectId, propertyName, options);
                throw new SelvanoWebServiceException(WebServiceExceptionType.UnspecifiedError, ex.Message, ex);
            }
        }

        /// <summary>
        /// Sets a property value of given objects.
        /// </summary>
        /// <exception cref="SelvanoWebServiceException">If setting the property fails.</exception>
        public void SetProperty(string objectId, string propertyName, string value)
        {
            CheckServiceClient();
            try
            {
                serviceClient.SetAttribute(sessionId, objectId, propertyName, value, null);
            }
            catch (FaultException ex)
            {
                logger.Error(ex, "Server-side error while setting '{1}'='{2}' for '{0}'.", objectId, propertyName, value);
                throw new SelvanoWebServiceException(WebServiceExceptionType.InternalServerError, ex.Message, ex);
            }
            catch (CommunicationException ex)
            {
                logger.Error(ex, "Communication error while setting '{1}'='{2}' for '{0}'.", objectId, propertyName, value);
                throw new SelvanoWebServiceException(WebServiceExceptionType.UnspecifiedError, ex.Message, ex);
            }
        }

        /// <summary>
        /// Creates an object and returns its id.
        /// </summary>
        /// <exception cref="SelvanoWebServiceException">If creating the object fails.</exception>
        public string CreateObject(string objectNamespace, string objectTypeName, string name, string parentIds, string[][] attributes, string options)
        {
            CheckServiceClient();
            try
            {
                return serviceClient.CreateObject(sessionId, objectNamespace, objectTypeName, name, parentIds, attributes, options);
            }
            catch (FaultException ex)
            {
                logger.Error(ex, "Server-side error while creating '{0}' with options '{1}'.", objectTypeName, options);
                throw new SelvanoWebServiceException(WebServiceExceptionType.InternalServerError, ex.Message, ex);
            }
            catch (CommunicationException ex)
            {
                logger.Error(ex, "Communication error while creating '{0}' with options '{1}'.", objectTypeName, options);
                throw new SelvanoWebServiceException(WebServiceExceptionType.UnspecifiedError, ex.Message, ex);
            }
        }

        /// <summary>
        /// Stores the data as a binary attribute of given objects.
        /// </summary>
        /// <exception cref="SelvanoWebServiceException">If storing the data fails.</exception>
        public void SetBinaryData(string fullId, string targetBinaryDataAttribute, MemoryStream data, string fileName)
        {
            CheckServiceClient();
            try
            {
                serviceClient.SetBinaryData(sessionId, fullId, targetBinaryDataAttribute, new BinaryData(data.ToArray(), fileName, string.Empty), null);
            }
            catch (FaultException ex)
            {
                logger.Error(ex, "Server-side error while setting '{1}' for '{0}'.", fullId, targetBinaryDataAttribute);
                throw new SelvanoWebServiceException(WebServiceExceptionType.InternalServerError, ex.Message, ex);
            }
            catch (CommunicationException ex)
            {
                logger.Error(ex, "Communication error while setting '{1}' for '{0}'.", fullId, targetBinaryDataAttribute);
                throw new SelvanoWebServiceException(WebServiceExceptionType.UnspecifiedError, ex.Message, ex);
            }
        }

        /// <summary>
        /// Gets a binary attribute of given object.
        /// </summary>
        /// <returns>The data. Null is returned if the data cannot be obtained.</returns>
        /// <exception cref="SelvanoWebServiceException">If retrieving the data fails.</exception>
        public BinaryData GetBinaryData(string objectId, string attributes, string options)
        {
            if (string.IsNullOrEmpty(objectId))
            {
                throw new ArgumentException("No object id", "objectId");
            }

            CheckServiceClient();
            BinaryData data = queryResultCache.GetValue<BinaryData>(sessionId, "BinaryData", objectId, attributes, options);
            if (data != null)
            {
                return data;
            }

            try
            {
                data = serviceClient.GetBinaryData(sessionId, objectId, attributes, options);
                if (data == null)
                {
                    logger.Warn("Failed to get BinaryData for {0} with options {1} and attributes {2}.", objectId, options, attributes);
                    return null;
                }

                queryResultCache.Add(data, sessionId, "BinaryData", objectId, attributes, options);
                return data;
            }
            catch (FaultException ex)
            {
                logger.Error(ex, "Server-side error while getting BinaryData for object {0} with options {1} and attributes {2}.", objectId, options, attributes);
                throw new SelvanoWebServiceException(WebServiceExceptionType.InternalServerError, ex.Message, ex);
            }
            catch (CommunicationException ex)
            {
                logger.Error(ex, "Communication error while getting BinaryData for object {0} with options {1} and attributes {2}.", objectId, options, attributes);
                throw new SelvanoWebServiceException(WebServiceExceptionType.UnspecifiedError, ex.Message, ex);
            }
        }

        /// <summary>
        /// Deletes given objects.
        /// </summary>
        /// <exception cref="SelvanoWebServiceException">If deleting fails.</exception>
        public void RemoveObjects(string objectsIds, string options)
        {
            CheckServiceClient();
            try
            {
                serviceClient.DeleteObject(sessionId, objectsIds, options);
            }
            catch (FaultException ex)
            {
                logger.Error(ex, "Server-side error while deleting '{0}' with options '{1}'.", objectsIds, options);
                throw new SelvanoWebServiceException(WebServiceExceptionType.InternalServerError, ex.Message, ex);
            }
            catch (CommunicationException ex)
            {
                logger.Error(ex, "Communication error while deleting '{0}' with options '{1}'.", objectsIds, options);
                throw new SelvanoWebServiceException(WebServiceExceptionType.UnspecifiedError, ex.Message, ex);
            }
        }

        /// <summary>
        /// Executes the specified query and returns a result set containing object list.
        /// </summary>
        /// <param name="query">The query to be executed.</param>
        /// <param name="attributes">The attribute list, separated by commas.</param>
        /// <returns>A result set containing the object list.</returns>
        /// <exception cref="SelvanoWebServiceException">If executing the query fails.</exception>
        public ResultSet ExecuteQuery(string query, string attributes)
        {
            return ExecuteQuery(query, string.Empty, string.Empty, string.Empty, attributes);
        }

        /// <summary>
        /// Executes a query for getting object IDs.
        /// </summary>
        /// <param name="query">The query to be executed.</param>
        /// <param name="criteria">Optional comma separated list of where-criteria.</param>
        /// <param name="sortBy">Optional comma separated list of attribute names used to sort the result set.</param>
        /// <param name="options">Optional comma separated list of options.</param>
        /// <param name="attributes">The attribute list, separated by commas.</param>
        /// <returns>A result set containing the object list.</returns>
        /// <exception cref="SelvanoWebServiceException">If executing the query fails.</exception>
        public ResultSet ExecuteQuery(string query, string criteria, string sortBy, string options, string attributes)
        {
            CheckServiceClient();
            // Cache hits skip the service call; entries expire 30 seconds after their last access.
            ResultSet resultSet = queryResultCache.GetValue<ResultSet>(sessionId, query, criteria, sortBy, options, attributes);
            if (resultSet != null)
            {
                return resultSet;
            }

            try
            {
                // QueryObjects takes attributes before options, which is the reverse of this
                // method's parameter order.
                resultSet = serviceClient.QueryObjects(sessionId, query, criteria, sortBy, attributes, options);
                queryResultCache.Add(resultSet, sessionId, query, criteria, sortBy, options, attributes);
                return resultSet;
            }
            catch (FaultException<SelvanoException> ex)
            {
                // Just want to register that SELVANO threw an exception.
                if (ex.Detail.Severity == ExceptionSeverity.Warning)
                {
                    logger.Warn(ex, "User input error for query {0} and attributes {1}.", query, attributes);
                    throw new SelvanoWebServiceException(WebServiceExceptionType.UserInputError, ex.Message, ex);
                }

                logger.Error(ex, "Server-side error while executing query {0} for attributes {1} with options {2}.", query, attributes, options);
                throw new SelvanoWebServiceException(WebServiceExceptionType.InternalServerError, ex.Message, ex);
            }
            catch (FaultException ex)
            {
                logger.Error(ex, "Server-side error while executing query {0} for attributes {1} with options {2}.", query, attributes, options);
                throw new SelvanoWebServiceException(WebServiceExceptionType.InternalServerError, ex.Message, ex);
            }
            catch (CommunicationException ex)
            {
                logger.Error(ex, "Communication error while executing query {0} for attributes {1} with options {2}.", query, attributes, options);
                throw new SelvanoWebServiceException(WebServiceExceptionType.UnspecifiedError, ex.Message, ex);
            }
        }

        /// <summary>
        /// Gets a graph image from given object.
        /// </summary>
        /// <param name="objectId">The target object ID.</param>
        /// <param name="options">String containing 'key=value'-formatted options.</param>
        /// <returns>The graph image. Null is returned if the image cannot be obtained.</returns>
        /// <exception cref="SelvanoWebServiceException">If retrieving the graph fails.</exception>
        public Image GetImage(string objectId, string options)
        {
            if (string.IsNullOrEmpty(objectId))
            {
                throw new ArgumentException("No object id", "objectId");
            }

            CheckServiceClient();
            // The "Graph" key part keeps image entries apart from property entries that use the
            // same object id.
            Image image = queryResultCache.GetValue<Image>(sessionId, "Graph", objectId, options);
            if (image != null)
            {
                return image;
            }

            try
            {
                BinaryData graph = serviceClient.GetGraph(sessionId, objectId, options);
                if (graph == null)
                {
                    logger.Warn("Failed to get graph for {0} with options {1}.", objectId, options);
                    return null;
                }

                // The stream is not disposed, because GDI+ needs the source stream for as long as
                // the Image is in use.
                var stream = new MemoryStream(graph.Content, false);
                try
                {
                    image = Image.FromStream(stream);
                    // The cached Image is the same instance returned to callers, so disposing it
                    // also breaks later cache hits for 30 seconds.
                    queryResultCache.Add(image, sessionId, "Graph", objectId, options);
                }
                catch (ArgumentException ex)
                {
                    // The memory stream did not contain valid image information.
                    logger.Warn(ex, "Invalid image stream, error ignored.");
                    // Image data that cannot be decoded gives null, the same as a missing graph,
                    // so a bad image does not stop the report.
                    return null;
                }
            }
            catch (FaultException ex)
            {
                logger.Error(ex, "Server-side error while getting image for object {0} with options {1}.", objectId, options);
                throw new SelvanoWebServiceException(WebServiceExceptionType.InternalServerError, ex.Message, ex);
            }
            catch (CommunicationException ex)
            {
                logger.Error(ex, "Communication error while getting the image for object {0} with options {1}.", objectId, options);
                throw new SelvanoWebServiceException(WebServiceExceptionType.UnspecifiedError, ex.Message, ex);
            }

            return image;
        }

        /// <summary>
        /// Releases the unmanaged resources and disposes of the managed resources used by this object.
        /// </summary>
        /// <param name="disposing">Provided and used by the base class.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !IsDisposed)
            {
                // Release the service client
                if (serviceClient != null && serviceClient.State == CommunicationState.Faulted)
                {
                    serviceClient.Abort();
                }

                DisposeMember(serviceClient);
                serviceClient = null;
            }

            base.Dispose(disposing);
        }

        // Checks that service client session exists and is valid and tries to recreate the session. Throws SelvanoWebServiceException if session cannot be recreated
        private void CheckServiceClient()
        {
            // A missing, faulted or closed client, or a lost session id, makes the client be
            // recreated with the stored credentials.
            if (IsSessionOpen())
            {
                return;
            }

            CloseServiceClient();
            // After CloseSession the stored endpoint is null, so reopening after an explicit close
            // fails here.
            OpenSession(sessionServerEndpoint, sessionUserName, sessionPassword);
        }

        /// <summary>
        /// Checks whether a valid session exists.
        /// </summary>
        /// <returns>True if the session exists and is valid.</returns>
        private bool IsSessionOpen()
        {
            // Only the Opened state counts; a client that is faulted, closing or closed is treated
            // as having no session.
            return serviceClient != null &&
                   serviceClient.State == CommunicationState.Opened &&
                   (!string.IsNullOrEmpty(sessionId) || UseIwa);
        }

        /// <summary>
        /// Throws SelvanoWebServiceException if there is no license.
        /// </summary>
        private void CheckLicense()
        {
            // Depends on isLicensed as set by the latest OpenSession; it stays false until a
            // session has opened.
            if (!isLicensed)
            {
                throw new SelvanoWebServiceException("Product is not licensed.");
            }
        }

        /// <summary>
        /// Closes and disposes the current service client instance.
        /// </summary>
        private void CloseServiceClient()
        {
            if (serviceClient == null)
            {
                return;
            }

            logger.Info("Closing web service client...");

            // Close works only on an opened channel; in any other state Abort is used so this
            // never throws for a faulted channel.
            var state = serviceClient.State;
            if (state == CommunicationState.Opened)
            {
                serviceClient.Close();
            }
            else
            {
                serviceClient.Abort();
            }

            ServiceClientHelper.Shutdown(serviceClient);
            serviceClient = null;
        }

        /// <summary>
        /// Encapsulates generic network layer error logging functionality for service client.
        /// </summary>
        private class NetworkLayerExceptionReport : IReportSelvanoError
        {
            private readonly ILogger networkLayerLogger;

            /// <summary>
            /// Initializes a new instance of the <see cref="NetworkLayerExceptionReport" /> class.
            /// </summary>
            /// <param name="logger">The component logger instance.</param>
            public NetworkLayerExceptionReport(ILogger logger)
            {
                networkLayerLogger = logger;
            }

            /// <summary>
            /// Reports the specified message and exception.
            /// </summary>
            /// <param name="msg">The message to be reported.</param>
            /// <param name="e">The exception.</param>
            public void Report(string msg, Exception e)
            {
                if (e != null)
                {
                    // A null message is logged as an empty string rather than being passed on as
                    // null.
                    networkLayerLogger.Error(e, "Service client network layer error: {0}", msg ?? "");
                }
                else
                {
                    networkLayerLogger.Error("Service client network layer error: {0}", msg ?? "");
                }
            }
        }
    }
}
