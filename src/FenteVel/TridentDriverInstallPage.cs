/*
 * Guides the user through loading the Trident firmware update driver, then waits for the headset
 * to appear in firmware update mode. When the page is shown, it first counts devices already in
 * update mode under each known vendor ID. One such device skips ahead to the next page, and more
 * than one sends the user back. Otherwise the page picks a vendor ID from the owner's selected or
 * recovery device, installs the driver from an INF file, and starts a five-second polling timer.
 * Each tick looks for the device and enables Next once it is found; Cancel stops polling and
 * uninstalls the driver if this page loaded it.
 */
using System.Diagnostics;
using System.Windows.Forms;
using FenteVel.Properties;
using TridentFwUpdate;

namespace FenteVel
{
    public class TridentDriverInstallPage : Form, IWizardPage
    {
        /// <summary>
        /// Number of unsuccessful polls before the status text points the user to Help: 6 misses at
        /// the 5000 ms interval is about 30 seconds.
        /// </summary>
        private const int WARNING_RETRY_COUNT = 6;
        /// <summary>
        /// Wizard hosting this page; it stores the chosen driver vendor ID and controls navigation,
        /// buttons and the cursor.
        /// </summary>
        private MainForm owner;
        /// <summary>
        /// True only after a successful driver install and until a successful uninstall; OnCancel
        /// uninstalls only while it is set.
        /// </summary>
        private bool firmwareUpdateDriverLoaded;
        /// <summary>
        /// Ensures the help hint is written once per visit rather than on every later miss.
        /// </summary>
        private bool deviceDetectionHasTimedOut;
        /// <summary>
        /// Misses counted since the last install; it is reset to zero just before the timer starts.
        /// </summary>
        private int deviceDetectionRetryCount;

        private System.ComponentModel.IContainer components;
        private Panel panel1;
        private Label label1;
        private Label labelBottomStatusLine;
        private Label labelStatus;
        private PictureBox pictureBox1;
        private Timer timerDfuDeviceDetection;
        private Label labelInfo;

        public TridentDriverInstallPage(MainForm parent)
        {
            owner = parent;
            InitializeComponent();
            // Must run after InitializeComponent, because labelInfo is created there; the new font
            // copies the designer font with bold style added.
            labelInfo.Font = new System.Drawing.Font(labelInfo.Font, System.Drawing.FontStyle.Bold);
        }

        #region IWizardPage members

        public Panel MainPanel
        {
            // panel1 holds every control of this page, so exposing it exposes the whole page to
            // the wizard.
            get { return panel1;  }
        }

        public void OnVisible()
        {
            // Resets the page on every visit, so a check mark, status text or enabled Next button
            // left over from an earlier visit does not remain.
            labelStatus.Text = "";
            pictureBox1.Visible = false;
            pictureBox1.Image = global::FenteVel.Properties.Resources.search;
            labelBottomStatusLine.Text = "The driver installation must be completed before you can proceed.";
            firmwareUpdateDriverLoaded = false;
            owner.EnableNextButton(false);

            deviceDetectionHasTimedOut = false;

            // The older vendor ID is checked first, then the newer one. The first vendor with
            // exactly one device already in update mode wins, and driver installation is skipped.
            int numOldDfuHeadsets = TridentFwUpdateApi.GetNumberOfTridentDevicesInFirmwareUpdateMode(MainForm.GN_OBROLIN_USB_VENDOR_ID, owner.FirmwareUpdateModeUsbProductId);
            if (numOldDfuHeadsets > 1)
            {
                MessageBox.Show("More than one Fenlario device is in firmware update mode.\nMake sure only one Fenlario device is attached.", Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Two or more devices make it unclear which one to update, so the user is sent
                // back to detach the extras.
                owner.GotoPreviousPage();
                return;
            }

            if (numOldDfuHeadsets == 1)
            {
                owner.DriverUsbVendorId = MainForm.GN_OBROLIN_USB_VENDOR_ID;
                owner.GotoNextPageAsync();
                return;
            }

            int numNewDfuHeadsets = TridentFwUpdateApi.GetNumberOfTridentDevicesInFirmwareUpdateMode(MainForm.MICRONAS_USB_VENDOR_ID, owner.FirmwareUpdateModeUsbProductId);
            if (numNewDfuHeadsets > 1)
            {
                MessageBox.Show("More than one Fenlario device is in firmware update mode.\nMake sure only one Fenlario device is attached.", Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                owner.GotoPreviousPage();
                return;
            }

            if (numNewDfuHeadsets == 1)
            {
                owner.DriverUsbVendorId = MainForm.MICRONAS_USB_VENDOR_ID;
                owner.GotoNextPageAsync();
                return;                
            }

            // With no device in update mode, the vendor comes from what the owner knows. A
            // selected device uses the older vendor ID, a device to recover uses the newer one,
            // and having neither returns to the start page.
            if (owner.GetSelectedDevice() == null)
            {
                if (owner.GetDeviceToRecover() == null)
                {
                    MessageBox.Show(Resources.HeadsetConnectionNeeded, Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    owner.GotoStartPage();
                    return;
                }
                owner.DriverUsbVendorId = MainForm.MICRONAS_USB_VENDOR_ID;
            }
            else
            {
                owner.DriverUsbVendorId = MainForm.GN_OBROLIN_USB_VENDOR_ID;
            }

            // Major version 6 and later is Windows Vista onward, where installing the driver
            // raises a User Account Control prompt.
            if (System.Environment.OSVersion.Version.Major >= 6)
            {
                MessageBox.Show(
                "After you click OK in this message box you" +
                "\nwill see a User Account Control warning from" +
                "\nWindows. You must click on the Yes button" +
                "\nin the next dialog box to install the" +
                "\nrequired driver.", Resources.MessageBoxTitle,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            labelStatus.Text = "Loading firmware update mode driver...";
            pictureBox1.Visible = true;
            // Lets the status text and icon repaint before the driver install call blocks the UI
            // thread.
            Application.DoEvents();
            // The older INF is the default; only the recovery product ID switches to the newer
            // INF.
            string filepath = System.IO.Path.Combine(Application.StartupPath, "DFU Drivers\\Trident\\Old\\FenlarioUac2.inf");
            if (owner.FirmwareUpdateModeUsbProductId == MainForm.MICRONAS_RECOVERY_USB_PRODUCT_ID)
            {
                filepath = System.IO.Path.Combine(Application.StartupPath, "DFU Drivers\\Trident\\New\\FenlarioTrident.inf");
            }
            // On success, detection continues on the timer instead of blocking here. Back is
            // disabled while polling, leaving Cancel, which also uninstalls the driver, as the way
            // out.
            if (TridentFwUpdateApi.InstallTridentFirmwareUpdateDriver(owner.DriverUsbVendorId, owner.FirmwareUpdateModeUsbProductId, filepath))
            {
                firmwareUpdateDriverLoaded = true;
                owner.UseWaitCursor = true;
                deviceDetectionRetryCount = 0;
                labelStatus.Text = "Detecting device in firmware update mode...";
                timerDfuDeviceDetection.Start();
                owner.EnableBackButton(false);
            }
            else
            {
                // The timer is not started on failure, so the page stays here with Next disabled.
                pictureBox1.Image = global::FenteVel.Properties.Resources.Warning_mini;
                labelStatus.Text = "Failed to load firmware update mode driver";
            }
        }

        /// <summary>
        /// Gets called when the user clicks the Back button to go back to the previous
        /// page. The return value determines whether the aplication really should go
        /// back or just stay on the current page.
        /// </summary>
        /// <returns> </returns>
        public bool OnBack()
        {
            // Stops polling so a later tick does not act on a page that is no longer shown.
            owner.RestoreCursor();
            timerDfuDeviceDetection.Stop();
            return true;
        }

        /// <summary>
        /// Gets called when the user cliks Next to go to the next wizard page. The 
        /// return value determines whether the application really should go on to the
        /// next page or just stay on the current page.
        /// </summary>
        /// <returns></returns>
        public bool OnNext()
        {
            // Recounts under the vendor ID chosen in OnVisible, so exactly one device must still
            // be in update mode when Next is clicked; zero or several keep the user on this page.
            int numNewDfuHeadsets = TridentFwUpdateApi.GetNumberOfTridentDevicesInFirmwareUpdateMode(owner.DriverUsbVendorId, owner.FirmwareUpdateModeUsbProductId);
            if (numNewDfuHeadsets == 0)
            {
                // The resource text marks line breaks with '|', which are replaced with newlines
                // here.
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

        /// <summary>
        /// Gets called when the user clicks Cancel. The return value determines whether
        /// the aplication really should terminate or just stay on the current page.
        /// </summary>
        /// <returns></returns>
        public bool OnCancel()
        {
            owner.RestoreCursor();
            timerDfuDeviceDetection.Stop();

            // Uninstalls only a driver this page installed. Success tells the user to replug the
            // headset, while failure points to Device Manager; Cancel proceeds either way, since
            // true is returned.
            if (firmwareUpdateDriverLoaded)
            {
                if (TridentFwUpdateApi.UninstallTridentFirmwareUpdateDriver(owner.DriverUsbVendorId, owner.FirmwareUpdateModeUsbProductId))
                {
                    firmwareUpdateDriverLoaded = false;
                    MessageBox.Show(
                        "Unplug the Fenlario headset from your PC" +
                        "\nand reinsert it to restore normal mode." +
                        "\n", Resources.MessageBoxTitle,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("Unable to uninstall firmware update driver." +
                        "\nPlease uninstall driver manually in Windows' Device Manger.", Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            return true;
        }

        /// <summary>
        /// Gets called when the user clicks the Help button. The return value 
        /// is either a HTML-page name prefixed by a # to use as an anchor,
        /// or just null to have the application compose a page name from the
        /// current wizard page.
        /// </summary>
        /// <returns></returns>
        public string OnHelp()
        {
            owner.RestoreCursor();
            // Returning null lets the application derive the help page name from the current page.
            return null;
        }

        #endregion

        private void timerDfuDeviceDetection_Tick(object sender, System.EventArgs e)
        {
            // Stopped first so the timer cannot fire again while this tick runs. Each path that
            // should keep polling restarts it, and any path that returns without restarting ends
            // the polling.
            timerDfuDeviceDetection.Stop();

            Trace.WriteLine("timerDfuDeviceDetection_Tick called");

            if (!MainPanel.Visible || !MainPanel.IsHandleCreated || !owner.IsCurrentPage(this))
            {
                // Ends polling for good when the panel is hidden, has no handle yet, or is no
                // longer the wizard's current page.
                return;
            }

            // Retry if the driver is being installed
            if (NativeMethods.CMP_WaitNoPendingInstallEvents(0) != 0)
            {
                // Reached when CMP_WaitNoPendingInstallEvents with a zero timeout returns at once
                // with a nonzero result, meaning install events are still pending. The device
                // count would be premature, so the check is retried on the next tick.
                Trace.WriteLine("Driver installation is in progress");
                timerDfuDeviceDetection.Start();
                return;
            }

            // Check if the device is detected in firmware update mode
            if (TridentFwUpdateApi.GetNumberOfTridentDevicesInFirmwareUpdateMode(owner.DriverUsbVendorId, owner.FirmwareUpdateModeUsbProductId) > 0)
            {
                // Any count above zero counts as found. The timer stays stopped here, and OnNext
                // later insists on exactly one device.
                pictureBox1.Image = global::FenteVel.Properties.Resources.Check;
                labelStatus.Text = "Device is ready for firmware update";
                owner.RestoreCursor();
                owner.EnableNextButton(true);
                labelBottomStatusLine.Text = "Click Next to continue...";
            }
            else
            {
                // Example: misses at 5, 10, …, 30 seconds bring the count to 6, and only then is
                // the hint shown; later misses keep polling without rewriting the text.
                deviceDetectionRetryCount++;
                if (!deviceDetectionHasTimedOut && deviceDetectionRetryCount >= WARNING_RETRY_COUNT)
                {
                    deviceDetectionHasTimedOut = true;
                    labelStatus.Text = "Waiting for driver installation...\nClick the Help button for driver installation help";
                }
                // Polling has no upper limit; it runs until the device appears, the page is left,
                // or Back or Cancel stops the timer.
                timerDfuDeviceDetection.Start();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // components owns the detection timer, so disposing it also disposes the timer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Besides laying out the controls, this sets the 5000 ms polling interval, creates the
        /// timer inside components, and wires it to timerDfuDeviceDetection_Tick.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.panel1 = new Panel();
            this.labelInfo = new Label();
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
            this.panel1.Controls.Add(this.labelInfo);
            this.panel1.Controls.Add(this.labelStatus);
            this.panel1.Controls.Add(this.pictureBox1);
            this.panel1.Controls.Add(this.labelBottomStatusLine);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Location = new System.Drawing.Point(12, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(463, 281);
            this.panel1.TabIndex = 0;
            // 
            // labelInfo
            // 
            this.labelInfo.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.labelInfo.Location = new System.Drawing.Point(3, 32);
            this.labelInfo.Name = "labelInfo";
            this.labelInfo.Size = new System.Drawing.Size(457, 34);
            this.labelInfo.TabIndex = 7;
            this.labelInfo.Text = "You must accept all warning messages from Windows.";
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
            this.labelBottomStatusLine.Text = "The driver installation must be completed before you can proceed.";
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
            this.label1.Text = "The driver required for updating the firmware is now being loaded.";
            // 
            // timerDfuDeviceDetection
            // 
            this.timerDfuDeviceDetection.Interval = 5000;
            this.timerDfuDeviceDetection.Tick += new System.EventHandler(this.timerDfuDeviceDetection_Tick);
            // 
            // TridentDriverInstallPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 305);
            this.Controls.Add(this.panel1);
            this.Name = "TridentDriverInstallPage";
            this.Text = "Trident Driver Installation Page";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
        }
    }

    /// <summary>
    /// Bit values for menu item flags. mfUnchecked, mfString and mfByCommand are all zero, so they
    /// are defaults that cannot be told apart or tested for once combined with other flags.
    /// </summary>
    public enum ItemFlags
    {
        mfUnchecked = 0x0000,
        mfString = 0x0000,
        mfDisabled = 0x0002,
        mfGrayed = 0x0001,
        mfChecked = 0x0008,
        mfPopup = 0x0010,
        mfBarBreak = 0x0020,
        mfBreak = 0x0040,
        mfByPosition = 0x0400,
        mfByCommand = 0x0000,
        mfSeparator = 0x0800
    }
}
