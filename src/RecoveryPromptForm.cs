/*
 * Refreshes the recovery firmware prompt. It syncs Next and the hint panels with firmwareFileValid
 * and, when needed, resets the selection to a per-product default. It then requires a firmware
 * file from the host. It can also preload the filename that the update forms saved in settings
 * when that entry matches the current product.
 */
#define TRACE
using System;
using System.Windows.Forms;

public sealed partial class RecoveryPromptForm : System.Windows.Forms.Form, IDeviceView
{
    public void RefreshView()
    {
        // Next and both hint panels follow firmwareFileValid, so an invalid file blocks advancing.
        host.SetNextEnabled(firmwareFileValid);
        hintPanel.Visible = firmwareFileValid;
        hintPanel2.Visible = firmwareFileValid;
        // An invalid file or an empty filename discards any earlier selection and seeds the default
        // firmware name for the product id. Other ids get no default.
        if (!firmwareFileValid || string.IsNullOrEmpty(filenameBox.Text))
        {
            firmwareSet = new DeviceFirmwareInfo();
            fileList.Items.Clear();
            fileLabel.Text = string.Empty;
            // 4122 and 4176 use the same string-table entry, but 4176 stores it as the base
            // firmware name instead of the headset one.
            if (host.GetProductId() == 4122)
            {
                firmwareSet.SetHeadsetFirmwareName(StringTable.Get(1390821929));
            }
            else
            {
                if (host.GetProductId() == 777)
                {
                    firmwareSet.SetHeadsetFirmwareName(StringTable.Get(1390821890));
                }
                else
                {
                    if (host.GetProductId() == 4176)
                    {
                        firmwareSet.SetBaseFirmwareName(StringTable.Get(1390821929));
                    }
                }
            }
        }
        FirmwareFile firmwareFile = host.GetFirmwareFile();
        // Without a firmware file from the host, an error box is shown and the wizard steps back
        // before any preload is tried.
        if (firmwareFile == null)
        {
            System.Windows.Forms.MessageBox.Show(StringTable.Get(1390815189), Resources.ApplicationTitle(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            host.GoBack();
            return;
        }
        System.Diagnostics.Trace.WriteLine(StringTable.Get(1390814256) + FenteVel.Properties.Settings.Default.RecoveryFirmwareFilename);
        System.Diagnostics.Trace.WriteLine(StringTable.Get(1390814226) + FenteVel.Properties.Settings.Default.RecoveryProductId);
        // The saved filename is reused only when the box is empty, the saved product id equals the
        // current one, and the saved name is non-empty with the ending taken from the string
        // table.
        if (string.IsNullOrEmpty(filenameBox.Text) && host.GetProductId() == FenteVel.Properties.Settings.Default.RecoveryProductId && !string.IsNullOrEmpty(FenteVel.Properties.Settings.Default.RecoveryFirmwareFilename) && FenteVel.Properties.Settings.Default.RecoveryFirmwareFilename.EndsWith(StringTable.Get(1390833141)))
        {
            LoadFirmwareFile(FenteVel.Properties.Settings.Default.RecoveryFirmwareFilename);
            // Only a load that leaves firmwareFileValid true fills the box, hands the file to the
            // host and re-enables Next. hintPanel2 is not updated here.
            if (firmwareFileValid)
            {
                filenameBox.Text = FenteVel.Properties.Settings.Default.RecoveryFirmwareFilename;
                host.SetFirmwareFile(FenteVel.Properties.Settings.Default.RecoveryFirmwareFilename);
                host.SetNextEnabled(firmwareFileValid);
                hintPanel.Visible = firmwareFileValid;
            }
        }
    }
}
