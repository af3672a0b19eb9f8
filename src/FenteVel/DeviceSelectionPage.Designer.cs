namespace FenteVel
{
    partial class DeviceSelectionPage
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DeviceSelectionPage));
            this.panel1 = new System.Windows.Forms.Panel();
            this.checkBoxCheckForLatestFirmware = new System.Windows.Forms.CheckBox();
            this.groupBoxWarning = new System.Windows.Forms.GroupBox();
            this.labelUsbHubWarning = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.label1 = new System.Windows.Forms.Label();
            this.comboBoxDevices = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.labelInfo = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            this.groupBoxWarning.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.Controls.Add(this.checkBoxCheckForLatestFirmware);
            this.panel1.Controls.Add(this.groupBoxWarning);
            this.panel1.Controls.Add(this.comboBoxDevices);
            this.panel1.Controls.Add(this.label3);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.labelInfo);
            this.panel1.Location = new System.Drawing.Point(12, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(460, 283);
            this.panel1.TabIndex = 14;
            // 
            // checkBoxCheckForLatestFirmware
            // 
            this.checkBoxCheckForLatestFirmware.AutoSize = true;
            this.checkBoxCheckForLatestFirmware.Checked = true;
            this.checkBoxCheckForLatestFirmware.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxCheckForLatestFirmware.Location = new System.Drawing.Point(6, 114);
            this.checkBoxCheckForLatestFirmware.Name = "checkBoxCheckForLatestFirmware";
            this.checkBoxCheckForLatestFirmware.Size = new System.Drawing.Size(376, 17);
            this.checkBoxCheckForLatestFirmware.TabIndex = 15;
            this.checkBoxCheckForLatestFirmware.Text = "Check for firmware updates on Fenlario web server (requires Internet access)";
            this.checkBoxCheckForLatestFirmware.UseVisualStyleBackColor = true;
            this.checkBoxCheckForLatestFirmware.Visible = false;
            // 
            // groupBoxWarning
            // 
            this.groupBoxWarning.Controls.Add(this.labelUsbHubWarning);
            this.groupBoxWarning.Controls.Add(this.pictureBox1);
            this.groupBoxWarning.Controls.Add(this.label1);
            this.groupBoxWarning.Location = new System.Drawing.Point(6, 146);
            this.groupBoxWarning.Name = "groupBoxWarning";
            this.groupBoxWarning.Size = new System.Drawing.Size(448, 130);
            this.groupBoxWarning.TabIndex = 14;
            this.groupBoxWarning.TabStop = false;
            this.groupBoxWarning.Text = "Warning";
            // 
            // labelUsbHubWarning
            // 
            this.labelUsbHubWarning.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelUsbHubWarning.Location = new System.Drawing.Point(47, 83);
            this.labelUsbHubWarning.Name = "labelUsbHubWarning";
            this.labelUsbHubWarning.Size = new System.Drawing.Size(395, 44);
            this.labelUsbHubWarning.TabIndex = 16;
            this.labelUsbHubWarning.Text = "Make sure the device to update is connected to a USB port on the PC. Do not update firmware through an external USB hub or a docking station.";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::FenteVel.Properties.Resources.Warning;
            this.pictureBox1.Location = new System.Drawing.Point(7, 20);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(36, 39);
            this.pictureBox1.TabIndex = 15;
            this.pictureBox1.TabStop = false;
            // 
            // label1
            // 
            this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.label1.Location = new System.Drawing.Point(47, 16);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(395, 68);
            this.label1.TabIndex = 14;
            this.label1.Text = resources.GetString("label1.Text");
            // 
            // comboBoxDevices
            // 
            this.comboBoxDevices.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxDevices.FormattingEnabled = true;
            this.comboBoxDevices.Location = new System.Drawing.Point(132, 80);
            this.comboBoxDevices.Name = "comboBoxDevices";
            this.comboBoxDevices.Size = new System.Drawing.Size(185, 21);
            this.comboBoxDevices.TabIndex = 11;
            this.comboBoxDevices.SelectedIndexChanged += new System.EventHandler(this.comboBoxDevices_SelectedIndexChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(3, 83);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(123, 13);
            this.label3.TabIndex = 10;
            this.label3.Text = "Select device to update:";
            // 
            // label2
            // 
            this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.label2.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label2.Location = new System.Drawing.Point(3, 24);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(454, 50);
            this.label2.TabIndex = 1;
            this.label2.Text = resources.GetString("label2.Text");
            // 
            // labelInfo
            // 
            this.labelInfo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelInfo.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelInfo.Location = new System.Drawing.Point(3, 2);
            this.labelInfo.Name = "labelInfo";
            this.labelInfo.Size = new System.Drawing.Size(454, 30);
            this.labelInfo.TabIndex = 0;
            this.labelInfo.Text = "This wizard will guide you through an update of the firmware in your Fenlario device.";
            // 
            // DeviceSelectionPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(484, 307);
            this.Controls.Add(this.panel1);
            this.Name = "DeviceSelectionPage";
            this.Text = "StartPage";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.groupBoxWarning.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label labelInfo;
        private System.Windows.Forms.ComboBox comboBoxDevices;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.GroupBox groupBoxWarning;
        private System.Windows.Forms.Label labelUsbHubWarning;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.CheckBox checkBoxCheckForLatestFirmware;
    }
}
