// Stand-in for the CSR DFU engine wrapper: lists the CSR devices in firmware update mode on the
// simulated USB bus, checks DFU files, and runs the reconfigure / download / manifest steps on
// one device, reporting through the program's started, progress and completed callbacks from a
// worker thread. After the manifest step the device restarts, back in normal mode.
using System;
using System.Linq;
using System.Threading;
using GNDeviceManager;

namespace DfuEngineWrapper
{
    public enum DfuState
    {
        IDLE,
        BUSY,
        COMPLETE,
        ERROR
    }

    public enum DfuResultCode
    {
        DFU_SUCCESS,
        DFU_ERROR_NO_DEVICE,
        DFU_ERROR_DEVICE_LOST,
        DFU_ERROR_FILE,
        DFU_ERROR_FILE_MISMATCH
    }

    public enum DfuOperation
    {
        NONE,
        RECONFIGURE,
        SENDING_DATA,
        SAVING_TO_FLASH,
        MANIFEST
    }

    public class DfuApi : IDisposable
    {
        public delegate void StartedDelegate(DfuState state, DfuResultCode result, DfuOperation operation);
        public delegate void ProgressDelegate(DfuState state, DfuResultCode result, DfuOperation operation, int bytesDone, int bytesTotal, int percent);
        public delegate void CompletedDelegate(DfuState state, DfuResultCode result, DfuOperation operation);

        private const int ChunkDelayMs = 40;

        private StartedDelegate started;
        private ProgressDelegate progress;
        private CompletedDelegate completed;

        private SimTarget device;        // set by CreateUSB
        private bool reconfigured;
        private FirmwareImage downloaded; // received by the last download, applied at manifest
        private bool busy;
        private bool disposed;

        public void SetStartedDelegate(StartedDelegate handler) { started = handler; }
        public void SetProgressDelegate(ProgressDelegate handler) { progress = handler; }
        public void SetCompletedDelegate(CompletedDelegate handler) { completed = handler; }

        /// <summary>The names of the CSR devices in firmware update mode on the bus.</summary>
        public string[] GetAvailableDevices()
        {
            lock (SimulatedUsb.Sync)
            {
                return SimulatedUsb.TargetsOnBus().Where(t => t.Chip == "CSR").Select(t => t.DfuName).ToArray();
            }
        }

        /// <summary>Opens the CSR device listed under this name; false when it is not there.</summary>
        public bool CreateUSB(string deviceName)
        {
            lock (SimulatedUsb.Sync)
            {
                CheckNotDisposed();
                if (busy)
                {
                    return false;
                }
                device = SimulatedUsb.TargetsOnBus().FirstOrDefault(t => t.Chip == "CSR" && t.DfuName == deviceName);
                reconfigured = false;
                downloaded = null;
                return device != null;
            }
        }

        /// <summary>Prepares the opened device for a download. Completion is reported later.</summary>
        public bool StartReconfigure()
        {
            SimTarget target;
            if (!Begin(out target))
            {
                return false;
            }
            Run(() =>
            {
                Report(started, DfuState.BUSY, DfuResultCode.DFU_SUCCESS, DfuOperation.RECONFIGURE);
                Thread.Sleep(100);
                bool present;
                lock (SimulatedUsb.Sync)
                {
                    present = target.OnBus;
                    reconfigured = present;
                }
                Finish(present ? DfuResultCode.DFU_SUCCESS : DfuResultCode.DFU_ERROR_DEVICE_LOST, DfuOperation.RECONFIGURE);
            });
            return true;
        }

        /// <summary>
        /// Sends a DFU file to the reconfigured device: false when no device is ready or the file
        /// cannot be read; a file for another device completes with DFU_ERROR_FILE_MISMATCH.
        /// </summary>
        public bool StartDownload(string file)
        {
            FirmwareImage image;
            try
            {
                image = FirmwareImage.Open(file);
            }
            catch (Exception)
            {
                return false;
            }
            SimTarget target;
            lock (SimulatedUsb.Sync)
            {
                if (!reconfigured || !Begin(out target))
                {
                    return false;
                }
            }
            Run(() =>
            {
                Report(started, DfuState.BUSY, DfuResultCode.DFU_SUCCESS, DfuOperation.SENDING_DATA);
                DfuResultCode check = DfuResultCode.DFU_SUCCESS;
                lock (SimulatedUsb.Sync)
                {
                    if (image.IsPackage || !image.HasValidSuffix)
                    {
                        check = DfuResultCode.DFU_ERROR_FILE;
                    }
                    else if (image.CheckFits(target) != null)
                    {
                        check = DfuResultCode.DFU_ERROR_FILE_MISMATCH;
                    }
                    else
                    {
                        target.Bricked = true;   // the old firmware is erased from here on
                        target.Busy = true;
                    }
                }
                if (check != DfuResultCode.DFU_SUCCESS)
                {
                    Finish(check, DfuOperation.SENDING_DATA);
                    return;
                }

                int total = image.PayloadLength;
                for (int step = 1; step <= 10; step++)
                {
                    Thread.Sleep(ChunkDelayMs);
                    if (!StillThere(target))
                    {
                        lock (SimulatedUsb.Sync)
                        {
                            target.Busy = false;
                        }
                        Finish(DfuResultCode.DFU_ERROR_DEVICE_LOST, DfuOperation.SENDING_DATA);
                        return;
                    }
                    int done = (int)((long)total * step / 10);
                    ReportProgress(DfuOperation.SENDING_DATA, done, total, 100 * step / 10);
                }
                ReportProgress(DfuOperation.SAVING_TO_FLASH, total, total, 100);
                Thread.Sleep(200);
                lock (SimulatedUsb.Sync)
                {
                    target.Busy = false;
                    downloaded = image;
                }
                Finish(DfuResultCode.DFU_SUCCESS, DfuOperation.SENDING_DATA);
            });
            return true;
        }

        /// <summary>
        /// Ends the update: the device keeps the firmware it received and restarts (back in normal
        /// mode shortly after, or in update mode while its firmware is unfinished).
        /// </summary>
        public bool StartManifest()
        {
            SimTarget target;
            if (!Begin(out target))
            {
                return false;
            }
            Run(() =>
            {
                Report(started, DfuState.BUSY, DfuResultCode.DFU_SUCCESS, DfuOperation.MANIFEST);
                Thread.Sleep(100);
                DfuResultCode result = DfuResultCode.DFU_ERROR_DEVICE_LOST;
                lock (SimulatedUsb.Sync)
                {
                    if (target.OnBus)
                    {
                        if (downloaded != null)
                        {
                            target.Device.Store(target, downloaded.Component, downloaded.Version);
                            target.Bricked = false;
                        }
                        downloaded = null;
                        reconfigured = false;
                        device = null;
                        SimulatedUsb.LeaveUpdateMode(target);
                        result = DfuResultCode.DFU_SUCCESS;
                    }
                }
                Finish(result, DfuOperation.MANIFEST);
            });
            return true;
        }

        /// <summary>
        /// Reads the DFU suffix of the file: vendor, product and bcdDevice (as version, e.g.
        /// 0x0213). The comment tells what was found, or why the file is invalid.
        /// </summary>
        public bool IsDFUFileValid(string file, ref string comment, ref int vendorId, ref int productId, ref int version)
        {
            FirmwareImage image;
            try
            {
                image = FirmwareImage.Open(file);
            }
            catch (Exception ex)
            {
                comment = ex.Message;
                return false;
            }
            if (!image.HasValidSuffix)
            {
                comment = image.IsPackage ? "Not a DFU file" : image.SuffixProblem;
                return false;
            }
            vendorId = image.SuffixVendorId;
            productId = image.SuffixProductId;
            version = image.BcdDevice;
            comment = String.Format("DFU {0:X}.{1:X2} file, {2} bytes of firmware, version {3}",
                image.BcdDfu >> 8, image.BcdDfu & 0xFF, image.PayloadLength, FirmwareImage.VersionOfBcd(image.BcdDevice));
            return true;
        }

        public void Dispose()
        {
            lock (SimulatedUsb.Sync)
            {
                disposed = true;
                device = null;
            }
        }

        private void CheckNotDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("DfuApi");
            }
        }

        /// <summary>Claims the opened device for one step; false when none is open or a step runs.</summary>
        private bool Begin(out SimTarget target)
        {
            lock (SimulatedUsb.Sync)
            {
                CheckNotDisposed();
                target = device;
                if (target == null || busy || !target.OnBus)
                {
                    return false;
                }
                busy = true;
                return true;
            }
        }

        private void Run(ThreadStart work)
        {
            new Thread(work) { IsBackground = true, Name = "CSR DFU engine" }.Start();
        }

        private static bool StillThere(SimTarget target)
        {
            lock (SimulatedUsb.Sync)
            {
                return target.OnBus;
            }
        }

        private void Finish(DfuResultCode result, DfuOperation operation)
        {
            lock (SimulatedUsb.Sync)
            {
                busy = false;
            }
            Report(completed, result == DfuResultCode.DFU_SUCCESS ? DfuState.COMPLETE : DfuState.ERROR, result, operation);
        }

        private static void Report(StartedDelegate handler, DfuState state, DfuResultCode result, DfuOperation operation)
        {
            if (handler != null)
            {
                handler(state, result, operation);
            }
        }

        private static void Report(CompletedDelegate handler, DfuState state, DfuResultCode result, DfuOperation operation)
        {
            if (handler != null)
            {
                handler(state, result, operation);
            }
        }

        private void ReportProgress(DfuOperation operation, int bytesDone, int bytesTotal, int percent)
        {
            ProgressDelegate handler = progress;
            if (handler != null)
            {
                handler(DfuState.BUSY, DfuResultCode.DFU_SUCCESS, operation, bytesDone, bytesTotal, percent);
            }
        }
    }
}
