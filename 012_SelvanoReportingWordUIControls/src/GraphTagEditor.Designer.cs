namespace Selvano.Reporting.Word.UI.Controls
{
    partial class GraphTagEditor
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.controlContainer = new System.Windows.Forms.TableLayoutPanel();
            this.graphTypeLabel = new System.Windows.Forms.Label();
            this.sourceLabel = new System.Windows.Forms.Label();
            this.graphTypeDropDown = new System.Windows.Forms.ComboBox();
            this.txtSeries = new System.Windows.Forms.TextBox();
            this.lblPeriod = new System.Windows.Forms.Label();
            this.dpDate = new System.Windows.Forms.DateTimePicker();
            this.rbId = new System.Windows.Forms.RadioButton();
            this.rbName = new System.Windows.Forms.RadioButton();
            this.txtName = new System.Windows.Forms.TextBox();
            this.rbDate = new System.Windows.Forms.RadioButton();
            this.lblTemplate = new System.Windows.Forms.Label();
            this.lblSeries = new System.Windows.Forms.Label();
            this.cmbBoxPeriodId = new Syncfusion.Windows.Forms.Tools.ComboBoxAdv();
            this.cmbBoxSource = new Syncfusion.Windows.Forms.Tools.ComboBoxAdv();
            this.cmbBoxTemplate = new Syncfusion.Windows.Forms.Tools.ComboBoxAdv();
            this.controlContainer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbBoxPeriodId)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbBoxSource)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbBoxTemplate)).BeginInit();
            this.SuspendLayout();
            // 
            // controlContainer
            // 
            this.controlContainer.AutoSize = true;
            this.controlContainer.ColumnCount = 2;
            this.controlContainer.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.controlContainer.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.controlContainer.Controls.Add(this.graphTypeLabel, 0, 2);
            this.controlContainer.Controls.Add(this.sourceLabel, 0, 0);
            this.controlContainer.Controls.Add(this.graphTypeDropDown, 0, 3);
            this.controlContainer.Controls.Add(this.txtSeries, 0, 7);
            this.controlContainer.Controls.Add(this.lblPeriod, 0, 8);
            this.controlContainer.Controls.Add(this.dpDate, 1, 14);
            this.controlContainer.Controls.Add(this.rbId, 1, 9);
            this.controlContainer.Controls.Add(this.rbName, 1, 11);
            this.controlContainer.Controls.Add(this.txtName, 1, 12);
            this.controlContainer.Controls.Add(this.rbDate, 1, 13);
            this.controlContainer.Controls.Add(this.lblTemplate, 0, 4);
            this.controlContainer.Controls.Add(this.lblSeries, 0, 6);
            this.controlContainer.Controls.Add(this.cmbBoxPeriodId, 1, 10);
            this.controlContainer.Controls.Add(this.cmbBoxSource, 0, 1);
            this.controlContainer.Controls.Add(this.cmbBoxTemplate, 0, 5);
            this.controlContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.controlContainer.Location = new System.Drawing.Point(0, 0);
            this.controlContainer.Name = "controlContainer";
            this.controlContainer.RowCount = 16;
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.controlContainer.Size = new System.Drawing.Size(250, 536);
            this.controlContainer.TabIndex = 1;
            // 
            // graphTypeLabel
            // 
            this.graphTypeLabel.AutoSize = true;
            this.controlContainer.SetColumnSpan(this.graphTypeLabel, 2);
            this.graphTypeLabel.Location = new System.Drawing.Point(3, 45);
            this.graphTypeLabel.Name = "graphTypeLabel";
            this.graphTypeLabel.Size = new System.Drawing.Size(66, 13);
            this.graphTypeLabel.TabIndex = 0;
            this.graphTypeLabel.Text = "Graph Type:";
            // 
            // sourceLabel
            // 
            this.sourceLabel.AutoSize = true;
            this.controlContainer.SetColumnSpan(this.sourceLabel, 2);
            this.sourceLabel.Location = new System.Drawing.Point(3, 0);
            this.sourceLabel.Name = "sourceLabel";
            this.sourceLabel.Size = new System.Drawing.Size(44, 13);
            this.sourceLabel.TabIndex = 3;
            this.sourceLabel.Text = "Source:";
            // 
            // graphTypeDropDown
            // 
            this.graphTypeDropDown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right));
            this.controlContainer.SetColumnSpan(this.graphTypeDropDown, 2);
            this.graphTypeDropDown.FormattingEnabled = true;
            this.graphTypeDropDown.Items.AddRange(new object[] {
            "ProcessLevel",
            "ScoreCardView",
            "StrategyMapView",
            "Graph",
            "TrendIcon",
            "RangeColor"});
            this.graphTypeDropDown.Location = new System.Drawing.Point(3, 68);
            this.graphTypeDropDown.Name = "graphTypeDropDown";
            this.graphTypeDropDown.Size = new System.Drawing.Size(247, 21);
            this.graphTypeDropDown.TabIndex = 5;
            this.graphTypeDropDown.SelectedIndexChanged += Tag_Changed;
            // 
            // txtSeries
            // 
            this.controlContainer.SetColumnSpan(this.txtSeries, 2);
            this.txtSeries.Location = new System.Drawing.Point(3, 158);
            this.txtSeries.Name = "txtSeries";
            this.txtSeries.Size = new System.Drawing.Size(247, 20);
            this.txtSeries.TabIndex = 7;
            this.txtSeries.TextChanged += Tag_Changed;
            // 
            // lblPeriod
            // 
            this.lblPeriod.AutoSize = true;
            this.controlContainer.SetColumnSpan(this.lblPeriod, 2);
            this.lblPeriod.Location = new System.Drawing.Point(3, 180);
            this.lblPeriod.Name = "lblPeriod";
            this.lblPeriod.Size = new System.Drawing.Size(37, 13);
            this.lblPeriod.TabIndex = 8;
            this.lblPeriod.Text = "Period";
            // 
            // dpDate
            // 
            this.dpDate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right));
            this.dpDate.Location = new System.Drawing.Point(23, 328);
            this.dpDate.MaxDate = new System.DateTime(2090, 12, 31, 0, 0, 0, 0);
            this.dpDate.MinDate = new System.DateTime(1990, 1, 1, 0, 0, 0, 0);
            this.dpDate.Name = "dpDate";
            this.dpDate.Size = new System.Drawing.Size(227, 20);
            this.dpDate.TabIndex = 13;
            this.dpDate.ValueChanged += Tag_Changed;
            // 
            // rbId
            // 
            this.rbId.AutoSize = true;
            this.rbId.Location = new System.Drawing.Point(23, 203);
            this.rbId.Name = "rbId";
            this.rbId.Size = new System.Drawing.Size(37, 17);
            this.rbId.TabIndex = 8;
            this.rbId.TabStop = true;
            this.rbId.Text = "Id:";
            this.rbId.UseVisualStyleBackColor = true;
            this.rbId.CheckedChanged += Rb_CheckedChanged;
            // 
            // rbName
            // 
            this.rbName.AutoSize = true;
            this.rbName.Location = new System.Drawing.Point(23, 253);
            this.rbName.Name = "rbName";
            this.rbName.Size = new System.Drawing.Size(56, 17);
            this.rbName.TabIndex = 10;
            this.rbName.TabStop = true;
            this.rbName.Text = "Name:";
            this.rbName.UseVisualStyleBackColor = true;
            this.rbName.CheckedChanged += Rb_CheckedChanged;
            // 
            // txtName
            // 
            this.txtName.Location = new System.Drawing.Point(23, 278);
            this.txtName.Name = "txtName";
            this.txtName.Size = new System.Drawing.Size(227, 20);
            this.txtName.TabIndex = 11;
            this.txtName.TextChanged += Tag_Changed;
            // 
            // rbDate
            // 
            this.rbDate.AutoSize = true;
            this.rbDate.Location = new System.Drawing.Point(23, 303);
            this.rbDate.Name = "rbDate";
            this.rbDate.Size = new System.Drawing.Size(51, 17);
            this.rbDate.TabIndex = 12;
            this.rbDate.TabStop = true;
            this.rbDate.Text = "Date:";
            this.rbDate.UseVisualStyleBackColor = true;
            this.rbDate.CheckedChanged += Rb_CheckedChanged;
            // 
            // lblTemplate
            // 
            this.lblTemplate.AutoSize = true;
            this.controlContainer.SetColumnSpan(this.lblTemplate, 2);
            this.lblTemplate.Location = new System.Drawing.Point(3, 90);
            this.lblTemplate.Name = "lblTemplate";
            this.lblTemplate.Size = new System.Drawing.Size(171, 13);
            this.lblTemplate.TabIndex = 19;
            this.lblTemplate.Text = "Template/View Settings (Name/Id)";
            // 
            // lblSeries
            // 
            this.lblSeries.AutoSize = true;
            this.controlContainer.SetColumnSpan(this.lblSeries, 2);
            this.lblSeries.Location = new System.Drawing.Point(3, 135);
            this.lblSeries.Name = "lblSeries";
            this.lblSeries.Size = new System.Drawing.Size(39, 13);
            this.lblSeries.TabIndex = 6;
            this.lblSeries.Text = "Series:";
            // 
            // cmbBoxPeriodId
            // 
            this.cmbBoxPeriodId.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right));
            this.cmbBoxPeriodId.Location = new System.Drawing.Point(23, 228);
            this.cmbBoxPeriodId.Name = "cmbBoxPeriodId";
            this.cmbBoxPeriodId.Size = new System.Drawing.Size(227, 21);
            this.cmbBoxPeriodId.TabIndex = 9;
            this.cmbBoxPeriodId.SelectedIndexChanged += Tag_Changed;
            this.cmbBoxPeriodId.TextChanged += Tag_Changed;
            // 
            // cmbBoxSource
            // 
            this.cmbBoxSource.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right));
            this.controlContainer.SetColumnSpan(this.cmbBoxSource, 2);
            this.cmbBoxSource.Location = new System.Drawing.Point(3, 23);
            this.cmbBoxSource.Name = "cmbBoxSource";
            this.cmbBoxSource.Size = new System.Drawing.Size(247, 21);
            this.cmbBoxSource.TabIndex = 4;
            this.cmbBoxSource.SelectedIndexChanged += Tag_Changed;
            this.cmbBoxSource.TextChanged += Tag_Changed;
            // 
            // cmbBoxTemplate
            // 
            this.cmbBoxTemplate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right));
            this.controlContainer.SetColumnSpan(this.cmbBoxTemplate, 2);
            this.cmbBoxTemplate.Location = new System.Drawing.Point(3, 113);
            this.cmbBoxTemplate.Name = "cmbBoxTemplate";
            this.cmbBoxTemplate.Size = new System.Drawing.Size(247, 21);
            this.cmbBoxTemplate.TabIndex = 6;
            this.cmbBoxTemplate.SelectedIndexChanged += Tag_Changed;
            this.cmbBoxTemplate.TextChanged += Tag_Changed;
            // 
            // GraphTagEditor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.controlContainer);
            this.Name = "GraphTagEditor";
            this.Size = new System.Drawing.Size(250, 536);
            this.controlContainer.ResumeLayout(false);
            this.controlContainer.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbBoxPeriodId)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbBoxSource)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbBoxTemplate)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.TableLayoutPanel controlContainer;
        private System.Windows.Forms.Label graphTypeLabel;
        private System.Windows.Forms.Label sourceLabel;
        private System.Windows.Forms.ComboBox graphTypeDropDown;
        private System.Windows.Forms.Label lblSeries;
        private System.Windows.Forms.TextBox txtSeries;
        private System.Windows.Forms.Label lblPeriod;
        private System.Windows.Forms.DateTimePicker dpDate;
        private System.Windows.Forms.RadioButton rbId;
        private System.Windows.Forms.RadioButton rbName;
        private System.Windows.Forms.TextBox txtName;
        private System.Windows.Forms.RadioButton rbDate;
        private System.Windows.Forms.Label lblTemplate;
        private Syncfusion.Windows.Forms.Tools.ComboBoxAdv cmbBoxPeriodId;
        private Syncfusion.Windows.Forms.Tools.ComboBoxAdv cmbBoxTemplate;
        private Syncfusion.Windows.Forms.Tools.ComboBoxAdv cmbBoxSource;
    }
}
