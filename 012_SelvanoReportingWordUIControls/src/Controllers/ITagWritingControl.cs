using System;
using Selvano.Reporting.Word.BusinessLogic.Tag;

namespace Selvano.Reporting.Word.UI.Controls.Controllers
{
  /// <summary>
  /// Common interface for writing controls (panels that display information and
  /// generatie it into a string)
  /// </summary>
  public interface ITagWritingControl
  {
    /// <summary>
    /// Generates tags from information displayed by control
    /// </summary>
    /// <param name="tagWriter">Object responsible of writing tag to string</param>
    void GenerateTags(ITagWriter tagWriter);

    /// <summary>
    /// Raised when Tag have been edited
    /// </summary>
    event EventHandler TagEdited;
    /// <summary>
    /// Updates control based on tag object
    /// </summary>
    /// <param name="tagIndex">Tag object index to loaded</param>
    /// <param name="tagWriter">Object responsible of reading tag from string</param>
    void UpdateTag(int tagIndex, ITagWriter tagWriter);
 }
}
