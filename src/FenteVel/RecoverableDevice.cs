namespace FenteVel
{
    /// <summary>
    /// An entry of the table of devices that can be found on USB in firmware update mode. ToString
    /// returns the name, so the device selection combo box shows it.
    /// </summary>
    public class RecoverableDevice
    {
        public int usbVendorId;
        public int firmwareUpdateModeUsbProductId;
        public FirmwareUpdateProtocol protocol;
        public bool canCheckForUpdates;
        private string name;

        public RecoverableDevice(int usbVendorId, int firmwareUpdateModeUsbProductId, string name, FirmwareUpdateProtocol protocol, bool canCheckForUpdates)
        {
            this.usbVendorId = usbVendorId;
            this.firmwareUpdateModeUsbProductId = firmwareUpdateModeUsbProductId;
            this.name = name;
            this.protocol = protocol;
            this.canCheckForUpdates = canCheckForUpdates;
        }

        public override string ToString()
        {
            return this.name;
        }
    }
}
