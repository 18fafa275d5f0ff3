/*
 * Edits the settings of one table tag: source object, table type, optional start and end dates,
 * series, column captions and column properties. The editor either loads these from an existing
 * table tag or starts empty. Any edit to any row raises TagEdited, so a host can react.
 * GenerateTags appends a new table at the writable location, and UpdateTag rewrites the definition
 * of an existing tag by index. Both build their TableProperties from the current control values
 * through GetTableProperties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Selvano.Reporting.Word.BusinessLogic.Search;
using Selvano.Reporting.Word.BusinessLogic.Tag;
using Selvano.Reporting.Word.UI.Controls.Controllers;
using Syncfusion.Windows.Forms.Tools;

namespace Selvano.Reporting.Word.UI.Controls
{
    /// <summary>
    /// Edits a table tag: the root object, the kind of table, its date range, series and columns.
    /// </summary>
    public class TableTagEditor : UserControl, ITagWritingControl
    {
        /// <summary>
        /// Braced parameter names offered in the source combo box. The field stays null when the
        /// parameterless constructor is used.
        /// </summary>
        private readonly List<string> parameters;
        private readonly TableLayoutPanel rootLayoutPanel = new TableLayoutPanel { ColumnCount = 1, Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        private readonly ComboBoxAdv cmbBoxSource = new ComboBoxAdv { Width = 232 };
        private readonly ComboBox tableTypeSelection = new ComboBox { Width = 232, DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// An unchecked picker means "no date": GetTableProperties passes null for it instead of
        /// the picker's value.
        /// </summary>
        private readonly DateTimePicker startDatePicker = new DateTimePicker { Width = 232, ShowCheckBox = true, Checked = false, Format = DateTimePickerFormat.Short };
        private readonly DateTimePicker endDatePicker = new DateTimePicker { Width = 232, ShowCheckBox = true, Checked = false, Format = DateTimePickerFormat.Short };
        private readonly TextBox seriesText = new TextBox { Width = 232 };
        private readonly TextBox captionsText = new TextBox { Width = 232 };
        private readonly TextBox columnPropertiesText = new TextBox { Width = 232 };

        public TableTagEditor()
        {
            // The Syncfusion combo box takes the application's current visual style and Office
            // colour theme.
            cmbBoxSource.Style = UIController.CurrentVisualStyle;
            cmbBoxSource.Office2007ColorTheme = UIController.CurrentOfficeColorTheme;
            // Only these three table types can be chosen, and the selected item is read back as a
            // TableType.
            tableTypeSelection.DataSource = new[] { TableType.RelatedActions, TableType.Values, TableType.SubMeasure };

            AddRow("Source:", cmbBoxSource);
            AddRow("Table Type:", tableTypeSelection);
            AddRow("Start Date:", startDatePicker);
            AddRow("End Date:", endDatePicker);
            AddRow("Series:", seriesText);
            AddRow("Column Captions:", captionsText);
            AddRow("Column Properties:", columnPropertiesText);
            Controls.Add(rootLayoutPanel);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Margin = new Padding(0);
            MinimumSize = new System.Drawing.Size(250, 0);
        }

        public TableTagEditor(ITag tag, IEnumerable<SearchResultObject> parameters)
            : this()
        {
            // Parameter names are offered in braces, as in the other editors.
            this.parameters = parameters.Select(p => "{" + p.Name + "}").ToList();
            // A missing tag, or a tag of another type, still fills the source list with the
            // parameters, with empty source text, and leaves all other fields at their defaults.
            if (tag == null || tag.TagType != TagType.Table)
            {
                Common.SetComboBoxControlParametersText(cmbBoxSource, this.parameters, string.Empty);
                return;
            }

            Common.SetComboBoxControlParametersText(cmbBoxSource, this.parameters, tag.GetParameterValue(TagDefinitionOptionType.FullId));
            TableType tableType;
            // The stored type is parsed case-insensitively. A value that does not parse leaves the
            // combo box on its current selection.
            if (Enum.TryParse(tag.GetParameterValue(TagDefinitionOptionType.TableType), true, out tableType))
            {
                tableTypeSelection.SelectedItem = tableType;
            }
            // SetDate checks each picker only when a date parses from the tag, so a tag without
            // dates keeps the pickers unchecked.
            SetDate(startDatePicker, TagParser.ParseDate(tag.GetParameterValue(TagDefinitionOptionType.StartDate)));
            SetDate(endDatePicker, TagParser.ParseDate(tag.GetParameterValue(TagDefinitionOptionType.EndDate)));
            seriesText.Text = tag.GetParameterValue(TagDefinitionOptionType.Series);
            captionsText.Text = tag.GetParameterValue(TagDefinitionOptionType.ColumnCaptions);
            columnPropertiesText.Text = tag.GetParameterValue(TagDefinitionOptionType.ColumnProperties);
        }

        /// <summary>
        /// Raised for each change made through AddRow's handlers. Changes made while the
        /// constructor loads the tag reach no handler, because nothing can subscribe until
        /// construction ends.
        /// </summary>
        public event EventHandler TagEdited;

        public void GenerateTags(ITagWriter tagWriter)
        {
            // Nothing is written without a source object or at a location that cannot be written.
            // The new table is inserted with "[Table]" as its text.
            if (!tagWriter.CurrentLocationWritable || string.IsNullOrEmpty(cmbBoxSource.Text))
            {
                return;
            }

            tagWriter.AppendTable(GetTableProperties(), "[Table]");
        }

        public void UpdateTag(int tagIndex, ITagWriter tagWriter)
        {
            // Only an empty source blocks the update: the tag at tagIndex is rewritten without
            // checking whether the location is writable.
            if (string.IsNullOrEmpty(cmbBoxSource.Text))
            {
                return;
            }

            tagWriter.RewriteTableDefinition(tagIndex, GetTableProperties());
        }

        protected virtual void OnTagEdited(EventArgs e)
        {
            TagEdited?.Invoke(this, e);
        }

        private static void SetDate(DateTimePicker picker, DateTime? date)
        {
            // The checkbox mirrors whether a date exists, and Value is only assigned when there is
            // one, so a null date leaves the previous value unchecked.
            picker.Checked = date.HasValue;
            if (date.HasValue)
            {
                picker.Value = date.Value;
            }
        }

        /// <summary>
        /// An unchecked date is left out of the tag.
        /// </summary>
        private TableProperties GetTableProperties()
        {
            // Dates keep only their date part, so a time of day shown in the picker never reaches
            // the tag. The series, captions and column properties texts pass through unchanged.
            return new TableProperties
            {
                TableRootId = cmbBoxSource.Text,
                TableType = (TableType)tableTypeSelection.SelectedItem,
                StartDate = startDatePicker.Checked ? startDatePicker.Value.Date : (DateTime?)null,
                EndDate = endDatePicker.Checked ? endDatePicker.Value.Date : (DateTime?)null,
                VisibleSeriesSymbols = seriesText.Text,
                Captions = captionsText.Text,
                ColumnProperties = columnPropertiesText.Text
            };
        }

        private void AddRow(string labelText, Control control)
        {
            rootLayoutPanel.Controls.Add(new Label { Text = labelText, AutoSize = true });
            rootLayoutPanel.Controls.Add(control);
            // Every row raises TagEdited on text changes. Combo boxes also raise it on selection
            // changes, and date pickers on value changes, so one edit can raise it more than once.
            control.TextChanged += Tag_Changed;
            var comboBox = control as ComboBox;
            if (comboBox != null)
            {
                comboBox.SelectedIndexChanged += Tag_Changed;
            }
            var picker = control as DateTimePicker;
            if (picker != null)
            {
                picker.ValueChanged += Tag_Changed;
            }
        }

        private void Tag_Changed(object sender, EventArgs e)
        {
            OnTagEdited(e);
        }
    }
}
