using System;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Tools.Ribbon;
using Ninject.Core;
using Selvano.Reporting.Word.AddIn.Properties;
using Selvano.Reporting.Word.BusinessLogic;
using Selvano.Reporting.Word.Generation.Report;
using Selvano.Reporting.Word.UI.Controls;
using Selvano.Reporting.Word.UI.Controls.Controllers;
using Application = Microsoft.Office.Interop.Word.Application;
using Document = Microsoft.Office.Interop.Word.Document;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;

namespace Selvano.Reporting.Word.AddIn
{
	public class SelvanoReportingRibbon : RibbonBase
	{
		private System.ComponentModel.IContainer components = null;

		internal RibbonTab selvanoDataTags;
		internal RibbonGroup settingsGroup;
		internal RibbonButton configButton;
		internal RibbonButton defaultsButton;
		internal RibbonGroup designGroup;
		internal RibbonButton propertiesButton;
		internal RibbonGallery insertGraphGallery;
		internal RibbonButton flowchartButton;
		internal RibbonButton scoreCardButton;
		internal RibbonButton strategyMapButton;
		internal RibbonButton measureGraphButton;
		internal RibbonGallery tablesGallery;
		internal RibbonButton valuesTableButton;
		internal RibbonButton subMeasuresTableButton;
		internal RibbonButton actionsTableButton;
		internal RibbonGallery loopsGallery;
		internal RibbonButton scoreCardsLoopButton;
		internal RibbonButton scoreCardElementsLoopButton;
		internal RibbonButton processLevelsLoopButton;
		internal RibbonButton scoreCardPeriodsLoopButton;
		internal RibbonButton selectedObjectsLoopButton;
		internal RibbonButton quickStylesButton;
		internal RibbonButton addTagButton;
		internal RibbonButton btnAddParameter;
		internal RibbonButton editTagsButton;
		internal RibbonGroup parametersGroup;
		internal RibbonButton btnConfigureParameters;
		internal RibbonGroup previewGroup;
		internal RibbonButton previewButton;
		internal RibbonButton toggleTagsVisibilityButton;
		internal RibbonGroup publishGroup;
		internal RibbonButton publishButton;
		internal RibbonButton emailButton;
		private SaveFileDialog reportFileNameDialog;

		public SelvanoReportingRibbon()
			: base(Globals.Factory.GetRibbonFactory())
		{
			InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.selvanoDataTags = this.Factory.CreateRibbonTab();
			this.settingsGroup = this.Factory.CreateRibbonGroup();
			this.configButton = this.Factory.CreateRibbonButton();
			this.defaultsButton = this.Factory.CreateRibbonButton();
			this.designGroup = this.Factory.CreateRibbonGroup();
			this.propertiesButton = this.Factory.CreateRibbonButton();
			this.insertGraphGallery = this.Factory.CreateRibbonGallery();
			this.flowchartButton = this.Factory.CreateRibbonButton();
			this.scoreCardButton = this.Factory.CreateRibbonButton();
			this.strategyMapButton = this.Factory.CreateRibbonButton();
			this.measureGraphButton = this.Factory.CreateRibbonButton();
			this.tablesGallery = this.Factory.CreateRibbonGallery();
			this.valuesTableButton = this.Factory.CreateRibbonButton();
			this.subMeasuresTableButton = this.Factory.CreateRibbonButton();
			this.actionsTableButton = this.Factory.CreateRibbonButton();
			this.loopsGallery = this.Factory.CreateRibbonGallery();
			this.scoreCardsLoopButton = this.Factory.CreateRibbonButton();
			this.scoreCardElementsLoopButton = this.Factory.CreateRibbonButton();
			this.processLevelsLoopButton = this.Factory.CreateRibbonButton();
			this.scoreCardPeriodsLoopButton = this.Factory.CreateRibbonButton();
			this.selectedObjectsLoopButton = this.Factory.CreateRibbonButton();
			this.quickStylesButton = this.Factory.CreateRibbonButton();
			this.addTagButton = this.Factory.CreateRibbonButton();
			this.btnAddParameter = this.Factory.CreateRibbonButton();
			this.editTagsButton = this.Factory.CreateRibbonButton();
			this.parametersGroup = this.Factory.CreateRibbonGroup();
			this.btnConfigureParameters = this.Factory.CreateRibbonButton();
			this.previewGroup = this.Factory.CreateRibbonGroup();
			this.previewButton = this.Factory.CreateRibbonButton();
			this.toggleTagsVisibilityButton = this.Factory.CreateRibbonButton();
			this.publishGroup = this.Factory.CreateRibbonGroup();
			this.publishButton = this.Factory.CreateRibbonButton();
			this.emailButton = this.Factory.CreateRibbonButton();
			this.reportFileNameDialog = new SaveFileDialog();
			this.selvanoDataTags.SuspendLayout();
			this.settingsGroup.SuspendLayout();
			this.designGroup.SuspendLayout();
			this.parametersGroup.SuspendLayout();
			this.previewGroup.SuspendLayout();
			this.publishGroup.SuspendLayout();
			this.SuspendLayout();
			// 
			// selvanoDataTags
			// 
			this.selvanoDataTags.Groups.Add(this.settingsGroup);
			this.selvanoDataTags.Groups.Add(this.designGroup);
			this.selvanoDataTags.Groups.Add(this.parametersGroup);
			this.selvanoDataTags.Groups.Add(this.previewGroup);
			this.selvanoDataTags.Groups.Add(this.publishGroup);
			this.selvanoDataTags.Label = "SELVANO";
			this.selvanoDataTags.Name = "selvanoDataTags";
			// 
			// settingsGroup
			// 
			this.settingsGroup.Items.Add(this.configButton);
			this.settingsGroup.Items.Add(this.defaultsButton);
			this.settingsGroup.Label = "Settings";
			this.settingsGroup.Name = "settingsGroup";
			// 
			// configButton
			// 
			this.configButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
			this.configButton.Image = Resources.server_connection_32;
			this.configButton.Label = "Server Connection";
			this.configButton.Name = "configButton";
			this.configButton.OfficeImageId = "ServerConnection";
			this.configButton.ShowImage = true;
			this.configButton.Click += new RibbonControlEventHandler(this.ConfigButton_Click);
			// 
			// defaultsButton
			// 
			this.defaultsButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
			this.defaultsButton.Enabled = false;
			this.defaultsButton.Image = Resources.reporting_defaults_32;
			this.defaultsButton.Label = "Reporting Defaults";
			this.defaultsButton.Name = "defaultsButton";
			this.defaultsButton.OfficeImageId = "HappyFace";
			this.defaultsButton.ShowImage = true;
			this.defaultsButton.Visible = false;
			// 
			// designGroup
			// 
			this.designGroup.Items.Add(this.propertiesButton);
			this.designGroup.Items.Add(this.insertGraphGallery);
			this.designGroup.Items.Add(this.tablesGallery);
			this.designGroup.Items.Add(this.loopsGallery);
			this.designGroup.Items.Add(this.quickStylesButton);
			this.designGroup.Items.Add(this.addTagButton);
			this.designGroup.Items.Add(this.btnAddParameter);
			this.designGroup.Items.Add(this.editTagsButton);
			this.designGroup.Label = "Design Report";
			this.designGroup.Name = "designGroup";
			// 
			// propertiesButton
			// 
			this.propertiesButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
			this.propertiesButton.Image = Resources.insert_field_32;
			this.propertiesButton.Label = "Insert Field";
			this.propertiesButton.Name = "propertiesButton";
			this.propertiesButton.OfficeImageId = "PropertyInsert";
			this.propertiesButton.ShowImage = true;
			this.propertiesButton.Click += new RibbonControlEventHandler(this.PropertyButton_Click);
			// 
			// insertGraphGallery
			// 
			this.insertGraphGallery.Buttons.Add(this.flowchartButton);
			this.insertGraphGallery.Buttons.Add(this.scoreCardButton);
			this.insertGraphGallery.Buttons.Add(this.strategyMapButton);
			this.insertGraphGallery.Buttons.Add(this.measureGraphButton);
			this.insertGraphGallery.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
			this.insertGraphGallery.Enabled = false;
			this.insertGraphGallery.Image = Resources.insert_graph_32;
			this.insertGraphGallery.Label = "Insert Graph";
			this.insertGraphGallery.Name = "insertGraphGallery";
			this.insertGraphGallery.OfficeImageId = "HappyFace";
			this.insertGraphGallery.ShowImage = true;
			this.insertGraphGallery.Visible = false;
			// 
			// flowchartButton
			// 
			this.flowchartButton.Label = "Process Map";
			this.flowchartButton.Name = "flowchartButton";
			// 
			// scoreCardButton
			// 
			this.scoreCardButton.Label = "Scorecard";
			this.scoreCardButton.Name = "scoreCardButton";
			// 
			// strategyMapButton
			// 
			this.strategyMapButton.Label = "Dashboard";
			this.strategyMapButton.Name = "strategyMapButton";
			// 
			// measureGraphButton
			// 
			this.measureGraphButton.Label = "Measure Graph";
			this.measureGraphButton.Name = "measureGraphButton";
			// 
			// tablesGallery
			// 
			this.tablesGallery.Buttons.Add(this.valuesTableButton);
			this.tablesGallery.Buttons.Add(this.subMeasuresTableButton);
			this.tablesGallery.Buttons.Add(this.actionsTableButton);
			this.tablesGallery.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
			this.tablesGallery.Enabled = false;
			this.tablesGallery.Image = Resources.insert_table_32;
			this.tablesGallery.Label = "Insert Table";
			this.tablesGallery.Name = "tablesGallery";
			this.tablesGallery.OfficeImageId = "HappyFace";
			this.tablesGallery.ShowImage = true;
			this.tablesGallery.Visible = false;
			// 
			// valuesTableButton
			// 
			this.valuesTableButton.Label = "Values";
			this.valuesTableButton.Name = "valuesTableButton";
			// 
			// subMeasuresTableButton
			// 
			this.subMeasuresTableButton.Label = "Subelements";
			this.subMeasuresTableButton.Name = "subMeasuresTableButton";
			// 
			// actionsTableButton
			// 
			this.actionsTableButton.Label = "Actions";
			this.actionsTableButton.Name = "actionsTableButton";
			// 
			// loopsGallery
			// 
			this.loopsGallery.Buttons.Add(this.scoreCardsLoopButton);
			this.loopsGallery.Buttons.Add(this.scoreCardElementsLoopButton);
			this.loopsGallery.Buttons.Add(this.processLevelsLoopButton);
			this.loopsGallery.Buttons.Add(this.scoreCardPeriodsLoopButton);
			this.loopsGallery.Buttons.Add(this.selectedObjectsLoopButton);
			this.loopsGallery.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
			this.loopsGallery.Image = Resources.insert_loop_32;
			this.loopsGallery.Label = "Insert Loop";
			this.loopsGallery.Name = "loopsGallery";
			this.loopsGallery.OfficeImageId = "Recurrence";
			this.loopsGallery.ShowImage = true;
			this.loopsGallery.ButtonClick += new RibbonControlEventHandler(this.RepeatTagButton_Click);
			// 
			// scoreCardsLoopButton
			// 
			this.scoreCardsLoopButton.Label = "Scorecards";
			this.scoreCardsLoopButton.Name = "scoreCardsLoopButton";
			// 
			// scoreCardElementsLoopButton
			// 
			this.scoreCardElementsLoopButton.Label = "Measures";
			this.scoreCardElementsLoopButton.Name = "scoreCardElementsLoopButton";
			// 
			// processLevelsLoopButton
			// 
			this.processLevelsLoopButton.Label = "Process Levels";
			this.processLevelsLoopButton.Name = "processLevelsLoopButton";
			// 
			// scoreCardPeriodsLoopButton
			// 
			this.scoreCardPeriodsLoopButton.Label = "Periods";
			this.scoreCardPeriodsLoopButton.Name = "scoreCardPeriodsLoopButton";
			// 
			// selectedObjectsLoopButton
			// 
			this.selectedObjectsLoopButton.Label = "Selected Objects";
			this.selectedObjectsLoopButton.Name = "selectedObjectsLoopButton";
			// 
			// quickStylesButton
			// 
			this.quickStylesButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
			this.quickStylesButton.Enabled = false;
			this.quickStylesButton.Label = "Quick Styles";
			this.quickStylesButton.Name = "quickStylesButton";
			this.quickStylesButton.OfficeImageId = "TextStylesGallery";
			this.quickStylesButton.ShowImage = true;
			this.quickStylesButton.Visible = false;
			// 
			// addTagButton
			// 
			this.addTagButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
			this.addTagButton.Image = Resources.add_custom_tag_32;
			this.addTagButton.Label = "Insert Custom Tag";
			this.addTagButton.Name = "addTagButton";
			this.addTagButton.OfficeImageId = "HappyFace";
			this.addTagButton.ShowImage = true;
			this.addTagButton.Click += new RibbonControlEventHandler(this.AddTagButton_Click);
			// 
			// btnAddParameter
			// 
			this.btnAddParameter.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
			this.btnAddParameter.Image = Resources.add_parameter;
			this.btnAddParameter.Label = "Add Parameter";
			this.btnAddParameter.Name = "btnAddParameter";
			this.btnAddParameter.OfficeImageId = "ServerConnection";
			this.btnAddParameter.ShowImage = true;
			this.btnAddParameter.Click += new RibbonControlEventHandler(this.BtnAddParameter_Click);
			// 
			// editTagsButton
			// 
			this.editTagsButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
			this.editTagsButton.Image = Resources.edit_tags_32;
			this.editTagsButton.Label = "Edit Tag";
			this.editTagsButton.Name = "editTagsButton";
			this.editTagsButton.OfficeImageId = "HappyFace";
			this.editTagsButton.ShowImage = true;
			this.editTagsButton.Click += new RibbonControlEventHandler(this.EditTagsButton_Click);
			// 
			// parametersGroup
			// 
			this.parametersGroup.Items.Add(this.btnConfigureParameters);
			this.parametersGroup.Label = "Parameters";
			this.parametersGroup.Name = "parametersGroup";
			// 
			// btnConfigureParameters
			// 
			this.btnConfigureParameters.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
			this.btnConfigureParameters.Image = Resources.configure_parameters;
			this.btnConfigureParameters.Label = "Configure Parameters";
			this.btnConfigureParameters.Name = "btnConfigureParameters";
			this.btnConfigureParameters.OfficeImageId = "HappyFace";
			this.btnConfigureParameters.ShowImage = true;
			this.btnConfigureParameters.Click += new RibbonControlEventHandler(this.BtnConfigureParameters_Click);
			// 
			// previewGroup
			// 
			this.previewGroup.Items.Add(this.previewButton);
			this.previewGroup.Items.Add(this.toggleTagsVisibilityButton);
			this.previewGroup.Label = "Preview Report";
			this.previewGroup.Name = "previewGroup";
			// 
			// previewButton
			// 
			this.previewButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
			this.previewButton.Image = Resources.preview_32;
			this.previewButton.Label = "Preview";
			this.previewButton.Name = "previewButton";
			this.previewButton.OfficeImageId = "ResultsPaneStartFindAndReplace";
			this.previewButton.ShowImage = true;
			this.previewButton.Click += new RibbonControlEventHandler(this.PreviewButton_Click);
			// 
			// toggleTagsVisibilityButton
			// 
			this.toggleTagsVisibilityButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
			this.toggleTagsVisibilityButton.Enabled = false;
			this.toggleTagsVisibilityButton.Image = Resources.show_hide_tags_32;
			this.toggleTagsVisibilityButton.Label = "Show Tags";
			this.toggleTagsVisibilityButton.Name = "toggleTagsVisibilityButton";
			this.toggleTagsVisibilityButton.ShowImage = true;
			this.toggleTagsVisibilityButton.Visible = false;
			// 
			// publishGroup
			// 
			this.publishGroup.Items.Add(this.publishButton);
			this.publishGroup.Items.Add(this.emailButton);
			this.publishGroup.Label = "Finish";
			this.publishGroup.Name = "publishGroup";
			// 
			// publishButton
			// 
			this.publishButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
			this.publishButton.Image = Resources.publish_32;
			this.publishButton.Label = "Publish";
			this.publishButton.Name = "publishButton";
			this.publishButton.OfficeImageId = "ResultsPaneStartFindAndReplace";
			this.publishButton.ShowImage = true;
			this.publishButton.Click += new RibbonControlEventHandler(this.PublishButton_Click);
			// 
			// emailButton
			// 
			this.emailButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
			this.emailButton.Image = Resources.run_and_send_32;
			this.emailButton.Label = "Run and Send as E-mail";
			this.emailButton.Name = "emailButton";
			this.emailButton.OfficeImageId = "ResultsPaneStartFindAndReplace";
			this.emailButton.ShowImage = true;
			this.emailButton.Click += new RibbonControlEventHandler(this.EmailButton_Click);
			// 
			// reportFileNameDialog
			// 
			this.reportFileNameDialog.OverwritePrompt = false;
			this.reportFileNameDialog.Title = "Save Report As";
			// 
			// SelvanoReportingRibbon
			// 
			this.Name = "SelvanoReportingRibbon";
			this.RibbonType = "Microsoft.Word.Document";
			this.Tabs.Add(this.selvanoDataTags);
			this.selvanoDataTags.ResumeLayout(false);
			this.selvanoDataTags.PerformLayout();
			this.settingsGroup.ResumeLayout(false);
			this.settingsGroup.PerformLayout();
			this.designGroup.ResumeLayout(false);
			this.designGroup.PerformLayout();
			this.parametersGroup.ResumeLayout(false);
			this.parametersGroup.PerformLayout();
			this.previewGroup.ResumeLayout(false);
			this.previewGroup.PerformLayout();
			this.publishGroup.ResumeLayout(false);
			this.publishGroup.PerformLayout();
			this.ResumeLayout(false);
		}

		private void SELVANOReportingRibbonV10_Load(object sender, RibbonUIEventArgs e)
		{
		}

		private static Microsoft.Office.Tools.CustomTaskPane TogglePaneVisibility(TaskPaneTypes taskPaneType)
		{
			Microsoft.Office.Tools.CustomTaskPane taskPane;

			taskPane = Utilities.GetExistingTaskPane(taskPaneType, Globals.ThisAddIn.Application.ActiveWindow);

			if (taskPane == null) // New
			{
				taskPane = Utilities.CreateTaskPane(taskPaneType);
				taskPane.Visible = true;
				return taskPane;
			}
			if (taskPaneType != TaskPaneTypes.LoopTagPane) // Toggle existing. Special consideration for loop task pane.
			{
				taskPane.Visible = !taskPane.Visible;
				return null;
			}
			
			taskPane.Visible = true;
			return taskPane;
		}

		private bool TryGetReportFileName(ReportFormat format, out string reportName)
		{
			reportName = string.Empty;
			if (format == ReportFormat.Doc) // Old .doc format
			{
				reportFileNameDialog.Filter = @"Word 97-2003 Documents|*.doc";
				reportFileNameDialog.DefaultExt = "doc";
			}
			else // Default is .docx format.
			{
				reportFileNameDialog.Filter = @"Word Documents|*.docx";
				reportFileNameDialog.DefaultExt = "docx";
			}
			var win = new NativeWindow();
			// Assign the active window's handle to the NativeWindow.
			win.AssignHandle(Process.GetCurrentProcess().MainWindowHandle);
			try
			{
				var fileNameInvalid = true;
				while (fileNameInvalid)
				{
					if (reportFileNameDialog.ShowDialog(win) == DialogResult.OK)
					{
						reportName = reportFileNameDialog.FileName;
						try
						{
							var x = System.IO.File.Open(reportName, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write, System.IO.FileShare.None);
							x.Close();
							fileNameInvalid = false;
						}
						catch (System.IO.IOException)
						{
							if (MessageBox.Show(win,
									"Selected file is reserved and cannot be written. Please select another file.",
									"SELVANO Add-in for Microsoft Office",
									MessageBoxButtons.RetryCancel, MessageBoxIcon.Error,
									MessageBoxDefaultButton.Button1, 0) == DialogResult.Cancel)
							{
								return false;
							}
						}
					}
					else
					{
						return false;
					}
				}
			}
			finally
			{
				// Release the handle
				win.ReleaseHandle();
			}
			return true;
		}

		private void GenerateReport(bool includeTagsInReport, bool sendEmail)
		{
			var app = Globals.ThisAddIn.Application;
			Document doc = app.ActiveDocument;
			if (doc.Saved == false)
			{
				// We need saved template document to determine report file name. Forcing user to save it.
				try
				{
					doc.Save();
				}
				catch (System.Runtime.InteropServices.COMException x)
				{
					Globals.ThisAddIn.MainLogger.Warn(x, "Saving the document template failed or cancelled.");
					return;
				}
			}
			var win = new NativeWindow();
			// Assign the active window's handle to the NativeWindow.
			win.AssignHandle(Process.GetCurrentProcess().MainWindowHandle);
			try
			{
				var extPos = doc.Name.LastIndexOf(".");
				if (extPos < 0)
				{
					MessageBox.Show(win, "File format is not supported", "SELVANO Add-in for Microsoft Office", MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
				var ext = doc.Name.Substring(extPos);
				ReportFormat format;
				if (string.Equals(ext, ".doc", StringComparison.OrdinalIgnoreCase))
				{
					format = ReportFormat.Doc;
				}
				else if (string.Equals(ext, ".docx", StringComparison.OrdinalIgnoreCase) ||
						 string.Equals(ext, ".docm", StringComparison.OrdinalIgnoreCase))
				{
					format = ReportFormat.Docx;
				}
				else
				{
					MessageBox.Show(win, string.Format("File format '{0}' is not supported", ext), "SELVANO Add-in for Microsoft Office", MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
				var reportName = string.Empty;

				if (!includeTagsInReport && !TryGetReportFileName(format, out reportName))
				{
					return;
				}

				app.StatusBar = "Generating the report...";
				using (var reportGenerationForm = new ReportProcessDialog(format, doc.FullName, reportName, includeTagsInReport))
				{
					if (reportGenerationForm.ShowDialog(win) == DialogResult.OK)
					{
						var missing = System.Type.Missing;
						object fileName = reportGenerationForm.ReportFileName;
						object reference = includeTagsInReport;
						Document newDocument = Globals.ThisAddIn.Application.Documents.Open(
							ref fileName,
							ref missing, ref missing, ref reference, ref missing, ref missing, ref missing,
							ref missing, ref missing, ref missing, ref missing, ref missing, ref missing,
							ref missing, ref missing, ref missing
						);
						if (newDocument != null && sendEmail)
						{
							newDocument.SendMail();
						}
					}
				}
			}
			finally
			{
				app.StatusBar = string.Empty;
				// Release the handle
				win.ReleaseHandle();
			}
		}

		private void ConfigButton_Click(object sender, RibbonControlEventArgs e)
		{
			var win = new NativeWindow();

			try
			{
				var config = ((KernelBase)SingletonKernel.Instance).Get<IConfiguration>();
				var settingsForm = new ConnectionSettingsDialog(config);

				// Assign the active window's handle to the NativeWindow.
				win.AssignHandle(Process.GetCurrentProcess().MainWindowHandle);
				if (settingsForm.ShowDialog(win) != DialogResult.OK)
				{
					return;
				}
				config.Replace(settingsForm.Configuration);
				Settings.Default.DefaultWebServiceUrl = settingsForm.Configuration.ServerUrl.AbsoluteUri;
				Settings.Default.ProcessGuideUIActive = settingsForm.Configuration.IsActive(SelvanoProducts.ProcessGuide);
				Settings.Default.ScoreCardUIActive = settingsForm.Configuration.IsActive(SelvanoProducts.ScoreCard);
				Settings.Default.PortalUIActive = settingsForm.Configuration.IsActive(SelvanoProducts.Portal);
				Settings.Default.DefaultUserName = settingsForm.Configuration.UserName;
				Settings.Default.UseIwa = settingsForm.Configuration.UseIwa;
				Settings.Default.Save();

				// Check and inform user of invalid connection
				var serviceController = new ServiceController();
				serviceController.CheckServiceClientConnection();
			}
			catch (Exception ex)
			{
				Globals.ThisAddIn.MainLogger.Error(ex, ex.Message + " inner:" + ex.InnerException);
				throw;
			}
			finally
			{
				// Release the handle
				win.ReleaseHandle();
			}
		}

		private void AddTagButton_Click(object sender, RibbonControlEventArgs e)
		{
			TogglePaneVisibility(TaskPaneTypes.TagEditorPaneForAdding);
		}

		private void EditTagsButton_Click(object sender, RibbonControlEventArgs e)
		{
			TogglePaneVisibility(TaskPaneTypes.TagEditorPaneForEditing);
		}

		private void PreviewButton_Click(object sender, RibbonControlEventArgs e)
		{
			GenerateReport(true, false);
		}

		private void PublishButton_Click(object sender, RibbonControlEventArgs e)
		{
			GenerateReport(false, false);
		}

		private void PropertyButton_Click(object sender, RibbonControlEventArgs e)
		{
			TogglePaneVisibility(TaskPaneTypes.PropertySearchPane);
		}


		private void RepeatTagButton_Click(object sender, RibbonControlEventArgs e)
		{
			Microsoft.Office.Tools.CustomTaskPane taskPane = TogglePaneVisibility(TaskPaneTypes.LoopTagPane);

			// Special handling to copy the gallery button click to the user selectable loop button:
			var repTagCtrl = taskPane?.Control as RepeatTagControl;
			if (repTagCtrl == null)
			{
				return;
			}

			if (sender == processLevelsLoopButton)
			{
				repTagCtrl.SelectLoopType(LoopTypeRootSelection.ProcessLevel);
			}
			else if (sender == scoreCardsLoopButton)
			{
				repTagCtrl.SelectLoopType(LoopTypeRootSelection.ScoreCard);
			}
			else if (sender == scoreCardElementsLoopButton)
			{
				repTagCtrl.SelectLoopType(LoopTypeRootSelection.ScoreCardElement);
			}
			else if (sender == scoreCardPeriodsLoopButton)
			{
				repTagCtrl.SelectLoopType(LoopTypeRootSelection.ScoreCardPeriodLevel);
			}
			else if (sender == selectedObjectsLoopButton)
			{
				repTagCtrl.SelectLoopType(LoopTypeRootSelection.SelectedObjects);
			}
		}

		private void EmailButton_Click(object sender, RibbonControlEventArgs e)
		{
			GenerateReport(false, true);
		}

		private void BtnAddParameter_Click(object sender, RibbonControlEventArgs e)
		{
			TogglePaneVisibility(TaskPaneTypes.ParameterPaneForAdding);
		}

		private void BtnConfigureParameters_Click(object sender, RibbonControlEventArgs e)
		{
			TogglePaneVisibility(TaskPaneTypes.ParameterConfigurationPane);
		}
	}
}
