using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Selvano.Reporting.Word.BusinessLogic.Search;
using Selvano.Reporting.Word.UI.Controls.Controllers;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;
using System.Drawing;

namespace Selvano.Reporting.Word.UI.Controls {

    public class ObjectPickerView : UserControl {

        private ObjectPickerController viewController;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel controlContainer;
        private Label searchFromLabel;
        private TreeView searchRootsView;
        private Label searchTextLabel;
        private Syncfusion.Windows.Forms.Tools.ComboDropDown typesDropDown;
        private Label scopeLabel;
        private TreeView scopesView;
        private Syncfusion.Windows.Forms.Tools.ComboDropDown searchRootsDropDown;
        private Syncfusion.Windows.Forms.Tools.ComboDropDown scopeDropDown;
        private TreeView typesView;
        private TextBox searchText;
        private Label typesLabel;
        private Button searchButton;
        private Label resultsLabel;
        private DataGridView searchResultsView;
        private CheckBox referencesCheck;
        private DataGridViewTextBoxColumn nameColumn;
        private DataGridViewTextBoxColumn typeColumn;

        /// <summary>
        /// Constructor.
        /// </summary>
        public ObjectPickerView() {
            this.InitializeComponent();
        }

        [System.ComponentModel.Browsable(false)]
        public ObjectPickerController ViewController {
            get {
                return this.viewController;
            }
            set {
                this.SetViewController(value);
            }
        }

        public IList<SearchResultObject> SelectedObjects {
            get {
                return this.GetSelectedObjects();
            }
        }

        private void SetUpStyles() {
            var style = UIController.CurrentVisualStyle;
            this.typesDropDown.Style = style;
            this.scopeDropDown.Style = style;
            this.searchRootsDropDown.Style = style;
            var colorTheme = UIController.CurrentOfficeColorTheme;
            this.typesDropDown.Office2007ColorTheme = colorTheme;
            this.scopeDropDown.Office2007ColorTheme = colorTheme;
            this.searchRootsDropDown.Office2007ColorTheme = colorTheme;
        }

        private void SetViewController(ObjectPickerController controller) {
            this.viewController = controller;
            if (this.viewController != null) {
                this.searchRootsView.Nodes.AddRange(this.ViewController.SearchRootNodes.ToArray());
            }
        }

        private IList<SearchResultObject> GetSelectedObjects() {
            return this.searchResultsView.SelectedRows.OfType<DataGridViewRow>().Select(row => row.DataBoundItem as SearchResultObject).ToList();
        }

        /// <summary>
        /// Handles displaying the search scope selected.
        /// </summary>
        private void ScopesView_AfterSelect(object sender, TreeViewEventArgs e) {
            TreeNode scopeNode = this.scopesView.SelectedNode;
            this.scopeDropDown.Text = scopeNode != null ? scopeNode.Text : string.Empty;
        }

        private void TypesView_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e) {
            this.SetChildrenSelectionState(e.Node, e.Node.Checked);
        }

        /// <summary>
        /// Handles setting the state of this object type and of child object types
        /// when any node in a scope TreeView is clicked.
        /// </summary>
        private void ScopesView_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e) {
            this.SetChildrenSelectionState(e.Node, e.Node.Checked);
        }

        /// <summary>
        /// Sets the selected state of the TreeNode and its children to the specified state.
        /// </summary>
        /// <param name="rootNode">The TreeNode that is to have its selected state toggled.</param>
        /// <param name="state">The state (select/deselect) the node and its children should be set to.</param>
        private void SetChildrenSelectionState(TreeNode rootNode, bool state) {
            rootNode.Checked = state;
            foreach (TreeNode childNode in rootNode.Nodes) {
                this.SetChildrenSelectionState(childNode, state);
            }
        }

        private void TreeView_DoubleClick(object sender, MouseEventArgs e) {
            TreeView view = sender as TreeView;
            if (sender == null) {
                return;
            }
            Syncfusion.Windows.Forms.Tools.ComboDropDown comboDropDown;
            if (view == this.typesView) {
                comboDropDown = this.typesDropDown;
            } else if (view == this.searchRootsView) {
                comboDropDown = this.searchRootsDropDown;
            } else {
                return;
            }
            comboDropDown.PopupContainer.HidePopup(Syncfusion.Windows.Forms.PopupCloseType.Done);
        }

        /// <summary>
        /// Handles displaying the search types selected.
        /// </summary>
        private void TypesView_AfterSelect(object sender, TreeViewEventArgs e) {
            TreeNode typeNode = this.typesView.SelectedNode;
            this.typesDropDown.Text = typeNode != null ? typeNode.Text : string.Empty;
        }

        private void SearchRootsView_AfterSelect(object sender, TreeViewEventArgs e) {
            //Clear scope and type selections
            this.scopeDropDown.Text = string.Empty;
            this.scopesView.Nodes.Clear();
            this.typesDropDown.Text = string.Empty;
            this.typesView.Nodes.Clear();

            //Clear existing results
            this.searchResultsView.DataSource = null;
            this.resultsLabel.Text = "Search Results:";

            this.ViewController.SelectedSearchRootNode = this.searchRootsView.SelectedNode;

            if (this.ViewController.SelectedSearchRootNode == null) {
                this.searchRootsDropDown.Text = string.Empty;
                return;
            } else {
                this.searchRootsDropDown.Text = this.ViewController.SelectedSearchRootNode.Text;
            }
            this.ViewController.UpdateSearchTree();
            this.ViewController.UpdateScopeTree(this.scopesView);
            this.ViewController.UpdateTypeTree(this.typesView);
            this.referencesCheck.Enabled = this.ViewController.ReferencesState;
            if (!this.referencesCheck.Enabled) {
                this.referencesCheck.Checked = false;
            }
            this.searchButton.Enabled = this.ViewController.IsSelectedNodeSearchable;
        }

        private void SearchButton_Click(object sender, EventArgs e) {
            IList<SearchResultObject> searchResults = this.ViewController.DoSearch(this.searchText.Text, this.scopesView, this.typesView, this.referencesCheck.Checked);
            SortableResultCollection searchResultSource = new SortableResultCollection(searchResults);
            this.searchResultsView.AutoGenerateColumns = false;
            this.searchResultsView.DataSource = searchResultSource;
            this.resultsLabel.Text = String.Format(System.Globalization.CultureInfo.CurrentCulture, "Search Results ({0}):", searchResults.Count);
        }

        private void SearchResultsView_SelectionChanged(object sender, EventArgs e) {
            List<String> groupNames = new List<string>();
            foreach (var item in this.searchResultsView.SelectedRows) {
                SearchResultObject row = (item as DataGridViewRow).DataBoundItem as SearchResultObject;
                if (row != null) {
                    if (!groupNames.Contains(row.TypeGroupName)){
                        groupNames.Add(row.TypeGroupName);
                    }
                }
            }
            if (groupNames.Count > 0) {
                this.viewController.SelectedTypesChanged(groupNames);
            }

        }

        private void ObjectPickerView_Load(object sender, EventArgs e) {
            if (!this.DesignMode) {
                SetUpStyles();
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (this.components != null)) {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.controlContainer = new System.Windows.Forms.TableLayoutPanel();
            this.referencesCheck = new System.Windows.Forms.CheckBox();
            this.typesLabel = new System.Windows.Forms.Label();
            this.scopeDropDown = new Syncfusion.Windows.Forms.Tools.ComboDropDown();
            this.scopesView = new System.Windows.Forms.TreeView();
            this.searchFromLabel = new System.Windows.Forms.Label();
            this.searchRootsView = new System.Windows.Forms.TreeView();
            this.searchTextLabel = new System.Windows.Forms.Label();
            this.searchRootsDropDown = new Syncfusion.Windows.Forms.Tools.ComboDropDown();
            this.typesView = new System.Windows.Forms.TreeView();
            this.typesDropDown = new Syncfusion.Windows.Forms.Tools.ComboDropDown();
            this.searchText = new System.Windows.Forms.TextBox();
            this.scopeLabel = new System.Windows.Forms.Label();
            this.searchButton = new System.Windows.Forms.Button();
            this.resultsLabel = new System.Windows.Forms.Label();
            this.searchResultsView = new System.Windows.Forms.DataGridView();
            this.nameColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.typeColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.controlContainer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.scopeDropDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.searchRootsDropDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.typesDropDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.searchResultsView)).BeginInit();
            this.SuspendLayout();
            // 
            // controlContainer
            // 
            this.controlContainer.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right);
            this.controlContainer.AutoSize = true;
            this.controlContainer.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.controlContainer.ColumnCount = 1;
            this.controlContainer.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.controlContainer.Controls.Add(this.referencesCheck, 0, 11);
            this.controlContainer.Controls.Add(this.typesLabel, 0, 8);
            this.controlContainer.Controls.Add(this.scopeDropDown, 0, 6);
            this.controlContainer.Controls.Add(this.searchFromLabel, 0, 0);
            this.controlContainer.Controls.Add(this.searchRootsView, 0, 2);
            this.controlContainer.Controls.Add(this.searchTextLabel, 0, 3);
            this.controlContainer.Controls.Add(this.searchRootsDropDown, 0, 1);
            this.controlContainer.Controls.Add(this.typesView, 0, 10);
            this.controlContainer.Controls.Add(this.typesDropDown, 0, 9);
            this.controlContainer.Controls.Add(this.scopesView, 0, 7);
            this.controlContainer.Controls.Add(this.searchText, 0, 4);
            this.controlContainer.Controls.Add(this.scopeLabel, 0, 5);
            this.controlContainer.Controls.Add(this.searchButton, 0, 12);
            this.controlContainer.Controls.Add(this.resultsLabel, 0, 13);
            this.controlContainer.Controls.Add(this.searchResultsView, 0, 14);
            this.controlContainer.Location = new System.Drawing.Point(0, 0);
            this.controlContainer.Name = "controlContainer";
            this.controlContainer.RowCount = 15;
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.controlContainer.Size = new System.Drawing.Size(231, 865);
            this.controlContainer.TabIndex = 0;
            // 
            // referencesCheck
            // 
            this.referencesCheck.AutoSize = true;
            this.controlContainer.SetColumnSpan(this.referencesCheck, 2);
            this.referencesCheck.Enabled = false;
            this.referencesCheck.Location = new System.Drawing.Point(3, 510);
            this.referencesCheck.Name = "referencesCheck";
            this.referencesCheck.Size = new System.Drawing.Size(114, 17);
            this.referencesCheck.TabIndex = 5;
            this.referencesCheck.Text = "Include references";
            this.referencesCheck.UseVisualStyleBackColor = true;
            // 
            // typesLabel
            // 
            this.typesLabel.AutoSize = true;
            this.typesLabel.Location = new System.Drawing.Point(3, 351);
            this.typesLabel.Name = "typesLabel";
            this.typesLabel.Size = new System.Drawing.Size(68, 13);
            this.typesLabel.TabIndex = 10;
            this.typesLabel.Text = "Search Only:";
            // 
            // scopeDropDown
            // 
            this.scopeDropDown.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right);
            this.scopeDropDown.BeforeTouchSize = new System.Drawing.Size(225, 21);
            this.scopeDropDown.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.scopeDropDown.Location = new System.Drawing.Point(3, 211);
            this.scopeDropDown.Name = "scopeDropDown";
            this.scopeDropDown.PopupControl = this.scopesView;
            this.scopeDropDown.Size = new System.Drawing.Size(225, 21);
            this.scopeDropDown.TabIndex = 3;
            // 
            // scopesView
            // 
            this.scopesView.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right);
            this.scopesView.CheckBoxes = true;
            this.scopesView.FullRowSelect = true;
            this.scopesView.HideSelection = false;
            this.scopesView.Location = new System.Drawing.Point(3, 238);
            this.scopesView.Name = "scopesView";
            this.scopesView.Size = new System.Drawing.Size(225, 110);
            this.scopesView.TabIndex = 5;
            this.scopesView.Visible = false;
            this.scopesView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.ScopesView_AfterSelect);
            this.scopesView.NodeMouseDoubleClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.ScopesView_NodeMouseDoubleClick);
            // 
            // searchFromLabel
            // 
            this.searchFromLabel.AutoSize = true;
            this.searchFromLabel.Location = new System.Drawing.Point(3, 0);
            this.searchFromLabel.Name = "searchFromLabel";
            this.searchFromLabel.Size = new System.Drawing.Size(70, 13);
            this.searchFromLabel.TabIndex = 0;
            this.searchFromLabel.Text = "Search From:";
            // 
            // searchRootsView
            // 
            this.searchRootsView.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right);
            this.searchRootsView.FullRowSelect = true;
            this.searchRootsView.HideSelection = false;
            this.searchRootsView.Location = new System.Drawing.Point(3, 43);
            this.searchRootsView.Name = "searchRootsView";
            this.searchRootsView.Size = new System.Drawing.Size(225, 110);
            this.searchRootsView.TabIndex = 1;
            this.searchRootsView.Visible = false;
            this.searchRootsView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.SearchRootsView_AfterSelect);
            this.searchRootsView.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.TreeView_DoubleClick);
            // 
            // searchTextLabel
            // 
            this.searchTextLabel.AutoSize = true;
            this.searchTextLabel.Location = new System.Drawing.Point(3, 156);
            this.searchTextLabel.Name = "searchTextLabel";
            this.searchTextLabel.Size = new System.Drawing.Size(68, 13);
            this.searchTextLabel.TabIndex = 2;
            this.searchTextLabel.Text = "Search Text:";
            // 
            // searchRootsDropDown
            // 
            this.searchRootsDropDown.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right);
            this.searchRootsDropDown.BeforeTouchSize = new System.Drawing.Size(225, 21);
            this.searchRootsDropDown.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.searchRootsDropDown.Location = new System.Drawing.Point(3, 16);
            this.searchRootsDropDown.Name = "searchRootsDropDown";
            this.searchRootsDropDown.PopupControl = this.searchRootsView;
            this.searchRootsDropDown.Size = new System.Drawing.Size(225, 21);
            this.searchRootsDropDown.TabIndex = 1;
            // 
            // typesView
            // 
            this.typesView.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right);
            this.typesView.CheckBoxes = true;
            this.typesView.FullRowSelect = true;
            this.typesView.HideSelection = false;
            this.typesView.Location = new System.Drawing.Point(3, 394);
            this.typesView.Name = "typesView";
            this.typesView.Size = new System.Drawing.Size(225, 110);
            this.typesView.TabIndex = 6;
            this.typesView.Visible = false;
            this.typesView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.TypesView_AfterSelect);
            this.typesView.NodeMouseClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.TypesView_NodeMouseClick);
            this.typesView.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.TreeView_DoubleClick);
            // 
            // typesDropDown
            // 
            this.typesDropDown.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right);
            this.typesDropDown.BeforeTouchSize = new System.Drawing.Size(225, 21);
            this.typesDropDown.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.typesDropDown.Location = new System.Drawing.Point(3, 367);
            this.typesDropDown.Name = "typesDropDown";
            this.typesDropDown.PopupControl = this.typesView;
            this.typesDropDown.Size = new System.Drawing.Size(225, 21);
            this.typesDropDown.TabIndex = 4;
            // 
            // searchText
            // 
            this.searchText.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right);
            this.searchText.Location = new System.Drawing.Point(3, 172);
            this.searchText.Name = "searchText";
            this.searchText.Size = new System.Drawing.Size(225, 20);
            this.searchText.TabIndex = 2;
            // 
            // scopeLabel
            // 
            this.scopeLabel.AutoSize = true;
            this.scopeLabel.Location = new System.Drawing.Point(3, 195);
            this.scopeLabel.Name = "scopeLabel";
            this.scopeLabel.Size = new System.Drawing.Size(41, 13);
            this.scopeLabel.TabIndex = 7;
            this.scopeLabel.Text = "Scope:";
            // 
            // searchButton
            // 
            this.searchButton.AutoSize = true;
            this.searchButton.Enabled = false;
            this.searchButton.Location = new System.Drawing.Point(3, 533);
            this.searchButton.Name = "searchButton";
            this.searchButton.Size = new System.Drawing.Size(75, 23);
            this.searchButton.TabIndex = 6;
            this.searchButton.Text = "Search";
            this.searchButton.UseVisualStyleBackColor = true;
            this.searchButton.Click += new System.EventHandler(this.SearchButton_Click);
            // 
            // resultsLabel
            // 
            this.resultsLabel.AutoSize = true;
            this.resultsLabel.Location = new System.Drawing.Point(3, 559);
            this.resultsLabel.Name = "resultsLabel";
            this.resultsLabel.Size = new System.Drawing.Size(82, 13);
            this.resultsLabel.TabIndex = 12;
            this.resultsLabel.Text = "Search Results:";
            // 
            // searchResultsView
            // 
            this.searchResultsView.AllowUserToAddRows = false;
            this.searchResultsView.AllowUserToDeleteRows = false;
            this.searchResultsView.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.searchResultsView.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.AllCells;
            this.searchResultsView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.searchResultsView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.nameColumn,
            this.typeColumn});
            this.searchResultsView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.searchResultsView.Location = new System.Drawing.Point(3, 575);
            this.searchResultsView.MinimumSize = new System.Drawing.Size(0, 30);
            this.searchResultsView.Name = "searchResultsView";
            this.searchResultsView.ReadOnly = true;
            this.searchResultsView.RowHeadersVisible = false;
            this.searchResultsView.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.searchResultsView.ShowEditingIcon = false;
            this.searchResultsView.ShowRowErrors = false;
            this.searchResultsView.Size = new System.Drawing.Size(225, 287);
            this.searchResultsView.TabIndex = 7;
            this.searchResultsView.SelectionChanged += new System.EventHandler(this.SearchResultsView_SelectionChanged);
            // 
            // nameColumn
            // 
            this.nameColumn.DataPropertyName = "Name";
            this.nameColumn.HeaderText = "Name";
            this.nameColumn.Name = "nameColumn";
            this.nameColumn.ReadOnly = true;
            // 
            // typeColumn
            // 
            this.typeColumn.DataPropertyName = "TypeName";
            this.typeColumn.HeaderText = "Type";
            this.typeColumn.Name = "typeColumn";
            this.typeColumn.ReadOnly = true;
            // 
            // ObjectPickerView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.Controls.Add(this.controlContainer);
            this.MinimumSize = new System.Drawing.Size(244, 0);
            this.Name = "ObjectPickerView";
            this.Size = new System.Drawing.Size(244, 868);
            this.Load += new System.EventHandler(this.ObjectPickerView_Load);
            this.controlContainer.ResumeLayout(false);
            this.controlContainer.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.scopeDropDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.searchRootsDropDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.typesDropDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.searchResultsView)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
