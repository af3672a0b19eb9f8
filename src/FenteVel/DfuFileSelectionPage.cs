/*
 * Shows the selected device's current firmware version and lets the user pick a .dfu file, which
 * is stored in owner.DfuFilename only if owner.IsValidDfuFile accepts it. Both OnVisible and the
 * Browse button go through SelectFile, which sets validDfuFile, the version labels, the text box
 * and the Next button together, and OnNext returns that flag. When the owner's skip flag is set,
 * OnVisible selects the already chosen owner.DfuFilename itself and moves on to the next page if
 * it passes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using FenteVel.Properties;

namespace FenteVel
{
    /// <summary>
    /// Wizard page for choosing the .dfu file to download to the selected device. Next is enabled
    /// only while the current choice has passed owner.IsValidDfuFile.
    /// </summary>
    public class DfuFileSelectionPage : Form, IWizardPage
    {
        private MainForm owner;
        /// <summary>
        /// Result of the last SelectFile call; it starts false, so Next stays disabled on first
        /// show until a file passes.
        /// </summary>
        private bool validDfuFile;

        private IContainer components;
        private Panel panel1;
        private Label label3;
        private Label labelCurrentFirmwareVersionValue;
        private Label labelFirmwareVersion;
        private Label labelNewFirmwareVersionValue;
        private Label label2;
        private Button buttonBrowse;
        private TextBox textBoxDfuFile;
        private Label label1;

        public DfuFileSelectionPage(MainForm parent)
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
            GNDeviceManager.Device device = owner.GetSelectedDevice();
            // Without a device there is no current version to show, so the wizard returns to its
            // start page instead.
            if (device == null)
            {
                MessageBox.Show(Resources.HeadsetConnectionNeeded, Resources.MessageBoxTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                owner.GotoStartPage();
                return;
            }
            labelCurrentFirmwareVersionValue.Text = device.FirmwareVersion;

            // CheckForUpdatesPage has downloaded the file: it is checked and the wizard goes on by
            // itself. The flag is used once, so Back from the next page stays here.
            if (owner.SkipFileSelectionPage)
            {
                owner.SkipFileSelectionPage = false;
                SelectFile(owner.DfuFilename);
                if (validDfuFile)
                {
                    owner.GotoNextPageAsync();
                }
                // SelectFile has already set the Next button for this path, so the
                // EnableNextButton call below is not needed here.
                return;
            }
            // Showing the page again keeps the earlier choice, and Next keeps the state it had
            // with that choice.
            owner.EnableNextButton(validDfuFile);
        }

        public bool OnNext()
        {
            return validDfuFile;
        }

        public bool OnBack()
        {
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

        #endregion

        /// <summary>
        /// owner.IsValidDfuFile shows why a file is refused. The new version is the bcdDevice of
        /// the file's DFU suffix read as BCD major.minor (0x0213 is 2.13).
        /// </summary>
        private void SelectFile(string filename)
        {
            string comment = "";
            int vendorId = 0;
            int productId = 0;
            int version = 0;
            validDfuFile = owner.IsValidDfuFile(filename);
            // The && short-circuits, so the CSR API only reads files the owner accepted; otherwise
            // version stays 0 and the labels stay hidden.
            labelFirmwareVersion.Visible = validDfuFile && owner.CsrDfuApi.IsDFUFileValid(filename, ref comment, ref vendorId, ref productId, ref version);
            labelNewFirmwareVersionValue.Visible = labelFirmwareVersion.Visible;
            // Formatted as hex on both halves: 0x0213 >> 8 is 0x02 and 0x0213 & 0xFF is 0x13,
            // giving "2.13".
            labelNewFirmwareVersionValue.Text = String.Format("{0:X}.{1:X}", version >> 8, version & 0xFF);
            textBoxDfuFile.Text = validDfuFile ? filename : "";
            // A refused file clears both the text box and owner.DfuFilename, so an earlier valid
            // choice is dropped, not kept.
            owner.DfuFilename = validDfuFile ? filename : null;
            owner.EnableNextButton(validDfuFile);
        }

        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.CheckFileExists = true;
            openFileDialog.Title = "Open Firmware File";
            openFileDialog.Filter = String.Format("{0} (*.dfu)|*.dfu|{1} (*.*)|*.*", Resources.DfuFiles, Resources.AllFiles);
            // Cancelling the dialog leaves the current selection and Next state unchanged.
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                SelectFile(openFileDialog.FileName);
            }
            openFileDialog.Dispose();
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
            this.label3 = new Label();
            this.labelCurrentFirmwareVersionValue = new Label();
            this.labelFirmwareVersion = new Label();
            this.labelNewFirmwareVersionValue = new Label();
            this.label2 = new Label();
            this.buttonBrowse = new Button();
            this.textBoxDfuFile = new TextBox();
            this.label1 = new Label();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.panel1.Controls.Add(this.label3);
            this.panel1.Controls.Add(this.labelCurrentFirmwareVersionValue);
            this.panel1.Controls.Add(this.labelFirmwareVersion);
            this.panel1.Controls.Add(this.labelNewFirmwareVersionValue);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.buttonBrowse);
            this.panel1.Controls.Add(this.textBoxDfuFile);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Location = new Point(12, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(463, 280);
            this.panel1.TabIndex = 0;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(5, 13);
            this.label3.Name = "label3";
            this.label3.Size = new Size(123, 13);
            this.label3.TabIndex = 31;
            this.label3.Text = "Current firmware version:";
            // 
            // labelCurrentFirmwareVersionValue
            // 
            this.labelCurrentFirmwareVersionValue.Location = new Point(136, 13);
            this.labelCurrentFirmwareVersionValue.Name = "labelCurrentFirmwareVersionValue";
            this.labelCurrentFirmwareVersionValue.Size = new Size(227, 13);
            this.labelCurrentFirmwareVersionValue.TabIndex = 32;
            // 
            // labelFirmwareVersion
            // 
            this.labelFirmwareVersion.AutoSize = true;
            this.labelFirmwareVersion.Location = new Point(5, 36);
            this.labelFirmwareVersion.Name = "labelFirmwareVersion";
            this.labelFirmwareVersion.Size = new Size(111, 13);
            this.labelFirmwareVersion.TabIndex = 29;
            this.labelFirmwareVersion.Text = "New firmware version:";
            this.labelFirmwareVersion.Visible = false;
            // 
            // labelNewFirmwareVersionValue
            // 
            this.labelNewFirmwareVersionValue.Location = new Point(136, 36);
            this.labelNewFirmwareVersionValue.Name = "labelNewFirmwareVersionValue";
            this.labelNewFirmwareVersionValue.Size = new Size(227, 13);
            this.labelNewFirmwareVersionValue.TabIndex = 30;
            this.labelNewFirmwareVersionValue.Visible = false;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(5, 68);
            this.label2.Name = "label2";
            this.label2.Size = new Size(299, 13);
            this.label2.TabIndex = 28;
            this.label2.Text = "Click the Browse button to select the firmware file to download";
            // 
            // buttonBrowse
            // 
            this.buttonBrowse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.buttonBrowse.Location = new Point(369, 94);
            this.buttonBrowse.Name = "buttonBrowse";
            this.buttonBrowse.Size = new Size(81, 23);
            this.buttonBrowse.TabIndex = 27;
            this.buttonBrowse.Text = "Browse...";
            this.buttonBrowse.UseVisualStyleBackColor = true;
            this.buttonBrowse.Click += new EventHandler(this.buttonBrowse_Click);
            // 
            // textBoxDfuFile
            // 
            this.textBoxDfuFile.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.textBoxDfuFile.Location = new Point(79, 96);
            this.textBoxDfuFile.Name = "textBoxDfuFile";
            this.textBoxDfuFile.ReadOnly = true;
            this.textBoxDfuFile.Size = new Size(284, 20);
            this.textBoxDfuFile.TabIndex = 26;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(5, 99);
            this.label1.Name = "label1";
            this.label1.Size = new Size(68, 13);
            this.label1.TabIndex = 25;
            this.label1.Text = "Firmware file:";
            // 
            // DfuFileSelectionPage
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(487, 304);
            this.Controls.Add(this.panel1);
            this.Name = "DfuFileSelectionPage";
            this.Text = "DfuFileSelectionPage";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
