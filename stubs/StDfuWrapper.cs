// Stand-in for the ST DFU wrapper: lists the devices in firmware update mode on the simulated
// USB bus, gives the device path of an ST device there, and writes a DFU file to it, reporting
// erase (Verify), Write and Done through the program's progress handler from a worker thread.
// FirmwareUpdate returns at once, as the program expects. A device updated on its own restarts
// in normal mode after Done; a part of a larger system waits for the system to finish the update.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GNDeviceManager;

namespace StDfuWrapper
{
    public enum Status
    {
        Verify,
        Write,
        Done,
        FlashEraseFailed,
        FlashWriteFailed,
        WriteFlashMemoryLocationFailed
    }

    public enum ReturnCode
    {
        Success,
        DeviceNotFound,
        FileNotFound,
        InvalidDfuFile,
        FileDoesNotMatchDevice,
        Busy
    }

    public class StDfuApi
    {
        public delegate void ProgressHandler(Status status, int percent, uint stErrorCode);

        private const int StepDelayMs = 40;

        private ProgressHandler progressHandler;

        public void SetProgressHandler(ProgressHandler handler)
        {
            progressHandler = handler;
        }

        /// <summary>The product ids of the devices of this vendor on the bus in firmware update mode, any kind.</summary>
        public static IList<int> GetUsbProductIds(int vendorId)
        {
            lock (SimulatedUsb.Sync)
            {
                return SimulatedUsb.UpdateModeProductIds(vendorId);
            }
        }

        /// <summary>The device path of the ST device in firmware update mode with these ids; null when none is there.</summary>
        public string GetUsbDevicePath(int vendorId, int productId)
        {
            lock (SimulatedUsb.Sync)
            {
                SimTarget target = FindSt(vendorId, productId);
                return target == null ? null : target.DevicePath;
            }
        }

        /// <summary>
        /// Starts writing the DFU file to the device at devicePath and returns. The file must be a
        /// valid DFU file for vendorId/productId. Progress and the end come through the handler.
        /// </summary>
        public ReturnCode FirmwareUpdate(int vendorId, int productId, string devicePath, string file)
        {
            FirmwareImage image;
            try
            {
                image = FirmwareImage.Open(file);
            }
            catch (Exception)
            {
                return ReturnCode.FileNotFound;
            }
            if (image.IsPackage || !image.HasValidSuffix)
            {
                return ReturnCode.InvalidDfuFile;
            }

            SimTarget target;
            lock (SimulatedUsb.Sync)
            {
                target = FindSt(vendorId, productId);
                if (target == null || target.DevicePath != devicePath)
                {
                    return ReturnCode.DeviceNotFound;
                }
                if (target.Busy)
                {
                    return ReturnCode.Busy;
                }
                if (image.CheckFits(target) != null)
                {
                    return ReturnCode.FileDoesNotMatchDevice;
                }
                target.Busy = true;
            }

            ProgressHandler handler = progressHandler;
            new Thread(() => Write(target, image, handler)) { IsBackground = true, Name = "ST DFU" }.Start();
            return ReturnCode.Success;
        }

        private static void Write(SimTarget target, FirmwareImage image, ProgressHandler handler)
        {
            lock (SimulatedUsb.Sync)
            {
                target.Bricked = true;   // erasing
            }
            for (int percent = 0; percent <= 100; percent += 25)
            {
                if (!Step(target, handler, Status.Verify, percent))
                {
                    Fail(target, handler, Status.FlashEraseFailed);
                    return;
                }
            }
            for (int percent = 0; percent <= 100; percent += 10)
            {
                if (!Step(target, handler, Status.Write, percent))
                {
                    Fail(target, handler, Status.FlashWriteFailed);
                    return;
                }
            }
            lock (SimulatedUsb.Sync)
            {
                target.Busy = false;
                target.Bricked = false;
                target.Device.Store(target, image.Component, image.Version);
            }
            Report(handler, Status.Done, 100, 0);
            lock (SimulatedUsb.Sync)
            {
                if (target.Main && target.OnBus)
                {
                    SimulatedUsb.LeaveUpdateMode(target);
                }
            }
        }

        private static bool Step(SimTarget target, ProgressHandler handler, Status status, int percent)
        {
            Thread.Sleep(StepDelayMs);
            lock (SimulatedUsb.Sync)
            {
                if (!target.OnBus)
                {
                    return false;
                }
            }
            Report(handler, status, percent, 0);
            return true;
        }

        private static void Fail(SimTarget target, ProgressHandler handler, Status status)
        {
            lock (SimulatedUsb.Sync)
            {
                target.Busy = false;
            }
            // Stand-in error code 1: the device stopped answering.
            Report(handler, status, 0, 1);
        }

        private static void Report(ProgressHandler handler, Status status, int percent, uint errorCode)
        {
            if (handler != null)
            {
                handler(status, percent, errorCode);
            }
        }

        private static SimTarget FindSt(int vendorId, int productId)
        {
            return SimulatedUsb.TargetsOnBus().FirstOrDefault(t => t.Chip == "ST" && t.VendorId == vendorId && t.Pid == productId);
        }
    }
}
