/*
 * Brings a device back and decides how the wizard moves on. waitTimer polls until Windows has no
 * pending device installs, then openTimer retries OpenDevice. Once the device is open,
 * progressTimer fills the bar. If OnDevicePresent runs first, it stops that timer on the UI
 * thread, adjusts the left firmware selection and calls GoNext. If the bar fills first, the device
 * is closed, the user gets an OK/Cancel prompt, and on OK retryTimer is armed.
 */
#define TRACE
using System;
using System.Linq;
using System.Windows.Forms;

public sealed partial class ReconnectForm : System.Windows.Forms.Form, IDeviceView
{
    private void OnDevicePresent(bool present)
    {
        // Stopping progressTimer here means a presence report ends the timed fallback in
        // progressTimer_Tick before the bar reaches 100.
        progressTimer.Stop();
        DeviceFirmwareInfo info;
        string message;
        // When called from another thread, the report is replayed on the host's UI thread through
        // a synchronous Invoke, and this call then returns.
        if (host.InvokeRequired)
        {
            MainForm mainForm = host;
            SitelHidFwuWrapper.SitelHidFwUpdateApi.DevicePresentHandler handler = new SitelHidFwuWrapper.SitelHidFwUpdateApi.DevicePresentHandler(OnDevicePresent);
            object[] args = new object[1];
            args[0] = present;
            mainForm.Invoke(handler, args);
            return;
        }
        System.Diagnostics.Trace.WriteLine(StringTable.Get(1390814100) + present);
        host.EndWait();
        progressBar.Value = 100;
        info = host.GetFirmwareInfo();
        // Product id 8960 skips the left-side selection rules and always advances.
        if (host.GetProductId() != 8960)
        {
            if (!present)
            {
                info.SetLeftSelected(false);
                // An absent device with a known device version outside recovery stops here: the
                // bar resets, an error box is shown and GoNext is not called. With no version, or
                // in recovery, the flow still advances with the left side deselected.
                if (host.GetDeviceVersion() != null && !host.IsRecovery())
                {
                    host.EndWait();
                    progressBar.Value = 0;
                    message = host.GetProductId() == 4122 ? StringTable.Get(1390814168) : StringTable.Get(1390814179);
                    SetStatus(message);
                    System.Windows.Forms.MessageBox.Show(message, Resources.ApplicationTitle(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                    return;
                }
            }
            else
            {
                // A present device with no left version but with left firmware available gets the
                // left side selected.
                if (info.GetLeftVersion() == null && info.GetLeftFirmware() != null)
                {
                    info.SetLeftSelected(true);
                }
            }
        }
        SetStatus(StringTable.Get(1390813237));
        progressBar.Visible = false;
        host.SetNextEnabled(true);
        device.SetDevicePresentHandler(null);
        host.GoNext();
    }
    private void waitTimer_Tick(object sender, System.EventArgs e)
    {
        System.Diagnostics.Trace.WriteLine(StringTable.Get(1390813187));
        // A zero timeout makes CMP_WaitNoPendingInstallEvents a non-blocking check. Only a 0
        // result moves on; otherwise waitTimer keeps ticking.
        if (NativeMethods.CMP_WaitNoPendingInstallEvents(0) == 0)
        {
            waitTimer.Stop();
            SetStatus(StringTable.Get(1390813826));
            // Switching to Blocks makes the values set by openTimer_Tick and progressTimer_Tick
            // draw as a filling bar.
            progressBar.Style = System.Windows.Forms.ProgressBarStyle.Blocks;
            progressBar.Value = 0;
            openTimer.Start();
        }
        System.Diagnostics.Trace.WriteLine(StringTable.Get(1390829573));
    }
    private void openTimer_Tick(object sender, System.EventArgs e)
    {
        openTimer.Stop();
        // Each failed open counts an attempt and shows it as 100*attempts/30, capped at 100.
        // Attempt 15 gives 50, and attempt 30 gives 100, which ends retrying with an error box and
        // leaves the timer stopped.
        if (!device.OpenDevice(host.GetVendorId(), host.GetProductId()))
        {
            openAttempts++;
            System.Diagnostics.Trace.WriteLine(StringTable.Get(1390813305) + openAttempts);
            progressBar.Value = System.Math.Min(100, 100 * openAttempts / 30);
            if (progressBar.Value < 100)
            {
                openTimer.Start();
                return;
            }
            host.EndWait();
            System.Windows.Forms.MessageBox.Show(StringTable.Get(1390813375), Resources.ApplicationTitle(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            return;
        }
        else
        {
            // Success resets the bar so progressTimer can fill it from 0. The status is set
            // through the label's Invoke with SetStatus wrapped in a DevicePresentDelegate.
            progressBar.Value = 0;
            System.Windows.Forms.Label label = this.statusLabel;
            ReconnectForm.DevicePresentDelegate setStatus = new ReconnectForm.DevicePresentDelegate(this.SetStatus);
            object[] args = new object[1];
            args[0] = StringTable.Get(1390813826);
            label.Invoke(setStatus, args);
            progressTimer.Start();
        }
    }
    private void progressTimer_Tick(object sender, System.EventArgs e)
    {
        System.Diagnostics.Trace.WriteLine(StringTable.Get(1390813425));
        // Adds 3 per tick, capped at 100. From 0 the bar reads 99 after 33 ticks and 100 on the
        // 34th, which triggers the branch below.
        progressBar.Value = System.Math.Min(100, progressBar.Value + 3);
        if (progressBar.Value == 100)
        {
            progressTimer.Stop();
            host.EndWait();
            device.CloseDevice();
            System.Windows.Forms.Label label = this.statusLabel;
            ReconnectForm.DevicePresentDelegate setStatus = new ReconnectForm.DevicePresentDelegate(this.SetStatus);
            object[] args = new object[1];
            args[0] = StringTable.Get(1390813405);
            label.Invoke(setStatus, args);
            System.Diagnostics.Trace.WriteLine(StringTable.Get(1390813497));
            // Only OK continues. Cancel leaves the timers stopped and the device closed.
            if (System.Windows.Forms.MessageBox.Show(host, StringTable.Get(1390813451), Resources.ApplicationTitle(), System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Hand) == System.Windows.Forms.DialogResult.OK)
            {
                // The modal message repeats for as long as the USB detector still reports 2830
                // with the host's product id, so the loop exits only once that device is gone.
                while (host.GetUsbDetector().IsUsbDevicePresent(2830, host.GetProductId()))
                {
                    System.Windows.Forms.MessageBox.Show(this, StringTable.Get(1390812715), Resources.ApplicationTitle(), System.Windows.Forms.MessageBoxButtons.OK);
                }
                SetStatus(StringTable.Get(1390812676));
                openAttempts = 0;
                progressBar.Visible = true;
                progressBar.Value = 0;
                // Change(500, -1) fires retryTimer once after 500 ms with no repeat, after
                // openAttempts and the bar were reset for a fresh count.
                this.retryTimer.Change(500, -1);
            }
        }
    }
}
