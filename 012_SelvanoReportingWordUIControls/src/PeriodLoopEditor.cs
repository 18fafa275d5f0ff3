/*
 * Edits the settings of a period loop tag and returns them as LoopProperties built fresh from the
 * current control state. The constructors fill the model tree, apply the current visual style and,
 * when a tag is given, load its stored options through SetUpControls. Choosing a model in the tree
 * loads that model's period levels into the level combo box. Each radio, date, offset and combo
 * change goes through a shared handler that enables the matching editor and raises TagEdited so
 * the host can read LoopProperties again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Ninject.Core;
using Selvano.Reporting.Word.BusinessLogic;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;
using Selvano.Reporting.Word.BusinessLogic.Search;
using Selvano.Reporting.Word.BusinessLogic.Tag;
using Selvano.Reporting.Word.UI.Controls.Controllers;
using Syncfusion.Windows.Forms;

namespace Selvano.Reporting.Word.UI.Controls
{
    public partial class PeriodLoopEditor : UserControl, ILoopPropertiesProvider
    {
        public PeriodLoopEditor(IEnumerable<SearchResultObject> parameters)
        {
            InitializeComponent();
            if (SingletonKernel.Instance != null)
                controller = SingletonKernel.Instance.Get<IUIController>();
            // Each parameter name is wrapped in braces, so "Region" becomes "{Region}"; these
            // strings are the choices offered in the measure combo box.
            this.parameters = parameters.Select(p => "{" + p.Name + "}").ToList();
            controller.CreateModelTree(SearchRoot.ScoreCard, modelsTree.Nodes);
            var visualStyle = UIController.CurrentVisualStyle;
            var office2007Theme = UIController.CurrentOfficeColorTheme;
            ddlModel.Style = visualStyle;
            ddlModel.Office2007ColorTheme = office2007Theme;
            cmbBoxPeriodLevel.Style = visualStyle;
            cmbBoxPeriodLevel.Office2007ColorTheme = office2007Theme;
            cmbBoxMeasureId.Style = visualStyle;
            cmbBoxMeasureId.Office2007ColorTheme = office2007Theme;
            // Neither level radio is checked by the designer, so the model picker, period level
            // list and measure box all start disabled until a radio is picked.
            ddlModel.Enabled = rbModelLevel.Checked;
            cmbBoxPeriodLevel.Enabled = rbModelLevel.Checked && !string.IsNullOrEmpty(ddlModel.Text);
            cmbBoxMeasureId.Enabled = rbMeasureLevel.Checked;
            Common.SetComboBoxControlParametersText(cmbBoxMeasureId, this.parameters, string.Empty);
        }

        /// <summary>
        /// A null tag leaves the defaults from the other constructor in place.
        /// </summary>
        public PeriodLoopEditor(ITag currentTag, IEnumerable<SearchResultObject> parameters) : this(parameters)
        {
            editableTag = currentTag;
            if (editableTag == null)
                return;
            // The model list is only used by SetUpControls to find which model owns the stored
            // period level id.
            var models = controller.ScoreCardManager.GetScoreCardModels().ToList();
            var options = editableTag.Parameters;
            SetUpControls(options, models);
        }

        private readonly ITag editableTag;
        private readonly IUIController controller;
        private readonly List<string> parameters;

        public event EventHandler TagEdited;

        [Browsable(false)]
        public LoopProperties LoopProperties
        {
            get { return GetLoopProperties(); }
        }

        /// <summary>
        /// Null unless the offset radio is checked or the text is not an integer; a null value is
        /// written back as "0".
        /// </summary>
        private int? StartDatePeriodOffset
        {
            get { return GetPeriodOffset(rbStartPeriodOffset.Checked, numUpDownStartPeriodOffset.Text); }
            set { numUpDownStartPeriodOffset.Text = (value ?? 0).ToString(CultureInfo.InvariantCulture); }
        }

        private int? EndDatePeriodOffset
        {
            get { return GetPeriodOffset(rbEndPeriodOffset.Checked, numUpDownEndPeriodOffset.Text); }
            set { numUpDownEndPeriodOffset.Text = (value ?? 0).ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Null unless the fixed date radio is checked; the time part is dropped. Setting null
        /// shows today's date.
        /// </summary>
        private DateTime? StartDate
        {
            get
            {
                if (!rbStartDate.Checked)
                    return null;
                return dpStartDate.Value.Date;
            }
            set { dpStartDate.Value = value ?? DateTime.Now; }
        }

        private DateTime? EndDate
        {
            get
            {
                if (!rbEndDate.Checked)
                    return null;
                return dpEndDate.Value.Date;
            }
            set { dpEndDate.Value = value ?? DateTime.Now; }
        }

        internal void EnablePeriodSelection(bool enabled)
        {
            cmbBoxPeriodLevel.Enabled = enabled;
        }

        /// <summary>
        /// The data source is cleared before DisplayMember changes so the new binding uses "Name".
        /// If no level id matches, FindIndex gives -1, which leaves nothing selected.
        /// </summary>
        internal void UpdatePeriodLevels(string modelId, string selectedPeriodLevelId)
        {
            cmbBoxPeriodLevel.Enabled = true;
            cmbBoxPeriodLevel.DataSource = null;
            var periodLevels = controller.ScoreCardManager.GetPeriodLevels(modelId).ToList();
            cmbBoxPeriodLevel.DisplayMember = "Name";
            cmbBoxPeriodLevel.DataSource = periodLevels;
            if (string.IsNullOrEmpty(selectedPeriodLevelId))
                return;
            cmbBoxPeriodLevel.SelectedIndex = periodLevels.FindIndex(
                level => level.ObjectId.Equals(selectedPeriodLevelId, StringComparison.OrdinalIgnoreCase)
            );
        }

        /// <summary>
        /// A date and an offset for the same end never both appear, because each getter returns
        /// null unless its own radio is checked.
        /// </summary>
        internal LoopProperties GetLoopProperties()
        {
            var properties = new LoopProperties
                             {
                                 LoopType = LoopType.Periods,
                                 StartDate = StartDate,
                                 StartPeriodOffset = StartDatePeriodOffset,
                                 EndDate = EndDate,
                                 EndPeriodOffset = EndDatePeriodOffset
                             };
            // Only one of MeasureId or RootId is set, depending on the level radio.
            if (rbMeasureLevel.Checked)
                properties.MeasureId = cmbBoxMeasureId.Text;
            else
                properties.RootId = GetPeriodLevelId();
            // With neither sort radio checked this still yields "-startdate".
            properties.SortBy = ascRadio.Checked ? "startdate" : "-startdate";
            return properties;
        }

        protected virtual void OnTagEdited(EventArgs e)
        {
            if (TagEdited != null)
                TagEdited(this, e);
        }

        /// <summary>
        /// For example allowed with "-3" gives -3, allowed with "abc" gives null, and not allowed
        /// gives null whatever the text.
        /// </summary>
        private static int? GetPeriodOffset(bool allowed, string periodOffsetText)
        {
            int value;
            return (allowed && int.TryParse(periodOffsetText, out value)) ? (int?)value : null;
        }

        /// <summary>
        /// Returns an empty string when no PeriodLevel is selected.
        /// </summary>
        private string GetPeriodLevelId()
        {
             var periodLevel = cmbBoxPeriodLevel.SelectedItem as PeriodLevel;
             return (periodLevel != null) ? periodLevel.ObjectId : string.Empty;
        }

        /// <summary>
        /// Options are read by indexer, so the dictionary must hold every key used here. Values are
        /// written before the radios are set, so the unused editor still shows its stored value;
        /// each write can raise TagEdited through Tag_Changed.
        /// </summary>
        private void SetUpControls(IDictionary<TagDefinitionOptionType, object> tagOptions, List<ScoreCardModel> models)
        {
            var startDate = tagOptions[TagDefinitionOptionType.StartDate] as DateTime?;
            StartDate = startDate;
            StartDatePeriodOffset = tagOptions[TagDefinitionOptionType.StartPeriodOffset] as int?;

            var endDate = tagOptions[TagDefinitionOptionType.EndDate] as DateTime?;
            EndDate = endDate;
            EndDatePeriodOffset = tagOptions[TagDefinitionOptionType.EndPeriodOffset] as int?;

            // A missing start date selects offset mode even when no offset is stored, which then
            // shows 0.
            if (startDate.HasValue)
                rbStartDate.Checked = true;
            else
                rbStartPeriodOffset.Checked = true;
            if (endDate.HasValue)
                rbEndDate.Checked = true;
            else
                rbEndPeriodOffset.Checked = true;

            // If both a measure id and a period level id are stored, checking rbModelLevel below
            // unchecks rbMeasureLevel, since both radios share one group box, so model level wins.
            var measureId = tagOptions[TagDefinitionOptionType.MeasureId] as string;
            if (!string.IsNullOrEmpty(measureId))
            {
                rbMeasureLevel.Checked = true;
                Common.SetComboBoxControlParametersText(cmbBoxMeasureId, parameters, measureId);
            }
            var periodLevelId = tagOptions[TagDefinitionOptionType.FullId] as string;
            if (!string.IsNullOrEmpty(periodLevelId))
            {
                rbModelLevel.Checked = true;
                // The trailing dot means id "M1.Q" matches model "M1" but not model "M10".
                var model = models.Find(
                            m => periodLevelId.StartsWith(m.ObjectId + ".", StringComparison.OrdinalIgnoreCase)
                            );
                if (model != null)
                {
                    ddlModel.Text = model.Name;
                    UpdatePeriodLevels(model.ObjectId, periodLevelId);
                }
            }
            var sortBy = tagOptions[TagDefinitionOptionType.SortBy] as string;
            if (string.IsNullOrEmpty(sortBy))
                return;
            // A sort value other than these two leaves both radios unchecked.
            ascRadio.Checked = sortBy == "startdate";
            descRadio.Checked = sortBy == "-startdate";
        }

        /// <summary>
        /// Switching level mode fires both this and the model handler, so TagEdited is raised
        /// twice.
        /// </summary>
        private void MeasureLevelRadio_CheckedChanged(object sender, EventArgs e)
        {
            ddlModel.Enabled = !rbMeasureLevel.Checked;
            cmbBoxPeriodLevel.Enabled = !rbMeasureLevel.Checked;
            cmbBoxMeasureId.Enabled = rbMeasureLevel.Checked;
            OnTagEdited(e);
        }

        private void ModelLevelRadio_CheckedChanged(object sender, EventArgs e)
        {
            ddlModel.Enabled = rbModelLevel.Checked;
            cmbBoxPeriodLevel.Enabled = rbModelLevel.Checked && !string.IsNullOrEmpty(ddlModel.Text);
            cmbBoxMeasureId.Enabled = !rbModelLevel.Checked;
            OnTagEdited(e);
        }

        /// <summary>
        /// Only nodes whose Tag is a BaseObject count as a model; anything else clears the model
        /// text and disables the level list.
        /// </summary>
        private void ModelsTree_AfterSelect(object sender, TreeViewEventArgs e)
        {
            var selectedObject = modelsTree.SelectedNode == null
                                     ? null
                                     : modelsTree.SelectedNode.Tag as BaseObject;
            EnablePeriodSelection(selectedObject != null);
            if (selectedObject == null)
            {
                ddlModel.Text = string.Empty;
                return;
            }
            cmbBoxPeriodLevel.Enabled = !string.IsNullOrEmpty(ddlModel.Text);
            ddlModel.Text = selectedObject.Name;
            // The popup is closed once a model is picked, and its levels are loaded with no
            // preselected level.
            ddlModel.PopupContainer.HidePopup(PopupCloseType.Done);
            UpdatePeriodLevels(selectedObject.ObjectId, string.Empty);
        }

        /// <summary>
        /// Shared by the date, offset, sort and measure controls: each date or offset editor is
        /// enabled only while its own radio is checked.
        /// </summary>
        private void Tag_Changed(object sender, EventArgs e)
        {
            dpStartDate.Enabled = rbStartDate.Checked;
            dpEndDate.Enabled = rbEndDate.Checked;
            numUpDownStartPeriodOffset.Enabled = rbStartPeriodOffset.Checked;
            numUpDownEndPeriodOffset.Enabled = rbEndPeriodOffset.Checked;
            OnTagEdited(e);
        }

        /// <summary>
        /// Reports an edit on each keystroke in an offset box, alongside the ValueChanged event.
        /// </summary>
        private void PeriodOffset_KeyPress(object sender, KeyPressEventArgs e)
        {
            OnTagEdited(e);
        }
    }
}
