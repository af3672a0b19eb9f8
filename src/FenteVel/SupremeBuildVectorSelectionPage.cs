/*
 * Lets the user pick a firmware zip, validates it and prepares the wizard state for the DFU step.
 * OnVisible reads the current firmware version and a language code from the selected device, then
 * reloads either the owner's BuildVectorFilename or the recovery file saved in settings.
 * LoadBuildVectorFile extracts the build vector into buildVectorInfo, checks the updater and
 * firmware versions, and fills the voice-pack combo box. Choosing an entry there validates its DFU
 * file, sets owner.DfuFilename and toggles Next. OnNext then checks which CSR DFU devices are
 * present, depending on whether a device is selected or one is being recovered.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using GNDeviceManager;
using TridentFwUpdate;
using FenteVel.Properties;

namespace FenteVel {
    public class SupremeBuildVectorSelectionPage : Form, IWizardPage {
        private MainForm owner;
        // Has a valid firmware file been selected?
        private bool validFirmwareFile;
        /// <summary>
        /// Language code of the firmware now on the device, derived in OnVisible from the Build
        /// part of its version. LoadBuildVectorFile uses it to preselect the matching voice pack,
        /// so it must be set before the file is loaded.
        /// </summary>
        private int currentLanguageCode;
        /// <summary>
        /// Filled in place by HeadsetBuildVectorInfo.ExtractHeadsetBuildVectorInfo, and replaced
        /// with an empty instance in OnVisible whenever no valid file is selected.
        /// </summary>
        private HeadsetBuildVectorInfo buildVectorInfo;

        private IContainer components;
        private System.Windows.Forms.Panel panel1;
        private Label label2;
        private Button buttonBrowse;
        private TextBox textBoxFirmwareFile;
        private Label label1;
        private Label labelFirmwareVersion;
        private Label labelNewFirmwareVersionValue;
        private Label labelCurrentFirmwareVersionValue;
        private Label label3;
        private Label labelBottomStatus;
        private ComboBox comboBoxLanguage;
        private Label labelLanguage;

        public SupremeBuildVectorSelectionPage(MainForm parent) {
            owner = parent;
            InitializeComponent();
        }

        public Panel MainPanel { get { return panel1; } }

        public void OnVisible() {
            // Reset each time the page is shown, so a code from an earlier device is not reused
            // when the current version can't be parsed.
            currentLanguageCode = 1033;

            owner.EnableNextButton(validFirmwareFile);
            labelBottomStatus.Visible = validFirmwareFile;

            // A page revisited with a valid file keeps its selection and DfuFilename; otherwise
            // the old choice is dropped and the version and language controls are hidden.
            if (!validFirmwareFile || String.IsNullOrEmpty(textBoxFirmwareFile.Text)) {
                owner.DfuFilename = null;

                // Invalidate the build vector
                buildVectorInfo = new HeadsetBuildVectorInfo();

                labelFirmwareVersion.Visible = false;
                labelNewFirmwareVersionValue.Visible = false;
                labelLanguage.Visible = false;
                comboBoxLanguage.Visible = false;
            }
            GNDeviceManager.Device selectedDevice = owner.GetSelectedDevice();
            // With no selected device the page can still go on if the owner has a device to
            // recover; only when neither exists does it return to the start page.
            if (selectedDevice == null) {
                labelCurrentFirmwareVersionValue.Text = "Not available";
                RecoverableDevice deviceToRecover = owner.GetDeviceToRecover();
                if (deviceToRecover == null) {
                    MessageBox.Show(Resources.HeadsetConnectionNeeded, Resources.MessageBoxTitle,
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                    owner.GotoStartPage();
                    return;
                }
            }
            else {
                labelCurrentFirmwareVersionValue.Text = selectedDevice.FirmwareVersion;
                // A version string that Version can't parse, such as one with fewer than two
                // parts, leaves the default language code.
                try {
                    Version version = new Version(selectedDevice.FirmwareVersion);
                    currentLanguageCode = MapFirmwareVersionToLanguageCode(version);
                }
                catch (Exception e) {
                    Trace.WriteLine("Invalid version. Exception: " + e.Message);
                }
            }

            // If we have a valid firmware filename selected already, load it
            if (owner.BuildVectorFilename != null) {
                // Reloading re-runs validation and refills the combo box, whose
                // SelectedIndexChanged handler sets owner.DfuFilename again.
                LoadBuildVectorFile(owner.BuildVectorFilename);
                if (validFirmwareFile) {
                    textBoxFirmwareFile.Text = owner.BuildVectorFilename;
                }
            }
            // Or else try to load a recovery firmware file we have stored in the project settings
            else if (textBoxFirmwareFile.Text == "" && 
                owner.FirmwareUpdateModeUsbProductId == Settings.Default.RecoveryProductId &&
                !String.IsNullOrEmpty(Settings.Default.RecoveryFirmwareFilename) && 
                Settings.Default.RecoveryFirmwareFilename.EndsWith(".zip")) {
                // The recovery file is tried only when nothing is shown yet, the stored product ID
                // matches the update-mode product ID, and the stored name ends in lowercase .zip.
                // The download page saves these entries before a download and clears them after a
                // successful one.
                LoadBuildVectorFile(Settings.Default.RecoveryFirmwareFilename);
                if (validFirmwareFile) {
                    textBoxFirmwareFile.Text = Settings.Default.RecoveryFirmwareFilename;
                    owner.BuildVectorFilename = Settings.Default.RecoveryFirmwareFilename;
                }
            }
        }

        public bool OnBack() {
            return true;
        }

        public bool OnNext() {
            if (!validFirmwareFile) {
                return false;
            }

            // With a normally connected device, any DFU device whose name starts with CSR stops
            // the move with a warning.
            if (owner.GetSelectedDevice() != null) {
                // We may not have a CSR DFU device present
                string[] dfuDevices = owner.CsrDfuApi.GetAvailableDevices();
                int csrDevicesFound = 0;
                foreach (string friendlyName in dfuDevices) {
                    if (friendlyName.StartsWith("CSR")) {
                        csrDevicesFound++;
                    }
                }
                if (csrDevicesFound > 0) {
                    MessageBox.Show(Resources.DfuDevicesFound.Replace('|', '\n'),
                                    Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
            else {
                // Recovery needs exactly one CSR-named DFU device. Zero or more than one stops
                // with a warning, and a single match is accepted only if the update-mode USB
                // product is present and the user confirms.
                RecoverableDevice deviceToRecover = owner.GetDeviceToRecover();
                if (deviceToRecover != null) {
                    // There must be a DFU device present
                    string[] dfuDevices = owner.CsrDfuApi.GetAvailableDevices();
                    int csrDevicesFound = 0;
                    foreach (string friendlyName in dfuDevices) {
                        if (friendlyName.StartsWith("CSR")) {
                            // With several matches this keeps the last name, but that case returns
                            // false below, so a successful return leaves the single match here.
                            owner.DfuDeviceName = friendlyName;
                            csrDevicesFound++;
                        }
                    }
                    if (csrDevicesFound == 0) {
                        MessageBox.Show(Resources.NoDfuDevicesFound.Replace('|', '\n'),
                                        Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }
                    else if (csrDevicesFound == 1) {
                        if (!owner.DeviceManager.IsUsbDevicePresent(MainForm.GN_OBROLIN_USB_VENDOR_ID, owner.FirmwareUpdateModeUsbProductId)) {
                            MessageBox.Show(Resources.SelectedDfuDeviceNotPresent.Replace('|', '\n'),
                                            Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return false;
                        }
                        if (MessageBox.Show(owner, Resources.ConfirmDfu.Replace('|', '\n'), Resources.MessageBoxTitle, 
                            MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) {
                            return false;
                        }
                    }
                    else {
                        MessageBox.Show(Resources.MultipleDfuDevicesFound.Replace('|', '\n'),
                                        Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }
                }
                else {
                    MessageBox.Show(Resources.HeadsetConnectionNeeded, Resources.MessageBoxTitle,
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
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
        /// Reports its result through validFirmwareFile; an extraction exception is shown and
        /// treated as invalid. The updater-version check still runs after a failed extraction,
        /// using whatever buildVectorInfo holds.
        /// </summary>
        private void LoadBuildVectorFile(string filename) {
            try {
                validFirmwareFile = HeadsetBuildVectorInfo.ExtractHeadsetBuildVectorInfo(buildVectorInfo, filename,
                     owner.BuildVectorTempFolder, owner.FirmwareUpdateModeUsbProductId);
            }
            catch (Exception e) {
                MessageBox.Show("XML exception: " + e.Message, Resources.AppMessageBoxTitle, 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                validFirmwareFile = false;
            }

            // Check the FirmwareUpdater version number
            if (buildVectorInfo.MinFirmwareUpdaterVersion != null) {
                Version fwUpdaterThisVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                if (fwUpdaterThisVersion.CompareTo(buildVectorInfo.MinFirmwareUpdaterVersion) < 0) {
                    MessageBox.Show(
                        String.Format("You need to upgrade your Fenlario Firmware Updater\n" +
                        "to version {0} or later in order to load this\nfirmware file.", 
                        buildVectorInfo.MinFirmwareUpdaterVersion),
                        Resources.AppMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    validFirmwareFile = false;
                }
            }

            if (validFirmwareFile) { 
                // Check that it has a Firmware Version number
                if (buildVectorInfo.FirmwareVersion != null) {
                    textBoxFirmwareFile.Text = filename;
                    labelFirmwareVersion.Visible = true;
                    labelNewFirmwareVersionValue.Text = buildVectorInfo.FirmwareVersion.ToString();
                    labelNewFirmwareVersionValue.Visible = true;
                }
                else {
                    MessageBox.Show("This is not a valid firmware file", Resources.MessageBoxTitle,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    validFirmwareFile = false;
                    return;
                }

                // Clearing drops the designer's placeholder items and any earlier entries. The
                // index chosen below falls back to 0 when no entry matches currentLanguageCode,
                // and if several entries match, the last one wins.
                comboBoxLanguage.Items.Clear();
                int languageModeIndexToSelect = 0;
                // Setting SelectedIndex after this loop raises
                // comboBoxLanguage_SelectedIndexChanged, which overwrites validFirmwareFile with
                // owner.IsValidDfuFile for the chosen entry.
                for (int i = 0; i < buildVectorInfo.FirmwareFiles.Count; i++) {
                    HeadsetBuildVectorInfo.FirmwareInfo firmwareInfo = buildVectorInfo.FirmwareFiles[i];
                    comboBoxLanguage.Items.Add(firmwareInfo);
                    if (firmwareInfo.LanguageCode == this.currentLanguageCode) {
                        languageModeIndexToSelect = i;
                    }
                }

                // Automatically select the language mode currently in use
                comboBoxLanguage.SelectedIndex = languageModeIndexToSelect;
                labelLanguage.Visible = true;
                comboBoxLanguage.Visible = true;
            }
        }

        private void buttonBrowse_Click(object sender, EventArgs e) {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.CheckFileExists = true;
            ofd.Title = "Open Firmware File";
            ofd.Filter = String.Format("{0} (*.zip)|*.zip|{1} (*.*)|*.*", Resources.ZipFiles, Resources.AllFiles);
            // Opens the dialog at the saved recovery file when it still exists on disk.
            if (!String.IsNullOrEmpty(Settings.Default.RecoveryFirmwareFilename) && File.Exists(Settings.Default.RecoveryFirmwareFilename)) {
                ofd.FileName = Settings.Default.RecoveryFirmwareFilename;
            }
            if (ofd.ShowDialog() == DialogResult.OK) {
                LoadBuildVectorFile(ofd.FileName);
                if (validFirmwareFile) {
                    // Only a valid file is stored on the owner; a rejected one clears the owner's
                    // filenames and hides the version and language controls in the else branch.
                    owner.BuildVectorFilename = ofd.FileName;

                    try {
                        // Example: a current version of 2.5.7 becomes 2.5.0, so a file at 2.4.9
                        // compares below it and triggers the downgrade warning, while 2.5.1 does
                        // not. If the label reads Not available, parsing throws and no warning is
                        // shown.
                        Version currentVersion = new Version(labelCurrentFirmwareVersionValue.Text);
                        // Compare on major and minor only
                        currentVersion = new Version(currentVersion.Major, currentVersion.Minor, 0);

                        int compareResult = buildVectorInfo.FirmwareVersion.CompareTo(currentVersion);
                        if (compareResult < 0) {
                            MessageBox.Show(Resources.FirmwareDowngradeWarning.Replace('|', '\n'),
                                Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                    catch (Exception) {
                        // OK
                    }
                }
                else {
                    owner.BuildVectorFilename = null;
                    owner.DfuFilename = null;
                    textBoxFirmwareFile.Text = "";
                    labelFirmwareVersion.Visible = false;
                    labelNewFirmwareVersionValue.Visible = false;
                    labelLanguage.Visible = false;
                    comboBoxLanguage.Visible = false;
                }
            }

            ofd.Dispose();
        }

        private void comboBoxLanguage_SelectedIndexChanged(object sender, EventArgs e) {
            // The list holds FirmwareInfo entries once LoadBuildVectorFile has filled it; the
            // as-cast yields null for the designer's string items or no selection, and then
            // nothing changes.
            HeadsetBuildVectorInfo.FirmwareInfo selectedFirmwareInfo = comboBoxLanguage.SelectedItem as HeadsetBuildVectorInfo.FirmwareInfo;
            if (selectedFirmwareInfo != null) {
                // An invalid DFU file disables Next and leaves owner.DfuFilename at its previous
                // value.
                validFirmwareFile = owner.IsValidDfuFile(selectedFirmwareInfo.FirmwareFilename);
                owner.EnableNextButton(validFirmwareFile);
                labelBottomStatus.Visible = validFirmwareFile;
                if (validFirmwareFile) {
                    owner.DfuFilename = selectedFirmwareInfo.FirmwareFilename;
                }
            }
        }

        /// <summary>
        /// Maps the Build part of the device's version to a language code, and Build values outside
        /// 0 to 9 keep the default. Example: version 3.1.2 has Build 2 and yields 1031, while 3.1
        /// has Build -1 and yields 1033.
        /// </summary>
        private int MapFirmwareVersionToLanguageCode(Version fwVersion) {
            int languageCode = 1033;
            switch (fwVersion.Build) {
                case 0:
                    languageCode = 1033;
                    break;
                case 1:
                    languageCode = 1036;
                    break;
                case 2:
                    languageCode = 1031;
                    break;
                case 3:
                    languageCode = 0x0004;
                    break;
                case 4:
                    languageCode = 1041;
                    break;
                case 5:
                    languageCode = 1049;
                    break;
                case 6:
                    languageCode = 1040;
                    break;
                case 7:
                    languageCode = 1045;
                    break;
                case 8:
                    languageCode = 1043;
                    break;
                case 9:
                    languageCode = 3082;
                    break;
            } // switch (fwVersion.Build)
            return languageCode;
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.panel1 = new System.Windows.Forms.Panel();
            this.comboBoxLanguage = new System.Windows.Forms.ComboBox();
            this.labelLanguage = new System.Windows.Forms.Label();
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
            this.panel1.Controls.Add(this.comboBoxLanguage);
            this.panel1.Controls.Add(this.labelLanguage);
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
            // comboBoxLanguage
            // 
            this.comboBoxLanguage.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxLanguage.FormattingEnabled = true;
            this.comboBoxLanguage.Items.AddRange(new object[] {
            "Deutsch",
            "Français",
            "US English"});
            this.comboBoxLanguage.Location = new System.Drawing.Point(117, 139);
            this.comboBoxLanguage.Name = "comboBoxLanguage";
            this.comboBoxLanguage.Size = new System.Drawing.Size(125, 21);
            this.comboBoxLanguage.TabIndex = 35;
            this.comboBoxLanguage.SelectedIndexChanged += new System.EventHandler(this.comboBoxLanguage_SelectedIndexChanged);
            // 
            // labelLanguage
            // 
            this.labelLanguage.AutoSize = true;
            this.labelLanguage.Location = new System.Drawing.Point(5, 142);
            this.labelLanguage.Name = "labelLanguage";
            this.labelLanguage.Size = new System.Drawing.Size(106, 13);
            this.labelLanguage.TabIndex = 34;
            this.labelLanguage.Text = "Headset voice pack:";
            // 
            // labelBottomStatus
            // 
            this.labelBottomStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.labelBottomStatus.AutoSize = true;
            this.labelBottomStatus.Location = new System.Drawing.Point(5, 283);
            this.labelBottomStatus.Name = "labelBottomStatus";
            this.labelBottomStatus.Size = new System.Drawing.Size(264, 13);
            this.labelBottomStatus.TabIndex = 33;
            this.labelBottomStatus.Text = "Click Next to bring device into firmware update mode...";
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
            // 
            // labelFirmwareVersion
            // 
            this.labelFirmwareVersion.AutoSize = true;
            this.labelFirmwareVersion.Location = new System.Drawing.Point(5, 36);
            this.labelFirmwareVersion.Name = "labelFirmwareVersion";
            this.labelFirmwareVersion.Size = new System.Drawing.Size(111, 13);
            this.labelFirmwareVersion.TabIndex = 29;
            this.labelFirmwareVersion.Text = "New firmware version:";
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
            // SupremeBuildVectorSelectionPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 330);
            this.Controls.Add(this.panel1);
            this.Name = "SupremeBuildVectorSelectionPage";
            this.Text = "SupremeBuildVectorSelectionPage";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);

        }
    }
}
