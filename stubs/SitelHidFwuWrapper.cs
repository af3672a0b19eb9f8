// Stand-in for the Sitel HID firmware update wrapper: opens a HID device in firmware update mode
// on the simulated USB bus (reporting it present, with or without a docked headset), writes the
// package files to its parts (base and headset processors, Bluetooth, configuration keys),
// reporting each step through the program's progress handler, and boots it back to normal mode.
// The device-absent handler is called when the open device leaves the bus.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using GNDeviceManager;

namespace SitelHidFwuWrapper
{
    public enum Target
    {
        BASE_PS_KEYS,
        BASE_BLUETOOTH,
        BASE_PROCESSOR,
        HEADSET_PS_KEYS,
        HEADSET_BLUETOOTH,
        HEADSET_SPEECH
    }

    public enum Status
    {
        IDLE,
        CHECKING_FIRMWARE,
        ERASING_FIRMWARE,
        WRITING_FIRMWARE,
        VERIFYING_FIRMWARE,
        FINISHED_DOWNLOAD,
        WAITING_FOR_DEVICE,
        WAITING_FOR_DEVICE_RECONNECT,
        ERR_CHECK_FW_FAILED,
        ERR_ERASE_FLASH,
        ERR_WRITE_FW,
        ERR_TARGET_NOT_FOUND,
        ERR_TARGET_TYPE_NOT_SUPPORTED,
        ERR_BAD_FW_VERSION
    }

    public class SitelHidFwUpdateApi
    {
        public delegate void ProgressHandler(Status status, int percent);
        public delegate void DevicePresentHandler(bool headsetPresent);
        public delegate void DeviceAbsentHandler();

        private const int StepDelayMs = 30;
        private const int BootTimeoutMs = 5000;

        private ProgressHandler progressHandler;
        private DevicePresentHandler devicePresentHandler;
        private DeviceAbsentHandler deviceAbsentHandler;
        private SimTarget device;
        private string logFile;

        /// <summary>With a log folder, the steps are logged to SitelHidFwu.log in it.</summary>
        public void Init(string logFolder)
        {
            logFile = null;
            if (logFolder != null)
            {
                Directory.CreateDirectory(logFolder);
                logFile = Path.Combine(logFolder, "SitelHidFwu.log");
            }
            Log("Init");
        }

        public void SetProgressHandler(ProgressHandler handler) { progressHandler = handler; }
        public void SetDeviceAbsentHandler(DeviceAbsentHandler handler) { deviceAbsentHandler = handler; }
        public void SetDevicePresentHandler(DevicePresentHandler handler) { devicePresentHandler = handler; }

        /// <summary>
        /// Opens the HID device in firmware update mode with these ids; false when it is not on the
        /// bus. Shortly after, the device-present handler says whether a headset is docked.
        /// </summary>
        public bool OpenDevice(int vendorId, int productId)
        {
            SimTarget target;
            lock (SimulatedUsb.Sync)
            {
                target = SimulatedUsb.TargetsOnBus().FirstOrDefault(t => t.Chip == "HID" && t.VendorId == vendorId && t.Pid == productId);
                if (target == null)
                {
                    Log(String.Format("OpenDevice {0:X4}:{1:X4}: not found", vendorId, productId));
                    return false;
                }
                CloseDevice();
                device = target;
                SimulatedUsb.TargetLeft += OnTargetLeft;
            }
            Log(String.Format("OpenDevice {0:X4}:{1:X4}: opened {2}", vendorId, productId, target.Device.Name));
            new Thread(() =>
            {
                Thread.Sleep(200);
                bool headsetPresent;
                lock (SimulatedUsb.Sync)
                {
                    if (device != target)
                    {
                        return;
                    }
                    headsetPresent = target.Device.HeadsetDocked;
                }
                DevicePresentHandler handler = devicePresentHandler;
                if (handler != null)
                {
                    handler(headsetPresent);
                }
            }) { IsBackground = true, Name = "Sitel HID open" }.Start();
            return true;
        }

        public void CloseDevice()
        {
            lock (SimulatedUsb.Sync)
            {
                if (device != null)
                {
                    SimulatedUsb.TargetLeft -= OnTargetLeft;
                    device = null;
                    Log("CloseDevice");
                }
            }
        }

        public void Cleanup()
        {
            CloseDevice();
            Log("Cleanup");
        }

        /// <summary>
        /// Whether the Bluetooth part is there: asked with BASE_PROCESSOR (or BASE_BLUETOOTH) for
        /// the base, with HEADSET_SPEECH (or HEADSET_BLUETOOTH) for the docked headset.
        /// </summary>
        public bool IsBluetoothPresent(Target target)
        {
            lock (SimulatedUsb.Sync)
            {
                if (device == null || !device.OnBus)
                {
                    return false;
                }
                switch (target)
                {
                    case Target.BASE_PROCESSOR:
                    case Target.BASE_BLUETOOTH:
                        return device.Device.SlotsOf("base/bluecore").Count > 0;
                    case Target.HEADSET_SPEECH:
                    case Target.HEADSET_BLUETOOTH:
                        return device.Device.HeadsetDocked;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Writes a package file to one part of the open device, reporting checking, erasing,
        /// writing and verifying (ending at 100). The file must be listed in the info.xml beside
        /// it, for this device and for this kind of part. Returns false, after reporting the error
        /// status, when the update fails. Blocks; reports come on the calling thread.
        /// </summary>
        public bool FirmwareUpdate(Target target, string file)
        {
            SimTarget part;
            lock (SimulatedUsb.Sync)
            {
                part = device;
            }
            Log("FirmwareUpdate " + target + ": " + file);
            if (part == null || !StillThere(part))
            {
                return Fail(Status.ERR_TARGET_NOT_FOUND);
            }
            if (IsHeadsetTarget(target) && !part.Device.HeadsetDocked)
            {
                return Fail(Status.ERR_TARGET_NOT_FOUND);
            }

            FirmwareImage image;
            try
            {
                image = FirmwareImage.Open(file);
            }
            catch (Exception)
            {
                return Fail(Status.ERR_CHECK_FW_FAILED);
            }
            if (image.Entry == null || image.CheckFits(part) != null)
            {
                return Fail(Status.ERR_CHECK_FW_FAILED);
            }
            if (!ComponentsOf(target).Contains(image.Component))
            {
                return Fail(Status.ERR_TARGET_TYPE_NOT_SUPPORTED);
            }

            if (!Step(part, Status.CHECKING_FIRMWARE, 0, 50, 50))
            {
                return Fail(Status.ERR_CHECK_FW_FAILED);
            }
            lock (SimulatedUsb.Sync)
            {
                part.Bricked = true;
                part.Busy = true;
            }
            bool written = Step(part, Status.ERASING_FIRMWARE, 0, 100, 50)
                && Step(part, Status.WRITING_FIRMWARE, 0, 100, 20)
                && Step(part, Status.VERIFYING_FIRMWARE, 0, 50, 50);
            lock (SimulatedUsb.Sync)
            {
                part.Busy = false;
                if (written)
                {
                    part.Bricked = false;
                    part.Device.Store(part, image.Component, image.Version);
                }
            }
            if (!written)
            {
                return Fail(Status.ERR_WRITE_FW);
            }
            Report(Status.VERIFYING_FIRMWARE, 100);
            return true;
        }

        /// <summary>
        /// Restarts the open device in normal mode; FINISHED_DOWNLOAD is reported once it is back.
        /// A device whose firmware is unfinished comes back in update mode instead.
        /// </summary>
        public void BootNormal()
        {
            SimTarget part;
            lock (SimulatedUsb.Sync)
            {
                part = device;
                if (part == null || !part.OnBus)
                {
                    return;
                }
                SimulatedUsb.LeaveUpdateMode(part);
            }
            Log("BootNormal");
            new Thread(() =>
            {
                bool back = false;
                for (int waited = 0; waited < BootTimeoutMs && !back; waited += 50)
                {
                    Thread.Sleep(50);
                    lock (SimulatedUsb.Sync)
                    {
                        if (part.Bricked && part.OnBus)
                        {
                            break;
                        }
                        back = part.Device.Handle != null;
                    }
                }
                if (back)
                {
                    Report(Status.FINISHED_DOWNLOAD, 100);
                }
                else
                {
                    Report(Status.WAITING_FOR_DEVICE_RECONNECT, 0);
                }
            }) { IsBackground = true, Name = "Sitel HID boot" }.Start();
        }

        private void OnTargetLeft(SimTarget target)
        {
            DeviceAbsentHandler handler;
            lock (SimulatedUsb.Sync)
            {
                if (target != device)
                {
                    return;
                }
                handler = deviceAbsentHandler;
            }
            Log("Device absent");
            if (handler != null)
            {
                handler();
            }
        }

        private static bool IsHeadsetTarget(Target target)
        {
            return target == Target.HEADSET_PS_KEYS || target == Target.HEADSET_BLUETOOTH || target == Target.HEADSET_SPEECH;
        }

        /// <summary>The package components (see FirmwareImage) each target takes.</summary>
        private static string[] ComponentsOf(Target target)
        {
            switch (target)
            {
                case Target.BASE_PS_KEYS: return new[] { "ps_keys/base" };
                case Target.BASE_BLUETOOTH: return new[] { "base/bluecore" };
                case Target.BASE_PROCESSOR: return new[] { "base/dect", "base/arm", "base/headset" };
                case Target.HEADSET_PS_KEYS: return new[] { "ps_keys/headset" };
                case Target.HEADSET_BLUETOOTH: return new[] { "headset", "headset/bluecore", "headset/dect" };
                case Target.HEADSET_SPEECH: return new[] { "headset/arm" };
                default: return new string[0];
            }
        }

        private bool Step(SimTarget part, Status status, int from, int to, int by)
        {
            for (int percent = from; percent <= to; percent += by)
            {
                Thread.Sleep(StepDelayMs);
                if (!StillThere(part))
                {
                    return false;
                }
                Report(status, percent);
            }
            return true;
        }

        private static bool StillThere(SimTarget part)
        {
            lock (SimulatedUsb.Sync)
            {
                return part.OnBus;
            }
        }

        private bool Fail(Status status)
        {
            Log("Failed: " + status);
            Report(status, 0);
            return false;
        }

        private void Report(Status status, int percent)
        {
            ProgressHandler handler = progressHandler;
            if (handler != null)
            {
                handler(status, percent);
            }
        }

        private void Log(string line)
        {
            string file = logFile;
            if (file != null)
            {
                File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + line + Environment.NewLine);
            }
        }
    }
}
