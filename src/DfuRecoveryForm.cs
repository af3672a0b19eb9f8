/*
 * Runs a CSR DFU recovery as a chain of engine steps. StartRecovery patches PS keys for one
 * product, opens the USB device, starts reconfigure, and saves the recovery file and product ID to
 * settings. Each engine completion arrives in DfuCompleted, which moves to the UI thread and uses
 * _step to start the next stage: reconfigure, then download, then manifest, or the resumed
 * download and manifest pair. DfuCompleted clears the saved settings once manifest finishes.
 * EnumerationTimer_Tick polls for exactly one matching DFU device, writes the serial number back
 * and then continues recovery.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

using DfuEngineWrapper;
using FenteVel.Properties;

public sealed partial class DfuRecoveryForm : Form, IDeviceView
{
    /// <summary>
    /// Win32 ES_SYSTEM_REQUIRED. Passing it alone to SetThreadExecutionState resets the system idle
    /// timer once, and DfuCompleted does this at every stage.
    /// </summary>
    private const uint EsSystemRequired = 0x00000001;

    public void StartRecovery()
    {
        Trace.WriteLine(StringTable.Get(1390817263));
        Trace.WriteLine(StringTable.Get(1390816304) + _mainForm.GetDevicePath());
        Trace.WriteLine(StringTable.Get(1390834953) + _mainForm.GetDfuFilename());
        // _step starts at Idle and becomes Reconfigure only after CreateUSB succeeds. DfuCompleted
        // ignores completions that arrive while it is Idle.
        _step = DfuStep.Idle;
        lblProgress.Text = string.Empty;
        progressBar.Value = 0;
        _mainForm.SetButtonsEnabled(false);
        _mainForm.SetCloseEnabled(false);
        _completed = false;
        lblStatus.Text = Resources.MsgReconfiguring();
        // PatchPsKeys does nothing for other product IDs and only traces its own failures, so
        // recovery goes on whatever it finds.
        PatchPsKeys();

        if (!_mainForm.GetDfuEngine().CreateUSB(_mainForm.GetDevicePath()))
        {
            ShowError(StringTable.Get(1390816293));
            return;
        }

        _step = DfuStep.Reconfigure;
        if (!_mainForm.GetDfuEngine().StartReconfigure())
        {
            ShowError(StringTable.Get(1390816266));
            return;
        }

        // The file and product ID are saved for RecoveryForm's saved-file path, and the Manifest
        // completion clears them again. For the five listed products, the zip is stored instead of
        // the DFU file when a zip is set.
        if (_mainForm.GetDfuFilename() != null)
        {
            int productId = _mainForm.GetProductId();
            if ((productId == 41793 || productId == 41799 || productId == 2362 || productId == 2378 || productId == 2402)
                && _mainForm.GetZipFilename() != null)
            {
                Settings.Default.RecoveryFirmwareFilename = _mainForm.GetZipFilename();
            }
            else
            {
                Settings.Default.RecoveryFirmwareFilename = _mainForm.GetDfuFilename();
            }
            Settings.Default.RecoveryProductId = productId;
            Settings.Default.Save();
        }
    }

    private void DfuFailed(DfuState state, DfuResultCode result, DfuOperation operation)
    {
        Trace.WriteLine(string.Format(StringTable.Get(1390816336), state, result, operation));
        // Invoke holds the engine callback until HandleDfuFailure has run on the UI thread.
        _mainForm.Invoke(new MethodInvoker(HandleDfuFailure));
    }

    private void DfuProgress(DfuState state, DfuResultCode result, DfuOperation operation, int current, int total, int percent)
    {
        // The values are captured in a context object because MethodInvoker takes no arguments.
        // Its Apply method runs on the UI thread.
        DfuLogContext context = new DfuLogContext();
        context.Operation = operation;
        context.Current = current;
        context.Total = total;
        context.Owner = this;
        Trace.WriteLine(string.Format(StringTable.Get(1390825336), state, result, context.Operation, percent));
        _mainForm.Invoke(new MethodInvoker(context.Apply));
    }

    private void DfuCompleted(DfuState state, DfuResultCode result, DfuOperation operation)
    {
        // Re-runs itself on the UI thread with the same arguments, so every control and settings
        // change below happens there.
        if (_mainForm.InvokeRequired)
        {
            _mainForm.Invoke(new DfuApi.CompletedDelegate(DfuCompleted), new object[] { state, result, operation });
            return;
        }

        Trace.WriteLine(string.Format(StringTable.Get(1390816412), state, result, operation));
        progressBar.Style = ProgressBarStyle.Blocks;
        progressBar.Value = progressBar.Maximum;
        NativeMethods.SetThreadExecutionState(EsSystemRequired);

        // Only the enum's default value counts as success. Any other result falls through to the
        // recovery-failed error.
        if (result == default(DfuResultCode))
        {
            switch (_step)
            {
                case DfuStep.Reconfigure:
                    _step = DfuStep.Download;
                    lblStatus.Text = Resources.MsgDownloading();
                    if (!_mainForm.GetDfuEngine().StartDownload(_mainForm.GetDfuFilename()))
                    {
                        ShowError(StringTable.Get(1390825449));
                    }
                    return;
                case DfuStep.Download:
                    _step = DfuStep.Manifest;
                    lblStatus.Text = Resources.MsgManifesting();
                    if (!_mainForm.GetDfuEngine().StartManifest())
                    {
                        ShowError(StringTable.Get(1390824498));
                        return;
                    }
                    // Except for product 4096, the resume action is scheduled for when the device
                    // is ready again after manifest. For 4096, the next completion ends recovery
                    // in the Manifest case.
                    if (_mainForm.GetProductId() != 4096)
                    {
                        _mainForm.RunWhenDeviceReady(_resumeAction);
                    }
                    return;
                case DfuStep.Manifest:
                    _step = DfuStep.Idle;
                    Settings.Default.RecoveryFirmwareFilename = string.Empty;
                    Settings.Default.RecoveryProductId = 0;
                    Settings.Default.Save();
                    // Product 4096 finishes here. Other products show an interim message and wait
                    // for the resume steps scheduled earlier.
                    if (_mainForm.GetProductId() == 4096)
                    {
                        lblStatus.Text = Resources.MsgRecoveryCompleted();
                        _mainForm.SetButtonsEnabled(true);
                        _completed = true;
                        return;
                    }
                    lblStatus.Text = StringTable.Get(1390816462);
                    return;
                // The resume pair mirrors download and manifest. The resumed download's completion
                // starts manifest, and manifest's completion ends recovery.
                case DfuStep.ResumeDownload:
                    _step = DfuStep.ResumeManifest;
                    if (!_mainForm.GetDfuEngine().StartManifest())
                    {
                        ShowError(StringTable.Get(1390824498));
                    }
                    return;
                case DfuStep.ResumeManifest:
                    _step = DfuStep.Idle;
                    lblStatus.Text = Resources.MsgRecoveryCompleted();
                    _mainForm.SetButtonsEnabled(true);
                    _completed = true;
                    return;
                default:
                    return;
            }
        }
        ShowError(Resources.MsgRecoveryFailed());
    }

    private void EnumerationTimer_Tick(object state)
    {
        // Every device whose path starts with the prefix is counted, and the last match becomes
        // the main form's device path.
        string[] devices = _mainForm.GetDfuEngine().GetAvailableDevices();
        int count = 0;
        foreach (string device in devices)
        {
            if (device.StartsWith(StringTable.Get(1390833122)))
            {
                _mainForm.SetDevicePath(device);
                count++;
            }
        }

        // Exactly one match is required. The serial number is written back through the PS key
        // writer. Recovery then continues through BeginInvoke, so this timer callback does not
        // wait for it.
        if (count == 1)
        {
            Trace.WriteLine(StringTable.Get(1390816059));
            CsrPsKeyReadWrite.CsrPsKeyReaderWriter writer = new CsrPsKeyReadWrite.CsrPsKeyReaderWriter();
            CsrPsKeyReadWrite.ReturnCode code = writer.SetSerialNumber(_serialNumber);
            if (code != default(CsrPsKeyReadWrite.ReturnCode))
            {
                ShowError(StringTable.Get(1390816022));
                return;
            }
            _mainForm.BeginInvoke(new RecoveryStepHandler(ContinueRecovery));
            return;
        }

        // Zero or several matches count as a failed poll. The eleventh failure shows an error;
        // otherwise the one-shot timer fires again after 4000 ms.
        _retryCount++;
        if (_retryCount > 10)
        {
            ShowError(StringTable.Get(1390816102));
            return;
        }
        _enumerationTimer.Change(4000, Timeout.Infinite);
    }

    private void PatchPsKeys()
    {
        // Only product 2378 is patched, and only when its firmware version is at or below the
        // version from the string table.
        if (_mainForm.GetProductId() == 2378)
        {
            CsrPsKeyReadWrite.ReturnCode code;
            CsrPsKeyReadWrite.CsrPsKeyReaderWriter reader = new CsrPsKeyReadWrite.CsrPsKeyReaderWriter();
            code = reader.Open();
            if (code == default(CsrPsKeyReadWrite.ReturnCode))
            {
                Version version = reader.ReadFirmwareVersion();
                if (version.CompareTo(new Version(StringTable.Get(1390816249))) <= 0)
                {
                    Trace.WriteLine(StringTable.Get(1390816228));
                    int length = 0;
                    // The key is read into a 40-word buffer. length receives the number of words
                    // read and is reused for the write.
                    ushort[] data = new ushort[40];
                    code = reader.ReadPsKey(9242, data.Length, data, ref length);
                    if (code != default(CsrPsKeyReadWrite.ReturnCode))
                    {
                        Trace.WriteLine(StringTable.Get(1390816193));
                        reader.Close();
                        return;
                    }
                    // Clears bit 1 (mask 0xFFFD) in words 8 and 18 and leaves the other bits
                    // alone. For example, 0x0003 becomes 0x0001.
                    data[8] &= 0xFFFD;
                    data[18] &= 0xFFFD;
                    code = reader.WritePsKey(9242, data, length);
                    if (code != default(CsrPsKeyReadWrite.ReturnCode))
                    {
                        Trace.WriteLine(StringTable.Get(1390815264));
                        reader.Close();
                        return;
                    }
                    Trace.WriteLine(string.Format(StringTable.Get(1390815237), length));
                }
            }
            // The reader is closed on every path after Open, including when Open returned an
            // error.
            reader.Close();
        }
    }
}
