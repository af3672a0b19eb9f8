// Stand-in for the Conexant firmware update library: reads the firmware version of a Conexant
// device on the simulated USB bus and downloads a firmware file or package to it over its HID
// firmware update interface (found by vendor, product id and HID usage page), reporting progress
// to the caller's handler on the calling thread. The device updates in place and restarts.
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using GNDeviceManager;

namespace ConexantFwUpdate
{
    public enum ReturnCode
    {
        Success,
        DeviceNotFound,
        UsagePageNotFound,
        FileNotFound,
        InvalidFile,
        FileDoesNotMatchDevice,
        DeviceLost
    }

    public static class ConexantFwUpdateApi
    {
        public delegate void ProgressHandler(int bytesTotal, int bytesDone, int percent);

        /// <summary>HID usage page of the update interface when the device set names none.</summary>
        private const int DefaultUsagePage = 0x0C;
        private const int StepDelayMs = 40;

        /// <summary>
        /// The firmware version of the Conexant device on the bus with this product id; 0.0 when
        /// none answers (absent, or in update mode with its firmware unfinished).
        /// </summary>
        public static Version GetVersion(int productId)
        {
            lock (SimulatedUsb.Sync)
            {
                SimDevice device = SimulatedUsb.State.Devices.FirstOrDefault(d => d.Handle != null && d.MainTarget.Chip == "CONEXANT" && d.MainTarget.Pid == productId);
                Version version;
                if (device != null && Version.TryParse(device.FirmwareVersion, out version))
                {
                    return version;
                }
                return new Version(0, 0);
            }
        }

        /// <summary>
        /// Downloads a DFU file or a package to the Conexant device with these ids whose update
        /// interface has this HID usage page. Blocks until done; the device then restarts.
        /// </summary>
        public static ReturnCode DownloadFirmware(int vendorId, int productId, int hidUsagePage, string file, ProgressHandler progress)
        {
            SimTarget target;
            lock (SimulatedUsb.Sync)
            {
                target = SimulatedUsb.State.Devices.Where(d => d.Plugged && d.VendorId == vendorId)
                    .Select(d => d.MainTarget)
                    .FirstOrDefault(t => t.Chip == "CONEXANT" && t.Pid == productId && Answers(t));
                if (target == null)
                {
                    return ReturnCode.DeviceNotFound;
                }
                if (UsagePageOf(target.Device) != hidUsagePage)
                {
                    return ReturnCode.UsagePageNotFound;
                }
            }
            FirmwareImage image;
            try
            {
                image = FirmwareImage.Open(file);
            }
            catch (System.IO.FileNotFoundException)
            {
                return ReturnCode.FileNotFound;
            }
            catch (Exception)
            {
                return ReturnCode.InvalidFile;
            }
            lock (SimulatedUsb.Sync)
            {
                if (target.Busy || !Answers(target))
                {
                    return ReturnCode.DeviceNotFound;
                }
                if (image.CheckFits(target) != null)
                {
                    return ReturnCode.FileDoesNotMatchDevice;
                }
                target.Busy = true;
                target.Bricked = true;
            }

            int total = image.IsPackage ? (int)image.Package.Files.Sum(f => f.Length) : image.PayloadLength;
            for (int step = 1; step <= 20; step++)
            {
                Thread.Sleep(StepDelayMs);
                lock (SimulatedUsb.Sync)
                {
                    if (!Answers(target))
                    {
                        target.Busy = false;
                        return ReturnCode.DeviceLost;
                    }
                }
                if (progress != null)
                {
                    progress(total, (int)((long)total * step / 20), 100 * step / 20);
                }
            }
            lock (SimulatedUsb.Sync)
            {
                target.Busy = false;
                target.Bricked = false;
                target.Device.Store(target, image);
                if (target.OnBus)
                {
                    SimulatedUsb.LeaveUpdateMode(target);
                }
                else
                {
                    SimulatedUsb.Restart(target.Device);
                }
            }
            return ReturnCode.Success;
        }

        /// <summary>The update interface is there in normal mode, and in update mode after a failed update.</summary>
        private static bool Answers(SimTarget target)
        {
            return target.OnBus || target.Device.Handle != null;
        }

        private static int UsagePageOf(SimDevice device)
        {
            SimParameter parameter = device.FindParameter("FIRMWARE_UPDATE_HID_USAGE_PAGE");
            return parameter == null ? DefaultUsagePage : DeviceSet.ParseInt(parameter.Value);
        }
    }
}
