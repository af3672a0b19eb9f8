using System;
using System.Diagnostics;
using System.Windows.Forms;
using FenteVel.Properties;

public sealed partial class TridentWaitForm : Form, IUpdateForm
{
    /// <summary>
    /// Same polling scheme as the other wait forms: stop, check, restart only when nothing is
    /// found.
    /// </summary>
    private void TimerTick(object sender, EventArgs e)
    {
        this.timer.Stop();
        Trace.WriteLine("Disp.tick");

        if (!this.Visible || !IsHandleCreated || !_toAddThis.IsActiveForm(this))
            return;

        int tridentDevicesInFirmwareMode = TridentFwUpdate.TridentFwUpdateApi.GetNumberOfTridentDevicesInFirmwareUpdateMode(_toAddThis.VendorId(), _toAddThis.ProductId());
        // Any number of devices in update mode counts as ready; which one gets updated is not
        // chosen here.
        if (tridentDevicesInFirmwareMode > 0)
        {
            this.TridentOem.Image = Messages.GreenCheckmark();
            this.labelReady.Text = Resources.not_pressed_yet;

            _toAddThis.EndOperation();
            _toAddThis.EnableNext(true);
            this.finishedLabel.Text = Resources.done___please_proceed;
        }
        else
        {
            _notFoundCount++;
            if (!_notFoundOnce && _notFoundCount >= 6)
            {
                _notFoundOnce = true;
                this.labelReady.Text = Resources.device_not_found_retrying;
            }

            // Start next timer
            this.timer.Start();
        }
    }
}
