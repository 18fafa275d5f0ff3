/*
 * Loads a ComboBoxAdv with a blank first entry and the given options, then shows the selected
 * text.
 */
using System.Collections.Generic;
using Syncfusion.Windows.Forms.Tools;

namespace Selvano.Reporting.Word.UI.Controls.Controllers
{
    public class Common
    {
        public static void SetComboBoxControlParametersText(ComboBoxAdv control, List<string> baseParam, string selectedText)
        {
            var dataSource = new List<string> { null };
            dataSource.AddRange(baseParam);

            // A selection outside the list is appended so it can still be shown, unless it is null
            // or empty.
            if (!baseParam.Contains(selectedText))
            {
                if (!string.IsNullOrEmpty(selectedText))
                {
                    dataSource.Add(selectedText);
                }

            }
            control.DataSource = dataSource;
            // Null shows as empty text.
            control.Text = selectedText ?? string.Empty;
        }
    }
}
