using System;
using Selvano.Reporting.Word.BusinessLogic;
using Selvano.Reporting.Word.BusinessLogic.Model;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;
using Selvano.Reporting.Word.BusinessLogic.Search;
using System.Windows.Forms;


namespace Selvano.Reporting.Word.UI.Controls.Controllers
{
  /// <summary>
  /// Interface reponsible of processing search strategy UI
  /// </summary>
  public interface IUIController
  {
    /// <summary>
    /// Gets Scorecard manager
    /// </summary>
    IScoreCardManager ScoreCardManager { get; }

    /// <summary>
    /// Gets Process guide manager
    /// </summary>
    IProcessGuideManager ProcessGuideManager { get; }

    /// <summary>
    /// Gets Actions manager
    /// </summary>
    IActionsManager ActionsManager { get; }

    /// <summary>
    /// Gets Users Groups manager
    /// </summary>
    IUserManager UsersGroupsManager { get; }

    /// <summary>
    /// Gets Generic Object manager
    /// </summary>
    IGenericObjectManager GenericObjectManager { get; }

    /// <summary>
    /// Creates model tree from the ModelManager database
    /// </summary>
    /// <param name="treeType">Is it ProcessGuideModels or ScoreCardModels</param>
    /// <param name="nodeCollection">Treenode collection to fill</param>
    void CreateModelTree(SearchRoot treeType, TreeNodeCollection nodeCollection);
    /// <summary>
    /// Creates model hierarchy to treeview
    /// </summary>
    /// <param name="objectHierarchy">Object hierarchy which is build up from ModelInformation class'es
    /// GenericFolders and ModelObjects lists</param>
    /// <param name="nodeCollection">TreeNode collectio to add</param>
    void CreateHierarchy(GenericFolder<BaseObject> objectHierarchy, TreeNodeCollection nodeCollection);
  }
}
