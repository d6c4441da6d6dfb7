/*
 * Shows a borderless splash window that runs an update on a BackgroundWorker and reflects its
 * progress. The Updater raises step and download events on the worker thread, and each handler
 * marshals back to the UI thread with Invoke to change a status label image or the progress bar.
 * When the worker finishes, the buttons are enabled and, unless the update failed, a five-second
 * countdown starts that launches the program and closes the form. Clicking the form background,
 * opening settings or pressing the run button stops that countdown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using ApplicationUpdater.Resources;

namespace ApplicationUpdater
{
    internal class AppUpdaterForm : Form
    {
        /// <summary>
        /// Created in the constructor; its events are raised from the worker thread, and the same
        /// instance is passed to the settings dialog.
        /// </summary>
        private Updater updater;
        /// <summary>
        /// Written on the worker thread in DoWork and read on the UI thread only after the worker
        /// has completed.
        /// </summary>
        private UpdateResult _result;
        /// <summary>
        /// Seconds left in the launch countdown, shown in labelTimer.
        /// </summary>
        private int timerCount = 0;
        /// <summary>
        /// Maps the step names sent in NewEventArgs.EventName to the label whose image shows that
        /// step's state.
        /// </summary>
        private Dictionary<string, Label> eventLabels;

        private IContainer components;
        private Label labelCheckingVersions;
        private Label labelUpdatingProgram;
        private Label labelUpdateCompleted;
        private BackgroundWorker backgroundWorker;
        private System.Windows.Forms.Timer timer;
        private PictureBox pictureBox1;
        private PictureBox buttonClose;
        private CustomProgressBar progressBar;
        private CustomButton buttonSettings;
        private CustomButton buttonRunProgram;
        private Label labelCheckingVersionsProgress;
        private Label labelUpdatingProgramProgress;
        private Label labelUpdateCompletedProgress;
        private Label labelTimer;

        public AppUpdaterForm(string updateFilePath)
        {
            this.InitializeComponent();
            this.updater = new Updater(updateFilePath);

            this.eventLabels = new Dictionary<string, Label>();
            this.eventLabels.Add("VERSIONCHECK", this.labelCheckingVersions);
            this.eventLabels.Add("UPDATINGPROGRAM", this.labelUpdatingProgram);
            this.eventLabels.Add("UPDATECOMPLETED", this.labelUpdateCompleted);

            this.updater.FileDownloadEnd += new EventHandler<FileDownloadEndEventArgs>(this.updater_FileDownloadEnd);
            this.updater.FileDownloading += new EventHandler<FileDownloadingEventArgs>(this.updater_FileDownloading);
            this.updater.FileDownloadStart += new EventHandler<FileDownloadStartEventArgs>(this.updater_FileDownloadStart);
            this.updater.NewEvent += new EventHandler<NewEventArgs>(this.updater_NewEvent);

            // The buttons stay disabled until RunWorkerCompleted, so nothing can launch, close or
            // open settings while the update is running.
            this.buttonRunProgram.Enabled = false;
            this.buttonSettings.Enabled = false;
            this.buttonClose.Enabled = false;
        }

        private void updater_NewEvent(object sender, NewEventArgs e)
        {
            this.Invoke(new MethodInvoker(delegate
            {
                // EventName must be one of the three keys added in the constructor, because the
                // dictionary indexer throws for any other name.
                Label l = this.eventLabels[e.EventName];

                if (l != null)
                {
                    switch (e.Result)
                    {
                        case EventState.Unknown:
                            l.Image = Pictures.Questionmark;
                            break;

                        case EventState.OK:
                            l.Image = Pictures.Checkmark;
                            break;

                        case EventState.Failed:
                            l.Image = Pictures.Error;
                            break;

                        case EventState.Working:
                            l.Image = Pictures.Loading;
                            break;
                    }

                    // Processes pending window messages so the new image paints before Invoke
                    // returns to the worker.
                    Application.DoEvents();
                }
            }));
        }

        private void updater_FileDownloadStart(object sender, FileDownloadStartEventArgs e)
        {
            this.Invoke(new MethodInvoker(delegate
            {
                this.progressBar.Minimum = 0;
                // Resets the bar's range for each new file, so its value always counts bytes of
                // the current file.
                this.progressBar.Maximum = e.FileSize;
                this.progressBar.Value = 0;
            }));
        }

        private void updater_FileDownloading(object sender, FileDownloadingEventArgs e)
        {
            this.Invoke(new MethodInvoker(delegate
            {
                this.progressBar.Minimum = 0;
                this.progressBar.Maximum = e.FileSize;
                this.progressBar.Value = e.DownloadedByteCount;
            }));
        }

        private void updater_FileDownloadEnd(object sender, FileDownloadEndEventArgs e)
        {
            this.Invoke(new MethodInvoker(delegate
            {
                // On a download error the bar stays at the last reported byte count instead of
                // being filled.
                if (!e.Error)
                {
                    this.progressBar.Value = this.progressBar.Maximum;
                }
            }));
        }

        private void buttonClose_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Abort;
            this.Close();
        }

        private void AppUpdaterForm_Shown(object sender, EventArgs e)
        {
            // Started from Shown rather than the constructor, so the window handle exists before
            // the worker's events call Invoke.
            this.backgroundWorker.RunWorkerAsync();
        }

        private void buttonRunProgram_Click(object sender, EventArgs e)
        {
            // Stops the countdown first, so a tick cannot launch the program while the
            // confirmation box is open.
            this.timer.Enabled = false;
            this.buttonRunProgram.Text = Resources.Resources.RunProgram;

            bool run = false;
            // Any result other than Success or Updated means the old version would run, so the
            // user must confirm with Yes.
            if (this._result == UpdateResult.Success || this._result == UpdateResult.Updated)
            {
                run = true;
            }
            else
            {
                if (MessageBox.Show(Resources.Resources.OldVersionWarning, string.Empty, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly) == DialogResult.Yes)
                {
                    run = true;
                }

                // Brings the form back to the front after the desktop-only message box.
                this.Activate();
            }

            if (run)
            {
                if (this.updater.CanLaunchProgram())
                {
                    try
                    {
                        this.updater.LaunchProgram();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                    }
                }

                // The form closes whenever the user chose to run, even if the program could not be
                // launched or threw. If the user answered No, it stays open.
                Close();
            }
        }

        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The worker thread gets the current culture as its UI culture, so resource strings it
            // loads match the user's locale.
            Thread.CurrentThread.CurrentUICulture = CultureInfo.CurrentCulture;

            this._result = this.updater.Update();

            if (this._result == UpdateResult.Failed)
            {
                // Shown from the worker thread. DefaultDesktopOnly displays the box on the desktop
                // rather than owned by this form.
                MessageBox.Show(this.updater.ErrorString, string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.buttonSettings.Enabled = true;
            this.buttonClose.Enabled = true;
            this.buttonRunProgram.Enabled = this.updater.CanLaunchProgram();

            // The countdown starts only when the worker threw nothing and the update did not
            // report Failed.
            if (e.Error == null)
            {
                if (this._result != UpdateResult.Failed)
                {
                    // With the 1000 ms timer interval, a start of 5 gives roughly five seconds
                    // before launch.
                    this.timerCount = 5;
                    this.timer.Enabled = true;
                    this.labelTimer.Text = this.timerCount.ToString(CultureInfo.CurrentCulture);
                }
            }
            else
            {
                MessageBox.Show(e.Error.Message, string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // Trace from 5: ticks one to four show 4, 3, 2 and 1, and the fifth tick reaches 0 and
            // launches.
            this.timerCount--;
            if (this.timerCount <= 0)
            {
                // Stopped first, so no further tick retries the launch while an error box is open.
                this.timer.Enabled = false;
                if (this.updater.CanLaunchProgram())
                {
                    try
                    {
                        this.updater.LaunchProgram();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                    }
                }

                // Closes even when the program cannot be launched.
                this.Close();
            }
            else
            {
                this.labelTimer.Text = this.timerCount.ToString(CultureInfo.CurrentCulture);
            }
        }

        private void AppUpdaterForm_MouseClick(object sender, MouseEventArgs e)
        {
            if (this.timer.Enabled)
            {
                // A click on the form background cancels the countdown for good, and labelTimer
                // keeps its last number.
                this.timer.Enabled = false;
            }
        }

        private void buttonSettings_Click(object sender, EventArgs e)
        {
            // The countdown is stopped so the program is not launched while settings are being
            // edited.
            this.timer.Enabled = false;
            
            using (SettingsForm settingsForm = new SettingsForm(this.updater))
            {
                settingsForm.Owner = this;

                // Modal and owned by this form. The using block disposes the dialog once it
                // closes.
                settingsForm.ShowDialog();
            }
        }

        private void labelUpdateCompleted_Click(object sender, EventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                // components holds only the timer, which was created with this container.
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls and wires their events. ApplyResources loads each control's
        /// localized text, size and position from the form's resources, and the four controls
        /// marked with BeginInit get EndInit before layout resumes.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(AppUpdaterForm));
            this.labelCheckingVersions = new Label();
            this.labelUpdatingProgram = new Label();
            this.labelUpdateCompleted = new Label();
            this.backgroundWorker = new BackgroundWorker();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.pictureBox1 = new PictureBox();
            this.buttonClose = new PictureBox();
            this.labelCheckingVersionsProgress = new Label();
            this.labelUpdatingProgramProgress = new Label();
            this.labelUpdateCompletedProgress = new Label();
            this.labelTimer = new Label();
            this.buttonRunProgram = new CustomButton();
            this.buttonSettings = new CustomButton();
            this.progressBar = new CustomProgressBar();
            ((ISupportInitialize)this.pictureBox1).BeginInit();
            ((ISupportInitialize)this.buttonClose).BeginInit();
            ((ISupportInitialize)this.buttonRunProgram).BeginInit();
            ((ISupportInitialize)this.buttonSettings).BeginInit();
            this.SuspendLayout();

            // labelCheckingVersions
            this.labelCheckingVersions.BackColor = Color.Transparent;
            resources.ApplyResources(this.labelCheckingVersions, "labelCheckingVersions");
            this.labelCheckingVersions.ForeColor = Color.FromArgb(64, 112, 152);
            this.labelCheckingVersions.Name = "labelCheckingVersions";

            // labelUpdatingProgram
            this.labelUpdatingProgram.BackColor = Color.Transparent;
            resources.ApplyResources(this.labelUpdatingProgram, "labelUpdatingProgram");
            this.labelUpdatingProgram.ForeColor = Color.FromArgb(64, 112, 152);
            this.labelUpdatingProgram.Name = "labelUpdatingProgram";

            // labelUpdateCompleted
            this.labelUpdateCompleted.BackColor = Color.Transparent;
            resources.ApplyResources(this.labelUpdateCompleted, "labelUpdateCompleted");
            this.labelUpdateCompleted.ForeColor = Color.FromArgb(64, 112, 152);
            this.labelUpdateCompleted.Name = "labelUpdateCompleted";
            this.labelUpdateCompleted.Click += new EventHandler(this.labelUpdateCompleted_Click);

            // backgroundWorker
            this.backgroundWorker.DoWork += new DoWorkEventHandler(this.backgroundWorker_DoWork);
            this.backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.backgroundWorker_RunWorkerCompleted);

            // timer
            this.timer.Interval = 1000;
            this.timer.Tick += new EventHandler(this.timer_Tick);

            // pictureBox1
            this.pictureBox1.BackColor = Color.Transparent;
            this.pictureBox1.BackgroundImage = Pictures.Logo;
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;

            // buttonClose
            this.buttonClose.BackColor = Color.Transparent;
            this.buttonClose.BackgroundImage = Pictures.Close_Black;
            resources.ApplyResources(this.buttonClose, "buttonClose");
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.TabStop = false;
            this.buttonClose.Click += new EventHandler(this.buttonClose_Click);

            // labelCheckingVersionsProgress
            this.labelCheckingVersionsProgress.BackColor = Color.Transparent;
            this.labelCheckingVersionsProgress.ForeColor = Color.FromArgb(64, 112, 152);
            resources.ApplyResources(this.labelCheckingVersionsProgress, "labelCheckingVersionsProgress");
            this.labelCheckingVersionsProgress.Name = "labelCheckingVersionsProgress";

            // labelUpdatingProgramProgress
            this.labelUpdatingProgramProgress.BackColor = Color.Transparent;
            this.labelUpdatingProgramProgress.ForeColor = Color.FromArgb(64, 112, 152);
            resources.ApplyResources(this.labelUpdatingProgramProgress, "labelUpdatingProgramProgress");
            this.labelUpdatingProgramProgress.Name = "labelUpdatingProgramProgress";

            // labelUpdateCompletedProgress
            this.labelUpdateCompletedProgress.BackColor = Color.Transparent;
            this.labelUpdateCompletedProgress.ForeColor = Color.FromArgb(64, 112, 152);
            resources.ApplyResources(this.labelUpdateCompletedProgress, "labelUpdateCompletedProgress");
            this.labelUpdateCompletedProgress.Name = "labelUpdateCompletedProgress";

            // labelTimer
            this.labelTimer.BackColor = Color.Transparent;
            this.labelTimer.BorderStyle = BorderStyle.Fixed3D;
            resources.ApplyResources(this.labelTimer, "labelTimer");
            this.labelTimer.ForeColor = Color.FromArgb(64, 112, 152);
            this.labelTimer.Name = "labelTimer";

            // buttonRunProgram
            this.buttonRunProgram.BackgroundImage = Pictures.Button_Orange;
            resources.ApplyResources(this.buttonRunProgram, "buttonRunProgram");
            this.buttonRunProgram.ForeColor = Color.FromArgb(251, 251, 251);
            this.buttonRunProgram.HoveredImage = null;
            this.buttonRunProgram.Name = "buttonRunProgram";
            this.buttonRunProgram.PressedImage = Pictures.Button_Gray;
            this.buttonRunProgram.TabStop = false;
            this.buttonRunProgram.Click += new EventHandler(this.buttonRunProgram_Click);

            // buttonSettings
            this.buttonSettings.BackgroundImage = Pictures.Button_Gray;
            resources.ApplyResources(this.buttonSettings, "buttonSettings");
            this.buttonSettings.ForeColor = Color.FromArgb(251, 251, 251);
            this.buttonSettings.HoveredImage = null;
            this.buttonSettings.Name = "buttonSettings";
            this.buttonSettings.PressedImage = Pictures.Button_DarkGray;
            this.buttonSettings.TabStop = false;
            this.buttonSettings.Click += new EventHandler(this.buttonSettings_Click);

            // progressBar
            resources.ApplyResources(this.progressBar, "progressBar");
            this.progressBar.Name = "progressBar";

            // AppUpdaterForm
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.BackgroundImage = Pictures.Updater_Background;
            this.Controls.Add(this.labelTimer);
            this.Controls.Add(this.buttonRunProgram);
            this.Controls.Add(this.labelUpdateCompletedProgress);
            this.Controls.Add(this.labelUpdatingProgramProgress);
            this.Controls.Add(this.labelCheckingVersionsProgress);
            this.Controls.Add(this.buttonSettings);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.buttonClose);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.labelUpdateCompleted);
            this.Controls.Add(this.labelUpdatingProgram);
            this.Controls.Add(this.labelCheckingVersions);
            this.DoubleBuffered = true;
            this.ForeColor = Color.FromArgb(64, 64, 64);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "AppUpdaterForm";
            this.Shown += new EventHandler(this.AppUpdaterForm_Shown);
            this.MouseClick += new MouseEventHandler(this.AppUpdaterForm_MouseClick);
            ((ISupportInitialize)this.pictureBox1).EndInit();
            ((ISupportInitialize)this.buttonClose).EndInit();
            ((ISupportInitialize)this.buttonRunProgram).EndInit();
            ((ISupportInitialize)this.buttonSettings).EndInit();
            this.ResumeLayout(false);
        }
    }
}
