/*
 * Reads the attached device's firmware, USB and secondary versions, serial number and mode into
 * the info labels and a DeviceFirmwareInfo. When a value is not available yet, it keeps retrying
 * on a timer. RefreshDeviceInfo first resets the shared state: _secondaryVersion, _retryVersions,
 * the mode values and the main form's USB version. It then gets a device from the main form and
 * uses the product ID to choose which DeviceFirmwareInfo slot each version fills. Any missing
 * value sets _retryVersions. VersionTimer_Tick later re-reads the USB and secondary versions,
 * fills only the slots that are still empty, and restarts itself while something remains to fetch.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

using GNDeviceManager;

public sealed partial class DeviceInfoForm : Form, IDeviceView
{
    public void RefreshDeviceInfo()
    {
        // Clearing the stored USB and secondary versions first stops values from a previously
        // connected device being reused. VersionTimer_Tick treats null as still to be fetched.
        _mainForm.SetUsbVersion(null);
        _secondaryVersion = null;
        _retryVersions = false;
        _mode = 0;
        _secondaryMode = 0;
        // The buttons, update button and note follow whether a file was already validated. The
        // zip-loading branch near the end switches the buttons and update button on again if the
        // main form's file validates.
        _mainForm.SetButtonsEnabled(_fileValid);
        btnUpdate.Visible = _fileValid;
        lblFileNote.Visible = _fileValid;
        // Puts the select-file prompt and note back into the file panel. The loading branch at the
        // end removes the prompt once a valid file is loaded.
        if (!pnlFile.Controls.Contains(lblSelectFile))
        {
            pnlFile.Controls.Clear();
            pnlFile.Controls.Add(lblSelectFile);
            pnlFile.Controls.Add(lblFileNote);
        }
        // Without a valid, named file, the version info is rebuilt from scratch. For three product
        // IDs it is seeded with a fixed USB or display version string from the string table before
        // the device is read.
        if (!_fileValid || string.IsNullOrEmpty(txtFileName.Text))
        {
            _firmwareInfo = new DeviceFirmwareInfo();
            lstVersions.Items.Clear();
            lblVersionDetails.Text = string.Empty;
            if (_mainForm.GetProductId() == 4122)
            {
                _firmwareInfo.SetUsbVersion(StringTable.Get(1390821929));
            }
            else if (_mainForm.GetProductId() == 777)
            {
                _firmwareInfo.SetUsbVersion(StringTable.Get(1390821890));
            }
            if (_mainForm.GetProductId() == 4176)
            {
                _firmwareInfo.SetDisplayVersion(StringTable.Get(1390821929));
            }
        }

        // DoEvents lets the wait cursor appear before the device calls below occupy the UI thread.
        Application.UseWaitCursor = true;
        Application.DoEvents();

        Device device = _mainForm.CheckForNewDevice();
        // A null device means nothing usable is attached. The error is shown, the main form's
        // timer is restarted, and no device is released on this path.
        if (device == null)
        {
            Application.UseWaitCursor = false;
            MessageBox.Show(Resources.MsgDeviceInvalid(), Resources.MsgTitleError(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            _mainForm.RestartTimer();
            return;
        }

        // A USB version string that Version cannot parse is only traced, which leaves the main
        // form's value null. A failure reading the parameter also sets it to null. Either way the
        // null can lead to a retry further down.
        try
        {
            if (device.IsParameterSupported(StringTable.Get(1390823107)))
            {
                string usbVersion = device.GetStringParameter(StringTable.Get(1390823107));
                try
                {
                    _mainForm.SetUsbVersion(new Version(usbVersion));
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
            }
        }
        catch (Exception)
        {
            _mainForm.SetUsbVersion(null);
        }

        // The secondary version follows the same pattern: a read or parse failure leaves
        // _secondaryVersion null. The product switch below turns that null into a retry.
        if (device.IsParameterSupported(StringTable.Get(1390822008)))
        {
            try
            {
                string secondaryVersion = device.GetStringParameter(StringTable.Get(1390822008));
                try
                {
                    _secondaryVersion = new Version(secondaryVersion);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
            }
            catch (Exception)
            {
                _secondaryVersion = null;
            }
        }

        // If the USB device with vendor 2830 and product 4098 is present, the dongle is treated as
        // connected. In that case the serial, mode and version-list fields are hidden and not
        // read.
        if (_mainForm.GetDeviceManager().IsUsbDevicePresent(2830, 4098))
        {
            _dongleConnected = true;
        }
        else
        {
            _dongleConnected = false;
        }

        if (!_dongleConnected && device.IsParameterSupported(StringTable.Get(1390821953)))
        {
            lblSerial.Visible = true;
            lblSerialCaption.Visible = true;
            lblModeCaption.Visible = true;
            lblMode.Visible = true;
            lblVersionsCaption.Visible = true;
            lstVersions.Visible = true;
            lblDetailsCaption.Visible = true;
            lblVersionDetails.Visible = true;
            // This method only hides the secondary mode labels; it never makes them visible.
            if (!device.IsParameterSupported(StringTable.Get(1390822069)))
            {
                lblSecondaryModeCaption.Visible = false;
                lblSecondaryMode.Visible = false;
            }
        }
        else
        {
            lblSerial.Visible = false;
            lblSerialCaption.Visible = false;
            lblModeCaption.Visible = false;
            lblMode.Visible = false;
            lblVersionsCaption.Visible = false;
            lstVersions.Visible = false;
            lblDetailsCaption.Visible = false;
            lblVersionDetails.Visible = false;
            lblSecondaryModeCaption.Visible = false;
            lblSecondaryMode.Visible = false;
        }

        try
        {
            string version = device.FirmwareVersion;
            lblFirmwareVersion.Text = version;
            if (device.IsParameterSupported(StringTable.Get(1390822042)))
            {
                try
                {
                    // When this binary parameter exists, the firmware label is reformatted with
                    // its bytes shown as hex. A GNDeviceAPIException from the read keeps the plain
                    // version text.
                    byte[] data = device.GetBinaryParameter(StringTable.Get(1390822042), null);
                    lblFirmwareVersion.Text = string.Format(StringTable.Get(1390822138), version, Formatting.ToHexString(data));
                }
                catch (GNDeviceAPIException)
                {
                }
            }

            // The product ID decides which slots the firmware version and the secondary version
            // fill. For example, 4117 stores the firmware as the product version and the secondary
            // as the dongle version, while 4097 stores the firmware as the Bluetooth version and
            // the secondary as the product version. A firmware string that Version cannot parse
            // throws out to the generic handler below.
            int productId = _mainForm.GetProductId();
            if (productId == 4097 || productId == 4192)
            {
                _firmwareInfo.SetBluetoothVersion(new Version(version));
                if (_secondaryVersion != null)
                {
                    _firmwareInfo.SetProductVersion(_secondaryVersion);
                }
                else
                {
                    _retryVersions = true;
                }
            }
            else if (productId == 4117 || productId == 4122 || productId == 4176)
            {
                _firmwareInfo.SetProductVersion(new Version(version));
                if (_secondaryVersion != null)
                {
                    _firmwareInfo.SetDongleVersion(_secondaryVersion);
                }
                else
                {
                    _retryVersions = true;
                }
            }
            else if (productId == 8960 || productId == 777 || productId == 772 || productId == 8976
                     || productId == 8980 || productId == 8984 || productId == 8992)
            {
                // These products fill only the USB slot from the firmware version and never
                // request a retry for a secondary version.
                _firmwareInfo.SetUsbVersion(new Version(version));
            }
            else if (productId == 4150)
            {
                _firmwareInfo.SetBluetoothVersion(new Version(version));
                if (_secondaryVersion != null)
                {
                    _firmwareInfo.SetProductVersion(_secondaryVersion);
                }
                else
                {
                    _retryVersions = true;
                }
            }
            else
            {
                // For any other product, the secondary version goes to the Bluetooth slot. A retry
                // is requested only if the device supports the secondary parameter at all, so
                // devices without it do not keep polling.
                _firmwareInfo.SetProductVersion(new Version(version));
                if (_secondaryVersion != null)
                {
                    _firmwareInfo.SetBluetoothVersion(_secondaryVersion);
                }
                else if (device.IsParameterSupported(StringTable.Get(1390822008)))
                {
                    _retryVersions = true;
                }
            }

            // The USB version read earlier is copied in when it is known. If it is missing and the
            // main form does not mark it as unsupported, a retry is requested.
            if (device.IsParameterSupported(StringTable.Get(1390823107)))
            {
                if (_mainForm.GetUsbVersion() != null)
                {
                    _firmwareInfo.SetUsbVersion(_mainForm.GetUsbVersion());
                }
                else if (!_mainForm.IsUsbVersionUnsupported())
                {
                    _retryVersions = true;
                }
            }

            // Hardware and bootloader strings that do not parse are stored as 0.0 instead of
            // failing the refresh. The secondary mode is appended to the mode label only when it
            // differs from the main mode, and errors reading it are ignored.
            if (!_dongleConnected && device.IsParameterSupported(StringTable.Get(1390821953)))
            {
                version = device.GetStringParameter(StringTable.Get(1390822123));
                try
                {
                    _firmwareInfo.SetHardwareVersion(new Version(version));
                }
                catch
                {
                    _firmwareInfo.SetHardwareVersion(new Version(0, 0));
                }
                version = device.GetStringParameter(StringTable.Get(1390822087));
                try
                {
                    _firmwareInfo.SetBootloaderVersion(new Version(version));
                }
                catch
                {
                    _firmwareInfo.SetBootloaderVersion(new Version(0, 0));
                }
                _serial = device.GetIntegerParameter(StringTable.Get(1390822200));
                lblSerial.Text = Formatting.ToHexString(_serial);
                _mode = device.GetIntegerParameter(StringTable.Get(1390821953));
                lblMode.Text = Formatting.DescribeMode(_mode);
                if (device.IsParameterSupported(StringTable.Get(1390822069)))
                {
                    try
                    {
                        _secondaryMode = device.GetIntegerParameter(StringTable.Get(1390822069));
                        if (_mode != _secondaryMode)
                        {
                            lblMode.Text += string.Format(StringTable.Get(1390822190), Formatting.DescribeMode(_secondaryMode));
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Loads the zip the main form remembers. Only a file that validates removes the
            // select-file prompt and shows the update button.
            if (_mainForm.GetZipFilename() != null)
            {
                LoadFirmwareFile(_mainForm.GetZipFilename());
                if (_fileValid)
                {
                    if (pnlFile.Controls.Contains(lblSelectFile))
                    {
                        pnlFile.Controls.Remove(lblSelectFile);
                    }
                    _mainForm.SetButtonsEnabled(true);
                    btnUpdate.Visible = true;
                }
            }
            _mainForm.ReleaseDevice();
        }
        catch (DeviceTimeoutException)
        {
            // A timeout is only traced. Fields read so far stay, the wait cursor is cleared below,
            // and a pending retry still starts.
            _mainForm.ReleaseDevice();
            Trace.WriteLine(StringTable.Get(1390822169));
        }
        catch (Exception ex)
        {
            // Any other failure disables updating and returns before the retry check, so no
            // VersionTimer_Tick is scheduled.
            _mainForm.ReleaseDevice();
            Application.UseWaitCursor = false;
            MessageBox.Show(ex.Message, Resources.MsgTitleDeviceError(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            _mainForm.SetButtonsEnabled(false);
            btnUpdate.Visible = false;
            return;
        }
        Application.UseWaitCursor = false;

        if (_retryVersions)
        {
            // The retry timer starts only after the device has been released above.
            versionTimer.Start();
        }
    }

    private void VersionTimer_Tick(object sender, EventArgs e)
    {
        // Stopping first makes each tick one-shot. The timer is restarted at the end only if
        // something is still missing.
        versionTimer.Stop();
        Device device = _mainForm.CheckForNewDevice();
        if (device == null)
        {
            return;
        }

        if (_mainForm.GetUsbVersion() == null)
        {
            // Errors here are swallowed. A failed read or parse leaves the value null, and the
            // next tick tries again.
            try
            {
                string usbVersion = device.GetStringParameter(StringTable.Get(1390823107));
                try
                {
                    _mainForm.SetUsbVersion(new Version(usbVersion));
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
            }
            catch (Exception)
            {
            }
        }

        if (_secondaryVersion == null && device.IsParameterSupported(StringTable.Get(1390822008)))
        {
            try
            {
                string secondaryVersion = device.GetStringParameter(StringTable.Get(1390822008));
                try
                {
                    _secondaryVersion = new Version(secondaryVersion);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
            }
            catch (Exception)
            {
            }
        }

        // Each assignment from here on fills only an empty slot, so versions already set by
        // RefreshDeviceInfo are kept.
        if (_mainForm.GetUsbVersion() != null && _firmwareInfo.GetUsbVersion() == null)
        {
            _firmwareInfo.SetUsbVersion(_mainForm.GetUsbVersion());
        }

        if (_secondaryVersion != null)
        {
            int productId = _mainForm.GetProductId();
            if (productId == 4097 || productId == 4192 || productId == 4150)
            {
                if (_firmwareInfo.GetProductVersion() == null)
                {
                    _firmwareInfo.SetProductVersion(_secondaryVersion);
                }
            }
            // Product 4160 takes the Bluetooth slot, just as products in RefreshDeviceInfo's final
            // branch do.
            if (productId == 4160 && _firmwareInfo.GetBluetoothVersion() == null)
            {
                _firmwareInfo.SetBluetoothVersion(_secondaryVersion);
            }
            if (productId == 4117 || productId == 4122 || productId == 4176)
            {
                if (_firmwareInfo.GetDongleVersion() == null)
                {
                    _firmwareInfo.SetDongleVersion(_secondaryVersion);
                }
            }
        }

        // && binds tighter than ||, so this retries while the USB version is missing and not
        // unsupported, or while the secondary version is missing and the device supports it.
        if (_mainForm.GetUsbVersion() == null && !_mainForm.IsUsbVersionUnsupported() || _secondaryVersion == null && device.IsParameterSupported(StringTable.Get(1390822008)))
        {
            versionTimer.Start();
        }
        _mainForm.ReleaseDevice();
    }
}
