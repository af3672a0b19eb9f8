/*
 * Sends ENTER_FIRMWARE_UPDATE_MODE to the selected device when the page is shown, then polls on a
 * 5 second timer until the device appears on USB with owner.FirmwareUpdateModeUsbProductId and
 * CsrDfuApi lists at least one device, which enables Next. Back is disabled while polling, and
 * OnBack and OnCancel both stop the timer and restore the cursor. OnNext then needs exactly one
 * listed name starting with "CSR", stores it in owner.DfuDeviceName and asks the user to confirm.
 * Once the command has been sent, cancelling tells the user how to recover the device.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using FenteVel.Properties;

namespace FenteVel
{
    /// <summary>
    /// Wizard page that switches the selected CSR device to firmware update mode and polls until
    /// it is on USB with its update-mode product id and the CSR DFU engine lists it.
    /// </summary>
    public class DfuModePage : Form, IWizardPage
    {
        /// <summary>
        /// The notice appears once after this many polls without the device, and polling goes on
        /// with no upper limit.
        /// </summary>
        private const int WARNING_RETRY_COUNT = 6;
        private MainForm owner;
        /// <summary>
        /// Ensures the not-found notice is set only once per visit to the page.
        /// </summary>
        private bool deviceDetectionHasTimedOut;
        /// <summary>
        /// Counts only ticks where the USB device was absent; ticks where it is on USB but not yet
        /// listed by the DFU engine do not add to it.
        /// </summary>
        private int deviceDetectionRetryCount;
        /// <summary>
        /// True from a successful command until the cancel notice has been shown once.
        /// </summary>
        private bool showHowToExitDfuModeMessage;

        private System.ComponentModel.IContainer components;
        private Panel panel1;
        private Label label1;
        private Label labelBottomStatusLine;
        private Label labelStatus;
        private PictureBox pictureBox1;
        private Timer timerDfuDeviceDetection;

        public DfuModePage(MainForm parent)
        {
            owner = parent;
            InitializeComponent();
        }

        #region IWizardPage members

        public Panel MainPanel
        {
            get { return panel1; }
        }

        public void OnVisible()
        {
            // All state is reset here because the page can be shown again after Back.
            labelStatus.Text = "";
            pictureBox1.Image = Resources.search;
            pictureBox1.Visible = false;
            deviceDetectionHasTimedOut = false;
            deviceDetectionRetryCount = 0;
            showHowToExitDfuModeMessage = false;
            owner.EnableNextButton(false);

            GNDeviceManager.Device device = owner.GetSelectedDevice();
            if (device == null)
            {
                MessageBox.Show(Resources.HeadsetConnectionNeeded, Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                owner.GotoStartPage();
                return;
            }

            try
            {
                device.SendCommand("ENTER_FIRMWARE_UPDATE_MODE");
            }
            catch (Exception)
            {
                // No polling starts, so Back is the way out.
                MessageBox.Show(Resources.EnterDfuModeFailed, Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            showHowToExitDfuModeMessage = true;
            labelStatus.Text = "Switching device to firmware update mode...";
            pictureBox1.Visible = true;
            owner.UseWaitCursor = true;
            owner.EnableBackButton(false);
            timerDfuDeviceDetection.Start();
        }

        public bool OnBack()
        {
            owner.RestoreCursor();
            timerDfuDeviceDetection.Stop();
            return true;
        }

        /// <summary>
        /// Goes on only with exactly one CSR DFU device present and the user's confirmation.
        /// </summary>
        public bool OnNext()
        {
            int count = 0;
            // With several CSR names, DfuDeviceName ends up as the last one, but the count check
            // below refuses that case.
            foreach (string csrDevice in owner.CsrDfuApi.GetAvailableDevices())
            {
                if (csrDevice.StartsWith("CSR"))
                {
                    owner.DfuDeviceName = csrDevice;
                    count++;
                }
            }
            if (count != 1)
            {
                // The resource texts use '|' to mark line breaks, turned into newlines for the
                // message box.
                MessageBox.Show((count == 0 ? Resources.NoDfuDevicesFound : Resources.MultipleDfuDevicesFound).Replace('|', '\n'),
                    Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // Choosing Cancel here returns false, so the wizard stays on this page with polling
            // already finished.
            return MessageBox.Show(owner, Resources.ConfirmDfu.Replace('|', '\n'), Resources.MessageBoxTitle,
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK;
        }

        public bool OnCancel()
        {
            owner.RestoreCursor();
            timerDfuDeviceDetection.Stop();
            // Cleared after showing, so a second cancel in the same visit does not repeat the
            // notice.
            if (showHowToExitDfuModeMessage)
            {
                MessageBox.Show("Your device is in firmware update mode.\nTo recover the device you need to power cycle\n" +
                    "the device and run the Firmware Updater again.", Resources.MessageBoxTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                showHowToExitDfuModeMessage = false;
            }
            return true;
        }

        public string OnHelp()
        {
            return null;
        }

        #endregion

        private void timerDfuDeviceDetection_Tick(object sender, EventArgs e)
        {
            // Stopped on entry and restarted only on the retry paths, so ticks never overlap.
            timerDfuDeviceDetection.Stop();
            Trace.WriteLine("timerDfuDeviceDetection_Tick called");

            // A tick after the page is hidden or no longer current returns without restarting the
            // timer, so polling ends there.
            if (!MainPanel.Visible || !MainPanel.IsHandleCreated || !owner.IsCurrentPage(this))
            {
                return;
            }

            if (owner.DeviceManager.IsUsbDevicePresent(MainForm.GN_OBROLIN_USB_VENDOR_ID, owner.FirmwareUpdateModeUsbProductId))
            {
                // USB presence alone is not enough: the DFU engine must list a device too. Until
                // then polling goes on without counting a miss.
                string[] devices = owner.CsrDfuApi.GetAvailableDevices();
                if (devices != null && devices.Length > 0)
                {
                    // The success path does not restart the timer, so polling ends once the device
                    // is found.
                    pictureBox1.Image = Resources.Check;
                    labelStatus.Text = Resources.not_pressed_yet;
                    owner.RestoreCursor();
                    owner.EnableNextButton(true);
                    labelBottomStatusLine.Text = Resources.done___please_proceed;
                    return;
                }
                timerDfuDeviceDetection.Start();
                return;
            }

            deviceDetectionRetryCount++;
            // Example: with a 5000 ms interval and a count of 6, the notice appears on the sixth
            // miss, about 30 seconds after polling began.
            if (!deviceDetectionHasTimedOut && deviceDetectionRetryCount >= WARNING_RETRY_COUNT)
            {
                deviceDetectionHasTimedOut = true;
                labelStatus.Text = Resources.device_not_found_retrying;
            }
            // Polling continues after the notice; only leaving the page or finding the device
            // stops it.
            timerDfuDeviceDetection.Start();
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
            this.components = new System.ComponentModel.Container();
            this.panel1 = new Panel();
            this.labelStatus = new Label();
            this.pictureBox1 = new PictureBox();
            this.labelBottomStatusLine = new Label();
            this.label1 = new Label();
            this.timerDfuDeviceDetection = new Timer(this.components);
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.panel1.Controls.Add(this.labelStatus);
            this.panel1.Controls.Add(this.pictureBox1);
            this.panel1.Controls.Add(this.labelBottomStatusLine);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Location = new System.Drawing.Point(12, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(463, 281);
            this.panel1.TabIndex = 0;
            // 
            // labelStatus
            // 
            this.labelStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.labelStatus.Location = new System.Drawing.Point(32, 50);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(428, 40);
            this.labelStatus.TabIndex = 6;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Location = new System.Drawing.Point(6, 48);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(20, 20);
            this.pictureBox1.SizeMode = PictureBoxSizeMode.CenterImage;
            this.pictureBox1.TabIndex = 5;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.Visible = false;
            // 
            // labelBottomStatusLine
            // 
            this.labelBottomStatusLine.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.labelBottomStatusLine.Location = new System.Drawing.Point(3, 259);
            this.labelBottomStatusLine.Name = "labelBottomStatusLine";
            this.labelBottomStatusLine.Size = new System.Drawing.Size(457, 19);
            this.labelBottomStatusLine.TabIndex = 2;
            // 
            // label1
            // 
            this.label1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.label1.Location = new System.Drawing.Point(3, 6);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(457, 30);
            this.label1.TabIndex = 0;
            this.label1.Text = "The device is now switched to firmware update mode. This can take a while.";
            // 
            // timerDfuDeviceDetection
            // 
            this.timerDfuDeviceDetection.Interval = 5000;
            this.timerDfuDeviceDetection.Tick += new EventHandler(this.timerDfuDeviceDetection_Tick);
            // 
            // DfuModePage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 305);
            this.Controls.Add(this.panel1);
            this.Name = "DfuModePage";
            this.Text = "DfuModePage";
            this.panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
