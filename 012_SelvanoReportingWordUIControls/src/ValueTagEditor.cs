/*
 * Edits a value tag's settings: the source, the series, one period given as Id, Name or Date, and
 * whether to show the unit. The tag constructor fills the inputs from an existing tag, or from
 * blanks when none is given. Every input change and radio switch raises TagEdited. GenerateTags
 * and UpdateTag read the inputs back, passing only the selected period kind to the tag writer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;
using Selvano.Reporting.Word.BusinessLogic.Search;
using Selvano.Reporting.Word.BusinessLogic.Tag;
using Selvano.Reporting.Word.UI.Controls.Controllers;

namespace Selvano.Reporting.Word.UI.Controls
{
    public partial class ValueTagEditor : UserControl, ITagWritingControl
    {
        /// <summary>
        /// Parameter names wrapped in braces, e.g. "Year" becomes "{Year}", offered as choices in
        /// both combo boxes; stays null when a non-value tag is passed.
        /// </summary>
        private readonly List<string> parameters;

        public ValueTagEditor()
        {
            this.InitializeComponent();

            // Controller for the theme 
            var visualStyle = UIController.CurrentVisualStyle;
            var colorTheme = UIController.CurrentOfficeColorTheme;

            // Applies the shared visual style and colour theme to the two combo boxes.
            this.cmbBoxAdvId.Style = visualStyle;
            this.cmbBoxAdvId.Office2007ColorTheme = colorTheme;
            this.cmbBoxSource.Style = visualStyle;
            this.cmbBoxSource.Office2007ColorTheme = colorTheme;
        }

        public ValueTagEditor(ITag tag, IEnumerable<SearchResultObject> parameters)
            : this()
        {
            // A tag of another type leaves every input at its designer default.
            if (tag != null && tag.TagType != TagType.Value)
            {
                return;
            }

            this.parameters = parameters.Select(p => "{" + p.Name + "}").ToList();
            // No radio is checked yet, so this first call disables all three period inputs.
            this.ChangePeriodControlState();

            if (tag == null)
            {
                Common.SetComboBoxControlParametersText(this.cmbBoxAdvId, this.parameters, string.Empty);
                Common.SetComboBoxControlParametersText(this.cmbBoxSource, this.parameters, string.Empty);
                return;
            }

            //// source
            Common.SetComboBoxControlParametersText(this.cmbBoxSource, this.parameters, tag.GetParameterValue(TagDefinitionOptionType.FullId));
            this.seriesText.Text = tag.GetParameterValue(TagDefinitionOptionType.Series) ?? string.Empty;

            //// period
            Common.SetComboBoxControlParametersText(this.cmbBoxAdvId, this.parameters, tag.GetParameterValue(TagDefinitionOptionType.PeriodId));
            this.periodNameText.Text = tag.GetParameterValue(TagDefinitionOptionType.PeriodName) ?? string.Empty;
            var periodDate = TagParser.ParseDate(tag.GetParameterValue(TagDefinitionOptionType.PeriodDate));
            // With no parsable date the picker shows now, but the date radio stays unchecked, so
            // GetPeriodDate still returns null.
            this.periodDatePicker.Value = periodDate ?? DateTime.Now;

            //// unit
            var showUnit = tag.GetParameterValue(TagDefinitionOptionType.ShowUnit) ?? string.Empty;
            // Only "1" or "true", in any case, check the box; "yes" or a missing value leave it
            // clear.
            this.unitCheck.Checked = "1".Equals(showUnit, StringComparison.OrdinalIgnoreCase) || "true".Equals(showUnit, StringComparison.OrdinalIgnoreCase);

            // The radios share one container, so checking one clears the others; the last one set
            // true wins, giving Id priority over Name, and Name over Date.
            this.periodDateRadio.Checked = periodDate.HasValue;
            this.periodNameRadio.Checked = !string.IsNullOrEmpty(this.periodNameText.Text);
            this.periodIdRadio.Checked = !string.IsNullOrEmpty(this.cmbBoxAdvId.Text);

            // Checking radios already ran this through Radio_CheckedChanged; the repeat covers the
            // case where none ends up checked.
            this.ChangePeriodControlState();
        }

        public event EventHandler TagEdited;

        public void GenerateTags(ITagWriter tagWriter)
        {
            // Nothing is written without a source or at a location the writer reports as not
            // writable.
            if (!tagWriter.CurrentLocationWritable || string.IsNullOrEmpty(this.cmbBoxSource.Text))
            {
                return;
            }

            tagWriter.AppendValue(this.cmbBoxSource.Text, this.seriesText.Text, this.GetPeriodId(), this.GetPeriodName(), this.GetPeriodDate(), this.unitCheck.Checked, "[Value]");
        }

        public void UpdateTag(int tagIndex, ITagWriter tagWriter)
        {
            // Unlike GenerateTags, this does not check whether the writer's location is writable.
            if (string.IsNullOrEmpty(this.cmbBoxSource.Text))
            {
                return;
            }

            tagWriter.RewriteValueDefinition(tagIndex, this.cmbBoxSource.Text, this.seriesText.Text, this.GetPeriodId(), this.GetPeriodName(), this.GetPeriodDate(), this.unitCheck.Checked);
        }

        protected virtual void OnTagEdited(EventArgs e)
        {
            if (this.TagEdited != null)
            {
                this.TagEdited(this, e);
            }
        }

        /// <summary>
        /// Each period getter returns an empty or null value unless its radio is checked, so only
        /// the chosen period kind reaches the writer.
        /// </summary>
        private string GetPeriodId()
        {
            if (this.periodIdRadio.Checked)
            {
                return this.cmbBoxAdvId.Text;
            }

            return string.Empty;
        }

        private string GetPeriodName()
        {
            if (this.periodNameRadio.Checked)
            {
                return this.periodNameText.Text;
            }

            return string.Empty;
        }

        private DateTime? GetPeriodDate()
        {
            if (this.periodDateRadio.Checked)
            {
                return this.periodDatePicker.Value;
            }

            return null;
        }

        private void ChangePeriodControlState()
        {
            this.cmbBoxAdvId.Enabled = this.periodIdRadio.Checked;
            this.periodNameText.Enabled = this.periodNameRadio.Checked;
            this.periodDatePicker.Enabled = this.periodDateRadio.Checked;
        }

        private void Radio_CheckedChanged(object sender, EventArgs e)
        {
            this.ChangePeriodControlState();
            this.OnTagEdited(e);
        }

        private void Tag_Changed(object sender, EventArgs e)
        {
            this.OnTagEdited(e);
        }
    }
}
