/*
 * Mirrors progress and status reports from the ST DFU wrapper in the status label and the
 * tool-strip progress bar, and puts a device into firmware boot mode. Error statuses go to
 * ProceedToFailed with a message chosen per status. MissingDeviceDll and unlisted statuses also
 * trace the raw err code. StartFirmwareProcess sends the boot command, marks the form finished
 * with Next enabled, and clears the recovery filename and product id that
 * RecoveryForm.RunFirmwareUpdate saves to settings.
 */
using System;
using System.Windows.Forms;
using StDfuWrapper;
using FenteVel.Properties;

public sealed partial class DfuUpdateForm : Form, IUpdateForm
{
    private void HandleFirmwareUpdateCallback(StDfuWrapper.Status currentStatus, Int32 progress, UInt32 err)
    {
        // Only currentStatus and progress are traced here; err is logged only in the error
        // branches below.
        System.Diagnostics.Trace.WriteLine(string.Format(StringLookup.Get(1748031190), currentStatus, progress));

        switch (currentStatus) {
        case StDfuWrapper.Status.UpdatingFirmware:
        {
            toolStripStatusLabel1.Text = Resources.updating_headset;
            // progress is assigned unchecked, so it must lie within the bar's Minimum..Maximum or
            // the Value setter throws ArgumentOutOfRangeException.
            toolStripProgressBar1.Value = progress;
            break;
        }
        case StDfuWrapper.Status.FinishedUpdating:
        {
            toolStripStatusLabel1.Text = Resources.updating_headset;
            toolStripProgressBar1.Value = progress;
            break;
        }
        case StDfuWrapper.Status.Failed:
        {
            toolStripStatusLabel1.Text = Resources.failed;
            toolStripProgressBar1.Value = progress;
            ProceedToNext();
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
            // The raw err code goes only to the trace, because the user sees just the generic
            // internal-error text.
            System.Diagnostics.Trace.WriteLine(Resources.unexpected_status_ + err);
            ProceedToFailed(Resources.internal_error__see_log_for_details_);
            break;
        }
        default:
        {
            System.Diagnostics.Trace.WriteLine(Resources.unexpected_status_ + err);
            ProceedToFailed(Resources.internal_error__see_log_for_details_);
            break;
        }
        }
    }

    private void StartFirmwareProcess(GNDeviceManager.Device device)
    {
        try
        {
            // Put device in firmware mode:
            System.Diagnostics.Trace.WriteLine("Boot to firmware mode");

            // If sending throws, the catch reports failure, and none of the finishing steps or
            // settings resets below run.
            device.SendCommand("DFU:boot_firmware");

            _mainForm.EnableNext(true);
            // Next is enabled as soon as the command is sent; nothing here waits for the device to
            // come back.
            _finished = true;
            
            toolStripStatusLabel1.Text = Resources.wait_until_led_slow_blink_red;
            led0.Visible = false;

            // Clears the RecoveryFirmwareFilename and RecoveryProductId that
            // RecoveryForm.RunFirmwareUpdate stores before flashing, and Save persists the reset.
            Settings.Default.RecoveryFirmwareFilename = String.Empty;
            Settings.Default.RecoveryProductId = 0;
            Settings.Default.Save();
        }
        catch (Exception ex)
        {
            // ex.Message goes only to the trace, while the user gets the fixed firmware-mode
            // failure text.
            System.Diagnostics.Trace.WriteLine(Resources.internal_error__see_log_ + ex.Message);
            ProceedToFailed(Resources.setting_device_in_firmware_update_mode_failed);
        }
    }
}
