/*
 * Runs a multi-image Sitel HID firmware update from a stack of PendingUpdate entries. StartUpdate
 * builds the stack from the firmware package, saves the zip as the recovery file, and starts the
 * background worker with the first entry. UpdateResult tracks the phase in _state; when checking
 * or verifying reaches 100%, it queues UpdateState(COMPLETED). That step either starts the worker
 * on the next entry or, once the stack is empty, boots the device normally. The device's reboot
 * report leads to REBOOTED, which closes the API and clears the saved settings. ERROR is terminal.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;

using FenteVel.Properties;
using SitelHidFwuWrapper;

public sealed partial class SitelUpdateForm : Form, IDeviceView
{
    /// <summary>
    /// Win32 ES_SYSTEM_REQUIRED, passed to SetThreadExecutionState to reset the idle timer before
    /// each following image starts.
    /// </summary>
    private const uint EsSystemRequired = 0x00000001;

    public void StartUpdate()
    {
        _mainForm.SetCloseEnabled(false);
        _mainForm.SetButtonsEnabled(false);
        progressBar.Value = 0;
        progressBarBig.Value = 0;
        _fwStack.Clear();
        _state = SitelStep.START;
        _whap = _mainForm.GetWhAp();
        // Both handlers are registered on the shared API object before the worker starts, so the
        // first progress report already reaches this form.
        _whap.SetProgressHandler(new SitelHidFwUpdateApi.ProgressHandler(UpdateResult));
        _whap.SetDeviceAbsentHandler(new SitelHidFwUpdateApi.DeviceAbsentHandler(FwTimerTick));

        // Get recover firmware image(s) from zip file
        DeviceFirmwareInfo fwPackage = _mainForm.GetFwPackage();
        Target tgt;
        // The stack is last in, first out, so the entry pushed last runs first and the dongle runs
        // last. For example, a package with Bluetooth and dongle images updates Bluetooth first,
        // then the dongle.
        if (fwPackage.HasDongle)
        {
            // Product 4128 uses the dongle recovery target. Every other product uses the product
            // recovery target under the same display name.
            if(_mainForm.GetProductId() == 4128)
            {
                tgt = Target.DONGLE_RECOVERY;
            }
            else
            {
                tgt = Target.PRODUCT_RECOVERY;
            }
            _fwStack.Push(new PendingUpdate(tgt, fwPackage.DongleFilename, "Dongle"));
        }
        if (fwPackage.HasUsbBoot)
        {
            _fwStack.Push(new PendingUpdate(Target.USB_BOOTLOADER, fwPackage.UsbBootFilename, "Bootloader"));
        }
        if (fwPackage.HasKip)
        {
            _fwStack.Push(new PendingUpdate(Target.USB_CSTD, fwPackage.KipFilename, "Product"));
        }
        if (fwPackage.HasBt)
        {
            _fwStack.Push(new PendingUpdate(Target.BT_SOC, fwPackage.BtFilename, "Bluetooth"));
        }
        if (fwPackage.HasSpk)
        {
            _fwStack.Push(new PendingUpdate(Target.SPK_AMP, fwPackage.SpkFilename, "Speaker"));
        }
        // The total is kept for the overall bar; an empty package re-enables close and the buttons
        // and returns.
        _fwTotal = _fwStack.Count;
        if (_fwTotal == 0)
        {
            _mainForm.SetCloseEnabled(true);
            _mainForm.SetButtonsEnabled(true);
            return;
        }

        // Get first firmware element from stack and reset flags
        PendingUpdate fwElement = _fwStack.Pop();
        lblBig.Text = fwElement._displayName;
        // The overall bar starts at 5 so it shows some movement before the first image completes.
        progressBarBig.Value = 5;
        _reset = false;
        // The zip and product ID are saved for RecoveryForm's saved-file path. REBOOTED clears
        // them again.
        if(_mainForm.GetZipFilename() != null)
        {
            Settings.Default.RecoveryFirmwareFilename = _mainForm.GetZipFilename();
            Settings.Default.RecoveryProductId = _mainForm.GetProductId();
            Settings.Default.Save();
        }

        // Start background update process
        Trace.WriteLine("Starting background thread with file: " + fwElement._target.ToString());
        _fwuWorker.RunWorkerAsync(fwElement);
    }

    private void UpdateState(SitelStep state)
    {
        if (_state == SitelStep.ERROR)
        {
            return;
        }
        _state = state;
        switch (_state)
        {
            case SitelStep.COMPLETED:
                progressBar.Value = 100;
                // Overall progress counts the images already taken off the stack. With 3 images,
                // the stack holds 2 when the first completes, giving 100 * 1 / 3 = 33 with integer
                // division.
                progressBarBig.Value = 100 * (_fwTotal - _fwStack.Count) / _fwTotal;
                
                // check if more firmware to update
                if (_fwStack.Count == 0)
                {
                    // done
                    lblOverall.Text = "Completed";
                    progressBar.Value = 100;
                    progressBarBig.Value = 100;
                    _reset = true;
                    Thread.Sleep(1000);
                    // Reset device to normal mode
                    _whap.BootNormal();
                }
                else
                {
                    // more firmware to update
                    NativeMethods.SetThreadExecutionState(EsSystemRequired);
                    progressBar.Value = 0;

                    PendingUpdate fwElement = _fwStack.Pop();
                    lblBig.Text = fwElement._displayName;
                    System.Threading.Thread.Sleep(1000);
                    // Pumps UI messages until the previous worker run has finished, because
                    // RunWorkerAsync on a busy BackgroundWorker throws InvalidOperationException.
                    while (_fwuWorker.IsBusy)
                    {
                        Application.DoEvents();
                    }
                    // An ERROR handled while pumping has already cleaned up the API.
                    if (_state == SitelStep.ERROR)
                    {
                        break;
                    }
                    Trace.WriteLine("Starting background thread with file: " + fwElement._target.ToString());
                    _fwuWorker.RunWorkerAsync(fwElement);
                }
                break;
            case SitelStep.REBOOTED:
                _whap.CloseDevice();
                _whap.Cleanup();
                lblBig.Text = string.Empty;
                lblOverall.Text = "You may now close this window";
                anim.Visible = false;
                progressBar.Value = 100;
                progressBarBig.Value = 100;
                _mainForm.SetButtonsEnabled(true);
                _reset = true;
                Settings.Default.RecoveryFirmwareFilename = string.Empty;
                Settings.Default.RecoveryProductId = 0;
                Settings.Default.Save();
                break;
            case SitelStep.ERROR:
                _whap.CloseDevice();
                _whap.Cleanup();
                lblBig.Text = "Firmware update failed.";
                anim.Visible = false;
                string message = "The firmware update failed.\n\nPlease contact Northwind Support at http://support.northwind.example/support\n\nPlease reset the device and re-try the firmware update.";
                MessageBox.Show(message, Resources.MsgTitleError(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                _mainForm.SetButtonsEnabled(true);
                _reset = true;
                break;
        }
    }
    private void UpdateResult(Status status, int percent)
    {
        // Calls from other threads are re-run synchronously on the UI thread with the same
        // arguments.
        if (_mainForm.InvokeRequired)
        {
            SitelHidFwUpdateApi.ProgressHandler handler = UpdateResult;
            _mainForm.Invoke(handler, new object[] { status, percent });
            return;
        }
        // ERROR is final, so a late report changes nothing.
        if (_state == SitelStep.ERROR)
        {
            return;
        }

        Trace.WriteLine(string.Format("Firmware Update Status: {0} - {1}%", status.ToString(), percent));
        string txt = null;

        switch (status)
        {
            case Status.CHECKING:
                if (_state != SitelStep.CHECKING)
                {
                    txt = "Checking firmware";
                    _state = SitelStep.CHECKING;
                }
                // COMPLETED is queued with BeginInvoke so it runs after this handler returns.
                // UpdateState loops until the worker is idle, and a caller held in the Invoke
                // above is released only when this handler returns.
                if (percent == 100)
                {
                    _mainForm.BeginInvoke(new Action<SitelStep>(UpdateState), new object[] { SitelStep.COMPLETED });
                }
                break;
            case Status.ERASING:
                if (_state != SitelStep.ERASING)
                {
                    txt = "Erasing memory";
                    _state = SitelStep.ERASING;
                }
                break;
            case Status.WRITING:
                if (_state != SitelStep.WRITING)
                {
                    txt = "Writing firmware";
                    _state = SitelStep.WRITING;
                }
                break;
            case Status.VERIFYING:
                if (_state != SitelStep.VERIFYING)
                {
                    txt = "Verifying installation";
                    _state = SitelStep.VERIFYING;
                }
                if (percent == 100)
                {
                    _mainForm.BeginInvoke(new Action<SitelStep>(UpdateState), new object[] { SitelStep.COMPLETED });
                }
                break;
            // Status.COMPLETED is the device's reboot report after BootNormal, and it moves
            // straight to REBOOTED.
            case Status.COMPLETED:
                txt = "Rebooting";
                UpdateState(SitelStep.REBOOTED);
                break;
            // These statuses, and any not listed, end the whole queue as an error. STARTING, READY
            // and PAGE_WRITTEN only move the bar.
            case Status.NEED_CONFIRM:
            case Status.MARKED_IN_SECTION:
            case Status.NO_SPACE:
            case Status.CORRUPT:
            case Status.INVALID:
                txt = status.ToString();
                UpdateState(SitelStep.ERROR);
                break;
            case Status.STARTING:
            case Status.READY:
            case Status.PAGE_WRITTEN:
                break;
            default:
                txt = status.ToString();
                UpdateState(SitelStep.ERROR);
                break;
        }
        if (txt != null)
        {
            lblOverall.Text = txt;
        }
        progressBar.Value = percent;
    }
    private void FwTimerTick()
    {
        Trace.WriteLine(string.Format(
            "FwTimerTick: State = {0}",
            _state));
        // Losing the device is a failure while an image is in progress, or when one has finished
        // but more remain. After the last image completes, the absence is ignored.
        if (_state == SitelStep.START ||
            _state == SitelStep.CHECKING ||
            _state == SitelStep.ERASING ||
            _state == SitelStep.WRITING ||
            _state == SitelStep.VERIFYING ||
            (_state == SitelStep.COMPLETED && _fwStack.Count > 0))
        {
            _mainForm.Invoke(new MethodInvoker(ShowConnectionLost));
            _mainForm.Invoke(new MethodInvoker(delegate { UpdateState(SitelStep.ERROR); }));
        }
    }
}
