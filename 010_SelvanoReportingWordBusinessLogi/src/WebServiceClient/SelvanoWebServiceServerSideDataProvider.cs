/*
 * Serves reads and writes against an IService client for one session whose id is copied from
 * ISessionConfiguration at construction. Each read (GetProperty, ExecuteQuery, GetImage,
 * GetBinaryData) first asks the IWebServiceResultCache for a value keyed by the session id and the
 * call's arguments, and only on a null result calls the service; queries, images and binary data
 * are then added to the cache. Create, delete and set calls go straight to the service. Each
 * service call maps FaultException to InternalServerError and CommunicationException to
 * UnspecifiedError, logging first and rethrowing as SelvanoWebServiceException with the original
 * as inner exception. Opening and closing sessions is not supported here.
 */
namespace Selvano.Reporting.Word.BusinessLogic.WebServiceClient
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.ServiceModel;

    using Ninject.Core;
    using Ninject.Core.Infrastructure;
    using Ninject.Core.Logging;

    using Selvano.WebServices.BaseInterface;
    using Selvano.WebServices.BaseInterface.Objects;

    /// <summary>
    /// Works within a session that already exists: it never logs in or out, and every service call
    /// passes the stored sessionId.
    /// </summary>
    public class SelvanoWebServiceServerSideDataProvider : DisposableObject, ISelvanoWebServiceDataProvider
    {
        /// <summary>
        /// The cache.
        /// </summary>
        private readonly IWebServiceResultCache queryResultCache;

        /// <summary>
        /// The logger.
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// The web service.
        /// </summary>
        private readonly IService serviceClient;

        /// <summary>
        /// The session id.
        /// </summary>
        private string sessionId;

        /// <summary>
        /// Initializes a new instance of the <see cref="SelvanoWebServiceServerSideDataProvider"/> class.
        /// </summary>
        [Inject]
        public SelvanoWebServiceServerSideDataProvider(IWebServiceResultCache cacheInstance, ILogger loggerInstance, IService service, ISessionConfiguration sessionConfiguration)
        {
            queryResultCache = cacheInstance;
            logger = loggerInstance;
            serviceClient = service;
            // The id is read once, so changing SessionConfiguration.SessionId later does not
            // affect an instance that was already built.
            sessionId = sessionConfiguration.SessionId;
        }

        public bool UseIwa { get; set; }


        #region ISelvanoWebServiceDataProvider Members

        /// <summary>
        /// Gets the property.
        /// </summary>
        /// <param name="objectId">
        /// The object id.
        /// </param>
        /// <param name="propertyName">
        /// The property name.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public string GetProperty(string objectId, string propertyName)
        {
            // Passing string.Empty rather than null keeps the options argument identical to what
            // callers of the three-argument overload would send for no options.
            return GetProperty(objectId, propertyName, string.Empty);
        }

        /// <summary>
        /// Gets the property.
        /// </summary>
        /// <param name="objectId">
        /// The object id.
        /// </param>
        /// <param name="propertyName">
        /// The property name.
        /// </param>
        /// <param name="options">
        /// The options for specialization attributes
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public string GetProperty(string objectId, string propertyName, string options)
        {
            // A null result is the only cache miss; an empty string counts as a hit. The value
            // fetched below is returned without being added to the cache.
            var propertyValue = queryResultCache.GetValue<string>(sessionId, objectId, propertyName, options);
            if (propertyValue != null)
            {
                return propertyValue;
            }

            try
            {
                // For "owner.name" or "owner.prettyname" the lambda runs once for "owner.id" and
                // then once per id, all with the same options; for example owner.id "a,b" leads to
                // three service calls and a result such as "x; y". Any other property costs one
                // call.
                return SelvanoWebServiceGenericDataProvider.GetPropertyValue(propertyName, objectId,
                    (id, attribute) => serviceClient.GetAttributeAsString(sessionId, id, attribute, options));
            }
            catch (FaultException e)
            {
                // The placeholders are numbered out of argument order, so {1} is the property name
                // and {0} the object id.
                logger.Error(e, "Server-side error while getting property '{1}' value from object {0} with options '{2}'.", objectId, propertyName, options);
                throw new SelvanoWebServiceException(WebServiceExceptionType.InternalServerError, e.Message, e);
            }
            catch (CommunicationException e)
            {
                logger.Error(e, "Communication error while getting property '{1}' value from object {0} with options '{2}'.", objectId, propertyName, options);
                // FaultException derives from CommunicationException, so the FaultException catch
                // has to come first for server faults to be reported as InternalServerError.
                throw new SelvanoWebServiceException(WebServiceExceptionType.UnspecifiedError, e.Message, e);
            }
        }

        /// <summary>
        /// Executes the query.
        /// </summary>
        /// <param name="query">
        /// Query
        /// </param>
        /// <param name="attributes">
        /// The attributes.
        /// </param>
        /// <returns>
        /// The <see cref="ResultSet"/>.
        /// </returns>
        public ResultSet ExecuteQuery(string query, string attributes)
        {
            // Empty criteria, sort order and options go through the full overload, so this call
            // shares cache entries with explicit empty-argument calls.
            return ExecuteQuery(query, string.Empty, string.Empty, string.Empty, attributes);
        }

        /// <summary>
        /// Executes the query.
        /// </summary>
        /// <param name="query">
        /// Query
        /// </param>
        /// <param name="criteria">
        /// The criteria.
        /// </param>
        /// <param name="sortBy">
        /// The sort By.
        /// </param>
        /// <param name="options">
        /// The options.
        /// </param>
        /// <param name="attributes">
        /// The attributes.
        /// </param>
        /// <returns>
        /// The <see cref="ResultSet"/>.
        /// </returns>
        public ResultSet ExecuteQuery(string query, string criteria, string sortBy, string options, string attributes)
        {
            // The lookup key is made from the query, the session id and the other four arguments,
            // so a change to any of them counts as a different query.
            var queryResult = queryResultCache.GetValue<ResultSet>(query, sessionId, criteria, sortBy, options, attributes);

            if (queryResult != null)
            {
                return queryResult;
            }

            try
            {
                // The service takes attributes before options, which is the reverse of this
                // method's parameter order.
                queryResult = serviceClient.QueryObjects(
                    sessionId,
                    query,
                    criteria,
                    sortBy,
                    attributes,
                    options);

                // Only a result returned without an exception reaches the cache; a failed call
                // leaves nothing behind, so a retry calls the service again.
                queryResultCache.Add(queryResult, sessionId, query, criteria, sortBy, options, attributes);

                return queryResult;
            }
            catch (FaultException<SelvanoException> e)
            {
                // The typed fault is caught before the plain FaultException so its Detail can be
                // checked. A UserError severity is logged only as a warning and becomes
                // UserInputError; any other severity is an internal server error.
                if (e.Detail.Severity == ExceptionSeverity.UserError)
                {
                    logger.Warn(e, "User input error for query {0} and attributes {1}.", query, attributes);
                    throw new SelvanoWebServiceException(WebServiceExceptionType.UserInputError, e.Message, e);
                }

                logger.Error(e, "Server-side error while executing query {0} for attributes {1} with options {2}.", query, attributes, options);
                throw new SelvanoWebServiceException(WebServiceExceptionType.InternalServerError, e.Message, e);
            }
            catch (FaultException e)
            {
                logger.Error(e, "Server-side error while executing query {0} for attributes {1} with options {2}.", query, attributes, options);
                throw new SelvanoWebServiceException(WebServiceExceptionType.InternalServerError, e.Message, e);
            }
            catch (CommunicationException e)
            {
                logger.Error(e, "Communication error while executing query {0} for attributes {1} with options {2}.", query, attributes, options);
                throw new SelvanoWebServiceException(WebServiceExceptionType.UnspecifiedError, e.Message, e);
            }
        }

        /// <summary>
        /// Gets the image.
        /// </summary>
        /// <param name="objectId">
        /// The object id.
        /// </param>
        /// <param name="options">
        /// The options.
        /// </param>
        /// <returns>
        /// The <see cref="Image"/>.
        /// </returns>
        public Image GetImage(string objectId, string options)
        {
            // A null or empty id is rejected before either the cache or the service is touched.
            if (string.IsNullOrEmpty(objectId))
            {
                throw new ArgumentException("No object id", "objectId");
            }

            // "Graph" is put first in the key to keep image entries apart from other cached values
            // for the same object.
            var image = queryResultCache.GetValue<Image>(
                "Graph",
                sessionId,
                objectId,
                options);

            if (image != null)
            {
                return image;
            }

            try
            {
                var graph = serviceClient.GetGraph(
                    sessionId,
                    objectId,
                    options);

                // A missing graph is logged and not cached, so the next call for the same object
                // asks the service again.
                if (graph == null)
                {
                    logger.Warn("Failed to get graph for {0} with options {1}.", objectId, options);
                    return null;
                }

                // The stream is left undisposed because GDI+ requires the stream behind an Image
                // from Image.FromStream to stay open for the image's lifetime.
                var stream = new MemoryStream(graph.Content, false);

                try
                {
                    // Image.FromStream throws ArgumentException when the bytes are not a valid
                    // image, which the catch below turns into a null result.
                    image = Image.FromStream(stream);

                    queryResultCache.Add(
                        image,
                        sessionId,
                        "Graph",
                        objectId,
                        options);
                }
                catch (ArgumentException e)
                {
                    // An invalid image ends in a logged warning and null, not an exception, so
                    // callers must handle a null image.
                    logger.Warn(e, "Invalid image stream, error ignored.");
                    return null;
                }
            }
            catch (FaultException e)
            {
                logger.Error(e, "Server-side error while getting image for object {0} with options {1}.", objectId, options);
                throw new SelvanoWebServiceException(WebServiceExceptionType.InternalServerError, e.Message, e);
            }
            catch (CommunicationException e)
            {
                logger.Error(e, "Communication error while getting the image for object {0} with options {1}.", objectId, options);
                throw new SelvanoWebServiceException(WebServiceExceptionType.UnspecifiedError, e.Message, e);
            }

            return image;
        }

        /// <summary>
        /// Gets the binary data.
        /// </summary>
        /// <param name="objectId">
        /// The object id.
        /// </param>
        /// <param name="attributes">
        /// The attribute(s) that should be fetched.
        /// </param>
        /// <param name="options">
        /// The options.
        /// </param>
        /// <returns>
        /// The <see cref="BinaryData"/>.
        /// </returns>
        public BinaryData GetBinaryData(string objectId, string attributes, string options)
        {
            // Like GetImage, a null or empty id fails before any lookup.
            if (string.IsNullOrEmpty(objectId))
            {
                throw new ArgumentException("No object id", "objectId");
            }

            // The key holds the object id and options but not attributes, so a request for other
            // attributes of the same object and options returns the entry that is already cached.
            var data = queryResultCache.GetValue<BinaryData>(
                "BinaryData",
                sessionId,
                objectId,
                options);

            if (data != null)
            {
                return data;
            }

            try
            {
                data = serviceClient.GetBinaryData(
                    sessionId,
                    objectId,
                    attributes,
                    options);

                // A null answer from the service is logged and returned as null without being
                // cached.
                if (data == null)
                {
                    logger.Warn("Failed to get BinaryData for {0} with options {1} and attributes {2}.", objectId, options, attributes);
                    return null;
                }

                // Only the cache Add is inside this try; if it throws ArgumentException, the data
                // already fetched is dropped and null is returned.
                try
                {
                    queryResultCache.Add(
                        data,
                        sessionId,
                        "BinaryData",
                        objectId,
                        options);
                }
                catch (ArgumentException e)
                {
                    logger.Warn(e, "Invalid BinaryData, error ignored.");
                    return null;
                }
            }
            catch (FaultException e)
            {
                logger.Error(e, "Server-side error while getting BinaryData for object {0} with options {1} and attributes {2}.", objectId, options, attributes);
                throw new SelvanoWebServiceException(WebServiceExceptionType.InternalServerError, e.Message, e);
            }
            catch (CommunicationException e)
            {
                logger.Error(e, "Communication error while getting the image for object {0} with options {1} and attributes {2}.", objectId, options, attributes);
                throw new SelvanoWebServiceException(WebServiceExceptionType.UnspecifiedError, e.Message, e);
            }

            return data;
        }

        /// <summary>
        /// Removes the objects.
        /// </summary>
        /// <param name="objectsIds">
        /// The objects ids.
        /// </param>
        /// <param name="options">
        /// The options.
        /// </param>
        public void RemoveObjects(string objectsIds, string options)
        {
            try
            {
                // All ids go to the service as one string in a single call. Nothing here removes
                // cached reads of the deleted objects.
                serviceClient.DeleteObject(sessionId, objectsIds, options);
            }
            catch (FaultException e)
            {
                logger.Error(e, "Server-side error while deleting '{0}' with   options '{1}'.", objectsIds, options);
                throw new SelvanoWebServiceException(WebServiceExceptionType.InternalServerError, e.Message, e);
            }
            catch (CommunicationException e)
            {
                logger.Error(e, "Communication error while deleting '{0}' with   options '{1}'.", objectsIds, options);
                throw new SelvanoWebServiceException(WebServiceExceptionType.UnspecifiedError, e.Message, e);
            }
        }

        public bool OpenSession(Uri serverEndpoint, string userName, string password)
        {
            // The session id comes from ISessionConfiguration, so any caller that tries to open a
            // session through this provider gets NotSupportedException.
            throw new NotSupportedException();
        }

        public void CloseSession()
        {
            // Closing is likewise not supported, so code that closes sessions through the
            // interface has to expect this exception.
            throw new NotSupportedException();
        }

        public string CreateObject(string objectNamespace, string objectTypeName, string name, string parentIds, string[][] attributes, string options)
        {
            try
            {
                // The returned string is passed on from the service unchanged; no cache entry is
                // added or cleared.
                return serviceClient.CreateObject(sessionId, objectNamespace, objectTypeName, name, parentIds, attributes, options);
            }
            catch (FaultException e)
            {
                logger.Error(e, "Server-side error while creating '{0}' with  attributes '{1}' and options '{2}'.", objectTypeName, attributes, options);
                throw new SelvanoWebServiceException(WebServiceExceptionType.InternalServerError, e.Message, e);
            }
            catch (CommunicationException e)
            {
                logger.Error(e, "Communication error while creating '{0}' with  attributes '{1}' and options '{2}'.", objectTypeName, attributes, options);
                throw new SelvanoWebServiceException(WebServiceExceptionType.UnspecifiedError, e.Message, e);
            }
        }

        public void SetBinaryData(string fullId, string targetBinaryDataAttribute, MemoryStream data, string fileName)
        {
            try
            {
                // MemoryStream.ToArray copies the whole buffer whatever the stream's Position is,
                // so callers do not need to rewind before passing the stream. The options argument
                // is sent as null.
                serviceClient.SetBinaryData(sessionId, fullId, targetBinaryDataAttribute, new BinaryData(data.ToArray(), fileName, string.Empty), null);
            }
            catch (FaultException e)
            {
                logger.Error(e, "Server-side error while setting '{1}' for '{0}'.", fullId, targetBinaryDataAttribute);
                throw new SelvanoWebServiceException(WebServiceExceptionType.InternalServerError, e.Message, e);
            }
            catch (CommunicationException e)
            {
                logger.Error(e, "Communication error while setting '{1}' for '{0}'.", fullId, targetBinaryDataAttribute);
                throw new SelvanoWebServiceException(WebServiceExceptionType.UnspecifiedError, e.Message, e);
            }
        }

        public void SetProperty(string objectId, string propertyName, string value)
        {
            try
            {
                // The value is sent as given with null options, and the cache is not updated, so a
                // cached GetProperty result for this attribute can still be returned later.
                serviceClient.SetAttribute(sessionId, objectId, propertyName, value, null);
            }
            catch (FaultException e)
            {
                logger.Error(e, "Server-side error while setting '{1}'='{2}' for '{0}'.", objectId, propertyName, value);
                throw new SelvanoWebServiceException(WebServiceExceptionType.InternalServerError, e.Message, e);
            }
            catch (CommunicationException e)
            {
                logger.Error(e, "Communication error while setting '{1}'='{2}' for '{0}'.", objectId, propertyName, value);
                throw new SelvanoWebServiceException(WebServiceExceptionType.UnspecifiedError, e.Message, e);
            }
        }

        #endregion
    }
}
