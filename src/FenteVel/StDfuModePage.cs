/*
 * Runs the wizard step that puts the selected ST device into firmware update mode and then polls
 * for it. OnVisible resets the per-visit state and sends ENTER_FIRMWARE_UPDATE_MODE to the
 * selected device. Only if that succeeds does it start the 5-second detection timer, disable Back
 * and show the wait cursor. Back and Cancel both stop the timer and restore the cursor. Cancel
 * also warns the user how to recover once the command has been sent.
 */
using System;
using System.Windows.Forms;
using FenteVel.Properties;

namespace FenteVel
{
    /// <summary>
    /// Wizard page that switches the selected ST device to firmware update mode. The poll tick
    /// (DisplayTimerTick, in ../StDfuModePage.DisplayTimerTick.cs) sets owner.DfuDeviceName to
    /// the device path the ST DFU API gives and enables Next.
    /// </summary>
    public partial class StDfuModePage : Form, IWizardPage
    {
        private MainForm owner;
        /// <summary>
        /// Reset on every OnVisible, together with deviceDetectionRetryCount, so a new visit never
        /// starts with counts from an earlier one.
        /// </summary>
        private bool deviceDetectionHasTimedOut;
        private int deviceDetectionRetryCount;
        /// <summary>
        /// Set only after the command was sent without throwing; OnCancel shows the recovery
        /// warning while it is true and then clears it, so the warning appears at most once per
        /// visit.
        /// </summary>
        private bool showHowToExitDfuModeMessage;

        private System.ComponentModel.IContainer components;
        private Panel panel1;
        private Label label1;
        private Label labelBottomStatusLine;
        private Label labelStatus;
        private PictureBox pictureBox1;
        private Timer timerDfuDeviceDetection;

        public StDfuModePage(MainForm parent)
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
            pictureBox1.Image = Resources.search;
            pictureBox1.Visible = false;
            deviceDetectionHasTimedOut = false;
            deviceDetectionRetryCount = 0;
            showHowToExitDfuModeMessage = false;
            // Next is disabled on every entry, including re-entry after Back.
            owner.EnableNextButton(false);

            // A null device means nothing is selected, so the page returns to the start page
            // without sending any command.
            GNDeviceManager.Device device = owner.GetSelectedDevice();
            if (device == null)
            {
                MessageBox.Show(Resources.HeadsetConnectionNeeded, Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                owner.GotoStartPage();
                return;
            }

            try
            {
                // Any exception lands in the catch, where the timer stays stopped and
                // showHowToExitDfuModeMessage stays false, so Cancel gives no recovery warning.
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
            // Back is disabled while polling; Cancel still stops the timer through OnCancel.
            owner.EnableBackButton(false);
            // With Interval 5000, the first tick fires about 5 s after this call.
            timerDfuDeviceDetection.Start();
        }

        public bool OnBack()
        {
            owner.RestoreCursor();
            timerDfuDeviceDetection.Stop();
            return true;
        }

        public bool OnNext()
        {
            // The resource uses '|' for line breaks. Only OK returns true, so choosing Cancel in
            // the dialog keeps the user on this page.
            return MessageBox.Show(owner, Resources.ConfirmDfu.Replace('|', '\n'), Resources.MessageBoxTitle,
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK;
        }

        public bool OnCancel()
        {
            owner.RestoreCursor();
            timerDfuDeviceDetection.Stop();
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

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The timer is created in the components container, so Dispose releases it; its Tick calls
        /// DisplayTimerTick every 5000 ms.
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
            this.timerDfuDeviceDetection.Tick += new EventHandler(this.DisplayTimerTick);
            // 
            // DfuModePage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 305);
            this.Controls.Add(this.panel1);
            this.Name = "StDfuModePage";
            this.Text = "StDfuModePage";
            this.panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
