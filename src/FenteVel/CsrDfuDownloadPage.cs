/*
 * Runs a CSR DFU firmware update as one wizard page. OnVisible prepares the device and starts a
 * reconfigure through owner.CsrDfuApi. After that, the engine's completion callback, OnCompleted,
 * moves currentState through the download and manifest steps, starting each next step itself.
 * Engine callbacks are marshalled to the owner's UI thread with Invoke or BeginInvoke before they
 * touch controls. After the manifest step, most products wait for the owner's one-shot trigger and
 * then get a serial number built from the firmware version, which uses a one-shot thread-pool
 * timer to poll for the device. Every failure path ends in ShowErrorAndAbort, which re-enables
 * Next and Cancel.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using GNDeviceManager;

namespace FenteVel
{
    public partial class CsrDfuDownloadPage : Form, IWizardPage
    {
        /// <summary>
        /// Delay before each poll for the device in DFU mode. The timer is armed one-shot with
        /// Timeout.Infinite as the period, so each tick must re-arm it itself.
        /// </summary>
        private const int DFU_DEVICE_DETECTION_TIMER_INTERVAL = 4000;       // 4 seconds
        /// <summary>
        /// The count is incremented before it is compared. The abort therefore comes on the
        /// eleventh failed poll, about 44 seconds after the first arm.
        /// </summary>
        private const int MAX_DFU_DEVICE_DETECTION_RETRIES = 10;            // 40 seconds

        private MainForm owner;
        /// <summary>
        /// Returned by OnCancel, so Cancel is blocked from OnVisible until the update completes or
        /// ShowErrorAndAbort runs.
        /// </summary>
        private bool allowCancel;

        /// <summary>
        /// Reset to zero in OnFirmwareUpdateCompleted each time polling starts, and incremented
        /// only by the timer callback.
        /// </summary>
        private int dfuDeviceDetectionRetryCount;
        /// <summary>
        /// Hex string built from the new firmware version in OnFirmwareUpdateCompleted and written
        /// to the device by the timer callback on a thread-pool thread.
        /// </summary>
        private String serialNumberAppendix;
        /// <summary>
        /// Created once and handed to the owner as a one-shot trigger after a successful download.
        /// </summary>
        private MainForm.FirmwareUpdateCompletedDelegate firmwareUpdateCompletedEventHandler;
        /// <summary>
        /// Built without a due time, so it does not fire until Change arms it.
        /// </summary>
        private System.Threading.Timer dfuDeviceDetectionTimer;

        /// <summary>
        /// OnCompleted switches on this value to decide which DFU step to start next. It must
        /// already name the running step when that step's completion callback arrives.
        /// </summary>
        private CsrDfuState currentState;
        /// <summary>
        /// Idle matches no case in OnCompleted, so a completion that arrives after an abort or
        /// after the end starts nothing.
        /// </summary>
        private enum CsrDfuState
        {
            Idle,
            StartReconfigure,
            StartDownload,
            StartManifest,
            StartReconfigure2,
            StartManifest2
        };

        /// <summary>
        /// Registers the Started, Progress and Completed callbacks on the shared CsrDfuApi.
        /// OnCompleted is the handler that drives the update sequence.
        /// </summary>
        public CsrDfuDownloadPage(MainForm parent)
        {
            owner = parent;
            firmwareUpdateCompletedEventHandler = OnFirmwareUpdateCompleted;
            dfuDeviceDetectionTimer = new System.Threading.Timer(dfuDeviceDetectionTimer_Tick);
            InitializeComponent();
            owner.CsrDfuApi.SetStartedDelegate(OnStarted);
            owner.CsrDfuApi.SetProgressDelegate(OnProgress);
            owner.CsrDfuApi.SetCompletedDelegate(OnCompleted);
        }

        /// <summary>
        /// Exposes the panel so the wizard can host this page's controls.
        /// </summary>
        public Panel MainPanel
        {
            get { return panel1; }
        }

        #region IWizardPage interface Members

        /// <summary>
        /// Always allows leaving the page. Next itself is disabled while the update runs.
        /// </summary>
        public bool OnNext()
        {
            // NOP
            return true;
        }

        public bool OnBack()
        {
            return true;
        }

        /// <summary>
        /// Cancel is allowed only when the update has finished or aborted.
        /// </summary>
        public bool OnCancel()
        {
            return allowCancel;
        }

        public string OnHelp()
        {
            return null;
        }

        /// <summary>
        /// Resets the page and starts the sequence. The power table is patched first, then the USB
        /// link is created, then the reconfigure is started.
        /// </summary>
        public void OnVisible()
        {
            // Start the firmware update process
            Trace.WriteLine("Starting firmware update process");
            Trace.WriteLine("DFU device: " + owner.DfuDeviceName);
            Trace.WriteLine("DFU file: " + owner.DfuFilename);
            
            // Idle here means that an early failure return leaves no step for OnCompleted to
            // continue.
            currentState = CsrDfuState.Idle;
            labelProgress.Text = "";
            progressBar1.Value = 0;
            owner.EnableNextButton(false);
            owner.ShowBackButton(false);
            allowCancel = false;
            labelStatus.Text = Properties.Resources.ReconfiguringDevice;
            // Any failure in this call is only traced and never stops the update.
            ChangePowerTableIfNeeded();
            
            if (!owner.CsrDfuApi.CreateUSB(owner.DfuDeviceName))
            {
                ShowErrorAndAbort("Operation failed (CreateUSB)");
                return;
            }
            
            // Set before StartReconfigure is called, so the completion of that call is matched by
            // the StartReconfigure case in OnCompleted.
            currentState = CsrDfuState.StartReconfigure;
            
            if (!owner.CsrDfuApi.StartReconfigure())
            {
                ShowErrorAndAbort("Operation failed (StartReconfigure)");
                return;
            }

            // Update device recovery settings
            if (owner.DfuFilename != null)
            {
                // Firmware images for multiprocessor sold must be updated with code from Build vector.
                if ((owner.FirmwareUpdateModeUsbProductId == MainForm.APACHE_DONGLE_DFU_USB_PRODUCT_ID)
                    || (owner.FirmwareUpdateModeUsbProductId == MainForm.OTTAWA_DFU_USB_PRODUCT_ID)
                    || (owner.FirmwareUpdateModeUsbProductId == MainForm.SUPREME_DFU_USB_PRODUCT_ID)
                    || (owner.FirmwareUpdateModeUsbProductId == MainForm.MOTION_DFU_USB_PRODUCT_ID)
                    || (owner.FirmwareUpdateModeUsbProductId == MainForm.STEALTH_DFU_USB_PRODUCT_ID))
                {
                    // For the listed multiprocessor product IDs, the build-vector file is
                    // preferred as the recovery image when one is set. Otherwise the DFU file is
                    // used.
                    if (owner.BuildVectorFilename != null)
                    {
                        Properties.Settings.Default.RecoveryFirmwareFilename = owner.BuildVectorFilename;
                    }
                    else
                    {
                        Properties.Settings.Default.RecoveryFirmwareFilename = owner.DfuFilename;
                    }
                }
                else
                {
                    Properties.Settings.Default.RecoveryFirmwareFilename = owner.DfuFilename;
                }
                // The recovery filename and product ID are persisted until a successful manifest
                // clears them in OnCompleted.
                Properties.Settings.Default.RecoveryProductId = owner.FirmwareUpdateModeUsbProductId;
                Properties.Settings.Default.Save();
            }
        }

        #endregion

        #region Event handlers.
        private void OnStarted(DfuEngineWrapper.DfuState state, DfuEngineWrapper.DfuResultCode result, DfuEngineWrapper.DfuOperation operation)
        {
            Trace.WriteLine(String.Format("DFUEngine::Callback::Started: state: {0}, result: {1}, operation: {2}", state, result, operation));
            // Invoke blocks this callback until the UI thread has reset the bar to the block
            // style, undoing the marquee set during saving to flash.
            owner.Invoke((MethodInvoker)delegate
            {
                progressBar1.Style = ProgressBarStyle.Blocks;
                progressBar1.Value = 0;
            });
        }

        private void OnProgress(DfuEngineWrapper.DfuState state, DfuEngineWrapper.DfuResultCode result, DfuEngineWrapper.DfuOperation operation, int bytesDone, int bytesTotal, int percent)
        {
            Trace.WriteLine(String.Format("OnCsrDfuProgress: state: {0}, result: {1}, operation: {2}, percent: {3}", state, result, operation, percent));
            owner.Invoke((MethodInvoker)delegate
            {
                // Saving to flash reports no byte counts, so the bar is filled and switched to
                // marquee.
                if (operation == DfuEngineWrapper.DfuOperation.SAVING_TO_FLASH)
                {
                    labelStatus.Text = Properties.Resources.VerifyingDownload;
                    progressBar1.Value = progressBar1.Maximum;
                    progressBar1.Style = ProgressBarStyle.Marquee;
                }
                else if (operation == DfuEngineWrapper.DfuOperation.SENDING_DATA
                    && currentState == CsrDfuState.StartDownload
                    && bytesTotal != 0)
                {
                    // Byte progress is shown only while sending data in the download step. The
                    // bytesTotal check prevents division by zero.
                    labelProgress.Text = String.Format(Properties.Resources.BytesDoneProgress, bytesDone, bytesTotal);
                    // The bar keeps the default ProgressBar range of 0 to 100. For example, 3000
                    // of 12000 bytes gives 100 * 3000 / 12000 = 25.
                    progressBar1.Value = 100 * bytesDone / bytesTotal;
                }
            });
        }

        private void OnCompleted(DfuEngineWrapper.DfuState state, DfuEngineWrapper.DfuResultCode result, DfuEngineWrapper.DfuOperation operation)
        {
            // When called off the UI thread, the method re-runs itself through Invoke with the
            // same arguments and returns, so the state machine only ever runs on the UI thread.
            if (owner.InvokeRequired)
            {
                owner.Invoke(new DfuEngineWrapper.DfuApi.CompletedDelegate(OnCompleted), state, result, operation);
                return;
            }

            Trace.WriteLine(String.Format("DFUEngine::Callback::Completed: state: {0}, result: {1}, operation: {2}", state, result, operation));
            progressBar1.Style = ProgressBarStyle.Blocks;
            progressBar1.Value = progressBar1.Maximum;

            // Restore execution state
            const uint ES_SYSTEM_REQUIRED = 0x00000001; // disables idle sleep
            NativeMethods.SetThreadExecutionState(ES_SYSTEM_REQUIRED);

            // A non-success result in any state aborts the whole update.
            if (result == DfuEngineWrapper.DfuResultCode.DFU_SUCCESS)
            {
                switch (currentState)
                {
                    case CsrDfuState.StartReconfigure:
                        currentState = CsrDfuState.StartDownload;
                        labelStatus.Text = Properties.Resources.DownloadingFirmware;
                        // If the download cannot be started, the page aborts and the state returns
                        // to Idle.
                        if (!owner.CsrDfuApi.StartDownload(owner.DfuFilename))
                        {
                            ShowErrorAndAbort("Operation failed (StartDownload)");
                        }
                        break;

                    case CsrDfuState.StartDownload:
                        currentState = CsrDfuState.StartManifest;
                        labelStatus.Text = Properties.Resources.RestoringDevice;
                    
                        if (!owner.CsrDfuApi.StartManifest())
                        {
                            ShowErrorAndAbort("Operation failed (StartManifest)");
                            return;
                        }

                        // The apache headset finishes in the StartManifest case. All other
                        // products wait for the owner to fire the one-shot trigger into
                        // OnFirmwareUpdateCompleted.
                        if (owner.FirmwareUpdateModeUsbProductId != MainForm.APACHE_HEADSET_DFU_USB_PRODUCT_ID)
                        {
                            // Wait for device to restore itself
                            owner.SetFirmwareUpdateCompletedOneShotTrigger(firmwareUpdateCompletedEventHandler);
                        }
                        break;

                    case CsrDfuState.StartManifest:
                        currentState = CsrDfuState.Idle;
                        // The flash succeeded, so the recovery settings saved in OnVisible are
                        // cleared: an empty filename and product ID 0.
                        Properties.Settings.Default.RecoveryFirmwareFilename = "";
                        Properties.Settings.Default.RecoveryProductId = 0;
                        Properties.Settings.Default.Save();

                        if (owner.FirmwareUpdateModeUsbProductId == MainForm.APACHE_HEADSET_DFU_USB_PRODUCT_ID)
                        {
                            labelStatus.Text = Properties.Resources.FirmwareUpdateCompleted;
                            owner.EnableNextButton(true);
                            allowCancel = true;
                        }
                        else
                        {
                            // For products other than the headset, Next stays disabled until the
                            // serial-number step finishes in PromptForDeviceRemoval.
                            labelStatus.Text = "Finalizing firmware update...";
                        }
                        break;

                    // A separate reconfigure-then-manifest path. Its success enables Next and
                    // Cancel without the serial-number step.
                    case CsrDfuState.StartReconfigure2:
                        currentState = CsrDfuState.StartManifest2;
                        if (!owner.CsrDfuApi.StartManifest())
                        {
                            ShowErrorAndAbort("Operation failed (StartManifest)");
                        }
                        break;

                    case CsrDfuState.StartManifest2:
                        currentState = CsrDfuState.Idle;
                        labelStatus.Text = Properties.Resources.FirmwareUpdateCompleted;
                        owner.EnableNextButton(true);
                        allowCancel = true;
                        break;
                }
            }
            else
            {
                ShowErrorAndAbort(Properties.Resources.FirmwareDownloadFailed);
            }
        }

        /// <summary>
        /// Puts a version-based serial number into the device by sending it back into update mode
        /// and polling for it with the timer.
        /// </summary>
        private void OnFirmwareUpdateCompleted(Device device)
        {
            // IsSerialNumberChangeNeeded returns true for every device, so this branch is always
            // taken.
            if (IsSerialNumberChangeNeeded(device))
            {
                // Use firmware version for serial number
                System.Version version = new System.Version(device.FirmwareVersion);
                // Each component is formatted as two or more hex digits. For example, 1.32.5 gives
                // 01, 20 and 05, so "012005". The two-part version 2.10 has Build -1 and gives
                // "020A".
                if (version.Build != -1)
                {
                    serialNumberAppendix = String.Format("{0:X02}{1:X02}{2:X02}", version.Major, version.Minor, version.Build);
                }
                else
                {
                    serialNumberAppendix = String.Format("{0:X02}{1:X02}", version.Major, version.Minor);
                }

                if (!CsrPsKeyReadWrite.CsrPsKeyReaderWriter.FixRegistryFDName())
                {
                    ShowErrorAndAbort("Unable to access registry.\nPlease run this application as Administrator."); 
                    return;
                }

                try
                {
                    device.SendCommand("ENTER_FIRMWARE_UPDATE_MODE");
                    dfuDeviceDetectionRetryCount = 0;
                    // Arms a single tick after four seconds. The tick re-arms itself while the
                    // device has not been found.
                    dfuDeviceDetectionTimer.Change(DFU_DEVICE_DETECTION_TIMER_INTERVAL, Timeout.Infinite);
                }
                catch (Exception)
                {
                    // A failure to send the mode command aborts before the timer is armed.
                    ShowErrorAndAbort(Properties.Resources.EnterDfuModeFailed);
                }
            }
            else
            {
                labelStatus.Text = Properties.Resources.FirmwareUpdateCompleted;
                owner.EnableNextButton(true);
                allowCancel = true;

                // For these two product IDs, the user is told that a second device's firmware must
                // be updated next.
                if (device.ProductId == "GNA340" || device.ProductId == "GNA342")
                {
                    const String messageBoxText = "It is now important to update the Fenlario GO 6430 headset firmware.\n\n"
                        + "1. Unplug the Fenlario LINK 350.\n"
                        + "2. Insert the Fenlario GO 6430 headset into the travel charger, and\n"
                        + "    plug the travel charger into a USB port on the PC.\n"
                        + "3. Double-tap the multi-function button on the headset. The headset\n"
                        + "    LED will turn purple.\n"
                        + "4. Re-start the firmware updater, and select Fenlario GO 6400\n"
                            + "    from the drop-down list.";

                    MessageBox.Show(messageBoxText, Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
            }
        }

        /// <summary>
        /// Timer callback for polling for the DFU device to appear on the USB.
        /// When we find it we need to set the device's serial number.
        /// </summary>
        /// <param name="state">Not used</param>
        private void dfuDeviceDetectionTimer_Tick(object state)
        {
            // Runs on a thread-pool thread. The error path and the prompt both reach the UI
            // through the owner.
            String[] deviceList = owner.CsrDfuApi.GetAvailableDevices(); 
            int csrDeviceCount = 0;
            foreach (string listEntry in deviceList)
	        {
    	        // When several entries start with "CSR", DfuDeviceName keeps the last one. The
    	        // count is then above one, so the poll is retried anyway.
    	        if (listEntry.StartsWith("CSR"))
    	        {
    	            owner.DfuDeviceName = listEntry; // Remember actual device name (incl. serial number in case)
    		        csrDeviceCount++; // Count matches
    	        }
	        }

            // Exactly one CSR device must be present. Zero or several devices count as a failed
            // poll.
            if (csrDeviceCount == 1)
            {
                Trace.WriteLine("Updating serial number");
                CsrPsKeyReadWrite.CsrPsKeyReaderWriter csrPsKeyReaderWriter = new CsrPsKeyReadWrite.CsrPsKeyReaderWriter();
                CsrPsKeyReadWrite.ReturnCode returnCode = csrPsKeyReaderWriter.SetSerialNumber(serialNumberAppendix);

                if (returnCode != CsrPsKeyReadWrite.ReturnCode.Success)
                {
                    ShowErrorAndAbort("Unable to update serial number in device.");
                    return;
                }

                // BeginInvoke hands the prompt to the UI thread without waiting, so this timer
                // thread is not held while the message boxes are open.
                owner.BeginInvoke(new DeviceRemovalPromptDelegate(PromptForDeviceRemoval));
            }
            else
            {
                dfuDeviceDetectionRetryCount++;
                // Abort comes on the eleventh failed poll, when the count reaches 11.
                if (dfuDeviceDetectionRetryCount > MAX_DFU_DEVICE_DETECTION_RETRIES)
                {
                    ShowErrorAndAbort("Unable to detect device in DFU mode.");
                    return;
                }

                dfuDeviceDetectionTimer.Change(DFU_DEVICE_DETECTION_TIMER_INTERVAL, Timeout.Infinite);
            }
        }

        private delegate void DeviceRemovalPromptDelegate();
        /// <summary>
        /// Repeats the message box until the device is gone from USB. Only then are Next and Cancel
        /// enabled.
        /// </summary>
        private void PromptForDeviceRemoval()
        {
            labelStatus.Text = Properties.Resources.FirmwareUpdateCompleted;

            // For the donatello product, only the update-mode product ID is checked. For all
            // others, the device must also be absent under its normal-mode product ID.
            if (owner.FirmwareUpdateModeUsbProductId == MainForm.DONATELLO_DFU_USB_PRODUCT_ID)
            {
                do
                {
                    MessageBox.Show("Please unplug and plug the power cord to\nthe speakerphone to finalize the upgrade.",
                        Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                while (owner.DeviceManager.IsUsbDevicePresent(MainForm.GN_OBROLIN_USB_VENDOR_ID, owner.FirmwareUpdateModeUsbProductId));
            }
            else
            {
                bool isStillEnumerated;
                do
                {
                    MessageBox.Show("Please unplug the device from the\ncomputer to finalize the upgrade.",
                        Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    isStillEnumerated = owner.DeviceManager.IsUsbDevicePresent(MainForm.GN_OBROLIN_USB_VENDOR_ID, owner.FirmwareUpdateModeUsbProductId) || owner.DeviceManager.IsUsbDevicePresent(MainForm.GN_OBROLIN_USB_VENDOR_ID, owner.NormalModeUsbProductId);
                }
                while (isStillEnumerated);
            }

            owner.EnableNextButton(true);
            allowCancel = true;
        }

        /// <summary>
        /// Returns true for every device.
        /// </summary>
        private bool IsSerialNumberChangeNeeded(Device device)
        {
            return true;
        }

        /// <summary>
        /// For the motion product only, with firmware at or below 1.32.0, clears bit 0x0002 in
        /// entries 8 and 18 of PS key 0x241A and writes the key back.
        /// </summary>
        private void ChangePowerTableIfNeeded()
        {
            if (owner.FirmwareUpdateModeUsbProductId == MainForm.MOTION_DFU_USB_PRODUCT_ID)
            {
                CsrPsKeyReadWrite.ReturnCode returnCode;
                CsrPsKeyReadWrite.CsrPsKeyReaderWriter csrPsKeyReaderWriter = new CsrPsKeyReadWrite.CsrPsKeyReaderWriter();
                // Close runs on every path after this call, including when Open fails.
                returnCode = csrPsKeyReaderWriter.Open();
                if (returnCode == CsrPsKeyReadWrite.ReturnCode.Success)
                {
                    System.Version version = csrPsKeyReaderWriter.ReadFirmwareVersion();
                    // Version comparison is by component. 1.32.0 gives 0 and 1.31.9 gives a
                    // negative value, so both are patched. 1.32.1 is skipped. A two-part 1.32
                    // compares below 1.32.0, so it is patched too.
                    if (version.CompareTo(new System.Version("1.32.0")) <= 0)
                    {
                        Trace.WriteLine("Updating power table");
                        int numLengthRead = 0;
                        // The buffer holds up to 40 words. Indexes 8 and 18 are then changed
                        // without checking numLengthRead.
                        ushort[] powerTable = new ushort[40];

                        returnCode = csrPsKeyReaderWriter.ReadPsKey(0x241A, powerTable.Length, powerTable, out numLengthRead);
                        if (returnCode != CsrPsKeyReadWrite.ReturnCode.Success)
                        {
                            Trace.WriteLine("Unable to read power table");
                            csrPsKeyReaderWriter.Close();
                            return;
                        }

                        ushort value = powerTable[8];
                        value &= unchecked((ushort)~0x0002);
                        powerTable[8] = value;

                        value = powerTable[18];
                        value &= unchecked((ushort)~0x0002);
                        powerTable[18] = value;

                        // Only the numLengthRead words that were read are written back.
                        returnCode = csrPsKeyReaderWriter.WritePsKey(0x241A, powerTable, numLengthRead);
                        if (returnCode != CsrPsKeyReadWrite.ReturnCode.Success)
                        {
                            Trace.WriteLine("Unable to update power table");
                            csrPsKeyReaderWriter.Close();
                            return;
                        }

                        Trace.WriteLine(String.Format("{0} values written to PS key 0x241A", numLengthRead));
                    }
                }
                csrPsKeyReaderWriter.Close();
            }
        }

        private delegate void ShowErrorMessageDelegate(String message);

        /// <summary>
        /// Re-runs itself on the UI thread through Invoke, so timer and engine threads wait until
        /// the message box is closed.
        /// </summary>
        private void ShowErrorAndAbort(String errorMsg)
        {
            if (owner.InvokeRequired)
            {
                owner.Invoke(new ShowErrorMessageDelegate(ShowErrorAndAbort), errorMsg);
                return;
            }

            String messageBoxText = errorMsg;
            messageBoxText += "\n\nTo recover the device follow these steps:\n"
            + "1. Exit the Firmware Updater application.\n"
            + "2. Unplug the device from USB.\n"
            + "3. Insert device into the same USB port again.\n"
            + "4. Run the Firmware Updater again.";
            MessageBox.Show(messageBoxText, Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            labelStatus.Text = errorMsg;
            labelProgress.Text = "";
            owner.EnableNextButton(true);
            allowCancel = true;
            // Returning to Idle makes any later completion callback match no case, so no further
            // step starts after an abort.
            currentState = CsrDfuState.Idle;
        }
        #endregion
    }
}
