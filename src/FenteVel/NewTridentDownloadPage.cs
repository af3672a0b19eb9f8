/*
 * Runs the firmware download step of the wizard. When the page is shown it locks navigation, saves
 * the build vector filename and product ID in settings, and starts a background worker. The worker
 * calls TridentFwUpdateApi.DownloadFirmware with the owner's vendor ID, product ID and DFU
 * filename. Progress that the library reports on the worker thread reaches the UI through the
 * owner's Invoke. On completion the page either shows recovery steps or clears the saved recovery
 * settings, and in both cases it re-enables Next and allows Cancel.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using FenteVel.Properties;
using TridentFwUpdate;

namespace FenteVel {
    public class NewTridentDownloadPage : Form, IWizardPage {
        private MainForm owner;
        /// <summary>
        /// False while the download runs, so OnCancel refuses to close the wizard; it becomes true
        /// only once the worker has finished.
        /// </summary>
        private bool allowCancel;
        /// <summary>
        /// Kept as a field so the same delegate instance is passed to DownloadFirmware and stays
        /// referenced as long as the page exists.
        /// </summary>
        private TridentFwUpdateApi.ProgressHandler progressCallback;
        private UpdateProgressStatusDelegate updateProgressDelegate;
        private IContainer components;
        private System.Windows.Forms.Panel panel1;
        private ProgressBar progressBar1;
        private Label labelStatus;
        private Label labelProgress;
        private BackgroundWorker backgroundWorker1;

        private delegate void UpdateProgressStatusDelegate(int bytesDone, int bytesTotal, int percent);

        public NewTridentDownloadPage(MainForm parent) {
            owner = parent;
            InitializeComponent();
            this.progressCallback = new TridentFwUpdateApi.ProgressHandler(OnTridentProgress);
            updateProgressDelegate = new UpdateProgressStatusDelegate(UpdateProgressStatus);
        }

        public Panel MainPanel { get { return panel1; } }

        public void OnVisible() {
            // Reset the UI
            this.labelProgress.Text = "";
            this.progressBar1.Value = 0;
            owner.EnableNextButton(false);
            owner.ShowBackButton(false);
            // Cancel stays blocked until backgroundWorker1_RunWorkerCompleted sets this back to
            // true.
            this.allowCancel = false;
            // Cache the current build vector and vid/pid to allow recovery if the app hangs
            if (owner.BuildVectorFilename != null) {
                Settings.Default.RecoveryFirmwareFilename = owner.BuildVectorFilename;
                Settings.Default.RecoveryProductId = owner.FirmwareUpdateModeUsbProductId;
                Settings.Default.Save();
            }
            // Call Trident Fw Update
            this.labelStatus.Text = "Downloading firmware";
            // Returns at once: DoWork runs on a pool thread and RunWorkerCompleted comes back on
            // the UI thread. Calling OnVisible again while the worker is still busy would make
            // RunWorkerAsync throw.
            backgroundWorker1.RunWorkerAsync();
        }

        public bool OnNext() {
            return true;
        }

        public bool OnBack() {
            // Going back is never allowed from this page, even after the download has ended.
            return false;
        }

        public bool OnCancel() {
            return this.allowCancel;
        }

        public string OnHelp() {
            return null;
        }

        private void UpdateProgressStatus(int bytesDone, int bytesTotal, int percent) {
            labelProgress.Text = String.Format(Resources.BytesDoneProgress, bytesDone, bytesTotal);
            progressBar1.Value = percent;
        }

        /// <summary>
        /// The library passes the total before the bytes done; the call below swaps them into the
        /// order UpdateProgressStatus expects.
        /// </summary>
        private void OnTridentProgress(int bytesTotal, int bytesDone, int percent) {
            // Runs on the worker thread, so the UI update is marshalled through Invoke, which
            // waits for it to finish.
            owner.Invoke(updateProgressDelegate, bytesDone, bytesTotal, percent);
        }

        /// <summary>
        /// Used only for failures. The recovery settings saved in OnVisible are left in place, so
        /// the selection page can reload the same file when the updater is run again.
        /// </summary>
        private void ShowErrorAndAbort(string errorMsg) {
            string msg = errorMsg;
            msg += "\n\nTo recover the device follow these steps:\n"+
                "1. Click Finish to close the Firmware Updater.\n"+
                "2. Unplug the device from USB.\n" +
                "3. Insert device into the same USB port again.\n" +
                "4. Run the Firmware Updater again.";
            MessageBox.Show(msg, Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            labelStatus.Text = errorMsg;
            labelProgress.Text = "";
            owner.EnableNextButton(true);
            allowCancel = true;
        }

        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e) {
            ReturnCode returnCode = TridentFwUpdateApi.DownloadFirmware(owner.DriverUsbVendorId,
                    owner.FirmwareUpdateModeUsbProductId, owner.DfuFilename, this.progressCallback);
            // The ReturnCode is boxed into e.Result and unboxed in
            // backgroundWorker1_RunWorkerCompleted.
            e.Result = returnCode;
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            // A call that threw has no result to read.
            bool hasError = (e.Error != null) || e.Cancelled || ((ReturnCode)e.Result != ReturnCode.Success);
            if (hasError) {
                ShowErrorAndAbort("Download failed");
            }
            else {
                labelStatus.Text = "Download completed";
                progressBar1.Value = 100;
                // Clearing the recovery entries means a later run will not offer this firmware
                // file for automatic reload.
                Settings.Default.RecoveryFirmwareFilename = "";
                Settings.Default.RecoveryProductId = 0;
                Settings.Default.Save();
            }
            allowCancel = true;
            owner.EnableNextButton(true);
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.panel1 = new System.Windows.Forms.Panel();
            this.labelProgress = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.labelStatus = new System.Windows.Forms.Label();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.Controls.Add(this.labelProgress);
            this.panel1.Controls.Add(this.progressBar1);
            this.panel1.Controls.Add(this.labelStatus);
            this.panel1.Location = new System.Drawing.Point(12, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(463, 282);
            this.panel1.TabIndex = 0;
            // 
            // labelProgress
            // 
            this.labelProgress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelProgress.Location = new System.Drawing.Point(4, 125);
            this.labelProgress.Name = "labelProgress";
            this.labelProgress.Size = new System.Drawing.Size(454, 43);
            this.labelProgress.TabIndex = 2;
            this.labelProgress.Text = "0 of 0 bytes done";
            this.labelProgress.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar1.Location = new System.Drawing.Point(6, 81);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(451, 23);
            this.progressBar1.TabIndex = 1;
            // 
            // labelStatus
            // 
            this.labelStatus.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelStatus.Location = new System.Drawing.Point(3, 30);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(457, 37);
            this.labelStatus.TabIndex = 0;
            this.labelStatus.Text = "Downloading...";
            this.labelStatus.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerSupportsCancellation = true;
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            // 
            // NewTridentDownloadPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 306);
            this.Controls.Add(this.panel1);
            this.Name = "NewTridentDownloadPage";
            this.Text = "DownloadPage";
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
