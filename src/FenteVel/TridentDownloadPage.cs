namespace FenteVel {
    /// <summary>
    /// Download page of TRIDENT_UAC devices, after TridentDriverInstallPage has set
    /// DriverUsbVendorId: the same download as NewTridentDownloadPage.
    /// </summary>
    public class TridentDownloadPage : NewTridentDownloadPage {
        public TridentDownloadPage(MainForm parent) : base(parent) {
        }
    }
}
