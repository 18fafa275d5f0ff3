/*
 * Provides a WinForms editor for a loop tag. The user picks a loop kind from a combo box, and the
 * control swaps in a matching sub-editor inside a panel, alongside a text box for the loop
 * variable name. GenerateTags and UpdateTag merge the sub-editor's LoopProperties with the
 * variable name and hand the result to an ITagWriter. Edits from the sub-editor and from the text
 * box are re-raised through TagEdited. On Load the kind list is bound, and when an existing tag is
 * being edited its stored kind is mapped onto one of the list entries and the combo box is locked.
 */
using Selvano.Reporting.Word.BusinessLogic.Search;
using Selvano.Reporting.Word.BusinessLogic.Tag;
using Selvano.Reporting.Word.UI.Controls.Controllers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace Selvano.Reporting.Word.UI.Controls
{
    public class LoopTagControl : UserControl, ITagWritingControl
    {
        /// <summary>
        /// Null means a new loop is being created; otherwise the constructor requires a ForEach
        /// tag.
        /// </summary>
        private readonly ITag currentTag;
        private readonly ITagReader tagReader;
        /// <summary>
        /// Only the Periods editor receives these.
        /// </summary>
        private readonly IEnumerable<SearchResultObject> parameters;

        private IContainer components;
        private ComboBox loopTypeSelection;
        private Label loopTypeLabel;
        private Panel editorContainer;
        private TableLayoutPanel controlContainer;
        private Label variableLabel;
        private TextBox variableNameText;

        /// <summary>
        /// The three-argument constructor chains here so the child controls exist before fields are
        /// set; used alone, the tag, reader and parameters stay null.
        /// </summary>
        public LoopTagControl()
        {
            InitializeComponent();
        }

        public event EventHandler TagEdited;


        public LoopTagControl(ITag editableTag, ITagReader reader, IEnumerable<SearchResultObject> parameters)
            :this()
        {
            this.tagReader = reader;
            this.currentTag = editableTag;
            this.parameters = parameters;

            // A null tag is accepted; a tag of any other type throws, naming the editableTag
            // parameter.
            if (currentTag != null && currentTag.TagType != TagType.ForEach)
            {
                throw new ArgumentException("Wrong tag type: " + currentTag.TagType, "editableTag");
            }
        }


        public void GenerateTags(ITagWriter tagWriter)
        {
            // If the current location is not writable, exit
            if (!tagWriter.CurrentLocationWritable)
                return;

            // Null when no kind is selected, the variable name is empty or the sub-editor has no
            // properties; nothing is written then.
            LoopProperties loopProperties = GetLoopProperties();
            if(loopProperties != null)
            {
                tagWriter.SurroundWithLoopTags(loopProperties, "Loop");
            }
        }

        /// <summary>
        /// Unlike GenerateTags, this does not check whether the location is writable, and tagIndex
        /// is passed through unchanged.
        /// </summary>
        public void UpdateTag(int tagIndex, ITagWriter tagWriter)
        {
            LoopProperties loopProperties = GetLoopProperties();
            if (loopProperties != null)
            {
                tagWriter.RewriteLoopStartDefinition(tagIndex, loopProperties);
            }
        }

        protected virtual void OnTagEdited(EventArgs e)
        {
            // Copying the delegate to a local means a handler removed between the null check and
            // the call cannot cause a null invocation.
            var handler = TagEdited;
            if (handler != null)
                handler(this, e);
        }

        private void LoopTypeSelection_SelectedIndexChanged(object sender, EventArgs e)
        {
            LoopTypeDescriptor descriptor = loopTypeSelection.SelectedItem as LoopTypeDescriptor;

            if(descriptor != null)
            {
                SelectEditorByType(descriptor.LoopType);
            }
        }

        /// <summary>
        /// The five classic loop kinds and CustomQuery all share CustomLoopEditor; an unlisted kind
        /// returns early and leaves the current editor in place.
        /// </summary>
        private void SelectEditorByType(LoopType loopType)
        {
            UserControl loopEditor;
            switch (loopType)
            {
                case LoopType.For:
                case LoopType.Foreach:
                case LoopType.While:
                case LoopType.Do_while:
                case LoopType.Repeat_until:
                case LoopType.CustomQuery:
                    loopEditor = new CustomLoopEditor(currentTag);
                    ((CustomLoopEditor)loopEditor).TagEdited += LoopChildControlTagEdited;
                    break;

                case LoopType.Periods:
                    loopEditor = new PeriodLoopEditor(currentTag, parameters);
                    ((PeriodLoopEditor)loopEditor).TagEdited += LoopChildControlTagEdited;
                    break;

                case LoopType.SelectedObjects:
                    loopEditor = new ObjectsLoopEditor(currentTag, this.tagReader);
                    ((ObjectsLoopEditor)loopEditor).TagEdited += LoopChildControlTagEdited;
                    break;
                default:
                    return;
            }

            // Suspending layout lets the panel re-lay out once after the swap instead of after
            // both the clear and the add.
            editorContainer.SuspendLayout();
            editorContainer.Controls.Clear();
            editorContainer.Controls.Add(loopEditor);
            editorContainer.ResumeLayout(true);
        }

        private void LoopChildControlTagEdited(object sender, EventArgs e)
        {
            OnTagEdited(e);   
        }

        private LoopProperties GetLoopProperties()
        {
            // This is false before Load binds the list.
            if (!(loopTypeSelection.SelectedItem is LoopTypeDescriptor))
                return null;

            if (string.IsNullOrEmpty(variableNameText.Text))
                return null;

            // Relies on SelectEditorByType having placed a single editor in the panel; a child
            // that does not implement the interface yields null here.
            ILoopPropertiesProvider loopPropertiesProvider = editorContainer.Controls[0] as ILoopPropertiesProvider;
            LoopProperties currentProperties = null;
            if (loopPropertiesProvider != null)
                currentProperties = loopPropertiesProvider.LoopProperties;

            if (currentProperties == null)
                return null;

            // The text box value replaces any variable name the sub-editor set.
            currentProperties.VariableName = variableNameText.Text;

            return currentProperties;
        }

        private void LoopTagControl_Load(object sender, EventArgs e)
        {
            // Only three entries are offered, so stored classic loop kinds are folded into Custom
            // below.
            List<LoopTypeDescriptor> types = new List<LoopTypeDescriptor>
            {
                new LoopTypeDescriptor { DisplayName = "Custom", LoopType = LoopType.CustomQuery },
                new LoopTypeDescriptor { DisplayName = "Periods", LoopType = LoopType.Periods },
                new LoopTypeDescriptor { DisplayName = "Selected Objects", LoopType = LoopType.SelectedObjects },
            };

            loopTypeSelection.DataSource = types;
            loopTypeSelection.DisplayMember = "DisplayName";

            if (currentTag == null)
                return;

            string loopTypeSetting = currentTag.GetParameterValue(TagDefinitionOptionType.LoopType);
            LoopType loopType;
            try
            {
                // Parsing ignores case, so "while" becomes While and is then mapped to
                // CustomQuery. An empty or unknown value throws ArgumentException, and a null
                // value throws ArgumentNullException, a subclass; both fall back to CustomQuery.
                loopType = (LoopType)Enum.Parse(typeof(LoopType), loopTypeSetting, true);
                
                if(loopType == LoopType.Do_while || 
                    loopType == LoopType.Repeat_until ||
                    loopType == LoopType.While || 
                    loopType == LoopType.Foreach ||
                    loopType == LoopType.For)
                {
                    loopType = LoopType.CustomQuery;
                }
            }
            catch (ArgumentException)
            {
                loopType = LoopType.CustomQuery;
            }

            // For example, a stored "periods" gives index 1, which raises SelectedIndexChanged and
            // loads the Periods editor.
            loopTypeSelection.SelectedIndex = types.FindIndex(typeDescriptor => typeDescriptor.LoopType == loopType);
            // For an existing tag only the variable name and the sub-editor contents can change,
            // not the loop kind.
            loopTypeSelection.Enabled = false;

            variableNameText.Text = currentTag.GetParameterValue(TagDefinitionOptionType.VariableName);

        }

        /// <summary>
        /// Every change to the variable name text raises TagEdited.
        /// </summary>
        private void Tag_Changed(object sender, EventArgs e)
        {          
            OnTagEdited(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Rows run top to bottom: kind label, kind combo, editor panel, variable label, variable
        /// text box. The panel and the control grow and shrink around the current sub-editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.loopTypeSelection = new ComboBox();
            this.loopTypeLabel = new Label();
            this.editorContainer = new Panel();
            this.controlContainer = new TableLayoutPanel();
            this.variableLabel = new Label();
            this.variableNameText = new TextBox();
            this.controlContainer.SuspendLayout();
            this.SuspendLayout();
            // 
            // loopTypeSelection
            // 
            this.loopTypeSelection.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.loopTypeSelection.DropDownStyle = ComboBoxStyle.DropDownList;
            this.loopTypeSelection.FormattingEnabled = true;
            this.loopTypeSelection.Location = new System.Drawing.Point(3, 16);
            this.loopTypeSelection.Name = "loopTypeSelection";
            this.loopTypeSelection.Size = new System.Drawing.Size(232, 21);
            this.loopTypeSelection.TabIndex = 0;
            this.loopTypeSelection.SelectedIndexChanged += new EventHandler(this.LoopTypeSelection_SelectedIndexChanged);
            // 
            // loopTypeLabel
            // 
            this.loopTypeLabel.AutoSize = true;
            this.loopTypeLabel.Location = new System.Drawing.Point(3, 0);
            this.loopTypeLabel.Name = "loopTypeLabel";
            this.loopTypeLabel.Size = new System.Drawing.Size(61, 13);
            this.loopTypeLabel.TabIndex = 1;
            this.loopTypeLabel.Text = "Loop Type:";
            // 
            // editorContainer
            // 
            this.editorContainer.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.editorContainer.AutoSize = true;
            this.editorContainer.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.editorContainer.Location = new System.Drawing.Point(3, 43);
            this.editorContainer.MinimumSize = new System.Drawing.Size(100, 100);
            this.editorContainer.Name = "editorContainer";
            this.editorContainer.Size = new System.Drawing.Size(232, 100);
            this.editorContainer.TabIndex = 2;
            // 
            // controlContainer
            // 
            this.controlContainer.AutoSize = true;
            this.controlContainer.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.controlContainer.ColumnCount = 1;
            this.controlContainer.ColumnStyles.Add(new ColumnStyle());
            this.controlContainer.Controls.Add(this.loopTypeLabel, 0, 0);
            this.controlContainer.Controls.Add(this.loopTypeSelection, 0, 1);
            this.controlContainer.Controls.Add(this.variableLabel, 0, 3);
            this.controlContainer.Controls.Add(this.variableNameText, 0, 4);
            this.controlContainer.Controls.Add(this.editorContainer, 0, 2);
            this.controlContainer.Dock = DockStyle.Fill;
            this.controlContainer.Location = new System.Drawing.Point(0, 0);
            this.controlContainer.Name = "controlContainer";
            this.controlContainer.RowCount = 5;
            this.controlContainer.RowStyles.Add(new RowStyle());
            this.controlContainer.RowStyles.Add(new RowStyle());
            this.controlContainer.RowStyles.Add(new RowStyle());
            this.controlContainer.RowStyles.Add(new RowStyle());
            this.controlContainer.RowStyles.Add(new RowStyle());
            this.controlContainer.Size = new System.Drawing.Size(238, 185);
            this.controlContainer.TabIndex = 3;
            // 
            // variableLabel
            // 
            this.variableLabel.AutoSize = true;
            this.variableLabel.Location = new System.Drawing.Point(3, 146);
            this.variableLabel.Name = "variableLabel";
            this.variableLabel.Size = new System.Drawing.Size(79, 13);
            this.variableLabel.TabIndex = 3;
            this.variableLabel.Text = "Variable Name:";
            // 
            // variableNameText
            // 
            this.variableNameText.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.variableNameText.Location = new System.Drawing.Point(3, 162);
            this.variableNameText.Name = "variableNameText";
            this.variableNameText.Size = new System.Drawing.Size(232, 20);
            this.variableNameText.TabIndex = 4;
            this.variableNameText.TextChanged += new EventHandler(this.Tag_Changed);
            // 
            // LoopTagControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.Controls.Add(this.controlContainer);
            this.Margin = new Padding(0);
            this.Name = "LoopTagControl";
            this.Size = new System.Drawing.Size(238, 185);
            this.Load += new EventHandler(this.LoopTagControl_Load);
            this.controlContainer.ResumeLayout(false);
            this.controlContainer.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// DisplayMember points the combo box at DisplayName, while the handlers read LoopType.
        /// </summary>
        private class LoopTypeDescriptor
        { 
            public LoopType LoopType {get;set;}
            public String DisplayName { get; set; }
        }
    }
}
