using System.Windows.Forms;

namespace Selvano.Reporting.Word.UI.Controls
{
    partial class ConnectionSettingsDialog
    {
        private System.ComponentModel.IContainer components = null;

        private Button cancelButton;
        private Button saveButton;
        private Label serverUrlLabel;
        private TextBox serverUrlText;
        private Label userNameLabel;
        private TextBox userNameText;
        private Label passwordLabel;
        private TextBox passwordText;
        private CheckBox useIwaCheck;
        private GroupBox userCredentialsBox;
        private ErrorProvider urlErrorProvider;
        private Label versionLabel;
        
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
                this.components.Dispose();
            base.Dispose(disposing);
        }
        
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.cancelButton = new Button();
            this.saveButton = new Button();
            this.serverUrlLabel = new Label();
            this.serverUrlText = new TextBox();
            this.userNameLabel = new Label();
            this.userNameText = new TextBox();
            this.passwordLabel = new Label();
            this.passwordText = new TextBox();
            this.useIwaCheck = new CheckBox();
            this.userCredentialsBox = new GroupBox();
            this.urlErrorProvider = new ErrorProvider(this.components);
            this.versionLabel = new Label();
            this.userCredentialsBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.urlErrorProvider)).BeginInit();
            this.SuspendLayout();
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.cancelButton.AutoSize = true;
            this.cancelButton.CausesValidation = false;
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(302, 166);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 6;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // saveButton
            // 
            this.saveButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.saveButton.AutoSize = true;
            this.saveButton.DialogResult = DialogResult.OK;
            this.saveButton.Location = new System.Drawing.Point(221, 166);
            this.saveButton.Name = "saveButton";
            this.saveButton.Size = new System.Drawing.Size(75, 23);
            this.saveButton.TabIndex = 5;
            this.saveButton.Text = "Save";
            this.saveButton.UseVisualStyleBackColor = true;
            // 
            // serverUrlLabel
            // 
            this.serverUrlLabel.AutoSize = true;
            this.serverUrlLabel.Location = new System.Drawing.Point(9, 9);
            this.serverUrlLabel.Name = "serverUrlLabel";
            this.serverUrlLabel.Size = new System.Drawing.Size(118, 13);
            this.serverUrlLabel.TabIndex = 2;
            this.serverUrlLabel.Text = "SELVANO web service URL:";
            // 
            // serverUrlText
            // 
            this.serverUrlText.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.serverUrlText.Location = new System.Drawing.Point(12, 27);
            this.serverUrlText.Name = "serverUrlText";
            this.serverUrlText.Size = new System.Drawing.Size(363, 20);
            this.serverUrlText.TabIndex = 0;
            this.serverUrlText.Text = "http://";
            this.serverUrlText.Validating += this.ServerUrlText_Validating;
            // 
            // userNameLabel
            // 
            this.userNameLabel.AutoSize = true;
            this.userNameLabel.Location = new System.Drawing.Point(6, 49);
            this.userNameLabel.Name = "userNameLabel";
            this.userNameLabel.Size = new System.Drawing.Size(61, 13);
            this.userNameLabel.TabIndex = 4;
            this.userNameLabel.Text = "User name:";
            // 
            // userNameText
            // 
            this.userNameText.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.userNameText.Location = new System.Drawing.Point(84, 46);
            this.userNameText.Name = "userNameText";
            this.userNameText.Size = new System.Drawing.Size(273, 20);
            this.userNameText.TabIndex = 3;
            // 
            // passwordLabel
            // 
            this.passwordLabel.AutoSize = true;
            this.passwordLabel.Location = new System.Drawing.Point(6, 76);
            this.passwordLabel.Name = "passwordLabel";
            this.passwordLabel.Size = new System.Drawing.Size(56, 13);
            this.passwordLabel.TabIndex = 6;
            this.passwordLabel.Text = "Password:";
            // 
            // passwordText
            // 
            this.passwordText.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.passwordText.Location = new System.Drawing.Point(84, 73);
            this.passwordText.Name = "passwordText";
            this.passwordText.Size = new System.Drawing.Size(273, 20);
            this.passwordText.TabIndex = 4;
            this.passwordText.UseSystemPasswordChar = true;
            // 
            // useIwaCheck
            // 
            this.useIwaCheck.AutoSize = true;
            this.useIwaCheck.Location = new System.Drawing.Point(6, 20);
            this.useIwaCheck.Name = "useIwaCheck";
            this.useIwaCheck.Size = new System.Drawing.Size(242, 17);
            this.useIwaCheck.TabIndex = 1;
            this.useIwaCheck.Text = "Use integrated Windows authentication (IWA)";
            this.useIwaCheck.UseVisualStyleBackColor = true;
            this.useIwaCheck.CheckedChanged += this.UseIwaCheck_CheckedChanged;
            // 
            // urlErrorProvider
            //
            this.urlErrorProvider.ContainerControl = this;
            // 
            // userCredentialsBox
            // 
            this.userCredentialsBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.userCredentialsBox.AutoSize = true;
            this.userCredentialsBox.Controls.Add(this.userNameText);
            this.userCredentialsBox.Controls.Add(this.passwordText);
            this.userCredentialsBox.Controls.Add(this.useIwaCheck);
            this.userCredentialsBox.Controls.Add(this.passwordLabel);
            this.userCredentialsBox.Controls.Add(this.userNameLabel);
            this.userCredentialsBox.Location = new System.Drawing.Point(12, 54);
            this.userCredentialsBox.Name = "userCredentialsBox";
            this.userCredentialsBox.Size = new System.Drawing.Size(363, 112);
            this.userCredentialsBox.TabIndex = 2;
            this.userCredentialsBox.TabStop = false;
            this.userCredentialsBox.Text = "User Credentials";
            // 
            // versionLabel
            // 
            this.versionLabel.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
            this.versionLabel.AutoSize = true;
            this.versionLabel.Location = new System.Drawing.Point(12, 171);
            this.versionLabel.Name = "versionLabel";
            this.versionLabel.Size = new System.Drawing.Size(91, 13);
            this.versionLabel.TabIndex = 7;
            this.versionLabel.Text = "<version number>";
            // 
            // ConnectionSettingsDialog
            // 
            this.AcceptButton = this.saveButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(389, 201);
            this.Controls.Add(versionLabel);
            this.Controls.Add(this.userCredentialsBox);
            this.Controls.Add(this.serverUrlText);
            this.Controls.Add(this.serverUrlLabel);
            this.Controls.Add(this.saveButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(300, 200);
            this.Name = "ConnectionSettingsDialog";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "SELVANO Web Service Connection Settings";

            this.FormClosed += this.ConnetionSettingsDlg_FormClosed;
            this.userCredentialsBox.ResumeLayout(false);
            this.userCredentialsBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.urlErrorProvider)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
