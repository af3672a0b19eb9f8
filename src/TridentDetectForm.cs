/*
 * Runs a timer-driven search for a Trident device in firmware update mode. Each tick first waits
 * for Windows to finish pending device installs, then asks the Trident API how many matching
 * devices there are. If there are any, it shows the found state and enables Next.
 */
#define TRACE
using System;
using System.Drawing;
using System.Windows.Forms;

public sealed partial class TridentDetectForm : System.Windows.Forms.Form, IDeviceView
{
    private void detectTimer_Tick(object sender, System.EventArgs e)
    {
        // The timer is stopped first. Every retry path restarts it, while the found path and the
        // inactive-view return leave it stopped.
        detectTimer.Stop();
        System.Diagnostics.Trace.WriteLine(StringTable.Get(1390829631));
        if (!GetView().Visible || !GetView().IsHandleCreated || !host.IsActiveView(this))
        {
            return;
        }
        // With a zero timeout the install check does not block, and a nonzero result retries on
        // the next tick without counting an attempt.
        if (NativeMethods.CMP_WaitNoPendingInstallEvents(0) != 0)
        {
            System.Diagnostics.Trace.WriteLine(StringTable.Get(1390829573));
            detectTimer.Start();
            return;
        }
        if (TridentFwUpdate.TridentFwUpdateApi.GetNumberOfTridentDevicesInFirmwareUpdateMode(host.GetTridentVendorId(), host.GetProductId()) > 0)
        {
            picture.Image = (System.Drawing.Image)Resources.DeviceFoundImage();
            statusLabel.Text = StringTable.Get(1390829676);
            host.EndWait();
            host.SetNextEnabled(true);
            detailLabel.Text = StringTable.Get(1390829754);
            return;
        }
        // Only ticks that find no device count. The sixth such tick shows the timeout text once,
        // and polling still continues.
        attempts++;
        if (!timedOut && attempts >= 6)
        {
            timedOut = true;
            statusLabel.Text = StringTable.Get(1390829722);
        }
        detectTimer.Start();
    }
}
