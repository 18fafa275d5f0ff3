/*
 * Labelled text boxes and a check box are stacked in one column, and any change to them raises
 * TagEdited so a host can react. In pane mode the Add button writes through the writer given at
 * construction. In edit mode the fields are filled from the reader's current tag, and UpdateTag
 * rewrites the tag at a given index. Both writing paths do nothing while the name is empty.
 */
using System;
using System.Windows.Forms;
using Selvano.Reporting.Word.BusinessLogic.Tag;
using Selvano.Reporting.Word.UI.Controls.Controllers;

namespace Selvano.Reporting.Word.UI.Controls
{
    /// <summary>
    /// Edits a parameter tag: its name, description, the query for its values and their attributes, and
    /// whether several values can be chosen. Shown as its own pane (no tag reader) it writes with its own
    /// button; inside the tag editor that editor's button writes.
    /// </summary>
    public class ParameterTagEditorControl : UserControl, ITagWritingControl
    {
        private readonly ITagWriter tagWriter;
        private readonly ParameterTag editedTag;
        private readonly TableLayoutPanel rootLayoutPanel = new TableLayoutPanel { ColumnCount = 1, Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        private readonly TextBox nameText = new TextBox { Width = 232 };
        private readonly TextBox descriptionText = new TextBox { Width = 232 };
        private readonly TextBox queryText = new TextBox { Width = 232, Height = 60, Multiline = true, ScrollBars = ScrollBars.Vertical };
        /// <summary>
        /// Attributes start as "name" for a new parameter.
        /// </summary>
        private readonly TextBox attributesText = new TextBox { Width = 232, Text = "name" };
        private readonly CheckBox multiSelectCheck = new CheckBox { Text = "Multiple values can be selected", AutoSize = true };
        private readonly Button addButton = new Button { Text = "Add parameter", Width = 125 };

        public ParameterTagEditorControl()
        {
            // Each row adds its label and then its box. With a single column they stack in this
            // order, and every box reports its text changes to Tag_Changed.
            AddRow("Parameter Name:", nameText);
            AddRow("Description:", descriptionText);
            AddRow("Query:", queryText);
            AddRow("Attributes:", attributesText);
            rootLayoutPanel.Controls.Add(multiSelectCheck);
            multiSelectCheck.CheckedChanged += Tag_Changed;
            rootLayoutPanel.Controls.Add(addButton);
            addButton.Click += AddButton_Click;
            Controls.Add(rootLayoutPanel);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Margin = new Padding(0);
            MinimumSize = new System.Drawing.Size(250, 0);
        }

        public ParameterTagEditorControl(ITagWriter tagWriter, ITagReader tagReader, bool editMode)
            : this()
        {
            this.tagWriter = tagWriter;
            // The button shows only for a new tag with no reader. Otherwise the host writes,
            // through GenerateTags or UpdateTag.
            addButton.Visible = tagReader == null && !editMode;
            // Without edit mode or a reader, the fields keep their defaults and editedTag stays
            // null.
            if (!editMode || tagReader == null)
            {
                return;
            }

            // When the current tag isn't a parameter tag, the fields keep their defaults and
            // editedTag stays null.
            editedTag = tagReader.CurrentTag as ParameterTag;
            if (editedTag == null)
            {
                return;
            }
            // Filling the fields raises TagEdited through TextChanged, but no handler can be
            // attached while the constructor runs, so no one is notified.
            nameText.Text = editedTag.GetParameterValue(TagDefinitionOptionType.ParameterName);
            descriptionText.Text = editedTag.GetParameterValue(TagDefinitionOptionType.Description);
            queryText.Text = editedTag.GetParameterValue(TagDefinitionOptionType.Query);
            attributesText.Text = editedTag.GetParameterValue(TagDefinitionOptionType.ColumnProperties);
            bool multiSelectable;
            // The box is checked only when the stored text parses as true. A missing or unreadable
            // value leaves it unchecked.
            multiSelectCheck.Checked = bool.TryParse(editedTag.GetParameterValue(TagDefinitionOptionType.MultiSelectableParameter), out multiSelectable) && multiSelectable;
        }

        public event EventHandler TagEdited;

        public void GenerateTags(ITagWriter writer)
        {
            if (string.IsNullOrEmpty(nameText.Text))
            {
                return;
            }

            // The placeholder is the name in brackets. Example: the name Region gives [Parameter:
            // Region].
            writer.AppendParameter(nameText.Text, descriptionText.Text, queryText.Text, attributesText.Text, multiSelectCheck.Checked, "[Parameter: " + nameText.Text + "]");
        }

        /// <summary>
        /// The values chosen for the parameter stay as they were.
        /// </summary>
        public void UpdateTag(int tagIndex, ITagWriter writer)
        {
            if (string.IsNullOrEmpty(nameText.Text))
            {
                return;
            }

            // The selected values are copied from the tag read at construction. With no edited tag
            // the list is written as empty.
            var selectedValues = editedTag != null ? editedTag.GetParameterValue(TagDefinitionOptionType.SelectedParametersList) : string.Empty;
            writer.RewriteParameterDefinition(tagIndex, nameText.Text, descriptionText.Text, queryText.Text, attributesText.Text, selectedValues, multiSelectCheck.Checked);
        }

        protected virtual void OnTagEdited(EventArgs e)
        {
            TagEdited?.Invoke(this, e);
        }

        private void AddButton_Click(object sender, EventArgs e)
        {
            // This writes through the writer passed to the three-argument constructor, not a
            // writer from the host.
            GenerateTags(tagWriter);
        }

        private void AddRow(string labelText, Control control)
        {
            rootLayoutPanel.Controls.Add(new Label { Text = labelText, AutoSize = true });
            rootLayoutPanel.Controls.Add(control);
            control.TextChanged += Tag_Changed;
        }

        private void Tag_Changed(object sender, EventArgs e)
        {
            OnTagEdited(e);
        }
    }
}
