/*
 * Polls on a one-shot timer until the device is in Trident firmware update mode or is present on
 * USB again. Each tick stops the timer and restarts it only when waiting should continue.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

using TridentFwUpdate;

public sealed partial class UpdateWaitForm : Form, IDeviceView
{
    private void WaitTimer_Tick(object sender, EventArgs e)
    {
        waitTimer.Stop();
        Trace.WriteLine(StringTable.Get(1390829631));
        // A tick that arrives while this view is hidden, has no handle, or is not the active view
        // ends the polling without restarting it.
        if (!GetHostControl().Visible || !GetHostControl().IsHandleCreated || !_mainForm.IsActiveView(this))
        {
            return;
        }

        // A non-zero result with a zero timeout means device installations are still pending. This
        // tick then retries without counting.
        if (NativeMethods.CMP_WaitNoPendingInstallEvents(0) != 0)
        {
            Trace.WriteLine(StringTable.Get(1390829573));
            waitTimer.Start();
            return;
        }

        if (TridentFwUpdateApi.GetNumberOfTridentDevicesInFirmwareUpdateMode(_mainForm.GetVendorId(), _mainForm.GetProductId()) > 0)
        {
            picStatus.Image = Resources.DoneImage();
            lblStatus.Text = StringTable.Get(1390829676);
            _mainForm.ReleaseDevice();
            _mainForm.SetButtonsEnabled(true);
            lblInfo.Text = StringTable.Get(1390829754);
            return;
        }

        // The USB device is accepted only from the third counted poll. From the sixth, a
        // slow-progress notice is shown once.
        _pollCount++;
        if (_pollCount > 2 && _mainForm.GetDeviceManager().IsUsbDevicePresent(_mainForm.GetVendorId(), _mainForm.GetProductId()))
        {
            ContinueUpdate();
            return;
        }

        if (!_slowNoticeShown && _pollCount >= 6)
        {
            _slowNoticeShown = true;
            lblStatus.Text = StringTable.Get(1390829722);
        }
        waitTimer.Start();
    }
}
