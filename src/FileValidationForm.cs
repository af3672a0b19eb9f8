/*
 * Checks a chosen firmware file against the connected device using whichever DFU backend the main
 * form reports. On any mismatch it shows an error box and returns false.
 */
using System.Diagnostics;
using System.Windows.Forms;

public sealed partial class FileValidationForm : Form, IDeviceView
{
    private bool ValidateFile(string fileName)
    {
        bool valid = true;
        string version = string.Empty;
        int vendorId = 0;
        int productId = 0;
        int deviceVersion = 0;

        // For CSR, the engine reads the file's version, vendor ID and product ID. The file must
        // name vendor 2830 and the main form's product ID, and IsVersionAccepted then compares its
        // version with the installed version shown in the label.
        if (_mainForm.GetDfuType() == DfuType.Csr)
        {
            if (!_mainForm.GetDfuEngine().IsDFUFileValid(fileName, ref version, ref vendorId, ref productId, ref deviceVersion))
            {
                // An unreadable file clears the file name box and hides the file version labels.
                txtFileName.Text = string.Empty;
                lblFileVersion.Visible = false;
                lblFileVersionCaption.Visible = false;
                MessageBox.Show(Resources.MsgInvalidFile(), Resources.MsgTitleError(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                valid = false;
            }
            else
            {
                Trace.WriteLine(StringTable.Get(1390834953) + fileName);
                Trace.WriteLine(string.Format(StringTable.Get(1390835064), vendorId));
                Trace.WriteLine(string.Format(StringTable.Get(1390835036), productId));
                Trace.WriteLine(StringTable.Get(1390835111) + version);
                if (2830 != vendorId || _mainForm.GetProductId() != productId)
                {
                    MessageBox.Show(Resources.MsgWrongDevice(), Resources.MsgTitleError(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    valid = false;
                }
                else
                {
                    valid = IsVersionAccepted(productId, version, lblInstalledVersion.Text);
                }
            }
        }
        else if (_mainForm.GetDfuType() == DfuType.St)
        {
            // For ST, the wrapper checks the vendor and product itself. WrongDevice gets its own
            // message, and any other non-default code reports an invalid file. Any other DFU type
            // leaves valid true.
            StDfuWrapper.ReturnCode code = _mainForm.GetStDfu().ValidateFirmwareFile(2830, _mainForm.GetProductId(), fileName);
            if (code != default(StDfuWrapper.ReturnCode))
            {
                if (code == StDfuWrapper.ReturnCode.WrongDevice)
                {
                    MessageBox.Show(Resources.MsgWrongDevice(), Resources.MsgTitleError(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    valid = false;
                }
                else
                {
                    MessageBox.Show(Resources.MsgInvalidFile(), Resources.MsgTitleError(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    valid = false;
                }
            }
        }
        return valid;
    }
}
