using System.Windows.Forms;

namespace Selvano.Reporting.Word.UI.Controls
{
    partial class CustomLoopEditor
    {
        private System.ComponentModel.IContainer components = null;
        private TableLayoutPanel rootLayoutPanel;
        private Label queryLabel;
        private TextBox queryText;
        private TextBox sortOrderText;
        private Label sortLabel;
        
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
                this.components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.rootLayoutPanel = new TableLayoutPanel();
            this.sortOrderText = new TextBox();
            this.sortLabel = new Label();
            this.queryLabel = new Label();
            this.queryText = new TextBox();
            this.rootLayoutPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // rootLayoutPanel
            // 
            this.rootLayoutPanel.ColumnCount = 1;
            this.rootLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            this.rootLayoutPanel.Controls.Add(this.sortOrderText, 0, 3);
            this.rootLayoutPanel.Controls.Add(this.sortLabel, 0, 2);
            this.rootLayoutPanel.Controls.Add(this.queryLabel, 0, 0);
            this.rootLayoutPanel.Controls.Add(this.queryText, 0, 1);
            this.rootLayoutPanel.Dock = DockStyle.Fill;
            this.rootLayoutPanel.Location = new System.Drawing.Point(0, 0);
            this.rootLayoutPanel.MinimumSize = new System.Drawing.Size(0, 190);
            this.rootLayoutPanel.Name = "rootLayoutPanel";
            this.rootLayoutPanel.RowCount = 4;
            this.rootLayoutPanel.RowStyles.Add(new RowStyle());
            this.rootLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            this.rootLayoutPanel.RowStyles.Add(new RowStyle());
            this.rootLayoutPanel.RowStyles.Add(new RowStyle());
            this.rootLayoutPanel.Size = new System.Drawing.Size(245, 220);
            this.rootLayoutPanel.TabIndex = 0;
            // 
            // sortOrderText
            // 
            this.sortOrderText.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.sortOrderText.Location = new System.Drawing.Point(0, 197);
            this.sortOrderText.Margin = new Padding(0, 3, 0, 3);
            this.sortOrderText.Name = "sortOrderText";
            this.sortOrderText.Size = new System.Drawing.Size(245, 20);
            this.sortOrderText.TabIndex = 8;
            this.sortOrderText.TextChanged += this.Tag_Changed;
            // 
            // sortLabel
            // 
            this.sortLabel.AutoSize = true;
            this.sortLabel.Location = new System.Drawing.Point(0, 181);
            this.sortLabel.Margin = new Padding(0, 0, 3, 0);
            this.sortLabel.Name = "sortLabel";
            this.sortLabel.Size = new System.Drawing.Size(58, 13);
            this.sortLabel.TabIndex = 7;
            this.sortLabel.Text = "Sort Order:";
            // 
            // queryLabel
            // 
            this.queryLabel.AutoSize = true;
            this.queryLabel.Dock = DockStyle.Fill;
            this.queryLabel.Location = new System.Drawing.Point(0, 0);
            this.queryLabel.Margin = new Padding(0, 0, 3, 0);
            this.queryLabel.Name = "queryLabel";
            this.queryLabel.Size = new System.Drawing.Size(242, 13);
            this.queryLabel.TabIndex = 0;
            this.queryLabel.Text = "Query:";
            // 
            // queryText
            // 
            this.queryText.Dock = DockStyle.Fill;
            this.queryText.Location = new System.Drawing.Point(0, 16);
            this.queryText.Margin = new Padding(0, 3, 0, 3);
            this.queryText.Multiline = true;
            this.queryText.Name = "queryText";
            this.queryText.Size = new System.Drawing.Size(245, 162);
            this.queryText.TabIndex = 4;
            this.queryText.TextChanged += this.Tag_Changed;
            // 
            // CustomLoopEditor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.Controls.Add(this.rootLayoutPanel);
            this.Name = "CustomLoopEditor";
            this.MinimumSize = new System.Drawing.Size(0, 200);
            this.Size = new System.Drawing.Size(245, 220);
            this.rootLayoutPanel.ResumeLayout(false);
            this.rootLayoutPanel.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
