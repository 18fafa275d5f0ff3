using System.Collections.Generic;
using Selvano.Utils;
using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.WebServices.BaseInterface
{
    /// <summary>
    /// Manages Workflow engine.
    /// </summary>
    public interface IWorkflowManager
    {
        /// <summary>
        /// Signals the manager the it can start loading workflows.
        /// </summary>
        /// <param name="service">WebService object.</param>
        /// <returns>True, if the start was legit. False otherwise.</returns>
        bool Initialize(IWebServiceCore service);

        /// <summary>
        /// Gets the readonly access to web service objects.
        /// </summary>
        /// <returns>A WebService object.</returns>
        IService GetWebServiceClient();

        /// <summary>
        /// Unlike GetWebServiceClient, this returns the core, which includes write operations and
        /// event subscription.
        /// </summary>
        IWebServiceCore GetWebServiceCore();

        /// <summary>
        /// Adds style for attribute.
        /// </summary>
        /// <param name="triggeringUserId">User ID</param>
        /// <param name="ticketId">Workflow ticket ID</param>
        /// <param name="attribute">Attribute name</param>
        /// <param name="styleName">Style name</param>
        void AddStyleForAttribute(int triggeringUserId, string ticketId, string attribute, string styleName);

        /// <summary>
        /// Removes style for attribute
        /// </summary>
        /// <param name="triggeringUserId">User ID</param>
        /// <param name="ticketId">Workflow ticket ID</param>
        /// <param name="attribute">Attribute name</param>
        /// <param name="styleName">Style name</param>
        void RemoveStyleForAttribute(int triggeringUserId, string ticketId, string attribute, string styleName);

        /// <summary>
        /// Gets active styles for ticket and its attribute.
        /// </summary>
        /// <param name="ticketId">Ticket ID.</param>
        /// <param name="attribute">Attribute name</param>
        /// <returns>Active styles split into sequence.</returns>
        IEnumerable<string> GetActiveStylesForAttribute(string ticketId, string attribute);

        /// <summary>
        /// Retrieves a ticket for given object and workflow. If flagged, then the ticket is created if not found.
        /// </summary>
        /// <param name="triggeringUserId">The user creating the ticket.</param>
        /// <param name="objectId">Object identifier.</param>
        /// <param name="workflowSymbol">Workflow symbol.</param>
        /// <param name="createIfNotFound">Create the ticket if not found.</param>
        /// <returns>Ticket identifier if found, NULL if not.</returns>
        string GetWorkflowTicketForObject(int triggeringUserId, string objectId, string workflowSymbol, bool createIfNotFound);

        /// <summary>
        /// Sets attribute values on an object. This method mimics the behaviour of PerformObjectOperation with _attributes operation and can be used to set any actual attribute
        /// (which can't be set in process reserializations). However, this method assumes to be run in the context of a Workflow.
        /// </summary>
        /// <param name="triggeringUserId">The user performing the operation.</param>
        /// <param name="objectId">Object identifier.</param>
        /// <param name="values">Dictionary of attribute names and new values.</param>
        /// <param name="options">Object options.</param>
        void SetAttributeValues(int triggeringUserId, string objectId, IDictionary<string, string> values, string options);

        #region ObjectOperations

        /// <summary>
        /// Creates an object.
        /// </summary>
        /// <param name="triggeringUserId">The user performing the operation.</param>
        /// <param name="namespaceId">Namespace id.</param>
        /// <param name="objectTypeName">Object type name.</param>
        /// <param name="name">Name for the object.</param>
        /// <param name="parentIds">Parent object identifier.</param>
        /// <param name="attributes">Object attributes.</param>
        /// <param name="options">Object options identified with a name (string pair[0]) and an expression defining the value (string pair[1]).</param>
        /// <returns>Object identifier.</returns>
        string CreateObject(int triggeringUserId, string namespaceId, string objectTypeName, string name, string parentIds,
            IDictionary<string, string> attributes, string options);

        /// <summary>
        /// Creates a copy of one or more objects.
        /// </summary>
        /// <param name="triggeringUserId">The user performing the operation.</param>
        /// <param name="objectIds">Object identifier(s).</param>
        /// <param name="parentIds">Parent object identifier.</param>
        /// <param name="attributes">Object attributes.</param>
        /// <param name="options">Object options identified with a name (string pair[0]) and an expression defining the value (string pair[1]).</param>
        /// <returns>Created object identifier.</returns>
        string CreateCopy(int triggeringUserId, string objectIds, string parentIds, IDictionary<string, string> attributes,
            string options);

        /// <summary>
        /// Deletes objects.
        /// </summary>
        /// <param name="triggeringUserId">The user performing the operation.</param>
        /// <param name="objectIds">Object identifier(s).</param>
        /// <param name="options">Object options identified with a name (string pair[0]) and an expression defining the value (string pair[1]).</param>
        void DeleteObject(int triggeringUserId, string objectIds, string options);

        #endregion

        #region Value operations

        /// <summary>
        /// Sets a binary data for an attribute.
        /// </summary>
        /// <param name="triggeringUserId">The user performing the operation.</param>
        /// <param name="objectIds">Object identifier(s).</param>
        /// <param name="attribute">Attribute name.</param>
        /// <param name="value">New binary data value.</param>
        /// <param name="options">Object options identified with a name (string pair[0]) and an expression defining the value (string pair[1]).</param>
        void SetBinaryData(int triggeringUserId, string objectIds, string attribute, BinaryData value, string options);

        #endregion

        #region Relationship operations

        /// <summary>
        /// Modifies a reference attribute pointing to objects on previously specified objects.
        /// </summary>
        /// <param name="triggeringUserId">The user performing the operation.</param>
        /// <param name="objectIds">Object identifier(s).</param>
        /// <param name="referenceAttribute">Reference attribute name.</param>
        /// <param name="targetObjectIds">Target object identifier(s).</param>
        /// <param name="options">Object options identified with a name (string pair[0]) and an expression defining the value (string pair[1]).</param>
        void ModifyReference(int triggeringUserId, string objectIds, string referenceAttribute, string targetObjectIds, string options);

        #endregion

        #region Workflow

        /// <summary>
        /// Creates a workflow ticket for target.
        /// </summary>
        /// <param name="sessionId">Session identifier.</param>
        /// <param name="triggeringUserId">The user performing the operation.</param>
        /// <param name="targetId">Target object identifier.</param>
        /// <param name="workflowIdStr">Workflow identifier(s).</param>
        /// <param name="options">Object options identified with a name (string pair[0]) and an expression defining the value (string pair[1]).</param>
        /// <returns>The identifier of the created ticket.</returns>
        string CreateWorkflowTicket(string sessionId, int triggeringUserId, string targetId, string workflowIdStr, string options);

        /// <summary>
        /// Triggers a workflow.
        /// </summary>
        /// <param name="triggeringUserId">The user performing the operation.</param>
        /// <param name="ticketId">Identifier of the workflow ticket.</param>
        /// <param name="parameter">Workflow parameter.</param>
        /// <returns>Error code.</returns>
        ErrorCode TriggerWorkflow(int triggeringUserId, int ticketId, string parameter);

        // CALLBACKS FROM PROCESSGUIDE

        ErrorCode OnWorkflowLoaded(int workflowId, string symbol, int flags, string definition, string ticketIds, string boundToTypes, string status, string targetSettings);

        /// <summary>
        /// Counterpart of OnWorkflowLoaded, keyed only by the workflow id.
        /// </summary>
        ErrorCode OnWorkflowUnloaded(int workflowId);

        /// <summary>
        /// Connects a ticket to its workflow and target object.
        /// </summary>
        ErrorCode OnWorkflowTicketLoaded(int ticketId, int workflowId, string targetId, string status, string targetSettings);

        /// <summary>
        /// Counterpart of OnWorkflowTicketLoaded, keyed only by the ticket id.
        /// </summary>
        ErrorCode OnWorkflowTicketUnloaded(int ticketId);

        #endregion
    }

    /// <summary>
    /// Any (0) matches every product.
    /// </summary>
    public enum ProductId
    {
        /// <summary>
        /// Match any product.
        /// </summary>
        Any = 0,
        /// <summary>
        /// The values are explicit and 2 is not assigned. Keep the numbers as they are rather than
        /// renumbering.
        /// </summary>
        SC = 1,
        PG = 3,
        PO = 4,
        UM = 5
    }
}
