using System.Diagnostics;
using System.Windows.Forms;

public sealed partial class ImageValidationForm : Form, IDeviceView
{
    /// <summary>
    /// Unlike MainForm.ValidateFirmwareFile, this check always runs, and it also requires the
    /// release note to match the version entered by the user.
    /// </summary>
    private bool ValidateImage(string dfuFilePath)
    {
        bool ok = true;
        string releaseNote = string.Empty;
        int fileProdId = 0;
        int fileBcdDevice = 0;
        int fileSize = 0;

        if (UpdaterHost.GetDfuApi().IsDFUFileValid(dfuFilePath, ref releaseNote, ref fileProdId, ref fileBcdDevice, ref fileSize) == false)
        {
            MessageBox.Show(Resources.BadDfuFile, Resources.ApplicationTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            ok = false;
        }
        else
        {
            Trace.WriteLine(@"  File path:    " + dfuFilePath);
            Trace.WriteLine(string.Format(@"  PID:          0x{0:x4}", fileProdId));
            Trace.WriteLine(string.Format(@"  BCD version:  0x{0:x4}", fileBcdDevice));
            Trace.WriteLine(@"  Release note: " + releaseNote);

            // The file's product ID must be 2830, and its BCD device field must equal the headset
            // product ID.
            if ((2830 != fileProdId) || (UpdaterHost.GetHeadsetProdId() != fileBcdDevice))
            {
                MessageBox.Show(Resources.WrongHeadsetVersion, Resources.ApplicationTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                ok = false;
            }
            else
            {
                ok = IsReleaseNoteMatching(releaseNote, versionTextBox.Text);
            }
        }

        return ok;
    }
}
