/*
 * Polls on each timerDfuDeviceDetection tick for a device in firmware update mode, matched by
 * MainForm.GN_OBROLIN_USB_VENDOR_ID and owner.FirmwareUpdateModeUsbProductId. When the device is
 * present and has a path, the path goes to owner.DfuDeviceName, the page shows success, Next is
 * enabled and polling stops. Otherwise the timer is restarted, and after six absent ticks a
 * retrying notice is shown once.
 */
using System;
using System.Windows.Forms;

namespace FenteVel
{
public partial class StDfuModePage : Form, IWizardPage
{
    private void DisplayTimerTick(object sender, EventArgs e)
    {
        // Stopping first makes each tick one-shot; only the paths that want another poll restart
        // it.
        timerDfuDeviceDetection.Stop();
        System.Diagnostics.Trace.WriteLine("Disp.tick");

        // The page is shown through its panel, so visibility is checked there; returning without a
        // restart ends polling.
        if (!MainPanel.Visible || !MainPanel.IsHandleCreated || !owner.IsCurrentPage(this))
            return;

        if (owner.DeviceManager.IsUsbDevicePresent(MainForm.GN_OBROLIN_USB_VENDOR_ID, owner.FirmwareUpdateModeUsbProductId))
        {
            string devicePath = owner.StDfuApi.GetUsbDevicePath(MainForm.GN_OBROLIN_USB_VENDOR_ID, owner.FirmwareUpdateModeUsbProductId);
            // A device that is present but has no path yet is retried without counting as a miss.
            if (devicePath != null)
            {
                this.pictureBox1.Image = FenteVel.Properties.Resources.Check;
                this.labelStatus.Text = FenteVel.Properties.Resources.not_pressed_yet;

                // Fire successful
                owner.DfuDeviceName = devicePath;
                owner.RestoreCursor();
                owner.EnableNextButton(true);
                this.labelBottomStatusLine.Text = FenteVel.Properties.Resources.done___please_proceed;
                return;
            }

            // Start next timer
            timerDfuDeviceDetection.Start();
            return;
        }

        deviceDetectionRetryCount++;
        // deviceDetectionHasTimedOut makes the notice appear once; the count keeps rising but has
        // no further effect.
        if (!deviceDetectionHasTimedOut && deviceDetectionRetryCount >= 6)
        {
            deviceDetectionHasTimedOut = true;
            this.labelStatus.Text = FenteVel.Properties.Resources.device_not_found_retrying;
        }

        // Start next timer
        timerDfuDeviceDetection.Start();
    }
}
}
