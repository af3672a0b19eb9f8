/*
 * Runs a firmware update over the HID update API for the images whose manifests exist: device,
 * BR/EDR adapter, host and BLE adapter. StartUpdate queues them on a stack and starts the first in
 * a background worker. Progress reports are marshalled to the UI thread by UpdateProgress(Status),
 * which maps each phase to an UpdateState in the shared stage field. UpdateProgress(UpdateState)
 * then starts the next image, boots the device normally after the last one, or closes the API on
 * REBOOTED or ERROR. A device-absent callback turns a disconnect mid-update into ERROR, and ERROR
 * is never left.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

using SitelHidFwuWrapper;

public sealed partial class SitelUpdateForm3 : Form, IDeviceView
{
    public void StartUpdate()
    {
        m_mainForm.SetNavigationEnabled(false);
        m_mainForm.SetControlsEnabled(false);
        progressBar1.Value = 0;
        progressBar2.Value = 0;
        // Clearing the stack and resetting stage means a repeated call does not carry steps or
        // state over from an earlier run.
        m_recoveryFiles.Clear();
        stage = UpdateState.START;

        m_spiDfu = m_mainForm.CreateSitelUpdateApi();
        // Both handlers are attached before the worker starts, so no early report or disconnect is
        // missed.
        m_spiDfu.SetProgressHandler(UpdateProgress);
        m_spiDfu.SetDeviceAbsentHandler(OnAbortTimerTick);

        DeviceFirmwareInfo info = m_mainForm.GetFirmwareInfo();

        if (info.IsAdapterBleManifestExist())
        {
            m_recoveryFiles.Push(new UpdateStep(SitelHidFwuWrapper.Target.BLE_ADAPTER_APPLICATION, info.GetAdapterBleManifestFilepath(), @"Adapter BLE"));
        }

        if (info.IsHostManifestExist())
        {
            m_recoveryFiles.Push(new UpdateStep(SitelHidFwuWrapper.Target.HOST_APPLICATION, info.GetHostManifestFilepath(), @"Host"));
        }

        if (info.IsAdapterBreManifestExist())
        {
            m_recoveryFiles.Push(new UpdateStep(SitelHidFwuWrapper.Target.BRE_ADAPTER_APPLICATION, info.GetAdapterBreManifestFilepath(), @"Adapter BR/EDR"));
        }

        if (info.IsDeviceManifestExist())
        {
            m_recoveryFiles.Push(new UpdateStep(SitelHidFwuWrapper.Target.DEVICE_APPLICATION, info.GetDeviceManifestFilepath(), @"Device"));
        }

        m_totalRecoveryFiles = m_recoveryFiles.Count;
        if (m_totalRecoveryFiles == 0)
        {
            // With no manifests the method enables navigation and controls again and returns.
            m_mainForm.SetNavigationEnabled(true);
            m_mainForm.SetControlsEnabled(true);
            return;
        }

        // Pops come in reverse push order. With all four manifests present the images run Device,
        // Adapter BR/EDR, Host, Adapter BLE.
        UpdateStep step = m_recoveryFiles.Pop();

        fileLabel.Text = step.Label;
        // The overall bar shows 5 until the first COMPLETED replaces it with a value computed from
        // the counts.
        progressBar2.Value = 5;
        m_restoreSuccess = false;

        // The recovery file name and product ID are kept in settings from here until REBOOTED
        // clears them.
        if (m_mainForm.GetRecoveryFilename() != null)
        {
            FenteVel.Properties.Settings.Default.RecoveryFirmwareFilename = m_mainForm.GetRecoveryFilename();
            FenteVel.Properties.Settings.Default.RecoveryProductId = m_mainForm.GetHeadsetProdId();
            FenteVel.Properties.Settings.Default.Save();
        }

        Trace.WriteLine(@"Start recovery firmware file: " + step.Target.ToString());

        m_recoveryBackgroundWorker.RunWorkerAsync(step);
    }

    private void UpdateProgress(UpdateState stageValue)
    {
        if (stage == UpdateState.ERROR) // If in ERROR don't try to update state on error
        {
            return;
        }

        stage = stageValue;

        switch (stage)
        {
            case UpdateState.START:
                // noop
                break;
            case UpdateState.REBOOTED:
                m_spiDfu.CloseDevice();
                // Closing the device and cleaning up the API here ends the session; a later run
                // creates a new API object in StartUpdate.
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
            case UpdateState.COMPLETED:
                this.progressBar1.Value = 100;
                // With all four images, COMPLETED arrives with 3, 2, 1 and 0 still stacked, giving
                // 25, 50, 75 and 100.
                this.progressBar2.Value = 100 * (m_totalRecoveryFiles - m_recoveryFiles.Count) / m_totalRecoveryFiles;

                if (m_recoveryFiles.Count == 0)
                {
                    this.statusLabel.Text = ProgressMessages.Reboot;
                    this.progressBar1.Value = 100;
                    this.progressBar2.Value = 100;
                    m_restoreSuccess = true;
                    // The UI thread sleeps one second before BootNormal, and no messages are
                    // processed meanwhile.
                    Thread.Sleep(1000);
                    m_spiDfu.BootNormal();
                }
                else
                {
                    // Resets the system idle timer so the machine does not sleep before the next
                    // image.
                    NativeMethods.SetThreadExecutionState(NativeMethods.ES_SYSTEM_REQUIRED);

                    this.progressBar1.Value = 0;
                    UpdateStep step = m_recoveryFiles.Pop();
                    this.fileLabel.Text = step.Label;

                    Thread.Sleep(1000);

                    // A busy worker would make RunWorkerAsync throw InvalidOperationException, so
                    // messages are pumped until the current run has ended.
                    while (m_recoveryBackgroundWorker.IsBusy)
                    {
                        Application.DoEvents();
                    }

                    // An ERROR handled while pumping has already cleaned up the API.
                    if (stage == UpdateState.ERROR)
                    {
                        break;
                    }

                    Trace.WriteLine(@"Start recovery firmware file: " + step.Target.ToString());

                    m_recoveryBackgroundWorker.RunWorkerAsync(step);
                }
                break;
            case UpdateState.ERROR:
                m_spiDfu.CloseDevice();
                m_spiDfu.Cleanup();
                this.fileLabel.Text = @"Please reconnect the device and try again.";
                this.warningImage.Visible = false;
                // Every failure path shows the same generic message; the failing status was logged
                // and placed in the label by the caller.
                MessageBox.Show(ProgressMessages.SomethingWentWrong, Resources.ApplicationTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                m_mainForm.SetControlsEnabled(true);
                m_restoreSuccess = true;
                break;
            default:
                break;
        }
    }

    private void UpdateProgress(SitelHidFwuWrapper.Status status, int progress_percent)
    {
        if (m_mainForm.InvokeRequired)
        {
            // A report from a worker thread is rerun here synchronously; that thread waits in
            // Invoke until the UI-thread call returns.
            m_mainForm.Invoke(new SitelHidFwuWrapper.SitelHidFwUpdateApi.ProgressHandler(UpdateProgress), status, progress_percent);
            return;
        }

        // ERROR is final, so a late report changes nothing.
        if (stage == UpdateState.ERROR)
        {
            return;
        }

        Trace.WriteLine(string.Format(@"UpdateProgress: {0} {1}%", status.ToString(), progress_percent));

        string text = null;

        // Phase labels change only on a change of phase, so repeated percentages within one phase
        // update the bar alone.
        switch (status)
        {
            case SitelHidFwuWrapper.Status.CHECKING:
                if (stage != UpdateState.CHECKING)
                {
                    text = ProgressMessages.Preparing;
                    stage = UpdateState.CHECKING;
                }
                if (progress_percent == 100)
                {
                    // The CHECKING and VERIFYING phases report 100% as the end of a step, and that
                    // moves on to the next file or to the final reboot. The move is queued, so this
                    // handler returns and the worker waiting in Invoke can finish.
                    m_mainForm.BeginInvoke(new Action<UpdateState>(UpdateProgress), UpdateState.COMPLETED);
                }
                break;
            case SitelHidFwuWrapper.Status.ERASING:
                if (stage != UpdateState.ERASING)
                {
                    text = ProgressMessages.Erasing;
                    stage = UpdateState.ERASING;
                }
                break;
            case SitelHidFwuWrapper.Status.WRITING:
                if (stage != UpdateState.WRITING)
                {
                    text = ProgressMessages.Writing;
                    stage = UpdateState.WRITING;
                }
                break;
            case SitelHidFwuWrapper.Status.VERIFYING:
                if (stage != UpdateState.VERIFYING)
                {
                    text = ProgressMessages.Verifying;
                    stage = UpdateState.VERIFYING;
                }
                if (progress_percent == 100)
                {
                    m_mainForm.BeginInvoke(new Action<UpdateState>(UpdateProgress), UpdateState.COMPLETED);
                }
                break;
            case SitelHidFwuWrapper.Status.COMPLETED:
                text = status.ToString();
                // The REBOOTED cleanup runs inside this call, before the status text and bar are
                // set below.
                UpdateProgress(UpdateState.REBOOTED);
                break;
            case SitelHidFwuWrapper.Status.FILE_ERR:
            case SitelHidFwuWrapper.Status.BUFFER_ERR:
            case SitelHidFwuWrapper.Status.BUS_ERR:
            case SitelHidFwuWrapper.Status.FLASH_ACCESS_ERR:
            case SitelHidFwuWrapper.Status.PARSE_ERR:
            // EXECUTING counts as an error here, along with the listed error statuses.
            case SitelHidFwuWrapper.Status.EXECUTING:
                text = status.ToString();
                UpdateProgress(UpdateState.ERROR);
                break;
            // RESTART, OPENING and CONNECTIVITY_CONN keep the current stage and text; only the bar
            // is updated.
            case SitelHidFwuWrapper.Status.RESTART:
                break;
            case SitelHidFwuWrapper.Status.OPENING:
                break;
            case SitelHidFwuWrapper.Status.CONNECTIVITY_CONN:
                break;
            default:
                text = status.ToString();
                UpdateProgress(UpdateState.ERROR);
                break;
        }

        if (text != null)
        {
            statusLabel.Text = text;
        }

        // The bar value is set even when this report ends in an error, so the percentage must stay
        // within 0 to 100 or the assignment throws.
        progressBar1.Value = progress_percent;
    }

    private void OnAbortTimerTick()
    {
        MethodInvoker method = null;
        Trace.WriteLine(string.Format(@"UpdaterForm.OnAbortTimerTick: {0}", stage));
        // START and the four active phases count as in progress. A disconnect in any other stage,
        // such as after REBOOTED or ERROR, is only logged.
        if ((stage == UpdateState.START) ||
             (stage == UpdateState.CHECKING) ||
             (stage == UpdateState.ERASING) ||
             (stage == UpdateState.WRITING) ||
             (stage == UpdateState.VERIFYING) ||
             ((stage == UpdateState.COMPLETED) && (m_recoveryFiles.Count > 0))) // First file done OK
        {
            // ReleaseMainForm runs on the UI thread first, then ERROR closes the API and shows the
            // failure message; both Invokes wait for completion.
            m_mainForm.Invoke(method ?? (method = new MethodInvoker(ReleaseMainForm)));
            m_mainForm.Invoke(new MethodInvoker(delegate { UpdateProgress(UpdateState.ERROR); }));
        }
    }
}
