using System;
using System.Diagnostics;
using System.Windows.Forms;

/// <summary>
/// This form waits for the device to appear
/// </summary>
public sealed partial class DeviceWaitForm : Form, IUpdateHost
{
	#region Private Methods

	/// <summary>
	/// This method polls for the device
	/// </summary>
	private void OnPollTimer(object sender, EventArgs e)
	{
		m_PollTimer.Stop();
		Trace.WriteLine(StringTable.Get(-1519024421));

		// Only while shown
		if (!HostForm().Visible || !HostForm().IsHandleCreated || !DeviceController.IsCurrentForm(this))
		{
			return;
		}

		// Device present
		if (DeviceController.Detector().IsUsbDevicePresent(2830, DeviceController.ProductId()))
		{
			string[] aDevices = DeviceController.DfuEngine().GetAvailableDevices();
			// USB presence alone is not enough; polling goes on until the DFU engine also lists a
			// device.
			if (aDevices != null && aDevices.Length > 0)
			{
				m_DevicePictureBox.Image = MessageTable.DeviceFoundImage();
				m_StatusLabel.Text = StringTable.Get(-1519004435);
				DeviceController.StopDetection();
				DeviceController.SetEnabled(true);
				m_HintLabel.Text = StringTable.Get(-1519023460);
				return;
			}
			m_PollTimer.Start();
			return;
		}

		// Still waiting
		m_PollCount++;
		// The slow notice shows once, after 6 polls without a device.
		if (!m_SlowNoticeShown && m_PollCount >= 6)
		{
			m_SlowNoticeShown = true;
			m_StatusLabel.Text = StringTable.Get(-1519003849);
		}
		m_PollTimer.Start();
	}

	#endregion // Private Methods
}
