using System;
using System.Windows.Forms;

public sealed partial class DevicePollForm : Form, IUpdateForm
{
    /// <summary>
    /// Polls for the device after a reset; the timer is stopped on entry and restarted only while
    /// the device is still awaited.
    /// </summary>
    private void DisplayTimerTick(object sender, EventArgs e)
    {
        _resetWaitTimer.Stop();
        System.Diagnostics.Trace.WriteLine("Disp.tick");

        // Returning here leaves the timer stopped, so polling ends once the form is hidden or no
        // longer active.
        if (!this.Visible || !IsHandleCreated || !_toAddThis.IsActiveForm(this))
            return;

        if (_toAddThis.DeviceManager().IsUsbDevicePresent(2830, _toAddThis.ProductId()))
        {
            string devicePath = _toAddThis.StDfuApi().GetUsbDevicePath(2830, _toAddThis.ProductId());
            // A present device with no path yet is polled again instead of being reported.
            if (devicePath != null)
            {
                this.headsetImageLabel.Image = Messages.GreenCheckmark();
                this.labelReady.Text = FenteVel.Properties.Resources.not_pressed_yet;

                // Fire successful
                _toAddThis.SetDevicePath(devicePath);
                _toAddThis.EndOperation();
                _toAddThis.EnableNext(true);
                this._finishedLabel.Text = FenteVel.Properties.Resources.done___please_proceed;
                return;
            }

            // Start next timer
            _resetWaitTimer.Start();
            return;
        }

        _notFoundCount++;
        // The retry message is shown once, after the sixth miss, and the count keeps rising after
        // that.
        if (!_notFoundOnce && _notFoundCount >= 6)
        {
            _notFoundOnce = true;
            this.labelReady.Text = FenteVel.Properties.Resources.device_not_found_retrying;
        }

        // Start next timer
        _resetWaitTimer.Start();
    }
}
