/*
 * Drives the DFU engine side of a firmware update as a small state machine held in m_Mode and
 * steered by m_GnrdUpdateLogic. Engine progress reports arrive in HandleOperationUpdate, which
 * only changes the status label and progress bar. Completion reports arrive in
 * HandleOperationDone, which moves m_Mode forward and starts the next engine operation. The usual
 * order is UPDATE_BLUECORE, UPDATE_BLUECORE_DOWNLOAD, UPDATE_BLUECORE_MANIFEST, then
 * START_AND_ADD_HISTORIC, but a headset update with no DFU image skips the download step. A
 * non-success result, or a failed start of the next operation, ends in ProceedToFailed.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using DfuEngineWrapper;
using GNLibrary.Utils;
using FenteVel.Properties;

public sealed partial class DfuUpdateForm : Form, IUpdateForm
{
    /// <summary>
    /// Log the operation and reset the progress bar
    /// </summary>
    /// <param name="state">
    ///   Current tool state
    /// </param>
    /// <param name="result">
    ///   Result code
    /// </param>
    /// <param name="operation">
    ///   Current operation
    /// </param>
    private void ResetOperationProgress(DfuEngineWrapper.DfuState state, DfuEngineWrapper.DfuResultCode result, DfuEngineWrapper.DfuOperation operation)
    {
        System.Diagnostics.Trace.WriteLine(string.Format("HandleOperationDone ({0}, {1}, {2})", state, result, operation));
        progressBar1.Value = 0;
        // Switches back from the Marquee style that HandleOperationUpdate sets during
        // ExtAddHistoric, so the zero value shows as an empty, still bar.
        progressBar1.Style = ProgressBarStyle.Blocks;
    }

    /// <summary>
    /// Intermediate status update callback.
    /// </summary>
    /// <param name="state">
    ///   Current tool state
    /// </param>
    /// <param name="result">
    ///   Result code
    /// </param>
    /// <param name="operation">
    ///   Current operation
    /// </param>
    /// <param name="blockIndex">
    ///   Number of blocks sent so far.
    /// </param>
    /// <param name="noBlocks">
    ///   Total number of blocks to send.
    /// </param>
    /// <param name="percent">Estimated progess</param>
    private void HandleOperationUpdate(DfuEngineWrapper.DfuState state, DfuEngineWrapper.DfuResultCode result,
                                       DfuEngineWrapper.DfuOperation operation, int blockIndex, int noBlocks, int percent)
    {
        System.Diagnostics.Trace.WriteLine(string.Format("HandleOperationUpdate ({0}, {1}, {2}, {3}%)", state, result, operation, percent));

        // ExtAddHistoric reports no block counts, so the bar is filled and set to Marquee to show
        // activity of unknown length.
        if (operation == DfuEngineWrapper.DfuOperation.ExtAddHistoric)
        {
            toolStripStatusLabel1.Text = Messages.CompletingUpdate();
            progressBar1.Value = progressBar1.Maximum;
            progressBar1.Style = ProgressBarStyle.Marquee;
        }
        else if (operation == DfuEngineWrapper.DfuOperation.Download && m_Mode == DfuMode.UPDATE_BLUECORE_DOWNLOAD
                 && noBlocks != 0)
        {
            // Only downloads in UPDATE_BLUECORE_DOWNLOAD mode report blocks, and the noBlocks != 0
            // test keeps the division below from dividing by zero.
            toolStripStatusLabel1.Text = string.Format(Messages.UpdatingBlocks(), blockIndex, noBlocks);
            // Integer percentage with the multiply done first to keep precision: block 37 of 150
            // gives 3700 / 150 = 24.
            progressBar1.Value = 100*blockIndex/noBlocks;
        }
    }

    /// <summary>
    ///   Final status callback.
    /// </summary>
    /// <param name="state">
    ///   Current tool state
    /// </param>
    /// <param name="returnCode">
    ///   Result code
    /// </param>
    /// <param name="operation">
    ///   Current operation
    /// </param>
    private void HandleOperationDone(DfuEngineWrapper.DfuState state, DfuEngineWrapper.DfuResultCode returnCode,
                                     DfuEngineWrapper.DfuOperation operation)
    {
        System.Diagnostics.Trace.WriteLine(string.Format("HandleOperationDone {0} {1} {2}", state, returnCode, operation));

        // The bar is shown full in Blocks style whenever an operation ends, whether it succeeded
        // or not.
        progressBar1.Style = ProgressBarStyle.Blocks;
        progressBar1.Value = progressBar1.Maximum;

        if (returnCode == DfuEngineWrapper.DfuResultCode.Success)
        {
            // Each success moves m_Mode one step before starting the next engine operation, so
            // that operation's completion is handled by the following case.
            switch (m_Mode)
            {
                case DfuMode.UPDATE_BLUECORE:
                    // The mode is set before StartDownload so that the download's completion is
                    // handled by the UPDATE_BLUECORE_DOWNLOAD case.
                    m_Mode = DfuMode.UPDATE_BLUECORE_DOWNLOAD;
                    toolStripStatusLabel1.Text = Messages.Erasing();

                    String path;
                    // The base firmware is always downloaded, while the headset is downloaded only
                    // when the model file supplies a DFU firmware filename.
                    if (m_GnrdUpdateLogic == GnrdUpdateLogic.UPDATING_BASE_BLUECORE)
                    {
                            path = _modelFile.GetBlueCoreFirmwareFilename();
                            if (!_mainForm.DfuEngine().StartDownload(path))
                            {
                                ProceedToFailed(Resources.starting_update_of_firmware_failed);
                            }
                    }
                    else if (m_GnrdUpdateLogic == GnrdUpdateLogic.UPDATING_HEADSET)
                    {
                        path = _modelFile.GetDfuFirmwareFilename();
                        if (path != null)
                        {
                            if (!_mainForm.DfuEngine().StartDownload(path))
                            {
                                ProceedToFailed(Resources.starting_update_of_firmware_failed);
                            }
                        }
                        else
                        {
                            // With no headset image, the download step is skipped. The mode is set
                            // before StartManifest so that the manifest's completion is handled by
                            // the UPDATE_BLUECORE_MANIFEST case.
                            m_Mode = DfuMode.UPDATE_BLUECORE_MANIFEST;

                            if (!_mainForm.DfuEngine().StartManifest())
                            {
                                ProceedToFailed(Resources.starting_update_of_headset_firmware_failed);
                            }
                        }
                    }
                    else
                    {
                        // Any other update logic is treated as an internal error, and no engine
                        // operation is started.
                        ProceedToFailed(Resources.internal_error__see_log_for_details_);
                    }
                    break;
                case DfuMode.UPDATE_BLUECORE_DOWNLOAD:
                    m_Mode = DfuMode.UPDATE_BLUECORE_MANIFEST;
                    toolStripStatusLabel1.Text = Messages.ActivatingFirmware();

                    // Both known update logics start the manifest the same way and use the same
                    // failure text.
                    switch (m_GnrdUpdateLogic)
                    {
                        case GnrdUpdateLogic.UPDATING_BASE_BLUECORE:
                            if (!_mainForm.DfuEngine().StartManifest())
                            {
                                ProceedToFailed(Resources.starting_update_of_headset_firmware_failed);
                            }
                            break;
                        case GnrdUpdateLogic.UPDATING_HEADSET:
                            if (!_mainForm.DfuEngine().StartManifest())
                            {
                                ProceedToFailed(Resources.starting_update_of_headset_firmware_failed);
                            }
                            break;
                        default:
                            ProceedToFailed(Resources.unexpected_gnrd_update_logic);
                            break;
                    }
                    break;
                case DfuMode.UPDATE_BLUECORE_MANIFEST:
                    // START_AND_ADD_HISTORIC has no case in this switch, so a later success in
                    // that mode changes nothing here.
                    m_Mode = DfuMode.START_AND_ADD_HISTORIC;
                    toolStripStatusLabel1.Text = Messages.FinalizingUpdate();
                    if (m_GnrdUpdateLogic == GnrdUpdateLogic.UPDATING_HEADSET)
                    {
                        // For the headset, the next step is driven by _restartTimer instead of
                        // ProceedToNext, and _headsetUpdated records that the headset image was
                        // applied.
                        _headsetUpdated = true;
                        _restartTimer.Start();
                    }
                    else
                    {
                        ProceedToNext();
                    }
                    break;
            }
        }
        else
        {
            // A non-success result in any mode aborts the sequence with one generic message.
            ProceedToFailed(Messages.UnexpectedErrorInUpdateProcess());
        }
    }
}
