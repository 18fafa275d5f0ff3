using System.Collections.Generic;
using Selvano.Reporting.Word.BusinessLogic.Model;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;

namespace Selvano.Reporting.Word.BusinessLogic.Search
{
    /// <summary>
    /// Interface for search strategies. A search instance handles value type
    /// searches or hierarchy type searches for their known IDs.
    /// </summary>
    public interface ISearchStrategy
    {
        /// <summary>
        /// Gets the supported types.
        /// </summary>
        /// <value>The supported types.</value>
        IEnumerable<string> SupportedTypes { get; }

        /// <summary>
        /// Gets the supported subtypes for a given type.
        /// </summary>
        /// <param name="rootType">Start Type.</param>
        /// <param name="hierarchyRootId">Hierarchy details hierarchyRootId.</param>
        /// <returns>Collection of types which are subtypes of parameter type.</returns>
        IEnumerable<BaseObject> GetSupportedSubtypes(string rootType, string hierarchyRootId);

        /// <summary>
        /// Searches items by element IDs given.
        /// </summary>
        /// <param name="searchObjectIds">The search object ids.</param>
        /// <returns>Result set containing results of the search</returns>
        IEnumerable<SearchResultObject> SearchByIds(IList<string> searchObjectIds);

        /// <summary>
        /// Gets the scope hierarchy.
        /// </summary>
        /// <param name="hierarchyRootId">The hierarchy root id.</param>
        /// <returns>The hierarchy of base objects.</returns>
        GenericFolder<BaseObject> GetScopeHierarchy(string hierarchyRootId);

        /// <summary>
        /// Searches the specified search options.
        /// </summary>
        /// <param name="searchCriteria">Object holding search criteria.</param>
        /// <returns>Result set containing results of the search</returns>
        IEnumerable<SearchResultObject> Search(SearchCriteria searchCriteria);

        /// <summary>
        /// Gets the properties by type.
        /// </summary>
        /// <param name="typeName">Name of the type.</param>
        /// <returns>Collection of properties</returns>
        IEnumerable<TypePropertyDescriptor> GetPropertiesByType(string typeName);
    }
}
