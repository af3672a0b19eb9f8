// Stand-in for the generic firmware updater interface: an updater for one device (attached in
// normal mode, or found in firmware update mode) and one package (the program's zip with
// info.xml). It checks the package against the device before starting, then switches the device
// to update mode, writes the package's files to it on a worker thread (skipping parts already up
// to date when asked), reports ProgressChanged, and brings the device back in normal mode with
// the package's versions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FenlarioUsbApi;
using GNDeviceManager;

namespace FwuInterface
{
    public delegate void FirmwareUpdateProgressHandler(int percentCompleted, FirmwareUpdateProgressStatus status, bool updateEnded, string message);

    public enum FirmwareUpdateProgressStatus
    {
        Starting,
        Updating,
        Done,
        Failed
    }

    public enum PreconditionStatusCode
    {
        CheckOk,
        DeviceNotFound,
        PackageNotFound,
        InvalidPackage,
        PackageDoesNotMatchDevice,
        HeadsetNotDocked,
        UpdateInProgress
    }

    public interface IFirmwareUpdater
    {
        bool SkipSubtargetUpdateIfUpToDate { set; }
        bool AllowNoDockedHeadset { set; }
        bool CreateLogFile { set; }
        int LanguageCode { set; }
        int LanguagePackRegion { set; }
        PreconditionStatusCode PreconditionStatus { get; }
        event FirmwareUpdateProgressHandler ProgressChanged;
        bool StartUpdate();
    }

    /// <summary>A device in firmware update mode that the generic updater can recover.</summary>
    public class RecoverableDevice
    {
        internal RecoverableDevice(SimTarget target)
        {
            Target = target;
            FirmwareUpdateModeUsbProductId = target.Device.UpdatePid;
        }

        internal SimTarget Target { get; private set; }

        public int FirmwareUpdateModeUsbProductId { get; private set; }
    }

    public static class FwuFactory
    {
        public static IFirmwareUpdater GetFirmwareUpdater(IFenlarioHidDevice device, string buildVectorFile)
        {
            FenlarioHidDevice hid = (FenlarioHidDevice)device;
            return new PackageUpdater(hid.Device, hid.Device.Sim.MainTarget, buildVectorFile);
        }

        public static IFirmwareUpdater GetFirmwareUpdater(RecoverableDevice device, string buildVectorFile)
        {
            return new PackageUpdater(null, device.Target, buildVectorFile);
        }
    }

    public static class Utilities
    {
        public static string GetEnglishPreconditionText(PreconditionStatusCode status)
        {
            switch (status)
            {
                case PreconditionStatusCode.CheckOk: return "Ready to update.";
                case PreconditionStatusCode.DeviceNotFound: return "The device is not connected.";
                case PreconditionStatusCode.PackageNotFound: return "The firmware file was not found.";
                case PreconditionStatusCode.InvalidPackage: return "The firmware file is not a valid firmware package.";
                case PreconditionStatusCode.PackageDoesNotMatchDevice: return "The firmware file does not match the device.";
                case PreconditionStatusCode.HeadsetNotDocked: return "The headset is not docked in the base.";
                case PreconditionStatusCode.UpdateInProgress: return "An update of the device is already running.";
                default: return status.ToString();
            }
        }
    }

    internal sealed class PackageUpdater : IFirmwareUpdater
    {
        private const int StepDelayMs = 30;
        private const int ModeSwitchTimeoutMs = 5000;

        private readonly Device device;      // null when recovering a device in update mode
        private readonly SimTarget target;
        private readonly string packageFile;
        private bool running;

        public PackageUpdater(Device device, SimTarget target, string packageFile)
        {
            this.device = device;
            this.target = target;
            this.packageFile = packageFile;
        }

        public bool SkipSubtargetUpdateIfUpToDate { private get; set; }
        public bool AllowNoDockedHeadset { private get; set; }
        public bool CreateLogFile { private get; set; }
        public int LanguageCode { private get; set; }
        public int LanguagePackRegion { private get; set; }

        public event FirmwareUpdateProgressHandler ProgressChanged;

        public PreconditionStatusCode PreconditionStatus
        {
            get
            {
                PackageInfo package;
                return Check(out package);
            }
        }

        public bool StartUpdate()
        {
            PackageInfo package;
            if (Check(out package) != PreconditionStatusCode.CheckOk)
            {
                return false;
            }
            lock (SimulatedUsb.Sync)
            {
                running = true;
            }
            new Thread(() => Update(package)) { IsBackground = true, Name = "Generic firmware updater" }.Start();
            return true;
        }

        private PreconditionStatusCode Check(out PackageInfo package)
        {
            package = null;
            lock (SimulatedUsb.Sync)
            {
                if (running || target.Busy)
                {
                    return PreconditionStatusCode.UpdateInProgress;
                }
                bool present = device != null ? target.Device.Handle == device : target.OnBus;
                if (!present)
                {
                    return PreconditionStatusCode.DeviceNotFound;
                }
            }
            if (String.IsNullOrEmpty(packageFile) || !File.Exists(packageFile))
            {
                return PreconditionStatusCode.PackageNotFound;
            }
            try
            {
                package = PackageInfo.FromZip(packageFile);
            }
            catch (Exception)
            {
                return PreconditionStatusCode.InvalidPackage;
            }
            if (!package.TargetUsbPids.Contains(target.Device.UpdatePid))
            {
                return PreconditionStatusCode.PackageDoesNotMatchDevice;
            }
            lock (SimulatedUsb.Sync)
            {
                if (device != null && !AllowNoDockedHeadset && !target.Device.HeadsetDocked && package.Files.Any(IsHeadsetFile))
                {
                    return PreconditionStatusCode.HeadsetNotDocked;
                }
            }
            return PreconditionStatusCode.CheckOk;
        }

        private void Update(PackageInfo package)
        {
            Log("Update of " + target.Device.Name + " with " + packageFile);
            Report(0, FirmwareUpdateProgressStatus.Starting, false, "Switching device to firmware update mode");
            if (device != null)
            {
                lock (SimulatedUsb.Sync)
                {
                    if (target.Device.Handle == device)
                    {
                        SimulatedUsb.EnterUpdateMode(target);
                    }
                }
                if (!WaitFor(() => target.OnBus))
                {
                    End(FirmwareUpdateProgressStatus.Failed, "The device did not enter firmware update mode");
                    return;
                }
            }

            List<PackageFile> files;
            lock (SimulatedUsb.Sync)
            {
                files = package.Files.Where(f => !IsHeadsetFile(f) || target.Device.HeadsetDocked || device == null)
                    .Where(f => f.Component != "langpack" || LanguagePackRegion == 0 || f.RegionId == LanguagePackRegion)
                    .Where(f => !IsHeadsetFile(f) || LanguageCode == 0 || f.LanguageId == 0 || f.LanguageId == LanguageCode)
                    .Where(f => !(SkipSubtargetUpdateIfUpToDate && device != null && IsUpToDate(f, package))).ToList();
                target.Busy = true;
                if (files.Count > 0)
                {
                    target.Bricked = true;
                }
            }

            for (int i = 0; i < files.Count; i++)
            {
                string message = String.Format("Updating {0} ({1} of {2})", Describe(files[i]), i + 1, files.Count);
                Log(message);
                for (int step = 0; step < 5; step++)
                {
                    Thread.Sleep(StepDelayMs);
                    if (!WaitFor(() => target.OnBus, 0))
                    {
                        lock (SimulatedUsb.Sync)
                        {
                            target.Busy = false;
                        }
                        End(FirmwareUpdateProgressStatus.Failed, "The device was disconnected during the update");
                        return;
                    }
                    Report(5 + 90 * (i * 5 + step + 1) / (files.Count * 5), FirmwareUpdateProgressStatus.Updating, false, message);
                }
                lock (SimulatedUsb.Sync)
                {
                    target.Device.Store(target, files[i].Component, VersionOf(files[i], package));
                }
            }

            lock (SimulatedUsb.Sync)
            {
                if (LanguageCode != 0)
                {
                    target.Device.SetInteger("DOCKED_HEADSET_LANGUAGE_CODE", LanguageCode);
                }
                if (LanguagePackRegion != 0)
                {
                    target.Device.SetInteger("REGION_CODE", LanguagePackRegion);
                }
                target.Busy = false;
                target.Bricked = false;
                SimulatedUsb.LeaveUpdateMode(target);
            }
            Report(95, FirmwareUpdateProgressStatus.Updating, false, "Restarting device");
            if (!WaitFor(() => target.Device.Handle != null))
            {
                End(FirmwareUpdateProgressStatus.Failed, "The device did not return to normal mode");
                return;
            }
            End(FirmwareUpdateProgressStatus.Done, files.Count == 0 ? "Firmware is up to date" : "Firmware update completed");
        }

        private static string Describe(PackageFile file)
        {
            switch (file.Content)
            {
                case "firmware": return file.Component.Replace('/', ' ') + " firmware";
                case "ps_keys": return file.Target + " configuration keys";
                default: return file.Component;
            }
        }

        private static bool IsHeadsetFile(PackageFile file)
        {
            return file.Target == "headset";
        }

        private static string VersionOf(PackageFile file, PackageInfo package)
        {
            return String.IsNullOrEmpty(file.Version) ? package.Version : file.Version;
        }

        /// <summary>Up to date when the device keeps this part's version and it is not older than the file's.</summary>
        private bool IsUpToDate(PackageFile file, PackageInfo package)
        {
            List<string> slots = target.Device.SlotsOf(file.Component);
            Version fileVersion;
            if (slots.Count == 0 || !Version.TryParse(VersionOf(file, package), out fileVersion))
            {
                return false;
            }
            return slots.All(slot =>
            {
                Version current;
                return Version.TryParse(target.Device.GetVersion(slot), out current) && current.CompareTo(fileVersion) >= 0;
            });
        }

        /// <summary>Waits up to timeoutMs for the condition on the bus state.</summary>
        private static bool WaitFor(Func<bool> condition, int timeoutMs = ModeSwitchTimeoutMs)
        {
            for (int waited = 0; ; waited += 50)
            {
                lock (SimulatedUsb.Sync)
                {
                    if (condition())
                    {
                        return true;
                    }
                }
                if (waited >= timeoutMs)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
        }

        private void End(FirmwareUpdateProgressStatus status, string message)
        {
            lock (SimulatedUsb.Sync)
            {
                running = false;
            }
            Log(message);
            Report(100, status, true, message);
        }

        private void Report(int percent, FirmwareUpdateProgressStatus status, bool ended, string message)
        {
            FirmwareUpdateProgressHandler handler = ProgressChanged;
            if (handler != null)
            {
                handler(percent, status, ended, message);
            }
        }

        private void Log(string line)
        {
            if (!CreateLogFile)
            {
                return;
            }
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fenlario");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "FirmwareUpdaterFwu.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + line + Environment.NewLine);
        }
    }
}
