/*
 * Edits one property tag as two text values: a source, chosen from a combo box of parameter names
 * in braces or typed freely, and a property name. The parameter constructor fills the combo and,
 * for a property tag, preloads both fields from it. GenerateTags appends a new tag and UpdateTag
 * rewrites an existing one, both only when both fields are filled. Any text or selection change in
 * either field raises TagEdited.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Selvano.Reporting.Word.BusinessLogic.Search;
using Selvano.Reporting.Word.BusinessLogic.Tag;
using Selvano.Reporting.Word.UI.Controls.Controllers;
using Syncfusion.Windows.Forms;
using Syncfusion.Windows.Forms.Tools;

namespace Selvano.Reporting.Word.UI.Controls
{
	public class PropertyTagEditor : UserControl, ITagWritingControl
	{
		private readonly List<string> parameters;

		public PropertyTagEditor()
		{
			InitializeComponent();

			// The combo box takes its style and Office 2007 color theme from UIController's
			// current settings.
			VisualStyle visualStyle = UIController.CurrentVisualStyle;
			Office2007Theme officeTheme = UIController.CurrentOfficeColorTheme;

			cmbBoxSource.Style = visualStyle;
			cmbBoxSource.Office2007ColorTheme = officeTheme;
		}

		public PropertyTagEditor( ITag tag, IEnumerable<SearchResultObject> parameters )
			: this()
		{
			// Each parameter is offered as its name in braces, so one named Site appears as
			// {Site}.
			this.parameters = parameters.Select( p => "{" + p.Name + "}" ).ToList();
			// A null or non-property tag leaves the source empty and the property name blank.
			if ( tag == null || tag.TagType != TagType.Property ) {
				Common.SetComboBoxControlParametersText( cmbBoxSource, this.parameters, string.Empty );
				return;
			}
			Common.SetComboBoxControlParametersText( cmbBoxSource, this.parameters, tag.GetParameterValue( TagDefinitionOptionType.FullId ) );
			propertyNameText.Text = tag.GetParameterValue( TagDefinitionOptionType.PropertyName );
		}

		#region ITagWritingControl Members

		public event EventHandler TagEdited;

		public void GenerateTags( ITagWriter tagWriter )
		{
			// Nothing is written where the writer reports the location as not writable, or when
			// either field is empty; the new tag gets "[Property]" as filler text.
			if ( !tagWriter.CurrentLocationWritable ||
			     string.IsNullOrEmpty( cmbBoxSource.Text ) ||
			     string.IsNullOrEmpty( propertyNameText.Text ) ) {
				return;
			}

			tagWriter.AppendProperty( cmbBoxSource.Text, propertyNameText.Text, "[Property]" );
		}

		public void UpdateTag( int tagIndex, ITagWriter tagWriter )
		{
			// Unlike GenerateTags, no writability check is made before rewriting the tag at
			// tagIndex.
			if ( string.IsNullOrEmpty( cmbBoxSource.Text ) ||
			     string.IsNullOrEmpty( propertyNameText.Text ) ) {
				return;
			}

			tagWriter.RewritePropertyDefinition( tagIndex, cmbBoxSource.Text, propertyNameText.Text );
		}

		#endregion

		protected virtual void OnTagEdited( EventArgs e )
		{
			if ( TagEdited != null ) {
				TagEdited( this, e );
			}
		}

		private void Tag_Changed( object sender, EventArgs e )
		{
			OnTagEdited( e );
		}

		#region Component Designer generated code

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.TableLayoutPanel rootLayoutPanel;
		private System.Windows.Forms.Label fullIdLabel;
		private System.Windows.Forms.Label propertyLabel;
		private System.Windows.Forms.TextBox propertyNameText;
		private ComboBoxAdv cmbBoxSource;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose( bool disposing )
		{
			if ( disposing && ( components != null ) ) {
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.rootLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
			this.fullIdLabel = new System.Windows.Forms.Label();
			this.propertyLabel = new System.Windows.Forms.Label();
			this.propertyNameText = new System.Windows.Forms.TextBox();
			this.cmbBoxSource = new Syncfusion.Windows.Forms.Tools.ComboBoxAdv();
			this.rootLayoutPanel.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.cmbBoxSource)).BeginInit();
			this.SuspendLayout();
			// 
			// rootLayoutPanel
			// 
			this.rootLayoutPanel.AutoSize = true;
			this.rootLayoutPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.rootLayoutPanel.ColumnCount = 1;
			this.rootLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.rootLayoutPanel.Controls.Add(this.fullIdLabel, 0, 0);
			this.rootLayoutPanel.Controls.Add(this.propertyLabel, 0, 2);
			this.rootLayoutPanel.Controls.Add(this.propertyNameText, 0, 3);
			this.rootLayoutPanel.Controls.Add(this.cmbBoxSource, 0, 1);
			this.rootLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.rootLayoutPanel.Location = new System.Drawing.Point(0, 0);
			this.rootLayoutPanel.MinimumSize = new System.Drawing.Size(100, 50);
			this.rootLayoutPanel.Name = "rootLayoutPanel";
			this.rootLayoutPanel.RowCount = 4;
			this.rootLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.rootLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.rootLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.rootLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.rootLayoutPanel.Size = new System.Drawing.Size(250, 80);
			this.rootLayoutPanel.TabIndex = 0;
			// 
			// fullIdLabel
			// 
			this.fullIdLabel.AutoSize = true;
			this.fullIdLabel.Location = new System.Drawing.Point(3, 0);
			this.fullIdLabel.Name = "fullIdLabel";
			this.fullIdLabel.Size = new System.Drawing.Size(44, 13);
			this.fullIdLabel.TabIndex = 0;
			this.fullIdLabel.Text = "Source:";
			// 
			// propertyLabel
			// 
			this.propertyLabel.AutoSize = true;
			this.propertyLabel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.propertyLabel.Location = new System.Drawing.Point(3, 40);
			this.propertyLabel.Name = "propertyLabel";
			this.propertyLabel.Size = new System.Drawing.Size(244, 13);
			this.propertyLabel.TabIndex = 2;
			this.propertyLabel.Text = "Field Name:";
			// 
			// propertyNameText
			// 
			this.propertyNameText.Dock = System.Windows.Forms.DockStyle.Fill;
			this.propertyNameText.Location = new System.Drawing.Point(3, 56);
			this.propertyNameText.Name = "propertyNameText";
			this.propertyNameText.Size = new System.Drawing.Size(244, 20);
			this.propertyNameText.TabIndex = 5;
			this.propertyNameText.TextChanged += new System.EventHandler(this.Tag_Changed);
			// 
			// cmbBoxSource
			// 
			this.cmbBoxSource.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
									| System.Windows.Forms.AnchorStyles.Right)));
			this.cmbBoxSource.BeforeTouchSize = new System.Drawing.Size(244, 21);
			this.cmbBoxSource.Location = new System.Drawing.Point(3, 16);
			this.cmbBoxSource.Name = "cmbBoxSource";
			this.cmbBoxSource.Size = new System.Drawing.Size(244, 21);
			this.cmbBoxSource.TabIndex = 6;
			this.cmbBoxSource.SelectedIndexChanged += new System.EventHandler(this.Tag_Changed);
			this.cmbBoxSource.TextChanged += new System.EventHandler(this.Tag_Changed);
			// 
			// PropertyTagEditor
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoSize = true;
			this.Controls.Add(this.rootLayoutPanel);
			this.MinimumSize = new System.Drawing.Size(150, 75);
			this.Name = "PropertyTagEditor";
			this.Size = new System.Drawing.Size(250, 80);
			this.rootLayoutPanel.ResumeLayout(false);
			this.rootLayoutPanel.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.cmbBoxSource)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		#endregion
	}
}
