using System.Collections.Specialized;
using System.ServiceModel;
using Selvano.WebServices.BaseInterface.Events;
using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.WebServices.BaseInterface
{
    /// <summary>
    /// Interface for SELVANO ProcessGuide web service core.
    /// </summary>
    public interface IWebServiceCore
    {
        /// <summary>
        /// Returns the client object for web service.
        /// </summary>
        /// <returns>Client object.</returns>
        IService GetClient();

        /// <summary>
        /// Adds a subscriber which will receive web service events.
        /// </summary>
        /// <param name="callback">Callback object.</param>
        void AddEventSubscriber(IServiceCallback callback);

        /// <summary>
        /// Removes an existing event subscriber.
        /// </summary>
        /// <param name="callback">Callback object.</param>
        void RemoveEventSubscriber(IServiceCallback callback);

        /// <summary>
        /// Sends an email.
        /// </summary>
        /// <param name="from">From email address</param>
        /// <param name="replyTo">Reply-To email address (Note: not supported in .NET 4.5)</param>
        /// <param name="to">To email address(es)</param>
        /// <param name="toCc">CC email address(es)</param>
        /// <param name="toBcc">BCC email address(es)</param>
        /// <param name="subject">Email subject</param>
        /// <param name="body">Email body</param>
        /// <param name="isBodyHtml">True if the body is formatted with HTML</param>
        /// <returns>True if the email was sent succesfully</returns>
        bool SendEmail(string from, string replyTo, string to, string toCc, string toBcc, string subject, string body, bool isBodyHtml = true, StringDictionary extraHeaders = null);

        #region ObjectOperations

        /// <summary>
        /// Creates an object.
        /// </summary>
        /// <param name="sessionId">ProcessGuide session identifier.</param>
        /// <param name="triggeringUserId">User identifier of the user in the sesson identified by <paramref name="sessionId"/>.</param>
        /// <param name="namespaceId">Namespace id.</param>
        /// <param name="objectTypeName">Object type name.</param>
        /// <param name="name">Name for the object.</param>
        /// <param name="parentIds">ID(s) of the parent(s) for the object.</param>
        /// <param name="attributes">Attributes identified with a name (string pair[0]) and an expression defining the value (string pair[1]).</param>
        /// <param name="options">Object options identified with a name (string pair[0]) and an expression defining the value (string pair[1]).</param>
        /// <returns>Identifier of the created object.</returns>
        /// <exception cref="System.ArgumentException"><paramref name="sessionId"/> is null or empty</exception>
        /// <exception cref="System.ArgumentException"><paramref name="namespaceId"/> is null or empty</exception>
        /// <exception cref="System.ArgumentException"><paramref name="name"/> is null or empty</exception>
        /// <exception cref="SelvanoException">Object creation has failed.</exception>
        string CreateObject(string sessionId, int triggeringUserId, string namespaceId, string objectTypeName, string name,
            string parentIds, string[][] attributes, string options);

        /// <summary>
        /// Copies object(s).
        /// </summary>
        /// <param name="sessionId">ProcessGuide session identifier.</param>
        /// <param name="triggeringUserId">User identifier of the user in the sesson identified by <paramref name="sessionId"/>.</param>
        /// <param name="objectIds">Identifiers of the objects to copy.</param>
        /// <param name="parentIds">ID(s) of the parent(s) for the object.</param>
        /// <param name="attributes">Attributes identified with a name (string pair[0]) and an expression defining the value (string pair[1]).</param>
        /// <param name="options">Object options identified with a name (string pair[0]) and an expression defining the value (string pair[1]).</param>
        /// <returns>Identifier of the created copy.</returns>
        /// <exception cref="System.ArgumentException"><paramref name="sessionId"/> is null or empty</exception>
        /// <exception cref="System.ArgumentException"><paramref name="objectIds"/> is null or empty</exception>
        /// <exception cref="System.ArgumentException"><paramref name="parentIds"/> is null or empty</exception>
        /// <exception cref="SelvanoException">Copying has failed.</exception>
        string CreateCopy(string sessionId, int triggeringUserId, string objectIds, string parentIds, string[][] attributes, string options);

        /// <summary>
        /// Deletes an object.
        /// </summary>
        /// <param name="sessionId">ProcessGuide session identifier.</param>
        /// <param name="triggeringUserId">User identifier of the user in the sesson identified by <paramref name="sessionId"/>.</param>
        /// <param name="objectIds">Identifier of the object(s) to delete.</param>
        /// <param name="options">Options identified with a name (string pair[0]) and an expression defining the value (string pair[1]).</param>
        /// <exception cref="System.ArgumentException"><paramref name="sessionId"/> is null or empty</exception>
        /// <exception cref="System.ArgumentException"><paramref name="objectIds"/> is null or empty</exception>
        /// <exception cref="SelvanoException">Object deletion has failed.</exception>
        void DeleteObject(string sessionId, int triggeringUserId, string objectIds, string options);

        #endregion

        #region Relationship operations

        /// <summary>
        /// Sets an attribute(s) for an object. Throws a SelvanoException in case of failure.
        /// </summary>
        /// <param name="sessionId">session identifier</param>
        /// <param name="triggeringUserId">User identifier of the user in the sesson identified by <paramref name="sessionId"/>.</param>
        /// <param name="objectIds">identifier(s) of the target object(s)</param>
        /// <param name="referenceAttribute">Name of the reference attribute</param>
        /// <param name="targetObjectIds">Target object identifier(s)</param>
        /// <param name="options">Options identified with a name (string pair[0]) and an expression defining the value (string pair[1]).</param>
        /// <exception cref="System.ArgumentException"><paramref name="sessionId"/> is null or empty</exception>
        /// <exception cref="System.ArgumentException"><paramref name="objectIds"/> is null or empty</exception>
        /// <exception cref="System.ArgumentException"><paramref name="referenceAttribute"/> is null or empty</exception>
        /// <exception cref="SelvanoException">Modifing the reference has failed.</exception>
        void ModifyReference(string sessionId, int triggeringUserId, string objectIds, string referenceAttribute,
            string targetObjectIds, string options);

        #endregion

        #region Value operations

        /// <summary>
        /// Sets an attribute for an object. Throws a SelvanoException in case of failure.
        /// </summary>
        /// <param name="sessionId">Session identifier.</param>
        /// <param name="triggeringUserId">User identifier of the user in the sesson identified by <paramref name="sessionId"/>.</param>
        /// <param name="objectIds">Object identifier(s).</param>
        /// <param name="attributes">Attributes identified with a name (string pair[0]) and an expression defining the value (string pair[1]).</param>
        /// <param name="options">Options identified with a name (string pair[0]) and an expression defining the value (string pair[1]).</param>
        /// <exception cref="System.ArgumentException"><paramref name="sessionId"/> is null or empty</exception>
        /// <exception cref="System.ArgumentException"><paramref name="objectIds"/> is null or empty</exception>
        /// <exception cref="System.ArgumentException"><paramref name="attributes"/> is null or empty</exception>
        /// <exception cref="SelvanoException">Setting the attributes has failed.</exception>
        void SetAttributes(string sessionId, int triggeringUserId, string objectIds, string[][] attributes, string options);

        /// <summary>
        /// Sets binary data for an object. Throws a SelvanoException in case of failure.
        /// </summary>
        /// <param name="sessionId">Session identifier.</param>
        /// <param name="triggeringUserId">User identifier of the user in the sesson identified by <paramref name="sessionId"/>.</param>
        /// <param name="objectIds">Object identifier(s).</param>
        /// <param name="attribute">Name of the attribute to set.</param>
        /// <param name="value">Binary data value.</param>
        /// <param name="options">Object options identified with a name (string pair[0]) and an expression defining the value (string pair[1]).</param>
        /// <exception cref="System.ArgumentException"><paramref name="sessionId"/> is null or empty</exception>
        /// <exception cref="System.ArgumentException"><paramref name="objectIds"/> is null or empty</exception>
        /// <exception cref="System.ArgumentException"><paramref name="attribute"/> is null or empty</exception>
        /// <exception cref="SelvanoException">Setting the value has failed.</exception>
        void SetBinaryData(string sessionId, int triggeringUserId, string objectIds, string attribute, BinaryData value, string options);

        #endregion

        #region Workflow

        /// <summary>
        /// Gets a value from a user identified by the session identifier.
        /// </summary>
        /// <param name="sessionId">Session identifier.</param>
        /// <returns>A corresponding user ID.</returns>
        int GetUserIdForSessionId(string sessionId);

        /// <summary>
        /// Performs an operation on an object. An operation can be used to switch a value or to trigger workflow. Throws a SelvanoException in case of failure.
        /// </summary>
        /// <param name="sessionId">session identifier</param>
        /// <param name="triggeringUserId">User identifier of the user in the sesson identified by <paramref name="sessionId"/>.</param>
        /// <param name="objectId">object identifier </param>
        /// <param name="operation">The performed operation.</param>
        /// <param name="options">Operation options identified with a name (string pair[0]) and an expression defining the value (string pair[1]).</param>
        /// <returns>Return value of the operation.</returns>
        /// <exception cref="System.ArgumentException"><paramref name="sessionId"/> is null or empty</exception>
        /// <exception cref="System.ArgumentException"><paramref name="objectId"/> is null or empty</exception>
        /// <exception cref="System.ArgumentException"><paramref name="operation"/> is null or empty</exception>
        /// <exception cref="SelvanoException">Operation encountered a problem.</exception>
        string PerformObjectOperation(string sessionId, int triggeringUserId, string objectId, string operation, string options);
        #endregion
    }
}
