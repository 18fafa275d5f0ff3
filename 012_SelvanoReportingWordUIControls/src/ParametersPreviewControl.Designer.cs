namespace Selvano.Reporting.Word.UI.Controls
{
    partial class ParametersPreviewControl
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
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            this.gvParameters = new System.Windows.Forms.DataGridView();
            this.Id = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Name2 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Parameters = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.gvParameterValues = new System.Windows.Forms.DataGridView();
            this.lblDescription = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.gvParameters)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvParameterValues)).BeginInit();
            this.SuspendLayout();
            // 
            // gvParameters
            // 
            this.gvParameters.AllowUserToAddRows = false;
            this.gvParameters.AllowUserToDeleteRows = false;
            this.gvParameters.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.gvParameters.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gvParameters.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Id,
            this.Name2,
            this.Parameters});
            this.gvParameters.Location = new System.Drawing.Point(4, 37);
            this.gvParameters.MultiSelect = false;
            this.gvParameters.Name = "gvParameters";
            this.gvParameters.ReadOnly = true;
            this.gvParameters.RowHeadersWidth = 21;
            this.gvParameters.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.gvParameters.Size = new System.Drawing.Size(393, 238);
            this.gvParameters.TabIndex = 0;
            this.gvParameters.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.GvParameters_CellClick);
            // 
            // Id
            // 
            this.Id.DataPropertyName = "Id";
            this.Id.HeaderText = "Id";
            this.Id.Name = "Id";
            this.Id.ReadOnly = true;
            this.Id.Visible = false;
            // 
            // Name2
            // 
            this.Name2.HeaderText = "Name";
            this.Name2.Name = "Name2";
            this.Name2.ReadOnly = true;
            // 
            // Parameters
            // 
            this.Parameters.DataPropertyName = "Values";
            this.Parameters.HeaderText = "Value(s)";
            this.Parameters.Name = "Parameters";
            this.Parameters.ReadOnly = true;
            // 
            // gvParameterValues
            // 
            this.gvParameterValues.AllowUserToAddRows = false;
            this.gvParameterValues.AllowUserToDeleteRows = false;
            this.gvParameterValues.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.gvParameterValues.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gvParameterValues.Location = new System.Drawing.Point(4, 315);
            this.gvParameterValues.MultiSelect = false;
            this.gvParameterValues.Name = "gvParameterValues";
            this.gvParameterValues.ReadOnly = true;
            this.gvParameterValues.RowHeadersVisible = false;
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.Color.White;
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.Color.Black;
            this.gvParameterValues.RowsDefaultCellStyle = dataGridViewCellStyle1;
            this.gvParameterValues.ShowEditingIcon = false;
            this.gvParameterValues.Size = new System.Drawing.Size(393, 351);
            this.gvParameterValues.TabIndex = 1;
            this.gvParameterValues.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.GvParameterValues_CellClick);
            this.gvParameterValues.CellPainting += new System.Windows.Forms.DataGridViewCellPaintingEventHandler(this.GvParameterValues_CellPainting);
            this.gvParameterValues.SortCompare += new System.Windows.Forms.DataGridViewSortCompareEventHandler(this.gvParameterValues_SortCompare);
            // 
            // lblDescription
            // 
            this.lblDescription.AutoSize = true;
            this.lblDescription.Location = new System.Drawing.Point(4, 296);
            this.lblDescription.Name = "lblDescription";
            this.lblDescription.Size = new System.Drawing.Size(0, 13);
            this.lblDescription.TabIndex = 2;
            // 
            // ParametersPreviewControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.AutoScrollMinSize = new System.Drawing.Size(0, 200);
            this.Controls.Add(this.lblDescription);
            this.Controls.Add(this.gvParameterValues);
            this.Controls.Add(this.gvParameters);
            this.MinimumSize = new System.Drawing.Size(420, 0);
            this.Name = "ParametersPreviewControl";
            this.Size = new System.Drawing.Size(422, 709);
            ((System.ComponentModel.ISupportInitialize)(this.gvParameters)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvParameterValues)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.DataGridView gvParameters;
        private System.Windows.Forms.DataGridView gvParameterValues;
        private System.Windows.Forms.Label lblDescription;
        private System.Windows.Forms.DataGridViewTextBoxColumn Id;
        private System.Windows.Forms.DataGridViewTextBoxColumn Name2;
        private System.Windows.Forms.DataGridViewTextBoxColumn Parameters;

    }
}
