using System;
using System.Diagnostics;
using System.Windows.Forms;
using FenteVel.Properties;

/// <summary>
/// This form prepares the recovery and reloads an interrupted recovery file
/// </summary>
public sealed partial class RecoveryLoadForm : Form, IUpdateHost
{
	#region Methods

	/// <summary>
	/// This method reloads the recovery file saved by an interrupted update
	/// </summary>
	public void LoadSavedRecoveryFile()
	{
		RecoveryController.SetEnabled(m_FileValid);
		m_UpgradeButton.Visible = m_FileValid;
		m_DetailsPanel.Visible = m_FileValid;

		// No valid file: forget the file information
		if (!m_FileValid || string.IsNullOrEmpty(m_FileNameTextBox.Text))
		{
			m_FileInformation = new DeviceSettings();
			m_PackageList.Items.Clear();
			m_VersionList.Items.Clear();
		}

		// Device needed
		DeviceInfo pDevice = RecoveryController.CurrentDeviceInfo();
		if (pDevice == null)
		{
			MessageBox.Show(StringTable.Get(-1519002658), MessageTable.ErrorCaption(), MessageBoxButtons.OK, MessageBoxIcon.Error);
			RecoveryController.ReturnToStart();
			return;
		}

		Trace.WriteLine(StringTable.Get(-1519002629) + Settings.Default.RecoveryFirmwareFilename);
		Trace.WriteLine(StringTable.Get(-1519003111) + Settings.Default.RecoveryProductId);

		// Reload the saved file for the same product
		if (string.IsNullOrEmpty(m_FileNameTextBox.Text)
		 && RecoveryController.ProductId() == Settings.Default.RecoveryProductId
		 && !string.IsNullOrEmpty(Settings.Default.RecoveryFirmwareFilename)
		 && Settings.Default.RecoveryFirmwareFilename.EndsWith(StringTable.Get(-1519004218)))
		{
			LoadFile(Settings.Default.RecoveryFirmwareFilename);
			// The path is adopted only when LoadFile marked the file valid.
			if (m_FileValid)
			{
				m_FileNameTextBox.Text = Settings.Default.RecoveryFirmwareFilename;
				RecoveryController.RecoveryFirmwareFilename(Settings.Default.RecoveryFirmwareFilename);
				RecoveryController.SetEnabled(m_FileValid);
				m_UpgradeButton.Visible = m_FileValid;
			}
		}
	}

	#endregion // Methods
}
