/*
 * Flashes a series of firmware images one after another through the HID update API. StartRecovery
 * builds a stack of steps from the manifests present, pops the first step and hands it to a
 * background worker. Progress reports come back through UpdateProgress(Status), which marshals to
 * the UI thread and turns phases into RecoveryState values in the shared stage field.
 * UpdateProgress(RecoveryState) acts on those values: COMPLETED starts the next step, or boots the
 * device normally when none is left; REBOOTED and ERROR close the API. A device-absent handler
 * turns a disconnect during active work into ERROR, and ERROR is final.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

using SitelHidFwuWrapper;

public sealed partial class RecoveryUpdateForm : Form, IDeviceView
{
    public void StartRecovery()
    {
        m_mainForm.SetNavigationEnabled(false);
        m_mainForm.SetControlsEnabled(false);
        progressBar1.Value = 0;
        progressBar2.Value = 0;
        // Clearing the stack and resetting stage lets a repeated call start from an empty queue.
        m_recoveryFiles.Clear();
        stage = RecoveryState.START;

        // Handlers are attached before any step runs, so the first reports and an early disconnect
        // are caught.
        m_spiDfu = m_mainForm.CreateSitelUpdateApi();
        m_spiDfu.SetProgressHandler(UpdateProgress);
        m_spiDfu.SetDeviceAbsentHandler(OnAbortTimerTick);

        DeviceFirmwareInfo info = m_mainForm.GetFirmwareInfo();

        if (info.IsBaseManifestExist())
        {
            m_recoveryFiles.Push(new RecoveryStep(SitelHidFwuWrapper.Target.BASE_BOOTLOADER, info.GetBaseBootloaderFilepath(), @"Base bootloader"));
            m_recoveryFiles.Push(new RecoveryStep(SitelHidFwuWrapper.Target.BASE_APPLICATION, info.GetBaseDfuFilepath(), @"Base"));
        }

        if (info.IsAdapterBleManifestExist())
        {
            m_recoveryFiles.Push(new RecoveryStep(SitelHidFwuWrapper.Target.ADAPTER_APPLICATION, info.GetAdapterBleManifestFilepath(), @"Adapter"));
        }

        // The headset steps are added when the headset manifest exists, and also whenever base or
        // adapter steps were added.
        if (info.IsHeadsetManifestExist() ||
            (0 < m_recoveryFiles.Count))
        {
            m_recoveryFiles.Push(new RecoveryStep(SitelHidFwuWrapper.Target.HEADSET_BOOTLOADER, info.GetHeadsetBootloaderFilepath(), @"Headset bootloader"));
            m_recoveryFiles.Push(new RecoveryStep(SitelHidFwuWrapper.Target.HEADSET_APPLICATION, info.GetHeadsetDfuFilepath(), @"Headset"));
            m_recoveryFiles.Push(new RecoveryStep(SitelHidFwuWrapper.Target.HEADSET_DSP, info.GetHeadsetDspFilepath(), @"Headset DSP"));
        }

        m_totalRecoveryFiles = m_recoveryFiles.Count;
        if (m_totalRecoveryFiles == 0)
        {
            // With nothing to flash the method enables navigation and controls again and returns.
            m_mainForm.SetNavigationEnabled(true);
            m_mainForm.SetControlsEnabled(true);
            return;
        }

        // A stack pops in reverse push order. With every manifest present the six steps run
        // Headset DSP, Headset, Headset bootloader, Adapter, Base, Base bootloader.
        RecoveryStep step = m_recoveryFiles.Pop();

        fileLabel.Text = step.Label;
        // The overall bar starts at 5; from the first COMPLETED on it is recomputed from the step
        // counts.
        progressBar2.Value = 5;
        m_restoreSuccess = false;

        // The recovery file name and product ID are stored before flashing starts and stay stored
        // until REBOOTED clears them.
        if (m_mainForm.GetRecoveryFilename() != null)
        {
            FenteVel.Properties.Settings.Default.RecoveryFirmwareFilename = m_mainForm.GetRecoveryFilename();
            FenteVel.Properties.Settings.Default.RecoveryProductId = m_mainForm.GetHeadsetProdId();
            FenteVel.Properties.Settings.Default.Save();
        }

        Trace.WriteLine(@"Start recovery firmware file: " + step.Target.ToString());

        m_recoveryBackgroundWorker.RunWorkerAsync(step);
    }

    private void UpdateProgress(RecoveryState stageValue)
    {
        // After ERROR every later state is ignored, so the cleanup in the ERROR case runs once.
        if (stage == RecoveryState.ERROR)
        {
            return;
        }

        stage = stageValue;

        switch (stage)
        {
            case RecoveryState.REBOOTED:
                m_spiDfu.CloseDevice();
                m_spiDfu.Cleanup();
                this.fileLabel.Text = string.Empty;
                this.statusLabel.Text = @"The update has completed.";
                this.warningImage.Visible = false;

                this.progressBar1.Value = 100;
                this.progressBar2.Value = 100;

                m_mainForm.SetControlsEnabled(true);

                m_restoreSuccess = true;

                FenteVel.Properties.Settings.Default.RecoveryFirmwareFilename = string.Empty;
                FenteVel.Properties.Settings.Default.RecoveryProductId = 0;
                FenteVel.Properties.Settings.Default.Save();
                break;
            case RecoveryState.COMPLETED:
                this.progressBar1.Value = 100;
                // Integer arithmetic over the counts. With 6 steps, the first COMPLETED arrives
                // with 5 still stacked: 100*(6-5)/6 = 16. The total is never zero here because
                // StartRecovery returns early on zero.
                this.progressBar2.Value = 100 * (m_totalRecoveryFiles - m_recoveryFiles.Count) / m_totalRecoveryFiles;

                if (m_recoveryFiles.Count == 0)
                {
                    this.statusLabel.Text = ProgressMessages.Reboot;
                    this.progressBar1.Value = 100;
                    this.progressBar2.Value = 100;
                    m_restoreSuccess = true;
                    Thread.Sleep(1000);
                    // After BootNormal the device drops off the bus. Because stage is COMPLETED
                    // with an empty stack, OnAbortTimerTick does not turn that disconnect into
                    // ERROR.
                    m_spiDfu.BootNormal();
                }
                else
                {
                    // ES_SYSTEM_REQUIRED resets the system idle timer, keeping the machine from
                    // sleeping between images.
                    NativeMethods.SetThreadExecutionState(NativeMethods.ES_SYSTEM_REQUIRED);

                    this.progressBar1.Value = 0;
                    RecoveryStep step = m_recoveryFiles.Pop();
                    this.fileLabel.Text = step.Label;

                    Thread.Sleep(1000);

                    // RunWorkerAsync throws InvalidOperationException on a busy worker. Pumping
                    // messages here lets the worker's pending Invoke return and its run end before
                    // the next step starts.
                    while (m_recoveryBackgroundWorker.IsBusy)
                    {
                        Application.DoEvents();
                    }

                    // An ERROR handled while pumping has already cleaned up the API.
                    if (stage == RecoveryState.ERROR)
                    {
                        break;
                    }

                    Trace.WriteLine(@"Start recovery firmware file: " + step.Target.ToString());

                    m_recoveryBackgroundWorker.RunWorkerAsync(step);
                }
                break;
            case RecoveryState.ERROR:
                m_spiDfu.CloseDevice();
                m_spiDfu.Cleanup();
                this.fileLabel.Text = @"Please reconnect the device and try again.";
                this.warningImage.Visible = false;
                MessageBox.Show(@"The recovery could not be completed.", Resources.ApplicationTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                m_mainForm.SetControlsEnabled(true);
                m_restoreSuccess = true;
                break;
            default:
                break;
        }
    }

    private void UpdateProgress(SitelHidFwuWrapper.Status status, int progress_percent)
    {
        // Reports from another thread are rerun on the UI thread through a synchronous Invoke, so
        // the reporting thread waits until this handler has finished.
        if (m_mainForm.InvokeRequired)
        {
            m_mainForm.Invoke(new SitelHidFwuWrapper.SitelHidFwUpdateApi.ProgressHandler(UpdateProgress), status, progress_percent);
            return;
        }

        // ERROR is final, so a late report changes nothing.
        if (stage == RecoveryState.ERROR)
        {
            return;
        }

        Trace.WriteLine(string.Format(@"UpdateProgress: {0} {1}%", status.ToString(), progress_percent));

        string text = null;

        // Each phase sets its label only when the phase changes; repeated reports of the same
        // phase only move the bar.
        switch (status)
        {
            case SitelHidFwuWrapper.Status.CHECKING:
                if (stage != RecoveryState.CHECKING)
                {
                    text = ProgressMessages.Preparing;
                    stage = RecoveryState.CHECKING;
                }
                if (progress_percent == 100)
                {
                    // 100% in the CHECKING or VERIFYING phase ends the current image. The end is
                    // queued, so this handler returns and the worker waiting in Invoke can finish.
                    m_mainForm.BeginInvoke(new Action<RecoveryState>(UpdateProgress), RecoveryState.COMPLETED);
                }
                break;
            case SitelHidFwuWrapper.Status.ERASING:
                if (stage != RecoveryState.ERASING)
                {
                    text = ProgressMessages.Erasing;
                    stage = RecoveryState.ERASING;
                }
                break;
            case SitelHidFwuWrapper.Status.WRITING:
                if (stage != RecoveryState.WRITING)
                {
                    text = ProgressMessages.Writing;
                    stage = RecoveryState.WRITING;
                }
                break;
            case SitelHidFwuWrapper.Status.VERIFYING:
                if (stage != RecoveryState.VERIFYING)
                {
                    text = ProgressMessages.Verifying;
                    stage = RecoveryState.VERIFYING;
                }
                if (progress_percent == 100)
                {
                    m_mainForm.BeginInvoke(new Action<RecoveryState>(UpdateProgress), RecoveryState.COMPLETED);
                }
                break;
            case SitelHidFwuWrapper.Status.COMPLETED:
                text = status.ToString();
                // A COMPLETED status is handled synchronously: the API is closed and the stored
                // recovery settings are cleared before the bar line below runs.
                UpdateProgress(RecoveryState.REBOOTED);
                break;
            case SitelHidFwuWrapper.Status.FILE_ERR:
            case SitelHidFwuWrapper.Status.BUFFER_ERR:
            case SitelHidFwuWrapper.Status.BUS_ERR:
            case SitelHidFwuWrapper.Status.FLASH_ACCESS_ERR:
            case SitelHidFwuWrapper.Status.PARSE_ERR:
            // EXECUTING is grouped with the error statuses and ends the run.
            case SitelHidFwuWrapper.Status.EXECUTING:
                text = status.ToString();
                UpdateProgress(RecoveryState.ERROR);
                break;
            // These three statuses leave stage and text unchanged; only the bar moves.
            case SitelHidFwuWrapper.Status.RESTART:
                break;
            case SitelHidFwuWrapper.Status.OPENING:
                break;
            case SitelHidFwuWrapper.Status.CONNECTIVITY_CONN:
                break;
            default:
                text = status.ToString();
                UpdateProgress(RecoveryState.ERROR);
                break;
        }

        if (text != null)
        {
            statusLabel.Text = text;
        }

        // This runs even when this same call just set ERROR, because the ERROR check is made only
        // on entry.
        progressBar1.Value = progress_percent;
    }

    private void OnAbortTimerTick()
    {
        MethodInvoker method = null;
        Trace.WriteLine(string.Format(@"UpdaterForm.OnAbortTimerTick: {0}", stage));
        // These stages count as active work. COMPLETED counts only while steps remain, so the
        // disconnect after the final BootNormal, and any disconnect after REBOOTED or ERROR, is
        // ignored.
        if ((stage == RecoveryState.START) ||
             (stage == RecoveryState.CHECKING) ||
             (stage == RecoveryState.ERASING) ||
             (stage == RecoveryState.WRITING) ||
             (stage == RecoveryState.VERIFYING) ||
             ((stage == RecoveryState.COMPLETED) && (m_recoveryFiles.Count > 0)))
        {
            // Both are synchronous Invokes on the UI thread: ReleaseMainForm runs first, then
            // ERROR closes the API and shows the failure message.
            m_mainForm.Invoke(method ?? (method = new MethodInvoker(ReleaseMainForm)));
            m_mainForm.Invoke(new MethodInvoker(delegate { UpdateProgress(RecoveryState.ERROR); }));
        }
    }
}
