/*
 * Lets a user build an ordered list of objects for a loop tag and turns that list into loop
 * settings. Objects picked in the embedded picker are appended to a list box, where they can be
 * removed, cleared, or moved up and down. The current list order becomes a comma-joined id string,
 * returned as LoopProperties of type SelectedObjects. On load, a tag's Query parameter is split
 * back into ids, and the matching search objects are fetched and sorted into that id order. Each
 * add, remove, clear or move raises TagEdited, so a host can re-read LoopProperties.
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
    /// <summary>
    /// Editor control for objects
    /// </summary>
    public class ObjectsLoopEditor : UserControl, ILoopPropertiesProvider
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used, which makes the Load handler skip
        /// restoring items from a query.
        /// </summary>
        private readonly ITag editableTag;

        private System.ComponentModel.IContainer components;
        private TableLayoutPanel controlContainer;
        private ObjectPickerView objectPicker;
        private Button addSelectedButton;
        private ListBox objectsList;
        private Button clearButton;
        private Button removeButton;
        private Button upButton;
        private Button downButton;

        /// <summary>
        /// Constructor
        /// </summary>
        public ObjectsLoopEditor()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public ObjectsLoopEditor(ITag currentTag, ITagReader reader)
            : this()
        {
            // The designer leaves the picker's ViewController null, so only this constructor gives
            // the picker a controller to search with.
            objectPicker.ViewController = new ObjectPickerController(reader);
            editableTag = currentTag;
        }

        /// <summary>
        /// Get loop properties to set to tag
        /// </summary>
        public LoopProperties LoopProperties
        {
            // Rebuilt from the list box on every read, so it always reflects the latest add,
            // remove or move.
            get { return GetLoopProperties(); }
        }

        /// <summary>
        /// On tag updated, fire event TagEdited
        /// </summary>
        /// <param name="e">EventArgs</param>
        protected virtual void OnTagEdited(EventArgs e)
        {
            // No subscriber may be attached, so the null check keeps the raise from failing.
            if (TagEdited != null)
            {
                TagEdited(this, e);
            }
        }

        private LoopProperties GetLoopProperties()
        {
            // Ids are joined in list order, for example items with ObjectId "a", "b", "c" give
            // "a,b,c"; an empty list gives an empty Query.
            var idListString = string.Empty;
            foreach (SearchResultObject searchResultObject in objectsList.Items)
            {
                if (!string.IsNullOrEmpty(idListString))
                {
                    idListString += ",";
                }
                idListString += searchResultObject.ObjectId;
            }
            return new LoopProperties
            {
                LoopType = LoopType.SelectedObjects,
                Query = idListString
            };
        }

        #region Event functions

        /// <summary>
        /// Picker selections are appended after the existing items; no duplicate check is made
        /// here, so the same object can be added twice.
        /// </summary>
        private void AddSelectedButton_Click(object sender, EventArgs e)
        {
            foreach (SearchResultObject searchResultObject in objectPicker.SelectedObjects)
            {
                objectsList.Items.Add(searchResultObject);
            }
            clearButton.Enabled = objectsList.Items.Count > 0;
            // Keeps Remove enabled only while something in the list is selected.
            removeButton.Enabled = objectsList.SelectedIndices.Count > 0;
            OnTagEdited(e);
        }

        private void ClearButton_Click(object sender, EventArgs e)
        {
            objectsList.Items.Clear();
            clearButton.Enabled = false;
            removeButton.Enabled = false;
            OnTagEdited(e);
        }

        private void RemoveButton_Click(object sender, EventArgs e)
        {
            // Walks from the end so that RemoveAt does not shift indices still to be checked; with
            // {1,3} selected, index 3 is removed first, then 1.
            for (var i = objectsList.Items.Count - 1; i >= 0; i--)
            {
                if (objectsList.SelectedIndices.Contains(i))
                {
                    objectsList.Items.RemoveAt(i);
                }
            }
            // Only selected items were removed, so nothing is selected afterwards.
            removeButton.Enabled = false;
            clearButton.Enabled = objectsList.Items.Count > 0;
            OnTagEdited(e);
        }

        private void ObjectsLoopEditor_Load(object sender, EventArgs e)
        {
            // Do not run on designer
            if (editableTag == null)
            {
                return;
            }

            // Set item order based on query
            var query = editableTag.Parameters[TagDefinitionOptionType.Query] as string;
            if (string.IsNullOrEmpty(query))
            {
                return;
            }
            // Empty entries are dropped, so "a,,b" yields the two ids "a" and "b".
            var ids = query.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            var searchObjects = ObjectPickerController.GetSearchObjects(ids).ToList();
            // Restores the query's id order, since the sort does not rely on the order in which
            // objects come back from the lookup.
            searchObjects.Sort(new SearchObjectComparer(ids.ToList()));
            objectsList.Items.AddRange(searchObjects.ToArray());
        }

        private void UpButton_Click(object sender, EventArgs e)
        {
            var indices = GetSelectedIndices();

            // Suppresses repainting while items are removed and reinserted; the finally block
            // ensures EndUpdate runs even if a move throws.
            objectsList.BeginUpdate();
            try
            {
                // The selection is cleared and rebuilt so that it follows the moved items to their
                // new positions.
                objectsList.ClearSelected();
                for (int i = 0; i < indices.Count; i++)
                {
                    var index = indices[i];
                    // Indices are ascending, so index == i means this item and all selected items
                    // above it already fill the top rows and cannot move; with {0,1,3} selected, 0
                    // and 1 stay and 3 moves to 2.
                    if (index == i)
                    {
                        objectsList.SelectedIndices.Add(index);
                        continue;
                    }
                    var item = objectsList.Items[index];
                    objectsList.Items.RemoveAt(index);
                    objectsList.Items.Insert(index - 1, item);
                    objectsList.SelectedIndices.Add(index - 1);
                }
            }
            finally
            {
                objectsList.EndUpdate();
            }

            OnTagEdited(e);
        }

        private void DownButton_Click(object sender, EventArgs e)
        {
            var indices = GetSelectedIndices();

            objectsList.BeginUpdate();
            try
            {
                objectsList.ClearSelected();
                for (var i = 0; i < indices.Count; i++)
                {
                    // Selected indices are visited from the largest down, so that items near the
                    // bottom are settled first.
                    var index = indices[indices.Count - i - 1];
                    // The item is already packed at the bottom together with the selected items
                    // below it; with 5 items and {2,4} selected, 4 stays and 2 moves to 3.
                    if (index == objectsList.Items.Count - i - 1)
                    {
                        objectsList.SelectedIndices.Add(index);
                        continue;
                    }
                    var item = objectsList.Items[index];
                    objectsList.Items.RemoveAt(index);
                    objectsList.Items.Insert(index + 1, item);
                    objectsList.SelectedIndices.Add(index + 1);
                }
            }
            finally
            {
                objectsList.EndUpdate();
            }

            OnTagEdited(e);
        }

        private List<int> GetSelectedIndices()
        {
            // Returns an empty list, so the up and down loops do nothing and only clear the
            // selection.
            if (objectsList.SelectedIndices.Count <= 0)
            {
                return new List<int>(0);
            }
            var indices = new List<int>(objectsList.SelectedIndices.Count);
            foreach (var index in objectsList.SelectedIndices)
            {
                indices.Add((int)index);
            }
            // Both move handlers depend on ascending order to decide which items are already
            // packed at an edge.
            indices.Sort();
            return indices;
        }

        private void ObjectsList_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only Remove follows the selection, because Clear depends on whether the list has
            // items, not on the selection.
            removeButton.Enabled = objectsList.SelectedIndices.Count > 0;
        }

        #endregion

        /// <summary>
        /// Invoked during changes on the form
        /// </summary>
        public event EventHandler TagEdited;

        #region Auto-generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.controlContainer = new System.Windows.Forms.TableLayoutPanel();
            this.objectPicker = new Selvano.Reporting.Word.UI.Controls.ObjectPickerView();
            this.addSelectedButton = new System.Windows.Forms.Button();
            this.objectsList = new System.Windows.Forms.ListBox();
            this.downButton = new System.Windows.Forms.Button();
            this.removeButton = new System.Windows.Forms.Button();
            this.clearButton = new System.Windows.Forms.Button();
            this.upButton = new System.Windows.Forms.Button();
            this.controlContainer.SuspendLayout();
            this.SuspendLayout();
            // 
            // controlContainer
            // 
            this.controlContainer.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.controlContainer.AutoSize = true;
            this.controlContainer.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.controlContainer.ColumnCount = 3;
            this.controlContainer.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.controlContainer.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.controlContainer.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.controlContainer.Controls.Add(this.objectPicker, 0, 0);
            this.controlContainer.Controls.Add(this.addSelectedButton, 0, 1);
            this.controlContainer.Controls.Add(this.objectsList, 0, 2);
            this.controlContainer.Controls.Add(this.downButton, 2, 3);
            this.controlContainer.Controls.Add(this.removeButton, 0, 4);
            this.controlContainer.Controls.Add(this.clearButton, 1, 4);
            this.controlContainer.Controls.Add(this.upButton, 2, 2);
            this.controlContainer.Location = new System.Drawing.Point(0, 0);
            this.controlContainer.Margin = new System.Windows.Forms.Padding(0);
            this.controlContainer.Name = "controlContainer";
            this.controlContainer.RowCount = 5;
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 400F));
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 100F));
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 100F));
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.controlContainer.Size = new System.Drawing.Size(250, 658);
            this.controlContainer.TabIndex = 0;
            // 
            // objectPicker
            // 
            this.objectPicker.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.objectPicker.AutoSize = true;
            this.objectPicker.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.controlContainer.SetColumnSpan(this.objectPicker, 3);
            this.objectPicker.Location = new System.Drawing.Point(0, 0);
            this.objectPicker.Margin = new System.Windows.Forms.Padding(0);
            this.objectPicker.MinimumSize = new System.Drawing.Size(0, 400);
            this.objectPicker.Name = "objectPicker";
            this.objectPicker.Size = new System.Drawing.Size(250, 400);
            this.objectPicker.TabIndex = 0;
            this.objectPicker.ViewController = null;
            // 
            // addSelectedButton
            // 
            this.addSelectedButton.Location = new System.Drawing.Point(3, 403);
            this.addSelectedButton.Name = "addSelectedButton";
            this.addSelectedButton.Size = new System.Drawing.Size(66, 23);
            this.addSelectedButton.TabIndex = 1;
            this.addSelectedButton.Text = "Add";
            this.addSelectedButton.UseVisualStyleBackColor = true;
            this.addSelectedButton.Click += new System.EventHandler(this.AddSelectedButton_Click);
            // 
            // objectsList
            // 
            this.controlContainer.SetColumnSpan(this.objectsList, 2);
            this.objectsList.DisplayMember = "Name";
            this.objectsList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.objectsList.FormattingEnabled = true;
            this.objectsList.IntegralHeight = false;
            this.objectsList.Location = new System.Drawing.Point(0, 429);
            this.objectsList.Margin = new System.Windows.Forms.Padding(0);
            this.objectsList.Name = "objectsList";
            this.controlContainer.SetRowSpan(this.objectsList, 2);
            this.objectsList.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            this.objectsList.Size = new System.Drawing.Size(212, 200);
            this.objectsList.TabIndex = 2;
            this.objectsList.SelectedIndexChanged += new System.EventHandler(this.ObjectsList_SelectedIndexChanged);
            // 
            // downButton
            // 
            this.downButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.downButton.Image = global::Selvano.Reporting.Word.UI.Properties.Resources.arrow_down_light_blue_16;
            this.downButton.Location = new System.Drawing.Point(215, 532);
            this.downButton.Name = "downButton";
            this.downButton.Size = new System.Drawing.Size(32, 32);
            this.downButton.TabIndex = 4;
            this.downButton.UseVisualStyleBackColor = true;
            this.downButton.Click += new System.EventHandler(this.DownButton_Click);
            // 
            // removeButton
            // 
            this.removeButton.Enabled = false;
            this.removeButton.Location = new System.Drawing.Point(3, 632);
            this.removeButton.Name = "removeButton";
            this.removeButton.Size = new System.Drawing.Size(66, 23);
            this.removeButton.TabIndex = 5;
            this.removeButton.Text = "Remove";
            this.removeButton.UseVisualStyleBackColor = true;
            this.removeButton.Click += new System.EventHandler(this.RemoveButton_Click);
            // 
            // clearButton
            // 
            this.clearButton.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.clearButton.Enabled = false;
            this.clearButton.Location = new System.Drawing.Point(143, 632);
            this.clearButton.Name = "clearButton";
            this.clearButton.Size = new System.Drawing.Size(66, 23);
            this.clearButton.TabIndex = 6;
            this.clearButton.Text = "Clear";
            this.clearButton.UseVisualStyleBackColor = true;
            this.clearButton.Click += new System.EventHandler(this.ClearButton_Click);
            // 
            // upButton
            // 
            this.upButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.upButton.Image = global::Selvano.Reporting.Word.UI.Properties.Resources.arrow_up_light_blue_16;
            this.upButton.Location = new System.Drawing.Point(215, 494);
            this.upButton.Name = "upButton";
            this.upButton.Size = new System.Drawing.Size(32, 32);
            this.upButton.TabIndex = 3;
            this.upButton.UseVisualStyleBackColor = true;
            this.upButton.Click += new System.EventHandler(this.UpButton_Click);
            // 
            // ObjectsLoopEditor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.Controls.Add(this.controlContainer);
            this.MaximumSize = new System.Drawing.Size(400, 0);
            this.MinimumSize = new System.Drawing.Size(250, 0);
            this.Name = "ObjectsLoopEditor";
            this.Size = new System.Drawing.Size(250, 680);
            this.Load += new System.EventHandler(this.ObjectsLoopEditor_Load);
            this.controlContainer.ResumeLayout(false);
            this.controlContainer.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        /// <summary>
        /// Sort search results based on id order
        /// </summary>
        private class SearchObjectComparer : IComparer<SearchResultObject>
        {
            /// <summary>
            /// Ids in the order they appeared in the tag's query.
            /// </summary>
            private readonly IList<string> idOrder;

            public SearchObjectComparer(IList<string> objectIdOrder)
            {
                idOrder = objectIdOrder;
            }

            public int Compare(SearchResultObject x, SearchResultObject y)
            {
                // An object whose id is not in the list gets index -1 and sorts before all listed
                // objects.
                var xIndex = idOrder.IndexOf(x.ObjectId);
                var yIndex = idOrder.IndexOf(y.ObjectId);
                return xIndex.CompareTo(yIndex);
            }
        }
    }
}
