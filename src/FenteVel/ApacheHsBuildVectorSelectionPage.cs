using System;

namespace FenteVel {
    /// <summary>
    /// Wizard page for choosing the firmware package to recover a GO 6400 headset (update mode
    /// pid 0x1000): the page of ApacheDongleBuildVectorSelectionPage, taking the package's headset
    /// firmware.
    /// </summary>
    public class ApacheHsBuildVectorSelectionPage : ApacheDongleBuildVectorSelectionPage {
        public ApacheHsBuildVectorSelectionPage(MainForm parent) : base(parent) {
        }

        protected override string LoadFirmwareFile(string filename) {
            if (!BuildVectorUtil.ExtractBuildVectorInfo(buildVectorInfo, filename, owner.BuildVectorTempFolder,
                owner.FirmwareUpdateModeUsbProductId)) {
                return null;
            }
            labelNewFirmwareVersionValue.Text = String.Format("{0}", buildVectorInfo.NewHeadsetFirmwareVersion);
            return buildVectorInfo.HeadsetFirmwareFilename;
        }
    }
}
