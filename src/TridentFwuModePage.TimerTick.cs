/*
 * Polls on each timerDfuDeviceDetection tick for Trident devices in firmware update mode, using a
 * device count from TridentFwUpdateApi. Any positive count shows success, enables Next and ends
 * polling, with no device path recorded. A zero count restarts the timer, and after six misses a
 * retrying notice is shown once.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using FenteVel.Properties;

namespace FenteVel
{
public partial class TridentFwuModePage : Form, IWizardPage
{
    private void TimerTick(object sender, EventArgs e)
    {
        this.timerDfuDeviceDetection.Stop();
        Trace.WriteLine("Disp.tick");

        // The page shows only its panel, so the panel is what is visible, not the form.
        if (!MainPanel.Visible || !MainPanel.IsHandleCreated || !owner.IsCurrentPage(this))
            return;

        int tridentDevicesInFirmwareMode = TridentFwUpdate.TridentFwUpdateApi.GetNumberOfTridentDevicesInFirmwareUpdateMode(owner.DriverUsbVendorId, owner.FirmwareUpdateModeUsbProductId);
        // Any count above zero, including several devices, counts as success.
        if (tridentDevicesInFirmwareMode > 0)
        {
            this.pictureBox1.Image = Resources.Check;
            this.labelStatus.Text = Resources.not_pressed_yet;

            owner.RestoreCursor();
            owner.EnableNextButton(true);
            // The success branch does not restart the timer, so polling ends here.
            this.labelBottomStatusLine.Text = Resources.done___please_proceed;
        }
        else
        {
            _notFoundCount++;
            // _notFoundOnce makes the notice appear only once, on the sixth miss, however many
            // misses follow.
            if (!_notFoundOnce && _notFoundCount >= 6)
            {
                _notFoundOnce = true;
                this.labelStatus.Text = Resources.device_not_found_retrying;
            }

            // Start next timer
            this.timerDfuDeviceDetection.Start();
        }
    }
}
}
