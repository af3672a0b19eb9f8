/*
 * A wizard page that picks a firmware package and checks connected devices before the wizard moves
 * on. OnVisible shows the current version, or sends the user back to the start page when there is
 * neither a selected device nor one to recover, and reloads an earlier or recovery package.
 * Browsing leads to SelectFirmwareFile, which calls the virtual LoadFirmwareFile and then
 * owner.IsValidDfuFile, and writes owner.DfuFilename and owner.BuildVectorFilename. OnNext then
 * scans the device names from owner.CsrDfuApi and may set owner.DfuDeviceName. Subclasses change
 * only LoadFirmwareFile and FileFilter.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using FenteVel.Properties;

namespace FenteVel {
    /// <summary>
    /// Wizard page for choosing the firmware package of a LINK 350 dongle (update mode pid
    /// 0xA341); owner.DfuFilename gets the package's dongle firmware. It checks that the right
    /// device is connected before the wizard moves on, as SupremeBuildVectorSelectionPage does.
    /// ApacheHsBuildVectorSelectionPage and DfuOrDongleBuildVectorSelectionPage build on it.
    /// </summary>
    public class ApacheDongleBuildVectorSelectionPage : Form, IWizardPage {
        /// <summary>
        /// Protected so that overriding LoadFirmwareFile methods can reach BuildVectorTempFolder
        /// and FirmwareUpdateModeUsbProductId.
        /// </summary>
        protected MainForm owner;
        // Has a valid firmware file been selected?
        private bool validFirmwareFile;
        /// <summary>
        /// One instance, refilled by every ExtractBuildVectorInfo call; overrides read the fields
        /// they need from it right after that call.
        /// </summary>
        protected BuildVectorInfo buildVectorInfo = new BuildVectorInfo();

        private IContainer components;
        private Panel panel1;
        private Label label2;
        private Button buttonBrowse;
        private TextBox textBoxFirmwareFile;
        private Label label1;
        private Label labelFirmwareVersion;
        protected Label labelNewFirmwareVersionValue;
        private Label labelCurrentFirmwareVersionValue;
        private Label label3;
        private Label labelBottomStatus;

        public ApacheDongleBuildVectorSelectionPage(MainForm parent) {
            owner = parent;
            InitializeComponent();
        }

        public Panel MainPanel { get { return panel1; } }

        public void OnVisible() {
            // Reflects a file made valid on an earlier visit, so returning to the page keeps Next
            // usable.
            owner.EnableNextButton(validFirmwareFile);
            GNDeviceManager.Device selectedDevice = owner.GetSelectedDevice();
            // No selected device means a recovery; without a device to recover either, the page
            // cannot be used at all.
            if (selectedDevice == null) {
                labelCurrentFirmwareVersionValue.Text = "Not available";
                if (owner.GetDeviceToRecover() == null) {
                    MessageBox.Show(Resources.HeadsetConnectionNeeded, Resources.MessageBoxTitle,
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                    owner.GotoStartPage();
                    return;
                }
            }
            else {
                labelCurrentFirmwareVersionValue.Text = selectedDevice.FirmwareVersion;
            }

            // A package chosen before (or downloaded by CheckForUpdatesPage) is loaded again, else
            // the recovery package stored in the project settings for this pid.
            if (owner.BuildVectorFilename != null) {
                SelectFirmwareFile(owner.BuildVectorFilename);
            }
            else if (textBoxFirmwareFile.Text == "" &&
                owner.FirmwareUpdateModeUsbProductId == Settings.Default.RecoveryProductId &&
                !String.IsNullOrEmpty(Settings.Default.RecoveryFirmwareFilename) &&
                Settings.Default.RecoveryFirmwareFilename.EndsWith(".zip")) {
                SelectFirmwareFile(Settings.Default.RecoveryFirmwareFilename);
            }
        }

        public bool OnBack() {
            return true;
        }

        /// <summary>
        /// As SupremeBuildVectorSelectionPage.OnNext: a normal update is refused while a "CSR"
        /// device is in update mode; a recovery needs exactly one, taken as owner.DfuDeviceName,
        /// with the update-mode pid on USB, and the user's confirmation.
        /// </summary>
        public bool OnNext() {
            if (!validFirmwareFile) {
                return false;
            }
            // Every name starting with "CSR" is counted, and DfuDeviceName ends up as the last one
            // seen, which is meaningful only when the count is exactly one.
            int csrDevicesFound = 0;
            foreach (string friendlyName in owner.CsrDfuApi.GetAvailableDevices()) {
                if (friendlyName.StartsWith("CSR")) {
                    owner.DfuDeviceName = friendlyName;
                    csrDevicesFound++;
                }
            }
            string warning = null;
            // A normal update with a device selected: any device already in update mode gives a
            // warning and blocks Next.
            if (owner.GetSelectedDevice() != null) {
                if (csrDevicesFound > 0) {
                    warning = Resources.DfuDevicesFound;
                }
            }
            else if (owner.GetDeviceToRecover() == null) {
                MessageBox.Show(Resources.HeadsetConnectionNeeded, Resources.MessageBoxTitle,
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            else if (csrDevicesFound == 0) {
                warning = Resources.NoDfuDevicesFound;
            }
            else if (csrDevicesFound > 1) {
                warning = Resources.MultipleDfuDevicesFound;
            }
            else if (!owner.DeviceManager.IsUsbDevicePresent(MainForm.GN_OBROLIN_USB_VENDOR_ID, owner.FirmwareUpdateModeUsbProductId)) {
                warning = Resources.SelectedDfuDeviceNotPresent;
            }
            else if (MessageBox.Show(owner, Resources.ConfirmDfu.Replace('|', '\n'), Resources.MessageBoxTitle,
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) {
                return false;
            }
            // Any warning blocks the step. Example: two "CSR" names during a recovery give
            // MultipleDfuDevicesFound, and Next returns false.
            if (warning != null) {
                MessageBox.Show(warning.Replace('|', '\n'), Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        public bool OnCancel() {
            return true;
        }

        public string OnHelp() {
            return null;
        }

        /// <summary>
        /// Virtual so a subclass can offer other file types in the browse dialog.
        /// </summary>
        protected virtual string FileFilter {
            get { return String.Format("{0} (*.zip)|*.zip|{1} (*.*)|*.*", Resources.ZipFiles, Resources.AllFiles); }
        }

        /// <summary>
        /// Reads the package (the reader refuses one for another pid with its message), shows the
        /// new version and returns the firmware file for this pid; null when refused.
        /// </summary>
        protected virtual string LoadFirmwareFile(string filename) {
            // The update-mode pid is passed so that a package for another device is refused, and
            // the method then returns null.
            if (!BuildVectorUtil.ExtractBuildVectorInfo(buildVectorInfo, filename, owner.BuildVectorTempFolder,
                owner.FirmwareUpdateModeUsbProductId)) {
                return null;
            }
            labelNewFirmwareVersionValue.Text = String.Format("{0}", buildVectorInfo.NewDongleFirmwareVersion);
            return buildVectorInfo.DongleFirmwareFilename;
        }

        /// <summary>
        /// Sets owner.DfuFilename to the firmware file checked with owner.IsValidDfuFile, and
        /// owner.BuildVectorFilename to the package it came from (null for a bare .dfu file).
        /// </summary>
        private void SelectFirmwareFile(string filename) {
            string firmwareFile = LoadFirmwareFile(filename);
            // A file counts only if the package yields one and owner.IsValidDfuFile accepts it;
            // otherwise every selection below is cleared.
            validFirmwareFile = firmwareFile != null && owner.IsValidDfuFile(firmwareFile);
            owner.DfuFilename = validFirmwareFile ? firmwareFile : null;
            // When LoadFirmwareFile returns the chosen name itself, there is no package to
            // remember. Example: "a.zip" yields an extracted path that differs from it, so
            // BuildVectorFilename becomes "a.zip", and OnVisible will re-extract it on a later
            // visit.
            owner.BuildVectorFilename = validFirmwareFile && firmwareFile != filename ? filename : null;
            // An empty box after a failure lets OnVisible offer the recovery package again.
            textBoxFirmwareFile.Text = validFirmwareFile ? filename : "";
            labelFirmwareVersion.Visible = validFirmwareFile;
            labelNewFirmwareVersionValue.Visible = validFirmwareFile;
            labelBottomStatus.Visible = validFirmwareFile;
            owner.EnableNextButton(validFirmwareFile);
        }

        private void buttonBrowse_Click(object sender, EventArgs e) {
            // CheckFileExists makes the dialog refuse names that do not exist, so
            // SelectFirmwareFile only gets existing paths.
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.CheckFileExists = true;
            ofd.Title = "Open Firmware File";
            ofd.Filter = FileFilter;
            if (ofd.ShowDialog() == DialogResult.OK) {
                SelectFirmwareFile(ofd.FileName);
            }
            // Disposed whether or not the user picked a file.
            ofd.Dispose();
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.panel1 = new System.Windows.Forms.Panel();
            this.labelBottomStatus = new System.Windows.Forms.Label();
            this.labelCurrentFirmwareVersionValue = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.labelNewFirmwareVersionValue = new System.Windows.Forms.Label();
            this.labelFirmwareVersion = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.buttonBrowse = new System.Windows.Forms.Button();
            this.textBoxFirmwareFile = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.Controls.Add(this.labelBottomStatus);
            this.panel1.Controls.Add(this.labelCurrentFirmwareVersionValue);
            this.panel1.Controls.Add(this.label3);
            this.panel1.Controls.Add(this.labelNewFirmwareVersionValue);
            this.panel1.Controls.Add(this.labelFirmwareVersion);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.buttonBrowse);
            this.panel1.Controls.Add(this.textBoxFirmwareFile);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Location = new System.Drawing.Point(12, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(463, 306);
            this.panel1.TabIndex = 0;
            // 
            // labelBottomStatus
            // 
            this.labelBottomStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.labelBottomStatus.AutoSize = true;
            this.labelBottomStatus.Location = new System.Drawing.Point(5, 283);
            this.labelBottomStatus.Name = "labelBottomStatus";
            this.labelBottomStatus.Size = new System.Drawing.Size(264, 13);
            this.labelBottomStatus.TabIndex = 33;
            this.labelBottomStatus.Text = "Click Next to continue...";
            this.labelBottomStatus.Visible = false;
            // 
            // labelCurrentFirmwareVersionValue
            // 
            this.labelCurrentFirmwareVersionValue.Location = new System.Drawing.Point(136, 13);
            this.labelCurrentFirmwareVersionValue.Name = "labelCurrentFirmwareVersionValue";
            this.labelCurrentFirmwareVersionValue.Size = new System.Drawing.Size(227, 13);
            this.labelCurrentFirmwareVersionValue.TabIndex = 32;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(5, 13);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(123, 13);
            this.label3.TabIndex = 31;
            this.label3.Text = "Current firmware version:";
            // 
            // labelNewFirmwareVersionValue
            // 
            this.labelNewFirmwareVersionValue.Location = new System.Drawing.Point(136, 36);
            this.labelNewFirmwareVersionValue.Name = "labelNewFirmwareVersionValue";
            this.labelNewFirmwareVersionValue.Size = new System.Drawing.Size(227, 13);
            this.labelNewFirmwareVersionValue.TabIndex = 30;
            this.labelNewFirmwareVersionValue.Visible = false;
            // 
            // labelFirmwareVersion
            // 
            this.labelFirmwareVersion.AutoSize = true;
            this.labelFirmwareVersion.Location = new System.Drawing.Point(5, 36);
            this.labelFirmwareVersion.Name = "labelFirmwareVersion";
            this.labelFirmwareVersion.Size = new System.Drawing.Size(111, 13);
            this.labelFirmwareVersion.TabIndex = 29;
            this.labelFirmwareVersion.Text = "New firmware version:";
            this.labelFirmwareVersion.Visible = false;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(5, 68);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(299, 13);
            this.label2.TabIndex = 28;
            this.label2.Text = "Click the Browse button to select the firmware file to download";
            // 
            // buttonBrowse
            // 
            this.buttonBrowse.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonBrowse.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.buttonBrowse.Location = new System.Drawing.Point(369, 94);
            this.buttonBrowse.Name = "buttonBrowse";
            this.buttonBrowse.Size = new System.Drawing.Size(81, 23);
            this.buttonBrowse.TabIndex = 27;
            this.buttonBrowse.Text = "Browse...";
            this.buttonBrowse.UseVisualStyleBackColor = true;
            this.buttonBrowse.Click += new System.EventHandler(this.buttonBrowse_Click);
            // 
            // textBoxFirmwareFile
            // 
            this.textBoxFirmwareFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxFirmwareFile.Location = new System.Drawing.Point(79, 96);
            this.textBoxFirmwareFile.Name = "textBoxFirmwareFile";
            this.textBoxFirmwareFile.ReadOnly = true;
            this.textBoxFirmwareFile.Size = new System.Drawing.Size(284, 20);
            this.textBoxFirmwareFile.TabIndex = 26;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(5, 99);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(68, 13);
            this.label1.TabIndex = 25;
            this.label1.Text = "Firmware file:";
            // 
            // ApacheDongleBuildVectorSelectionPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 330);
            this.Controls.Add(this.panel1);
            this.Name = "ApacheDongleBuildVectorSelectionPage";
            this.Text = "ApacheDongleBuildVectorSelectionPage";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);

        }
    }
}
