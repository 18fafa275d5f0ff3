/*
 * Searches users and groups in the user-management area of the web service, and describes which
 * properties each of those types offers. Search builds a filtered subobject query from the
 * criteria's type list, turns the criteria text into a search string through GetSearchCriteria,
 * and lets the object factory create a SearchResultObject per row. The provider is read straight
 * from the configuration on each search, and the result is empty when the provider or the type
 * list is missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ninject.Core;
using Ninject.Core.Logging;
using Selvano.Reporting.Word.BusinessLogic.WebServiceClient;
using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.Reporting.Word.BusinessLogic.Search
{
    public class UsersGroupsSearchStrategy : SearchStrategyBase
    {
        [Inject]
        public UsersGroupsSearchStrategy(IConfiguration configurationInstance, IObjectFactory objectFactoryInstance,
            ILogger loggerInstance)
            : base(configurationInstance, objectFactoryInstance, loggerInstance)
        {
        }

        public override IEnumerable<string> SupportedTypes
        {
            // A new list is built on every read.
            get { return new List<string> { "user", "group" }; }
        }

        public override IEnumerable<SearchResultObject> Search(SearchCriteria searchCriteria)
        {
            ISelvanoWebServiceDataProvider provider = Configuration.DataProvider;
            if (provider == null)
            {
                Logger.Warn("Could not create data provider.");
                return new List<SearchResultObject>(0);
            }
            string typeCriteria = searchCriteria.TypeCriteria;
            if (string.IsNullOrEmpty(typeCriteria))
            {
                Logger.Warn("No types to search from.");
                return new List<SearchResultObject>(0);
            }
            // For TypeCriteria "user" the query is [UM].SubObjects.Filter(Include="user",
            // ExcludeInaccessible="1").
            string query = string.Format(CultureInfo.InvariantCulture,
                "[UM].SubObjects.Filter(Include=\"{0}\", ExcludeInaccessible=\"1\")", typeCriteria);
            string searchString = GetSearchCriteria(searchCriteria.Text);
            const string sortBy = "set_default, TypeGroupName, PrettyName, FullName";
            // The sortBy constant goes in the fifth position, with empty strings in the third and
            // fourth.
            ResultSet results = provider.ExecuteQuery(query, searchString, string.Empty, string.Empty, sortBy);
            Logger.Debug("Found {0} users / groups with criteria {1}.", results.TotalResultsReturned, searchString);
            if (results.TotalResultsReturned <= 0)
            {
                return new List<SearchResultObject>(0);
            }

            // Deferred: the factory creates results again on each enumeration.
            return
              results.ChildElements.OfType<ResultObject>().Select(resultRow => ObjectFactory.CreateObject<SearchResultObject>(resultRow));
        }

        public override IEnumerable<TypePropertyDescriptor> GetPropertiesByType(string typeName)
        {
            // Description is included for every type name.
            var commonProperties = new List<TypePropertyDescriptor> { new TypePropertyDescriptor("Description") };

            // A null or empty type name, or one containing "user" in any case, gets the four user
            // properties. This test runs first, so a name containing both "user" and "group" is
            // treated as a user. For example, "Group" yields Description plus PrettyName paired
            // with "Name", while "role" yields only Description.
            if (string.IsNullOrEmpty(typeName) || typeName.IndexOf("user", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                commonProperties.AddRange(new List<TypePropertyDescriptor>
                                              {
                                                  new TypePropertyDescriptor("FullName", "Full Name"),
                                                  new TypePropertyDescriptor("PrettyName", "Full Name with Login Name"),
                                                  new TypePropertyDescriptor("Telephone", "Phone Number"),
                                                  new TypePropertyDescriptor("Email", "E-Mail")
                                              });
            }
            else if (typeName.IndexOf("group", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                commonProperties.AddRange(new List<TypePropertyDescriptor>
                                              {
                                                  new TypePropertyDescriptor("PrettyName", "Name")
                                              });
            }
            return commonProperties;
        }
    }
}
