/*
 * Edits one graph tag through a form of combo boxes, a text box, a date picker and three period
 * radio buttons. The tag constructor fills these inputs from an existing tag and a list of
 * parameters, and the user's edits raise TagEdited. GenerateTags then reads the inputs and appends
 * a new graph tag, while UpdateTag reads them and rewrites the tag at a given index. Of the period
 * inputs, only the one whose radio button is checked is written; the other two go out empty or
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Selvano.Reporting.Word.BusinessLogic.Search;
using Selvano.Reporting.Word.BusinessLogic.Tag;
using Selvano.Reporting.Word.UI.Controls.Controllers;

namespace Selvano.Reporting.Word.UI.Controls
{
    public partial class GraphTagEditor : UserControl, ITagWritingControl
    {
        /// <summary>
        /// Parameter names wrapped in braces, such as "{Region}" for a parameter named Region,
        /// offered as choices in the three parameter combo boxes; set only by the tag constructor.
        /// </summary>
        private readonly List<String> parameters;

        /// <summary>
        /// Pairs the text shown in the graph type drop-down with the GraphTagType that is written
        /// into the tag.
        /// </summary>
        internal class GraphTypeDescriptor
        {
            public String DisplayName { get; set; }
            internal GraphTagType GraphType { get; set; }
        }

        public GraphTagEditor()
        {
            InitializeComponent();

            var items = new List<GraphTypeDescriptor>()
                {
                    new GraphTypeDescriptor(){ DisplayName = "FlowChart", GraphType = GraphTagType.Flowchart },
                    new GraphTypeDescriptor(){ DisplayName = "Element Graph", GraphType = GraphTagType.ElementGraph },
                    new GraphTypeDescriptor(){ DisplayName = "Hierarchy view", GraphType = GraphTagType.ScoreCard },
                    new GraphTypeDescriptor(){ DisplayName = "Dashboard", GraphType = GraphTagType.StrategyMap },
                    new GraphTypeDescriptor(){ DisplayName = "Trend Icon", GraphType = GraphTagType.TrendIcon },
                    new GraphTypeDescriptor(){ DisplayName = "Range Color", GraphType = GraphTagType.RangeColor }
                };

            // Binding descriptors rather than strings makes SelectedItem a GraphTypeDescriptor,
            // which the tag-writing methods test for before writing.
            graphTypeDropDown.DisplayMember = "DisplayName";
            graphTypeDropDown.DataSource = items;

            // Gives the three parameter combo boxes the style and color theme currently set on
            // UIController.
            var visualStyle = UIController.CurrentVisualStyle;
            var colorTheme = UIController.CurrentOfficeColorTheme;

            cmbBoxTemplate.Style = visualStyle;
            cmbBoxTemplate.Office2007ColorTheme = colorTheme;

            cmbBoxSource.Style = visualStyle;
            cmbBoxSource.Office2007ColorTheme = colorTheme;

            cmbBoxPeriodId.Style = visualStyle;
            cmbBoxPeriodId.Office2007ColorTheme = colorTheme;
        }

        public GraphTagEditor(ITag tag, IEnumerable<SearchResultObject> parameters) :this()
        {
            // Chains to the default constructor first, so the drop-down is already bound before
            // the tag's graph type is matched against its items.
            this.parameters = parameters.Select(p => "{" + p.Name + "}").ToList();
            if (tag == null)
            {
                // With no tag, the combo boxes receive the parameter choices and empty text.
                Common.SetComboBoxControlParametersText(cmbBoxSource, this.parameters, String.Empty);
                Common.SetComboBoxControlParametersText(cmbBoxTemplate, this.parameters, String.Empty);
                Common.SetComboBoxControlParametersText(cmbBoxPeriodId, this.parameters, String.Empty);
            }
            else
            {
                Common.SetComboBoxControlParametersText(cmbBoxSource, this.parameters, tag.GetParameterValue(TagDefinitionOptionType.FullId));

                var type = TagParser.ConvertGraphTypeOption(tag.GetParameterValue(TagDefinitionOptionType.Options));
                // Selects the first descriptor whose GraphType equals the parsed type; if none
                // matches, the selection is left as it was.
                for (int i = 0; i < graphTypeDropDown.Items.Count; i++)
                {
                    if (graphTypeDropDown.Items[i] is GraphTypeDescriptor desc && desc.GraphType == type)
                    {
                        graphTypeDropDown.SelectedIndex = i;
                        break;
                    }
                }

                Common.SetComboBoxControlParametersText(cmbBoxTemplate, this.parameters, tag.GetParameterValue(TagDefinitionOptionType.Template));
                txtSeries.Text = tag.GetParameterValue(TagDefinitionOptionType.Series) ?? String.Empty;
                Common.SetComboBoxControlParametersText(cmbBoxPeriodId, this.parameters, tag.GetParameterValue(TagDefinitionOptionType.PeriodId));
                txtName.Text = tag.GetParameterValue(TagDefinitionOptionType.PeriodName) ?? String.Empty;
                var periodDate = TagParser.ParseDate(tag.GetParameterValue(TagDefinitionOptionType.PeriodDate));
                // A missing or unparsable date still needs a value for the picker, so it shows the
                // current time while Date stays unchecked.
                dpDate.Value = periodDate ?? DateTime.Now;
                // The three buttons share one parent, so checking one unchecks the others. The
                // last true assignment wins: Id beats Name, and Name beats Date. For example, a
                // tag with both a name and a date ends with only Name checked.
                rbDate.Checked = periodDate.HasValue;
                rbName.Checked = !String.IsNullOrEmpty(txtName.Text);
                rbId.Checked = !String.IsNullOrEmpty(cmbBoxPeriodId.Text);
                // Enables only the input that belongs to the checked radio button.
                ChangePeriodControlState();
            }
        }


        /// <summary>
        /// Raised on every change to an input or radio button, with the EventArgs of the control
        /// that changed.
        /// </summary>
        public event EventHandler TagEdited;

        public void GenerateTags(ITagWriter tagWriter)
        {
            // Writes nothing and reports nothing when the writer's current location cannot take a
            // tag.
            if (!tagWriter.CurrentLocationWritable)
                return;

            if(!(graphTypeDropDown.SelectedItem is GraphTypeDescriptor desc))
                return;

            // AppendGraph's result receives the separator, so the separator follows the graph tag.
            tagWriter
                .AppendGraph(
                    cmbBoxSource.Text,
                    desc.GraphType,
                    cmbBoxTemplate.Text,
                    txtSeries.Text,
                    GetPeriodId(),
                    GetPeriodName(),
                    GetPeriodDate())
                .AppendSeparator();
        }

        public void UpdateTag(int tagIndex, ITagWriter tagWriter)
        {
            // Unlike GenerateTags, does not check whether the writer's location is writable before
            // rewriting the tag at tagIndex.
            if (!(graphTypeDropDown.SelectedItem is GraphTypeDescriptor desc))
                return;

            tagWriter.RewriteGraphDefinition(
                tagIndex,
                cmbBoxSource.Text,
                desc.GraphType,
                cmbBoxTemplate.Text,
                txtSeries.Text,
                GetPeriodId(),
                GetPeriodName(),
                GetPeriodDate());
        }

        protected virtual void OnTagEdited(EventArgs e)
        {
            TagEdited?.Invoke(this, e);
        }

        /// <summary>
        /// Gives the name only in Name mode, so a name typed while another mode is selected is not
        /// written.
        /// </summary>
        private string GetPeriodName()
        {
            if (rbName.Checked)
            {
                return txtName.Text;
            }
            else
            {
                return String.Empty;
            }
        }

        private DateTime? GetPeriodDate()
        {
            if (rbDate.Checked)
            {
                return dpDate.Value;
            }
            else
            {
                return null;
            }
            
        }

        /// <summary>
        /// Fires for both the button being unchecked and the one being checked, so a single switch
        /// raises TagEdited twice.
        /// </summary>
        private void Rb_CheckedChanged(object sender, EventArgs e)
        {
            ChangePeriodControlState();
            OnTagEdited(e);
        }

        private void ChangePeriodControlState()
        {
            dpDate.Enabled = rbDate.Checked;
            cmbBoxPeriodId.Enabled = rbId.Checked;
            txtName.Enabled = rbName.Checked;
        }

        private string GetPeriodId()
        {
            if (rbId.Checked)
            {
                return cmbBoxPeriodId.Text;
            }
            else
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// One handler shared by the inputs set up in the designer, forwarding their changes as
        /// TagEdited.
        /// </summary>
        private void Tag_Changed(object sender, EventArgs e)
        {
            OnTagEdited(e);
        }
    }
}
