// Stand-in for the Trident firmware update library: counts the Trident devices in firmware
// update mode on the simulated USB bus, installs the firmware update driver (which switches an
// attached TRIDENT_UAC device to update mode; uninstalling switches it back) and downloads a
// firmware file or package to a device in update mode, reporting progress to the caller's
// handler on the calling thread. After the download the device restarts in normal mode.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GNDeviceManager;

namespace TridentFwUpdate
{
    public enum ReturnCode
    {
        Success,
        DeviceNotFound,
        MoreThanOneDevice,
        FileNotFound,
        InvalidFile,
        FileDoesNotMatchDevice,
        DeviceLost
    }

    public static class TridentFwUpdateApi
    {
        public delegate void ProgressHandler(int bytesTotal, int bytesDone, int percent);

        private const int StepDelayMs = 40;

        /// <summary>Vendor and product ids (vendor &lt;&lt; 16 | product) the driver is installed for.</summary>
        private static readonly HashSet<int> installedDrivers = new HashSet<int>();

        public static int GetNumberOfTridentDevicesInFirmwareUpdateMode(int vendorId, int productId)
        {
            lock (SimulatedUsb.Sync)
            {
                return Find(vendorId, productId).Count;
            }
        }

        /// <summary>
        /// Installs the driver for vendorId/productId (the .inf path must be given; this stand-in
        /// does not read it) and switches an attached TRIDENT_UAC device with these ids to
        /// firmware update mode.
        /// </summary>
        public static bool InstallTridentFirmwareUpdateDriver(int vendorId, int productId, string infPath)
        {
            if (String.IsNullOrEmpty(infPath))
            {
                return false;
            }
            lock (SimulatedUsb.Sync)
            {
                installedDrivers.Add(Key(vendorId, productId));
                foreach (SimDevice device in SimulatedUsb.State.Devices.Where(d => d.Handle != null && d.Protocol == "TRIDENT_UAC" &&
                    d.VendorId == vendorId && d.MainTarget.Pid == productId))
                {
                    SimulatedUsb.EnterUpdateMode(device.MainTarget);
                }
                return true;
            }
        }

        /// <summary>Removes the driver; devices waiting in update mode with these ids return to normal mode.</summary>
        public static bool UninstallTridentFirmwareUpdateDriver(int vendorId, int productId)
        {
            lock (SimulatedUsb.Sync)
            {
                if (!installedDrivers.Remove(Key(vendorId, productId)))
                {
                    return false;
                }
                foreach (SimTarget target in Find(vendorId, productId).Where(t => !t.Busy && !t.Bricked))
                {
                    SimulatedUsb.LeaveUpdateMode(target);
                }
                return true;
            }
        }

        /// <summary>
        /// Downloads a DFU file or a package to the one Trident device in firmware update mode with
        /// these ids. Blocks until done; progress comes on the calling thread.
        /// </summary>
        public static ReturnCode DownloadFirmware(int vendorId, int productId, string file, ProgressHandler progress)
        {
            SimTarget target;
            FirmwareImage image;
            lock (SimulatedUsb.Sync)
            {
                List<SimTarget> found = Find(vendorId, productId);
                if (found.Count == 0)
                {
                    return ReturnCode.DeviceNotFound;
                }
                if (found.Count > 1)
                {
                    return ReturnCode.MoreThanOneDevice;
                }
                target = found[0];
            }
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
                if (target.Busy || !target.OnBus)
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
                    if (!target.OnBus)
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
                SimulatedUsb.LeaveUpdateMode(target);
            }
            return ReturnCode.Success;
        }

        private static List<SimTarget> Find(int vendorId, int productId)
        {
            return SimulatedUsb.TargetsOnBus().Where(t => t.Chip == "TRIDENT" && t.VendorId == vendorId && t.Pid == productId).ToList();
        }

        private static int Key(int vendorId, int productId)
        {
            return (vendorId << 16) | (productId & 0xFFFF);
        }
    }
}
