/*
 * Runs a recovery firmware flash through the ST DFU API and reacts to its status callbacks.
 * RunFirmwareUpdate locks Back and Next and saves the firmware filename and product id to
 * settings. It then starts FirmwareUpdate for the device path; a non-success return code fails at
 * once, with its own message for DeviceNotFound. Later progress arrives in
 * HandleFirmwareUpdateCallback, which updates the label and bar. On the Failed status it boots the
 * device normally before re-enabling Next; error statuses fail with status-specific messages.
 */
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using FenteVel.Properties;

public sealed partial class RecoveryForm : Form, IUpdateForm
{
    public void RunFirmwareUpdate()
    {
        Trace.WriteLine(StringLookup.Get(1748018273));
        Trace.WriteLine(StringLookup.Get(1748018365) + _mainForm.GetDevicePath());
        Trace.WriteLine(StringLookup.Get(1748041280) + _mainForm.FirmwareFilename());

        commentLabel.Text = string.Empty;
        progressBar.Value = 0;
        // Back and Next stay disabled until the callback re-enables Next, so the user cannot leave
        // the page during the flash.
        _mainForm.EnableNext(false);
        _mainForm.EnableBack(false);
        _finished = false;
        statusLabel.Text = Messages.UpdatingHeadset();

        // Settings are saved only when a filename is set; DfuUpdateForm.StartFirmwareProcess
        // clears them again.
        if (_mainForm.FirmwareFilename() != null)
        {
            Settings.Default.RecoveryFirmwareFilename = _mainForm.FirmwareFilename();
            Settings.Default.RecoveryProductId = _mainForm.ProductId();
            Settings.Default.Save();
        }

        // An error return here means the update never started; otherwise results arrive later
        // through HandleFirmwareUpdateCallback.
        StDfuWrapper.ReturnCode returnCode = _mainForm.StDfuApi().FirmwareUpdate(2830, _mainForm.ProductId(), _mainForm.GetDevicePath(), _mainForm.FirmwareFilename());
        if (returnCode != StDfuWrapper.ReturnCode.Success)
        {
            Trace.WriteLine(string.Format(StringLookup.Get(1748018341), returnCode));
            // DeviceNotFound gets its own message, and every other code shares one.
            string message = returnCode == StDfuWrapper.ReturnCode.DeviceNotFound ? StringLookup.Get(1748018405) : StringLookup.Get(1748018418);
            ProceedToFailed(message);
        }
    }

    private void HandleFirmwareUpdateCallback(StDfuWrapper.Status currentStatus, int progress, uint err)
    {
        Trace.WriteLine(string.Format(StringLookup.Get(1748031190), currentStatus, progress));

        switch (currentStatus)
        {
            case StDfuWrapper.Status.UpdatingFirmware:
            {
                statusLabel.Text = Resources.updating_headset;
                // progress is assigned unchecked, so it must lie within the bar's range or the
                // Value setter throws.
                progressBar.Value = progress;
                break;
            }
            case StDfuWrapper.Status.FinishedUpdating:
            {
                statusLabel.Text = Resources.updating_headset;
                progressBar.Value = progress;
                break;
            }
            case StDfuWrapper.Status.Failed:
            {
                statusLabel.Text = Messages.FinalizingUpdate();
                progressBar.Value = 100;
                // Sleep blocks the thread running this callback for 500 ms before BootNormal is
                // sent.
                Thread.Sleep(500);

                StDfuWrapper.ReturnCode returnCode = _mainForm.StDfuApi().BootNormal();
                if (returnCode != StDfuWrapper.ReturnCode.Success)
                {
                    // break leaves the switch so _finished and Next stay unchanged when the normal
                    // boot fails.
                    ProceedToFailed(StringLookup.Get(1748018375));
                    break;
                }

                _mainForm.EnableNext(true);
                _finished = true;
                break;
            }
            case StDfuWrapper.Status.InvalidParameter:
            {
                ProceedToFailed(Resources.invalid_filename_or_product_id_given);
                break;
            }
            case StDfuWrapper.Status.InvalidFirmwareFile:
            {
                ProceedToFailed(Resources.provided_file_is_not_acceptable);
                break;
            }
            case StDfuWrapper.Status.MissingDeviceDll:
            {
                // The raw err code goes only to the trace, behind the generic message shown to the
                // user.
                Trace.WriteLine(Resources.unexpected_status_ + err);
                ProceedToFailed(Resources.internal_error__see_log_for_details_);
                break;
            }
            default:
            {
                Trace.WriteLine(Resources.unexpected_status_ + err);
                ProceedToFailed(Resources.internal_error__see_log_for_details_);
                break;
            }
        }
    }
}
