using Selvano.WebServices.BaseInterface.Objects;
using System;
using System.Drawing;

namespace Selvano.Reporting.Word.BusinessLogic.WebServiceClient
{
    /// <summary>
    /// Operation interface for SELVANO Web Service.
    /// </summary>
    public interface ISelvanoWebServiceDataProvider
    {
        /// <summary>
        /// Gets or sets a value indicating whether the web service should handle user authentication by using currently logged in Windows domain user credentials.
        /// Default value is false.
        /// </summary>
        bool UseIwa { get; set; }

        /// <summary>
        /// Opens a new web service session and authenticates the session.
        /// </summary>
        /// <param name="serverEndpoint">Address of the SELVANO Web Service.</param>
        /// <param name="userName">SELVANO user name.</param>
        /// <param name="password">SELVANO user password.</param>
        /// <returns>Flag telling whether the query was successful.</returns>
        bool OpenSession(Uri serverEndpoint, string userName, string password);

        /// <summary>
        /// Closes the web service session by releasing used host server capacity.
        /// </summary>
        void CloseSession();

        /// <summary>
        /// Gets a single property value.
        /// </summary>
        /// <param name="objectId">Full ID of the object.</param>
        /// <param name="propertyName">Name of the property.</param>
        /// <returns>Value of the property.</returns>
        string GetProperty(string objectId, string propertyName);

        /// <summary>
        /// Gets a single property value.
        /// </summary>
        /// <param name="objectId">Full ID of the object.</param>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="options">Option for the property.</param>
        /// <returns>Value of the property.</returns>
        string GetProperty(string objectId, string propertyName, string options);

        /// <summary>
        /// Sets a property value.
        /// </summary>
        /// <param name="objectId">Full ID of the object.</param>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="value">Value of the property.</param>
        void SetProperty(string objectId, string propertyName, string value);

        /// <summary>
        /// Creates a new object.
        /// </summary>
        /// <param name="objectNamespace">Object namespace.</param>
        /// <param name="objectTypeName">Object type name.</param>
        /// <param name="name">Name of the object.</param>
        /// <param name="parentIds">ID(s) of the parent object(s) that the new object is placed under.</param>
        /// <param name="attributes">An array of KEY-VALUE pairs that provide extra information for the object creation process.</param>
        /// <param name="options">Optional extra parameters.</param>
        /// <returns>Full ID of the object.</returns>
        string CreateObject(string objectNamespace, string objectTypeName, string name, string parentIds, string[][] attributes, string options);

        /// <summary>
        /// Sets a binary data.
        /// </summary>
        /// <param name="fullId">Full ID of the object.</param>
        /// <param name="targetBinaryDataAttribute">Name of the binary data attribute.</param>
        /// <param name="data">Binary data.</param>
        /// <param name="fileName">Name of the file with extension.</param>
        void SetBinaryData(string fullId, string targetBinaryDataAttribute, System.IO.MemoryStream data, string fileName);

        /// <summary>
        /// Executes a query of objects.
        /// </summary>
        /// <param name="query">Query that identifies the objects to return</param>
        /// <param name="attributes">Object data attributes that are wanted in the returned result</param>
        /// <returns>Result containing the objects information</returns>
        ResultSet ExecuteQuery(string query, string attributes);

        /// <summary>
        /// Executes a query of objects.
        /// </summary>
        /// <param name="query">Query that identifies the objects to return.</param>
        /// <param name="criteria">Additional criteria.</param>
        /// <param name="sortBy">Attributes used for sorting the result.</param>
        /// <param name="options">Optional extra parameters.</param>
        /// <param name="attributes">Object data attributes that are wanted in the returned result.</param>
        /// <returns>Result containing the objects information.</returns>
        ResultSet ExecuteQuery(string query, string criteria, string sortBy, string options, string attributes);

        /// <summary>
        /// Gets a tag image.
        /// </summary>
        /// <param name="objectId">Full ID of the object (= tag ID).</param>
        /// <param name="options">Image type.</param>
        /// <returns>Image.</returns>
        Image GetImage(string objectId, string options);

        /// <summary>
        /// Gets a binary data.
        /// </summary>
        /// <param name="objectId">Full ID of the object.</param>
        /// <param name="attributes">Attributes to return.</param>
        /// <param name="options">Optional extra parameters.</param>
        /// <returns>Binary data attribute.</returns>
        BinaryData GetBinaryData(string objectId, string attributes, string options);

        /// <summary>
        /// Removes objects.
        /// </summary>
        /// <param name="objectsIds">The list of ID strings separated by a semicolon.</param>
        /// <param name="options">Optional extra parameters.</param>
        void RemoveObjects(string objectsIds, string options);
    }
}
