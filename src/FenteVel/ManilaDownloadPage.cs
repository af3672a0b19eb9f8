/*
 * Updates several firmware targets one after another through the owner's SitelHidFwUpdateApi.
 * OnVisible pushes the targets the build vector asks for onto a stack, pops the first and hands it
 * to backgroundWorker1, whose DoWork checks that Bluetooth is present where needed and calls
 * FirmwareUpdate. The API reports back through OnProgress and OnDeviceAbsent, which request state
 * changes with EnterStateAsync, queued onto the owner's UI thread. In EnterState, COMPLETED either
 * starts the next target or, once the stack is empty, asks the device to boot normally. REBOOTED
 * and ERROR close the device and clean up the API, and ERROR is final, so later state changes are
 * ignored.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;
using FenteVel.Properties;

namespace FenteVel
{
    /// <summary>
    /// A wizard page that uses the Sitel HID firmware updater for the Manila products. 
    /// </summary>
    public partial class ManilaDownloadPage : Form, IWizardPage
    {
        /// <summary>
        /// OnVisible sets START, and OnProgress sets CHECKING through VERIFYING directly as
        /// statuses arrive. COMPLETED, REBOOTED and ERROR are set only by EnterState.
        /// </summary>
        enum State
        {
            START,
            CHECKING,
            ERASING,
            WRITING,
            VERIFYING,
            COMPLETED,
            REBOOTED,
            ERROR
        }

        delegate void StateTransitionDelegate(State newState);

        /// <summary>
        /// One pending update: the target id, its image file, and the title shown while it runs.
        /// </summary>
        struct UpdateTarget
        {
            public SitelHidFwuWrapper.Target targetId;
            public string filename;
            public string statusMessage;
            public UpdateTarget(SitelHidFwuWrapper.Target targetId, string filename, string statusMessage)
            {
                this.targetId = targetId;
                this.filename = filename;
                this.statusMessage = statusMessage;
            }
        }

        private MainForm owner;
        /// <summary>
        /// Shared by OnProgress, OnDeviceAbsent and EnterState. Once it is ERROR, EnterState and
        /// OnProgress leave it unchanged.
        /// </summary>
        private State currentState;
        private bool allowCancel;
        /// <summary>
        /// The number of targets pushed in OnVisible, used as the divisor for overall progress.
        /// OnVisible returns before any update starts when it is zero.
        /// </summary>
        private int totalDownloads;

        SitelHidFwuWrapper.SitelHidFwUpdateApi api;
        /// <summary>
        /// The top entry is the next target to update. Because the stack is last-in-first-out,
        /// targets are pushed in the reverse of the order they run.
        /// </summary>
        Stack<UpdateTarget> updateTargetStack;
        /// <summary>
        /// Created once in the constructor and reused by every EnterStateAsync call.
        /// </summary>
        StateTransitionDelegate stateTransitionHandler;

        public ManilaDownloadPage(MainForm parent)
        {
            owner = parent;
            updateTargetStack = new Stack<UpdateTarget>();
            stateTransitionHandler = new StateTransitionDelegate(this.EnterState);

            InitializeComponent();
        }

        public Panel MainPanel
        {
            get
            {
                return panel1;
            }
        }

        #region IWizardPage Members

        public bool OnNext()
        {
            return true;
        }

        public bool OnBack()
        {
            return true;
        }

        public bool OnCancel()
        {
            return allowCancel;
        }

        public string OnHelp()
        {
            return null;
        }
        #endregion

        /// <summary>
        /// Called when the page is shown. It hides Back, disables Next, and registers this page's
        /// progress and device-absent handlers on the owner's API before building the work list.
        /// </summary>
        public void OnVisible()
        {
            owner.ShowBackButton(false);
            owner.EnableNextButton(false);
            progressBarCurrentOperation.Value = 0;
            progressBarTotal.Value = 0;
            // Clearing the stack keeps targets from an earlier showing from being run again.
            updateTargetStack.Clear();

            currentState = State.START;
            api = owner.SitelHidFwuAPI;
            api.SetProgressHandler(OnProgress);
            api.SetDeviceAbsentHandler(OnDeviceAbsent);

            BuildVectorInfo buildVector = owner.BuildVector;

            // Add targets on the stack in "reverse order"
            if (buildVector.UpdateBluetoothFirmware)
            {
                // Add Bluetooth firmware before the headset
                this.updateTargetStack.Push(new UpdateTarget(SitelHidFwuWrapper.Target.BASE_PS_KEYS, buildVector.BasePsKeysFilename, "Updating base configuration keys"));
                this.updateTargetStack.Push(new UpdateTarget(SitelHidFwuWrapper.Target.BASE_BLUETOOTH, buildVector.BluetoothFirmwareFilename, "Updating base Bluetooth firmware"));
            }

            if (buildVector.UpdateBaseProcessorFirmware)
            {
                this.updateTargetStack.Push(new UpdateTarget(SitelHidFwuWrapper.Target.BASE_PROCESSOR, buildVector.BaseProcessorFirmwareFilename, "Updating base firmware"));
            }

            // Count > 0 means a base target was pushed, which forces the three headset targets in
            // as well.
            if (buildVector.UpdateHeadsetFirmware || updateTargetStack.Count > 0)
            {
                // The headset targets are always updated when any other target is updated.
                this.updateTargetStack.Push(new UpdateTarget(SitelHidFwuWrapper.Target.HEADSET_PS_KEYS, buildVector.HeadsetPsKeysFilename, "Updating headset configuration keys"));
                this.updateTargetStack.Push(new UpdateTarget(SitelHidFwuWrapper.Target.HEADSET_BLUETOOTH, buildVector.HeadsetFirmwareFilename, "Updating headset Bluetooth firmware"));
                this.updateTargetStack.Push(new UpdateTarget(SitelHidFwuWrapper.Target.HEADSET_SPEECH, buildVector.Headset2ndProcessorFilename, "Updating headset co-processor firmware"));
            }

            // Worked example: with every flag set there are six pushes, and the targets run as
            // headset speech, headset Bluetooth, headset keys, base processor, base Bluetooth,
            // then base keys. With only the base processor flag set, the total is 1 + 3 = 4.
            totalDownloads = this.updateTargetStack.Count;

            if (totalDownloads == 0)
            {
                return;
            }

            UpdateTarget targetInfo = this.updateTargetStack.Pop();
            labelTitle.Text = targetInfo.statusMessage;
            // A token 5% shows activity before the first target completes.
            progressBarTotal.Value = 5;
            allowCancel = false;

            if (owner.BuildVectorFilename != null)
            {
                // Store these recovery settings in case user has to reattach the headset and run again.
                Settings.Default.RecoveryFirmwareFilename = owner.BuildVectorFilename;
                Settings.Default.RecoveryProductId = owner.FirmwareUpdateModeUsbProductId;
                Settings.Default.Save();
            }

            Trace.WriteLine("Calling FirmwareUpdate() for target " + targetInfo.targetId);
            // The target is passed as e.Argument to backgroundWorker1_DoWork on a worker thread.
            backgroundWorker1.RunWorkerAsync(targetInfo); // triggers API.FirmwareUpdate
        }

        /// <summary>
        /// BeginInvoke queues EnterState on the owner's UI thread and returns at once. Callers
        /// already inside an Invoke therefore do not wait on EnterState, which may sleep and pump
        /// messages.
        /// </summary>
        void EnterStateAsync(State newState)
        {
            this.owner.BeginInvoke(this.stateTransitionHandler, new object[] { newState });
        }

        void EnterState(State newState)
        {
            // ERROR is terminal, so any transition queued after it is dropped.
            if (currentState == State.ERROR)
            {
                return;
            }
            currentState = newState;

            switch (newState)
            {
                case State.COMPLETED:
                    progressBarCurrentOperation.Value = 100;
                    // The current target was popped before it ran, so the stack holds only targets
                    // still waiting. For example, with 6 total and 5 waiting, 100 * 1 / 6 gives 16
                    // by integer division.
                    progressBarTotal.Value = 100 * (totalDownloads - updateTargetStack.Count) / totalDownloads;
                    if (updateTargetStack.Count == 0) // we have reached the last image
                    {
                        labelStatus.Text = "Returning to normal mode";

                        progressBarCurrentOperation.Value = 100;
                        progressBarTotal.Value = 100;

                        allowCancel = true;
                        System.Threading.Thread.Sleep(1000);
                        // After the last image, the device is told to boot normally. The
                        // FINISHED_DOWNLOAD report that follows moves the page to REBOOTED.
                        api.BootNormal();
                    }
                    else
                    {
                        // ES_SYSTEM_REQUIRED resets the Windows idle timer, so the system does not
                        // sleep between targets.
                        NativeMethods.SetThreadExecutionState(NativeMethods.ES_SYSTEM_REQUIRED);

                        progressBarCurrentOperation.Value = 0;

                        UpdateTarget targetInfo = updateTargetStack.Pop();
                        labelTitle.Text = targetInfo.statusMessage;

                        System.Threading.Thread.Sleep(1000);

                        // Background worker should have completed
                        while (backgroundWorker1.IsBusy)
                        {
                            // RunWorkerAsync throws while the worker is busy, so the loop waits
                            // for the previous DoWork to return. DoEvents keeps the UI thread
                            // serving Invoke calls during the wait, and that can run OnProgress,
                            // OnDeviceAbsent or a queued EnterState.
                            System.Windows.Forms.Application.DoEvents();
                        }

                        // An ERROR handled while pumping has already cleaned up the API.
                        if (currentState == State.ERROR)
                        {
                            break;
                        }

                        Trace.WriteLine("Calling FirmwareUpdate() for target " + targetInfo.targetId);
                        backgroundWorker1.RunWorkerAsync(targetInfo); // triggers API.FirmwareUpdate
                    }
                    break;

                case State.REBOOTED:
                    // Reached only from a FINISHED_DOWNLOAD report. It releases the API before
                    // enabling Next.
                    api.CloseDevice();
                    api.Cleanup();

                    labelTitle.Text = "";
                    labelStatus.Text = "Firmware update completed";
                    labelBottomStatus.Visible = false;
                    progressBarCurrentOperation.Value = 100;
                    progressBarTotal.Value = 100;
                    owner.EnableNextButton(true);
                    allowCancel = true;

                    // Reset recovery settings
                    Settings.Default.RecoveryFirmwareFilename = "";
                    Settings.Default.RecoveryProductId = 0;
                    Settings.Default.Save();
                    break;

                case State.ERROR:
                    // Releases the API first, then shows the recovery steps. Next and Cancel are
                    // enabled so the user can leave the wizard.
                    api.CloseDevice();
                    api.Cleanup();

                    labelTitle.Text = "Operation failed";
                    labelBottomStatus.Visible = false;
                    string msg = "Upgrade failed.\n\nTo recover the device follow these steps:\n1. Click Finish to close the Firmware Updater.\n2. Unplug the device from USB.\n3. Power the device off and on.\n4. Insert device into the USB port again.\n5. Run the Firmware Updater again.";
                    MessageBox.Show(msg, Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    owner.EnableNextButton(true);
                    allowCancel = true;
                    break;

             }
        }

        /// <summary>
        /// API progress callback. Off the UI thread, it re-invokes itself synchronously on the
        /// owner's thread. Each phase sets its status text only on entering that phase, so repeated
        /// reports update just the bar.
        /// </summary>
        void OnProgress(SitelHidFwuWrapper.Status status, int percent)
        {
            if (owner.InvokeRequired)
            {
                owner.Invoke(new SitelHidFwuWrapper.SitelHidFwUpdateApi.ProgressHandler(this.OnProgress), new object[] { status, percent });
            }
            else
            {
                Trace.WriteLine(String.Format("OnProgress: status: {0}, percent: {1}", status.ToString(), percent));
                // ERROR is final, so a late report changes nothing.
                if (currentState == State.ERROR)
                {
                    return;
                }
                string statusText = null;

                switch (status)
                {
                    case SitelHidFwuWrapper.Status.CHECKING_FIRMWARE:
                        if (currentState != State.CHECKING)
                        {
                            statusText = "Checking firmware...";
                            currentState = State.CHECKING;
                        }
                        // A 100% report during checking or verifying ends the current target and
                        // requests COMPLETED.
                        if (percent == 100) // 100% ... go to next state
                        {
                            this.EnterStateAsync(State.COMPLETED);
                        }
                        break;

                    case SitelHidFwuWrapper.Status.ERASING_FIRMWARE:
                        if (currentState != State.ERASING)
                        {
                            statusText = "Erasing flash...";
                            currentState = State.ERASING;
                        }
                        break;

                    case SitelHidFwuWrapper.Status.WRITING_FIRMWARE:
                        if (currentState != State.WRITING)
                        {
                            statusText = "Writing firmware...";
                            currentState = State.WRITING;
                        }
                        break;

                    case SitelHidFwuWrapper.Status.VERIFYING_FIRMWARE:
                        if (currentState != State.VERIFYING)
                        {
                            statusText = "Verifying firmware...";
                            currentState = State.VERIFYING;
                        }
                        if (percent == 100)
                        {
                            this.EnterStateAsync(State.COMPLETED);
                        }
                        break;

                    case SitelHidFwuWrapper.Status.FINISHED_DOWNLOAD:
                        statusText = "Returned to normal mode";
                        // Reported after BootNormal, and it leads to the REBOOTED cleanup.
                        this.EnterStateAsync(State.REBOOTED);
                        break;

                    case SitelHidFwuWrapper.Status.ERR_CHECK_FW_FAILED:
                    case SitelHidFwuWrapper.Status.ERR_ERASE_FLASH:
                    case SitelHidFwuWrapper.Status.ERR_WRITE_FW:
                    case SitelHidFwuWrapper.Status.ERR_TARGET_NOT_FOUND:
                    case SitelHidFwuWrapper.Status.ERR_TARGET_TYPE_NOT_SUPPORTED:
                    case SitelHidFwuWrapper.Status.ERR_BAD_FW_VERSION: 
                        // The error enum's name becomes the status text, and the page moves to
                        // ERROR.
                        statusText= status.ToString();
                        this.EnterStateAsync(State.ERROR);
                        break;

                    // IDLE and the waiting statuses change neither state nor text, but still
                    // update the bar below.
                    case SitelHidFwuWrapper.Status.IDLE:
                        break;

                    case SitelHidFwuWrapper.Status.WAITING_FOR_DEVICE:
                        // Keep work in progress ...
                        break;

                    case SitelHidFwuWrapper.Status.WAITING_FOR_DEVICE_RECONNECT:
                        // Keep work in progress ...
                        break;
                        
                    default:
                        // Any status not listed above is treated as a failure.
                        statusText = status.ToString();
                        this.EnterStateAsync(State.ERROR);
                        break;
                }
                if (statusText!= null)
                {
                    labelStatus.Text = statusText; // update state immediately
                }
                // Runs for every non-ERROR report, error statuses included. percent is written
                // directly into a bar with the default range of 0 to 100.
                progressBarCurrentOperation.Value = percent;
            }
        }

        /// <summary>
        /// Device-removal callback. A removal counts as a failure only during START or an active
        /// phase, or in COMPLETED while targets remain. After the last image, removal is expected
        /// during the normal reboot.
        /// </summary>
        void OnDeviceAbsent()
        {
            Trace.WriteLine(String.Format("OnDeviceAbsent callback from SitelHidFwu DLL. currentState: {0}", currentState));

            // Only show message if it happened during update
            if (currentState == State.START || currentState == State.CHECKING || currentState == State.ERASING || 
                currentState == State.WRITING || currentState == State.VERIFYING || 
                (currentState == State.COMPLETED && updateTargetStack.Count > 0) ) // devices may be removed as last step of a complete update
            {
                // The label is set synchronously on the UI thread, and the ERROR transition is
                // queued after it.
                this.owner.Invoke((MethodInvoker)delegate
                {
                    labelStatus.Text = "Device removed during update";
                });
                this.EnterStateAsync(State.ERROR);
            }
        }

        /// <summary>
        /// Runs on the worker thread, so every label change goes through owner.Invoke. An error
        /// here ends DoWork without calling FirmwareUpdate.
        /// </summary>
        private void backgroundWorker1_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            UpdateTarget workTarget;
            workTarget = (UpdateTarget) e.Argument;

            if (workTarget.targetId == SitelHidFwuWrapper.Target.BASE_BLUETOOTH)
            {
                // Base Bluetooth presence is queried through the BASE_PROCESSOR target id, and
                // headset Bluetooth presence through HEADSET_SPEECH below.
                if (!api.IsBluetoothPresent(SitelHidFwuWrapper.Target.BASE_PROCESSOR))
                {
                    owner.Invoke((MethodInvoker)delegate
                    {
                        labelStatus.Text = "Base Bluetooth target not present";
                    });

                    this.EnterStateAsync(State.ERROR);
                    return;
                }
            }
            else if (workTarget.targetId == SitelHidFwuWrapper.Target.HEADSET_BLUETOOTH)
            {
                if (!api.IsBluetoothPresent(SitelHidFwuWrapper.Target.HEADSET_SPEECH))
                {
                    owner.Invoke((MethodInvoker)delegate
                    {
                        labelStatus.Text = "Headset Bluetooth target not present";
                    });
                    this.EnterStateAsync(State.ERROR);
                    return;
                }
            }

            // Only a false return is handled here. Progress and completion of an accepted update
            // arrive through OnProgress.
            if (!api.FirmwareUpdate(workTarget.targetId, workTarget.filename))
            {
                owner.Invoke((MethodInvoker)delegate
                {
                    labelStatus.Text = "Firmware update failed";
                });
                this.EnterStateAsync(State.ERROR);
            }

        }
    }
}
