/*
 * Holds the shared parts of every search strategy: the configuration, object factory and logger
 * supplied by the constructor, defaults for the optional members, lookup by object ids, and the
 * conversion of free text into a Find filter. Subclasses implement Search and GetPropertiesByType
 * and read the data provider from Configuration on each call. The defaults return empty lists for
 * types and subtypes and null for the scope hierarchy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ninject.Core.Logging;
using Selvano.Reporting.Word.BusinessLogic.Model;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;
using Selvano.Reporting.Word.BusinessLogic.WebServiceClient;

namespace Selvano.Reporting.Word.BusinessLogic.Search
{
    public abstract class SearchStrategyBase : ISearchStrategy
    {
        public abstract IEnumerable<SearchResultObject> Search(SearchCriteria searchCriteria);

        public abstract IEnumerable<TypePropertyDescriptor> GetPropertiesByType(string typeName);

        protected SearchStrategyBase(IConfiguration configurationContainer, IObjectFactory objectFactoryInstance, ILogger loggerInstance)
        {
            this.Configuration = configurationContainer;
            ObjectFactory = objectFactoryInstance;
            Logger = loggerInstance;
        }

        public virtual IEnumerable<string> SupportedTypes
        {
            get
            {
                // Strategies that do not override this report no supported types.
                return new List<string>(0);
            }
        }

        protected IObjectFactory ObjectFactory { get; private set; }

        protected IConfiguration Configuration { get; private set; }

        protected Ninject.Core.Logging.ILogger Logger { get; private set; }

        public virtual IEnumerable<BaseObject> GetSupportedSubtypes(string rootType, string hierarchyRootId)
        {
            return new List<BaseObject>(0);
        }

        public IEnumerable<SearchResultObject> SearchByIds(IList<string> searchObjectIds)
        {
            var dataProvider = Configuration.DataProvider;
            // A missing provider, a null list or an empty list returns an empty result before any
            // query is sent.
            if (dataProvider == null || searchObjectIds == null || searchObjectIds.Count <= 0)
            {
                return new List<SearchResultObject>(0);
            }
            // Build command line: [Id1,Id2,...].
            var commandLinePart = searchObjectIds.Aggregate(string.Empty, (value, nextValue) => string.IsNullOrEmpty(value) ? nextValue : value + "," + nextValue);
            var selectCommandLine = "[" + commandLinePart + "]";
            // The two-argument overload requests fullname and prettyname with the default set.
            var resultSet = dataProvider.ExecuteQuery(selectCommandLine, "set_default, fullname, prettyname");
            if (resultSet.TotalResultsReturned <= 0)
            {
                return new List<SearchResultObject>();
            }
            var searchResultObjects = resultSet.ChildElements.OfType<WebServices.BaseInterface.Objects.ResultObject>().Select(resultObject => ObjectFactory.CreateObject<SearchResultObject>(resultObject));
            return searchResultObjects;
        }

        /// <summary>
        /// Gets searchable scopes i.e the model hierarchy structure.
        /// </summary>
        /// <param name="hierarchyRootId">Hierarchy root id.</param>
        /// <returns>search scopes</returns>
        public virtual GenericFolder<BaseObject> GetScopeHierarchy(string hierarchyRootId)
        {
            // Callers must accept null from strategies that do not override this.
            return null;
        }

        /// <summary>
        /// Example: He said "Hi" becomes Find("he said ""hi""", Lower(name)); quotes are doubled
        /// and the text is lowered to match Lower(name). Null or empty text gives an empty string,
        /// which strategies pass as no filter.
        /// </summary>
        protected static string GetSearchCriteria(string searchText)
        {
            if (!string.IsNullOrEmpty(searchText))
            {
                return string.Format(CultureInfo.InvariantCulture, "Find(\"{0}\", Lower(name))", searchText.ToLowerInvariant().Replace("\"", "\"\""));
            }
            return string.Empty;
        }
    }
}
