using Selvano.Reporting.Word.BusinessLogic;
using Ninject.Core;

namespace Selvano.Reporting.Word.UI.Controls.Controllers
{
  /// <summary>
  /// Service Server controller methods for UI
  /// </summary>
  public class ServiceController
  {
    private readonly IUIController uiController;

    /// <summary>
    /// Initializes controller
    /// </summary>
    public ServiceController()
    {
      uiController = SingletonKernel.Instance.Get<IUIController>();
    }

    /// <summary>
    /// Tries to check Service client connection
    /// </summary>
    public void CheckServiceClientConnection()
    {
      // Delegates to the generic object manager; any failure to connect surfaces from that call.
      uiController.GenericObjectManager.CheckServiceClientDataConnection();
    }
  }
}
