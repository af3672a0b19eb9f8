namespace FenteVel
{
    partial class ApacheDfuModePage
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
            this.components = new System.ComponentModel.Container();
            this.panel1 = new System.Windows.Forms.Panel();
            this.labelBoldNotice = new System.Windows.Forms.Label();
            this.pictureBoxBlueCore = new System.Windows.Forms.PictureBox();
            this.labelStatusBlueCore = new System.Windows.Forms.Label();
            this.pictureBoxStm = new System.Windows.Forms.PictureBox();
            this.labelStatusStm = new System.Windows.Forms.Label();
            this.pictureBoxHeadset = new System.Windows.Forms.PictureBox();
            this.labelStatusHeadset = new System.Windows.Forms.Label();
            this.labelBottomStatusLine = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.timerDfuDeviceDetection = new System.Windows.Forms.Timer(this.components);
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBlueCore)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxStm)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxHeadset)).BeginInit();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.Controls.Add(this.labelBoldNotice);
            this.panel1.Controls.Add(this.pictureBoxBlueCore);
            this.panel1.Controls.Add(this.labelStatusBlueCore);
            this.panel1.Controls.Add(this.pictureBoxStm);
            this.panel1.Controls.Add(this.labelStatusStm);
            this.panel1.Controls.Add(this.pictureBoxHeadset);
            this.panel1.Controls.Add(this.labelStatusHeadset);
            this.panel1.Controls.Add(this.labelBottomStatusLine);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Location = new System.Drawing.Point(12, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(463, 302);
            this.panel1.TabIndex = 0;
            // 
            // labelBoldNotice
            // 
            this.labelBoldNotice.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelBoldNotice.Location = new System.Drawing.Point(3, 79);
            this.labelBoldNotice.Name = "labelBoldNotice";
            this.labelBoldNotice.Size = new System.Drawing.Size(457, 31);
            this.labelBoldNotice.TabIndex = 11;
            this.labelBoldNotice.Text = "Up to three device drivers may need to be installed. Each driver installation can take several minutes - do not cancel it.";
            // 
            // pictureBoxBlueCore
            // 
            this.pictureBoxBlueCore.Image = global::FenteVel.Properties.Resources.search;
            this.pictureBoxBlueCore.Location = new System.Drawing.Point(6, 192);
            this.pictureBoxBlueCore.Name = "pictureBoxBlueCore";
            this.pictureBoxBlueCore.Size = new System.Drawing.Size(20, 20);
            this.pictureBoxBlueCore.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pictureBoxBlueCore.TabIndex = 10;
            this.pictureBoxBlueCore.TabStop = false;
            this.pictureBoxBlueCore.Visible = false;
            // 
            // labelStatusBlueCore
            // 
            this.labelStatusBlueCore.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelStatusBlueCore.Location = new System.Drawing.Point(32, 194);
            this.labelStatusBlueCore.Name = "labelStatusBlueCore";
            this.labelStatusBlueCore.Size = new System.Drawing.Size(428, 26);
            this.labelStatusBlueCore.TabIndex = 9;
            // 
            // pictureBoxStm
            // 
            this.pictureBoxStm.Image = global::FenteVel.Properties.Resources.search;
            this.pictureBoxStm.Location = new System.Drawing.Point(6, 160);
            this.pictureBoxStm.Name = "pictureBoxStm";
            this.pictureBoxStm.Size = new System.Drawing.Size(20, 20);
            this.pictureBoxStm.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pictureBoxStm.TabIndex = 8;
            this.pictureBoxStm.TabStop = false;
            this.pictureBoxStm.Visible = false;
            // 
            // labelStatusStm
            // 
            this.labelStatusStm.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelStatusStm.Location = new System.Drawing.Point(32, 162);
            this.labelStatusStm.Name = "labelStatusStm";
            this.labelStatusStm.Size = new System.Drawing.Size(428, 26);
            this.labelStatusStm.TabIndex = 7;
            // 
            // pictureBoxHeadset
            // 
            this.pictureBoxHeadset.Image = global::FenteVel.Properties.Resources.search;
            this.pictureBoxHeadset.Location = new System.Drawing.Point(6, 128);
            this.pictureBoxHeadset.Name = "pictureBoxHeadset";
            this.pictureBoxHeadset.Size = new System.Drawing.Size(20, 20);
            this.pictureBoxHeadset.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pictureBoxHeadset.TabIndex = 6;
            this.pictureBoxHeadset.TabStop = false;
            this.pictureBoxHeadset.Visible = false;
            // 
            // labelStatusHeadset
            // 
            this.labelStatusHeadset.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelStatusHeadset.Location = new System.Drawing.Point(32, 130);
            this.labelStatusHeadset.Name = "labelStatusHeadset";
            this.labelStatusHeadset.Size = new System.Drawing.Size(428, 26);
            this.labelStatusHeadset.TabIndex = 5;
            // 
            // labelBottomStatusLine
            // 
            this.labelBottomStatusLine.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelBottomStatusLine.Location = new System.Drawing.Point(3, 284);
            this.labelBottomStatusLine.Name = "labelBottomStatusLine";
            this.labelBottomStatusLine.Size = new System.Drawing.Size(457, 15);
            this.labelBottomStatusLine.TabIndex = 2;
            this.labelBottomStatusLine.Text = "The driver installation must be completed before you can proceed.";
            // 
            // label2
            // 
            this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.label2.Location = new System.Drawing.Point(3, 37);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(457, 36);
            this.label2.TabIndex = 1;
            this.label2.Text = "The first time a Fenlario system component is switched to DFU mode on a given USB port Windows needs to install a driver for it. Click the Help button for more info.";
            // 
            // label1
            // 
            this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.label1.Location = new System.Drawing.Point(3, 4);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(457, 30);
            this.label1.TabIndex = 0;
            this.label1.Text = "The Fenlario system components that need a firmware upgrade are now switched to Device Firmware Upgrade (DFU) mode one by one. Up to three components may need an update.";
            // 
            // timerDfuDeviceDetection
            // 
            this.timerDfuDeviceDetection.Interval = 5000;
            this.timerDfuDeviceDetection.Tick += new System.EventHandler(this.timerDfuDeviceDetection_Tick);
            // 
            // ApacheDfuModePage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 326);
            this.Controls.Add(this.panel1);
            this.Name = "ApacheDfuModePage";
            this.Text = "ApacheDfuModePage";
            this.panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBlueCore)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxStm)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxHeadset)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label labelBottomStatusLine;
        private System.Windows.Forms.Timer timerDfuDeviceDetection;
        private System.Windows.Forms.Label labelStatusHeadset;
        private System.Windows.Forms.PictureBox pictureBoxHeadset;
        private System.Windows.Forms.PictureBox pictureBoxBlueCore;
        private System.Windows.Forms.Label labelStatusBlueCore;
        private System.Windows.Forms.PictureBox pictureBoxStm;
        private System.Windows.Forms.Label labelStatusStm;
        private System.Windows.Forms.Label labelBoldNotice;
    }
}
