/*
 * Reads Process Guide data from the web service and shapes it into trees: a folder tree of models,
 * and, for one model, the root process levels of a named hierarchy. It also lists the elements
 * beneath a level and the element types of a model. Each method obtains its provider through
 * ObjectManagerBase and returns an empty collection or an empty root folder when none is
 * available. Trees are built in two passes: the factory first creates every node and indexes it by
 * ObjectId, and the nodes are then linked to their parents, so rows may arrive in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Ninject.Core;
using Ninject.Core.Logging;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;
using Selvano.Reporting.Word.BusinessLogic.WebServiceClient;
using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.Reporting.Word.BusinessLogic.Model
{
    public class ProcessGuideManager : ObjectManagerBase, IProcessGuideManager
    {
        private readonly IConfiguration webServiceConfiguration;

        [Inject]
        public ProcessGuideManager(IConfiguration configuration, IObjectFactory objectFactoryInstance,
                                   ILogger loggerInstance)
            : base(objectFactoryInstance, loggerInstance)
        {
            webServiceConfiguration = configuration;
        }

        protected override ISelvanoWebServiceDataProvider DefaultDataProvider
        {
            get { return webServiceConfiguration.DataProvider; }
        }

        /// <summary>
        /// Gets all PG models.
        /// </summary>
        /// <returns></returns>
        public GenericFolder<ProcessGuideModel> GetModelsHierarchy()
        {
            // The root has an empty id and comes back empty when there is no provider, so callers
            // always receive a non-null tree.
            var rootFolder = new GenericFolder<ProcessGuideModel>(string.Empty);
            ISelvanoWebServiceDataProvider provider = DataProvider;
            if (provider == null)
            {
                return rootFolder;
            }

            // Build the hierarchy map for PG Models
            var hierarchyMap = new Dictionary<string, GenericFolder<ProcessGuideModel>>();
            // Folders, root models and branches all become folder nodes in one map keyed by
            // ObjectId, so ids must be unique across the three queries because Dictionary.Add
            // throws on a repeated key.
            FillFolderMap(hierarchyMap, "[PG].Folders", provider);
            FillFolderMap(hierarchyMap, "[PG].RootModels", provider);
            FillFolderMap(hierarchyMap, "[PG].Branches", provider);

            // Get the models
            ResultSet results = provider.ExecuteQuery("[PG].Models", "Name, TypeName, ParentObject, HierarchyName");
            // Models are placed before the folders are linked, so a model whose parent is any
            // fetched folder lands in that folder wherever the folder ends up.
            if (results.TotalResultsReturned > 0)
            {
                foreach (ResultObject obj in results.ChildElements.OfType<ResultObject>())
                {
                    ProcessGuideModel model = ObjectFactory.CreateObject<ProcessGuideModel>(obj);
                    if (string.IsNullOrEmpty(model.ParentFolderId))
                    {
                        rootFolder.Items.Add(model);
                    }
                    else if (hierarchyMap.ContainsKey(model.ParentFolderId))
                    {
                        hierarchyMap[model.ParentFolderId].Items.Add(model);
                    }
                    else
                    {
                        // A model whose parent is not among the fetched folders is left out of the
                        // tree, and only this warning records it.
                        Logger.Warn("Skipping ProcessGuide model, id={0}, parentId={1}", model.ObjectId,
                                    model.ParentFolderId);
                    }
                }
            }

            // Go trough all folders, dispatch them to correct place
            foreach (GenericFolder<ProcessGuideModel> folder in hierarchyMap.Values)
            {
                // Each folder goes under exactly one parent: the root when its parent id is empty,
                // otherwise the matching folder in the map. For example, F1 (no parent) and F2
                // (parent F1) give root → F1 → F2.
                if (string.IsNullOrEmpty(folder.ParentFolderId))
                {
                    rootFolder.Folders.Add(folder);
                }
                else if (hierarchyMap.ContainsKey(folder.ParentFolderId))
                {
                    hierarchyMap[folder.ParentFolderId].Folders.Add(folder);
                }
                else
                {
                    // A folder whose parent was not fetched is added nowhere, so it and everything
                    // beneath it are absent from the result.
                    Logger.Warn("Skipping ProcessGuide folder, id={0}, parentId={1}", folder.ObjectId,
                                folder.ParentFolderId);
                }
            }

            // Remove empty folders
            rootFolder.RemoveEmptyFolders();
            // The tree was pruned just before, so folders with no models anywhere below them are
            // gone.
            return rootFolder;
        }

        /// <summary>
        /// Gets the process guide model hierarchy element names.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <returns></returns>
        public IEnumerable<string> GetProcessGuideHierarchyNames(ProcessGuideModel model)
        {
            return new List<string>
                       {
                           "ProcessLevels",
                           "OrganizationUnits",
                           "Notes",
                           "InformationItems",
                           "ResourcePools",
                           "ResourceGroups"
                       };
        }

        /// <summary>
        /// Gets the process guide model hierarchy elements.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="hierarchyName">The hierarchy elements hierarchy name.</param>
        /// <returns>The root hierarchy elements</returns>
        public IEnumerable<ProcessLevel> GetHierarchyElements(ProcessGuideModel model, string hierarchyName)
        {
            return GetHierarchyElements(model.ObjectId, hierarchyName);
        }

        /// <summary>
        /// Gets the process guide model hierarchy elements.
        /// </summary>
        /// <param name="modelId">The model id.</param>
        /// <param name="hierarchyName">The hierarchy elements hierarchy name.</param>
        /// <returns>The root hierarchy elements</returns>
        public IEnumerable<ProcessLevel> GetHierarchyElements(string modelId, string hierarchyName)
        {
            ISelvanoWebServiceDataProvider provider = DataProvider;
            if (provider == null)
            {
                return new List<ProcessLevel>(0);
            }
            // For modelId "M1" and hierarchyName "ProcessLevels" the query is
            // [M1].Model.HierarchyRoots(hierarchy="ProcessLevels",
            // keeporiginals=1).Related(hierarchy="ProcessLevels", keeporiginals=1, recursive=1).
            string query = string.Format(CultureInfo.InvariantCulture,
                "[{0}].Model.HierarchyRoots(hierarchy=\"{1}\", keeporiginals=1).Related(hierarchy=\"{1}\", keeporiginals=1, recursive=1)",
                modelId, hierarchyName);
            // Besides set_default, the attributes request each element's Related and ParentObjects
            // for the same hierarchy name.
            string atts = string.Format(CultureInfo.InvariantCulture,
                "set_default, Related(hierarchy=\"{0}\"), ParentObjects(hierarchy=\"{0}\")", hierarchyName);
            ResultSet results = provider.ExecuteQuery(query, atts);
            Logger.Debug("Found {0} hierarchy elements.", results.TotalResultsReturned);
            // Only a null ChildElements counts as no results here; TotalResultsReturned serves
            // just for logging and as the dictionary's initial capacity.
            if (results.ChildElements == null)
            {
                return new List<ProcessLevel>(0);
            }
            var levels = new Dictionary<string, ProcessLevel>(results.TotalResultsReturned);
            foreach (ResultObject obj in results.ChildElements.OfType<ResultObject>())
            {
                var level = ObjectFactory.CreateObject<ProcessLevel>(obj);
                // Indexer assignment rather than Add, so an element returned twice keeps its last
                // created instance instead of throwing.
                levels[level.ObjectId] = level;
                Logger.Debug("Created process level, id={0}, name={1}", level.ObjectId, level.Name);
            }
            // Second pass: each child id of a level is looked up in the map, given this level as
            // its parent and added to the level's ChildProcessLevels. For example, A with
            // ChildObjectIds [B, C] makes A the parent of B and C.
            foreach (ProcessLevel level in levels.Values)
            {
                if (level.ChildObjectIds != null)
                {
                    foreach (string id in level.ChildObjectIds)
                    {
                        levels[id].ParentProcessLevelId = level.ObjectId;
                        level.ChildProcessLevels.Add(levels[id]);
                    }
                }
            }

            // Only levels that no other level claimed as a child are returned, so just A in the
            // example; the Where is deferred, but the links it reads are already complete.
            return
                levels.Values.Cast<ProcessLevel>().Where(
                  level => string.IsNullOrEmpty(level.ParentProcessLevelId));
        }

        /// <summary>
        /// Gets the hierarchy level item.
        /// </summary>
        /// <param name="processLevel">The process level.</param>
        /// <returns>The hierarchy items</returns>
        public IEnumerable<ProcessLevelElement> GetHierarchyLevelItems(ProcessLevel processLevel)
        {
            ISelvanoWebServiceDataProvider provider = DataProvider;
            if (provider == null)
            {
                return new List<ProcessLevelElement>(0);
            }
            // For a level with id "L1" the query is "[L1].SubObjects;" with no attribute list.
            string query = string.Format(CultureInfo.InvariantCulture, "[{0}].SubObjects;",
                                          processLevel.ObjectId);
            ResultSet results = provider.ExecuteQuery(query, string.Empty);
            if (results.ChildElements == null)
            {
                Logger.Debug("No results for query: {0}", query);
                return new List<ProcessLevelElement>(0);
            }
            // Deferred: the factory creates ProcessLevelElement objects each time the result is
            // enumerated.
            return
              results.ChildElements.OfType<ResultObject>(
                ).Select(resultRow => ObjectFactory.CreateObject<ProcessLevelElement>(resultRow));
        }

        public IEnumerable<BaseObject> GetElementTypes(string type, string modelId)
        {
            // Empty strings are rejected like null, both with ArgumentNullException.
            if (string.IsNullOrEmpty(type))
            {
                throw new ArgumentNullException("type");
            }
            if (string.IsNullOrEmpty(modelId))
            {
                throw new ArgumentNullException("modelId");
            }

            ISelvanoWebServiceDataProvider dataProvider = DataProvider;
            if (dataProvider == null)
            {
                return new List<BaseObject>(0);
            }

            var query = new StringBuilder();
            query.Append("[").Append(modelId).Append("].ElementTypes");

            // The second argument is a typename filter built from type, e.g. typename = "Task" for
            // type "Task".
            ResultSet results = dataProvider.ExecuteQuery(query.ToString(), "typename = \"" + type + "\"", "name", string.Empty, "set_default");

            Logger.Debug("Found {0} element types.", results.TotalResultsReturned);
            if (results.TotalResultsReturned <= 0)
            {
                return new List<BaseObject>(0);
            }

            // Rows are created as ProcessLevelElement and exposed as BaseObject, in a deferred
            // sequence.
            return
                results.ChildElements.OfType<ResultObject>().Select(resultRow => (BaseObject) ObjectFactory.CreateObject<ProcessLevelElement>(resultRow));
        }

        /// <summary>
        /// Fills the folder map with the folders returned by the query.
        /// </summary>
        /// <param name="folderMap"></param>
        /// <param name="query"></param>
        /// <param name="dataProvider"></param>
        private void FillFolderMap(IDictionary<string, GenericFolder<ProcessGuideModel>> folderMap, string query,
                                   ISelvanoWebServiceDataProvider dataProvider)
        {
            ResultSet folderRs = dataProvider.ExecuteQuery(query, "Name, TypeName, ParentObject");
            // A query with no results adds nothing and leaves earlier map entries untouched.
            if (folderRs.TotalResultsReturned <= 0)
            {
                return;
            }
            foreach (ResultObject obj in folderRs.ChildElements.OfType<ResultObject>())
            {
                GenericFolder<ProcessGuideModel> folder = ObjectFactory.CreateObject<GenericFolder<ProcessGuideModel>>(obj);
                folderMap.Add(folder.ObjectId, folder);
            }
        }
    }
}
