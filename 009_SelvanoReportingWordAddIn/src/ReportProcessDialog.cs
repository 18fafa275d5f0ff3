/*
 * A modal dialog runs report generation on a BackgroundWorker, shows its progress on two bars, and
 * then closes itself with a DialogResult for the caller to read. The constructor wires the events.
 * Only the Shown handler starts the worker, so the work begins once the window exists. The
 * generator is resolved from the kernel on the worker thread and gets this dialog as its listener.
 * It reports progress through ProcessUpdated and can see IsCancelPending. Completion sets
 * ReportFileName and DialogResult.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Ninject.Core.Parameters;
using Selvano.Reporting.Word.BusinessLogic;
using Selvano.Reporting.Word.Generation.Report;

namespace Selvano.Reporting.Word.AddIn
{
    /// <summary>
    /// Generates a report from the template in the background and shows its progress; OK when the report file is written.
    /// </summary>
    internal class ReportProcessDialog : Form, IReportProcessListener
    {
        private readonly ReportFormat format;
        private readonly string templateFileName;
        private readonly string reportFileName;
        private readonly bool includeTags;
        private readonly BackgroundWorker worker = new BackgroundWorker();
        private readonly ProgressBar completeProgress = new ProgressBar { Dock = DockStyle.Top, Height = 20 };
        private readonly ProgressBar loopProgress = new ProgressBar { Dock = DockStyle.Top, Height = 20 };
        private readonly Button cancelButton = new Button { Text = "Cancel", Dock = DockStyle.Bottom };

        public ReportProcessDialog(ReportFormat format, string templateFileName, string reportFileName, bool includeTags)
        {
            this.format = format;
            this.templateFileName = templateFileName;
            this.reportFileName = reportFileName;
            this.includeTags = includeTags;

            Text = "Generating the report...";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(360, 90);
            MinimizeBox = false;
            MaximizeBox = false;
            Controls.Add(cancelButton);
            // Docked controls are placed in reverse order of adding. The label added last
            // therefore sits at the very top, with completeProgress below it, then loopProgress,
            // and the button at the bottom.
            Controls.Add(loopProgress);
            Controls.Add(completeProgress);
            Controls.Add(new Label { Text = templateFileName, Dock = DockStyle.Top, AutoEllipsis = true });

            // Cancel only sets a flag and leaves the dialog open. The flag changes the result to
            // Cancel only once the worker has finished.
            cancelButton.Click += (s, e) => IsCancelPending = true;
            worker.DoWork += Worker_DoWork;
            worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
            // Starting from Shown makes sure the window handle exists before ProcessUpdated calls
            // BeginInvoke on it.
            Shown += (s, e) => worker.RunWorkerAsync();
        }

        /// <summary>
        /// Gets the file the report was written to.
        /// </summary>
        public string ReportFileName { get; private set; }

        public bool IsCancelPending { get; private set; }

        public void ProcessUpdated(ReportGenerationStatus status)
        {
            // This is called from the worker thread. BeginInvoke queues the bar updates on the UI
            // thread and returns without waiting, so generation is not held up.
            BeginInvoke((Action)(() =>
            {
                SetProgress(completeProgress, status.CompleteProcessStatus, status.CompleteProcessMaximum);
                SetProgress(loopProgress, status.CurrentLoopStatus, status.CurrentLoopMaximum);
            }));
        }

        private static void SetProgress(ProgressBar bar, int value, int maximum)
        {
            // Setting Value outside 0..Maximum throws, so Maximum is kept at least 1 and the value
            // is clamped into that range. Example: status 7 with maximum 0 gives Maximum 1 and
            // Value 1, and status -3 gives Value 0.
            bar.Maximum = Math.Max(maximum, 1);
            bar.Value = Math.Min(Math.Max(value, 0), bar.Maximum);
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The format is passed to the kernel as a context variable when the generator is
            // resolved.
            var generator = SingletonKernel.Instance.Get<IReportGenerator>(With.Parameters.ContextVariable(SingletonKernel.ContextVariableReportFormat, format));
            generator.ProcessListener = this;
            // An exception thrown here does not escape. BackgroundWorker hands it to
            // RunWorkerCompleted as e.Error.
            e.Result = generator.GenerateReport(templateFileName, reportFileName, includeTags, format);
        }

        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A failure is logged and shown to the user. Abort then closes the dialog with
            // ReportFileName left unset.
            if (e.Error != null)
            {
                Globals.ThisAddIn.MainLogger.Error(e.Error, "Report generation failed.");
                MessageBox.Show(this, e.Error.Message, "SELVANO Add-in for Microsoft Office", MessageBoxButtons.OK, MessageBoxIcon.Error);
                DialogResult = DialogResult.Abort;
                return;
            }

            ReportFileName = (string)e.Result;
            // A cancelled run still stores whatever result the generator returned. Setting
            // DialogResult closes the modal dialog.
            DialogResult = IsCancelPending ? DialogResult.Cancel : DialogResult.OK;
        }
    }
}
