/*
 * A wizard page where the user picks a firmware file to recover a device, and where Next checks
 * that exactly one matching firmware-update target is attached. OnVisible may prefill the file
 * from saved settings, checks it again with owner.IsValidDfuFile and enables Next to match. The
 * Browse handler takes a .dfu file directly, or unpacks a .zip into owner.BuildVectorTempFolder
 * and uses the single .dfu inside. Both paths store the result in owner.DfuFilename and share
 * validDfuFile, which drives the Next button. OnNext sets owner.DfuDeviceName according to the
 * protocol, then asks the user to confirm.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using GNLibrary;


namespace FenteVel
{
    public class RecoveryDfuFilePage : Form, IWizardPage
    {
        private MainForm owner;
        /// <summary>
        /// Starts false, so Next stays disabled until a file passes owner.IsValidDfuFile; OnVisible
        /// keeps the previous value when it has no file to check.
        /// </summary>
        private bool validDfuFile;

        private IContainer components;
        private Panel panel1;
        private Button buttonBrowse;
        private TextBox textBoxDfuFile;
        private Label label1;
        private Label labelTitle;

                
		public RecoveryDfuFilePage(MainForm parent)
		{
			owner = parent;
			InitializeComponent();
		}

        #region IWizardPage Members

        public Panel MainPanel
        {
            get { return panel1; }
        }

        public bool OnBack()
        {
            return true;
        }

        /// <summary>
        /// Returning false keeps the wizard on this page; each failed device check shows its own
        /// warning first.
        /// </summary>
        public bool OnNext()
        {
            if (owner.FirmwareUpdateProtocol == FirmwareUpdateProtocol.CSR_DFU)
            {
                // Counts names that start with "CSR", and owner.DfuDeviceName ends up as the last
                // match; for example ["CSR A", "X", "CSR B"] gives count 2 and the
                // multiple-devices warning.
                string[] csrDevices = owner.CsrDfuApi.GetAvailableDevices();
                int count = 0;
                foreach (string csrDevice in csrDevices)
                    if (csrDevice.StartsWith("CSR"))
                    {
                        owner.DfuDeviceName = csrDevice;
                        count++;
                    }
                if (count == 0)
                {
                    // The resource strings use '|' as a line separator, turned into newlines for
                    // the message box.
                    MessageBox.Show(Properties.Resources.NoDfuDevicesFound.Replace('|', '\n'), 
                        Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                else if (count == 1)
                {
                    // A single CSR name is accepted only if the vendor/product pair is also
                    // present on USB.
                    if (!owner.DeviceManager.IsUsbDevicePresent(MainForm.GN_OBROLIN_USB_VENDOR_ID, owner.FirmwareUpdateModeUsbProductId))
                    {
                        MessageBox.Show(Properties.Resources.SelectedDfuDeviceNotPresent.Replace('|', '\n'), 
                            Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }
                }
                else
                {
                    MessageBox.Show(Properties.Resources.MultipleDfuDevicesFound.Replace('|', '\n'), 
                        Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
            else if (owner.FirmwareUpdateProtocol == FirmwareUpdateProtocol.ST_DFU)
            {
                // A null path means no device with this vendor/product pair was found.
                string devicePath = owner.StDfuApi.GetUsbDevicePath(MainForm.GN_OBROLIN_USB_VENDOR_ID,
                    owner.FirmwareUpdateModeUsbProductId);
                if (devicePath != null)
                    owner.DfuDeviceName = devicePath;
                else
                {
                    MessageBox.Show(Properties.Resources.SelectedDfuDeviceNotPresent.Replace('|', '\n'), 
                        Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
            // Protocols other than CSR_DFU and ST_DFU skip the device checks and go straight to
            // this confirmation; Cancel keeps the user on the page.
            if (MessageBox.Show(owner, Properties.Resources.ConfirmDfu.Replace('|', '\n'),
                Properties.Resources.MessageBoxTitle, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) !=
                DialogResult.OK)
            {
                return false;
            }
            return true;
        }

        public bool OnCancel()
        {
            return true;
        }

        public String OnHelp()
        {
            return null;
        }

        #endregion

        public void OnVisible()
        {
            // With no device to recover, the page returns to the start page instead of showing.
            RecoverableDevice device = owner.GetDeviceToRecover();
			if (device == null)
			{
                MessageBox.Show(Properties.Resources.HeadsetConnectionNeeded, 
                    Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                owner.GotoStartPage();
                return;
			}

            labelTitle.Text = "Click the Browse button to select the firmware file to download.";
            // Prefills only when the user has not chosen a file yet, and only for the recovery
            // product id with a saved file name.
            if (String.IsNullOrEmpty(textBoxDfuFile.Text) &&
                owner.FirmwareUpdateModeUsbProductId == Properties.Settings.Default.RecoveryProductId &&
                !String.IsNullOrEmpty(Properties.Settings.Default.RecoveryFirmwareFilename))
            {
                textBoxDfuFile.Text = Properties.Settings.Default.RecoveryFirmwareFilename;
                owner.DfuFilename = Properties.Settings.Default.RecoveryFirmwareFilename;
                labelTitle.Text = "Click Next to continue, or browse for a firmware file to download.";
            }

            // Checks the current file again each time the page is shown; if it fails, both the
            // text box and owner.DfuFilename are cleared.
            if (!String.IsNullOrEmpty(textBoxDfuFile.Text) && !String.IsNullOrEmpty(owner.DfuFilename))
            {
                validDfuFile = owner.IsValidDfuFile(owner.DfuFilename);
                if (!validDfuFile)
                {
                    textBoxDfuFile.Text = "";
                    owner.DfuFilename = null;
                }
            }
            owner.EnableNextButton(validDfuFile);
        }

        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.CheckFileExists = true;
            openFileDialog.Title = "Open Firmware File";
            openFileDialog.Filter = String.Format("{0} (*.dfu)|*.dfu|{1} (*.zip)|*.zip|{2} (*.*)|*.*",
                Properties.Resources.DfuFiles,
                Properties.Resources.ZipFiles, 
                Properties.Resources.AllFiles);
            // Preselects the saved recovery file only if it still exists on disk.
            if (!String.IsNullOrEmpty(Properties.Settings.Default.RecoveryFirmwareFilename) && File.Exists(Properties.Settings.Default.RecoveryFirmwareFilename))
            {
                openFileDialog.FileName = Properties.Settings.Default.RecoveryFirmwareFilename;
            }
            // If the dialog is cancelled, validDfuFile keeps its previous value and Next is
            // reapplied from it.
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                string firmwareFile = openFileDialog.FileName;
                // Assumed valid until the zip handling or owner.IsValidDfuFile proves otherwise.
                validDfuFile = true;
                if (openFileDialog.FileName.EndsWith(".zip", StringComparison.InvariantCultureIgnoreCase))
                {
                    try
                    {
                        // Clears the temp folder first, so .dfu files left by an earlier
                        // extraction do not count toward the one-file rule.
                        if (Directory.Exists(owner.BuildVectorTempFolder))
                        {
                            FileUtilities.DeleteFolder(owner.BuildVectorTempFolder);
                        }
                        DirectoryInfo tempDirectory = Directory.CreateDirectory(owner.BuildVectorTempFolder);
                        ZipExtractor.ExtractZip(openFileDialog.FileName, owner.BuildVectorTempFolder);
                        FileInfo[] files = tempDirectory.GetFiles("*.dfu");
                        // Both zero and several .dfu files are rejected with the same message.
                        if (files.Length != 1)
                        {
                            MessageBox.Show("Invalid firmware file.\nNo DFU file found in archive", Properties.Resources.AppMessageBoxTitle,
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                            validDfuFile = false;
                        }
                        else
                        {
                            firmwareFile = files[0].FullName;
                        }
                    }
                    catch (Exception ex)
                    {
                        validDfuFile = false;
                        MessageBox.Show("File exception: " + ex.Message, Properties.Resources.AppMessageBoxTitle, 
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                // Exceptions while extracting leave validDfuFile false, so owner.IsValidDfuFile is
                // not called.
                if (validDfuFile)
                {
                    validDfuFile = owner.IsValidDfuFile(firmwareFile);
                }
                if (validDfuFile)
                {
                    // The text box shows the chosen path, while owner.DfuFilename gets the file
                    // actually used; for example, picking fw.zip shows fw.zip and stores the
                    // extracted .dfu path.
                    textBoxDfuFile.Text = openFileDialog.FileName;
                    owner.DfuFilename = firmwareFile;
                }
                else
                {
                    // On failure only the text box is cleared, and owner.DfuFilename keeps its
                    // earlier value.
                    textBoxDfuFile.Text = "";
                }
            }
            openFileDialog.Dispose();
            owner.EnableNextButton(validDfuFile);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.panel1 = new Panel();
            this.labelTitle = new Label();
            this.buttonBrowse = new Button();
            this.textBoxDfuFile = new TextBox();
            this.label1 = new Label();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.panel1.Controls.Add(this.labelTitle);
            this.panel1.Controls.Add(this.buttonBrowse);
            this.panel1.Controls.Add(this.textBoxDfuFile);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Location = new Point(12, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(463, 280);
            this.panel1.TabIndex = 0;
            // 
            // labelTitle
            // 
            this.labelTitle.AutoSize = true;
            this.labelTitle.Location = new Point(5, 20);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new Size(302, 13);
            this.labelTitle.TabIndex = 24;
            this.labelTitle.Text = "Click the Browse button to select the firmware file to download.";
            // 
            // buttonBrowse
            // 
            this.buttonBrowse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.buttonBrowse.ImeMode = ImeMode.NoControl;
            this.buttonBrowse.Location = new Point(369, 49);
            this.buttonBrowse.Name = "buttonBrowse";
            this.buttonBrowse.Size = new Size(81, 23);
            this.buttonBrowse.TabIndex = 21;
            this.buttonBrowse.Text = "Browse...";
            this.buttonBrowse.UseVisualStyleBackColor = true;
            this.buttonBrowse.Click += new EventHandler(this.buttonBrowse_Click);
            // 
            // textBoxDfuFile
            // 
            this.textBoxDfuFile.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.textBoxDfuFile.Location = new Point(79, 51);
            this.textBoxDfuFile.Name = "textBoxDfuFile";
            this.textBoxDfuFile.ReadOnly = true;
            this.textBoxDfuFile.Size = new Size(284, 20);
            this.textBoxDfuFile.TabIndex = 20;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(5, 54);
            this.label1.Name = "label1";
            this.label1.Size = new Size(68, 13);
            this.label1.TabIndex = 19;
            this.label1.Text = "Firmware file:";
            // 
            // RecoveryDfuFilePage
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(487, 304);
            this.Controls.Add(this.panel1);
            this.Name = "RecoveryDfuFilePage";
            this.Text = "RecoveryDfuFilePage";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
