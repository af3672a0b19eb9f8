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
		bool bResult = true;
		string versionNumber = string.Empty;
		int WriteFlag = 0;
		int AppFirmwareID = 0;
		int ChecksumType = 0;

		// A file is only checked when Hardware() is 0. Any other value returns true without any
		// check.
		if (DfuController.Hardware() == 0)
		{
			if (!DfuController.DfuEngine().IsDFUFileValid(sFilename, ref versionNumber, ref WriteFlag, ref AppFirmwareID, ref ChecksumType))
			{
				m_FirmwareFileTextBox.Text = string.Empty;
				m_SelectButton.Visible = false;
				m_RebootButton.Visible = false;

				MessageBox.Show(MessageTable.DeviceFileMessage(), MessageTable.ErrorCaption(), MessageBoxButtons.OK, MessageBoxIcon.Error);
				bResult = false;
			}
			else
			{
				Trace.WriteLine(StringTable.Get(-1519019158) + sFilename);
				Trace.WriteLine(String.Format(StringTable.Get(-1519019109), WriteFlag));
				Trace.WriteLine(String.Format(StringTable.Get(-1519019073), AppFirmwareID));
				Trace.WriteLine(StringTable.Get(-1519019068) + versionNumber);

				// correct PID, else update build
				if (2830 != WriteFlag
				 || DfuController.ProductId() != AppFirmwareID)
				{
					MessageBox.Show(MessageTable.ProductIdMessage(), MessageTable.ErrorCaption(), MessageBoxButtons.OK, MessageBoxIcon.Error);
					bResult = false;
				}
				else
				{
					bResult = UpdateBuild(AppFirmwareID, versionNumber, m_RecoveryDevNameTextBox.Text);
				}
			}
		}
		return bResult;
	}

	#endregion // Methods
}
