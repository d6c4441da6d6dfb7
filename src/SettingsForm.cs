/*
 * Dialog that edits the update server address and the proxy settings that the HTTP downloader
 * reads. The constructor fills the controls from the updater's current server path and the saved
 * Settings.Default values. OK first rewrites the server in the updater's client manifest file, and
 * only then copies the controls back into the settings and saves them. If that rewrite throws an
 * UpdateException, the message is shown and nothing is saved. Cancel closes through the button's
 * DialogResult without touching anything.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using ApplicationUpdater.Properties;

namespace ApplicationUpdater
{
    internal class SettingsForm : Form
    {
        private Updater updater;

        private IContainer components = null;
        private Label labelServer;
        private TextBox textBoxServer;
        private CheckBox checkBoxUseProxy;
        private CheckBox checkBoxUseDefaultProxy;
        private Label labelProxyHost;
        private TextBox textBoxProxyHost;
        private Label labelProxyPort;
        private NumericUpDown numericProxyPort;
        private CheckBox checkBoxUseDefaultCredentials;
        private Label labelProxyUserId;
        private TextBox textBoxProxyUserId;
        private Label labelProxyPassword;
        private TextBox textBoxProxyPassword;
        private Button buttonOK;
        private Button buttonCancel;

        public SettingsForm(Updater updater)
        {
            this.InitializeComponent();
            this.updater = updater;

            Settings settings = Settings.Default;
            // The server address comes from the updater, not from Settings, because OK writes it
            // back into the client manifest file.
            this.textBoxServer.Text = this.updater.GetServerPath();
            this.checkBoxUseProxy.Checked = settings.UseProxy;
            this.checkBoxUseDefaultProxy.Checked = settings.UseDefaultProxy;
            this.textBoxProxyHost.Text = settings.ProxyHost;
            // NumericUpDown.Value throws when the value exceeds Maximum. InitializeComponent
            // raises Maximum to ushort.MaxValue before this line, so any saved port fits.
            this.numericProxyPort.Value = settings.ProxyPort;
            this.checkBoxUseDefaultCredentials.Checked = settings.UseDefaulCredentials;
            this.textBoxProxyUserId.Text = settings.ProxyUserId;
            this.textBoxProxyPassword.Text = settings.ProxyPassword;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            try
            {
                // This runs before any setting is written, so a rejected address leaves both the
                // manifest change and the proxy settings unsaved.
                Helper.ChangeServer(this.updater.UpdateFilePath, this.textBoxServer.Text);
            }
            catch (UpdateException ex)
            {
                // The dialog stays open, so the address can be corrected or the dialog cancelled.
                MessageBox.Show(ex.Message, string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Settings settings = Settings.Default;
            settings.UseProxy = this.checkBoxUseProxy.Checked;
            settings.UseDefaultProxy = this.checkBoxUseDefaultProxy.Checked;
            settings.ProxyHost = this.textBoxProxyHost.Text;
            // Maximum is ushort.MaxValue, so the cast cannot exceed the ushort range at the top.
            settings.ProxyPort = (ushort)this.numericProxyPort.Value;
            settings.UseDefaulCredentials = this.checkBoxUseDefaultCredentials.Checked;
            settings.ProxyUserId = this.textBoxProxyUserId.Text;
            settings.ProxyPassword = this.textBoxProxyPassword.Text;
            // Save persists the values so that later runs and HttpDownloader, which reads
            // Settings.Default, see them.
            settings.Save();

            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(SettingsForm));
            this.labelServer = new Label();
            this.textBoxServer = new TextBox();
            this.checkBoxUseProxy = new CheckBox();
            this.checkBoxUseDefaultProxy = new CheckBox();
            this.labelProxyHost = new Label();
            this.textBoxProxyHost = new TextBox();
            this.labelProxyPort = new Label();
            this.numericProxyPort = new NumericUpDown();
            this.checkBoxUseDefaultCredentials = new CheckBox();
            this.labelProxyUserId = new Label();
            this.textBoxProxyUserId = new TextBox();
            this.labelProxyPassword = new Label();
            this.textBoxProxyPassword = new TextBox();
            this.buttonOK = new Button();
            this.buttonCancel = new Button();
            ((ISupportInitialize)this.numericProxyPort).BeginInit();
            this.SuspendLayout();

            // labelServer
            resources.ApplyResources(this.labelServer, "labelServer");
            this.labelServer.Name = "labelServer";

            // textBoxServer
            resources.ApplyResources(this.textBoxServer, "textBoxServer");
            this.textBoxServer.Name = "textBoxServer";

            // checkBoxUseProxy
            resources.ApplyResources(this.checkBoxUseProxy, "checkBoxUseProxy");
            this.checkBoxUseProxy.Name = "checkBoxUseProxy";

            // checkBoxUseDefaultProxy
            resources.ApplyResources(this.checkBoxUseDefaultProxy, "checkBoxUseDefaultProxy");
            this.checkBoxUseDefaultProxy.Name = "checkBoxUseDefaultProxy";

            // labelProxyHost
            resources.ApplyResources(this.labelProxyHost, "labelProxyHost");
            this.labelProxyHost.Name = "labelProxyHost";

            // textBoxProxyHost
            resources.ApplyResources(this.textBoxProxyHost, "textBoxProxyHost");
            this.textBoxProxyHost.Name = "textBoxProxyHost";

            // labelProxyPort
            resources.ApplyResources(this.labelProxyPort, "labelProxyPort");
            this.labelProxyPort.Name = "labelProxyPort";

            // numericProxyPort
            resources.ApplyResources(this.numericProxyPort, "numericProxyPort");
            this.numericProxyPort.Maximum = ushort.MaxValue;
            this.numericProxyPort.Name = "numericProxyPort";

            // checkBoxUseDefaultCredentials
            resources.ApplyResources(this.checkBoxUseDefaultCredentials, "checkBoxUseDefaultCredentials");
            this.checkBoxUseDefaultCredentials.Name = "checkBoxUseDefaultCredentials";

            // labelProxyUserId
            resources.ApplyResources(this.labelProxyUserId, "labelProxyUserId");
            this.labelProxyUserId.Name = "labelProxyUserId";

            // textBoxProxyUserId
            resources.ApplyResources(this.textBoxProxyUserId, "textBoxProxyUserId");
            this.textBoxProxyUserId.Name = "textBoxProxyUserId";

            // labelProxyPassword
            resources.ApplyResources(this.labelProxyPassword, "labelProxyPassword");
            this.labelProxyPassword.Name = "labelProxyPassword";

            // textBoxProxyPassword
            resources.ApplyResources(this.textBoxProxyPassword, "textBoxProxyPassword");
            this.textBoxProxyPassword.Name = "textBoxProxyPassword";
            this.textBoxProxyPassword.UseSystemPasswordChar = true;

            // buttonOK
            resources.ApplyResources(this.buttonOK, "buttonOK");
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Click += new EventHandler(this.buttonOK_Click);

            // buttonCancel
            resources.ApplyResources(this.buttonCancel, "buttonCancel");
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.Name = "buttonCancel";

            // SettingsForm
            this.AcceptButton = this.buttonOK;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.textBoxProxyPassword);
            this.Controls.Add(this.labelProxyPassword);
            this.Controls.Add(this.textBoxProxyUserId);
            this.Controls.Add(this.labelProxyUserId);
            this.Controls.Add(this.checkBoxUseDefaultCredentials);
            this.Controls.Add(this.numericProxyPort);
            this.Controls.Add(this.labelProxyPort);
            this.Controls.Add(this.textBoxProxyHost);
            this.Controls.Add(this.labelProxyHost);
            this.Controls.Add(this.checkBoxUseDefaultProxy);
            this.Controls.Add(this.checkBoxUseProxy);
            this.Controls.Add(this.textBoxServer);
            this.Controls.Add(this.labelServer);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SettingsForm";
            this.ShowInTaskbar = false;
            ((ISupportInitialize)this.numericProxyPort).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
