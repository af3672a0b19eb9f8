/*
 * A wizard page that switches a device into firmware update mode, waits until the update API
 * reports it ready, and then moves to the next page. For a device that is not being recovered,
 * OnVisible sends ENTER_FIRMWARE_UPDATE_MODE, and timerOpenDelay waits until no driver installs
 * are pending. After that, or straight away for a device being recovered, timerOpenDevice retries
 * OpenDevice every 3 s. Once a device opens, timerDevicePresentTimeout fills the progress bar
 * until the OnDevicePresent callback arrives or time runs out; after a timeout the user can replug
 * the device, and a thread-pool timer polls for it and tries to open it again. OnCancel stops
 * every timer.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;

namespace FenteVel
{
    /// <summary>
    /// Firmware update in firmware update mode wizard page
    /// </summary>
    public class SitelHidFirmwareUpdateModePage : Form, IWizardPage
    {
        #region Fields

        /// <summary>
        /// With the 3000 ms open interval this allows about 90 s of failed opens before giving up.
        /// </summary>
        private const int maxFailedOpenDeviceAttempts = 30;

        private MainForm owner;
        private bool showHowToExitDfuModeMessage;
        /// <summary>
        /// Reset to 0 before each new open sequence; the open progress bar is computed from it.
        /// </summary>
        private int failedOpenDeviceAttempts;
        private SitelHidFwuWrapper.SitelHidFwUpdateApi api;
        /// <summary>
        /// One-shot polling timer; each Change call arms a single callback, which re-arms it only
        /// while the device is absent.
        /// </summary>
        private System.Threading.Timer scanForDeviceTimer;
        /// <summary>
        /// Set by Cancel, so that a scan callback already running does not re-arm the timer.
        /// </summary>
        private volatile bool scanCancelled;

        private IContainer components;
        private Panel panel1;
        private Label label1;
        private Label labelStatus;
        private ProgressBar progressBar1;
        private System.Windows.Forms.Timer timerOpenDevice;
        private System.Windows.Forms.Timer timerDevicePresentTimeout;
        private System.Windows.Forms.Timer timerOpenDelay;

        #endregion

        #region Constructors

		public SitelHidFirmwareUpdateModePage(MainForm parent)
		{
			owner = parent;
            // Created with no due time, so it stays idle until timerDevicePresentTimeout_Tick arms
            // it.
            scanForDeviceTimer = new System.Threading.Timer(scanForDeviceTimer_Tick);
			InitializeComponent();
		}

        #endregion

        #region IWizardPage Members

        public Panel MainPanel
        {
            get { return panel1; }
        }

        /// <summary>
        /// Enter the firmware update mode
        /// </summary>
        public void OnVisible()
        {
            // Back and Next stay disabled until OnDevicePresent enables Next.
            owner.EnableBackButton(false);
            owner.EnableNextButton(false);
            progressBar1.Visible = false;
            this.api = owner.SitelHidFwuAPI;
            // The handler is registered before any open attempt, so a report right after
            // OpenDevice is not lost.
            api.SetDevicePresentHandler(OnDevicePresent);
			try
			{
                // A null result means the device is working normally and must be commanded into
                // update mode.
                if (owner.GetDeviceToRecover() == null) // device not bricked
                {
                    GNDeviceManager.Device device = owner.GetSelectedDevice();
					if (device == null)
					{
                        MessageBox.Show("Device not present", Properties.Resources.MessageBoxTitle, 
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        owner.GotoStartPage();
				        return;
			        }
					UpdateStatusMessage("Switching device to firmware update mode...");
			        device.SendCommand("ENTER_FIRMWARE_UPDATE_MODE");
	                // From here on, Cancel explains how to leave update mode.
	                showHowToExitDfuModeMessage = true;
	                timerOpenDelay.Start();
                    progressBar1.Style = ProgressBarStyle.Marquee;
                }
                else // bricked
                {
                    UpdateStatusMessage("Opening device in firmware update mode...");
                    // A device being recovered is assumed to be in update mode already, so the
                    // driver-install wait is skipped.
                    timerOpenDevice.Start();
                }
                failedOpenDeviceAttempts = 0;
                progressBar1.Visible = true;
                progressBar1.Value = 0;
				owner.UseWaitCursor = true;
			}
			catch (Exception)
			{
                // Any failure while starting closes the owner window.
                MessageBox.Show(Properties.Resources.EnterFirmwareUpdateModeFailed, Properties.Resources.MessageBoxTitle, 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
				owner.Close();
			}
		}

        /// <summary>
        /// Allow back to be pressed
        /// </summary>
        /// <returns>Allow to move back in question mode</returns>
        public bool OnBack()
        {
            return true;
        }

        /// <summary>
        /// Allow next to be pressed
        /// </summary>
        /// <returns>Allow to move to the next page</returns>
        public bool OnNext()
        {
            return true;
        }

        /// <summary>
        /// Allow to cancel
        /// </summary>
        /// <returns>always allow</returns>
        public bool OnCancel()
        {
            // Stops every timer, so no open attempt or timeout fires after the wizard leaves this
            // page.
            owner.RestoreCursor();
            timerOpenDelay.Stop();
	        timerOpenDevice.Stop();
	        timerDevicePresentTimeout.Stop();
            scanCancelled = true;
            scanForDeviceTimer.Change(Timeout.Infinite, Timeout.Infinite);
            if (showHowToExitDfuModeMessage)
            {
                string msg = "The device is in firmware update mode.\n\nTo recover the device follow these steps:\n1. Click OK to close the Firmware Updater.\n2. Power the device off and on.\n3. Run the Firmware Updater again.";
                MessageBox.Show(this, msg, Properties.Resources.MessageBoxTitle, 
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Cleared so the instructions appear only once per entry into update mode.
                showHowToExitDfuModeMessage = false;
            }
            return true;
        }

        /// <summary>
        /// Get help page
        /// </summary>
        /// <returns>null</returns>
        public String OnHelp()
        {
            return null;
        }

        #endregion

        #region Event handling

        /// <summary>
        /// Used with Control.Invoke to set the status label.
        /// </summary>
        private delegate void UpdateStatusDelegate(string statusMessage);

        private void UpdateStatusMessage(string statusMessage)
        {
            labelStatus.Text = statusMessage;
        }

        /// <summary>
        /// Can be called from a thread that is not the UI thread; it then calls itself again on the
        /// owner's thread through Invoke.
        /// </summary>
        private void OnDevicePresent(bool headsetPresent)
        {
            timerDevicePresentTimeout.Stop();
			if (owner.InvokeRequired)
            {
                owner.Invoke(new SitelHidFwuWrapper.SitelHidFwUpdateApi.DevicePresentHandler(OnDevicePresent), new object[] { headsetPresent });
                return;
            }
            Trace.WriteLine("OnDevicePresent - headsetPresent: " + headsetPresent);

            owner.RestoreCursor();
            progressBar1.Value = 100;
            BuildVectorInfo buildVector = owner.BuildVector;
            // Headset handling is skipped entirely for the SAO_PAULO_DFU product id.
            if (owner.FirmwareUpdateModeUsbProductId != MainForm.SAO_PAULO_DFU_USB_PRODUCT_ID)
            {
                if (headsetPresent)
                {
                    // Headset firmware is marked for update only when its current version is
                    // unknown and a headset file is available.
                    if (buildVector.CurrentHeadsetFirmwareVersion == null && buildVector.HeadsetFirmwareFilename != null) 
                        buildVector.UpdateHeadsetFirmware = true;
                }
                else
                {
                    // No headset/handset present
                    buildVector.UpdateHeadsetFirmware = false;
                    // A missing headset blocks progress only when a docked headset version is
                    // known and owner.AllowNoHeadset is false; the page then stays with Next
                    // disabled and the handler still registered.
                    if (owner.DockedHeadsetFirmwareVersion != null && !owner.AllowNoHeadset)
                    {
                        owner.RestoreCursor();
                        progressBar1.Value = 0;
                        string message = owner.FirmwareUpdateModeUsbProductId == MainForm.MARVIN_GARDENS_OBROLIN_DFU_USB_PRODUCT_ID ? 
                            "Handset not detected" : "Headset not detected";
                        UpdateStatusMessage(message);
                        MessageBox.Show(message, Properties.Resources.MessageBoxTitle, 
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }
            }
            UpdateStatusMessage("Click Next to start the download...");
            progressBar1.Visible = false;
            owner.EnableNextButton(true);
            // Unregisters the handler so later reports do not advance the wizard again.
            api.SetDevicePresentHandler(null);
            owner.GotoNextPageAsync();
        }

        private void timerOpenDelay_Tick(object sender, EventArgs e)
        {
            Trace.WriteLine("timerOpenDelay_Tick");
            // With a zero timeout this polls; until it returns 0 (no pending device installs) the
            // timer keeps ticking every 5 s.
            if (NativeMethods.CMP_WaitNoPendingInstallEvents(0) == 0)
            {
                timerOpenDelay.Stop();
                UpdateStatusMessage("Opening device in firmware update mode...");
                progressBar1.Style = ProgressBarStyle.Blocks;
                progressBar1.Value = 0;
                timerOpenDevice.Start();
            }
            Trace.WriteLine("Driver installation is in progress");
        }

        private void timerOpenDevice_Tick(object sender, EventArgs e)
        {
            // Stopped before the open attempt and restarted only on failure, so ticks cannot pile
            // up while OpenDevice runs.
            timerOpenDevice.Stop();
            if (!api.OpenDevice(owner.UsbVendorId, owner.FirmwareUpdateModeUsbProductId))
            {
                ++failedOpenDeviceAttempts;
                Trace.WriteLine("timerOpenDevice_Tick: OpenDevice failed. No. of attempts = " + failedOpenDeviceAttempts);
                // Integer arithmetic: 1 failure shows 3, 15 show 50, and 30 reach 100, which ends
                // the retries.
                progressBar1.Value = Math.Min(100, 100 * failedOpenDeviceAttempts / maxFailedOpenDeviceAttempts);
                if (progressBar1.Value < 100)
                {
                    timerOpenDevice.Start();
                    return;
                }
                // After the last failure nothing is restarted; the page stays with Next disabled
                // until the user cancels.
                owner.RestoreCursor();
                MessageBox.Show("Unable to detect device in firmware update mode", Properties.Resources.MessageBoxTitle, 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Resets the bar so it can show the wait for the device-present report.
            progressBar1.Value = 0;
            labelStatus.Invoke(new UpdateStatusDelegate(UpdateStatusMessage), new object[] { "Opening device in firmware update mode..." });
            timerDevicePresentTimeout.Start();
        }

        private void timerDevicePresentTimeout_Tick(object sender, EventArgs e)
        {
            Trace.WriteLine("timerDevicePresentTimeout_Tick called");
            // Grows by 3 per 1000 ms tick; from 0 it reaches 100 on the 34th tick (33 × 3 = 99,
            // then min(100, 102)), about 34 s.
            progressBar1.Value = Math.Min(100, progressBar1.Value + 3);
            if (progressBar1.Value == 100)
            {
                timerDevicePresentTimeout.Stop();
                owner.RestoreCursor();
                // Closes the device before any retry, so the next OpenDevice starts from a closed
                // state.
                api.CloseDevice();
                labelStatus.Invoke(new UpdateStatusDelegate(UpdateStatusMessage), new object[] { "Device not responding" });
                Trace.WriteLine("timerDevicePresentTimeout_Tick: Timeout");
                if (MessageBox.Show(owner, "Failed to open the device.\n\nTo retry please follow these steps:\n1. Unplug the device.\n2. Click the OK button in this message box.\n3. Plug the device into the same USB port again.\n\nTo abort now click the Cancel button.",
                        Properties.Resources.MessageBoxTitle, MessageBoxButtons.OKCancel, MessageBoxIcon.Error) == DialogResult.OK)
                {
                    // Shows a modal prompt after each check until the device is no longer on USB.
                    while (owner.DeviceManager.IsUsbDevicePresent(MainForm.GN_OBROLIN_USB_VENDOR_ID, owner.FirmwareUpdateModeUsbProductId))
                    {
                        MessageBox.Show(this, "Please unplug the device",
                            Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK);
                    }
                    UpdateStatusMessage("Waiting for device to be plugged in...");
                    failedOpenDeviceAttempts = 0;
                    progressBar1.Visible = true;
                    progressBar1.Value = 0;
                    scanCancelled = false;
                    // The first scan runs after 500 ms; scanCancelled is cleared first so the
                    // callback does not return early.
                    scanForDeviceTimer.Change(500, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. On detection, the open attempt is marshalled to the UI
        /// thread and scanning stops because it is not rescheduled. After Cancel it does nothing.
        /// </summary>
        private void scanForDeviceTimer_Tick(object state)
        {
            if (scanCancelled)
            {
                return;
            }
            if (owner.DeviceManager.IsUsbDevicePresent(MainForm.GN_OBROLIN_USB_VENDOR_ID, owner.FirmwareUpdateModeUsbProductId))
            {
                // Invoke runs the open attempt on the UI thread and waits for it; the timer is not
                // re-armed, so scanning stops here.
                owner.Invoke(new MethodInvoker(() => timerOpenDevice_Tick(this, new EventArgs())));
            }
            else
            {
                // Checks again every 250 ms while the device is absent.
                scanForDeviceTimer.Change(250, Timeout.Infinite);
            }
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The threading timer is not part of components, so it must be disposed of here.
                scanForDeviceTimer.Dispose();
            }
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            this.panel1 = new Panel();
            this.progressBar1 = new ProgressBar();
            this.labelStatus = new Label();
            this.label1 = new Label();
            this.timerOpenDevice = new System.Windows.Forms.Timer(this.components);
            this.timerDevicePresentTimeout = new System.Windows.Forms.Timer(this.components);
            this.timerOpenDelay = new System.Windows.Forms.Timer(this.components);
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.panel1.Controls.Add(this.progressBar1);
            this.panel1.Controls.Add(this.labelStatus);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Location = new Point(12, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(463, 281);
            this.panel1.TabIndex = 0;
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.progressBar1.Location = new Point(6, 91);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(448, 23);
            this.progressBar1.TabIndex = 4;
            this.progressBar1.Visible = false;
            // 
            // labelStatus
            // 
            this.labelStatus.AutoSize = true;
            this.labelStatus.Location = new Point(3, 62);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new Size(216, 13);
            this.labelStatus.TabIndex = 1;
            this.labelStatus.Text = "Switching device to firmware update mode...";
            // 
            // label1
            // 
            this.label1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.label1.AutoSize = true;
            this.label1.Location = new Point(3, 9);
            this.label1.Name = "label1";
            this.label1.Size = new Size(264, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "The device is now being prepared for firmware update.";
            // 
            // timerOpenDevice
            // 
            this.timerOpenDevice.Interval = 3000;
            this.timerOpenDevice.Tick += new EventHandler(this.timerOpenDevice_Tick);
            // 
            // timerDevicePresentTimeout
            // 
            this.timerDevicePresentTimeout.Interval = 1000;
            this.timerDevicePresentTimeout.Tick += new EventHandler(this.timerDevicePresentTimeout_Tick);
            // 
            // timerOpenDelay
            // 
            this.timerOpenDelay.Interval = 5000;
            this.timerOpenDelay.Tick += new EventHandler(this.timerOpenDelay_Tick);
            // 
            // SitelHidFirmwareUpdateModePage
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(487, 305);
            this.Controls.Add(this.panel1);
            this.Name = "SitelHidFirmwareUpdateModePage";
            this.Text = "SitelHidFirmwareUpdateModePage";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
