namespace Selvano.Reporting.Word.UI.Controls
{
    partial class ValueTagEditor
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
            this.periodDateRadio = new System.Windows.Forms.RadioButton();
            this.periodNameRadio = new System.Windows.Forms.RadioButton();
            this.periodLabel = new System.Windows.Forms.Label();
            this.sourceLabel = new System.Windows.Forms.Label();
            this.periodDatePicker = new System.Windows.Forms.DateTimePicker();
            this.seriesLabel = new System.Windows.Forms.Label();
            this.seriesText = new System.Windows.Forms.TextBox();
            this.periodNameText = new System.Windows.Forms.TextBox();
            this.unitCheck = new System.Windows.Forms.CheckBox();
            this.periodIdRadio = new System.Windows.Forms.RadioButton();
            this.cmbBoxAdvId = new Syncfusion.Windows.Forms.Tools.ComboBoxAdv();
            this.cmbBoxSource = new Syncfusion.Windows.Forms.Tools.ComboBoxAdv();
            this.controlContainer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbBoxAdvId)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbBoxSource)).BeginInit();
            this.SuspendLayout();
            // 
            // controlContainer
            // 
            this.controlContainer.ColumnCount = 2;
            this.controlContainer.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 10.00321F));
            this.controlContainer.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 89.99679F));
            this.controlContainer.Controls.Add(this.periodDateRadio, 1, 9);
            this.controlContainer.Controls.Add(this.periodNameRadio, 1, 7);
            this.controlContainer.Controls.Add(this.periodLabel, 0, 4);
            this.controlContainer.Controls.Add(this.sourceLabel, 0, 0);
            this.controlContainer.Controls.Add(this.periodDatePicker, 1, 10);
            this.controlContainer.Controls.Add(this.seriesLabel, 0, 2);
            this.controlContainer.Controls.Add(this.seriesText, 0, 3);
            this.controlContainer.Controls.Add(this.periodNameText, 1, 8);
            this.controlContainer.Controls.Add(this.unitCheck, 0, 11);
            this.controlContainer.Controls.Add(this.periodIdRadio, 1, 5);
            this.controlContainer.Controls.Add(this.cmbBoxAdvId, 1, 6);
            this.controlContainer.Controls.Add(this.cmbBoxSource, 0, 1);
            this.controlContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.controlContainer.Location = new System.Drawing.Point(0, 0);
            this.controlContainer.Name = "controlContainer";
            this.controlContainer.RowCount = 12;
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
            this.controlContainer.Size = new System.Drawing.Size(250, 300);
            this.controlContainer.TabIndex = 1;
            // 
            // periodDateRadio
            // 
            this.periodDateRadio.AutoSize = true;
            this.periodDateRadio.Location = new System.Drawing.Point(28, 194);
            this.periodDateRadio.Name = "periodDateRadio";
            this.periodDateRadio.Size = new System.Drawing.Size(51, 17);
            this.periodDateRadio.TabIndex = 11;
            this.periodDateRadio.TabStop = true;
            this.periodDateRadio.Text = "Date:";
            this.periodDateRadio.UseVisualStyleBackColor = true;
            this.periodDateRadio.CheckedChanged += new System.EventHandler(this.Radio_CheckedChanged);
            // 
            // periodNameRadio
            // 
            this.periodNameRadio.AutoSize = true;
            this.periodNameRadio.Location = new System.Drawing.Point(28, 145);
            this.periodNameRadio.Name = "periodNameRadio";
            this.periodNameRadio.Size = new System.Drawing.Size(56, 17);
            this.periodNameRadio.TabIndex = 9;
            this.periodNameRadio.TabStop = true;
            this.periodNameRadio.Text = "Name:";
            this.periodNameRadio.UseVisualStyleBackColor = true;
            this.periodNameRadio.CheckedChanged += new System.EventHandler(this.Radio_CheckedChanged);
            // 
            // periodLabel
            // 
            this.periodLabel.AutoSize = true;
            this.controlContainer.SetColumnSpan(this.periodLabel, 2);
            this.periodLabel.Location = new System.Drawing.Point(3, 79);
            this.periodLabel.Name = "periodLabel";
            this.periodLabel.Size = new System.Drawing.Size(40, 13);
            this.periodLabel.TabIndex = 6;
            this.periodLabel.Text = "Period:";
            // 
            // sourceLabel
            // 
            this.sourceLabel.AutoSize = true;
            this.controlContainer.SetColumnSpan(this.sourceLabel, 2);
            this.sourceLabel.Location = new System.Drawing.Point(3, 0);
            this.sourceLabel.Name = "sourceLabel";
            this.sourceLabel.Size = new System.Drawing.Size(44, 13);
            this.sourceLabel.TabIndex = 2;
            this.sourceLabel.Text = "Source:";
            // 
            // periodDatePicker
            // 
            this.periodDatePicker.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.periodDatePicker.Location = new System.Drawing.Point(28, 217);
            this.periodDatePicker.MaxDate = new System.DateTime(2090, 12, 31, 0, 0, 0, 0);
            this.periodDatePicker.MinDate = new System.DateTime(1990, 1, 1, 0, 0, 0, 0);
            this.periodDatePicker.Name = "periodDatePicker";
            this.periodDatePicker.Size = new System.Drawing.Size(219, 20);
            this.periodDatePicker.TabIndex = 12;
            this.periodDatePicker.ValueChanged += new System.EventHandler(this.Tag_Changed);
            // 
            // seriesLabel
            // 
            this.seriesLabel.AutoSize = true;
            this.controlContainer.SetColumnSpan(this.seriesLabel, 2);
            this.seriesLabel.Location = new System.Drawing.Point(3, 40);
            this.seriesLabel.Name = "seriesLabel";
            this.seriesLabel.Size = new System.Drawing.Size(39, 13);
            this.seriesLabel.TabIndex = 4;
            this.seriesLabel.Text = "Series:";
            // 
            // seriesText
            // 
            this.seriesText.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.controlContainer.SetColumnSpan(this.seriesText, 2);
            this.seriesText.Location = new System.Drawing.Point(3, 56);
            this.seriesText.Name = "seriesText";
            this.seriesText.Size = new System.Drawing.Size(244, 20);
            this.seriesText.TabIndex = 5;
            this.seriesText.TextChanged += new System.EventHandler(this.Tag_Changed);
            // 
            // periodNameText
            // 
            this.periodNameText.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.periodNameText.Location = new System.Drawing.Point(28, 168);
            this.periodNameText.Name = "periodNameText";
            this.periodNameText.Size = new System.Drawing.Size(219, 20);
            this.periodNameText.TabIndex = 10;
            this.periodNameText.TextChanged += new System.EventHandler(this.Tag_Changed);
            // 
            // unitCheck
            // 
            this.unitCheck.AutoSize = true;
            this.controlContainer.SetColumnSpan(this.unitCheck, 2);
            this.unitCheck.Location = new System.Drawing.Point(3, 243);
            this.unitCheck.Name = "unitCheck";
            this.unitCheck.Size = new System.Drawing.Size(73, 17);
            this.unitCheck.TabIndex = 13;
            this.unitCheck.Text = "Show unit";
            this.unitCheck.UseVisualStyleBackColor = true;
            this.unitCheck.Click += new System.EventHandler(this.Tag_Changed);
            // 
            // periodIdRadio
            // 
            this.periodIdRadio.AutoSize = true;
            this.periodIdRadio.Location = new System.Drawing.Point(28, 95);
            this.periodIdRadio.Name = "periodIdRadio";
            this.periodIdRadio.Size = new System.Drawing.Size(37, 17);
            this.periodIdRadio.TabIndex = 7;
            this.periodIdRadio.TabStop = true;
            this.periodIdRadio.Text = "Id:";
            this.periodIdRadio.UseVisualStyleBackColor = true;
            this.periodIdRadio.CheckedChanged += new System.EventHandler(this.Radio_CheckedChanged);
            // 
            // cmbBoxAdvId (Styled Control)
            // 
            this.cmbBoxAdvId.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbBoxAdvId.Location = new System.Drawing.Point(28, 118);
            this.cmbBoxAdvId.Name = "cmbBoxAdvId";
            this.cmbBoxAdvId.Size = new System.Drawing.Size(219, 21);
            this.cmbBoxAdvId.TabIndex = 14;
            this.cmbBoxAdvId.SelectedIndexChanged += new System.EventHandler(this.Tag_Changed);
            this.cmbBoxAdvId.TextChanged += new System.EventHandler(this.Tag_Changed);
            // 
            // cmbBoxSource (Styled Control)
            // 
            this.cmbBoxSource.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.controlContainer.SetColumnSpan(this.cmbBoxSource, 2);
            this.cmbBoxSource.Location = new System.Drawing.Point(3, 16);
            this.cmbBoxSource.Name = "cmbBoxSource";
            this.cmbBoxSource.Size = new System.Drawing.Size(244, 21);
            this.cmbBoxSource.TabIndex = 15;
            this.cmbBoxSource.SelectedIndexChanged += new System.EventHandler(this.Tag_Changed);
            this.cmbBoxSource.TextChanged += new System.EventHandler(this.Tag_Changed);
            // 
            // ValueTagEditor
            // 
            this.AutoSize = true;
            this.Controls.Add(this.controlContainer);
            this.MinimumSize = new System.Drawing.Size(0, 300);
            this.Name = "ValueTagEditor";
            this.Size = new System.Drawing.Size(250, 300);
            this.controlContainer.ResumeLayout(false);
            this.controlContainer.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbBoxAdvId)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbBoxSource)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TableLayoutPanel controlContainer;
        private System.Windows.Forms.Label sourceLabel;
        private System.Windows.Forms.DateTimePicker periodDatePicker;
        private System.Windows.Forms.Label seriesLabel;
        private System.Windows.Forms.TextBox seriesText;
        private System.Windows.Forms.TextBox periodNameText;
        private System.Windows.Forms.Label periodLabel;
        private System.Windows.Forms.CheckBox unitCheck;
        private System.Windows.Forms.RadioButton periodIdRadio;
        private System.Windows.Forms.RadioButton periodNameRadio;
        private System.Windows.Forms.RadioButton periodDateRadio;
        private Syncfusion.Windows.Forms.Tools.ComboBoxAdv cmbBoxAdvId;
        private Syncfusion.Windows.Forms.Tools.ComboBoxAdv cmbBoxSource;
    }
}
