/*
 * Creates and looks up Word custom task panes that host tag and parameter editing controls, and
 * reads the Office colour theme from the current user's registry. CreateTaskPane builds a control
 * bound to the active document, stamps it with its pane type, adds it to the add-in's shared task
 * pane collection and removes it from that collection once it is hidden. GetExistingTaskPane
 * searches the same collection by control type, stamped pane type and window, so a caller can
 * reuse a pane for a window before creating another.
 */
using Microsoft.Office.Tools;

using Selvano.Reporting.Word.UI.Controls.Controllers;

namespace Selvano.Reporting.Word.AddIn
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows.Forms;
    using Microsoft.Office.Core;
    using Microsoft.Office.Interop.Word;
    using Microsoft.Win32;
    using Selvano.Reporting.Word.UI.Controls;

    using Window = Microsoft.Office.Interop.Word.Window;

    #endregion

    /// <summary>
    /// Represents a utility class that holds different utility members.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Well...")]
    internal static class Utilities
    {
        #region Constants

        /// <summary>
        /// Registry location and value name read by GetOfficeColorTheme; the value is expected to
        /// hold one of the theme numbers below.
        /// </summary>
        private const string OfficeCommonKey = @"Software\Microsoft\Office\12.0\Common";
        private const string OfficeThemeValueName = "Theme";

        /// <summary>
        /// Numbers stored in the registry value for each theme; ThemeBlue also serves as the
        /// default when the key or value is absent.
        /// </summary>
        private const int ThemeBlue = 1;
        private const int ThemeSilver = 2;
        private const int ThemeBlack = 3;

        #endregion

        /// <summary>
        /// Gets the current Office 2007 color theme.
        /// </summary>
        /// <value>The Office 2007 color theme.</value>
        internal static Office2007ColorTheme ColorTheme
        {
            // Reads the registry on every access, so a theme change made while the add-in runs is
            // picked up the next time this is read.
            get
            {
                return GetOfficeColorTheme();
            }
        }

        #region Public Members

        /// <summary>
        /// Creates a custom task pane.
        /// </summary>
        /// <param name="taskPaneType">The type of a task pane.</param>
        /// <returns>Instance of a custom task pane.</returns>
        internal static CustomTaskPane CreateTaskPane(TaskPaneTypes taskPaneType)
        {
            // Both the writer and the reader are bound to whichever document is active at the
            // moment of the call, and the reader also to the current selection.
            var tagWriter = new TagWriter(Globals.ThisAddIn.Application.ActiveDocument);
            var tagReader = new TagReader(Globals.ThisAddIn.Application.ActiveDocument, Globals.ThisAddIn.Application.Selection);
            UserControl control;
            string title;

            switch (taskPaneType)
            {
                case TaskPaneTypes.TagEditorPaneForAdding:
                    control = new TagEditorControl(tagWriter, tagReader, false);
                    title = "Insert Custom Tag";
                    break;

                case TaskPaneTypes.TagEditorPaneForEditing:
                    control = new TagEditorControl(tagWriter, tagReader, true);
                    title = "Edit Tag";
                    break;
                    
                case TaskPaneTypes.PropertySearchPane:
                    control = new PropertyTagControl(tagWriter, tagReader);
                    title = "Insert Field";
                    break;
                    
                case TaskPaneTypes.LoopTagPane:
                    control = new RepeatTagControl(tagWriter, tagReader);
                    title = "Insert Loop";
                    break;

                // The two parameter editors receive no reader; the boolean picks editing mode
                // (true) or adding mode (false), as for the tag editor above.
                case TaskPaneTypes.ParameterPaneForAdding:
                    control = new ParameterTagEditorControl(tagWriter, null, false);
                    title = "Add Parameter";
                    break;

                case TaskPaneTypes.ParameterPaneForEditing:
                    control = new ParameterTagEditorControl(tagWriter, null, true);
                    title = "Edit parameter";
                    break;

                case TaskPaneTypes.ParameterConfigurationPane:
                    control = new ParametersPreviewControl(tagWriter, tagReader);
                    title = "Configure Parameters";
                    break;
                    
                default:
                    throw new ArgumentException("Unsupported task pane type: " + taskPaneType, "taskPaneType");
            }

            // The pane type is stored on the control because the adding and editing variants share
            // one control class, and GetExistingTaskPane compares this Tag to tell them apart.
            control.Tag = taskPaneType;

            var taskPane = Globals.ThisAddIn.CustomTaskPanes.Add(control, title);

            taskPane.DockPositionRestrict = MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNoHorizontal;
            // Sizes the pane to the control plus its horizontal margins, for example a 300-pixel
            // control with 5-pixel left and right margins gives a 310-pixel pane.
            taskPane.Width = taskPane.Control.Width + taskPane.Control.Margin.Left + taskPane.Control.Margin.Right;
            // Hiding the pane removes it from the collection, so a closed pane is not returned by
            // GetExistingTaskPane and the next request creates a fresh one.
            taskPane.VisibleChanged += NewTaskPane_VisibleChanged;
            
            return taskPane;
        }

        /// <summary>
        /// Gets an existing task pane.
        /// </summary>
        /// <param name="taskPaneType">The type of the task pane to return.</param>
        /// <param name="taskPaneWindow">The word window which the task page was created in.</param>
        /// <returns>A task pane instance. If requested task panes doesn't exist null is returned.</returns>
        internal static CustomTaskPane GetExistingTaskPane(TaskPaneTypes taskPaneType, Window taskPaneWindow)
        {
            CustomTaskPane existingTaskPane = null;

            Type requestedControlType;
            switch (taskPaneType)
            {
                case TaskPaneTypes.TagEditorPaneForEditing:
                case TaskPaneTypes.TagEditorPaneForAdding:
                    requestedControlType = typeof(TagEditorControl);
                    break;

                case TaskPaneTypes.PropertySearchPane:
                    requestedControlType = typeof(PropertyTagControl);
                    break;

                case TaskPaneTypes.LoopTagPane:
                    requestedControlType = typeof(RepeatTagControl);
                    break;

                case TaskPaneTypes.ParameterPaneForAdding:
                case TaskPaneTypes.ParameterPaneForEditing:
                    requestedControlType = typeof(ParameterTagEditorControl);
                    break;

                case TaskPaneTypes.ParameterConfigurationPane:
                    requestedControlType = typeof(ParametersPreviewControl);
                    break;

                default:
                    throw new ArgumentException("Unsupported task pane type: " + taskPaneType, "taskPaneType");
            }

            // Count is re-read on each pass because the catch block below can shrink the
            // collection during the loop.
            for (var i = 0; i < Globals.ThisAddIn.CustomTaskPanes.Count; i++)
            {
                CustomTaskPane taskPane = Globals.ThisAddIn.CustomTaskPanes[i];

                try
                {
                    // Both checks are needed: the control class alone cannot separate adding from
                    // editing panes, so the Tag set in CreateTaskPane must also equal the
                    // requested type.
                    if (taskPane.Control.GetType().Equals(requestedControlType) &&
                            taskPaneType.Equals(taskPane.Control.Tag))
                    {
                        var window = taskPane.Window as Window;
                        // Only a pane attached to the given Word window counts; with several
                        // document windows open, each may have its own pane of the same type.
                        if (window != null && window.Equals(taskPaneWindow))
                        {
                            existingTaskPane = taskPane;
                            break;
                        }
                    }
                }
                catch (ArgumentNullException)
                {
                    // This exception can happen when the Window is already closed.
                    Globals.ThisAddIn.CustomTaskPanes.RemoveAt(i);
                    // After RemoveAt the later panes shift down one slot, so stepping back makes
                    // the next pass examine the pane now at index i; removing index 2 of 5 leaves
                    // 4 panes and index 2 is checked again.
                    i--;
                }
            }

            return existingTaskPane;
        }
        #endregion

        #region Non-public members

        private static Office2007ColorTheme GetOfficeColorTheme()
        {
            try
            {
                // The key is opened read-only and disposed when the block ends; OpenSubKey yields
                // null when the key is absent, which the next line treats as blue.
                using (var registryKey = Registry.CurrentUser.OpenSubKey(OfficeCommonKey, false))
                {
                    // GetValue returns ThemeBlue when the value name is missing, so both a missing
                    // key and a missing value end up as the blue theme.
                    int selectedOption = registryKey != null ? (int)registryKey.GetValue(OfficeThemeValueName, ThemeBlue) : ThemeBlue;
                    switch (selectedOption)
                    {
                        case ThemeBlue:
                            return Office2007ColorTheme.Blue;
                        case ThemeSilver:
                            return Office2007ColorTheme.Silver;
                        case ThemeBlack:
                            return Office2007ColorTheme.Black;
                        // Any number other than the three known themes falls back to blue, for
                        // example a stored 4 gives Office2007ColorTheme.Blue.
                        default:
                            return Office2007ColorTheme.Blue;
                    }
                }
            }
            catch (NullReferenceException ex)
            {
                Globals.ThisAddIn.MainLogger.Info(ex, "Error while getting Office color theme. Fallbacking to default theme");
                return Office2007ColorTheme.Blue;
            }
        }

        private static void NewTaskPane_VisibleChanged(object sender, EventArgs e)
        {
            var taskPane = sender as CustomTaskPane;
            // Only hiding triggers removal; becoming visible leaves the pane in the collection.
            if (taskPane != null && !taskPane.Visible)
            {
                Globals.ThisAddIn.CustomTaskPanes.Remove(taskPane);
            }
        }
        #endregion
    }
}
