/*
 * Lets the user edit the web service connection settings. The constructor copies an existing
 * IConfiguration into the controls. The URL box's Validating handler stops focus leaving it until
 * the text is an absolute, well-formed http or https URL. When the dialog closes with OK, the
 * FormClosed handler builds a new Configuration from the controls and exposes it through the
 * Configuration property. While the IWA box is checked, the user name and password boxes are
 * disabled.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using Selvano.Reporting.Word.BusinessLogic;

#pragma warning disable SF0003 // Missing resource for translatable string.
namespace Selvano.Reporting.Word.UI.Controls
{
    public partial class ConnectionSettingsDialog : Form
    {
        public ConnectionSettingsDialog(IConfiguration currentConfiguration)
        {
            this.InitializeComponent();

            if (currentConfiguration.ServerUrl != null)
                this.serverUrlText.Text = currentConfiguration.ServerUrl.ToString();

            this.userNameText.Text = currentConfiguration.UserName;
            this.passwordText.Text = currentConfiguration.Password;
            this.useIwaCheck.Checked = currentConfiguration.UseIwa;
            // The credential boxes start disabled under IWA, the same rule the CheckedChanged
            // handler applies later.
            this.userNameText.Enabled = !currentConfiguration.UseIwa;
            this.passwordText.Enabled = !currentConfiguration.UseIwa;

            this.versionLabel.Text = "v. " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Starts null and is set only by the FormClosed handler, after an OK close.
        /// </summary>
        public IConfiguration Configuration { get; private set; }

        private void ConnetionSettingsDlg_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Closing through Cancel, the close box or any other result leaves Configuration
            // unset.
            if (this.DialogResult != DialogResult.OK)
                return;

            this.Configuration = new Configuration(null)
            {
                ServerUrl = new Uri(this.serverUrlText.Text),
                UseIwa = this.useIwaCheck.Checked,
                UserName = this.userNameText.Text,
                Password = this.passwordText.Text
            };
        }

        /// <summary>
        /// Setting e.Cancel keeps focus in the URL box. The Cancel button has CausesValidation off,
        /// so the dialog can still be dismissed while the URL is bad.
        /// </summary>
        private void ServerUrlText_Validating(object sender, CancelEventArgs e)
        {
            string url = this.serverUrlText.Text;
            Control control = (Control)sender;

            if (string.IsNullOrEmpty(url))
            {
                e.Cancel = true;
                this.urlErrorProvider.SetError(control, "URL cannot be empty.");
            }
            else
            {
                Uri uri = null;

                try
                {
                    uri = new Uri(url, UriKind.Absolute);
                }
                catch (UriFormatException uriEx)
                {
                    e.Cancel = true;
                    this.urlErrorProvider.SetError(control, "Incorrect URL format. " + uriEx.Message);
                }

                if (uri != null)
                {
                    // A URL that parses but is not well formed as typed is rejected before the
                    // scheme check.
                    if (!uri.IsWellFormedOriginalString())
                    {
                        e.Cancel = true;
                        this.urlErrorProvider.SetError(control, "Please enter correct HTTP or HTTPS URL.");
                    }
                    else if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                    {
                        // Example: an ftp URL parses and is well formed, but its scheme is "ftp",
                        // so it ends up here.
                        e.Cancel = true;
                        this.urlErrorProvider.SetError(control, "URL has to start with http:// or https://.");
                    }
                }
            }

            // The error icon is cleared only when none of the checks above set e.Cancel.
            if (!e.Cancel)
                this.urlErrorProvider.SetError(control, string.Empty);
        }

        private void UseIwaCheck_CheckedChanged(object sender, EventArgs e)
        {
            this.userNameText.Enabled = !this.useIwaCheck.Checked;
            this.passwordText.Enabled = !this.useIwaCheck.Checked;
        }
    }
}
#pragma warning restore SF0003 // Missing resource for translatable string.
