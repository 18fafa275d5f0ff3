using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Selvano.Reporting.Word.BusinessLogic;
using Selvano.Reporting.Word.BusinessLogic.Model;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;
using Selvano.Reporting.Word.BusinessLogic.Search;
using Selvano.Reporting.Word.BusinessLogic.Tag;
using Ninject.Core;
using Ninject.Core.Parameters;

namespace Selvano.Reporting.Word.UI.Controls.Controllers
{
  /// <summary>
  /// This class implements business logic of UI control responsible of selecting source objects
  /// </summary>
  public class ObjectPickerController
  {
    private readonly TreeNode processGuideModelsRoot;
    private readonly TreeNode scoreCardModelsRoot;
    private readonly TreeNode usersGroupsRoot;
    private readonly TreeNode actionsRoot;
    private readonly IUIController uiController;
    private readonly ITagReader tagReader;

    /// <summary>
    /// Instantiates this object controller
    /// </summary>
    /// <param name="reader">Implementation of tag reader object. May be null</param>
    public ObjectPickerController(ITagReader reader)
    {
      tagReader = reader;
      uiController = SingletonKernel.Instance.Get<IUIController>();
      actionsRoot = new TreeNode("Actions");
      usersGroupsRoot = new TreeNode("Users And Groups");
      processGuideModelsRoot = new TreeNode("SELVANO Modeling Models");
      scoreCardModelsRoot = new TreeNode("SELVANO Metrics Models");
    }

    /// <summary>
    /// Returns root nodes to be included in search tree
    /// </summary>
    public IList<TreeNode> SearchRootNodes
    {
      get { return GetSearchRootNodes(); }
    }

    /// <summary>
    /// Is current model type reference capable
    /// </summary>
    public bool ReferencesState
    {
      // A scorecard model can only be reached under the metrics root, so this holds for that root
      // or any scorecard node below it. It throws if no node is selected.
      get { return SelectedSearchRootNode == scoreCardModelsRoot || SelectedSearchRootNode.Tag is ScoreCardModel; }
    }

    /// <summary>
    /// Changes indcating that property list for possible property types have been changed
    /// </summary>
    public event EventHandler<PropertyListChangedEventArgs> SelectablePropertiesChanged;

    /// <summary>
    /// Returns currently selected search node
    /// </summary>
    public TreeNode SelectedSearchRootNode { get; set; }

    /// <summary>
    /// Are search controls active for selected model
    /// </summary>
    public bool IsSelectedNodeSearchable
    {
      get { return CanSearchFromNode(SelectedSearchRootNode); }
    }

    /// <summary>
    /// Gets SearchResultObjects based on objec ids list (QX123)
    /// </summary>
    /// <param name="objectIds">Selected object ids</param>
    /// <returns></returns>
    public static IEnumerable<SearchResultObject> GetSearchObjects(IList<string> objectIds)
    {
      if (objectIds == null || objectIds.Count <= 0)
        return new List<SearchResultObject>(0);

      // The first id alone picks the search strategy, so all ids are assumed to come from the same
      // kind of root.
      var searchRootType = GetSearchRootTypeById(objectIds[0]);
      if (searchRootType == SearchRoot.None)
        return new List<SearchResultObject>(0);
      
      // The strategy is resolved by the "searchStrategyType" context variable; an id whose root
      // cannot be resolved returns an empty list before this point.
      var searchStrategy = SingletonKernel.Instance.Get<ISearchStrategy>(With.Parameters.ContextVariable("searchStrategyType", searchRootType));
      return searchStrategy.SearchByIds(objectIds);
    }

    /// <summary>
    /// Loads model tree based on selected search root node
    /// </summary>
    public void UpdateSearchTree()
    {
      // Action and user roots get no model tree here; only the two model roots are filled, and
      // CreateModelTree clears their child nodes first.
      if (SelectedSearchRootNode == processGuideModelsRoot)
      {
        uiController.CreateModelTree(SearchRoot.ProcessGuide, SelectedSearchRootNode.Nodes);
      }
      else if (SelectedSearchRootNode == scoreCardModelsRoot)
      {
        uiController.CreateModelTree(SearchRoot.ScoreCard, SelectedSearchRootNode.Nodes);
      }
    }

    /// <summary>
    /// Loads search scope tree based on selected tree root node
    /// </summary>
    /// <param name="scopesView">Tree view responsible of display search scopes.
    /// Structure of tree view and its child notes will be controlled</param>
    public void UpdateScopeTree(TreeView scopesView)
    {
      if (scopesView == null)
        return;

      // The view is cleared before the early returns, so a missing selection or a node without an
      // object leaves it empty rather than showing stale scopes.
      scopesView.Nodes.Clear();

      if (SelectedSearchRootNode == null)
        return;

      var selectedObject = SelectedSearchRootNode.Tag as BaseObject;

      if (selectedObject == null)
        return;

      var searchStrategy =
        SingletonKernel.Instance.Get<ISearchStrategy>(With.Parameters.ContextVariable("searchStrategyType",
                                                                                      GetSearchRootNodeType(
                                                                                        SelectedSearchRootNode)));
      var folder = searchStrategy.GetScopeHierarchy(selectedObject.ObjectId);

      scopesView.BeginUpdate();

      try
      {
        // The view is cleared again inside the update block so the rebuild happens in one repaint.
        scopesView.Nodes.Clear();
        uiController.CreateHierarchy(folder, scopesView.Nodes);
      }
      finally
      {
        scopesView.EndUpdate();
      }
    }

    /// <summary>
    /// Loads search type tree based on selected search root node
    /// </summary>
    /// <param name="typesView">Tree view responsible of display search types.
    /// Structure of tree view and its child notes will be controlled</param>
    public void UpdateTypeTree(TreeView typesView)
    {
      if (typesView == null)
        return;

      typesView.Nodes.Clear();

      if (SelectedSearchRootNode == null)
        return;

      var searchStrategy =
        SingletonKernel.Instance.Get<ISearchStrategy>(With.Parameters.ContextVariable("searchStrategyType",
                                                                                      GetSearchRootNodeType(
                                                                                        SelectedSearchRootNode)));

      // May be null for the four fixed roots; then only the top-level types are listed, with no
      // subtypes.
      var selectedObject = SelectedSearchRootNode.Tag as BaseObject;


      typesView.BeginUpdate();

      try
      {
        typesView.Nodes.Clear();

        // "Variables" is always the first node; DoSearch relies on index 0 to decide whether
        // document variables and parameters are added.
        var variablesTypeNode = new TreeNode("Variables") { Checked = true };
        typesView.Nodes.Add(variablesTypeNode);
        typesView.Nodes.AddRange(searchStrategy.SupportedTypes
                                 .Select(supportedType => new TreeNode(supportedType) { Checked = true }).ToArray());

        // The return inside try still runs EndUpdate in the finally block.
        if (selectedObject == null)
          return;

        foreach (TreeNode node in typesView.Nodes)
        {
          // The variables node has no subtypes in the search strategy, so it is skipped.
          if ("Variables".Equals(node.Text, StringComparison.OrdinalIgnoreCase))
            continue;
          node.Nodes.AddRange(searchStrategy.GetSupportedSubtypes(node.Text, selectedObject.ObjectId)
                              .Select(subType => new TreeNode(subType.Name) { Tag = subType, Checked = true })
                              .ToArray());
        }
      }
      finally
      {
        typesView.EndUpdate();
      }
    }

    /// <summary>
    /// Runs search based on search criterias
    /// </summary>
    /// <param name="searchText">Search query text. May be null</param>
    /// <param name="scopes">Scope tree view. Nodes are to be checked from bottom to top. Object are is
    /// identified by seach object stored to 'Tag' property</param>
    /// <param name="types">Types trew view. Nodes are to be checked from bottom to top. Type name is determined by checked node text</param>
    /// <param name="includeReferences">Determines whether objects should be searched by how they have been referenced</param>
    /// <returns>Search result</returns>
    public IList<SearchResultObject> DoSearch(string searchText, TreeView scopes, TreeView types, bool includeReferences)
    {
      var searchCriteria = GetSearchCriteria(searchText, scopes, types, includeReferences);
      var searchStrategy =
        SingletonKernel.Instance.Get<ISearchStrategy>(With.Parameters.ContextVariable("searchStrategyType",
                                                                                      GetSearchRootNodeType(
                                                                                        SelectedSearchRootNode)));

      // The strategy is queried when some type is checked, or when the variables node is the only
      // type listed. Example: with "Variables" and two other types all unchecked, no server search
      // runs.
      var results = searchCriteria.TypeNames.Count > 0 || types.Nodes.Count == 1
        ? searchStrategy.Search(searchCriteria).ToList()
        : new List<SearchResultObject>();

      // Add local variables and parameters if applicable
      if (types.Nodes.Count > 0 && types.Nodes[0].Checked)
      {
        AddDocumentVariables(results);
        AddDocumentParameters(results);
      }
      return results;
    }

    /// <summary>
    /// Runs search which contain only variables 
    /// </summary>
    /// <returns>SearchResults</returns>
    public IList<SearchResultObject> DoVariablesSearch()
    {
      // No server search is made; the result holds only tag-defined names, and it is empty when
      // there is no tag reader.
      var results = new List<SearchResultObject>();
      AddDocumentVariables(results);
      AddDocumentParameters(results);
      return results;
    }

    /// <summary>
    /// Notification that Variable type node have been selected
    /// </summary>
    /// <param name="newTypes"></param>
    public void SelectedTypesChanged(IList<string> newTypes)
    {
      // Nothing is computed when no handler is attached. Only the first type's properties are
      // looked up.
      if (newTypes == null || newTypes.Count <= 0 || SelectablePropertiesChanged == null)
        return;

      var searchStrategy =
        SingletonKernel.Instance.Get<ISearchStrategy>(With.Parameters.ContextVariable("searchStrategyType",
                                                                                      GetSearchRootNodeType(
                                                                                        SelectedSearchRootNode)));

      var newValues = searchStrategy.GetPropertiesByType(newTypes[0]);

      SelectablePropertiesChanged(this, new PropertyListChangedEventArgs(newValues));
    }

    /// <summary>
    /// Resolves type of search root based on object id
    /// </summary>
    /// <param name="id">Object id</param>
    /// <returns>Type of the object</returns>
    private static SearchRoot GetSearchRootTypeById(string id)
    {
      // Try PO
      if (id.IndexOf("PO", StringComparison.Ordinal) >= 0)
        return SearchRoot.Actions;
      // Try PG
      if (id.IndexOf("PG", StringComparison.Ordinal) >= 0)
        return SearchRoot.ProcessGuide;
      // Try SC
      if (id.IndexOf("SC", StringComparison.Ordinal) >= 0)
        return SearchRoot.ScoreCard;
      // Try UM
      if (id.IndexOf("UM", StringComparison.Ordinal) >= 0)
        return SearchRoot.UsersAndGroups;
      // Unkwown
      return SearchRoot.None;
    }

    /// <summary>
    /// Implementation of searching actions
    /// </summary>
    /// <param name="searchText">Query text</param>
    /// <param name="scopes">Scope tree node</param>
    /// <param name="types">Type tree node</param>
    /// <param name="includeReferences">Whether refrences should be include to search </param>
    /// <returns>Search result</returns>
    private SearchCriteria GetSearchCriteria(string searchText, TreeView scopes, TreeView types, bool includeReferences)
    {
      var searchCriteria = new SearchCriteria
                             {
                               Text = searchText,
                               ModelId = GetSearchRootId(),
                               IncludeReferences = includeReferences
                             };

      // Only checked nodes are visited; checked nodes whose Tag is not a BaseObject add no scope.
      foreach (var scopeNode in new BreadthFirstTreeNodeCollection(scopes, node => node.Checked))
      {
        var searchObject = scopeNode.Tag as BaseObject;
        if (searchObject != null)
          searchCriteria.SearchRoots.Add(searchObject.ObjectId);
      }

      // Every checked type node is added by its text, including "Variables" and subtype nodes.
      foreach (var typeNode in new BreadthFirstTreeNodeCollection(types, node => node.Checked))
      {
        searchCriteria.TypeNames.Add(typeNode.Text);
      }
      return searchCriteria;
    }

    /// <summary>
    /// Local variables defined in tags of the document
    /// </summary>
    /// <param name="searchResults">Search result list</param>
    private void AddDocumentVariables(ICollection<SearchResultObject> searchResults)
    {
      if (tagReader == null)
        return;

      foreach (var variable in tagReader.VariableNames)
      {
        // The id is the variable name in braces. Example: variable "row" gets id "{row}".
        var resultObject = new SearchResultObject(string.Format(CultureInfo.InvariantCulture, "{{{0}}}", variable))
                             {
                               TypeName = "Loop variable",
                               Name = variable
                             };

        searchResults.Add(resultObject);
      }
    }

    /// <summary>
    /// Loop parameters defined in tags of the document
    /// </summary>
    /// <param name="searchResults">Search result list</param>
    private void AddDocumentParameters(ICollection<SearchResultObject> searchResults)
    {
      if (tagReader == null)
        return;

      foreach (var variable in tagReader.ParameterNames)
      {
        // Uses the same brace-wrapped id as variables, so a parameter and a variable with the same
        // name get equal ids.
        var resultObject = new SearchResultObject(string.Format(CultureInfo.InvariantCulture, "{{{0}}}", variable))
                             {
                               TypeName = "Parameter",
                               Name = variable
                             };

        searchResults.Add(resultObject);
      }
    }

    /// <summary>
    /// Gets id of the selected search tree root node
    /// </summary>
    /// <returns>Object id</returns>
    private string GetSearchRootId()
    {
      // The fixed roots carry no Tag, so searching from them gives an empty model id.
      var searchObject = SelectedSearchRootNode.Tag as BaseObject;

      return searchObject != null ? searchObject.ObjectId : string.Empty;
    }

    /// <summary>
    /// Collect section root nodes
    /// </summary>
    /// <returns>Root nodes list</returns>
    private IList<TreeNode> GetSearchRootNodes()
    {
      // The order here is the order the roots are shown.
      return new List<TreeNode>(4) { actionsRoot, usersGroupsRoot, processGuideModelsRoot, scoreCardModelsRoot };
    }

    /// <summary>
    /// Determines whether current tree would allow search operatons
    /// </summary>
    /// <returns></returns>
    private bool CanSearchFromNode(TreeNode node)
    {
      // Action and user roots search the whole set; the model roots must be narrowed to a model or
      // folder first.
      if (node == actionsRoot || node == usersGroupsRoot)
        return true;

      if (node == processGuideModelsRoot || node == scoreCardModelsRoot)
        return false;

      // Only folders typed as GenericFolder<ProcessGuideModel> are checked; a generic folder is
      // not searchable.
      var nodeFolderObject = node.Tag as GenericFolder<ProcessGuideModel>;

      return node.Tag is ProcessGuideModel || node.Tag is ScoreCardModel ||
        (nodeFolderObject != null && nodeFolderObject.FolderType != FolderType.ModelFolder);
    }

    /// <summary>
    /// Gets type of the search root note parent
    /// </summary>
    /// <param name="selectedNode">Selected search node</param>
    /// <returns>Type of the tree</returns>
    private SearchRoot GetSearchRootNodeType(TreeNode selectedNode)
    {
      if (selectedNode == processGuideModelsRoot)
        return SearchRoot.ProcessGuide;
      if (selectedNode == scoreCardModelsRoot)
        return SearchRoot.ScoreCard;
      if (selectedNode == actionsRoot)
        return SearchRoot.Actions;
      if (selectedNode == usersGroupsRoot)
        return SearchRoot.UsersAndGroups;

      // Any deeper node takes the type of its top-level ancestor, which must be one of the four
      // fixed roots, or the recursion would not end.
      var parent = selectedNode;
      while (parent.Parent != null)
      {
        parent = parent.Parent;
      }
      return GetSearchRootNodeType(parent);
    }
  }

  /// <summary>
  /// Event to be raised when property list to be displayed have been changed
  /// </summary>
  public class PropertyListChangedEventArgs : EventArgs
  {
    /// <summary>
    /// Intantiates event
    /// </summary>
    /// <param name="newProperties">New properties</param>
    public PropertyListChangedEventArgs(IEnumerable<TypePropertyDescriptor> newProperties)
    {
      Properties = newProperties;
    }

    /// <summary>
    /// Returns list of properties
    /// </summary>
    public IEnumerable<TypePropertyDescriptor> Properties { get; private set; }
  }
}
