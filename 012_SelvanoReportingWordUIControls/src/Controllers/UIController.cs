using System.Collections.Generic;
using System.Windows.Forms;
using Selvano.Reporting.Word.BusinessLogic;
using Selvano.Reporting.Word.BusinessLogic.Model;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;
using Selvano.Reporting.Word.BusinessLogic.Search;
using Ninject.Core;
using Syncfusion.Windows.Forms;


namespace Selvano.Reporting.Word.UI.Controls.Controllers
{
  /// <summary>
  /// Facade class of UI classes to support separation of UI responsibilities
  /// </summary>
  public class UIController : IUIController
  {
    /// <summary>
    /// Gets current visual style (changed with SetOfficeStyle method)
    /// </summary>
    public static VisualStyle CurrentVisualStyle { get; private set; }

    /// <summary>
    /// Gets current office color theme (changed by SetActualTheme method)
    /// </summary>
    public static Office2007Theme CurrentOfficeColorTheme { get; private set; }

    /// <summary>
    /// Scorecard manager to be used in UI functions
    /// </summary>
    [InjectAttribute]
    public IScoreCardManager ScoreCardManager { get; set; }

    /// <summary>
    /// Process guide model manager to be used in UI functions
    /// </summary>
    [InjectAttribute]
    public IProcessGuideManager ProcessGuideManager { get; set; }

    /// <summary>
    /// Action manager to be used in UI functions
    /// </summary>
    [InjectAttribute]
    public IActionsManager ActionsManager { get; set; }

    /// <summary>
    /// User and Group manager to be used in UI functions
    /// </summary>
    [InjectAttribute]
    public IUserManager UsersGroupsManager { get; set; }

    /// <summary>
    /// Generic Object manager to be used in UI functions
    /// </summary>
    [InjectAttribute]
    public IGenericObjectManager GenericObjectManager { get; set; }

    /// <summary>
    /// Changes current visual style based on 
    /// </summary>
    public static void SetOfficeStyle(OfficeStyle style)
    {
      // Any style other than Office2007 falls back to the Office2003 visual style.
      switch (style)
      {
        case OfficeStyle.Office2007:
          CurrentVisualStyle = VisualStyle.Office2007;
          return;
        default:
          CurrentVisualStyle = VisualStyle.Office2003;
          return;
      }
    }

    /// <summary>
    /// Changes Actual theme of the UI
    /// </summary>
    public static void SetActualTheme(Office2007ColorTheme colorTheme)
    {
      // Blue is kept for any value outside the three listed themes.
      var actualColortTheme = Office2007Theme.Blue;
      switch (colorTheme)
      {
        case Office2007ColorTheme.Blue:
          actualColortTheme = Office2007Theme.Blue;
          break;
        case Office2007ColorTheme.Silver:
          actualColortTheme = Office2007Theme.Silver;
          break;
        case Office2007ColorTheme.Black:
          actualColortTheme = Office2007Theme.Black;
          break;
      }

      CurrentOfficeColorTheme = actualColortTheme;
    }

    /// <summary>
    /// Creates model tree from the ModelManager database
    /// </summary>
    /// <param name="treeType">Is it ProcessGuideModels or ScoreCardModels</param>
    /// <param name="nodeCollection">Treenode collection to fill</param>
    public void CreateModelTree(SearchRoot treeType, TreeNodeCollection nodeCollection)
    {
      // The collection is cleared for every tree type, so an unsupported type leaves it empty.
      nodeCollection.Clear();
      switch (treeType)
      {
        case SearchRoot.ProcessGuide:
          CreateProcessGuideModelTree(nodeCollection);
          return;

        case SearchRoot.ScoreCard:
          CreateScoreCardModelList(nodeCollection);
          return;
      }
    }

    /// <summary>
    /// Creates model hierarchy to treeview
    /// </summary>
    /// <param name="objectHierarchy">Object hierarchy which is build up from ModelInformation class'es
    /// GenericFolders and ModelObjects lists</param>
    /// <param name="nodeCollection">TreeNode collectio to add</param>
    public void CreateHierarchy(GenericFolder<BaseObject> objectHierarchy, TreeNodeCollection nodeCollection)
    {
      // Folders are added before items at each level, and every node starts checked, so a new
      // scope tree searches everything.
      foreach (var folder in objectHierarchy.Folders)
      {
        var treeNode = new TreeNode
        {
          Text = folder.Name,
          Tag = folder,
          Checked = true
        };
        nodeCollection.Add(treeNode);
        // Recursion follows the folder depth, so each subfolder's contents hang beneath its own
        // node.
        CreateHierarchy(folder, treeNode.Nodes);
      }
      foreach (var modelObject in objectHierarchy.Items)
      {
        var treeNode = new TreeNode
        {
          Text = modelObject.Name,
          Tag = modelObject,
          Checked = true
        };
        nodeCollection.Add(treeNode);
      }
    }

    private void CreateProcessGuideModelTree(TreeNodeCollection nodeCollection)
    {
      var models = ProcessGuideManager.GetModelsHierarchy();
      // Folders come first, then the models that sit at the top level. These nodes are left
      // unchecked, unlike scope nodes.
      CreateFolderNodes(nodeCollection, models.Folders);
      foreach (var model in models.Items)
      {

        var treeNode = new TreeNode
        {
          Text = model.Name,
          Tag = model
        };
        nodeCollection.Add(treeNode);
      }
    }

    /// <summary>
    /// Folder nodes keep the folder in Tag, which the object picker uses to decide whether a folder
    /// can be searched.
    /// </summary>
    private void CreateFolderNodes(TreeNodeCollection nodeCollection, IEnumerable<GenericFolder<ProcessGuideModel>> folders)
    {
      foreach (var folder in folders)
      {
        var treeNode = new TreeNode(folder.Name)
          {
            Tag = folder
          };
        nodeCollection.Add(treeNode);
        CreateFolderNodes(treeNode.Nodes, folder.Folders);
        foreach (var model in folder.Items)
        {

          var node = new TreeNode
            {
              Text = model.Name,
              Tag = model
            };
          treeNode.Nodes.Add(node);
        }
      }
    }

    /// <summary>
    /// Scorecard models are listed flat, with no folder level.
    /// </summary>
    private void CreateScoreCardModelList(TreeNodeCollection nodeCollection)
    {
      foreach (var scoreCardModel in ScoreCardManager.GetScoreCardModels())
      {
        var treeNode = new TreeNode()
                         {
                           Text = scoreCardModel.Name,
                           Tag = scoreCardModel
                         };
        nodeCollection.Add(treeNode);
      }
    }
  }

  /// <summary>
  /// Available office themes
  /// </summary>
  public enum OfficeStyle
  {
    /// <summary>
    /// Office 2003 theme
    /// </summary>
    Office2003,
    /// <summary>
    /// Office 2007 theme
    /// </summary>
    Office2007
  }

  public enum Office2007ColorTheme
  {
    /// <summary>
    /// Blue theme
    /// </summary>
    /// <remarks>Default</remarks>
    Blue,
    /// <summary>
    /// Silver theme
    /// </summary>
    Silver,
    /// <summary>
    /// Black theme
    /// </summary>
    Black
  }

}
