/*
 * Runs the wizard step that switches a GN_TRIDENT device into firmware update mode and polls for
 * it. OnVisible copies UsbVendorId into DriverUsbVendorId, sends ENTER_FIRMWARE_UPDATE_MODE, and
 * on success starts a 5-second timer, shows the wait cursor and disables Back. If sending fails,
 * the status label shows a warning instead of a message box, and Back stays enabled. OnNext lets
 * the wizard advance only when exactly one device answers in update mode under DriverUsbVendorId
 * and FirmwareUpdateModeUsbProductId.
 */
using System;
using System.Windows.Forms;
using FenteVel.Properties;
using TridentFwUpdate;

namespace FenteVel
{
    /// <summary>
    /// Wizard page that switches a GN_TRIDENT device to firmware update mode and waits for it
    /// there. The poll tick, TimerTick, is in ../TridentFwuModePage.TimerTick.cs.
    /// </summary>
    public partial class TridentFwuModePage : Form, IWizardPage
    {
        private MainForm owner;
        // Misses of the poll tick, and whether its notice was shown
        private int _notFoundCount;
        private bool _notFoundOnce;

        private System.ComponentModel.IContainer components;
        private Panel panel1;
        private Label label1;
        private Label labelBottomStatusLine;
        private Label labelStatus;
        private PictureBox pictureBox1;
        private Timer timerDfuDeviceDetection;

        public TridentFwuModePage(MainForm parent)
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
            labelStatus.Text = "";
            pictureBox1.Visible = false;
            owner.EnableNextButton(false);
            // Both tick counters are reset on every visit.
            _notFoundCount = 0;
            _notFoundOnce = false;

            // A null device means nothing is selected; the page goes back to the start page before
            // any vendor id is copied.
            GNDeviceManager.Device device = owner.GetSelectedDevice();
            if (device == null)
            {
                MessageBox.Show(Resources.HeadsetConnectionNeeded, Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                owner.GotoStartPage();
                return;
            }
            // NewTridentDownloadPage downloads to the device in update mode under this vendor id.
            owner.DriverUsbVendorId = owner.UsbVendorId;

            pictureBox1.Visible = true;
            try
            {
                // If this throws, the statements after it in the try are skipped: there is no wait
                // cursor, no timer, and Back stays enabled.
                device.SendCommand("ENTER_FIRMWARE_UPDATE_MODE");
                owner.UseWaitCursor = true;
                labelStatus.Text = "Detecting device in firmware update mode...";
                timerDfuDeviceDetection.Start();
                owner.EnableBackButton(false);
            }
            catch (Exception)
            {
                // The picture, already made visible above, switches from the search image to the
                // warning icon.
                pictureBox1.Image = global::FenteVel.Properties.Resources.Warning_mini;
                labelStatus.Text = Resources.EnterFirmwareUpdateModeFailed;
            }
        }

        public bool OnBack()
        {
            owner.RestoreCursor();
            timerDfuDeviceDetection.Stop();
            return true;
        }

        public bool OnNext()
        {
            // The count decides the result. For example, 0 gives NoDfuDevicesFound, 2 gives
            // MultipleDfuDevicesFound, and only 1 returns true.
            int numNewDfuHeadsets = TridentFwUpdateApi.GetNumberOfTridentDevicesInFirmwareUpdateMode(owner.DriverUsbVendorId, owner.FirmwareUpdateModeUsbProductId);
            if (numNewDfuHeadsets == 0)
            {
                // Both warning resources use '|' for line breaks.
                MessageBox.Show(Resources.NoDfuDevicesFound.Replace('|', '\n'), Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (numNewDfuHeadsets > 1)
            {
                MessageBox.Show(Resources.MultipleDfuDevicesFound.Replace('|', '\n'), Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        public bool OnCancel()
        {
            owner.RestoreCursor();
            // Unlike the ST page, Cancel shows no recovery message here.
            timerDfuDeviceDetection.Stop();
            return true;
        }

        public string OnHelp()
        {
            // Help only restores the cursor; returning null means there is no help text.
            owner.RestoreCursor();
            return null;
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The picture starts hidden with the search image, and the timer calls TimerTick every
        /// 5000 ms once started.
        /// </summary>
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
            this.panel1.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right)));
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
            this.labelStatus.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.labelStatus.Location = new System.Drawing.Point(32, 84);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(428, 40);
            this.labelStatus.TabIndex = 6;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::FenteVel.Properties.Resources.search;
            this.pictureBox1.Location = new System.Drawing.Point(6, 82);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(20, 20);
            this.pictureBox1.SizeMode = PictureBoxSizeMode.CenterImage;
            this.pictureBox1.TabIndex = 5;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.Visible = false;
            // 
            // labelBottomStatusLine
            // 
            this.labelBottomStatusLine.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.labelBottomStatusLine.Location = new System.Drawing.Point(3, 259);
            this.labelBottomStatusLine.Name = "labelBottomStatusLine";
            this.labelBottomStatusLine.Size = new System.Drawing.Size(457, 19);
            this.labelBottomStatusLine.TabIndex = 2;
            this.labelBottomStatusLine.Text = "The device must be in firmware update mode before you can proceed.";
            // 
            // label1
            // 
            this.label1.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(3, 6);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(315, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "The device is now being switched to firmware update mode.";
            // 
            // timerDfuDeviceDetection
            // 
            this.timerDfuDeviceDetection.Interval = 5000;
            this.timerDfuDeviceDetection.Tick += new System.EventHandler(this.TimerTick);
            // 
            // TridentFwuModePage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 305);
            this.Controls.Add(this.panel1);
            this.Name = "TridentFwuModePage";
            this.Text = "Trident Firmware Update Mode Page";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
