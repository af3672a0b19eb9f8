/*
 * On each _displayTimer tick, polls for devices selected for update whose device path is not yet
 * known. It handles one device kind per tick in this order: base; then headset, covering USB
 * headset, speaker or handset; then dongle. USB presence is checked by fixed ids. Each absence
 * adds to the shared _notFoundCount, which this method never resets; a warning shows on the sixth
 * miss and the operation aborts at about 200 misses. Once present, the device path is found and
 * stored in DeviceSelection. The timer is stopped on entry and restarted only when polling should
 * continue, so ticks never overlap, and an early return ends polling. Once AllDevicesReady holds,
 * the operation ends and Next is enabled.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using FenteVel.Properties;

public sealed partial class FirmwareUpdateForm : Form, IUpdateForm
{
    private void DisplayTimerTick(object sender, EventArgs e)
    {
        // Stopping first makes each tick one-shot; every path that wants another poll restarts the
        // timer explicitly.
        _displayTimer.Stop();
        Trace.WriteLine("Disp.tick");

        // Returning here without a restart leaves polling stopped while the form is hidden, has no
        // handle or is not the active form.
        if (!this.Visible || !IsHandleCreated || !AppContext.IsActiveForm(this))
            return;

        // The else-if chain looks at the headset only once a base path is set or no base update is
        // wanted, so at most one device kind is handled per tick.
        if (DeviceSelection.HasBase() && DeviceSelection.UpdateBase() && DeviceSelection.BaseDevicePath() == null)
        {
            baseImageLabel.Visible = true;
            if (!AppContext.DeviceManager().IsUsbDevicePresent(2830, 4096))
            {
                _notFoundCount++;
                // _notFoundCount is shared by all three device kinds and is not reset in this
                // method.
                if (_notFoundCount >= 200)
                {
                    // The abort path warns the user, marks the row, ends the operation, sets
                    // _failed and the aborted flag, and returns without restarting the timer, so
                    // polling stops for good.
                    MessageBox.Show(StringLookup.Get(1748034511), Messages.Title(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    baseStatusLabel.Text = StringLookup.Get(1748036788);
                    baseImageLabel.Image = Messages.WarningImage();
                    AppContext.EndOperation();
                    _failed = true;
                    AppContext.SetAborted(true);
                    return;
                }
                // Equality means the warning label is set once, on exactly the sixth miss, and
                // later misses leave it alone.
                if (_notFoundCount == 6)
                {
                    baseStatusLabel.Text = string.Format(StringLookup.Get(1748036821), _deviceName, _deviceModel);
                    baseImageLabel.Image = Messages.WarningImage();
                }
                _displayTimer.Start();
                return;
            }

            // Presence alone is not enough: the engine's device list is scanned for the first name
            // matching both lookup strings. If none matches, the path stays null and the timer
            // restarts at the end.
            string[] devices = AppContext.DfuEngine().GetAvailableDevices();
            foreach (string device in devices)
            {
                Trace.WriteLine(StringLookup.Get(1748036984) + device);
                if (device.StartsWith(StringLookup.Get(1748036964)) && device.Contains(StringLookup.Get(1748036946)))
                {
                    DeviceSelection.SetBaseDevicePath(device);
                    break;
                }
            }
            if (DeviceSelection.BaseDevicePath() != null)
            {
                baseStatusLabel.Text = string.Format(StringLookup.Get(1748036942), _deviceName, _deviceModel);
                baseImageLabel.Image = Messages.GreenCheckmark();
                OnDeviceFound();
            }
        }
        else if ((DeviceSelection.HasUsbHeadset() || DeviceSelection.HasUsbSpeaker() || DeviceSelection.HasUsbHandset())
                 && DeviceSelection.UpdateHeadset() && DeviceSelection.HeadsetDevicePath() == null)
        {
            headsetImageLabel.Visible = true;
            if (!AppContext.DeviceManager().IsUsbDevicePresent(2830, 4098))
            {
                _notFoundCount++;
                if (_notFoundCount >= 200)
                {
                    MessageBox.Show(StringLookup.Get(1748037004), Messages.Title(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    headsetStatusLabel.Text = StringLookup.Get(1748037235);
                    headsetImageLabel.Image = Messages.WarningImage();
                    AppContext.EndOperation();
                    _failed = true;
                    AppContext.SetAborted(true);
                    return;
                }
                if (_notFoundCount == 6)
                {
                    headsetStatusLabel.Text = string.Format(StringLookup.Get(1748036821), _deviceName, _deviceModel);
                    headsetImageLabel.Image = Messages.WarningImage();
                }
                _displayTimer.Start();
                return;
            }

            // The headset path comes from the ST DFU API, not the engine list, and a null result
            // leaves the headset pending for the next tick.
            DeviceSelection.SetHeadsetDevicePath(AppContext.StDfuApi().GetUsbDevicePath(2830, 4098));
            if (DeviceSelection.HeadsetDevicePath() != null)
            {
                headsetStatusLabel.Text = string.Format(StringLookup.Get(1748036942), _deviceName, _deviceModel);
                headsetImageLabel.Image = Messages.GreenCheckmark();
                OnDeviceFound();
            }
        }
        else if (DeviceSelection.HasDongle() && DeviceSelection.UpdateDongle() && DeviceSelection.DongleDevicePath() == null)
        {
            dongleImageLabel.Visible = true;
            if (!AppContext.DeviceManager().IsUsbDevicePresent(2830, 4097))
            {
                _notFoundCount++;
                if (_notFoundCount > 200)
                {
                    MessageBox.Show(StringLookup.Get(1748037278), Messages.Title(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    dongleStatusLabel.Text = StringLookup.Get(1748037390);
                    dongleImageLabel.Image = Messages.WarningImage();
                    AppContext.EndOperation();
                    _failed = true;
                    AppContext.SetAborted(true);
                    return;
                }
                if (_notFoundCount == 6)
                {
                    dongleStatusLabel.Text = string.Format(StringLookup.Get(1748036821), _deviceName, _deviceModel);
                    dongleImageLabel.Image = Messages.WarningImage();
                }
                _displayTimer.Start();
                return;
            }

            string[] devices = AppContext.DfuEngine().GetAvailableDevices();
            foreach (string device in devices)
            {
                Trace.WriteLine(StringLookup.Get(1748036984) + device);
                // The dongle takes the first matching name that is not already the base path, so
                // the two never share one path.
                if (device.StartsWith(StringLookup.Get(1748036964)) && !device.Equals(DeviceSelection.BaseDevicePath()))
                {
                    DeviceSelection.SetDongleDevicePath(device);
                    break;
                }
            }
            if (DeviceSelection.DongleDevicePath() != null)
            {
                dongleStatusLabel.Text = string.Format(StringLookup.Get(1748036942), _deviceName, _deviceModel);
                dongleImageLabel.Image = Messages.GreenCheckmark();
            }
        }

        // Also reached on the tick where a path was just found, so completion can be detected
        // without waiting for another tick.
        if (AllDevicesReady())
        {
            AppContext.EndOperation();
            AppContext.EnableNext(true);
            finishedLabel.Text = Resources.done___please_proceed;
            return;
        }

        // Start next timer
        _displayTimer.Start();
    }
}
