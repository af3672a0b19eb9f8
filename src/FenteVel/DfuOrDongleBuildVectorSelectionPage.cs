using System;
using FenteVel.Properties;

namespace FenteVel {
    /// <summary>
    /// Wizard page for choosing the firmware of a LINK 360 (update mode pid 0xA347): the page of
    /// ApacheDongleBuildVectorSelectionPage, which also takes a bare .dfu file.
    /// </summary>
    public class DfuOrDongleBuildVectorSelectionPage : ApacheDongleBuildVectorSelectionPage {
        public DfuOrDongleBuildVectorSelectionPage(MainForm parent) : base(parent) {
        }

        protected override string FileFilter {
            get {
                return String.Format("{0} (*.dfu)|*.dfu|{1} (*.zip)|*.zip|{2} (*.*)|*.*",
                    Resources.DfuFiles, Resources.ZipFiles, Resources.AllFiles);
            }
        }

        /// <summary>
        /// A .dfu file is the firmware file itself; its version is the bcdDevice of its DFU suffix,
        /// read as BCD major.minor (0x0213 is 2.13).
        /// </summary>
        protected override string LoadFirmwareFile(string filename) {
            if (!filename.EndsWith(".dfu", StringComparison.InvariantCultureIgnoreCase)) {
                return base.LoadFirmwareFile(filename);
            }
            string comment = "";
            int vendorId = 0;
            int productId = 0;
            int version = 0;
            owner.CsrDfuApi.IsDFUFileValid(filename, ref comment, ref vendorId, ref productId, ref version);
            labelNewFirmwareVersionValue.Text = String.Format("{0:X}.{1:X}", version >> 8, version & 0xFF);
            return filename;
        }
    }
}
