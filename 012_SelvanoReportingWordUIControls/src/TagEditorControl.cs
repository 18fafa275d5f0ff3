/*
 * A WinForms user control that inserts new document tags or edits existing ones, using a tag-type
 * combo box and a child editor that is swapped to match it. In insert mode it preselects the first
 * type on load. In edit mode it follows the reader's current tag, locks the type selection, and
 * lets the user step between tags, update them or delete them. Choosing a type builds the matching
 * child editor, fed with variables from an ObjectPickerController search, and makes it the panel's
 * only control; the update button writes that child back through ITagWritingControl.
 * btnUpdate.Enabled tracks unsaved edits: child TagEdited events set it, and writes and navigation
 * clear it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Selvano.Reporting.Word.BusinessLogic.Search;
using Selvano.Reporting.Word.BusinessLogic.Tag;
using Selvano.Reporting.Word.UI.Controls.Controllers;

namespace Selvano.Reporting.Word.UI.Controls
{
    public class TagEditorControl : UserControl
    {
        /// <summary>
        /// These indices must match the order of the combo box items added in InitializeComponent
        /// ("Field", "Repeat Loop", "Graph", "Table", "Value", "Parameter"). Both the editor switch
        /// and ChangeTagEditorControl rely on that mapping.
        /// </summary>
        private const int TagControlIndexProperty  = 0;
        private const int TagControlIndexForEach   = 1;
        private const int TagControlIndexGraph     = 2;
        private const int TagControlIndexTable     = 3;
        private const int TagControlIndexValue     = 4;
        private const int TagControlIndexParameter = 5;

        private readonly ITagWriter tagWriter;
        private readonly ITagReader tagReader;

        private readonly bool editMode;
        /// <summary>
        /// The tag shown in edit mode and passed to most child editors. It is set only through
        /// CheckAndSetCurrentTag or the delete handler, and stays null in insert mode.
        /// </summary>
        private ITag currentExistingTag;

        private IContainer components;
        private TableLayoutPanel rootLayoutPanel;
        private ComboBox tagTypeSelection;
        private Panel tagEditorPanel;
        private Label tagTypeLabel;
        private Button btnUpdate;
        private Button nextButton;
        private Button previousButton;
        private Label tagNameLabel;
        private Label tagNameTextLabel;
        private Button btnDeleteTag;

        /// <summary>
        /// Builds only the layout and leaves the reader and writer fields null. The main
        /// constructor chains to this one before assigning them.
        /// </summary>
        public TagEditorControl()
        {
            InitializeComponent();
        }

        public TagEditorControl(ITagWriter tagWriterInstance, ITagReader tagReaderInstance, bool editMode) : this()
        {
            tagWriter = tagWriterInstance;
            tagReader = tagReaderInstance;

            this.editMode = editMode;

            if (this.editMode)
            {
                // The navigation buttons are enabled only when the current index lies strictly
                // inside the reader's first and last editable indices.
                previousButton.Enabled = tagReader.CurrentTagIndex > tagReader.GetFirstEditableTagsIndex();
                nextButton.Enabled = tagReader.CurrentTagIndex < tagReader.GetLastEditableTagsIndex();

                // In edit mode the tag type is fixed by the existing tag, and UpdateTagEditor
                // selects it in code.
                tagTypeSelection.Enabled = false;
                currentExistingTag = tagReader.CurrentTag;

                btnDeleteTag.Enabled = currentExistingTag != null;
                
                btnUpdate.Text = "Update";
                // Stays disabled until a child editor raises TagEdited.
                btnUpdate.Enabled = false;
                // Loads the editor for the current tag; when there is no current tag it returns at
                // once and leaves the panel empty.
                UpdateTagEditor();
            }
            else
            {
                // Insert mode hides navigation, the tag name and delete, and allows inserting at
                // once.
                nextButton.Visible = false;
                previousButton.Visible = false;
                tagNameLabel.Visible = false;
                tagNameTextLabel.Visible = false;
                btnUpdate.Enabled = true;

                btnDeleteTag.Visible = false;
            }
        }

        /// <summary>
        /// Attached to every child editor's TagEdited so that any change re-enables the write
        /// button.
        /// </summary>
        private void ChildControlTagEdited(object sender, EventArgs e)
        {
            btnUpdate.Enabled = true;
        }

        private void TagTypeSelection_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A new controller and variable search run on every selection change, before the index
            // is checked.
            var objectPickerController = new ObjectPickerController(tagReader);
            
            var variables = objectPickerController.DoVariablesSearch();
            UserControl container;
            switch (tagTypeSelection.SelectedIndex)
            {
                case TagControlIndexProperty:
                    container = new PropertyTagEditor(currentExistingTag, variables);
                    (container as PropertyTagEditor).TagEdited += ChildControlTagEdited;
                    break;
                case TagControlIndexForEach:
                    container = new LoopTagControl(currentExistingTag, tagReader, variables);
                    (container as LoopTagControl).TagEdited += ChildControlTagEdited;
                    break;
                case TagControlIndexGraph:
                    container = new GraphTagEditor(currentExistingTag, variables);
                    (container as GraphTagEditor).TagEdited += ChildControlTagEdited;
                    break;
                case TagControlIndexTable:
                    container = new TableTagEditor(currentExistingTag, variables);
                    (container as TableTagEditor).TagEdited += ChildControlTagEdited;
                    break;
                case TagControlIndexValue:
                    container = new ValueTagEditor(currentExistingTag, variables);
                    (container as ValueTagEditor).TagEdited += ChildControlTagEdited;
                    break;
                // Unlike the other editors, the parameter editor gets the writer, reader and mode
                // instead of the current tag and variables.
                case TagControlIndexParameter:
                    container = new ParameterTagEditorControl(tagWriter, tagReader, editMode);
                    (container as ParameterTagEditorControl).TagEdited += ChildControlTagEdited;
                    break;
                default:
                    // For index -1 (no selection) or any unmapped index, the panel keeps its
                    // current child.
                    return;
            }

            // Suspending layout means the clear and add are laid out once.
            tagEditorPanel.SuspendLayout();
            tagEditorPanel.Controls.Clear();
            tagEditorPanel.Controls.Add(container);
            tagEditorPanel.ResumeLayout();
        }

        private void InsertTagButton_Click(object sender, EventArgs e)
        {
            // There is nothing to write until a child editor exists.
            if (tagEditorPanel.Controls.Count <= 0) return;

            if (!(tagEditorPanel.Controls[0] is ITagWritingControl container)) return;

            if (editMode)
            {
                // Edit mode rewrites the tag at the reader's current index; insert mode asks the
                // child to generate new tags.
                container.UpdateTag(tagReader.CurrentTagIndex, tagWriter);
            }
            else
            {
                container.GenerateTags(tagWriter);
            }

            btnUpdate.Enabled = false;
        }

        private void TagEditorControl_Load(object sender, EventArgs e)
        {
            if (!editMode)
            {
                // Setting index 0 raises SelectedIndexChanged, which builds the Property editor.
                tagTypeSelection.SelectedIndex = 0; //Set to Property
            }
        }

        private void NextButton_Click(object sender, EventArgs e)
        {
            StepForward();
        }

        private void UpdateTagEditor()
        {
            if (currentExistingTag == null)
            {
                return;
            }

            // The shown name is built from the reader index, e.g. index 3 gives "[SELVANO3]".
            tagNameTextLabel.Text = $"[SELVANO{tagReader.CurrentTagIndex}]";
            // Resets the text, because the ForEach case below changes it to "Delete loop".
            btnDeleteTag.Text = "Delete tag";



            // Tag types without a case here leave the previous child editor in place.
            switch (currentExistingTag.TagType)
            {
                case TagType.Property:
                    ChangeTagEditorControl(TagControlIndexProperty);
                    break;

                case TagType.Parameter:
                    ChangeTagEditorControl(TagControlIndexParameter);
                    break;

                case TagType.ForEach:
                    btnDeleteTag.Text = "Delete loop";
                    ChangeTagEditorControl(TagControlIndexForEach);
                    break;

                case TagType.Graph:
                    ChangeTagEditorControl(TagControlIndexGraph);
                    break;

                case TagType.Table:
                    ChangeTagEditorControl(TagControlIndexTable);
                    break;

                case TagType.Value:
                    ChangeTagEditorControl(TagControlIndexValue);
                    break;
            }
        }

        /// <summary>
        /// Assigning SelectedIndex its present value raises no SelectedIndexChanged, so the handler
        /// is called directly. For example, stepping from one Property tag to another keeps index 0
        /// but still needs a new editor built with the new tag.
        /// </summary>
        private void ChangeTagEditorControl(int controlIndex)
        {
            if (tagTypeSelection.SelectedIndex != controlIndex)
            {
                tagTypeSelection.SelectedIndex = controlIndex;
            }
            else
            {
                TagTypeSelection_SelectedIndexChanged(null,null);
            }
        }

        private void PreviousButton_Click(object sender, EventArgs e)
        {
            StepBack();
        }

        /// <summary>
        /// Reads PreviousTag repeatedly, skipping tags that CheckAndSetCurrentTag rejects, until it
        /// accepts one or the reader returns null.
        /// </summary>
        private void StepBack()
        {
            if (!editMode) return;
            ITag tagCandidate;
            do
            {
                tagCandidate = tagReader.PreviousTag;
                // Null ends the walk, and currentExistingTag keeps its earlier value.
                if (tagCandidate == null) break;

                tagCandidate = CheckAndSetCurrentTag(tagCandidate);
            } while (tagCandidate == null);

            if (tagCandidate != null)
            {
                // A successful step back means a later tag exists, so Next can be enabled.
                nextButton.Enabled = true;
                UpdateTagEditor();
            }

            btnUpdate.Enabled = false;
            // Recomputed from the reader index whether or not the step succeeded.
            previousButton.Enabled = tagReader.CurrentTagIndex > tagReader.GetFirstEditableTagsIndex();
        }

        /// <summary>
        /// The mirror of StepBack: it reads NextTag and skips tags whose type is not editable.
        /// </summary>
        private void StepForward()
        {
            if (!editMode) return;
            ITag tagCandidate;

            do
            {
                tagCandidate = tagReader.NextTag;
                if (tagCandidate == null) break;

                tagCandidate = CheckAndSetCurrentTag(tagCandidate);
            } while (tagCandidate == null);

            if (tagCandidate != null)
            {
                previousButton.Enabled = true;
                UpdateTagEditor();
            }

            btnUpdate.Enabled = false;
            nextButton.Enabled = tagReader.CurrentTagIndex < tagReader.GetLastEditableTagsIndex();
        }

        /// <summary>
        /// Accepts only the six editable types, stores the tag as currentExistingTag and returns
        /// it. Null or any other type returns null and leaves currentExistingTag unchanged.
        /// </summary>
        private ITag CheckAndSetCurrentTag(ITag tagCandidate)
        {
            if (tagCandidate == null)
            {
                return null;
            }

            switch (tagCandidate.TagType)
            {
                case TagType.Parameter:
                case TagType.Property:
                case TagType.ForEach:
                case TagType.Graph:
                case TagType.Table:
                case TagType.Value:
                    currentExistingTag = tagCandidate;
                    break;
                default:
                    tagCandidate = null;
                    break;
            }

            return tagCandidate;
        }

        private void BtnDeleteTag_Click(object sender, EventArgs e)
        {
            // Deleting needs an ITagWritingControl child, edit mode and a Yes confirmation.
            if (!(tagEditorPanel.Controls[0] is ITagWritingControl container)) return;

            if (!editMode) return;
            if (MessageBox.Show("Really delete?", "Confirm delete?", MessageBoxButtons.YesNo) != DialogResult.Yes) return;

            // A ForEach tag is removed together with its paired end tag as one scope; if no paired
            // index is found, nothing is removed.
            if (tagReader.CurrentTag.TagType == TagType.ForEach)
            {
                var endLoopTagIndex = tagReader.GetPairedEndTagsIndex(tagReader.CurrentTagIndex);
                if (endLoopTagIndex.HasValue)
                {
                    tagWriter.RemoveTagsScope(tagReader.CurrentTagIndex, endLoopTagIndex.Value);
                }
                
            }
            else
            {
                tagWriter.RemoveTag(tagReader.CurrentTagIndex);
            }

            // Assigning the result directly means an uneditable or missing tag at the current
            // index clears currentExistingTag.
            currentExistingTag = CheckAndSetCurrentTag(tagReader.CurrentTag);

            // If the current position holds no editable tag and the index is above 1, the control
            // steps back to an editable tag. Otherwise, if the reader has no current tag, the
            // name, panel and buttons are cleared.
            if (currentExistingTag == null && tagReader.CurrentTagIndex > 1)
            {
                StepBack();
                nextButton.Enabled = tagReader.CurrentTagIndex < tagReader.GetLastEditableTagsIndex();
            }
            else if(tagReader.CurrentTag == null)
            {

                btnDeleteTag.Enabled = false;
                tagNameTextLabel.Text= string.Empty;
                tagEditorPanel.SuspendLayout();
                tagEditorPanel.Controls.Clear();
                tagEditorPanel.ResumeLayout();
                nextButton.Enabled = false;

            }

            // Returns early when currentExistingTag is null, so the cleared state is kept.
            UpdateTagEditor();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out an eight-row table: name (row 0), delete (row 1, fixed 35 px), navigation (row
        /// 2), type label (row 3), combo (row 4), editor panel (row 5) and update button (row 6).
        /// </summary>
        private void InitializeComponent()
        {
            this.rootLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.tagTypeSelection = new System.Windows.Forms.ComboBox();
            this.tagEditorPanel = new System.Windows.Forms.Panel();
            this.tagTypeLabel = new System.Windows.Forms.Label();
            this.btnUpdate = new System.Windows.Forms.Button();
            this.tagNameLabel = new System.Windows.Forms.Label();
            this.tagNameTextLabel = new System.Windows.Forms.Label();
            this.previousButton = new System.Windows.Forms.Button();
            this.nextButton = new System.Windows.Forms.Button();
            this.btnDeleteTag = new System.Windows.Forms.Button();
            this.rootLayoutPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // rootLayoutPanel
            // 
            this.rootLayoutPanel.ColumnCount = 2;
            this.rootLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.rootLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.rootLayoutPanel.Controls.Add(this.tagTypeSelection, 0, 4);
            this.rootLayoutPanel.Controls.Add(this.tagEditorPanel, 0, 5);
            this.rootLayoutPanel.Controls.Add(this.tagTypeLabel, 0, 3);
            this.rootLayoutPanel.Controls.Add(this.btnUpdate, 0, 6);
            this.rootLayoutPanel.Controls.Add(this.tagNameLabel, 0, 0);
            this.rootLayoutPanel.Controls.Add(this.tagNameTextLabel, 1, 0);
            this.rootLayoutPanel.Controls.Add(this.previousButton, 0, 2);
            this.rootLayoutPanel.Controls.Add(this.nextButton, 1, 2);
            this.rootLayoutPanel.Controls.Add(this.btnDeleteTag, 1, 1);
            this.rootLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.rootLayoutPanel.Location = new System.Drawing.Point(0, 0);
            this.rootLayoutPanel.Name = "rootLayoutPanel";
            this.rootLayoutPanel.RowCount = 8;
            this.rootLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.rootLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 35F));
            this.rootLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.rootLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.rootLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.rootLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.rootLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.rootLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.rootLayoutPanel.Size = new System.Drawing.Size(233, 900);
            this.rootLayoutPanel.TabIndex = 0;
            // 
            // tagTypeSelection
            // 
            this.tagTypeSelection.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.rootLayoutPanel.SetColumnSpan(this.tagTypeSelection, 2);
            this.tagTypeSelection.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.tagTypeSelection.DropDownWidth = 245;
            this.tagTypeSelection.FormattingEnabled = true;
            this.tagTypeSelection.Items.AddRange(new object[] {
            "Field",
            "Repeat Loop",
            "Graph",
            "Table",
            "Value",
            "Parameter"});
            this.tagTypeSelection.Location = new System.Drawing.Point(3, 93);
            this.tagTypeSelection.MaximumSize = new System.Drawing.Size(245, 0);
            this.tagTypeSelection.MinimumSize = new System.Drawing.Size(245, 0);
            this.tagTypeSelection.Name = "tagTypeSelection";
            this.tagTypeSelection.Size = new System.Drawing.Size(245, 21);
            this.tagTypeSelection.TabIndex = 0;
            this.tagTypeSelection.SelectedIndexChanged += new System.EventHandler(this.TagTypeSelection_SelectedIndexChanged);
            // 
            // tagEditorPanel
            // 
            this.tagEditorPanel.AutoSize = true;
            this.tagEditorPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.rootLayoutPanel.SetColumnSpan(this.tagEditorPanel, 2);
            this.tagEditorPanel.Location = new System.Drawing.Point(0, 117);
            this.tagEditorPanel.Margin = new System.Windows.Forms.Padding(0);
            this.tagEditorPanel.MinimumSize = new System.Drawing.Size(0, 100);
            this.tagEditorPanel.Name = "tagEditorPanel";
            this.tagEditorPanel.Size = new System.Drawing.Size(0, 100);
            this.tagEditorPanel.TabIndex = 1;
            // 
            // tagTypeLabel
            // 
            this.tagTypeLabel.AutoSize = true;
            this.rootLayoutPanel.SetColumnSpan(this.tagTypeLabel, 2);
            this.tagTypeLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tagTypeLabel.Location = new System.Drawing.Point(3, 77);
            this.tagTypeLabel.Name = "tagTypeLabel";
            this.tagTypeLabel.Size = new System.Drawing.Size(245, 13);
            this.tagTypeLabel.TabIndex = 2;
            this.tagTypeLabel.Text = "Tag Type:";
            // 
            // btnUpdate
            // 
            this.btnUpdate.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.btnUpdate.AutoSize = true;
            this.btnUpdate.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.rootLayoutPanel.SetColumnSpan(this.btnUpdate, 2);
            this.btnUpdate.Location = new System.Drawing.Point(3, 220);
            this.btnUpdate.MinimumSize = new System.Drawing.Size(125, 0);
            this.btnUpdate.Name = "btnUpdate";
            this.btnUpdate.Size = new System.Drawing.Size(245, 23);
            this.btnUpdate.TabIndex = 15;
            this.btnUpdate.Text = "Insert tag";
            this.btnUpdate.UseVisualStyleBackColor = true;
            this.btnUpdate.Click += new System.EventHandler(this.InsertTagButton_Click);
            // 
            // tagNameLabel
            // 
            this.tagNameLabel.AutoSize = true;
            this.tagNameLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tagNameLabel.Location = new System.Drawing.Point(3, 0);
            this.tagNameLabel.Name = "tagNameLabel";
            this.tagNameLabel.Size = new System.Drawing.Size(95, 13);
            this.tagNameLabel.TabIndex = 2;
            this.tagNameLabel.Text = "Tag Name:";
            // 
            // tagNameTextLabel
            // 
            this.tagNameTextLabel.AutoSize = true;
            this.tagNameTextLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tagNameTextLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.tagNameTextLabel.Location = new System.Drawing.Point(104, 0);
            this.tagNameTextLabel.Name = "tagNameTextLabel";
            this.tagNameTextLabel.Size = new System.Drawing.Size(144, 13);
            this.tagNameTextLabel.TabIndex = 2;
            this.tagNameTextLabel.Text = "<Not defined>";
            // 
            // previousButton
            // 
            this.previousButton.Location = new System.Drawing.Point(3, 51);
            this.previousButton.Name = "previousButton";
            this.previousButton.Size = new System.Drawing.Size(95, 23);
            this.previousButton.TabIndex = 16;
            this.previousButton.Text = "<< Previous";
            this.previousButton.UseVisualStyleBackColor = true;
            this.previousButton.Click += new System.EventHandler(this.PreviousButton_Click);
            // 
            // nextButton
            // 
            this.nextButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.nextButton.Location = new System.Drawing.Point(153, 51);
            this.nextButton.Name = "nextButton";
            this.nextButton.Size = new System.Drawing.Size(95, 23);
            this.nextButton.TabIndex = 17;
            this.nextButton.Text = "Next >>";
            this.nextButton.UseVisualStyleBackColor = true;
            this.nextButton.Click += new System.EventHandler(this.NextButton_Click);
            // 
            // btnDeleteTag
            // 
            this.btnDeleteTag.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnDeleteTag.Location = new System.Drawing.Point(153, 16);
            this.btnDeleteTag.Name = "btnDeleteTag";
            this.btnDeleteTag.Size = new System.Drawing.Size(95, 23);
            this.btnDeleteTag.TabIndex = 18;
            this.btnDeleteTag.Text = "Delete tag";
            this.btnDeleteTag.UseVisualStyleBackColor = true;
            this.btnDeleteTag.Click += new System.EventHandler(this.BtnDeleteTag_Click);
            // 
            // TagEditorControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.AutoScrollMinSize = new System.Drawing.Size(0, 900);
            this.Controls.Add(this.rootLayoutPanel);
            this.Margin = new System.Windows.Forms.Padding(3, 3, 20, 3);
            this.MinimumSize = new System.Drawing.Size(250, 0);
            this.Name = "TagEditorControl";
            this.Size = new System.Drawing.Size(233, 600);
            this.Load += new System.EventHandler(this.TagEditorControl_Load);
            this.rootLayoutPanel.ResumeLayout(false);
            this.rootLayoutPanel.PerformLayout();
            this.ResumeLayout(false);

        }
    }
}
