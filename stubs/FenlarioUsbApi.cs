// Stand-in for the Fenlario USB API: wraps a device attached in normal mode as a HID device for
// the generic firmware updater, and lists the HID devices in firmware update mode on the
// simulated USB bus that the generic updater can recover.
using System.Collections.Generic;
using System.Linq;
using GNDeviceManager;

namespace FenlarioUsbApi
{
    public interface IFenlarioHidDevice
    {
    }

    public class FenlarioHidDevice : IFenlarioHidDevice
    {
        public FenlarioHidDevice(Device device)
        {
            Device = device;
        }

        internal Device Device { get; private set; }
    }

    public static class UsbUtilities
    {
        /// <summary>The HID devices in firmware update mode on the bus, by the update mode product id of their kind.</summary>
        public static List<FwuInterface.RecoverableDevice> GetAttachedRecoverableDevices()
        {
            lock (SimulatedUsb.Sync)
            {
                return SimulatedUsb.TargetsOnBus().Where(t => t.Chip == "HID")
                    .Select(t => new FwuInterface.RecoverableDevice(t)).ToList();
            }
        }
    }
}
