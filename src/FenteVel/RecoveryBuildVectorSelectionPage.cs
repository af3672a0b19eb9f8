/*
 * Lets the user pick a firmware package for a device in firmware update mode and turns it into the
 * BuildVectorInfo handed to the owner. LoadBuildVectorFile fills buildVectorInfo and the region
 * list. Its result sets validFirmwareFile, which gates the Next button, the status label and the
 * info panel. Choosing a region copies that region's language pack into buildVectorInfo. OnVisible
 * first resets or keeps the current choice, then may reload the package that StDfuDownloadPage
 * stored for an interrupted update; OnNext refuses with false until a valid package is loaded.
 */
using System;
using System.Text;
using System.Windows.Forms;
using FenteVel.Properties;

namespace FenteVel
{
    /// <summary>
    /// Wizard page that chooses the firmware package for a device found in firmware update mode.
    /// No versions can be read from such a device, so OnNext hands owner.BuildVector on with every
    /// component of the package marked for update.
    /// </summary>
    public class RecoveryBuildVectorSelectionPage : Form, IWizardPage
    {
        public RecoveryBuildVectorSelectionPage(MainForm parent)
        {
            owner = parent;
            InitializeComponent();
        }

        #region IWizardPage Members

        public System.Windows.Forms.Panel MainPanel
        {
            get { return panel1; }
        }

        public bool OnBack()
        {
            return true;
        }

        public bool OnNext()
        {
            if (validFirmwareFile == false)
            {
                return false;
            }

            // Each flag is true just when the package supplied that component's file. For example,
            // a package with only base processor and graphics files sets those two flags and
            // leaves the other five false.
            buildVectorInfo.UpdateBaseProcessorFirmware = buildVectorInfo.BaseProcessorFirmwareFilename != null;
            buildVectorInfo.UpdateBluetoothFirmware = buildVectorInfo.BluetoothFirmwareFilename != null;
            buildVectorInfo.UpdateUsbControllerFirmware = buildVectorInfo.UsbControllerFirmwareFilename != null;
            buildVectorInfo.UpdateMmiProcessorFirmware = buildVectorInfo.MmiProcessorFirmwareFilename != null;
            buildVectorInfo.UpdateHeadsetFirmware = buildVectorInfo.HeadsetFirmwareFilename != null;
            buildVectorInfo.UpdateGraphics = buildVectorInfo.GraphicsFilename != null;
            // Set by the region choice.
            buildVectorInfo.UpdateLanguagePack = buildVectorInfo.LanguagePackFilename != null;

            // The same object is handed over, so later region changes on this page also reach
            // owner.BuildVector.
            owner.BuildVector = buildVectorInfo;
            return true;
        }

        public bool OnCancel()
        {
            return true;
        }

        public string OnHelp()
        {
            return null;
        }

        /// <summary>
        /// Reloads the package of an interrupted update of this product, if one was stored.
        /// </summary>
        public void OnVisible()
        {
            // Restores the controls from the last load, so coming back to a page that holds a
            // valid package keeps Next usable.
            owner.EnableNextButton(validFirmwareFile);
            labelBottomStatus.Visible = validFirmwareFile;
            panelNewFirmwareInfo.Visible = validFirmwareFile;

            // An invalid or absent package starts over with an empty BuildVectorInfo, while a
            // valid one is kept together with its region choice. Because buildVectorInfo starts
            // null, this also creates the object that LoadBuildVectorFile passes to
            // ExtractBuildVectorInfo.
            if (validFirmwareFile == false || String.IsNullOrEmpty(textBoxFirmwareFile.Text))
            {
                buildVectorInfo = new BuildVectorInfo();
                comboBoxNewRegion.Items.Clear();
                labelLanguagesInRegion.Text = "";
            }

            // Without a device to recover, the page returns to the start page and skips the reload
            // below.
            if (owner.GetDeviceToRecover() == null)
            {
                MessageBox.Show(Resources.HeadsetConnectionNeeded, Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                owner.GotoStartPage();
                return;
            }

            // Reloads only when nothing is chosen yet, the stored product id equals the current
            // device's and the stored name ends in ".zip". The test is case-sensitive, so "FW.ZIP"
            // is not reloaded, and the cleared values (an empty name and 0) fail the name test.
            if (String.IsNullOrEmpty(textBoxFirmwareFile.Text) &&
                owner.FirmwareUpdateModeUsbProductId == Settings.Default.RecoveryProductId &&
                !String.IsNullOrEmpty(Settings.Default.RecoveryFirmwareFilename) &&
                Settings.Default.RecoveryFirmwareFilename.EndsWith(".zip"))
            {
                LoadBuildVectorFile(Settings.Default.RecoveryFirmwareFilename);
                if (validFirmwareFile)
                {
                    // The path is recorded on the owner only when the stored package still loads.
                    owner.BuildVectorFilename = Settings.Default.RecoveryFirmwareFilename;
                    owner.EnableNextButton(true);
                    labelBottomStatus.Visible = true;
                }
            }
        }

        #endregion

        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.CheckFileExists = true;
            dlg.Title = "Open Firmware File";
            dlg.Filter = String.Format("{0} (*.zip)|*.zip|{1} (*.*)|*.*", Resources.ZipFiles, Resources.AllFiles);

            if (dlg.ShowDialog() == DialogResult.OK)
            {
                LoadBuildVectorFile(dlg.FileName);
                // A failed load clears the owner's path, so it does not keep a path whose package
                // failed to load.
                owner.BuildVectorFilename = validFirmwareFile ? dlg.FileName : null;
            }
            dlg.Dispose();
            // Also runs after the dialog is cancelled, restoring the controls from whatever the
            // last load left.
            owner.EnableNextButton(validFirmwareFile);
            labelBottomStatus.Visible = validFirmwareFile;
        }

        /// <summary>
        /// Fills buildVectorInfo from the package and offers the regions that have a language pack.
        /// </summary>
        private void LoadBuildVectorFile(string filename)
        {
            // Cleared first, so the regions of a previously loaded package do not remain when this
            // one fails.
            comboBoxNewRegion.Items.Clear();
            labelLanguagesInRegion.Text = "";
            try
            {
                // Any exception while reading the package is reported and counts as an invalid
                // file.
                validFirmwareFile = BuildVectorUtil.ExtractBuildVectorInfo(buildVectorInfo, filename, owner.BuildVectorTempFolder, owner.FirmwareUpdateModeUsbProductId);
            }
            catch (Exception xmlEx)
            {
                MessageBox.Show("XML exception: " + xmlEx.Message, Resources.AppMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                validFirmwareFile = false;
            }

            if (buildVectorInfo.MinFirmwareUpdaterVersion != null)
            {
                Version updaterVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                if (updaterVersion.CompareTo(buildVectorInfo.MinFirmwareUpdaterVersion) < 0)
                {
                    MessageBox.Show("You need to upgrade your Fenlario Firmware Updater\nto version " + buildVectorInfo.MinFirmwareUpdaterVersion + " or later in order to load this\nfirmware file.",
                        Resources.AppMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    validFirmwareFile = false;
                }
            }

            if (validFirmwareFile)
            {
                labelNewVersion.Text = String.Format("{0}  {1}", buildVectorInfo.MainVersion.ToString(), buildVectorInfo.ExtendedVersionInfo);
                textBoxFirmwareFile.Text = filename;
                panelNewFirmwareInfo.Visible = true;
                // Only regions that have a language pack file are offered.
                foreach (BuildVectorInfo.Region r in buildVectorInfo.Regions)
                {
                    if (r.languagePackFilename != null)
                    {
                        comboBoxNewRegion.Items.Add(new NameIdPair(r.regionCode, Converter.GetRegionName(r.regionCode)));
                    }
                }
                // The region controls show only when at least one region was offered.
                comboBoxNewRegion.Visible = labelNewRegionStatic.Visible = labelAvailableLanguagesNew.Visible = labelLanguagesInRegion.Visible = comboBoxNewRegion.Items.Count > 0;
                if (comboBoxNewRegion.Items.Count > 0)
                {
                    // Setting the index raises SelectedIndexChanged, which copies the first listed
                    // region's language pack into buildVectorInfo. With no regions nothing is
                    // selected, so LanguagePackFilename keeps whatever ExtractBuildVectorInfo
                    // left.
                    comboBoxNewRegion.SelectedIndex = 0;
                }
            }
            else
            {
                // On failure the text box is emptied, so OnVisible later treats the page as having
                // no package.
                panelNewFirmwareInfo.Visible = false;
                textBoxFirmwareFile.Text = "";
            }
        }

        /// <summary>
        /// Takes the language pack of the chosen region.
        /// </summary>
        private void comboBoxNewRegion_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedItem is null when nothing is selected, and then nothing changes.
            NameIdPair pair = (NameIdPair)comboBoxNewRegion.SelectedItem;
            if (pair != null)
            {
                StringBuilder tmpLanguageList = new StringBuilder();
                // The first region with a matching code wins; its language pack version, file and
                // code replace those in buildVectorInfo.
                foreach (BuildVectorInfo.Region r in buildVectorInfo.Regions)
                {
                    if (r.regionCode == pair.Id)
                    {
                        foreach (NameIdPair li in r.languages)
                        {
                            tmpLanguageList.AppendFormat("{0}, ", li.Name);
                        }
                        buildVectorInfo.NewLanguagePackVersion = r.languagePackVersion;
                        buildVectorInfo.LanguagePackFilename = r.languagePackFilename;
                        buildVectorInfo.NewRegionCode = r.regionCode;
                        break;
                    }
                }
                // Each name was followed by ", ", so trimming commas and spaces turns "English,
                // German, " into "English, German".
                labelLanguagesInRegion.Text = tmpLanguageList.ToString().TrimEnd(',', ' ');
            }
        }

        #region Designer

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
            this.panel1 = new System.Windows.Forms.Panel();
            this.labelBottomStatus = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.textBoxFirmwareFile = new System.Windows.Forms.TextBox();
            this.labelFirmwareFile = new System.Windows.Forms.Label();
            this.buttonBrowse = new System.Windows.Forms.Button();
            this.panelNewFirmwareInfo = new System.Windows.Forms.Panel();
            this.labelNewVersion = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.labelNewRegionStatic = new System.Windows.Forms.Label();
            this.comboBoxNewRegion = new System.Windows.Forms.ComboBox();
            this.labelAvailableLanguagesNew = new System.Windows.Forms.Label();
            this.labelLanguagesInRegion = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.panelNewFirmwareInfo.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.Controls.Add(this.labelBottomStatus);
            this.panel1.Controls.Add(this.groupBox2);
            this.panel1.Location = new System.Drawing.Point(12, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(463, 312);
            this.panel1.TabIndex = 0;
            // 
            // labelBottomStatus
            // 
            this.labelBottomStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.labelBottomStatus.AutoSize = true;
            this.labelBottomStatus.Location = new System.Drawing.Point(14, 294);
            this.labelBottomStatus.Name = "labelBottomStatus";
            this.labelBottomStatus.Size = new System.Drawing.Size(264, 13);
            this.labelBottomStatus.TabIndex = 2;
            this.labelBottomStatus.Text = "Click Next to recover the device...";
            this.labelBottomStatus.Visible = false;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.textBoxFirmwareFile);
            this.groupBox2.Controls.Add(this.labelFirmwareFile);
            this.groupBox2.Controls.Add(this.buttonBrowse);
            this.groupBox2.Controls.Add(this.panelNewFirmwareInfo);
            this.groupBox2.Location = new System.Drawing.Point(8, 3);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(444, 188);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "New firmware";
            // 
            // textBoxFirmwareFile
            // 
            this.textBoxFirmwareFile.Location = new System.Drawing.Point(74, 21);
            this.textBoxFirmwareFile.Name = "textBoxFirmwareFile";
            this.textBoxFirmwareFile.ReadOnly = true;
            this.textBoxFirmwareFile.Size = new System.Drawing.Size(276, 20);
            this.textBoxFirmwareFile.TabIndex = 6;
            // 
            // labelFirmwareFile
            // 
            this.labelFirmwareFile.AutoSize = true;
            this.labelFirmwareFile.Location = new System.Drawing.Point(6, 24);
            this.labelFirmwareFile.Name = "labelFirmwareFile";
            this.labelFirmwareFile.Size = new System.Drawing.Size(68, 13);
            this.labelFirmwareFile.TabIndex = 5;
            this.labelFirmwareFile.Text = "Firmware file:";
            // 
            // buttonBrowse
            // 
            this.buttonBrowse.Location = new System.Drawing.Point(356, 19);
            this.buttonBrowse.Name = "buttonBrowse";
            this.buttonBrowse.Size = new System.Drawing.Size(80, 23);
            this.buttonBrowse.TabIndex = 7;
            this.buttonBrowse.Text = "Browse...";
            this.buttonBrowse.UseVisualStyleBackColor = true;
            this.buttonBrowse.Click += new System.EventHandler(this.buttonBrowse_Click);
            // 
            // panelNewFirmwareInfo
            // 
            this.panelNewFirmwareInfo.Controls.Add(this.labelLanguagesInRegion);
            this.panelNewFirmwareInfo.Controls.Add(this.labelNewVersion);
            this.panelNewFirmwareInfo.Controls.Add(this.label3);
            this.panelNewFirmwareInfo.Controls.Add(this.labelNewRegionStatic);
            this.panelNewFirmwareInfo.Controls.Add(this.labelAvailableLanguagesNew);
            this.panelNewFirmwareInfo.Controls.Add(this.comboBoxNewRegion);
            this.panelNewFirmwareInfo.Location = new System.Drawing.Point(6, 53);
            this.panelNewFirmwareInfo.Name = "panelNewFirmwareInfo";
            this.panelNewFirmwareInfo.Size = new System.Drawing.Size(430, 128);
            this.panelNewFirmwareInfo.TabIndex = 4;
            this.panelNewFirmwareInfo.Visible = false;
            // 
            // labelNewVersion
            // 
            this.labelNewVersion.AutoSize = true;
            this.labelNewVersion.Location = new System.Drawing.Point(65, 2);
            this.labelNewVersion.Name = "labelNewVersion";
            this.labelNewVersion.Size = new System.Drawing.Size(76, 13);
            this.labelNewVersion.TabIndex = 10;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(0, 2);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(45, 13);
            this.label3.TabIndex = 9;
            this.label3.Text = "Version:";
            // 
            // labelNewRegionStatic
            // 
            this.labelNewRegionStatic.AutoSize = true;
            this.labelNewRegionStatic.Location = new System.Drawing.Point(0, 26);
            this.labelNewRegionStatic.Name = "labelNewRegionStatic";
            this.labelNewRegionStatic.Size = new System.Drawing.Size(44, 13);
            this.labelNewRegionStatic.TabIndex = 1;
            this.labelNewRegionStatic.Text = "Region:";
            // 
            // comboBoxNewRegion
            // 
            this.comboBoxNewRegion.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxNewRegion.FormattingEnabled = true;
            this.comboBoxNewRegion.Location = new System.Drawing.Point(112, 23);
            this.comboBoxNewRegion.Name = "comboBoxNewRegion";
            this.comboBoxNewRegion.Size = new System.Drawing.Size(145, 21);
            this.comboBoxNewRegion.Sorted = true;
            this.comboBoxNewRegion.TabIndex = 2;
            this.comboBoxNewRegion.SelectedIndexChanged += new System.EventHandler(this.comboBoxNewRegion_SelectedIndexChanged);
            // 
            // labelAvailableLanguagesNew
            // 
            this.labelAvailableLanguagesNew.AutoSize = true;
            this.labelAvailableLanguagesNew.Location = new System.Drawing.Point(0, 51);
            this.labelAvailableLanguagesNew.Name = "labelAvailableLanguagesNew";
            this.labelAvailableLanguagesNew.Size = new System.Drawing.Size(106, 13);
            this.labelAvailableLanguagesNew.TabIndex = 3;
            this.labelAvailableLanguagesNew.Text = "Languages in region:";
            // 
            // labelLanguagesInRegion
            // 
            this.labelLanguagesInRegion.Location = new System.Drawing.Point(112, 51);
            this.labelLanguagesInRegion.Name = "labelLanguagesInRegion";
            this.labelLanguagesInRegion.Size = new System.Drawing.Size(315, 40);
            this.labelLanguagesInRegion.TabIndex = 38;
            // 
            // RecoveryBuildVectorSelectionPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 336);
            this.Controls.Add(this.panel1);
            this.Name = "RecoveryBuildVectorSelectionPage";
            this.Text = "RecoveryBuildVectorSelectionPage";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.panelNewFirmwareInfo.ResumeLayout(false);
            this.panelNewFirmwareInfo.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        private MainForm owner;
        /// <summary>
        /// Gates OnNext, the Next button and the status label; only LoadBuildVectorFile sets it.
        /// </summary>
        private bool validFirmwareFile = false;
        /// <summary>
        /// Null until the first OnVisible, then filled by LoadBuildVectorFile and the region choice
        /// before OnNext passes it to owner.BuildVector.
        /// </summary>
        private BuildVectorInfo buildVectorInfo = null;
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label labelBottomStatus;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.TextBox textBoxFirmwareFile;
        private System.Windows.Forms.Label labelFirmwareFile;
        private System.Windows.Forms.Button buttonBrowse;
        private System.Windows.Forms.Panel panelNewFirmwareInfo;
        private System.Windows.Forms.Label labelNewVersion;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label labelNewRegionStatic;
        private System.Windows.Forms.ComboBox comboBoxNewRegion;
        private System.Windows.Forms.Label labelAvailableLanguagesNew;
        private System.Windows.Forms.Label labelLanguagesInRegion;
    }
}
