/*
 * Checks a chosen DFU file before use. The DFU API parses the file and returns its release note,
 * vendor ID, product ID and version through ref parameters. The result is true only if the parse
 * succeeds, the IDs match, and IsReleaseNoteMatching accepts the release note against the text in
 * versionTextBox.
 */
using System.Diagnostics;
using System.Windows.Forms;

public sealed partial class ImageValidationForm : Form, IDeviceView
{
    private bool ValidateImage(string dfuFilePath)
    {
        bool ok = true;
        string releaseNote = string.Empty;
        int fileVendorId = 0;
        int fileProductId = 0;
        int fileVersion = 0;

        // A parse failure shows the bad-file message and skips both later checks.
        if (UpdaterHost.GetDfuApi().IsDFUFileValid(dfuFilePath, ref releaseNote, ref fileVendorId, ref fileProductId, ref fileVersion) == false)
        {
            MessageBox.Show(Resources.BadDfuFile, Resources.ApplicationTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            ok = false;
        }
        else
        {
            Trace.WriteLine(@"  File path:    " + dfuFilePath);
            Trace.WriteLine(string.Format(@"  PID:          0x{0:x4}", fileVendorId));
            Trace.WriteLine(string.Format(@"  BCD version:  0x{0:x4}", fileProductId));
            Trace.WriteLine(@"  Release note: " + releaseNote);

            // The file's vendor ID must be 2830, and its product ID must equal the headset product
            // ID.
            if ((2830 != fileVendorId) || (UpdaterHost.GetHeadsetProdId() != fileProductId))
            {
                MessageBox.Show(Resources.WrongHeadsetVersion, Resources.ApplicationTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                ok = false;
            }
            else
            {
                // Reached only when both IDs match; the release-note check alone then decides the
                // return value.
                ok = IsReleaseNoteMatching(releaseNote, versionTextBox.Text);
            }
        }

        return ok;
    }
}
