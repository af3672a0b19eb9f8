/*
 * Shows a fixed-size dialog with a two-column list of component names and their versions, closed
 * by OK.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace FenteVel
{
    /// <summary>
    /// Lists the version of each firmware component, one row per name and version pair.
    /// </summary>
    public class VersionDetailsDlg : Form
    {
        public VersionDetailsDlg(List<NameVersionPair> versions)
        {
            // This must run before the loop because it creates listViewVersions. A null list
            // throws at the foreach, and an empty list leaves the list view empty.
            InitializeComponent();
            foreach (NameVersionPair pair in versions)
            {
                this.listViewVersions.Items.Add(new ListViewItem(new string[] { pair.Name, pair.Version.ToString() }));
            }
        }

        private void InitializeComponent()
        {
            this.listViewVersions = new System.Windows.Forms.ListView();
            this.columnHeaderName = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderVersion = new System.Windows.Forms.ColumnHeader();
            this.buttonOk = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // listViewVersions
            // 
            this.listViewVersions.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { this.columnHeaderName, this.columnHeaderVersion });
            this.listViewVersions.FullRowSelect = true;
            this.listViewVersions.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.listViewVersions.Location = new System.Drawing.Point(12, 12);
            this.listViewVersions.Name = "listViewVersions";
            this.listViewVersions.Size = new System.Drawing.Size(300, 150);
            this.listViewVersions.View = System.Windows.Forms.View.Details;
            // 
            // columnHeaderName
            // 
            this.columnHeaderName.Text = "Component";
            this.columnHeaderName.Width = 190;
            // 
            // columnHeaderVersion
            // 
            this.columnHeaderVersion.Text = "Version";
            this.columnHeaderVersion.Width = 100;
            // 
            // buttonOk
            // 
            this.buttonOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOk.Location = new System.Drawing.Point(237, 172);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new System.Drawing.Size(75, 23);
            this.buttonOk.Text = "OK";
            // 
            // VersionDetailsDlg
            // 
            this.AcceptButton = this.buttonOk;
            this.ClientSize = new System.Drawing.Size(324, 207);
            this.Controls.Add(this.listViewVersions);
            this.Controls.Add(this.buttonOk);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "VersionDetailsDlg";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Version Details";
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.ListView listViewVersions;
        private System.Windows.Forms.ColumnHeader columnHeaderName;
        private System.Windows.Forms.ColumnHeader columnHeaderVersion;
        private System.Windows.Forms.Button buttonOk;
    }
}
