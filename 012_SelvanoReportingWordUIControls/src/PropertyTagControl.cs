/*
 * Lets the user pick objects and check properties of them, then writes one tag per object and
 * checked property through an ITagWriter. An ObjectPickerController built from the reader pushes
 * the selectable properties into the checked list through an event. Insert dispatches each
 * descriptor, by its tag type, to one of four writer methods. Only the writer-and-reader
 * constructor sets the writer, the controller and the dispatch map that insertion needs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using Selvano.Reporting.Word.BusinessLogic.Search;
using Selvano.Reporting.Word.BusinessLogic.Tag;
using Selvano.Reporting.Word.UI.Controls.Controllers;

namespace Selvano.Reporting.Word.UI.Controls
{
	public class PropertyTagControl : UserControl
	{
		#region Fields

		private readonly ITagWriter tagWriter;
		/// <summary>
		/// Maps each of the four handled tag types to the method that writes that tag; not every
		/// handler uses all three arguments.
		/// </summary>
		private readonly IDictionary<TagType, Action<TypePropertyDescriptor, string, string>> tagGeneratorActionMap;

		#endregion

		#region Constructors

		public PropertyTagControl()
		{
			InitializeComponent();
		}

		public PropertyTagControl( ITagWriter writer, ITagReader reader )
			: this()
		{
			tagWriter = writer;
			objectPicker.ViewController = new ObjectPickerController( reader );
			objectPicker.ViewController.SelectablePropertiesChanged += ViewController_SelectablePropertiesChanged;
			insertButton.Enabled = false;
			tagGeneratorActionMap = new Dictionary<TagType, Action<TypePropertyDescriptor, string, string>>( 4 ) {
				{ TagType.Property, InsertPropertyTag },
				{ TagType.Graph, InsertGraphTag },
				{ TagType.Table, InsertTableTag },
				{ TagType.Value, InsertValueTag }
			};
		}

		#endregion

		#region Event Handlers

		/// <summary>
		/// Rebinds the list inside BeginUpdate/EndUpdate so it redraws once; clearing DataSource
		/// first forces a rebind even when the same collection comes back, and each item shows its
		/// DisplayName.
		/// </summary>
		void ViewController_SelectablePropertiesChanged( object sender, PropertyListChangedEventArgs eventArgs )
		{
			propertiesList.BeginUpdate();
			try {
				propertiesList.DataSource = null;
				propertiesList.DataSource = eventArgs.Properties;
				propertiesList.DisplayMember = "DisplayName";
			} finally {
				propertiesList.EndUpdate();
			}
		}

		private void InsertButton_Click( object sender, EventArgs e )
		{
			// Writes tags object by object: for two objects and checked properties A and B the
			// order is A1, B1, A2, B2, each followed by a separator. Items that are not
			// TypePropertyDescriptor are skipped, and a tag type missing from the map makes the
			// indexer throw KeyNotFoundException.
			foreach ( SearchResultObject flattenedSearchResultObject in objectPicker.SelectedObjects ) {
				foreach ( object item in propertiesList.CheckedItems ) {
					var propertyDescriptor = item as TypePropertyDescriptor;
					if ( propertyDescriptor != null ) {
						string fillerText = string.Format( CultureInfo.CurrentCulture, "[Property: {0}]",
							propertyDescriptor.DisplayName );
						Action<TypePropertyDescriptor, string, string> action = tagGeneratorActionMap[ propertyDescriptor.PropertyTagType ];
						if ( action != null ) {
							action( propertyDescriptor, flattenedSearchResultObject.ObjectId, fillerText );
							tagWriter.AppendSeparator();
						}
					}
				}
			}
		}

		/// <summary>
		/// ItemCheck fires before the state changes, so CheckedItems still counts the item being
		/// unchecked: unchecking one of two sees 2 and keeps the button enabled, unchecking the
		/// last sees 1 and disables it.
		/// </summary>
		private void PropertiesList_ItemCheck( object sender, ItemCheckEventArgs e )
		{
			if ( e.NewValue != CheckState.Unchecked ) {
				insertButton.Enabled = true;
				return;
			}
			insertButton.Enabled = propertiesList.CheckedItems.Count > 1;
		}

		#endregion

		/// <summary>
		/// Five-year tables span the first day of the current month a year back to the last day of
		/// this month, so a date in March gives 1 March last year to 31 March this year; other
		/// types leave both dates null.
		/// </summary>
		private void InsertTableTag( TypePropertyDescriptor propertyDescriptor, string objectId, string fillerText )
		{
			DateTime? startDate = null;
			DateTime? endDate = null;
			if ( propertyDescriptor.TableType == TableType.FiveYear ) {
				DateTime date = DateTime.Now.Date;
				startDate = new DateTime( date.Year - 1, date.Month, 1 );
				endDate = new DateTime( date.Year, date.Month, 1 ).AddMonths( 1 ).AddDays( -1 );
			}

			var properties = new TableProperties {
				StartDate = startDate,
				EndDate = endDate,
				Captions = string.Empty,
				ColumnProperties = string.Empty,
				TableType = propertyDescriptor.TableType,
				TableRootId = objectId,
				VisibleSeriesSymbols = string.Empty
			};
			tagWriter.AppendTable( properties, fillerText );
		}

		private void InsertGraphTag( TypePropertyDescriptor propertyDescriptor, string objectId, string fillerText )
		{
			// Graph tags carry only the object id and graph type; the filler text is not used.
			tagWriter.AppendGraph( objectId, propertyDescriptor.GraphType, string.Empty, string.Empty, string.Empty, string.Empty, null );
		}

		private void InsertPropertyTag( TypePropertyDescriptor propertyDescriptor, string objectId, string fillerText )
		{
			tagWriter.AppendProperty( objectId, propertyDescriptor.PropertyName, fillerText );
		}

		private void InsertValueTag( TypePropertyDescriptor propertyDescriptor, string objectId, string fillerText )
		{
			// Value tags carry only the object id and filler text; the descriptor is not used.
			tagWriter.AppendValue( objectId, string.Empty, string.Empty, string.Empty, null, false, fillerText );
		}

		#region Designer-generated code

		private System.ComponentModel.IContainer components = null;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose( bool disposing )
		{
			if ( disposing && components != null ) {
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
			this.searchControlContainer = new System.Windows.Forms.TableLayoutPanel();
			this.insertButton = new System.Windows.Forms.Button();
			this.propertiesList = new System.Windows.Forms.CheckedListBox();
			this.propertiesLabel = new System.Windows.Forms.Label();
			this.objectPicker = new Selvano.Reporting.Word.UI.Controls.ObjectPickerView();
			this.searchControlContainer.SuspendLayout();
			this.SuspendLayout();
			// 
			// searchControlContainer
			// 
			this.searchControlContainer.ColumnCount = 1;
			this.searchControlContainer.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.searchControlContainer.Controls.Add(this.insertButton, 0, 3);
			this.searchControlContainer.Controls.Add(this.propertiesList, 0, 2);
			this.searchControlContainer.Controls.Add(this.propertiesLabel, 0, 1);
			this.searchControlContainer.Controls.Add(this.objectPicker, 0, 0);
			this.searchControlContainer.Dock = System.Windows.Forms.DockStyle.Fill;
			this.searchControlContainer.Location = new System.Drawing.Point(0, 0);
			this.searchControlContainer.Name = "searchControlContainer";
			this.searchControlContainer.RowCount = 4;
			this.searchControlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 66.66666F));
			this.searchControlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.searchControlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
			this.searchControlContainer.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.searchControlContainer.Size = new System.Drawing.Size(269, 650);
			this.searchControlContainer.TabIndex = 0;
			// 
			// insertButton
			// 
			this.insertButton.Location = new System.Drawing.Point(3, 623);
			this.insertButton.Name = "insertButton";
			this.insertButton.Size = new System.Drawing.Size(95, 23);
			this.insertButton.TabIndex = 8;
			this.insertButton.Text = "Insert";
			this.insertButton.UseVisualStyleBackColor = true;
			this.insertButton.Click += new System.EventHandler(this.InsertButton_Click);
			// 
			// propertiesList
			// 
			this.propertiesList.Anchor = (System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right);
			this.propertiesList.CheckOnClick = true;
			this.propertiesList.FormattingEnabled = true;
			this.propertiesList.Location = new System.Drawing.Point(3, 421);
			this.propertiesList.MinimumSize = new System.Drawing.Size(4, 100);
			this.propertiesList.Name = "propertiesList";
			this.propertiesList.Size = new System.Drawing.Size(263, 184);
			this.propertiesList.TabIndex = 7;
			this.propertiesList.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.PropertiesList_ItemCheck);
			// 
			// propertiesLabel
			// 
			this.propertiesLabel.AutoSize = true;
			this.propertiesLabel.Location = new System.Drawing.Point(3, 405);
			this.propertiesLabel.Name = "propertiesLabel";
			this.propertiesLabel.Size = new System.Drawing.Size(83, 13);
			this.propertiesLabel.TabIndex = 6;
			this.propertiesLabel.Text = "Fields Available:";
			// 
			// objectPicker
			// 
			this.objectPicker.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
			this.objectPicker.AutoSize = true;
			this.objectPicker.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.objectPicker.Location = new System.Drawing.Point(0, 0);
			this.objectPicker.Margin = new System.Windows.Forms.Padding(0);
			this.objectPicker.MinimumSize = new System.Drawing.Size(244, 0);
			this.objectPicker.Name = "objectPicker";
			this.objectPicker.Size = new System.Drawing.Size(269, 405);
			this.objectPicker.TabIndex = 9;
			this.objectPicker.ViewController = null;
			// 
			// PropertyTagControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoScroll = true;
			this.AutoScrollMinSize = new System.Drawing.Size(0, 650);
			this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.Controls.Add(this.searchControlContainer);
			this.MinimumSize = new System.Drawing.Size(254, 0);
			this.Name = "PropertyTagControl";
			this.Size = new System.Drawing.Size(269, 549);
			this.searchControlContainer.ResumeLayout(false);
			this.searchControlContainer.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion

		private ObjectPickerView objectPicker;
		#endregion

		private System.Windows.Forms.TableLayoutPanel searchControlContainer;
		private System.Windows.Forms.Label propertiesLabel;
		private System.Windows.Forms.CheckedListBox propertiesList;
		private System.Windows.Forms.Button insertButton;
	}
}
