namespace Selvano.Reporting.Word.UI.Controls
{
    partial class PeriodLoopEditor
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.NumericUpDown numUpDownEndPeriodOffset;
        private System.Windows.Forms.DateTimePicker dpEndDate;
        private System.Windows.Forms.NumericUpDown numUpDownStartPeriodOffset;
        private System.Windows.Forms.DateTimePicker dpStartDate;
        private System.Windows.Forms.RadioButton rbEndPeriodOffset;
        private System.Windows.Forms.RadioButton rbEndDate;
        private System.Windows.Forms.RadioButton rbStartPeriodOffset;
        private System.Windows.Forms.RadioButton rbStartDate;
        private System.Windows.Forms.TableLayoutPanel controlContainer;
        private System.Windows.Forms.GroupBox lastPeriodGroup;
        private System.Windows.Forms.GroupBox firstPeriodGroup;
        private System.Windows.Forms.GroupBox periodLevelGroup;
        private System.Windows.Forms.RadioButton rbMeasureLevel;
        private System.Windows.Forms.RadioButton rbModelLevel;
        private System.Windows.Forms.GroupBox sortGroup;
        private System.Windows.Forms.RadioButton ascRadio;
        private System.Windows.Forms.RadioButton descRadio;
        private Syncfusion.Windows.Forms.Tools.ComboDropDown ddlModel;
        private System.Windows.Forms.TreeView modelsTree;
        private Syncfusion.Windows.Forms.Tools.ComboBoxAdv cmbBoxMeasureId;
        private Syncfusion.Windows.Forms.Tools.ComboBoxAdv cmbBoxPeriodLevel;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.rbEndPeriodOffset = new System.Windows.Forms.RadioButton();
            this.rbEndDate = new System.Windows.Forms.RadioButton();
            this.numUpDownEndPeriodOffset = new System.Windows.Forms.NumericUpDown();
            this.dpEndDate = new System.Windows.Forms.DateTimePicker();
            this.rbStartPeriodOffset = new System.Windows.Forms.RadioButton();
            this.rbStartDate = new System.Windows.Forms.RadioButton();
            this.numUpDownStartPeriodOffset = new System.Windows.Forms.NumericUpDown();
            this.dpStartDate = new System.Windows.Forms.DateTimePicker();
            this.controlContainer = new System.Windows.Forms.TableLayoutPanel();
            this.sortGroup = new System.Windows.Forms.GroupBox();
            this.ascRadio = new System.Windows.Forms.RadioButton();
            this.descRadio = new System.Windows.Forms.RadioButton();
            this.periodLevelGroup = new System.Windows.Forms.GroupBox();
            this.cmbBoxMeasureId = new Syncfusion.Windows.Forms.Tools.ComboBoxAdv();
            this.ddlModel = new Syncfusion.Windows.Forms.Tools.ComboDropDown();
            this.modelsTree = new System.Windows.Forms.TreeView();
            this.rbMeasureLevel = new System.Windows.Forms.RadioButton();
            this.rbModelLevel = new System.Windows.Forms.RadioButton();
            this.lastPeriodGroup = new System.Windows.Forms.GroupBox();
            this.firstPeriodGroup = new System.Windows.Forms.GroupBox();
            this.cmbBoxPeriodLevel = new Syncfusion.Windows.Forms.Tools.ComboBoxAdv();
            ((System.ComponentModel.ISupportInitialize)(this.numUpDownEndPeriodOffset)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numUpDownStartPeriodOffset)).BeginInit();
            this.controlContainer.SuspendLayout();
            this.sortGroup.SuspendLayout();
            this.periodLevelGroup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbBoxMeasureId)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ddlModel)).BeginInit();
            this.lastPeriodGroup.SuspendLayout();
            this.firstPeriodGroup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbBoxPeriodLevel)).BeginInit();
            this.SuspendLayout();
            // 
            // rbEndPeriodOffset
            // 
            this.rbEndPeriodOffset.AutoSize = true;
            this.rbEndPeriodOffset.Location = new System.Drawing.Point(6, 42);
            this.rbEndPeriodOffset.Name = "rbEndPeriodOffset";
            this.rbEndPeriodOffset.Size = new System.Drawing.Size(123, 17);
            this.rbEndPeriodOffset.TabIndex = 9;
            this.rbEndPeriodOffset.Text = "Current Period Offset";
            this.rbEndPeriodOffset.UseVisualStyleBackColor = true;
            this.rbEndPeriodOffset.CheckedChanged += new System.EventHandler(this.Tag_Changed);
            // 
            // rbEndDate
            // 
            this.rbEndDate.AutoSize = true;
            this.rbEndDate.Checked = true;
            this.rbEndDate.Location = new System.Drawing.Point(6, 19);
            this.rbEndDate.Name = "rbEndDate";
            this.rbEndDate.Size = new System.Drawing.Size(123, 17);
            this.rbEndDate.TabIndex = 8;
            this.rbEndDate.TabStop = true;
            this.rbEndDate.Text = "Period by Fixed Date";
            this.rbEndDate.UseVisualStyleBackColor = true;
            this.rbEndDate.CheckedChanged += new System.EventHandler(this.Tag_Changed);
            // 
            // numUpDownEndPeriodOffset
            // 
            this.numUpDownEndPeriodOffset.Location = new System.Drawing.Point(145, 39);
            this.numUpDownEndPeriodOffset.Minimum = new decimal(new int[] { 100, 0, 0, -2147483648 });
            this.numUpDownEndPeriodOffset.Name = "numUpDownEndPeriodOffset";
            this.numUpDownEndPeriodOffset.Size = new System.Drawing.Size(49, 20);
            this.numUpDownEndPeriodOffset.TabIndex = 7;
            this.numUpDownEndPeriodOffset.ValueChanged += new System.EventHandler(this.Tag_Changed);
            this.numUpDownEndPeriodOffset.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.PeriodOffset_KeyPress);
            // 
            // dpEndDate
            // 
            this.dpEndDate.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.dpEndDate.Location = new System.Drawing.Point(145, 13);
            this.dpEndDate.Name = "dpEndDate";
            this.dpEndDate.Size = new System.Drawing.Size(86, 20);
            this.dpEndDate.TabIndex = 6;
            this.dpEndDate.ValueChanged += new System.EventHandler(this.Tag_Changed);
            // 
            // rbStartPeriodOffset
            // 
            this.rbStartPeriodOffset.AutoSize = true;
            this.rbStartPeriodOffset.Location = new System.Drawing.Point(6, 42);
            this.rbStartPeriodOffset.Name = "rbStartPeriodOffset";
            this.rbStartPeriodOffset.Size = new System.Drawing.Size(123, 17);
            this.rbStartPeriodOffset.TabIndex = 10;
            this.rbStartPeriodOffset.Text = "Current Period Offset";
            this.rbStartPeriodOffset.UseVisualStyleBackColor = true;
            this.rbStartPeriodOffset.CheckedChanged += new System.EventHandler(this.Tag_Changed);
            // 
            // rbStartDate
            // 
            this.rbStartDate.AutoSize = true;
            this.rbStartDate.Checked = true;
            this.rbStartDate.Location = new System.Drawing.Point(6, 19);
            this.rbStartDate.Name = "rbStartDate";
            this.rbStartDate.Size = new System.Drawing.Size(123, 17);
            this.rbStartDate.TabIndex = 9;
            this.rbStartDate.TabStop = true;
            this.rbStartDate.Text = "Period by Fixed Date";
            this.rbStartDate.UseVisualStyleBackColor = true;
            this.rbStartDate.CheckedChanged += new System.EventHandler(this.Tag_Changed);
            // 
            // numUpDownStartPeriodOffset
            // 
            this.numUpDownStartPeriodOffset.Location = new System.Drawing.Point(145, 42);
            this.numUpDownStartPeriodOffset.Minimum = new decimal(new int[] { 100, 0, 0, -2147483648 });
            this.numUpDownStartPeriodOffset.Name = "numUpDownStartPeriodOffset";
            this.numUpDownStartPeriodOffset.Size = new System.Drawing.Size(49, 20);
            this.numUpDownStartPeriodOffset.TabIndex = 7;
            this.numUpDownStartPeriodOffset.ValueChanged += new System.EventHandler(this.Tag_Changed);
            this.numUpDownStartPeriodOffset.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.PeriodOffset_KeyPress);
            // 
            // dpStartDate
            // 
            this.dpStartDate.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.dpStartDate.Location = new System.Drawing.Point(145, 17);
            this.dpStartDate.Name = "dpStartDate";
            this.dpStartDate.Size = new System.Drawing.Size(86, 20);
            this.dpStartDate.TabIndex = 6;
            this.dpStartDate.ValueChanged += new System.EventHandler(this.Tag_Changed);
            // 
            // controlContainer
            // 
            this.controlContainer.AutoSize = true;
            this.controlContainer.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.controlContainer.ColumnCount = 1;
            this.controlContainer.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.controlContainer.Controls.Add(this.sortGroup, 0, 5);
            this.controlContainer.Controls.Add(this.periodLevelGroup, 0, 2);
            this.controlContainer.Controls.Add(this.lastPeriodGroup, 0, 4);
            this.controlContainer.Controls.Add(this.firstPeriodGroup, 0, 3);
            this.controlContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.controlContainer.Location = new System.Drawing.Point(0, 0);
            this.controlContainer.Name = "controlContainer";
            this.controlContainer.RowCount = 6;
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.controlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.controlContainer.Size = new System.Drawing.Size(245, 343);
            this.controlContainer.TabIndex = 9;
            // 
            // sortGroup
            // 
            this.sortGroup.Controls.Add(this.ascRadio);
            this.sortGroup.Controls.Add(this.descRadio);
            this.sortGroup.Location = new System.Drawing.Point(3, 296);
            this.sortGroup.Name = "sortGroup";
            this.sortGroup.Size = new System.Drawing.Size(239, 44);
            this.sortGroup.TabIndex = 12;
            this.sortGroup.TabStop = false;
            this.sortGroup.Text = "Sort by Date";
            // 
            // ascRadio
            // 
            this.ascRadio.AutoSize = true;
            this.ascRadio.Checked = true;
            this.ascRadio.Location = new System.Drawing.Point(6, 19);
            this.ascRadio.Name = "ascRadio";
            this.ascRadio.Size = new System.Drawing.Size(75, 17);
            this.ascRadio.TabIndex = 9;
            this.ascRadio.TabStop = true;
            this.ascRadio.Text = "Ascending";
            this.ascRadio.UseVisualStyleBackColor = true;
            this.ascRadio.CheckedChanged += new System.EventHandler(this.Tag_Changed);
            // 
            // descRadio
            // 
            this.descRadio.AutoSize = true;
            this.descRadio.Location = new System.Drawing.Point(145, 19);
            this.descRadio.Name = "descRadio";
            this.descRadio.Size = new System.Drawing.Size(82, 17);
            this.descRadio.TabIndex = 10;
            this.descRadio.Text = "Descending";
            this.descRadio.UseVisualStyleBackColor = true;
            this.descRadio.CheckedChanged += new System.EventHandler(this.Tag_Changed);
            // 
            // periodLevelGroup
            // 
            this.periodLevelGroup.Controls.Add(this.cmbBoxPeriodLevel);
            this.periodLevelGroup.Controls.Add(this.cmbBoxMeasureId);
            this.periodLevelGroup.Controls.Add(this.ddlModel);
            this.periodLevelGroup.Controls.Add(this.modelsTree);
            this.periodLevelGroup.Controls.Add(this.rbMeasureLevel);
            this.periodLevelGroup.Controls.Add(this.rbModelLevel);
            this.periodLevelGroup.Location = new System.Drawing.Point(3, 3);
            this.periodLevelGroup.Name = "periodLevelGroup";
            this.periodLevelGroup.Size = new System.Drawing.Size(239, 143);
            this.periodLevelGroup.TabIndex = 11;
            this.periodLevelGroup.TabStop = false;
            this.periodLevelGroup.Text = "Period Level";
            // 
            // cmbBoxMeasureId
            // 
            this.cmbBoxMeasureId.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbBoxMeasureId.Location = new System.Drawing.Point(20, 115);
            this.cmbBoxMeasureId.Name = "cmbBoxMeasureId";
            this.cmbBoxMeasureId.Size = new System.Drawing.Size(213, 21);
            this.cmbBoxMeasureId.TabIndex = 16;
            this.cmbBoxMeasureId.SelectedIndexChanged += new System.EventHandler(this.Tag_Changed);
            this.cmbBoxMeasureId.TextChanged += new System.EventHandler(this.Tag_Changed);
            // 
            // ddlModel
            // 
            this.ddlModel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.ddlModel.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ddlModel.Location = new System.Drawing.Point(20, 37);
            this.ddlModel.Name = "ddlModel";
            this.ddlModel.PopupControl = this.modelsTree;
            this.ddlModel.Size = new System.Drawing.Size(213, 21);
            this.ddlModel.TabIndex = 14;
            // 
            // modelsTree
            // 
            this.modelsTree.Location = new System.Drawing.Point(48, 56);
            this.modelsTree.MinimumSize = new System.Drawing.Size(4, 120);
            this.modelsTree.Name = "modelsTree";
            this.modelsTree.Size = new System.Drawing.Size(213, 120);
            this.modelsTree.TabIndex = 15;
            this.modelsTree.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.ModelsTree_AfterSelect);
            // 
            // rbMeasureLevel
            // 
            this.rbMeasureLevel.AutoSize = true;
            this.rbMeasureLevel.Location = new System.Drawing.Point(6, 91);
            this.rbMeasureLevel.Name = "rbMeasureLevel";
            this.rbMeasureLevel.Size = new System.Drawing.Size(138, 17);
            this.rbMeasureLevel.TabIndex = 10;
            this.rbMeasureLevel.TabStop = true;
            this.rbMeasureLevel.Text = "Period level of measure:";
            this.rbMeasureLevel.UseVisualStyleBackColor = true;
            this.rbMeasureLevel.CheckedChanged += new System.EventHandler(this.MeasureLevelRadio_CheckedChanged);
            // 
            // rbModelLevel
            // 
            this.rbModelLevel.AutoSize = true;
            this.rbModelLevel.Location = new System.Drawing.Point(6, 14);
            this.rbModelLevel.Name = "rbModelLevel";
            this.rbModelLevel.Size = new System.Drawing.Size(137, 17);
            this.rbModelLevel.TabIndex = 9;
            this.rbModelLevel.TabStop = true;
            this.rbModelLevel.Text = "Period level from model:";
            this.rbModelLevel.UseVisualStyleBackColor = true;
            this.rbModelLevel.CheckedChanged += new System.EventHandler(this.ModelLevelRadio_CheckedChanged);
            // 
            // lastPeriodGroup
            // 
            this.lastPeriodGroup.Controls.Add(this.rbEndDate);
            this.lastPeriodGroup.Controls.Add(this.numUpDownEndPeriodOffset);
            this.lastPeriodGroup.Controls.Add(this.rbEndPeriodOffset);
            this.lastPeriodGroup.Controls.Add(this.dpEndDate);
            this.lastPeriodGroup.Location = new System.Drawing.Point(3, 224);
            this.lastPeriodGroup.Name = "lastPeriodGroup";
            this.lastPeriodGroup.Size = new System.Drawing.Size(239, 66);
            this.lastPeriodGroup.TabIndex = 10;
            this.lastPeriodGroup.TabStop = false;
            this.lastPeriodGroup.Text = "Last Period";
            // 
            // firstPeriodGroup
            // 
            this.firstPeriodGroup.Controls.Add(this.rbStartDate);
            this.firstPeriodGroup.Controls.Add(this.numUpDownStartPeriodOffset);
            this.firstPeriodGroup.Controls.Add(this.rbStartPeriodOffset);
            this.firstPeriodGroup.Controls.Add(this.dpStartDate);
            this.firstPeriodGroup.Location = new System.Drawing.Point(3, 152);
            this.firstPeriodGroup.Name = "firstPeriodGroup";
            this.firstPeriodGroup.Size = new System.Drawing.Size(239, 66);
            this.firstPeriodGroup.TabIndex = 11;
            this.firstPeriodGroup.TabStop = false;
            this.firstPeriodGroup.Text = "First Period";
            // 
            // cmbBoxPeriodLevel
            // 
            this.cmbBoxPeriodLevel.AllowNewText = false;
            this.cmbBoxPeriodLevel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbBoxPeriodLevel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.cmbBoxPeriodLevel.Location = new System.Drawing.Point(20, 64);
            this.cmbBoxPeriodLevel.Name = "cmbBoxPeriodLevel";
            this.cmbBoxPeriodLevel.Size = new System.Drawing.Size(213, 21);
            this.cmbBoxPeriodLevel.TabIndex = 17;
            // 
            // PeriodLoopEditor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.Controls.Add(this.controlContainer);
            this.Name = "PeriodLoopEditor";
            this.Size = new System.Drawing.Size(245, 343);
            ((System.ComponentModel.ISupportInitialize)(this.numUpDownEndPeriodOffset)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numUpDownStartPeriodOffset)).EndInit();
            this.controlContainer.ResumeLayout(false);
            this.sortGroup.ResumeLayout(false);
            this.sortGroup.PerformLayout();
            this.periodLevelGroup.ResumeLayout(false);
            this.periodLevelGroup.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbBoxMeasureId)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ddlModel)).EndInit();
            this.lastPeriodGroup.ResumeLayout(false);
            this.lastPeriodGroup.PerformLayout();
            this.firstPeriodGroup.ResumeLayout(false);
            this.firstPeriodGroup.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbBoxPeriodLevel)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
