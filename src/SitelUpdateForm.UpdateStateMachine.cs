/*
 * Writes the firmware images of an update to the device one step at a time. BeginFirmwareUpdate
 * registers OnProgress and OnDeviceAbsent with the updater. It builds m_ProgressSection from the
 * images the file information holds and starts the first step on the background worker. OnProgress
 * maps each status report to a phase and posts COMPLETED, REBOOTED or ERROR to ProcessState.
 * ProcessState starts the next step, boots the device after the last step, or closes the device.
 * The file name and product ID are saved in Settings until the device reports a reboot.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using FenteVel.Properties;
using SitelHidFwuWrapper;

/// <summary>
/// This form performs the download
/// </summary>
public sealed partial class SitelUpdateForm : Form, IUpdateHost
{
	#region Methods

	/// <summary>
	/// This method resets the UI and starts the firmware update
	/// </summary>
	public void BeginFirmwareUpdate()
	{
		// Clear
		SitelController.SetCloseEnabled(false);
		SitelController.SetEnabled(false);
		m_ProgressBarFill.Value = 0;
		m_ProgressBarSection.Value = 0;
		// Steps left from an earlier run are removed before the list is rebuilt.
		m_ProgressSection.Clear();

		// Operate
		m_StateMachine = UpdatePhase.START;
		m_ExecutableMain = SitelController.Executable();

		// register delegates
		m_ExecutableMain.SetProgressHandler(OnProgress);
		// m_StateMachine is START before the handlers are registered, so the first report begins
		// from a known phase.
		m_ExecutableMain.SetDeviceAbsentHandler(OnDeviceAbsent);

		// Build list
		DeviceSettings pInfo = SitelController.FileInformation();
		Target eTarget;

		if (pInfo.HasApplication())
		{
			if (SitelController.ProductId() == 4128)
			{
				// Product 4128 writes the application as ApplicationExtended, every other product
				// as Application.
				eTarget = Target.ApplicationExtended;
			}
			else
			{
				eTarget = Target.Application;
			}
			// Push order is application, DSP, voice, secondary image, bootloader; if Pop returns
			// the last pushed step, the bootloader is written first.
			m_ProgressSection.Push(new UpdateStep(eTarget, pInfo.ApplicationPath(), StringTable.Get(-1519003909)));
		}
		if (pInfo.HasDspImage())
		{
			m_ProgressSection.Push(new UpdateStep(Target.Dsp, pInfo.DspImagePath(), StringTable.Get(-1519013168)));
		}
		if (pInfo.HasVoiceImage())
		{
			m_ProgressSection.Push(new UpdateStep(Target.Voice, pInfo.VoiceImagePath(), StringTable.Get(-1519013176)));
		}
		if (pInfo.HasSecondaryImage())
		{
			m_ProgressSection.Push(new UpdateStep(Target.Eeprom, pInfo.SecondaryImagePath(), StringTable.Get(-1519003368)));
		}
		if (pInfo.HasBootloader())
		{
			m_ProgressSection.Push(new UpdateStep(Target.Bootloader, pInfo.BootloaderPath(), StringTable.Get(-1519013200)));
		}

		// Nothing to do
		m_TotalSteps = m_ProgressSection.Count;
		// When the list is empty the method enables the controls again and returns.
		if (m_TotalSteps == 0)
		{
			SitelController.SetCloseEnabled(true);
			SitelController.SetEnabled(true);
			return;
		}

		// First step
		UpdateStep pStep = m_ProgressSection.Pop();
		m_SectionLabel.Text = pStep.Description;
		// 5 gives the overall bar a visible start before the first step completes.
		m_ProgressBarSection.Value = 5;
		m_Done = false;

		// Remember the file in case the update is interrupted
		if (SitelController.FirmwareFilename() != null)
		{
			// Kept until the REBOOTED branch clears it, so an update that stops early leaves the
			// file for a later recovery.
			Settings.Default.RecoveryFirmwareFilename = SitelController.FirmwareFilename();
			Settings.Default.RecoveryProductId = SitelController.ProductId();
			Settings.Default.Save();
		}

		Trace.WriteLine(StringTable.Get(-1519003334) + pStep.Target.ToString());
		m_Worker.RunWorkerAsync(pStep);
	}

	#endregion // Methods

	#region Private Methods

	/// <summary>
	/// This method moves the update to the given state
	/// </summary>
	private void ProcessState(UpdatePhase eState)
	{
		m_StateMachine = eState;
		switch (eState)
		{
			case UpdatePhase.COMPLETED:
			{
				m_ProgressBarFill.Value = 100;
				// Completed steps over total as an integer percent: with 5 steps the first
				// completion leaves 4 queued and gives 100*(5-4)/5 = 20; m_TotalSteps is not 0
				// because BeginFirmwareUpdate returns when the list is empty.
				m_ProgressBarSection.Value = 100 * (m_TotalSteps - m_ProgressSection.Count) / m_TotalSteps;

				// All steps done
				if (m_ProgressSection.Count == 0)
				{
					m_StatusLabel.Text = StringTable.Get(-1519003323);
					m_ProgressBarFill.Value = 100;
					m_ProgressBarSection.Value = 100;
					m_Done = true;
					Thread.Sleep(1000);
					// After a 1000 ms pause the device is booted normally; the Rebooted report
					// that follows leads to REBOOTED.
					m_ExecutableMain.BootNormal();
					return;
				}

				// Next step
				m_ProgressBarFill.Value = 0;
				UpdateStep pStep = m_ProgressSection.Pop();
				m_SectionLabel.Text = pStep.Description;
				Thread.Sleep(1000);
				// RunWorkerAsync throws on a busy worker, so messages are pumped until the
				// previous step's work has returned.
				while (m_Worker.IsBusy)
				{
					Application.DoEvents();
				}
				// An ERROR handled while pumping has already cleaned up the API.
				if (m_StateMachine == UpdatePhase.ERROR)
				{
					break;
				}
				Trace.WriteLine(StringTable.Get(-1519003334) + pStep.Target.ToString());
				m_Worker.RunWorkerAsync(pStep);
				break;
			}
			case UpdatePhase.REBOOTED:
			{
				m_ExecutableMain.CloseDevice();
				m_ExecutableMain.Cleanup();
				m_SectionLabel.Text = string.Empty;
				m_StatusLabel.Text = StringTable.Get(-1519003292);
				m_CancelButton.Visible = false;
				m_ProgressBarFill.Value = 100;
				m_ProgressBarSection.Value = 100;
				SitelController.SetEnabled(true);
				m_Done = true;
				// Clearing the saved file means it won't be offered for recovery again.
				Settings.Default.RecoveryFirmwareFilename = string.Empty;
				Settings.Default.RecoveryProductId = 0;
				Settings.Default.Save();
				break;
			}
			case UpdatePhase.ERROR:
			{
				m_ExecutableMain.CloseDevice();
				m_ExecutableMain.Cleanup();
				m_SectionLabel.Text = StringTable.Get(-1519003260);
				m_CancelButton.Visible = false;
				MessageBox.Show(StringTable.Get(-1519003205), MessageTable.ErrorCaption(), MessageBoxButtons.OK, MessageBoxIcon.Error);
				SitelController.SetEnabled(true);
				m_Done = true;
				break;
			}
		}
	}

	/// <summary>
	/// This method handles the progress reported by the updater
	/// </summary>
	private void OnProgress(Status eStatus, int iPercent)
	{
		// ERROR is final, so a late report changes nothing.
		if (m_StateMachine == UpdatePhase.ERROR)
		{
			return;
		}
		string sText = null;
		Trace.WriteLine(string.Format(StringTable.Get(-1519003465), eStatus.ToString(), iPercent));

		switch (eStatus)
		{
			case Status.Checking:
			{
				if (m_StateMachine != UpdatePhase.CHECKING)
				{
					// Text changes only when the phase changes; repeated reports update only the
					// bar.
					sText = StringTable.Get(-1519003453);
					m_StateMachine = UpdatePhase.CHECKING;
				}
				if (iPercent == 100)
				{
					// A Checking or Verifying report at 100 percent completes the current step.
					PostState(UpdatePhase.COMPLETED);
				}
				break;
			}
			case Status.Erasing:
			{
				if (m_StateMachine != UpdatePhase.ERASING)
				{
					sText = StringTable.Get(-1519013348);
					m_StateMachine = UpdatePhase.ERASING;
				}
				break;
			}
			case Status.Writing:
			{
				if (m_StateMachine != UpdatePhase.WRITING)
				{
					sText = StringTable.Get(-1519003394);
					m_StateMachine = UpdatePhase.WRITING;
				}
				break;
			}
			case Status.Verifying:
			{
				if (m_StateMachine != UpdatePhase.VERIFYING)
				{
					sText = StringTable.Get(-1519002856);
					m_StateMachine = UpdatePhase.VERIFYING;
				}
				if (iPercent == 100)
				{
					PostState(UpdatePhase.COMPLETED);
				}
				break;
			}
			case Status.Rebooted:
			{
				sText = StringTable.Get(-1519002828);
				PostState(UpdatePhase.REBOOTED);
				break;
			}
			case Status.Idle:
			case Status.Completed:
			case Status.Connected:
			{
				// These statuses are ignored apart from the bar value below.
				break;
			}
			default:
			{
				sText = eStatus.ToString();
				// Any status not listed is shown by name and ends the update in ERROR.
				PostState(UpdatePhase.ERROR);
				break;
			}
		}

		if (sText != null)
		{
			m_StatusLabel.Text = sText;
		}
		m_ProgressBarFill.Value = iPercent;
	}

	/// <summary>
	/// This method handles the removal of the device during the update
	/// </summary>
	private void OnDeviceAbsent()
	{
		Trace.WriteLine(StringTable.Get(-1519002798));
		// Only the four active phases treat removal as an error; removal after a reboot or a
		// completed step is ignored.
		if (m_StateMachine == UpdatePhase.CHECKING
		 || m_StateMachine == UpdatePhase.VERIFYING
		 || m_StateMachine == UpdatePhase.ERASING
		 || m_StateMachine == UpdatePhase.WRITING)
		{
			m_StatusLabel.Text = StringTable.Get(-1519002779);
			PostState(UpdatePhase.ERROR);
		}
	}

	#endregion // Private Methods
}
