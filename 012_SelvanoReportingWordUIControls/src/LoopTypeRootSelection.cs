namespace Selvano.Reporting.Word.UI.Controls
{
  /// <summary>
  /// Root objects that user can select from loop controls
  /// </summary>
  /// <remarks>Item names assume order from Loop Strategy. (Root With <object>)</remarks>
  public enum LoopTypeRootSelection
  {
    /// <summary>
    /// Root object is score card
    /// </summary>
    ScoreCard,
    /// <summary>
    /// Root object is score card element
    /// </summary>
    ScoreCardElement,
    /// <summary>
    /// Root object is process level
    /// </summary>
    ProcessLevel,
    /// <summary>
    /// Root object is period level
    /// </summary>
    ScoreCardPeriodLevel,
    /// <summary>
    /// Selected objects
    /// </summary>
    SelectedObjects
  }
}
