/*
 * Runs a device recovery as a chain of DFU engine operations. BeginRecovery opens the device by
 * name and starts reconfiguring. Each completion callback, OnDfuCompleted, reads m_State to start
 * the next operation: Reconfigure, then Download, then Manifest. Meanwhile OnDfuProgress drives
 * the progress bar. OnDeviceSearchTimer looks for the device by a name prefix, writes the serial
 * number and queues ResumeRecovery, and the ResumeDownload and ResumeManifest states finish that
 * path. The firmware file and product ID are kept in Settings while a recovery is under way.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using CsrPsKeyReadWrite;
using DfuEngineWrapper;
using FenteVel.Properties;

/// <summary>
/// This form performs the recovery of a device through the DFU engine
/// </summary>
public sealed partial class RecoveryForm2 : Form, IUpdateHost
{
	#region Methods

	/// <summary>
	/// This method starts the recovery of the device
	/// </summary>
	public void BeginRecovery()
	{
		Trace.WriteLine(StringTable.Get(-1519014311));
		Trace.WriteLine(StringTable.Get(-1519014304) + UpdateController.DeviceName());
		Trace.WriteLine(StringTable.Get(-1519019158) + UpdateController.RecoveryFirmwareFilename());

		// Clear
		m_State = RecoveryState.Idle;
		m_ProgressLabel.Text = string.Empty;
		m_ProgressBar.Value = 0;
		// Navigation and the close button stay off; a successful finish calls SetEnabled(true).
		UpdateController.SetEnabled(false);
		UpdateController.SetCloseEnabled(false);
		m_Finished = false;
		m_StatusLabel.Text = MessageTable.ReconfiguringMessage();

		// Open the device
		if (!UpdateController.DfuEngine().CreateUSB(UpdateController.DeviceName()))
		{
			// ShowError ends the attempt with m_State still Idle.
			ShowError(StringTable.Get(-1519014253));
			return;
		}

		// Reconfigure
		m_State = RecoveryState.Reconfigure;
		// m_State is set before the engine starts, so the completion callback for this operation
		// finds Reconfigure.
		if (!UpdateController.DfuEngine().StartReconfigure())
		{
			ShowError(StringTable.Get(-1519014218));
			return;
		}

		// Remember the file in case the recovery is interrupted
		if (UpdateController.RecoveryFirmwareFilename() != null)
		{
			// Saved once the reconfigure has started and cleared when the Manifest completes, so
			// an interrupted run leaves the file for a later reload.
			Settings.Default.RecoveryFirmwareFilename = UpdateController.RecoveryFirmwareFilename();
			Settings.Default.RecoveryProductId = UpdateController.ProductId();
			Settings.Default.Save();
		}
	}

	#endregion // Methods

	#region Private Methods

	/// <summary>
	/// This method handles the start of a DFU operation
	/// </summary>
	private void OnDfuStarted(DfuState eState, DfuResultCode eResult, DfuOperation eOperation)
	{
		Trace.WriteLine(string.Format(StringTable.Get(-1519014208), eState, eResult, eOperation));
		// Blocks undoes the marquee style set during the manifest.
		m_ProgressBar.Style = ProgressBarStyle.Blocks;
		m_ProgressBar.Value = 0;
	}

	/// <summary>
	/// This method handles the progress of a DFU operation
	/// </summary>
	private void OnDfuProgress(DfuState eState, DfuResultCode eResult, DfuOperation eOperation, int iDone, int iTotal, int iPercent)
	{
		Trace.WriteLine(string.Format(StringTable.Get(-1519013684), eState, eResult, eOperation, iPercent));

		// The manifest reports no byte count, so the bar is filled and turned into a marquee.
		if (eOperation == DfuOperation.Manifest)
		{
			m_StatusLabel.Text = MessageTable.RebootingMessage();
			m_ProgressBar.Value = m_ProgressBar.Maximum;
			m_ProgressBar.Style = ProgressBarStyle.Marquee;
			return;
		}

		if (eOperation == DfuOperation.Download && m_State == RecoveryState.Download && iTotal != 0)
		{
			m_ProgressLabel.Text = string.Format(MessageTable.DownloadProgressFormat(), iDone, iTotal);
			// Integer percent: 300 of 1200 bytes gives 100*300/1200 = 25; the iTotal check above
			// avoids a division by zero.
			m_ProgressBar.Value = 100 * iDone / iTotal;
		}
	}

	/// <summary>
	/// This method handles the completion of a DFU operation and moves to the next state
	/// </summary>
	private void OnDfuCompleted(DfuState eState, DfuResultCode eResult, DfuOperation eOperation)
	{
		Trace.WriteLine(string.Format(StringTable.Get(-1519005428), eState, eResult, eOperation));
		m_ProgressBar.Style = ProgressBarStyle.Blocks;
		m_ProgressBar.Value = m_ProgressBar.Maximum;

		// Failure
		if (eResult != DfuResultCode.Success)
		{
			// Any result other than Success stops the chain here, whatever m_State is.
			ShowError(MessageTable.RecoveryFailedMessage());
			return;
		}

		switch (m_State)
		{
			case RecoveryState.Reconfigure:
			{
				// The state moves before StartDownload so the next completion is taken as the
				// download's.
				m_State = RecoveryState.Download;
				m_StatusLabel.Text = MessageTable.DownloadingMessage();
				if (!UpdateController.DfuEngine().StartDownload(UpdateController.RecoveryFirmwareFilename()))
				{
					ShowError(StringTable.Get(-1519012997));
				}
				break;
			}
			case RecoveryState.Download:
			{
				m_State = RecoveryState.Manifest;
				m_StatusLabel.Text = MessageTable.ManifestingMessage();
				if (!UpdateController.DfuEngine().StartManifest())
				{
					ShowError(StringTable.Get(-1519012990));
					break;
				}
				// Product 4096 stays on this form until the manifest completes; other products
				// move on to m_NextForm as soon as it starts.
				if (UpdateController.ProductId() != 4096)
				{
					UpdateController.ShowForm(m_NextForm);
				}
				break;
			}
			case RecoveryState.Manifest:
			{
				m_State = RecoveryState.Idle;
				Settings.Default.RecoveryFirmwareFilename = string.Empty;
				Settings.Default.RecoveryProductId = 0;
				Settings.Default.Save();
				if (UpdateController.ProductId() == 4096)
				{
					m_StatusLabel.Text = MessageTable.RecoveryCompletedMessage();
					UpdateController.SetEnabled(true);
					m_Finished = true;
				}
				else
				{
					m_StatusLabel.Text = StringTable.Get(-1519005318);
				}
				break;
			}
			case RecoveryState.ResumeDownload:
			{
				// The resume path goes from download straight to manifest without changing the
				// status text.
				m_State = RecoveryState.ResumeManifest;
				if (!UpdateController.DfuEngine().StartManifest())
				{
					ShowError(StringTable.Get(-1519012990));
				}
				break;
			}
			case RecoveryState.ResumeManifest:
			{
				m_State = RecoveryState.Idle;
				m_StatusLabel.Text = MessageTable.RecoveryCompletedMessage();
				UpdateController.SetEnabled(true);
				m_Finished = true;
				break;
			}
		}
	}

	/// <summary>
	/// This method looks for the reconfigured device and restores its serial number
	/// </summary>
	private void OnDeviceSearchTimer(object pState)
	{
		string[] aDevices = UpdateController.DfuEngine().GetAvailableDevices();
		int iCount = 0;
		if (aDevices != null)
		{
			foreach (string sDevice_Iter in aDevices)
			{
				// DeviceName is set for every match, so with exactly one match it names that
				// device.
				if (sDevice_Iter.StartsWith(StringTable.Get(-1519024050)))
				{
					UpdateController.DeviceName(sDevice_Iter);
					iCount++;
				}
			}
		}

		// Exactly one device found
		if (iCount == 1)
		{
			// Zero or several matches fall through to the retry below.
			Trace.WriteLine(StringTable.Get(-1519004684));
			CsrPsKeyReaderWriter pWriter = new CsrPsKeyReaderWriter();
			ReturnCode eCode = pWriter.SetSerialNumber(m_SerialNumber);
			if (eCode != ReturnCode.Success)
			{
				ShowError(StringTable.Get(-1519005167));
				return;
			}
			UpdateController.BeginInvoke(new DfuCallback(ResumeRecovery));
			return;
		}

		// Retry
		m_SearchCount++;
		// Once the counter passes 10 the search ends with an error.
		if (m_SearchCount > 10)
		{
			ShowError(StringTable.Get(-1519005151));
			return;
		}
		// One-shot with an infinite period: the next search is scheduled 4000 ms after this one
		// ends, so searches can't overlap.
		m_SearchTimer.Change(4000, Timeout.Infinite);
	}

	#endregion // Private Methods
}
