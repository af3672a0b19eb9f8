namespace FenteVel
{
    partial class CheckForUpdatesPage
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.panel1 = new System.Windows.Forms.Panel();
            this.panelInner = new System.Windows.Forms.Panel();
            this.checkBoxPromptForFileLocation = new System.Windows.Forms.CheckBox();
            this.labelBottomStatusLine = new System.Windows.Forms.Label();
            this.labelUpdateAdvise = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.linkLabelReleaseNote = new System.Windows.Forms.LinkLabel();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.labelReleaseDate = new System.Windows.Forms.Label();
            this.buttonDownloadOrAbort = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.labelDownloadStatus = new System.Windows.Forms.Label();
            this.labelFirmwareVersion = new System.Windows.Forms.Label();
            this.groupBoxAutoManual = new System.Windows.Forms.GroupBox();
            this.radioButtonManual = new System.Windows.Forms.RadioButton();
            this.radioButtonAutomatic = new System.Windows.Forms.RadioButton();
            this.labelCurrentFirmwareVersion = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.labelFirmwareStatus = new System.Windows.Forms.Label();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.panel1.SuspendLayout();
            this.panelInner.SuspendLayout();
            this.groupBoxAutoManual.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.Controls.Add(this.panelInner);
            this.panel1.Controls.Add(this.labelCurrentFirmwareVersion);
            this.panel1.Controls.Add(this.label10);
            this.panel1.Controls.Add(this.labelFirmwareStatus);
            this.panel1.Location = new System.Drawing.Point(12, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(463, 302);
            this.panel1.TabIndex = 0;
            // 
            // panelInner
            // 
            this.panelInner.Controls.Add(this.checkBoxPromptForFileLocation);
            this.panelInner.Controls.Add(this.labelBottomStatusLine);
            this.panelInner.Controls.Add(this.labelUpdateAdvise);
            this.panelInner.Controls.Add(this.label1);
            this.panelInner.Controls.Add(this.linkLabelReleaseNote);
            this.panelInner.Controls.Add(this.progressBar1);
            this.panelInner.Controls.Add(this.labelReleaseDate);
            this.panelInner.Controls.Add(this.buttonDownloadOrAbort);
            this.panelInner.Controls.Add(this.label3);
            this.panelInner.Controls.Add(this.labelDownloadStatus);
            this.panelInner.Controls.Add(this.labelFirmwareVersion);
            this.panelInner.Controls.Add(this.groupBoxAutoManual);
            this.panelInner.Location = new System.Drawing.Point(3, 49);
            this.panelInner.Name = "panelInner";
            this.panelInner.Size = new System.Drawing.Size(457, 250);
            this.panelInner.TabIndex = 14;
            this.panelInner.Visible = false;
            // 
            // checkBoxPromptForFileLocation
            // 
            this.checkBoxPromptForFileLocation.AutoSize = true;
            this.checkBoxPromptForFileLocation.Location = new System.Drawing.Point(6, 200);
            this.checkBoxPromptForFileLocation.Name = "checkBoxPromptForFileLocation";
            this.checkBoxPromptForFileLocation.Size = new System.Drawing.Size(163, 17);
            this.checkBoxPromptForFileLocation.TabIndex = 12;
            this.checkBoxPromptForFileLocation.Text = "Prompt for download location";
            this.checkBoxPromptForFileLocation.UseVisualStyleBackColor = true;
            // 
            // labelBottomStatusLine
            // 
            this.labelBottomStatusLine.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.labelBottomStatusLine.AutoSize = true;
            this.labelBottomStatusLine.Location = new System.Drawing.Point(3, 228);
            this.labelBottomStatusLine.Name = "labelBottomStatusLine";
            this.labelBottomStatusLine.Size = new System.Drawing.Size(120, 13);
            this.labelBottomStatusLine.TabIndex = 11;
            this.labelBottomStatusLine.Text = "Click Next to continue...";
            this.labelBottomStatusLine.Visible = false;
            // 
            // labelUpdateAdvise
            // 
            this.labelUpdateAdvise.Location = new System.Drawing.Point(3, 36);
            this.labelUpdateAdvise.Name = "labelUpdateAdvise";
            this.labelUpdateAdvise.Size = new System.Drawing.Size(445, 27);
            this.labelUpdateAdvise.TabIndex = 10;
            this.labelUpdateAdvise.Text = "Your device firmware is up to date";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(2, 7);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(45, 13);
            this.label1.TabIndex = 6;
            this.label1.Text = "Version:";
            // 
            // linkLabelReleaseNote
            // 
            this.linkLabelReleaseNote.AutoSize = true;
            this.linkLabelReleaseNote.Location = new System.Drawing.Point(342, 7);
            this.linkLabelReleaseNote.Name = "linkLabelReleaseNote";
            this.linkLabelReleaseNote.Size = new System.Drawing.Size(96, 13);
            this.linkLabelReleaseNote.TabIndex = 1;
            this.linkLabelReleaseNote.TabStop = true;
            this.linkLabelReleaseNote.Text = "View release notes";
            this.linkLabelReleaseNote.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelReleaseNote_LinkClicked);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(5, 171);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(362, 23);
            this.progressBar1.TabIndex = 4;
            // 
            // labelReleaseDate
            // 
            this.labelReleaseDate.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.labelReleaseDate.Location = new System.Drawing.Point(252, 7);
            this.labelReleaseDate.Name = "labelReleaseDate";
            this.labelReleaseDate.Size = new System.Drawing.Size(76, 15);
            this.labelReleaseDate.TabIndex = 9;
            // 
            // buttonDownloadOrAbort
            // 
            this.buttonDownloadOrAbort.Location = new System.Drawing.Point(373, 171);
            this.buttonDownloadOrAbort.Name = "buttonDownloadOrAbort";
            this.buttonDownloadOrAbort.Size = new System.Drawing.Size(75, 23);
            this.buttonDownloadOrAbort.TabIndex = 5;
            this.buttonDownloadOrAbort.Text = "Download";
            this.buttonDownloadOrAbort.UseVisualStyleBackColor = true;
            this.buttonDownloadOrAbort.Click += new System.EventHandler(this.buttonDownloadOrAbort_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(119, 7);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(127, 13);
            this.label3.TabIndex = 8;
            this.label3.Text = "released (YYYY-MM-DD):";
            // 
            // labelDownloadStatus
            // 
            this.labelDownloadStatus.AutoSize = true;
            this.labelDownloadStatus.Location = new System.Drawing.Point(2, 151);
            this.labelDownloadStatus.Name = "labelDownloadStatus";
            this.labelDownloadStatus.Size = new System.Drawing.Size(221, 13);
            this.labelDownloadStatus.TabIndex = 3;
            this.labelDownloadStatus.Text = "Click Download button to start downloading...";
            // 
            // labelFirmwareVersion
            // 
            this.labelFirmwareVersion.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.labelFirmwareVersion.Location = new System.Drawing.Point(53, 7);
            this.labelFirmwareVersion.Name = "labelFirmwareVersion";
            this.labelFirmwareVersion.Size = new System.Drawing.Size(60, 15);
            this.labelFirmwareVersion.TabIndex = 7;
            // 
            // groupBoxAutoManual
            // 
            this.groupBoxAutoManual.Controls.Add(this.radioButtonManual);
            this.groupBoxAutoManual.Controls.Add(this.radioButtonAutomatic);
            this.groupBoxAutoManual.Location = new System.Drawing.Point(5, 69);
            this.groupBoxAutoManual.Name = "groupBoxAutoManual";
            this.groupBoxAutoManual.Size = new System.Drawing.Size(362, 68);
            this.groupBoxAutoManual.TabIndex = 2;
            this.groupBoxAutoManual.TabStop = false;
            this.groupBoxAutoManual.Text = "Select firmware update method";
            // 
            // radioButtonManual
            // 
            this.radioButtonManual.AutoSize = true;
            this.radioButtonManual.Location = new System.Drawing.Point(9, 42);
            this.radioButtonManual.Name = "radioButtonManual";
            this.radioButtonManual.Size = new System.Drawing.Size(231, 17);
            this.radioButtonManual.TabIndex = 1;
            this.radioButtonManual.Text = "Manual: Browse for local firmware file to use";
            this.radioButtonManual.UseVisualStyleBackColor = true;
            this.radioButtonManual.CheckedChanged += new System.EventHandler(this.radioButton_CheckedChanged);
            // 
            // radioButtonAutomatic
            // 
            this.radioButtonAutomatic.AutoSize = true;
            this.radioButtonAutomatic.Checked = true;
            this.radioButtonAutomatic.Location = new System.Drawing.Point(9, 19);
            this.radioButtonAutomatic.Name = "radioButtonAutomatic";
            this.radioButtonAutomatic.Size = new System.Drawing.Size(315, 17);
            this.radioButtonAutomatic.TabIndex = 0;
            this.radioButtonAutomatic.TabStop = true;
            this.radioButtonAutomatic.Text = "Automatic: Download and use latest firmware from web server";
            this.radioButtonAutomatic.UseVisualStyleBackColor = true;
            this.radioButtonAutomatic.CheckedChanged += new System.EventHandler(this.radioButton_CheckedChanged);
            // 
            // labelCurrentFirmwareVersion
            // 
            this.labelCurrentFirmwareVersion.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.labelCurrentFirmwareVersion.Location = new System.Drawing.Point(134, 7);
            this.labelCurrentFirmwareVersion.Name = "labelCurrentFirmwareVersion";
            this.labelCurrentFirmwareVersion.Size = new System.Drawing.Size(60, 15);
            this.labelCurrentFirmwareVersion.TabIndex = 13;
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(5, 8);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(123, 13);
            this.label10.TabIndex = 12;
            this.label10.Text = "Current firmware version:";
            // 
            // labelFirmwareStatus
            // 
            this.labelFirmwareStatus.AutoSize = true;
            this.labelFirmwareStatus.Location = new System.Drawing.Point(5, 33);
            this.labelFirmwareStatus.Name = "labelFirmwareStatus";
            this.labelFirmwareStatus.Size = new System.Drawing.Size(193, 13);
            this.labelFirmwareStatus.TabIndex = 0;
            this.labelFirmwareStatus.Text = "Latest firmware for your Contoso device is:";
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerSupportsCancellation = true;
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            // 
            // CheckForUpdatesPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 326);
            this.Controls.Add(this.panel1);
            this.Name = "CheckForUpdatesPage";
            this.Text = "CheckForUpdatesPage";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.panelInner.ResumeLayout(false);
            this.panelInner.PerformLayout();
            this.groupBoxAutoManual.ResumeLayout(false);
            this.groupBoxAutoManual.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label labelFirmwareStatus;
        private System.Windows.Forms.LinkLabel linkLabelReleaseNote;
        private System.Windows.Forms.Label labelDownloadStatus;
        private System.Windows.Forms.Button buttonDownloadOrAbort;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.GroupBox groupBoxAutoManual;
        private System.Windows.Forms.RadioButton radioButtonManual;
        private System.Windows.Forms.RadioButton radioButtonAutomatic;
        private System.Windows.Forms.Label labelFirmwareVersion;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label labelReleaseDate;
        private System.Windows.Forms.Label label3;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
        private System.Windows.Forms.Label labelCurrentFirmwareVersion;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Panel panelInner;
        private System.Windows.Forms.Label labelUpdateAdvise;
        private System.Windows.Forms.Label labelBottomStatusLine;
        private System.Windows.Forms.CheckBox checkBoxPromptForFileLocation;
    }
}
