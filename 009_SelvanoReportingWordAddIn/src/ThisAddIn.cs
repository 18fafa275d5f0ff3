/*
 * Startup and shutdown handlers are attached here. Startup builds the configuration, the kernel,
 * the logger and the UI style, in that order, and shutdown disposes the kernel. The kernel must
 * exist before MainLogger or any report work is used.
 */
using System;
using Ninject.Core.Logging;
using Selvano.Reporting.Word.AddIn.Properties;
using Selvano.Reporting.Word.BusinessLogic;
using Selvano.Reporting.Word.Generation.Logging;
using Selvano.Reporting.Word.UI.Controls.Controllers;

namespace Selvano.Reporting.Word.AddIn
{
    /// <summary>
    /// The add-in Word loads: sets up the kernel from the saved settings when Word starts it.
    /// </summary>
    public partial class ThisAddIn
    {
        /// <summary>
        /// Gets the add-in's own logger.
        /// </summary>
        internal ILogger MainLogger { get; private set; }

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            var configuration = new Configuration(new UserExceptionHandler());
            // With no saved service address, Configure is skipped. The kernel is still built,
            // using an unconfigured configuration.
            if (!string.IsNullOrEmpty(Settings.Default.DefaultWebServiceUrl))
            {
                configuration.Configure(Settings.Default.DefaultWebServiceUrl, Settings.Default.DefaultUserName, Settings.Default.UseIwa,
                    Settings.Default.ProcessGuideUIActive, Settings.Default.ScoreCardUIActive, Settings.Default.PortalUIActive);
            }

            // MainLogger can only be set after Initialize, because the logger factory comes from
            // the kernel.
            SingletonKernel.Initialize(new TraceSourceLoggerModule("WordAddIn.log", "Logs"), new AddInModule(configuration));
            MainLogger = SingletonKernel.Instance.Components.Get<ILoggerFactory>().GetLogger(typeof(ThisAddIn));

            UIController.SetOfficeStyle(OfficeStyle.Office2007);
            UIController.SetActualTheme(Utilities.ColorTheme);
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            SingletonKernel.Instance.Dispose();
        }

        private void InternalStartup()
        {
            // InternalStartup runs from FinishInitialization before OnStartup, so both handlers
            // are attached before Startup is raised.
            Startup += ThisAddIn_Startup;
            Shutdown += ThisAddIn_Shutdown;
        }
    }
}
