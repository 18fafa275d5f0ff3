/*
 * Searches actions by name text and lists the properties that can be shown for an action. Search
 * takes the data provider from the shared configuration, turns the free text into a Find filter
 * through the base class, runs one query over the actions set and maps each returned row to a
 * SearchResultObject through the object factory. SupportedTypes, GetSupportedSubtypes and
 * GetScopeHierarchy are not overridden, so this strategy reports no types, no subtypes and a null
 * scope hierarchy.
 */
using System.Collections.Generic;
using System.Linq;
using Ninject.Core.Logging;
using Selvano.Reporting.Word.BusinessLogic.WebServiceClient;
using Ninject.Core;
using IObjectFactory = Selvano.Reporting.Word.BusinessLogic.WebServiceClient.IObjectFactory;

namespace Selvano.Reporting.Word.BusinessLogic.Search
{
    public class ActionsSearchStrategy : SearchStrategyBase
    {
        [Inject]
        public ActionsSearchStrategy(IConfiguration configurationInstance, IObjectFactory objectFactoryInstance, ILogger loggerInstance)
            : base(configurationInstance, objectFactoryInstance, loggerInstance)
        {
        }

        public override IEnumerable<SearchResultObject> Search(SearchCriteria searchCriteria)
        {
            var dataProvider = Configuration.DataProvider;
            // A missing provider gives an empty list rather than an exception, so callers can
            // enumerate the result without a null check.
            if (dataProvider == null)
            {
                Logger.Warn("Could not create data provider.");
                return new List<SearchResultObject>(0);
            }

            var searchText = GetSearchCriteria(searchCriteria.Text);
            Logger.Debug("Limit actions with criteria: {0}", searchText);
            // SearchRoots and TypeNames are not used here; only the text narrows the query, and an
            // empty text passes an empty filter argument.
            var resultSet = dataProvider.ExecuteQuery("[PO].Actions(ExcludeInaccessible=\"1\")", searchText, string.Empty, string.Empty, "set_default, TypeGroupName");
            Logger.Debug("Found actions: {0}", resultSet.TotalResultsReturned);
            if (resultSet.TotalResultsReturned <= 0)
            {
                return new List<SearchResultObject>(0);
            }
            // Select is lazy: the factory runs each time the returned sequence is enumerated, not
            // here.
            var actionObjects = resultSet.ChildElements.OfType<WebServices.BaseInterface.Objects.ResultObject>().Select(resultRow => ObjectFactory.CreateObject<SearchResultObject>(resultRow));
            return actionObjects;
        }

        public override IEnumerable<TypePropertyDescriptor> GetPropertiesByType(string typeName)
        {
            // The list is the same whatever typeName is passed.
            var descriptors = new List<TypePropertyDescriptor>
            {
                new TypePropertyDescriptor("Name"),
                new TypePropertyDescriptor("Description"),
                new TypePropertyDescriptor("TypeName", "Action Type"),
                new TypePropertyDescriptor("ModifiedDateTime", "Last Modified Date"),
                new TypePropertyDescriptor("CreatedDate", "Created Date"),
                new TypePropertyDescriptor("Creator.FullName", "Created By"),
                new TypePropertyDescriptor("Modifier.FullName", "Last Modifier"),
                new TypePropertyDescriptor("PublishType", "Publish Type")
            };

            return descriptors;
        }
    }
}
