/*
 * Searches a scorecard model under chosen scorecards, builds the scorecard tree used to choose
 * them and lists the properties each result type can show. GetScopeHierarchy turns the scorecard
 * manager's hierarchy into nested folders; their ids come back as SearchCriteria.SearchRoots.
 * Search joins, for each root, a query for the root itself and a recursive query over its measures
 * hierarchy into one script collected in @Result, then maps the returned rows through the object
 * factory. GetPropertiesByType widens the common property list by matching words in the type name.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Ninject.Core.Logging;
using Selvano.Reporting.Word.BusinessLogic.Model;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;
using Selvano.Reporting.Word.BusinessLogic.Tag;
using Selvano.Reporting.Word.BusinessLogic.WebServiceClient;
using Ninject.Core;

namespace Selvano.Reporting.Word.BusinessLogic.Search
{
    public class ScoreCardModelSearchStrategy : SearchStrategyBase
    {
        /// <summary>
        /// Supplies element types and the scorecard hierarchy; it is set once in the constructor.
        /// </summary>
        private readonly IScoreCardManager scoreCardManager;

        [Inject]
        public ScoreCardModelSearchStrategy(IConfiguration configurationInstance, IScoreCardManager scoreCardManagerInstance, IObjectFactory objectFactoryInstance, ILogger loggerInstance)
            : base(configurationInstance, objectFactoryInstance, loggerInstance)
        {
            scoreCardManager = scoreCardManagerInstance;
        }

        public override IEnumerable<string> SupportedTypes
        {
            get
            {
                // A new list on every call.
                return new List<string>
                {
                    "Scorecard",
                    "Element"
                };
            }
        }
        
        public override IEnumerable<BaseObject> GetSupportedSubtypes(string rootType, string hierarchyRootId)
        {
            // Only "Element" has subtypes; unlike the process guide manager, the root type is not
            // passed on, only the hierarchy root id. "Scorecard" and any other type get an empty
            // list.
            if (rootType == "Element")
                return scoreCardManager.GetElementTypes(hierarchyRootId);

            return new List<BaseObject>(0);
        }

        public override GenericFolder<BaseObject> GetScopeHierarchy(string hierarchyRootId)
        {
            var scoreCards = scoreCardManager.GetScoreCardHierarchy(hierarchyRootId);
            // The root folder carries the hierarchy root id itself.
            var rootFolder = new GenericFolder<BaseObject>(hierarchyRootId) {Name = "All ScoreCards"};
            // Every scorecard is added, with no type check before it.
            foreach (var scoreCard in scoreCards)
            {
                var scoreCardFolder = new GenericFolder<BaseObject>(scoreCard.ObjectId) { Name = scoreCard.Name};
                rootFolder.Folders.Add(scoreCardFolder);
                if (scoreCard.ChildScoreCards.Count > 0)
                {
                    AddChildScoreCards(scoreCardFolder, scoreCard.ChildScoreCards);
                }
            }
            return rootFolder;
        }

        /// <summary>
        /// Recursion stops at scorecards with no children, so folders mirror the scorecard tree to
        /// its full depth.
        /// </summary>
        private static void AddChildScoreCards(GenericFolder<BaseObject> parent, IEnumerable<ScoreCard> scoreCards)
        {
            foreach (var scoreCard in scoreCards)
            {
                var scoreCardFolder = new GenericFolder<BaseObject>(scoreCard.ObjectId) { Name = scoreCard.Name };
                parent.Folders.Add(scoreCardFolder);
                if (scoreCard.ChildScoreCards.Count > 0)
                {
                    AddChildScoreCards(scoreCardFolder, scoreCard.ChildScoreCards);
                }
            }
        }

        public override IEnumerable<SearchResultObject> Search(SearchCriteria searchCriteria)
        {
            // When references are not wanted, objects with a reference id above zero are dropped
            // from the hierarchy part of the query; with IncludeReferences set the clause is left
            // out.
            var referenceCriteria = searchCriteria.IncludeReferences ? string.Empty : ", Criteria=\"not (referenceid > 0)\"";
            // Builds a format pattern whose {0} is the root id and {1} the type filter. The
            // pattern holds no other braces, so AppendFormat can fill it below.
            string commandLinePattern = string.Concat(
                "@Result += [{0}].HierarchyRoots(hierarchy=\"measures\").ChildObjects(keeporiginals=\"1\", recursive=\"1\").Filter(Include=\"{1}\", Exclude=\"\\\"Scorecard\\\"\"", 
                ", ExcludeInaccessible=\"1\"",
                referenceCriteria,
                ");"); 
            var dataProvider = Configuration.DataProvider;
            if (dataProvider == null)
            {
                Logger.Warn("Could not create data provider.");
                return new List<SearchResultObject>();
            }

            // Without a root or a type filter the method returns an empty list before any query is
            // run.
            if (searchCriteria.SearchRoots.Count <= 0)
            {
                return new List<SearchResultObject>(0);
            }
            var searchRootFilter = searchCriteria.TypeCriteria;
            if (string.IsNullOrEmpty(searchRootFilter))
            {
                return new List<SearchResultObject>(0);
            }

            var commandLine = new StringBuilder();
            // Each root adds two parts to @Result. Example: root R, TypeNames "Element",
            // references excluded: @Result += [R].Filter(Include="\"Element\"",
            // ExcludeInaccessible="1"); then @Result +=
            // [R].HierarchyRoots(hierarchy="measures").ChildObjects(keeporiginals="1",
            // recursive="1").Filter(Include="\"Element\"", Exclude="\"Scorecard\"",
            // ExcludeInaccessible="1", Criteria="not (referenceid > 0)");
            foreach (var searchRoot in searchCriteria.SearchRoots)
            {
                commandLine.AppendFormat(CultureInfo.InvariantCulture, "@Result += [{0}].Filter(Include=\"{1}\", ExcludeInaccessible=\"1\");", searchRoot, searchRootFilter);
                commandLine.AppendFormat(CultureInfo.InvariantCulture, commandLinePattern, searchRoot, searchRootFilter);
            }

            var searchQ = string.Format(CultureInfo.InvariantCulture, "{0} @Result;", commandLine);
            var searchText = GetSearchCriteria(searchCriteria.Text);
            // Passes "Index" as the third argument where the other strategies pass an empty
            // string.
            var resultSet = dataProvider.ExecuteQuery(searchQ, searchText, "Index", string.Empty, "set_default, TypeGroupName");
            Logger.Debug("Found {0} objects with criteria {1} from ScoreCard model {2}.", resultSet.TotalResultsReturned, searchText, searchCriteria.ModelId);
            if (resultSet.TotalResultsReturned <= 0)
            {
                return new List<SearchResultObject>(0);
            }
            // The sequence is lazy, so the factory runs again on each enumeration.
            var searchResultObjects = resultSet.ChildElements.OfType<WebServices.BaseInterface.Objects.ResultObject>().Select(resultRow => ObjectFactory.CreateObject<SearchResultObject>(resultRow));
            return searchResultObjects;
        }

        public override IEnumerable<TypePropertyDescriptor> GetPropertiesByType(string typeName)
        {
            // A null or empty type name counts as all types and gets every descriptor.
            var all = string.IsNullOrEmpty(typeName);
            var descriptors = new List<TypePropertyDescriptor>
            {
                new TypePropertyDescriptor("Name"),
                new TypePropertyDescriptor("Description"),
                new TypePropertyDescriptor("Symbol"),
                new TypePropertyDescriptor("TypeName", "Type Name"),
                new TypePropertyDescriptor("LastModifiedDate", "Last Modified Date"),
                new TypePropertyDescriptor("Creator.FullName", "Creator"),
                new TypePropertyDescriptor("CreatedDate", "Created Date"),
                new TypePropertyDescriptor("Owner.FullName", "Owner"),
                new TypePropertyDescriptor("Level"),
                new TypePropertyDescriptor("Order"),
                new TypePropertyDescriptor("Index"),
            };
            // A case-insensitive substring match, so any type name that contains "element"
            // qualifies. Example: "Element" gives the 11 common descriptors plus these 13, 24 in
            // all.
            if (all || typeName.IndexOf("Element", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                descriptors.AddRange(new List<TypePropertyDescriptor>
                {
                    new TypePropertyDescriptor("ScorecardSymbol", "Scorecard Symbol"),
                    new TypePropertyDescriptor("ElementTypeName", "Element Type"),
                    new TypePropertyDescriptor("ValueSettingsName", "Value Settings"),
                    new TypePropertyDescriptor("PeriodLevelName", "Period Level"),
                    new TypePropertyDescriptor("AccumulationRule", "Accumulation Rule"),
                    new TypePropertyDescriptor("GraphLayoutTemplate", "Default Graph Template"),
                    new TypePropertyDescriptor("Value", TagType.Value),
                    new TypePropertyDescriptor("Element Graph", GraphTagType.ElementGraph),
                    new TypePropertyDescriptor("Trend Icon", GraphTagType.TrendIcon),
                    new TypePropertyDescriptor("Range Color", GraphTagType.RangeColor),
                    new TypePropertyDescriptor("Sub-elements", TableType.SubMeasure),
                    new TypePropertyDescriptor("Values", TableType.Values),
                    new TypePropertyDescriptor("Related Actions", TableType.RelatedActions)
                });
            }
            // A name that contains both words gets both blocks. Example: "Scorecard" gives 11 + 2
            // = 13 descriptors; an empty type name gives all 26.
            if (all || typeName.IndexOf("scorecard", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                descriptors.AddRange(new List<TypePropertyDescriptor>
                {
                    new TypePropertyDescriptor("Hierarchy View", GraphTagType.ScoreCard),
                    new TypePropertyDescriptor("Dashboard", GraphTagType.StrategyMap)
                });
            }

            return descriptors;
        }
    }
}
