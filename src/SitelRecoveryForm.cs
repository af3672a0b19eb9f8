/*
 * Writes the recovery images to the device one step at a time. BeginRecoveryUpdate registers
 * OnProgress and OnDeviceAbsent with the updater. It then fills m_ProgressSection with one step
 * per image in the file information and hands the first step to the background worker. OnProgress
 * turns status reports into phases and posts COMPLETED, REBOOTED or ERROR. ProcessState then
 * starts the next step, boots the device normally after the last one, or closes the device. The
 * file name and product ID stay in Settings until the device reports it has rebooted.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using FenteVel.Properties;
using SitelHidFwuWrapper;

/// <summary>
/// This form performs the recovery download
/// </summary>
public sealed partial class SitelRecoveryForm : Form, IUpdateHost
{
	#region Methods

	/// <summary>
	/// This method resets the UI and starts the recovery update
	/// </summary>
	public void BeginRecoveryUpdate()
	{
		// Clear
		SitelRecoveryController.SetCloseEnabled(false);
		SitelRecoveryController.SetEnabled(false);
		m_ProgressBarFill.Value = 0;
		m_ProgressBarSection.Value = 0;
		// Steps from a previous run are dropped before the list is rebuilt.
		m_ProgressSection.Clear();

		// Operate
		m_StateMachine = RecoveryPhase.START;
		m_ExecutableMain = SitelRecoveryController.Executable();

		// register delegates
		m_ExecutableMain.SetProgressHandler(OnProgress);
		// Both handlers read and set m_StateMachine, which is already START here, so the first
		// report starts from a known phase.
		m_ExecutableMain.SetDeviceAbsentHandler(OnDeviceAbsent);

		// Build list
		DeviceSettings pInfo = SitelRecoveryController.FileInformation();
		if (pInfo.HasApplication())
		{
			// The application is pushed first and the bootloader last; if Pop takes the last
			// pushed step, the bootloader is written first and the application last.
			m_ProgressSection.Push(new RecoveryStep(Target.RecoveryApplication, pInfo.ApplicationPath(), StringTable.Get(-1519003909)));
		}
		if (pInfo.HasRecoveryImage())
		{
			m_ProgressSection.Push(new RecoveryStep(Target.RecoveryImage, pInfo.RecoveryImagePath(), StringTable.Get(-1519002881)));
		}
		if (pInfo.HasBootloader())
		{
			m_ProgressSection.Push(new RecoveryStep(Target.Bootloader, pInfo.BootloaderPath(), StringTable.Get(-1519013200)));
		}

		// Nothing to do
		m_TotalSteps = m_ProgressSection.Count;
		// When the list is empty the method enables the controls again and returns.
		if (m_TotalSteps == 0)
		{
			SitelRecoveryController.SetCloseEnabled(true);
			SitelRecoveryController.SetEnabled(true);
			return;
		}

		// First step
		RecoveryStep pStep = m_ProgressSection.Pop();
		m_SectionLabel.Text = pStep.Description;
		// 5 shows a little overall progress before any step completes.
		m_ProgressBarSection.Value = 5;
		m_Done = false;

		// Remember the file in case the recovery is interrupted
		if (SitelRecoveryController.FirmwareFilename() != null)
		{
			// Cleared in the REBOOTED branch but kept by ERROR, so LoadSavedRecoveryFile in
			// RecoveryLoadForm can offer the file again.
			Settings.Default.RecoveryFirmwareFilename = SitelRecoveryController.FirmwareFilename();
			Settings.Default.RecoveryProductId = SitelRecoveryController.ProductId();
			Settings.Default.Save();
		}

		Trace.WriteLine(StringTable.Get(-1519003334) + pStep.Target.ToString());
		m_Worker.RunWorkerAsync(pStep);
	}

	#endregion // Methods

	#region Private Methods

	/// <summary>
	/// This method moves the recovery to the given state
	/// </summary>
	private void ProcessState(RecoveryPhase eState)
	{
		m_StateMachine = eState;
		switch (eState)
		{
			case RecoveryPhase.COMPLETED:
			{
				m_ProgressBarFill.Value = 100;
				// Finished steps over total, as an integer percent: with 3 steps the first
				// completion leaves 2 queued and gives 100*(3-2)/3 = 33. m_TotalSteps is not 0
				// here, as BeginRecoveryUpdate returns before any step when the list is empty.
				m_ProgressBarSection.Value = 100 * (m_TotalSteps - m_ProgressSection.Count) / m_TotalSteps;

				// All steps done
				if (m_ProgressSection.Count == 0)
				{
					m_StatusLabel.Text = StringTable.Get(-1519003323);
					m_ProgressBarFill.Value = 100;
					m_ProgressBarSection.Value = 100;
					m_Done = true;
					Thread.Sleep(2000);
					Trace.WriteLine(StringTable.Get(-1519002362));
					// After a 2000 ms pause the device is told to boot normally; its Rebooted
					// report then leads to REBOOTED.
					m_ExecutableMain.BootNormal();
					return;
				}

				// Next step
				m_ProgressBarFill.Value = 0;
				RecoveryStep pStep = m_ProgressSection.Pop();
				m_SectionLabel.Text = pStep.Description;
				Thread.Sleep(1000);
				// RunWorkerAsync throws while the worker is busy, so messages are pumped until the
				// previous step's worker has finished.
				while (m_Worker.IsBusy)
				{
					Application.DoEvents();
				}
				// An ERROR handled while pumping has already cleaned up the API.
				if (m_StateMachine == RecoveryPhase.ERROR)
				{
					break;
				}
				Trace.WriteLine(StringTable.Get(-1519003334) + pStep.Target.ToString());
				m_Worker.RunWorkerAsync(pStep);
				break;
			}
			case RecoveryPhase.REBOOTED:
			{
				m_ExecutableMain.CloseDevice();
				m_ExecutableMain.Cleanup();
				m_SectionLabel.Text = string.Empty;
				m_StatusLabel.Text = StringTable.Get(-1519003292);
				m_CancelButton.Visible = false;
				m_ProgressBarFill.Value = 100;
				m_ProgressBarSection.Value = 100;
				SitelRecoveryController.SetEnabled(true);
				m_Done = true;
				// Clearing the saved file keeps it from being offered for recovery again.
				Settings.Default.RecoveryFirmwareFilename = string.Empty;
				Settings.Default.RecoveryProductId = 0;
				Settings.Default.Save();
				break;
			}
			case RecoveryPhase.ERROR:
			{
				m_ExecutableMain.CloseDevice();
				m_ExecutableMain.Cleanup();
				m_SectionLabel.Text = StringTable.Get(-1519003260);
				m_CancelButton.Visible = false;
				MessageBox.Show(StringTable.Get(-1519003205), MessageTable.ErrorCaption(), MessageBoxButtons.OK, MessageBoxIcon.Error);
				SitelRecoveryController.SetEnabled(true);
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
		if (m_StateMachine == RecoveryPhase.ERROR)
		{
			return;
		}
		string sText = null;
		Trace.WriteLine(string.Format(StringTable.Get(-1519003465), eStatus.ToString(), iPercent));

		switch (eStatus)
		{
			case Status.Checking:
			{
				if (m_StateMachine != RecoveryPhase.CHECKING)
				{
					// Text changes only on entering a phase, so repeated reports of one status
					// just move the bar.
					sText = StringTable.Get(-1519003453);
					m_StateMachine = RecoveryPhase.CHECKING;
				}
				if (iPercent == 100)
				{
					// Checking or Verifying at 100 percent finishes the current step.
					PostState(RecoveryPhase.COMPLETED);
				}
				break;
			}
			case Status.Erasing:
			{
				if (m_StateMachine != RecoveryPhase.ERASING)
				{
					sText = StringTable.Get(-1519013348);
					m_StateMachine = RecoveryPhase.ERASING;
				}
				break;
			}
			case Status.Writing:
			{
				if (m_StateMachine != RecoveryPhase.WRITING)
				{
					sText = StringTable.Get(-1519003394);
					m_StateMachine = RecoveryPhase.WRITING;
				}
				break;
			}
			case Status.Verifying:
			{
				if (m_StateMachine != RecoveryPhase.VERIFYING)
				{
					sText = StringTable.Get(-1519002856);
					m_StateMachine = RecoveryPhase.VERIFYING;
				}
				if (iPercent == 100)
				{
					PostState(RecoveryPhase.COMPLETED);
				}
				break;
			}
			case Status.Rebooted:
			{
				sText = StringTable.Get(-1519002828);
				PostState(RecoveryPhase.REBOOTED);
				break;
			}
			case Status.Idle:
			case Status.Completed:
			case Status.Connected:
			{
				// These statuses change neither phase nor text, only the bar.
				break;
			}
			default:
			{
				sText = eStatus.ToString();
				// Any other status is shown by its name and ends the recovery in ERROR.
				PostState(RecoveryPhase.ERROR);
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
	/// This method handles the removal of the device during the recovery
	/// </summary>
	private void OnDeviceAbsent()
	{
		Trace.WriteLine(StringTable.Get(-1519002798));
		// Removal during START, COMPLETED or REBOOTED is ignored; only the four active phases turn
		// it into an error.
		if (m_StateMachine == RecoveryPhase.CHECKING
		 || m_StateMachine == RecoveryPhase.VERIFYING
		 || m_StateMachine == RecoveryPhase.ERASING
		 || m_StateMachine == RecoveryPhase.WRITING)
		{
			m_StatusLabel.Text = StringTable.Get(-1519002779);
			PostState(RecoveryPhase.ERROR);
		}
	}

	#endregion // Private Methods
}
