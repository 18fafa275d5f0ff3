using System.Collections.Generic;
using Selvano.Reporting.Word.BusinessLogic.Model;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;
using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.Reporting.Word.BusinessLogic
{
    /// <summary>
    /// Handles Selvano API calls about instances and elements of various models.
    /// This should only be models described in the metamodel.
    /// </summary>
    public interface IGenericObjectManager
    {
        /// <summary>
        /// Queries objects.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="attributes">The attributes.</param>
        /// <returns>List of objects</returns>
        List<GenericObject> GetQueriedObjects(string query, string attributes);

        /// <summary>
        /// Gets the objects property.
        /// </summary>
        /// <param name="objectId">The object id.</param>
        /// <param name="property">The property name.</param>
        /// <returns>Requested property</returns>
        string GetObjectsProperty(string objectId, string property);

        /// <summary>
        /// Checks the data connection and throws exception if connection cannot be enstablished.
        /// </summary>
        void CheckServiceClientDataConnection();
    }
}
