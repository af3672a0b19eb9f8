/*
 * Polls on a timer until the USB detector sees a device matching 0x0B0E and the host's product id,
 * and the StDfu API returns a path for it. The path is then stored on the host and Next is
 * enabled. Each tick stops the timer and restarts it only while the search goes on.
 */
#define TRACE
using System;
using System.Drawing;
using System.Windows.Forms;

public sealed partial class DeviceDetectForm : System.Windows.Forms.Form, IDeviceView
{
    private void detectTimer_Tick(object sender, EventArgs e)
    {
        // Stopping first keeps ticks from overlapping. Every path that keeps searching restarts
        // the timer, while the found path and the inactive-view return leave it stopped.
        detectTimer.Stop();
        System.Diagnostics.Trace.WriteLine(StringTable.Get(1390829631));
        // A hidden, handle-less or inactive view ends polling here, and the timer is not
        // restarted.
        if (!GetView().Visible || !GetView().IsHandleCreated || !host.IsActiveView(this))
        {
            return;
        }
        if (host.GetUsbDetector().IsUsbDevicePresent(0x0B0E, host.GetProductId()))
        {
            string devicePath = host.GetStDfuApi().GetUsbDevicePath(0x0B0E, host.GetProductId());
            if (devicePath != null)
            {
                picture.Image = (System.Drawing.Image)Resources.DeviceFoundImage();
                statusLabel.Text = StringTable.Get(1390829676);
                host.SetDevicePath(devicePath);
                host.EndWait();
                host.SetNextEnabled(true);
                detailLabel.Text = StringTable.Get(1390829754);
                return;
            }
            else
            {
                // The device is seen but has no path yet, so the timer restarts without counting
                // an attempt.
                detectTimer.Start();
            }
        }
        else
        {
            // Only ticks that find no device count. On the sixth such tick the timeout text is
            // shown once, guarded by timedOut, and polling still continues.
            attempts++;
            if (!timedOut && attempts >= 6)
            {
                timedOut = true;
                statusLabel.Text = StringTable.Get(1390829722);
            }
            detectTimer.Start();
        }
    }
}
