/*
 * Drives two DFU engines from the UI. Engine callbacks may arrive off the UI thread and are
 * marshalled onto the main form with Invoke before they touch controls. OnDfuTaskCompleted is a
 * state machine over the stage field: each successful completion advances one stage and starts the
 * next asynchronous engine call, and that call's completion re-enters the method. A failed result
 * at any stage aborts the update. UpdateStProgress maps the other engine's status reports to
 * status text and the bar, and ExitToDfuMode resets a headset and clears the stored recovery
 * settings.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

using DfuEngineWrapper;
using StDfuWrapper;

using GNDeviceManager;

public sealed partial class DfuUpdateForm : Form, IDeviceView
{
    private void UpdateDfuProgress(DfuEngineWrapper.DfuState state, DfuEngineWrapper.DfuResultCode resultCode, DfuEngineWrapper.DfuOperation operation)
    {
        Trace.WriteLine(string.Format(@"UpdateDfuProgress: {0}, {1}, {2}", state, resultCode, operation));
        // Invoke blocks the engine's thread until RefreshDfuProgress has run on the UI thread; the
        // three arguments are only logged.
        m_mainForm.Invoke(new MethodInvoker(RefreshDfuProgress));
    }

    private void DoDfuProgress(DfuEngineWrapper.DfuState state, DfuEngineWrapper.DfuResultCode resultCode, DfuEngineWrapper.DfuOperation operation, int ticks, int totalTicks, int progressPercent)
    {
        Trace.WriteLine(string.Format(@"DoDfuProgress: {0}, {1}, {2}, {3}%", state, resultCode, operation, progressPercent));
        m_mainForm.Invoke(new MethodInvoker(delegate
        {
            this.progressBar.Style = ProgressBarStyle.Continuous;
            // Maximum is set before Value because Value must stay within Minimum..Maximum. With an
            // old Maximum of 40 and a report of 50 out of 80 ticks, setting Value first would
            // throw.
            this.progressBar.Maximum = totalTicks;
            this.progressBar.Value = ticks;
        }
            ));
    }

    private void OnDfuTaskCompleted(DfuEngineWrapper.DfuState state, DfuEngineWrapper.DfuResultCode resultCode, DfuEngineWrapper.DfuOperation operation)
    {
        // From an engine thread the method queues itself on the UI thread with the same arguments
        // and returns; the marshalled call does the work.
        if (m_mainForm.InvokeRequired)
        {
            m_mainForm.Invoke(new DfuEngineWrapper.DfuApi.CompletedDelegate(OnDfuTaskCompleted), new object[] { state, resultCode, operation });
            return;
        }

        Trace.WriteLine(string.Format(@"UpdaterForm.OnDfuTaskCompleted: {0}, {1}, {2}", state, resultCode, operation));
        this.progressBar.Style = ProgressBarStyle.Blocks;
        // The bar is filled on every completion, success or failure, before the result is
        // examined.
        this.progressBar.Value = this.progressBar.Maximum;

        // Any result other than OK aborts, whichever stage was running.
        if (resultCode == DfuEngineWrapper.DfuResultCode.DFU_RESULT_OK)
        {
            // Stages advance CHECK_DFU_DEVICE, OPEN_DFU_DEVICE, WRITE_MANIFEST,
            // FINISHED_WITHOUT_ERROR. The new stage is stored before the next engine call, so that
            // call's completion is read against it. A completion in any other stage falls to
            // default and changes nothing.
            switch (stage)
            {
                default:
                    break;
                case DfuStage.CHECK_DFU_DEVICE:
                    stage = DfuStage.OPEN_DFU_DEVICE;
                    statusLabel.Text = Resources.Opening;

                    #region DFU Node
                    switch (updateTarget)
                    {
                        case DfuImageKind.UPDATING_BASE_BLUECORE:
                            string DfuFilePath = fileContext.GetBaseDfuFilepath();
                            {
                                if (!m_mainForm.GetDfuApi().StartDownload(DfuFilePath))
                                {
                                    AbortUpdater(@"Failed to start download");
                                }
                            }
                            break;
                        case DfuImageKind.UPDATING_HEADSET:
                            DfuFilePath = fileContext.GetHeadsetDfuFilepath();

                            // A headset with no DFU file skips the download: the stage jumps to
                            // WRITE_MANIFEST, so the manifest's completion finishes the update at
                            // the next call.
                            if (DfuFilePath != null)
                            {
                                {
                                    if (!m_mainForm.GetDfuApi().StartDownload(DfuFilePath))
                                    {
                                        AbortUpdater(@"Failed to start download");
                                    }
                                }
                            }
                            else
                            {
                                stage = DfuStage.WRITE_MANIFEST;
                                {
                                    if (!m_mainForm.GetDfuApi().StartManifest())
                                    {
                                        AbortUpdater(@"Failed to start manifest");
                                    }
                                }
                            }
                            break;
                        default:
                            // Only base and headset targets are handled; any other target aborts
                            // here, and also at the following stage.
                            AbortUpdater(@"Bad usagetag progress");
                            break;
                    }
                    #endregion
                    break;
                case DfuStage.OPEN_DFU_DEVICE:
                    stage = DfuStage.WRITE_MANIFEST;
                    statusLabel.Text = Resources.Writing;
                    switch (updateTarget)
                    {
                        case DfuImageKind.UPDATING_BASE_BLUECORE:
                            {
                                if (!m_mainForm.GetDfuApi().StartManifest())
                                {
                                    AbortUpdater(@"Failed to start manifest");
                                }
                            }
                            break;
                        case DfuImageKind.UPDATING_HEADSET:
                            {
                                if (!m_mainForm.GetDfuApi().StartManifest())
                                {
                                    AbortUpdater(@"Failed to start manifest");
                                }
                            }
                            break;
                        default:
                            AbortUpdater(@"Bad usagetag progress");
                            break;
                    }
                    break;
                case DfuStage.WRITE_MANIFEST:
                    stage = DfuStage.FINISHED_WITHOUT_ERROR;
                    statusLabel.Text = Resources.WritingState;
                    // The headset finishes later through the reboot timer, with m_rebootPending
                    // set. Every other target finishes at once through ProcessFinish.
                    if (updateTarget == DfuImageKind.UPDATING_HEADSET)
                    {
                        m_rebootPending = true;
                        rebootTimer.Start();
                    }
                    else
                    {
                        this.ProcessFinish();
                    }
                    break;
            }
        }
        else
        {
            AbortUpdater(Resources.DfuFailed);
        }
    }

    private void UpdateStProgress(StDfuWrapper.Status status, int progress_percent, uint blocksCount)
    {
        // Same marshalling as OnDfuTaskCompleted: the call is repeated on the UI thread with the
        // same three arguments.
        if (m_mainForm.InvokeRequired)
        {
            m_mainForm.Invoke(new StDfuWrapper.StDfuApi.ProgressHandler(UpdateStProgress), new object[] { status, progress_percent, blocksCount });
            return;
        }

        Trace.WriteLine(string.Format(@"UpdateStProgress: {0}, {1}%", status, progress_percent));

        // Status text and the bar follow each report. Terminal statuses, success included, all end
        // through AbortUpdater, each with its own message text.
        switch (status)
        {
            case StDfuWrapper.Status.DFUWRAPPER_INITIALISE:
                statusLabel.Text = ProgressMessages.Erasing;
                progressBar.Value = progress_percent;
                break;
            case StDfuWrapper.Status.DFUWRAPPER_EXECCMD:
                statusLabel.Text = ProgressMessages.ExitDFUMode;
                progressBar.Value = progress_percent;
                break;
            case StDfuWrapper.Status.DFUWRAPPER_DFUDOWNLOAD:
                statusLabel.Text = ProgressMessages.EraseBeforeWrite;
                progressBar.Value = progress_percent;
                this.ProcessFinish();
                break;

            case StDfuWrapper.Status.DFUWRAPPER_FINISHED_SUCCESSFULLY:
                {
                    AbortUpdater(" success");
                    break;
                }

            case StDfuWrapper.Status.DFUWRAPPER_ERROR_BADFILENAME:
                {
                    AbortUpdater(" bad DFU filename");
                    break;
                }
            case StDfuWrapper.Status.DFUWRAPPER_ERROR_INVALIDDFUFILE:
                {
                    Trace.WriteLine(@"Blocks count: " + blocksCount);
                    AbortUpdater(" invalid DFU file");
                    break;
                }
            // Statuses not listed are handled like an invalid file, with the block count logged
            // first.
            default:
                {
                    Trace.WriteLine(@"Blocks count: " + blocksCount);
                    AbortUpdater(" invalid DFU file");
                    break;
                }
        }
    }

    private void ExitToDfuMode(GNDeviceManager.Device device)
    {
        try
        {
            Trace.WriteLine(@"ExitToDfuMode");
            device.SendCommand(HeadsetCommands.KALIMBA_COMMEND_APPLICATION_RESET);
            m_mainForm.SetControlsEnabled(true);
            m_deviceReset = true;
            statusLabel.Text = ProgressMessages.Reboot;
            warningImage.Visible = false;

            // The stored recovery file name and product ID are cleared only after SendCommand
            // returns. If it throws, the catch aborts and the stored values stay.
            FenteVel.Properties.Settings.Default.RecoveryFirmwareFilename = string.Empty;
            FenteVel.Properties.Settings.Default.RecoveryProductId = 0;
            FenteVel.Properties.Settings.Default.Save();
        }
        catch (Exception ex)
        {
            // Any exception type lands here, not only I/O errors; its message is logged and the
            // update aborted.
            Trace.WriteLine(@"IOException source: " + ex.Message);
            AbortUpdater(@"Device error");
        }
    }
}
