/*
 * Checks a chosen firmware file before it is accepted. When the hardware value is 0, the DFU
 * engine validates the file and returns its version and IDs. Mismatches are shown as errors, and a
 * matching file goes to UpdateBuild, which gives the result.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

/// <summary>
/// This form handles the firmware selection
/// </summary>
public sealed partial class FirmwareFileForm : Form, IUpdateHost
{
	#region Methods

	/// <summary>
	/// This method validates the firmware file and updates the build information
	/// </summary>
	private bool SelectFile(string sFilename)
	{
		// Starts true, so for any hardware value other than 0 no check runs and the file is
		// accepted.
		bool bResult = true;
		string versionNumber = string.Empty;
		int vendorId = 0;
		int productId = 0;
		int deviceVersion = 0;

		if (DfuController.Hardware() == 0)
		{
			if (!DfuController.DfuEngine().IsDFUFileValid(sFilename, ref versionNumber, ref vendorId, ref productId, ref deviceVersion))
			{
				// An unreadable file also clears the path box and hides both buttons, while an ID
				// mismatch below leaves them as they are.
				m_FirmwareFileTextBox.Text = string.Empty;
				m_SelectButton.Visible = false;
				m_RebootButton.Visible = false;

				MessageBox.Show(MessageTable.DeviceFileMessage(), MessageTable.ErrorCaption(), MessageBoxButtons.OK, MessageBoxIcon.Error);
				bResult = false;
			}
			else
			{
				Trace.WriteLine(StringTable.Get(-1519019158) + sFilename);
				Trace.WriteLine(String.Format(StringTable.Get(-1519019109), vendorId));
				Trace.WriteLine(String.Format(StringTable.Get(-1519019073), productId));
				Trace.WriteLine(StringTable.Get(-1519019068) + versionNumber);

				// correct PID, else update build
				if (2830 != vendorId
				 || DfuController.ProductId() != productId)
				{
					// The vendor ID must be 2830 and the product ID must equal the controller's,
					// or the file is refused.
					MessageBox.Show(MessageTable.ProductIdMessage(), MessageTable.ErrorCaption(), MessageBoxButtons.OK, MessageBoxIcon.Error);
					bResult = false;
				}
				else
				{
					bResult = UpdateBuild(productId, versionNumber, m_RecoveryDevNameTextBox.Text);
				}
			}
		}
		return bResult;
	}

	#endregion // Methods
}
