/*
 * Builds the WinForms pane that writes loop tags around the current document selection. Choosing a
 * loop type replaces the single editor in editorContainer with one of three: a period editor, a
 * selected-objects editor, or an object picker for the root. On Insert, GetLoopProperties reads
 * that editor. It uses the editor's own LoopProperties when the editor provides them, and
 * otherwise builds them from the picker's first selected object and the chosen loop type. The
 * variable name is then added and the tag writer surrounds the selection. The combo box index is
 * cast to LoopTypeRootSelection wherever it is read.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Selvano.Reporting.Word.BusinessLogic.Tag;
using Selvano.Reporting.Word.UI.Controls.Controllers;

namespace Selvano.Reporting.Word.UI.Controls
{
    /// <summary>
    /// The Insert Loop pane: puts loop tags around the selection, looping over the children of a picked root
    /// object, over periods, or over selected objects.
    /// </summary>
    public class RepeatTagControl : UserControl
    {
        private readonly ITagWriter tagWriter;
        private readonly ITagReader tagReader;
        private readonly TableLayoutPanel rootLayoutPanel = new TableLayoutPanel { ColumnCount = 1, Dock = DockStyle.Fill };
        private readonly ComboBox loopTypeSelection = new ComboBox { Width = 244, DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// Holds zero or one control: none until a loop type is first chosen, then only the editor
        /// for the current type, which GetLoopProperties reads as Controls[0].
        /// </summary>
        private readonly Panel editorContainer = new Panel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new System.Drawing.Size(244, 100) };
        private readonly TextBox variableNameText = new TextBox { Width = 244, Text = "var" };
        private readonly Button insertButton = new Button { Text = "Insert loop", Width = 125 };

        public RepeatTagControl()
        {
            // The order follows LoopTypeRootSelection.
            loopTypeSelection.Items.AddRange(new object[] { "Scorecards", "Measures", "Process Levels", "Periods", "Selected Objects" });
            loopTypeSelection.SelectedIndexChanged += LoopTypeSelection_SelectedIndexChanged;
            insertButton.Click += InsertButton_Click;

            rootLayoutPanel.Controls.Add(new Label { Text = "Loop Type:", AutoSize = true });
            rootLayoutPanel.Controls.Add(loopTypeSelection);
            rootLayoutPanel.Controls.Add(editorContainer);
            rootLayoutPanel.Controls.Add(new Label { Text = "Variable Name:", AutoSize = true });
            rootLayoutPanel.Controls.Add(variableNameText);
            rootLayoutPanel.Controls.Add(insertButton);
            Controls.Add(rootLayoutPanel);
            Size = new System.Drawing.Size(269, 760);
            MinimumSize = new System.Drawing.Size(254, 0);
            AutoScroll = true;
        }

        /// <summary>
        /// With the parameterless constructor, tagWriter and tagReader stay null, and the Insert
        /// button then does nothing.
        /// </summary>
        public RepeatTagControl(ITagWriter tagWriter, ITagReader tagReader)
            : this()
        {
            this.tagWriter = tagWriter;
            this.tagReader = tagReader;
        }

        /// <summary>
        /// Shows the editor for the loop chosen from the ribbon's gallery.
        /// </summary>
        public void SelectLoopType(LoopTypeRootSelection selection)
        {
            // Setting SelectedIndex raises SelectedIndexChanged, which builds a fresh editor and
            // discards whatever was picked, so the index is only set when it actually differs.
            if (loopTypeSelection.SelectedIndex != (int)selection)
            {
                loopTypeSelection.SelectedIndex = (int)selection;
            }
        }

        private void LoopTypeSelection_SelectedIndexChanged(object sender, EventArgs e)
        {
            Control editor;
            // A new editor is built on every change of type, so picks made in the previous editor
            // are not carried over.
            switch ((LoopTypeRootSelection)loopTypeSelection.SelectedIndex)
            {
                case LoopTypeRootSelection.ScoreCardPeriodLevel:
                    editor = new PeriodLoopEditor(new ObjectPickerController(tagReader).DoVariablesSearch());
                    break;
                case LoopTypeRootSelection.SelectedObjects:
                    editor = new ObjectsLoopEditor(null, tagReader);
                    break;
                default:
                    // The other loops run over the children of one root object picked here.
                    editor = new ObjectPickerView { ViewController = new ObjectPickerController(tagReader), AutoSize = true };
                    break;
            }

            // Suspending layout around the clear and add lets the container resize once, for the
            // new editor only.
            editorContainer.SuspendLayout();
            editorContainer.Controls.Clear();
            editorContainer.Controls.Add(editor);
            editorContainer.ResumeLayout(true);
        }

        private void InsertButton_Click(object sender, EventArgs e)
        {
            // Every missing precondition ends the click silently, with no message: no writer, a
            // location that cannot be written, or an empty variable name.
            if (tagWriter == null || !tagWriter.CurrentLocationWritable || string.IsNullOrEmpty(variableNameText.Text))
            {
                return;
            }

            var loopProperties = GetLoopProperties();
            if (loopProperties == null)
            {
                return;
            }
            // The variable name is set after the properties are obtained, so it overrides any name
            // a provider editor put there.
            loopProperties.VariableName = variableNameText.Text;
            tagWriter.SurroundWithLoopTags(loopProperties, "Loop");
        }

        /// <summary>
        /// Null while the editor holds no root object or loop to write.
        /// </summary>
        private LoopProperties GetLoopProperties()
        {
            // Before any loop type has been chosen the container is empty, so there is nothing to
            // insert.
            if (editorContainer.Controls.Count == 0)
            {
                return null;
            }
            // The period and selected-objects editors are used through this interface when they
            // implement it, and their properties are taken exactly as given.
            var loopPropertiesProvider = editorContainer.Controls[0] as ILoopPropertiesProvider;
            if (loopPropertiesProvider != null)
            {
                return loopPropertiesProvider.LoopProperties;
            }

            // Any other editor is the object picker built in the default case. Only its first
            // selected object becomes the loop root, and with nothing selected no tag is written.
            var root = ((ObjectPickerView)editorContainer.Controls[0]).SelectedObjects.FirstOrDefault();
            if (root == null)
            {
                return null;
            }
            LoopType loopType;
            // Maps the chosen type to the loop the writer produces. ScoreCardElement loops the
            // element hierarchy from the top, ProcessLevel loops the process levels of the model,
            // and every other type loops the root's child object hierarchy.
            switch ((LoopTypeRootSelection)loopTypeSelection.SelectedIndex)
            {
                case LoopTypeRootSelection.ScoreCardElement:
                    loopType = LoopType.ScoreCardElementHierarchyFromTop;
                    break;
                case LoopTypeRootSelection.ProcessLevel:
                    loopType = LoopType.ProcessLevelsOfModel;
                    break;
                default:
                    loopType = LoopType.ChildObjectHierarchy;
                    break;
            }
            return new LoopProperties { LoopType = loopType, RootId = root.ObjectId };
        }
    }
}
