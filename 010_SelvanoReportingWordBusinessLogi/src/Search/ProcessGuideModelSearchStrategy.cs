/*
 * Searches a process guide model inside chosen process levels and builds the tree of process
 * levels used to pick those search roots. GetScopeHierarchy asks the process guide manager for the
 * levels and turns them into nested folders. Search then takes the folder ids the user chose as
 * SearchCriteria.SearchRoots and the type filter built from TypeNames, joins one sub-object query
 * per root into a single script and maps the returned rows through the object factory.
 * SupportedTypes and GetSupportedSubtypes list what can be filtered on, and GetPropertiesByType
 * lists what can be shown for any result.
 */
using System;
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
    public class ProcessGuideModelSearchStrategy : SearchStrategyBase
    {
        /// <summary>
        /// Supplies the element types and the process level hierarchy; it is set once in the
        /// constructor.
        /// </summary>
        private readonly IProcessGuideManager processGuideManager;

        [Inject]
        public ProcessGuideModelSearchStrategy(IConfiguration configurationInstance, IProcessGuideManager processGuideManagerInstance, IObjectFactory objectFactoryInstance, ILogger loggerInstance)
            : base(configurationInstance, objectFactoryInstance, loggerInstance)
        {
            processGuideManager = processGuideManagerInstance;
        }

        public override IEnumerable<string> SupportedTypes
        {
            get
            {
                // A new list is built on every call, so a caller that changes it does not affect
                // later calls.
                return new List<string>
                {
                    "Process Step",
                    "Connector",
                    "Store",
                    "Organization Item",
                    "Element",
                    "Information Item",
                    "Note"
                };
            }
        }

        public override IEnumerable<BaseObject> GetSupportedSubtypes(string rootType, string hierarchyRootId)
        {
            // Only these three root types have subtypes; "Store", "Organization Item",
            // "Information Item", "Note" and any unknown type get an empty list. The root type
            // itself is passed on to the manager.
            if (rootType == "Process Step" ||
                rootType == "Connector" ||
                rootType == "Element")
            {
                return processGuideManager.GetElementTypes(rootType, hierarchyRootId);
            }
            return new List<BaseObject>(0);
        }

        public override GenericFolder<BaseObject> GetScopeHierarchy(string hierarchyRootId)
        {
            var elements = processGuideManager.GetHierarchyElements(hierarchyRootId, "ProcessLevels");
            // The root folder carries the hierarchy root id, so choosing it searches from the top
            // of the model.
            var rootFolder = new GenericFolder<BaseObject>(hierarchyRootId) {Name = "All Process Levels"};
            foreach (var element in elements)
            {
                var elementFolder = new GenericFolder<BaseObject>(element.ObjectId) {Name = element.Name};
                // One provider call per top-level level; a level whose "typename" is null or empty
                // is left out together with all its children. Nested levels below an included
                // level are not checked this way.
                var typeName = Configuration.DataProvider.GetProperty(element.ObjectId, "typename");
                if (!string.IsNullOrEmpty(typeName))
                {
                    rootFolder.Folders.Add(elementFolder);
                    if (element.ChildProcessLevels.Count > 0)
                    {
                        AddSubProcessLevels(elementFolder, element.ChildProcessLevels);
                    }
                }
            }
            return rootFolder;
        }

        /// <summary>
        /// Recursion ends at levels with no children, so the folder depth matches the depth of the
        /// process level tree.
        /// </summary>
        private static void AddSubProcessLevels(GenericFolder<BaseObject> parentLevel, IEnumerable<ProcessLevel> childProcessLevels)
        {
            foreach (var childProcessLevel in childProcessLevels)
            {
                var childFolder = new GenericFolder<BaseObject>(childProcessLevel.ObjectId) { Name = childProcessLevel.Name};
                parentLevel.Folders.Add(childFolder);
                AddSubProcessLevels(childFolder, childProcessLevel.ChildProcessLevels);
            }
        }

        public override IEnumerable<SearchResultObject> Search(SearchCriteria searchCriteria)
        {
            var dataProvider = Configuration.DataProvider;
            if (dataProvider == null)
            {
                Logger.Warn("Could not create data provider.");
                return new List<SearchResultObject>(0);
            }

            // Without a chosen root or a type filter the query would have nothing to start from,
            // so both return an empty list before any call to the provider.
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
            // Example: roots A and B with TypeNames "Process Step" give @ProcessLevels =
            // [A].SubObjects.Filter(Include="\"Process Step\"", ExcludeInaccessible="1"); followed
            // by the same part for B with +=.
            foreach (var searchRoot in searchCriteria.SearchRoots)
            {
                // Each selected root adds its own filtered sub-objects to the @ProcessLevels set;
                // the first root assigns it.
                commandLine.AppendFormat(CultureInfo.InvariantCulture, "@ProcessLevels {2} [{0}].SubObjects.Filter(Include=\"{1}\", ExcludeInaccessible=\"1\");", searchRoot, searchRootFilter, commandLine.Length == 0 ? "=" : "+=");
            }           

            // The query runs the per-root parts, then returns the set; the first per-root part
            // assigns @ProcessLevels.
            var searchQ = string.Format(CultureInfo.InvariantCulture,
                "{0} @ProcessLevels;",
                commandLine);
            // The text filter is passed apart from the script, so the same Find expression narrows
            // the whole combined set.
            var searchText = GetSearchCriteria(searchCriteria.Text);
            var resultSet = dataProvider.ExecuteQuery(searchQ, searchText, string.Empty, string.Empty, "set_default, TypeGroupName");
            Logger.Debug("Found {0} objects with query {1}.", resultSet.TotalResultsReturned, searchQ);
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
            // typeName is not used; every process guide type gets this list. "Flowchart" becomes a
            // graph tag and "Related Actions" a table tag through the matching constructors.
            var descriptors = new List<TypePropertyDescriptor>
            {
                new TypePropertyDescriptor("Name"),
                new TypePropertyDescriptor("DescriptionTitle", "Description"),
                new TypePropertyDescriptor("LastModifiedDate", "Last Modified Date"),
                new TypePropertyDescriptor("AuthorName", "Author, Name"),
                new TypePropertyDescriptor("Status"),
                new TypePropertyDescriptor("Version"),
                new TypePropertyDescriptor("Comment"),
                new TypePropertyDescriptor("Flowchart", GraphTagType.Flowchart),
                new TypePropertyDescriptor("Related Actions", TableType.RelatedActions)
            };

            return descriptors;
        }
    }
}
