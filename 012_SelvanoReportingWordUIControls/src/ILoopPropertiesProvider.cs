using System;
using Selvano.Reporting.Word.BusinessLogic.Tag;

namespace Selvano.Reporting.Word.UI.Controls 
{
  /// <summary>
  /// Common interface for contexts that have loop properties
  /// </summary>
  interface ILoopPropertiesProvider
  {
    /// <summary>
    /// Raised when Tag have been edited
    /// </summary>
    event EventHandler TagEdited;

    /// <summary>
    /// Gets loop properties in control or empty object is no valid properties available
    /// </summary>
    LoopProperties LoopProperties { get; }
  }
}
