/*
 * Prepares the recovery view. It reads the device's firmware version to pick a language ID, then
 * loads a firmware file. The main form's zip is preferred; otherwise it uses the recovery file
 * saved in settings for the same product. With no device attached, it continues only when the main
 * form already holds a firmware file.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

using GNDeviceManager;
using FenteVel.Properties;

public sealed partial class RecoveryForm : Form, IDeviceView
{
    public void RefreshDeviceView()
    {
        // 1033 is the default language ID. It is kept when there is no device or the device's
        // version does not parse.
        _languageId = 1033;
        _mainForm.SetButtonsEnabled(_fileValid);
        btnNext.Visible = _fileValid;
        if (!_fileValid || string.IsNullOrEmpty(txtFileName.Text))
        {
            _mainForm.SetZipFilename(null);
            _package = new RecoveryPackage();
            lblFileCaption.Visible = false;
            lblFileVersion.Visible = false;
            lblTargetCaption.Visible = false;
            lblTargetVersion.Visible = false;
        }

        Device device = _mainForm.CheckForNewDevice();
        if (device == null)
        {
            // Without a device the label shows a fixed string, and the view continues only if the
            // main form already has a firmware file.
            lblFirmwareVersion.Text = StringTable.Get(1390833025);
            FirmwareFile firmwareFile = _mainForm.GetFirmwareFile();
            if (firmwareFile == null)
            {
                MessageBox.Show(Resources.MsgDeviceInvalid(), Resources.MsgTitleError(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                _mainForm.RestartTimer();
                return;
            }
        }
        else
        {
            lblFirmwareVersion.Text = device.FirmwareVersion;
            try
            {
                _languageId = GetLanguageId(new Version(device.FirmwareVersion));
            }
            catch (Exception ex)
            {
                Trace.WriteLine(StringTable.Get(1390830887) + ex.Message);
            }
        }

        // The main form's zip takes priority. The saved recovery file is used only when no file
        // name is entered, the saved product ID matches, and the saved name ends with the expected
        // suffix.
        if (_mainForm.GetZipFilename() != null)
        {
            LoadFirmwareFile(_mainForm.GetZipFilename());
            if (_fileValid)
            {
                txtFileName.Text = _mainForm.GetZipFilename();
                return;
            }
        }
        else if (string.IsNullOrEmpty(txtFileName.Text)
                 && _mainForm.GetProductId() == Settings.Default.RecoveryProductId
                 && !string.IsNullOrEmpty(Settings.Default.RecoveryFirmwareFilename)
                 && Settings.Default.RecoveryFirmwareFilename.EndsWith(StringTable.Get(1390833141)))
        {
            LoadFirmwareFile(Settings.Default.RecoveryFirmwareFilename);
            if (_fileValid)
            {
                txtFileName.Text = Settings.Default.RecoveryFirmwareFilename;
                _mainForm.SetRecoveryFilename(Settings.Default.RecoveryFirmwareFilename);
            }
        }
    }
}
