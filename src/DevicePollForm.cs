/*
 * Runs a timer-driven search for a device. Each tick checks the USB detector for 2830 (the same
 * value as 0x0B0E) and the host's product id, then asks the DFU engine for available devices. When
 * devices are found it shows the found state and enables Next, without storing a device path on
 * the host.
 */
#define TRACE
using System;
using System.Drawing;
using System.Windows.Forms;

public sealed partial class DevicePollForm : System.Windows.Forms.Form, IDeviceView
{
    private void pollTimer_Tick(object sender, System.EventArgs e)
    {
        // The timer is stopped first and restarted on every retry path. The found branch and the
        // inactive-view return leave it stopped.
        pollTimer.Stop();
        System.Diagnostics.Trace.WriteLine(StringTable.Get(1390829631));
        if (!GetView().Visible || !GetView().IsHandleCreated || !host.IsActiveView(this))
        {
            return;
        }
        if (host.GetUsbDetector().IsUsbDevicePresent(2830, host.GetProductId()))
        {
            string[] devices = host.GetDfuEngine().GetAvailableDevices();
            // A null or empty device list counts as not ready yet, so the timer restarts without
            // adding an attempt.
            if (devices != null && devices.Length > 0)
            {
                deviceImage.Image = (System.Drawing.Image)Resources.DeviceFoundImage();
                statusLabel.Text = StringTable.Get(1390829676);
                host.EndWait();
                host.SetNextEnabled(true);
                detailLabel.Text = StringTable.Get(1390829754);
                return;
            }
            pollTimer.Start();
            return;
        }
        // Reached only when the USB detector finds nothing. The sixth such tick shows the timeout
        // text once, and polling still continues.
        pollAttempts++;
        if (!timedOut && pollAttempts >= 6)
        {
            timedOut = true;
            statusLabel.Text = StringTable.Get(1390829722);
        }
        pollTimer.Start();
    }
}
