/*
 * Polls on a timer for three kinds of hardware, namely headset, adapter and base, that the
 * firmware manifests say need an update, and records each one's device path once it is found. A
 * tick handles at most one kind, in the order headset, adapter, base, and a later kind is tried
 * only after the earlier one has a path or needs no update. A single retry counter, shared by all
 * three kinds, counts ticks on which the USB device is absent. It shows a waiting label at 6 and
 * ends the watch with an error near 200. Once AllDevicesReady is true the watch stops and controls
 * are enabled; otherwise the timer is restarted.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

public sealed partial class DeviceWatchForm : Form, IDeviceView
{
    private void OnWatchTimerTick(object sender, EventArgs e)
    {
        // Stopping first keeps a tick from firing again while this one runs, for example while a
        // MessageBox below pumps messages. Each path that keeps polling restarts the timer itself.
        watchTimer.Stop();
        Trace.WriteLine(@"DeviceWatchForm.OnWatchTimerTick");

        // Returning here leaves the timer stopped, so polling does not resume by itself when the
        // form later becomes visible or active again.
        if (!GetHostForm().Visible || !GetHostForm().IsHandleCreated || !DeviceSessionManager.IsActiveView(this))
        {
            return;
        }

        if (FirmwarePaths.IsHeadsetManifestExist() && FirmwarePaths.IsHeadsetUpdateRequired() && FirmwarePaths.GetHeadsetDevicePath() == null)
        {
            headsetImage.Visible = true;

            // The counter grows only on ticks where the USB device is absent. A device that is
            // present but not yet matched in the DFU list does not add to it.
            if (!DeviceSessionManager.GetUsbApi().IsUsbDevicePresent(2830, 4096))
            {
                m_retryCount++;
                // With >= 200, the 200th absent tick ends the watch: the message is shown, the
                // watch stops, the error state is set and the timer is not restarted. Misses
                // already counted while waiting on another kind count toward this limit.
                if (m_retryCount >= 200)
                {
                    MessageBox.Show(@"The headset could not be found.", Resources.ApplicationTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    headsetLabel.Text = @"Headset not found";
                    headsetImage.Image = Resources.ErrorIcon;
                    DeviceSessionManager.StopDeviceWatch();
                    m_timedOut = true;
                    DeviceSessionManager.SetErrorState(true);
                    return;
                }

                // The test is equality, so the waiting text and error icon are set once, on the
                // sixth miss, not on every later tick.
                if (m_retryCount == 6)
                {
                    headsetLabel.Text = string.Format(@"Waiting for {0} ({1})", m_deviceName, m_deviceVersion);
                    headsetImage.Image = Resources.ErrorIcon;
                }

                watchTimer.Start();
                return;
            }

            string[] devices = DeviceSessionManager.GetDfuApi().GetAvailableDevices();
            foreach (string device in devices)
            {
                Trace.WriteLine(@"Available device: " + device);
                // The first listed device whose path has this prefix and contains the pid text
                // becomes the headset path; later matches are ignored.
                if (device.StartsWith(@"\\?\usb#vid_0b0e") && device.Contains(@"pid_1000"))
                {
                    FirmwarePaths.SetHeadsetDevicePath(device);
                    break;
                }
            }

            // If no listed device matched, the path stays null and the next tick enters this
            // branch again.
            if (FirmwarePaths.GetHeadsetDevicePath() != null)
            {
                headsetLabel.Text = string.Format(@"Found {0} ({1})", m_deviceName, m_deviceVersion);
                headsetImage.Image = Resources.OkIcon;
                OnDeviceFound();
            }
        }
        else if ((FirmwarePaths.IsAdapterBleManifestExist() || FirmwarePaths.IsDeviceManifestExist() || FirmwarePaths.IsAdapterBreManifestExist()) &&
                 FirmwarePaths.IsAdapterUpdateRequired() && FirmwarePaths.GetAdapterDevicePath() == null)
        {
            adapterImage.Visible = true;

            if (!DeviceSessionManager.GetUsbApi().IsUsbDevicePresent(2830, 4098))
            {
                m_retryCount++;
                if (m_retryCount >= 200)
                {
                    MessageBox.Show(@"The adapter could not be found.", Resources.ApplicationTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    adapterLabel.Text = @"Adapter not found";
                    adapterImage.Image = Resources.ErrorIcon;
                    DeviceSessionManager.StopDeviceWatch();
                    m_timedOut = true;
                    DeviceSessionManager.SetErrorState(true);
                    return;
                }

                if (m_retryCount == 6)
                {
                    adapterLabel.Text = string.Format(@"Waiting for {0} ({1})", m_deviceName, m_deviceVersion);
                    adapterImage.Image = Resources.ErrorIcon;
                }

                watchTimer.Start();
                return;
            }

            // The adapter path comes from the USB device API, not from the DFU device list. If
            // that call returns null, this branch runs again on the next tick.
            FirmwarePaths.SetAdapterDevicePath(DeviceSessionManager.GetUsbDeviceApi().GetUsbDevicePath(2830, 4098));
            if (FirmwarePaths.GetAdapterDevicePath() != null)
            {
                adapterLabel.Text = string.Format(@"Found {0} ({1})", m_deviceName, m_deviceVersion);
                adapterImage.Image = Resources.OkIcon;
                OnDeviceFound();
            }
        }
        else if (FirmwarePaths.IsBaseManifestExist() && FirmwarePaths.IsBaseUpdateRequired() && FirmwarePaths.GetBaseDevicePath() == null)
        {
            baseImage.Visible = true;

            if (!DeviceSessionManager.GetUsbApi().IsUsbDevicePresent(2830, 4097))
            {
                m_retryCount++;
                // Here the test is > 200, so the base gives up on the 201st absent tick counted by
                // the shared counter.
                if (m_retryCount > 200)
                {
                    MessageBox.Show(@"The base could not be found.", Resources.ApplicationTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    baseLabel.Text = @"Base not found";
                    baseImage.Image = Resources.ErrorIcon;
                    DeviceSessionManager.StopDeviceWatch();
                    m_timedOut = true;
                    DeviceSessionManager.SetErrorState(true);
                    return;
                }

                if (m_retryCount == 6)
                {
                    baseLabel.Text = string.Format(@"Waiting for {0} ({1})", m_deviceName, m_deviceVersion);
                    baseImage.Image = Resources.ErrorIcon;
                }

                watchTimer.Start();
                return;
            }

            string[] devices = DeviceSessionManager.GetDfuApi().GetAvailableDevices();
            foreach (string device in devices)
            {
                Trace.WriteLine(@"Available device: " + device);
                // Excluding the headset's path keeps the base from claiming the headset's device.
                // When no headset path is set, Equals(null) is false, so the first device with the
                // prefix qualifies.
                if (device.StartsWith(@"\\?\usb#vid_0b0e") && !device.Equals(FirmwarePaths.GetHeadsetDevicePath()))
                {
                    FirmwarePaths.SetBaseDevicePath(device);
                    break;
                }
            }

            if (FirmwarePaths.GetBaseDevicePath() != null)
            {
                baseLabel.Text = string.Format(@"Found {0} ({1})", m_deviceName, m_deviceVersion);
                baseImage.Image = Resources.OkIcon;
            }
        }

        // Reached after a find and also after a tick where no path was matched yet. In the second
        // case the timer restarts at the end.
        if (AllDevicesReady())
        {
            DeviceSessionManager.StopDeviceWatch();
            DeviceSessionManager.SetControlsEnabled(true);
            statusLabel.Text = @"All devices are ready.";
            return;
        }

        watchTimer.Start();
    }
}
