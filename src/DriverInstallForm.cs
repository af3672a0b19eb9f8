/*
 * Waits for pending device installs, then finishes a driver install and moves the wizard on.
 * PendingInstallTimerTick polls CMP_WaitNoPendingInstallEvents with a zero timeout. Once nothing
 * is pending, it stops its own timer, resets the bar and starts _installTimer. OnInstallFinished
 * stops the progress timer, updates the profile's headset-update flag from the result and advances
 * the wizard.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

public sealed partial class DriverInstallForm : Form, IUpdateForm
{
    private void OnInstallFinished(bool success)
    {
        _progressTimer.Stop();
        progressBar.Value = 100;
        _mainForm.EndOperation();
        Trace.WriteLine(StringLookup.Get(1748024024) + success);

        DeviceProfile profile = _mainForm.Profile();
        // A failed install turns the headset update off. A success turns it on only when no
        // headset version is known and a DFU firmware file exists; otherwise the flag is left as
        // it was.
        if (!success)
        {
            profile.SetUpdateHeadset(false);
        }
        else if (profile.HeadsetVersion() == null && profile.GetDfuFirmwareFilename() != null)
        {
            profile.SetUpdateHeadset(true);
        }

        SetStatusText(StringLookup.Get(1748024113));
        progressBar.Visible = false;
        _mainForm.EnableNext(true);
        // GoToNext follows EnableNext directly, so the wizard advances without a click.
        _mainForm.GoToNext();
    }

    private void PendingInstallTimerTick(object sender, EventArgs e)
    {
        Trace.WriteLine(StringLookup.Get(1748024079));

        // A zero timeout makes this a non-blocking check, and 0 means no installs are pending. Any
        // other result leaves the timer running to check again on the next tick.
        if (NativeMethods.CMP_WaitNoPendingInstallEvents(0) == 0)
        {
            _pendingInstallTimer.Stop();
            SetStatusText(StringLookup.Get(1748024181));
            progressBar.Style = ProgressBarStyle.Blocks;
            progressBar.Value = 0;
            _installTimer.Start();
        }

        Trace.WriteLine(StringLookup.Get(1748024133));
    }
}
