/*
 * Reads the connected device's versions into a DeviceProfile, checks chosen firmware files, polls
 * for the device, and runs two update paths: one through the DFU engine and one through the
 * SitelHidFwUpdateApi. It also holds a ZIP extraction helper. Each page reaches the device through
 * the shared wizard object, which hands out the device, the engines, the chosen file name and the
 * product ID that selects per-product branches. Long device work runs through callbacks and
 * timers, and each handler advances a step or stage field before starting the next operation.
 * Defining TRACE keeps every Trace.WriteLine call here compiled in.
 */
#define TRACE

public sealed partial class DeviceStatusForm : System.Windows.Forms.Form, IUpdateForm {
    /// <summary>
    /// Rebuilds the page from the connected device on each call. It resets the version fields,
    /// reads the aux and secondary versions, decides whether the remote section is shown, maps
    /// versions into profile slots by product ID, and optionally reloads the chosen file. It then
    /// starts versionPollTimer when some version could not be read yet. Every path that opened the
    /// device calls wizard.ReleaseDevice before leaving.
    /// </summary>
    public void RefreshDeviceState() {
        // Clearing these first means values from an earlier visit never survive a failed read;
        // each read below fills them only on success.
        wizard.SetAuxVersion(null);
        secondaryVersion = null;
        versionsPending = false;
        remoteStatus = 0;
        // Navigation and the ready label follow the current file flag until the device has been
        // read; the success path below may turn them on again after reloading the file.
        wizard.EnableNext(firmwareFileValid);
        updateReadyLabel.Visible = firmwareFileValid;
        fileDetailsPanel.Visible = firmwareFileValid;
        // When an earlier load removed noFileLabel, the panel is emptied and both children are
        // added back, so it looks as it did before any load.
        if (!filePanel.Controls.Contains(noFileLabel)) {
            filePanel.Controls.Clear();
            filePanel.Controls.Add(noFileLabel);
            filePanel.Controls.Add(fileDetailsPanel);
        }
        // Without a valid, named file the profile and both remote lists start empty; with one, the
        // existing profile is kept and its version slots are overwritten below.
        if (!firmwareFileValid || string.IsNullOrEmpty(fileNameTextBox.Text)) {
            profile = new DeviceProfile();
            remoteVersionsList.Items.Clear();
            remoteComponentsList.Items.Clear();
        }
        // Sets the wait cursor and pumps messages so the cursor is painted before the blocking
        // device calls below.
        System.Windows.Forms.Application.UseWaitCursor = true;
        System.Windows.Forms.Application.DoEvents();
        GNDeviceManager.Device device = wizard.OpenGnDevice();
        // With no device there is nothing to release, and the user is sent back to the wizard's
        // start page.
        if (device == null) {
            System.Windows.Forms.MessageBox.Show(Messages.DeviceNotFound(), Messages.ErrorCaption(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            wizard.ReturnToStart();
            return;
        }
        // Two catch levels: the outer one covers a failed parameter read and clears the aux
        // version, and the inner one covers text that System.Version cannot parse, which is only
        // traced and leaves the value null from the reset above.
        try {
            string auxVersionText = device.GetStringParameter(StringLookup.Get(1748033246));
            try {
                wizard.SetAuxVersion(new System.Version(auxVersionText));
            } catch (System.Exception ex) {
                System.Diagnostics.Trace.WriteLine(ex.Message);
            }
        } catch (System.Exception) {
            wizard.SetAuxVersion(null);
        }
        // The secondary version is read only when the device reports the parameter; otherwise it
        // stays null, which the product branches below treat differently.
        if (device.IsParameterSupported(StringLookup.Get(1748031911))) {
            try {
                string secondaryVersionText = device.GetStringParameter(StringLookup.Get(1748031911));
                try {
                    secondaryVersion = new System.Version(secondaryVersionText);
                } catch (System.Exception ex) {
                    System.Diagnostics.Trace.WriteLine(ex.Message);
                }
            } catch (System.Exception) {
                secondaryVersion = null;
            }
        }
        // Records whether a USB device with vendor 2830 and product 4098 is attached; while it is,
        // the remote section stays hidden and remote values are not read.
        if (wizard.GetDeviceManager().IsUsbDevicePresent(2830, 4098)) {
            dfuDevicePresent = true;
        } else {
            dfuDevicePresent = false;
        }
        // The eight remote controls are shown or hidden together, keyed on the same test that
        // later decides whether remote values are read.
        if (!dfuDevicePresent && device.IsParameterSupported(StringLookup.Get(1748031998))) {
            remoteIdValueLabel.Visible = true;
            remoteIdLabel.Visible = true;
            remoteStatusLabel.Visible = true;
            remoteStatusValueLabel.Visible = true;
            remoteVersionsLabel.Visible = true;
            remoteVersionsList.Visible = true;
            remoteComponentsLabel.Visible = true;
            remoteComponentsList.Visible = true;
        } else {
            remoteIdValueLabel.Visible = false;
            remoteIdLabel.Visible = false;
            remoteStatusLabel.Visible = false;
            remoteStatusValueLabel.Visible = false;
            remoteVersionsLabel.Visible = false;
            remoteVersionsList.Visible = false;
            remoteComponentsLabel.Visible = false;
            remoteComponentsList.Visible = false;
        }
        try {
            // A firmware version string that System.Version cannot parse throws inside the product
            // branches below, lands in the general catch and blocks the Next button.
            string versionText = device.FirmwareVersion;
            firmwareVersionLabel.Text = versionText;
            // When build data is available the label shows a formatted pair of version and build;
            // a device API error here keeps the plain version text.
            if (device.IsParameterSupported(StringLookup.Get(1748031970))) {
                try {
                    byte[] buildData = device.GetBinaryParameter(StringLookup.Get(1748031970), null);
                    firmwareVersionLabel.Text = string.Format(StringLookup.Get(1748031938), versionText, VersionFormatter.Format(buildData));
                } catch (GNDeviceManager.GNDeviceAPIException) {
                }
            }
            // Slot mapping by product ID, where a missing secondaryVersion sets versionsPending.
            // For 4097 the firmware version fills the secondary slot and secondaryVersion fills
            // the primary; for 4117 they fill primary and tertiary; every other product uses
            // primary and secondary. Only that last branch also requires the parameter to be
            // supported before waiting for it.
            if (wizard.GetProductId() == 4097) {
                profile.SetSecondaryVersion(new System.Version(versionText));
                if (secondaryVersion != null) {
                    profile.SetPrimaryVersion(secondaryVersion);
                } else {
                    versionsPending = true;
                }
            } else if (wizard.GetProductId() == 4117) {
                profile.SetPrimaryVersion(new System.Version(versionText));
                if (secondaryVersion != null) {
                    profile.SetTertiaryVersion(secondaryVersion);
                } else {
                    versionsPending = true;
                }
            } else {
                profile.SetPrimaryVersion(new System.Version(versionText));
                if (secondaryVersion != null) {
                    profile.SetSecondaryVersion(secondaryVersion);
                } else if (device.IsParameterSupported(StringLookup.Get(1748031911))) {
                    versionsPending = true;
                }
            }
            // A missing aux version sets versionsPending only when the wizard says the aux version
            // is required.
            if (wizard.GetAuxVersion() != null) {
                profile.SetAuxVersion(wizard.GetAuxVersion());
            } else if (!wizard.IsAuxVersionOptional()) {
                versionsPending = true;
            }
            // Remote versions fall back to 0.0 when they cannot be parsed, so the profile always
            // gets a value; remoteStatus keeps the raw status, which stays 0 from the reset above
            // when this block is skipped.
            if (!dfuDevicePresent && device.IsParameterSupported(StringLookup.Get(1748031998))) {
                versionText = device.GetStringParameter(StringLookup.Get(1748032061));
                try {
                    profile.SetRemoteVersion(new System.Version(versionText));
                } catch {
                    profile.SetRemoteVersion(new System.Version(0, 0));
                }
                versionText = device.GetStringParameter(StringLookup.Get(1748032025));
                try {
                    profile.SetRemoteSecondaryVersion(new System.Version(versionText));
                } catch {
                    profile.SetRemoteSecondaryVersion(new System.Version(0, 0));
                }
                remoteId = device.GetIntegerParameter(StringLookup.Get(1748032000));
                remoteIdValueLabel.Text = VersionFormatter.Format(remoteId);
                remoteStatus = device.GetIntegerParameter(StringLookup.Get(1748031998));
                remoteStatusValueLabel.Text = VersionFormatter.FormatStatus(remoteStatus);
            }
            // Reloads the file the wizard already holds; Next is enabled and the placeholder
            // removed only if firmwareFileValid is set once loading returns.
            if (wizard.GetFirmwareFileName() != null) {
                LoadFirmwareFile(wizard.GetFirmwareFileName());
                if (firmwareFileValid) {
                    if (filePanel.Controls.Contains(noFileLabel)) {
                        filePanel.Controls.Remove(noFileLabel);
                    }
                    wizard.EnableNext(true);
                    updateReadyLabel.Visible = true;
                }
            }
            wizard.ReleaseDevice();
        } catch (GNDeviceManager.DeviceTimeoutException) {
            wizard.ReleaseDevice();
            System.Diagnostics.Trace.WriteLine(StringLookup.Get(1748032118));
        } catch (System.Exception ex) {
            wizard.ReleaseDevice();
            System.Windows.Forms.MessageBox.Show(ex.Message, Messages.DeviceErrorCaption(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            wizard.EnableNext(false);
            updateReadyLabel.Visible = false;
            return;
        }
        // versionsPending is true when a version slot or a required aux version could not be
        // filled; VersionPollTimer_Tick then retries those reads.
        if (versionsPending) {
            versionPollTimer.Start();
        }
    }
    /// <summary>
    /// Retries the version reads that RefreshDeviceState could not complete. The timer runs one
    /// tick at a time: it is stopped on entry and restarted only while something is still missing,
    /// so slow device calls never overlap a queued tick.
    /// </summary>
    private void VersionPollTimer_Tick(object sender, System.EventArgs e) {
        versionPollTimer.Stop();
        GNDeviceManager.Device device = wizard.OpenGnDevice();
        if (device == null) {
            // If the device cannot be opened, polling ends here because the timer stays stopped.
            return;
        }
        // Each read is tried only while its value is still missing; read and parse failures are
        // swallowed so a later tick can try again.
        if (wizard.GetAuxVersion() == null) {
            try {
                string auxVersionText = device.GetStringParameter(StringLookup.Get(1748033246));
                try {
                    wizard.SetAuxVersion(new System.Version(auxVersionText));
                } catch (System.Exception ex) {
                    System.Diagnostics.Trace.WriteLine(ex.Message);
                }
            } catch (System.Exception) {
            }
        }
        if (secondaryVersion == null && device.IsParameterSupported(StringLookup.Get(1748031911))) {
            try {
                string secondaryVersionText = device.GetStringParameter(StringLookup.Get(1748031911));
                try {
                    secondaryVersion = new System.Version(secondaryVersionText);
                } catch (System.Exception ex) {
                    System.Diagnostics.Trace.WriteLine(ex.Message);
                }
            } catch (System.Exception) {
            }
        }
        // Only empty slots are filled, so values already set by RefreshDeviceState are never
        // overwritten.
        if (wizard.GetAuxVersion() != null && profile.GetAuxVersion() == null) {
            profile.SetAuxVersion(wizard.GetAuxVersion());
        }
        // The slot depends on the product ID: 4097 fills primary, 4160 secondary and 4117
        // tertiary; for other product IDs no profile slot is written here.
        if (secondaryVersion != null) {
            if (wizard.GetProductId() == 4097 && profile.GetPrimaryVersion() == null) {
                profile.SetPrimaryVersion(secondaryVersion);
            }
            if (wizard.GetProductId() == 4160 && profile.GetSecondaryVersion() == null) {
                profile.SetSecondaryVersion(secondaryVersion);
            }
            if (wizard.GetProductId() == 4117 && profile.GetTertiaryVersion() == null) {
                profile.SetTertiaryVersion(secondaryVersion);
            }
        }
        // Continues while the secondary version is missing and the device supports it.
        if (wizard.GetAuxVersion() == null && !wizard.IsAuxVersionOptional() || secondaryVersion == null && device.IsParameterSupported(StringLookup.Get(1748031911))) {
            // Reached when a required aux version is missing or a supported secondary version is
            // still missing, since && binds tighter than || in the test above.
            versionPollTimer.Start();
        }
        // The device is released after every successful open, whether or not the timer was
        // restarted.
        wizard.ReleaseDevice();
    }
}

public sealed partial class RecoveryForm2 : System.Windows.Forms.Form, IUpdateForm {
    /// <summary>
    /// Begins DFU recovery. It traces the device path and file, resets progress, locks navigation,
    /// opens the DFU engine on the chosen path and starts reconfiguration. The rest of the sequence
    /// runs in OnDfuOperationCompleted, which advances step as each engine operation finishes.
    /// </summary>
    public void StartRecovery() {
        System.Diagnostics.Trace.WriteLine(StringLookup.Get(1748028306));
        System.Diagnostics.Trace.WriteLine(string.Concat(StringLookup.Get(1748028405), wizard.GetDevicePath()));
        System.Diagnostics.Trace.WriteLine(string.Concat(StringLookup.Get(1748041280), wizard.GetRecoveryFileName()));
        // step stays Idle until CreateUSB succeeds, so a successful completion arriving before
        // reconfiguration starts is ignored by the default case.
        step = RecoveryStep.Idle;
        progressDetailLabel.Text = string.Empty;
        progressBar.Value = 0;
        wizard.EnableNext(false);
        wizard.EnableBack(false);
        finished = false;
        statusLabel.Text = Messages.StatusPreparing();
        if (!wizard.GetDfuEngine().CreateUSB(wizard.GetDevicePath())) {
            ReportError(StringLookup.Get(1748028376));
            return;
        }
        // step is set before StartReconfigure, so its completion is already matched to
        // Reconfiguring whenever it is reported.
        step = RecoveryStep.Reconfiguring;
        if (!wizard.GetDfuEngine().StartReconfigure()) {
            ReportError(StringLookup.Get(1748022335));
            return;
        }
        // The file name and product ID are saved only after reconfiguration has started, and they
        // are cleared again when manifesting completes.
        if (wizard.GetRecoveryFileName() != null) {
            FenteVel.Properties.Settings.Default.RecoveryFirmwareFilename = wizard.GetRecoveryFileName();
            FenteVel.Properties.Settings.Default.RecoveryProductId = wizard.GetProductId();
            FenteVel.Properties.Settings.Default.Save();
        }
    }
    /// <summary>
    /// Each new engine operation resets the bar to determinate mode at zero, undoing a marquee left
    /// by OnDfuProgress.
    /// </summary>
    private void OnDfuOperationStarted(DfuEngineWrapper.DfuState state, DfuEngineWrapper.DfuResultCode result, DfuEngineWrapper.DfuOperation operation) {
        System.Diagnostics.Trace.WriteLine(string.Format(StringLookup.Get(1748022293), state, result, operation));
        progressBar.Style = System.Windows.Forms.ProgressBarStyle.Blocks;
        progressBar.Value = 0;
    }
    /// <summary>
    /// Traces every report; only two operation codes change the display.
    /// </summary>
    private void OnDfuProgress(DfuEngineWrapper.DfuState state, DfuEngineWrapper.DfuResultCode result, DfuEngineWrapper.DfuOperation operation, int done, int total, int percent) {
        string format = StringLookup.Get(1748030950);
        object[] args = new object[4];
        args[0] = state;
        args[1] = result;
        args[2] = operation;
        args[3] = percent;
        System.Diagnostics.Trace.WriteLine(string.Format(format, args));
        // For operation code 10 the bar is filled and switched to marquee until the next start or
        // completion restores block style.
        if (operation == (DfuEngineWrapper.DfuOperation)10) {
            statusLabel.Text = Messages.StatusPleaseWait();
            progressBar.Value = progressBar.Maximum;
            progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            return;
        }
        // Download progress comes from done and total rather than the percent argument, and only
        // while step is Downloading; a zero total is skipped to avoid dividing by zero. Example:
        // done 300 of total 1200 gives 100 * 300 / 1200 = 25.
        if (operation == (DfuEngineWrapper.DfuOperation)9 && step == RecoveryStep.Downloading && total != 0) {
            progressDetailLabel.Text = string.Format(Messages.ProgressFormat(), done, total);
            progressBar.Value = 100 * done / total;
        }
    }
    /// <summary>
    /// Advances the recovery state machine on each successful completion. Reconfiguring leads to
    /// Downloading, Downloading to Manifesting and Manifesting to Idle; Reconnecting leads to
    /// FinalManifesting, which ends in Idle with Next enabled. Any non-zero result code skips the
    /// switch and reports a failure, whatever the step.
    /// </summary>
    private void OnDfuOperationCompleted(DfuEngineWrapper.DfuState state, DfuEngineWrapper.DfuResultCode result, DfuEngineWrapper.DfuOperation operation) {
        System.Diagnostics.Trace.WriteLine(string.Format(StringLookup.Get(1748022337), state, result, operation));
        progressBar.Style = System.Windows.Forms.ProgressBarStyle.Blocks;
        progressBar.Value = progressBar.Maximum;
        if (result == (DfuEngineWrapper.DfuResultCode)0) {
            switch (step) {
            // A success in any other step, such as Idle, is ignored.
            default:
                return;
            case RecoveryStep.Reconfiguring:
                step = RecoveryStep.Downloading;
                statusLabel.Text = Messages.StatusDownloading();
                if (!wizard.GetDfuEngine().StartDownload(wizard.GetRecoveryFileName())) {
                    ReportError(StringLookup.Get(1748031057));
                }
                return;
            case RecoveryStep.Downloading:
                step = RecoveryStep.Manifesting;
                statusLabel.Text = Messages.StatusManifesting();
                if (!wizard.GetDfuEngine().StartManifest()) {
                    ReportError(StringLookup.Get(1748031144));
                    return;
                }
                // For any product other than 4096 the wizard moves to nextPage as soon as
                // manifesting starts; for 4096 this page stays and waits for the manifest
                // completion below.
                if (wizard.GetProductId() != 4096) {
                    wizard.ShowPage(nextPage);
                }
                return;
            case RecoveryStep.Manifesting:
                step = RecoveryStep.Idle;
                // Manifesting finished, so the saved recovery file and product ID are cleared and
                // no later start offers them again.
                FenteVel.Properties.Settings.Default.RecoveryFirmwareFilename = string.Empty;
                FenteVel.Properties.Settings.Default.RecoveryProductId = 0;
                FenteVel.Properties.Settings.Default.Save();
                if (wizard.GetProductId() == 4096) {
                    statusLabel.Text = Messages.StatusCompleted();
                    wizard.EnableNext(true);
                    finished = true;
                    return;
                }
                statusLabel.Text = StringLookup.Get(1748022515);
                return;
            case RecoveryStep.Reconnecting:
                step = RecoveryStep.FinalManifesting;
                if (!wizard.GetDfuEngine().StartManifest()) {
                    ReportError(StringLookup.Get(1748031144));
                }
                return;
            case RecoveryStep.FinalManifesting:
                step = RecoveryStep.Idle;
                statusLabel.Text = Messages.StatusCompleted();
                wizard.EnableNext(true);
                finished = true;
                return;
            }
        }
        ReportError(Messages.UpdateFailed());
    }
    /// <summary>
    /// Looks for exactly one DFU device whose path starts with a fixed prefix. The signature
    /// matches a timer callback, so it runs off the UI thread, and ResumeUpdate is therefore handed
    /// to the wizard through BeginInvoke. Zero or several matches count as a miss, and the scan is
    /// rescheduled.
    /// </summary>
    private void ScanForDevice(object state) {
        string[] devices = wizard.GetDfuEngine().GetAvailableDevices();
        int matchCount = 0;
        if (devices != null) {
            // Every matching path is written to the wizard, so with several matches the last one
            // is kept, but the count then rules the scan a miss.
            foreach (string devicePath in devices) {
                if (devicePath.StartsWith(StringLookup.Get(1748036964))) {
                    wizard.SetDevicePath(devicePath);
                    matchCount++;
                }
            }
        }
        CsrPsKeyReadWrite.ReturnCode result;
        CsrPsKeyReadWrite.CsrPsKeyReaderWriter keyWriter;
        // With a single match, CsrPsKeyReaderWriter first writes serialNumber to the device; any
        // non-zero return code aborts before the update resumes.
        if (matchCount == 1) {
            System.Diagnostics.Trace.WriteLine(StringLookup.Get(1748023161));
            keyWriter = new CsrPsKeyReadWrite.CsrPsKeyReaderWriter();
            result = keyWriter.SetSerialNumber(serialNumber);
            if (result != (CsrPsKeyReadWrite.ReturnCode)0) {
                ReportError(StringLookup.Get(1748023130));
                return;
            }
            wizard.BeginInvoke(new ScanCallback(ResumeUpdate));
            return;
        }
        // The count is raised before the check, so starting from zero, ten misses reschedule and
        // the eleventh reports an error.
        scanAttempts++;
        if (scanAttempts > 10) {
            ReportError(StringLookup.Get(1748023210));
            return;
        }
        // A due time of 4000 ms with period -1 fires the callback once, so each miss arms exactly
        // one retry four seconds later.
        scanTimer.Change(4000, -1);
    }
}

public sealed partial class FirmwareFileForm : System.Windows.Forms.Form, IUpdateForm {
    /// <summary>
    /// Checks a chosen file against the connected device and returns whether it may be used. Only
    /// update method 0 is checked; any other method returns true without reading the file. The DFU
    /// engine fills description, vendorId, productId and deviceVersion through ref arguments. The
    /// file must carry vendor 2830 and the wizard's product ID before CheckFirmwareDetails decides
    /// the result from the product ID, the description and currentVersionLabel's text.
    /// </summary>
    private bool ValidateFirmwareFile(string fileName) {
        bool isValid = true;
        string description = string.Empty;
        int vendorId = 0;
        int productId = 0;
        int deviceVersion = 0;
        if ((int)wizard.GetUpdateMethod() == 0) {
            if (!wizard.GetDfuEngine().IsDFUFileValid(fileName, ref description, ref vendorId, ref productId, ref deviceVersion)) {
                // An unreadable file clears the name and hides the version labels, so no stale
                // details remain on the page.
                fileNameTextBox.Text = string.Empty;
                versionLabel.Visible = false;
                versionTitleLabel.Visible = false;
                System.Windows.Forms.MessageBox.Show(Messages.InvalidFirmwareFile(), Messages.ErrorCaption(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                isValid = false;
            } else {
                System.Diagnostics.Trace.WriteLine(string.Concat(StringLookup.Get(1748041280), fileName));
                System.Diagnostics.Trace.WriteLine(string.Format(StringLookup.Get(1748041393), vendorId));
                System.Diagnostics.Trace.WriteLine(string.Format(StringLookup.Get(1748041365), productId));
                System.Diagnostics.Trace.WriteLine(string.Concat(StringLookup.Get(1748041454), description));
                // A file for another vendor or product is refused with its own message, distinct
                // from the unreadable-file message above.
                if (2830 != vendorId || wizard.GetProductId() != productId) {
                    System.Windows.Forms.MessageBox.Show(Messages.FirmwareNotForDevice(), Messages.ErrorCaption(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                    isValid = false;
                } else {
                    isValid = CheckFirmwareDetails(productId, description, currentVersionLabel.Text);
                }
            }
        }
        return isValid;
    }
}

public static class ZipExtractor {
    /// <summary>
    /// Extracts every entry of archivePath into targetFolder and overwrites existing files without
    /// asking. Any exception, from reading or from extracting, is traced and swallowed, so the
    /// caller gets no signal that extraction failed. The using block disposes the ZipFile on both
    /// paths.
    /// </summary>
    public static void ExtractArchive(string archivePath, string targetFolder) {
        try {
            using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(archivePath)) {
                zip.ExtractAll(targetFolder, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
            }
        } catch (System.Exception ex) {
            System.Diagnostics.Trace.WriteLine(StringLookup.Get(1748035501) + ex.Message);
        }
    }
}

public sealed partial class DevicePollingForm : System.Windows.Forms.Form, IUpdateForm {
    /// <summary>
    /// Polls once per tick until the device shows up as a DFU device. The timer is stopped first
    /// and restarted at the end of each branch that keeps polling.
    /// </summary>
    private void PollTimer_Tick(object sender, System.EventArgs e) {
        pollTimer.Stop();
        System.Diagnostics.Trace.WriteLine(StringLookup.Get(1748034545));
        // When the page is hidden, has no window handle or is no longer the wizard's active page,
        // polling stops here because the timer is not restarted.
        if (!GetForm().Visible || !GetForm().IsHandleCreated || !wizard.IsActivePage(this)) {
            return;
        }
        // A USB match on vendor 2830 and the wizard's product ID is not enough: the DFU engine
        // must also list at least one device before Next is enabled and polling ends. Otherwise
        // the tick repeats without counting as a miss.
        if (wizard.GetDeviceManager().IsUsbDevicePresent(2830, wizard.GetProductId())) {
            string[] devices = wizard.GetDfuEngine().GetAvailableDevices();
            if (devices != null && devices.Length > 0) {
                statusPictureBox.Image = (System.Drawing.Image)Messages.DeviceFoundImage();
                statusLabel.Text = StringLookup.Get(1748021862);
                wizard.ReleaseDevice();
                wizard.EnableNext(true);
                hintLabel.Text = StringLookup.Get(1748037558);
                return;
            }
            pollTimer.Start();
            return;
        }
        // Only ticks without the USB device are counted. From the sixth on, a timeout message is
        // shown once, guarded by timeoutShown, while polling continues.
        pollCount++;
        if (!timeoutShown && pollCount >= 6) {
            timeoutShown = true;
            statusLabel.Text = StringLookup.Get(1748021948);
        }
        pollTimer.Start();
    }
}

public sealed partial class SitelFirmwareUpdateForm : System.Windows.Forms.Form, IUpdateForm {
    /// <summary>
    /// Builds the list of images to write from the wizard's DeviceProfile and starts the first one
    /// on updateWorker. Each later image is started by ApplyStage when the previous one completes,
    /// as reported through OnProgress. With no images, navigation is re-enabled and nothing runs.
    /// </summary>
    public void StartFirmwareUpdate() {
        wizard.EnableBack(false);
        wizard.EnableNext(false);
        stepProgressBar.Value = 0;
        totalProgressBar.Value = 0;
        // Clearing jobs drops images left over from an earlier run.
        jobs.Clear();
        stage = UpdateStage.START;
        // The handlers are registered on the shared API before any job runs, so the first progress
        // report already reaches OnProgress.
        api = wizard.GetSitelApi();
        api.SetProgressHandler(new SitelHidFwuWrapper.SitelHidFwUpdateApi.ProgressHandler(OnProgress));
        api.SetDeviceAbsentHandler(new SitelHidFwuWrapper.SitelHidFwUpdateApi.DeviceAbsentHandler(OnDeviceAbsent));
        DeviceProfile deviceProfile = wizard.GetDeviceProfile();
        SitelHidFwuWrapper.Target mainTarget;
        // jobs is a stack, so images come off in reverse push order: bootloader first, then base,
        // settings, resource, and main last.
        if (deviceProfile.HasMainImage()) {
            // Product 4128 writes its main image to target 3; every other product uses target 0.
            if (wizard.GetProductId() == 4128) {
                mainTarget = (SitelHidFwuWrapper.Target)3;
            } else {
                mainTarget = (SitelHidFwuWrapper.Target)0;
            }
            jobs.Push(new UpdateJob(mainTarget, deviceProfile.GetMainImage(), StringLookup.Get(1748024432)));
        }
        if (deviceProfile.HasResourceImage()) {
            jobs.Push(new UpdateJob((SitelHidFwuWrapper.Target)4, deviceProfile.GetResourceImage(), StringLookup.Get(1748031482)));
        }
        if (deviceProfile.HasSettingsImage()) {
            jobs.Push(new UpdateJob((SitelHidFwuWrapper.Target)5, deviceProfile.GetSettingsImage(), StringLookup.Get(1748031458)));
        }
        if (deviceProfile.HasBaseImage()) {
            jobs.Push(new UpdateJob((SitelHidFwuWrapper.Target)2, deviceProfile.GetBaseImage(), StringLookup.Get(1748024413)));
        }
        if (deviceProfile.HasBootloaderImage()) {
            jobs.Push(new UpdateJob((SitelHidFwuWrapper.Target)1, deviceProfile.GetBootloaderImage(), StringLookup.Get(1748031386)));
        }
        // jobCount stays fixed for the run and is the denominator of the overall bar in
        // ApplyStage.
        jobCount = jobs.Count;
        if (jobCount == 0) {
            wizard.EnableBack(true);
            wizard.EnableNext(true);
            return;
        }
        UpdateJob job = jobs.Pop();
        componentLabel.Text = job.Label;
        // The overall bar starts at 5 so it shows activity before the first image completes.
        totalProgressBar.Value = 5;
        finished = false;
        // Saved before any write; REBOOTED clears these settings, while ERROR leaves them in
        // place, where LoadRecoveryFile looks for them.
        if (wizard.GetFirmwareFileName() != null) {
            FenteVel.Properties.Settings.Default.RecoveryFirmwareFilename = wizard.GetFirmwareFileName();
            FenteVel.Properties.Settings.Default.RecoveryProductId = wizard.GetProductId();
            FenteVel.Properties.Settings.Default.Save();
        }
        System.Diagnostics.Trace.WriteLine(string.Concat(StringLookup.Get(1748024499), job.Target.ToString()));
        // The job is passed as the worker's argument, so the worker's DoWork handler receives it.
        updateWorker.RunWorkerAsync(job);
    }
    /// <summary>
    /// Records the new stage and acts on the three stages that need work; any other stage is only
    /// stored.
    /// </summary>
    private void ApplyStage(UpdateStage newStage) {
        stage = newStage;
        UpdateJob job;
        string message;
        switch (newStage) {
        default:
            return;
        case UpdateStage.COMPLETED:
            // Overall progress counts finished jobs. Example with jobCount 3: after the first job
            // jobs.Count is 2, giving 100 * 1 / 3 = 33; after the second it gives 66; after the
            // last jobs.Count is 0 and the bar is set to 100.
            stepProgressBar.Value = 100;
            totalProgressBar.Value = 100 * (jobCount - jobs.Count) / jobCount;
            if (jobs.Count == 0) {
                statusLabel.Text = StringLookup.Get(1748024462);
                stepProgressBar.Value = 100;
                totalProgressBar.Value = 100;
                finished = true;
                // After a one-second pause the device is told to boot normally; a status-13 report
                // then moves OnProgress to REBOOTED.
                System.Threading.Thread.Sleep(1000);
                api.BootNormal();
                return;
            }
            stepProgressBar.Value = 0;
            job = jobs.Pop();
            componentLabel.Text = job.Label;
            // Sleep blocks the UI thread for one second. The loop then pumps messages until the
            // worker finishes, because RunWorkerAsync throws InvalidOperationException while the
            // worker is busy.
            System.Threading.Thread.Sleep(1000);
            while (updateWorker.IsBusy) {
                System.Windows.Forms.Application.DoEvents();
            }
            // An ERROR handled while pumping has already cleaned up the API.
            if (stage == UpdateStage.ERROR) {
                return;
            }
            System.Diagnostics.Trace.WriteLine(StringLookup.Get(1748024499) + job.Target.ToString());
            updateWorker.RunWorkerAsync(job);
            return;
        case UpdateStage.REBOOTED:
            // Closing and cleaning up the API ends the run; clearing the saved file name and
            // product ID stops them being offered for recovery.
            api.CloseDevice();
            api.Cleanup();
            componentLabel.Text = string.Empty;
            statusLabel.Text = StringLookup.Get(1748024553);
            busyIndicator.Visible = false;
            stepProgressBar.Value = 100;
            totalProgressBar.Value = 100;
            wizard.EnableNext(true);
            finished = true;
            FenteVel.Properties.Settings.Default.RecoveryFirmwareFilename = string.Empty;
            FenteVel.Properties.Settings.Default.RecoveryProductId = 0;
            FenteVel.Properties.Settings.Default.Save();
            return;
        case UpdateStage.ERROR:
            // Errors close the API as REBOOTED does, but they keep the saved recovery settings and
            // enable only Next, not Back.
            api.CloseDevice();
            api.Cleanup();
            componentLabel.Text = StringLookup.Get(1748024521);
            busyIndicator.Visible = false;
            message = StringLookup.Get(1748024624);
            System.Windows.Forms.MessageBox.Show(message, Messages.ErrorCaption(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            wizard.EnableNext(true);
            finished = true;
            return;
        }
    }
    /// <summary>
    /// Maps each API status report to a stage and a status text. Intermediate stages are assigned
    /// directly and change the text only when first entered, so repeated reports of one phase only
    /// move the bar. Only COMPLETED, REBOOTED and ERROR go through SetStage.
    /// </summary>
    private void OnProgress(SitelHidFwuWrapper.Status status, int progress) {
        // ERROR is final, so a late report changes nothing.
        if (stage == UpdateStage.ERROR) {
            return;
        }
        string message = null;
        System.Diagnostics.Trace.WriteLine(string.Format(StringLookup.Get(1748024892), status.ToString(), progress));
        switch (status) {
        // Example: status 1 at progress 40 sets CHECKING and its text; a later status 1 at 100
        // keeps the stage and then calls SetStage(COMPLETED) for the current image.
        case (SitelHidFwuWrapper.Status)1:
            if (stage != UpdateStage.CHECKING) {
                message = StringLookup.Get(1748024840);
                stage = UpdateStage.CHECKING;
            }
            if (progress != 100) {
                break;
            }
            SetStage(UpdateStage.COMPLETED);
            break;
        case (SitelHidFwuWrapper.Status)2:
            if (stage == UpdateStage.ERASING) {
                break;
            }
            message = StringLookup.Get(1748031286);
            stage = UpdateStage.ERASING;
            break;
        case (SitelHidFwuWrapper.Status)3:
            if (stage == UpdateStage.WRITING) {
                break;
            }
            message = StringLookup.Get(1748024951);
            stage = UpdateStage.WRITING;
            break;
        case (SitelHidFwuWrapper.Status)4:
            if (stage != UpdateStage.VERIFYING) {
                message = StringLookup.Get(1748024925);
                stage = UpdateStage.VERIFYING;
            }
            if (progress != 100) {
                break;
            }
            SetStage(UpdateStage.COMPLETED);
            break;
        case (SitelHidFwuWrapper.Status)13:
            message = StringLookup.Get(1748025017);
            SetStage(UpdateStage.REBOOTED);
            break;
        // Statuses 7 to 12, and any status not listed, end the run with the status name as the
        // text.
        case (SitelHidFwuWrapper.Status)7:
        case (SitelHidFwuWrapper.Status)8:
        case (SitelHidFwuWrapper.Status)9:
        case (SitelHidFwuWrapper.Status)10:
        case (SitelHidFwuWrapper.Status)11:
        case (SitelHidFwuWrapper.Status)12:
            message = status.ToString();
            SetStage(UpdateStage.ERROR);
            break;
        // Statuses 0, 5 and 14 change neither stage nor text but still move the step bar below.
        case (SitelHidFwuWrapper.Status)0:
            break;
        case (SitelHidFwuWrapper.Status)5:
            break;
        case (SitelHidFwuWrapper.Status)14:
            break;
        default:
            message = status.ToString();
            SetStage(UpdateStage.ERROR);
            break;
        }
        // The label changes only when a case chose a text.
        if (message != null) {
            statusLabel.Text = message;
        }
        // The step bar always follows the reported progress, including for ignored statuses.
        stepProgressBar.Value = progress;
    }
    /// <summary>
    /// A device disappearing counts as an error only while an image is being checked, erased,
    /// written or verified. In START, COMPLETED or REBOOTED, for example after BootNormal, the
    /// notice is only traced.
    /// </summary>
    private void OnDeviceAbsent() {
        System.Diagnostics.Trace.WriteLine(StringLookup.Get(1748024987));
        if (stage == UpdateStage.CHECKING || stage == UpdateStage.VERIFYING || stage == UpdateStage.ERASING || stage == UpdateStage.WRITING) {
            statusLabel.Text = StringLookup.Get(1748025070);
            SetStage(UpdateStage.ERROR);
        }
    }
}

public sealed partial class RecoveryCheckForm : System.Windows.Forms.Form, IUpdateForm {
    /// <summary>
    /// Prepares the recovery page. It sets navigation from the current file flag, resets the
    /// profile when no valid file is chosen, and checks that a USB device is present. When the text
    /// box is empty and the saved RecoveryProductId matches the wizard's product, the file saved
    /// before an unfinished update is loaded and, if valid, becomes the wizard's chosen file.
    /// </summary>
    public void LoadRecoveryFile() {
        wizard.EnableNext(firmwareFileValid);
        updateReadyLabel.Visible = firmwareFileValid;
        fileDetailsPanel.Visible = firmwareFileValid;
        if (!firmwareFileValid || string.IsNullOrEmpty(fileNameTextBox.Text)) {
            profile = new DeviceProfile();
            remoteVersionsList.Items.Clear();
            remoteComponentsList.Items.Clear();
        }
        UsbDevice device = wizard.GetUsbDevice();
        if (device == null) {
            System.Windows.Forms.MessageBox.Show(StringLookup.Get(1748025111), Messages.ErrorCaption(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            wizard.ReturnToStart();
            return;
        }
        System.Diagnostics.Trace.WriteLine(string.Concat(StringLookup.Get(1748025200), FenteVel.Properties.Settings.Default.RecoveryFirmwareFilename));
        System.Diagnostics.Trace.WriteLine(string.Concat(StringLookup.Get(1748025170), FenteVel.Properties.Settings.Default.RecoveryProductId));
        // All four conditions must hold: no file entered yet, the same product ID, a non-empty
        // saved name, and the expected file name ending. Because of the first condition, a file
        // the user already chose is never replaced.
        if (string.IsNullOrEmpty(fileNameTextBox.Text) && wizard.GetProductId() == FenteVel.Properties.Settings.Default.RecoveryProductId && !string.IsNullOrEmpty(FenteVel.Properties.Settings.Default.RecoveryFirmwareFilename) && FenteVel.Properties.Settings.Default.RecoveryFirmwareFilename.EndsWith(StringLookup.Get(1748021519))) {
            LoadFirmwareFile(FenteVel.Properties.Settings.Default.RecoveryFirmwareFilename);
            // The text box and wizard are updated only when the saved file is valid, so a file
            // that no longer loads leaves the page empty.
            if (firmwareFileValid) {
                fileNameTextBox.Text = FenteVel.Properties.Settings.Default.RecoveryFirmwareFilename;
                wizard.SetFirmwareFileName(FenteVel.Properties.Settings.Default.RecoveryFirmwareFilename);
                wizard.EnableNext(firmwareFileValid);
                updateReadyLabel.Visible = firmwareFileValid;
            }
        }
    }
}

public sealed partial class SitelRecoveryUpdateForm : System.Windows.Forms.Form, IUpdateForm {
    /// <summary>
    /// Works like StartFirmwareUpdate but with a different image set: main goes to target 6,
    /// recovery to target 7 and bootloader to target 1. Pushed in that order, they are written
    /// bootloader first, then recovery, then main.
    /// </summary>
    public void StartRecoveryUpdate() {
        wizard.EnableBack(false);
        wizard.EnableNext(false);
        stepProgressBar.Value = 0;
        totalProgressBar.Value = 0;
        jobs.Clear();
        stage = RecoveryStage.START;
        api = wizard.GetSitelApi();
        api.SetProgressHandler(new SitelHidFwuWrapper.SitelHidFwUpdateApi.ProgressHandler(OnProgress));
        api.SetDeviceAbsentHandler(new SitelHidFwuWrapper.SitelHidFwUpdateApi.DeviceAbsentHandler(OnDeviceAbsent));
        DeviceProfile deviceProfile = wizard.GetDeviceProfile();
        if (deviceProfile.HasMainImage()) {
            jobs.Push(new RecoveryJob((SitelHidFwuWrapper.Target)6, deviceProfile.GetMainImage(), StringLookup.Get(1748024432)));
        }
        if (deviceProfile.HasRecoveryImage()) {
            jobs.Push(new RecoveryJob((SitelHidFwuWrapper.Target)7, deviceProfile.GetRecoveryImage(), StringLookup.Get(1748023412)));
        }
        if (deviceProfile.HasBootloaderImage()) {
            jobs.Push(new RecoveryJob((SitelHidFwuWrapper.Target)1, deviceProfile.GetBootloaderImage(), StringLookup.Get(1748031386)));
        }
        jobCount = jobs.Count;
        if (jobCount == 0) {
            wizard.EnableBack(true);
            wizard.EnableNext(true);
            return;
        }
        RecoveryJob job = jobs.Pop();
        componentLabel.Text = job.Label;
        totalProgressBar.Value = 5;
        finished = false;
        if (wizard.GetFirmwareFileName() != null) {
            FenteVel.Properties.Settings.Default.RecoveryFirmwareFilename = wizard.GetFirmwareFileName();
            FenteVel.Properties.Settings.Default.RecoveryProductId = wizard.GetProductId();
            FenteVel.Properties.Settings.Default.Save();
        }
        System.Diagnostics.Trace.WriteLine(string.Concat(StringLookup.Get(1748024499), job.Target.ToString()));
        updateWorker.RunWorkerAsync(job);
    }
    /// <summary>
    /// Matches ApplyStage in the firmware update form, except that after the last image it waits
    /// two seconds before BootNormal, and the error message differs.
    /// </summary>
    private void ApplyStage(RecoveryStage newStage) {
        stage = newStage;
        RecoveryJob job;
        string message;
        switch (newStage) {
        default:
            return;
        case RecoveryStage.COMPLETED:
            stepProgressBar.Value = 100;
            // With jobCount 2, finishing the first image gives 100 * 1 / 2 = 50.
            totalProgressBar.Value = 100 * (jobCount - jobs.Count) / jobCount;
            if (jobs.Count == 0) {
                statusLabel.Text = StringLookup.Get(1748024462);
                stepProgressBar.Value = 100;
                totalProgressBar.Value = 100;
                finished = true;
                System.Threading.Thread.Sleep(2000);
                System.Diagnostics.Trace.WriteLine(StringLookup.Get(1748023375));
                api.BootNormal();
                return;
            }
            stepProgressBar.Value = 0;
            job = jobs.Pop();
            componentLabel.Text = job.Label;
            System.Threading.Thread.Sleep(1000);
            // RunWorkerAsync must not be called while the worker is still busy, so messages are
            // pumped until it finishes.
            while (updateWorker.IsBusy) {
                System.Windows.Forms.Application.DoEvents();
            }
            // An ERROR handled while pumping has already cleaned up the API.
            if (stage == RecoveryStage.ERROR) {
                return;
            }
            System.Diagnostics.Trace.WriteLine(StringLookup.Get(1748024499) + job.Target.ToString());
            updateWorker.RunWorkerAsync(job);
            return;
        case RecoveryStage.REBOOTED:
            api.CloseDevice();
            api.Cleanup();
            componentLabel.Text = string.Empty;
            statusLabel.Text = StringLookup.Get(1748024553);
            busyIndicator.Visible = false;
            stepProgressBar.Value = 100;
            totalProgressBar.Value = 100;
            wizard.EnableNext(true);
            finished = true;
            FenteVel.Properties.Settings.Default.RecoveryFirmwareFilename = string.Empty;
            FenteVel.Properties.Settings.Default.RecoveryProductId = 0;
            FenteVel.Properties.Settings.Default.Save();
            return;
        case RecoveryStage.ERROR:
            api.CloseDevice();
            api.Cleanup();
            componentLabel.Text = StringLookup.Get(1748024521);
            busyIndicator.Visible = false;
            message = StringLookup.Get(1748023476);
            System.Windows.Forms.MessageBox.Show(message, Messages.ErrorCaption(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            wizard.EnableNext(true);
            finished = true;
            return;
        }
    }
    /// <summary>
    /// Applies the same status mapping as the firmware update form's OnProgress, but to
    /// RecoveryStage.
    /// </summary>
    private void OnProgress(SitelHidFwuWrapper.Status status, int progress) {
        // ERROR is final, so a late report changes nothing.
        if (stage == RecoveryStage.ERROR) {
            return;
        }
        string message = null;
        System.Diagnostics.Trace.WriteLine(string.Format(StringLookup.Get(1748024892), status.ToString(), progress));
        switch (status) {
        case (SitelHidFwuWrapper.Status)1:
            if (stage != RecoveryStage.CHECKING) {
                message = StringLookup.Get(1748024840);
                stage = RecoveryStage.CHECKING;
            }
            if (progress != 100) {
                break;
            }
            SetStage(RecoveryStage.COMPLETED);
            break;
        case (SitelHidFwuWrapper.Status)2:
            if (stage == RecoveryStage.ERASING) {
                break;
            }
            message = StringLookup.Get(1748031286);
            stage = RecoveryStage.ERASING;
            break;
        case (SitelHidFwuWrapper.Status)3:
            if (stage == RecoveryStage.WRITING) {
                break;
            }
            message = StringLookup.Get(1748024951);
            stage = RecoveryStage.WRITING;
            break;
        case (SitelHidFwuWrapper.Status)4:
            if (stage != RecoveryStage.VERIFYING) {
                message = StringLookup.Get(1748024925);
                stage = RecoveryStage.VERIFYING;
            }
            if (progress != 100) {
                break;
            }
            SetStage(RecoveryStage.COMPLETED);
            break;
        case (SitelHidFwuWrapper.Status)13:
            message = StringLookup.Get(1748025017);
            SetStage(RecoveryStage.REBOOTED);
            break;
        case (SitelHidFwuWrapper.Status)7:
        case (SitelHidFwuWrapper.Status)8:
        case (SitelHidFwuWrapper.Status)9:
        case (SitelHidFwuWrapper.Status)10:
        case (SitelHidFwuWrapper.Status)11:
        case (SitelHidFwuWrapper.Status)12:
            message = status.ToString();
            SetStage(RecoveryStage.ERROR);
            break;
        case (SitelHidFwuWrapper.Status)0:
            break;
        case (SitelHidFwuWrapper.Status)5:
            break;
        case (SitelHidFwuWrapper.Status)14:
            break;
        default:
            message = status.ToString();
            SetStage(RecoveryStage.ERROR);
            break;
        }
        if (message != null) {
            statusLabel.Text = message;
        }
        stepProgressBar.Value = progress;
    }
    /// <summary>
    /// As in the firmware form, absence is an error only during the four active stages.
    /// </summary>
    private void OnDeviceAbsent() {
        System.Diagnostics.Trace.WriteLine(StringLookup.Get(1748024987));
        if (stage == RecoveryStage.CHECKING || stage == RecoveryStage.VERIFYING || stage == RecoveryStage.ERASING || stage == RecoveryStage.WRITING) {
            statusLabel.Text = StringLookup.Get(1748025070);
            SetStage(RecoveryStage.ERROR);
        }
    }
}
