/*
 * Runs an ST DFU firmware write for the owner's device and file and shows its progress. OnVisible
 * saves the file and product id as recovery settings, registers OnProgress on owner.StDfuApi and
 * starts FirmwareUpdate. OnProgress is moved to the UI thread, advances the bar, and clears those
 * settings on Done. Each failure, whether at start or reported later, goes through
 * ShowErrorAndAbort, which leaves the settings saved for RecoveryBuildVectorSelectionPage to
 * reload. allowCancel, which OnCancel returns, stays false until the write ends or fails.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using FenteVel.Properties;

namespace FenteVel
{
    /// <summary>
    /// Wizard page that writes owner.DfuFilename to the ST device at owner.DfuDeviceName, for a
    /// normal update and for a recovery. Progress and the end come through the ST progress handler.
    /// </summary>
    public class StDfuDownloadPage : Form, IWizardPage
    {
        private MainForm owner;
        private bool allowCancel;

        private System.ComponentModel.IContainer components;
        private Panel panel1;
        private ProgressBar progressBar1;
        private Label labelStatus;

        public StDfuDownloadPage(MainForm parent)
        {
            owner = parent;
            InitializeComponent();
        }

        #region IWizardPage Members

        public Panel MainPanel
        {
            get { return panel1; }
        }

        public void OnVisible()
        {
            Trace.WriteLine("Starting firmware update process");
            Trace.WriteLine("DFU device: " + owner.DfuDeviceName);
            Trace.WriteLine("DFU file: " + owner.DfuFilename);

            // Reset so that each visit starts the bar at zero, with Next disabled and Back hidden.
            progressBar1.Value = 0;
            owner.EnableNextButton(false);
            owner.ShowBackButton(false);
            // Cancel stays refused until the update has finished or failed.
            allowCancel = false;
            labelStatus.Text = Resources.DownloadingFirmware;

            // Saved before the update starts, so an interrupted update can be recovered with the
            // same file on the next start. Cleared again when the update is done.
            if (owner.DfuFilename != null)
            {
                Settings.Default.RecoveryFirmwareFilename = owner.DfuFilename;
                Settings.Default.RecoveryProductId = owner.FirmwareUpdateModeUsbProductId;
                Settings.Default.Save();
            }

            // Registered here rather than in the constructor, because ApacheDownloadPage registers
            // its own handler on the same StDfuApi.
            owner.StDfuApi.SetProgressHandler(OnProgress);
            // Any code other than Success is treated as a failed start. DeviceNotFound gets its
            // own message, with each '|' in the resource turned into a line break.
            StDfuWrapper.ReturnCode returnCode = owner.StDfuApi.FirmwareUpdate(MainForm.GN_OBROLIN_USB_VENDOR_ID, owner.FirmwareUpdateModeUsbProductId,
                owner.DfuDeviceName, owner.DfuFilename);
            if (returnCode != StDfuWrapper.ReturnCode.Success)
            {
                Trace.WriteLine("StDfuApi.FirmwareUpdate returned " + returnCode);
                ShowErrorAndAbort(returnCode == StDfuWrapper.ReturnCode.DeviceNotFound ?
                    Resources.SelectedDfuDeviceNotPresent.Replace('|', '\n') : Resources.FirmwareUpdateStartFailed);
            }
        }

        public bool OnNext()
        {
            return true;
        }

        public bool OnBack()
        {
            return true;
        }

        public bool OnCancel()
        {
            return allowCancel;
        }

        public string OnHelp()
        {
            return null;
        }

        #endregion

        private void OnProgress(StDfuWrapper.Status status, int percent, uint stErrorCode)
        {
            // If called from worker thread, execute on the UI thread
            if (owner.InvokeRequired)
            {
                // Invoke blocks the calling thread until this handler has run on the UI thread
                // with the same arguments; the return then stops the work from running a second
                // time.
                owner.Invoke(new StDfuWrapper.StDfuApi.ProgressHandler(OnProgress), new object[] { status, percent, stErrorCode });
                return;
            }

            Trace.WriteLine(String.Format("OnStDfuProgress: {0} {1}%", status, percent));

            switch (status)
            {
                case StDfuWrapper.Status.Verify:
                    labelStatus.Text = "Erasing flash...";
                    // percent goes straight into the bar, which keeps its default range of 0 to
                    // 100.
                    progressBar1.Value = percent;
                    break;

                case StDfuWrapper.Status.Write:
                    labelStatus.Text = "Writing flash...";
                    progressBar1.Value = percent;
                    break;

                case StDfuWrapper.Status.Done:
                    progressBar1.Value = percent;
                    labelStatus.Text = Resources.FirmwareUpdateCompleted;
                    // Clears the recovery entry, so a later start no longer offers this file; 0 is
                    // the setting's default.
                    Settings.Default.RecoveryFirmwareFilename = "";
                    Settings.Default.RecoveryProductId = 0;
                    Settings.Default.Save();
                    // Only now can the user move on or close the page.
                    owner.EnableNextButton(true);
                    allowCancel = true;
                    break;

                case StDfuWrapper.Status.FlashEraseFailed:
                    ShowErrorAndAbort("Flash erase failed");
                    break;

                case StDfuWrapper.Status.FlashWriteFailed:
                    ShowErrorAndAbort("Flash write failed");
                    break;

                default:
                    // Any other status ends the update, with the ST error code written to the
                    // trace.
                    Trace.WriteLine("OnStDfuProgress: stErrorCode=" + stErrorCode);
                    ShowErrorAndAbort("Update failed");
                    break;
            }
        }

        /// <summary>
        /// Ends the page after a failure. The recovery settings written in OnVisible stay in place,
        /// so RecoveryBuildVectorSelectionPage can offer the same file on the next run, and Next
        /// and Cancel are released so the user can leave.
        /// </summary>
        private void ShowErrorAndAbort(String errorMsg)
        {
            MessageBox.Show(errorMsg + "\n\nTo recover the device follow these steps:\n"
                + "1. Exit the Firmware Updater application.\n"
                + "2. Unplug the device from USB.\n"
                + "3. Insert device into the same USB port again.\n"
                + "4. Run the Firmware Updater again.", Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            labelStatus.Text = errorMsg;
            owner.EnableNextButton(true);
            allowCancel = true;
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
            this.panel1 = new Panel();
            this.progressBar1 = new ProgressBar();
            this.labelStatus = new Label();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.panel1.Controls.Add(this.progressBar1);
            this.panel1.Controls.Add(this.labelStatus);
            this.panel1.Location = new System.Drawing.Point(12, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(463, 282);
            this.panel1.TabIndex = 0;
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.progressBar1.Location = new System.Drawing.Point(6, 81);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(451, 23);
            this.progressBar1.TabIndex = 1;
            // 
            // labelStatus
            // 
            this.labelStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.labelStatus.Location = new System.Drawing.Point(3, 30);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(457, 37);
            this.labelStatus.TabIndex = 0;
            this.labelStatus.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            // 
            // StDfuDownloadPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 306);
            this.Controls.Add(this.panel1);
            this.Name = "StDfuDownloadPage";
            this.Text = "StDfuDownloadPage";
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
