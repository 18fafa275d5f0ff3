using System;
using System.Collections.Generic;
using Selvano.Reporting.Word.BusinessLogic;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;
using Selvano.Reporting.Word.BusinessLogic.Search;
using Selvano.Reporting.Word.BusinessLogic.Tag;
using Ninject.Core;

namespace Selvano.Reporting.Word.UI.Controls.Controllers
{
  /// <summary>
  /// Controller for Parameter tag dialog
  /// </summary>
  public class ParametersController
  {
    private readonly IUIController uiController;

    /// <summary>
    /// Initializes controller
    /// </summary>
    public ParametersController()
    {
      uiController = SingletonKernel.Instance.Get<IUIController>();
    }

    /// <summary>
    /// Runs query search and returns results
    /// </summary>
    public List<GenericObject> GetQueriedObjects(string query, string attributes)
    {
      return uiController.GenericObjectManager.GetQueriedObjects(query, attributes);
    }

    /// <summary>
    /// Get objects property value if exists, otherwise return object id
    /// </summary>
    public string GetObjectsProperty(string objectId, string propertyName)
    {
      var result = uiController.GenericObjectManager.GetObjectsProperty(objectId, propertyName);
      // A null or empty property value falls back to the object id, so the caller always gets a
      // displayable text.
      return !string.IsNullOrEmpty(result) ? result : objectId;
    }

    /// <summary>
    /// Runs query search and returns results
    /// </summary> 
    public List<GenericObject> GetQueriedObjects(string query, string attributes, List<ParameterTag> parameters)
    {
      var results = new List<GenericObject>();

      foreach (var parameter in parameters)
      {
        // The option text is split on commas with empty entries dropped. Example: "A,,B" runs the
        // query twice, for "A" and "B".
        var options = parameter.Parameters[TagDefinitionOptionType.SelectedParametersList].ToString().Split(new[] { ",", }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var option in options)
        {
          // Every "{name}" placeholder is replaced by the option, and all result sets are appended
          // without removing duplicates.
          results.AddRange(uiController.GenericObjectManager.GetQueriedObjects(query.Replace("{" + parameter.Parameters[TagDefinitionOptionType.ParameterName] + "}", option), attributes));
        }
      }
      return results;
    }
  }
}
