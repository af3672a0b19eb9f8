/*
 * Reads the connected device's version parameters into m_FileInformation and updates the form to
 * match. RefreshDeviceState resets the per-device state, reads the build and custom build
 * versions, and chooses by product ID which fields receive them. It shows the extra version panel
 * when its parameter is supported and reloads any firmware file. When a version stays unknown it
 * sets m_versionUpdateRequired and starts m_timerOtaArrival, whose handler OnOtaDeviceArrival
 * re-reads just the missing values and restarts itself until they are known. Both methods share
 * m_CustomBuildVersionNumber and the application-wide firmware version.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using GNDeviceManager;

/// <summary>
/// This form shows the connected device and its firmware versions
/// </summary>
public sealed partial class MainForm2 : Form, IUpdateHost
{
	#region Methods

	/// <summary>
	/// This method refreshes the view with the state of the connected device
	/// </summary>
	public void RefreshDeviceState()
	{
		// Reset
		MyApplication.FirmwareVersion(null);
		// Cleared first so values from an earlier device can't remain when a read below fails.
		m_CustomBuildVersionNumber = null;
		m_versionUpdateRequired = false;
		m_iPpVariant = 0;
		MyApplication.SetEnabled(m_FileValid);
		m_upgradeButton.Visible = m_FileValid;
		m_DetailsPanel.Visible = m_FileValid;

		// Restore the package panel
		if (!m_Panel.Controls.Contains(m_PackagePanel))
		{
			// Clearing removes every child, then the package and details panels are re-added in
			// this order.
			m_Panel.Controls.Clear();
			m_Panel.Controls.Add(m_PackagePanel);
			m_Panel.Controls.Add(m_DetailsPanel);
		}

		// No valid file: forget the file information
		if (!m_FileValid || string.IsNullOrEmpty(m_FileNameTextBox.Text))
		{
			m_FileInformation = new DeviceSettings();
			m_BoltAncVersionList.Items.Clear();
			m_BoltPpVersionList.Items.Clear();
		}

		Application.UseWaitCursor = true;
		// DoEvents lets the wait cursor appear before the blocking device reads below.
		Application.DoEvents();

		// Detection succeeded?
		Device pDevice = MyApplication.Device();

		// Fail
		if (pDevice == null)
		{
			// Without a device nothing further is read and the form goes back to the start.
			MessageBox.Show(MessageTable.NoDeviceMessage(), MessageTable.ErrorCaption(), MessageBoxButtons.OK, MessageBoxIcon.Error);
			MyApplication.ReturnToStart();
			return;
		}

		// Get the build number
		try
		{
			string sVersion = pDevice.GetStringParameter(StringTable.Get(-1519010923));
			// Reading and parsing fail separately: a failed read sets null, while a string that
			// Version can't parse, such as "5" or "abc", is only traced and the null from the
			// reset stays.
			try
			{
				MyApplication.FirmwareVersion(new Version(sVersion));
			}
			catch (Exception pException)
			{
				Trace.WriteLine(pException.Message);
			}
		}
		catch (Exception)
		{
			MyApplication.FirmwareVersion(null);
		}

		// Get custom build number
		if (pDevice.IsParameterSupported(StringTable.Get(-1519010770)))
		{
			try
			{
				string sVersion = pDevice.GetStringParameter(StringTable.Get(-1519010770));
				try
				{
					m_CustomBuildVersionNumber = new Version(sVersion);
				}
				catch (Exception pException)
				{
					Trace.WriteLine(pException.Message);
				}
			}
			catch (Exception)
			{
				m_CustomBuildVersionNumber = null;
			}
		}

		// Is USB Device present? 
		if (MyApplication.Detector().IsUsbDevicePresent(2830, 4098))
			m_USBDevicePresent = true;
		else
			m_USBDevicePresent = false;

		// Fill information down panel
		if (!m_USBDevicePresent && pDevice.IsParameterSupported(StringTable.Get(-1519010699)))
		{
			// Shown only when no USB device with IDs 2830 and 4098 is present and the device
			// supports the parameter later read as the PP variant; the same test guards the reads
			// near the end of the try block.
			m_BoltAncData.Visible = true;
			m_BoltAncLabel.Visible = true;
			m_BoltPpLabel.Visible = true;
			m_BoltPpData.Visible = true;
			m_BoltAncVersionLabel.Visible = true;
			m_BoltAncVersionList.Visible = true;
			m_BoltPpVersionLabel.Visible = true;
			m_BoltPpVersionList.Visible = true;
		}
		else
		{
			m_BoltAncData.Visible = false;
			m_BoltAncLabel.Visible = false;
			m_BoltPpLabel.Visible = false;
			m_BoltPpData.Visible = false;
			m_BoltAncVersionLabel.Visible = false;
			m_BoltAncVersionList.Visible = false;
			m_BoltPpVersionLabel.Visible = false;
			m_BoltPpVersionList.Visible = false;
		}

		// Set 
		try
		{
			string sVersion = pDevice.FirmwareVersion;

			// Some devices need application version in firmware info label brackets
			m_FirmwareVersionLabel.Text = sVersion;
			if (pDevice.IsParameterSupported(StringTable.Get(-1519010711)))
			{
				try
				{
					byte[] pAppVersion = pDevice.GetBinaryParameter(StringTable.Get(-1519010711), null);
					// The label becomes the version with a leading space and the formatted
					// application version in brackets; a GNDeviceAPIException keeps the plain
					// version.
					m_FirmwareVersionLabel.Text = string.Format(" {0} ({1})", sVersion, FormatHelper.FormatVersion(pAppVersion));
				}
				catch (GNDeviceAPIException) { }
			}

			// Update file information
			if (MyApplication.ProductId() == 4097)
			{
				// Product 4097 takes the firmware version as build numbers and the custom build as
				// the rec version. 4117 takes them as rec and Conexant numbers, and any other
				// product as rec and build numbers. A missing custom build sets the polling flag,
				// in the last case only when the device supports that parameter. A version string
				// that can't parse here ends in the general catch below.
				m_FileInformation.UpdateBuildNumbers(new Version(sVersion));

				if (m_CustomBuildVersionNumber != null)
				{
					m_FileInformation.RecVersionNumber(m_CustomBuildVersionNumber);
				}
				else
				{
					m_versionUpdateRequired = true;
				}
			}
			else if (MyApplication.ProductId() == 4117)
			{
				m_FileInformation.RecVersionNumber(new Version(sVersion));

				if (m_CustomBuildVersionNumber != null)
				{
					m_FileInformation.UpdateConexantBuildNumbers(m_CustomBuildVersionNumber);
				}
				else
				{
					m_versionUpdateRequired = true;
				}
			}
			else
			{
				m_FileInformation.RecVersionNumber(new Version(sVersion));

				if (m_CustomBuildVersionNumber != null)
				{
					m_FileInformation.UpdateBuildNumbers(m_CustomBuildVersionNumber);
				}
				else if (pDevice.IsParameterSupported(StringTable.Get(-1519010770)))
				{
					m_versionUpdateRequired = true;
				}
			}

			// The trident number comes from the build number read earlier; if that is null,
			// polling is needed unless Fwutility() is true.
			if (MyApplication.FirmwareVersion() != null)
			{
				m_FileInformation.Updatetrident(MyApplication.FirmwareVersion());
			}
			else if (MyApplication.Fwutility() == false)
			{
				m_versionUpdateRequired = true;
			}

			if (m_USBDevicePresent == false && pDevice.IsParameterSupported(StringTable.Get(-1519010699)))
			{
				// GetStringParameter sits outside the inner try, so a failed read goes to the
				// outer catch; only a failed parse falls back to version 0.0.
				sVersion = pDevice.GetStringParameter(StringTable.Get(-1519010632));
				try
				{
					m_FileInformation.UpdateBoltAncBuildNumbers(new Version(sVersion));
				}
				catch
				{
					m_FileInformation.UpdateBoltAncBuildNumbers(new Version(0, 0));
				}

				sVersion = pDevice.GetStringParameter(StringTable.Get(-1519010604));
				try
				{
					m_FileInformation.UpdateBoltPpBuildNumbers(new Version(sVersion));
				}
				catch
				{
					m_FileInformation.UpdateBoltPpBuildNumbers(new Version(0, 0));
				}

				// Read ANC variant and display
				m_iAncVariant = pDevice.GetIntegerParameter(StringTable.Get(-1519010613));
				m_BoltAncData.Text = FormatHelper.AncVariant(m_iAncVariant);

				// Read PP variant and display
				m_iPpVariant = pDevice.GetIntegerParameter(StringTable.Get(-1519010699));
				m_BoltPpData.Text = FormatHelper.PpVariant(m_iPpVariant);
			}

			// Reload the firmware file, if any
			if (MyApplication.FirmwareFilename() != null)
			{
				LoadPackage(MyApplication.FirmwareFilename());
				if (m_FileValid)
				{
					if (m_Panel.Controls.Contains(m_PackagePanel))
					{
						m_Panel.Controls.Remove(m_PackagePanel);
					}
					MyApplication.SetEnabled(true);
					m_upgradeButton.Visible = true;
				}
			}

			// Write
			MyApplication.StopDetection();
		}
		catch (DeviceTimeoutException)
		{
			// Write
			MyApplication.StopDetection();

			// A timeout is only traced; unlike the general catch, the method goes on to the
			// polling check below.
			Trace.WriteLine(StringTable.Get(-1519010563));
		}
		catch (Exception pException)
		{
			// Write
			MyApplication.StopDetection();

			// Any other failure disables the upgrade and returns, so no polling starts.
			MessageBox.Show(pException.Message, MessageTable.ExceptionCaption(), MessageBoxButtons.OK, MessageBoxIcon.Error);
			MyApplication.SetEnabled(false);
			m_upgradeButton.Visible = false;
			return;
		}

		// Start polling the device if versions are unknown
		if (m_versionUpdateRequired)
		{
			m_timerOtaArrival.Start();
		}
	}

	#endregion // Methods

	#region Private Methods

	/// <summary>
	/// This method polls the device for the versions that are still unknown
	/// </summary>
	private void OnOtaDeviceArrival(object sender, EventArgs e)
	{
		// Stopped first so the tick can't fire again during the device reads; it is restarted at
		// the end only while a value is missing.
		m_timerOtaArrival.Stop();

		Device pDevice = MyApplication.Device();
		if (pDevice == null)
		{
			// Without a device the timer stays stopped and polling ends.
			return;
		}

		// Get the build number
		if (MyApplication.FirmwareVersion() == null)
		{
			try
			{
				// Failures are ignored here and retried on the next tick.
				string sVersion = pDevice.GetStringParameter(StringTable.Get(-1519010923));
				try
				{
					MyApplication.FirmwareVersion(new Version(sVersion));
				}
				catch (Exception pException)
				{
					Trace.WriteLine(pException.Message);
				}
			}
			catch (Exception)
			{
			}
		}

		// Get custom build number
		if (m_CustomBuildVersionNumber == null && pDevice.IsParameterSupported(StringTable.Get(-1519010770)))
		{
			try
			{
				string sVersion = pDevice.GetStringParameter(StringTable.Get(-1519010770));
				try
				{
					m_CustomBuildVersionNumber = new Version(sVersion);
				}
				catch (Exception pException)
				{
					Trace.WriteLine(pException.Message);
				}
			}
			catch (Exception)
			{
			}
		}

		if (MyApplication.FirmwareVersion() != null && m_FileInformation.TridentBuildNumber() == null)
		{
			m_FileInformation.Updatetrident(MyApplication.FirmwareVersion());
		}

		if (m_CustomBuildVersionNumber != null)
		{
			// Each field is filled only while still null, so a value set by RefreshDeviceState is
			// not overwritten.
			if (MyApplication.ProductId() == 4097 && m_FileInformation.RecVersionNumber() == null)
			{
				m_FileInformation.RecVersionNumber(m_CustomBuildVersionNumber);
			}
			if (MyApplication.ProductId() == 4160 && m_FileInformation.BuildNumber() == null)
			{
				m_FileInformation.UpdateBuildNumbers(m_CustomBuildVersionNumber);
			}
			if (MyApplication.ProductId() == 4117 && m_FileInformation.ConexantBuildNumber() == null)
			{
				m_FileInformation.UpdateConexantBuildNumbers(m_CustomBuildVersionNumber);
			}
		}

		// && binds tighter than ||, so the timer restarts if the custom build is still null, or if
		// the build number is null and Fwutility() is false. For example, a known build with a
		// null custom build restarts it.
		if (MyApplication.FirmwareVersion() == null && !MyApplication.Fwutility()
			|| m_CustomBuildVersionNumber == null)
		{
			m_timerOtaArrival.Start();
		}
	}

	#endregion // Private Methods
}
