/*
 * Wizard page that puts up to three targets (the headset, the base display processor and the
 * BlueCore processor) into DFU mode one at a time and waits for each to appear over USB. OnVisible
 * resets the DFU flags and device names in the owner's build vector, sends the first switch
 * request, saves recovery settings and starts a 5000 ms timer. Each tick polls only the target
 * that has been switched but not yet named. Once that target is found, its name is stored and
 * SwitchNextTargetToDfuMode requests the next one, in the same headset, base, BlueCore order. Next
 * is enabled only when AreAllDfuDevicesPresent sees a name for every target to update, and Cancel
 * stays blocked until detection gives up.
 */
#region Using Directives

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using FenteVel.Properties;

#endregion

namespace FenteVel
{
    public partial class ApacheDfuModePage : Form, IWizardPage
    {
        #region Constants

        #region Public constants

        #endregion

        #region Private constants
        /// <summary>
        /// Counted per target, because SwitchNextTargetToDfuMode resets the count. With the
        /// designer's 5000 ms interval, 200 misses take at least 1000 seconds, about 17 minutes,
        /// since the timer is stopped while each tick runs.
        /// </summary>
        private const int MAX_RETRY_COUNT = 200; // If the retry count for detecting DFU device drivers reach this number
                                                 // then give up waiting for the device drivers to load by themselves.
        private const int WARNING_RETRY_COUNT = 6; // If it hasn't suceeded at this point show the warning icon.

        /// <summary>
        /// Vendor ID and the three product IDs that each target shows on USB once in DFU mode.
        /// IsUsbDevicePresent is asked about one pair per target.
        /// </summary>
        private const int DFU_VENDOR_ID = 0x0B0E;
        private const int PID_DFU_HEADSET = 0x1000;
        private const int PID_DFU_BLUECORE = 0x1001;
        private const int PID_DFU_STM = 0x1002;

        /// <summary>
        /// A permission parameter read from the device must equal this value for a switch request
        /// to count as accepted. Any other value ends the request with an error box.
        /// </summary>
        private const int FW_UPDATE_PERMISSION_READY = 0;
        #endregion

        #endregion

        #region Fields
        /// <summary>
        /// Main wizard window. It supplies button and cursor control, the build vector, the device
        /// manager and the two DFU APIs.
        /// </summary>
        private MainForm owner;
        /// <summary>
        /// Used to send the switch requests; it is set from GetSelectedDevice on the non-recovery
        /// path of OnVisible.
        /// </summary>
        private GNDeviceManager.Device device;
        /// <summary>
        /// State for the whole flow. The Update* flags say which targets to update, the *InDfuMode
        /// flags which have been asked to switch, and the *DfuDeviceName fields which have been
        /// found; a non-null name is what marks a target done.
        /// </summary>
        private BuildVectorInfo buildVectorInfo;
        /// <summary>
        /// Misses for the current target only. Every SwitchNextTargetToDfuMode call resets it to
        /// zero, and ticks compare it against WARNING_RETRY_COUNT and MAX_RETRY_COUNT.
        /// </summary>
        private int dfuDeviceDetectionRetryCount;
        /// <summary>
        /// Set again on each OnVisible, so the how-to-recover message appears at most once per
        /// visit.
        /// </summary>
        private bool showHowToExitDfuModeMessage;

        /// <summary>
        /// False from OnVisible until a tick gives up on detection or a switch request fails. While
        /// it is false, OnCancel refuses.
        /// </summary>
        private bool allowCancel;
        /// <summary>
        /// Number of targets in this run; the base counts once, however many of firmware, language
        /// pack and graphics are set.
        /// </summary>
        private int totalUpdateTargets;
        /// <summary>
        /// 1-based index of the target last requested, shown as "component N of M" in the status
        /// labels.
        /// </summary>
        private int updateTargetCounter;
        #endregion

        #region Contructors

        /// <summary>
        /// The owner reference is stored first. InitializeComponent then builds the panel, labels
        /// and detection timer, whose Tick is wired to timerDfuDeviceDetection_Tick.
        /// </summary>
        public ApacheDfuModePage(MainForm parent)
        {
            // Save a reference to the owning main wizard window
            this.owner = parent;

            // Required for Windows Form Designer support
            this.InitializeComponent();
        }

        #endregion

        #region Properties
        /// <summary>
        /// Panel holding all controls; the tick also checks its Visible and IsHandleCreated to stop
        /// polling once the page is gone.
        /// </summary>
        public Panel MainPanel
        {
            get { return this.panel1; }
        }
        #endregion

        #region Methods

        #region Public methods
        // Called when user clicks back button
        public bool OnBack()
        {
            // Going back stops polling, so no tick acts on a page that is not shown; returning
            // true lets the wizard move.
            owner.RestoreCursor();
            this.timerDfuDeviceDetection.Stop();
            return true;
        }

        // Called when user clicks next button
        public bool OnNext()
        {
            // Checked again rather than trusting the button state. Only when every requested
            // target has a name is confirmation asked for.
            if (this.AreAllDfuDevicesPresent())
            {
                // Stopped before the modal confirmation so no tick fires while the box is open; it
                // is not restarted if the user declines.
                this.timerDfuDeviceDetection.Stop();

                // The resource text uses '|' as a line break, turned into '\n' here. Only OK
                // returns true and lets the wizard advance.
                if (MessageBox.Show(this.owner, Resources.ConfirmDfu.Replace('|', '\n'),
                    Resources.MessageBoxTitle, 
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
                {
                    return true;
                }

                return false;
            }
            else
            {
                // Shows a hint and falls through to return false, so the page stays.
                MessageBox.Show("Some components in the system are not yet available in DFU mode.\n" +
                    "Make sure all drivers have been installed and try again.",
                    Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);

            }

            return false;
        }

        // Called when user clicks cancel and when the application is closing
        public bool OnCancel()
        {
            // allowCancel becomes true only when a tick gives up on detection or a switch request
            // fails, so until then both the Cancel button and closing are refused.
            if (!this.allowCancel)
            {
                // Do not allow cancel because FW image wouldn't 
                // be updated and the device would appear dead.
                return false;
            }

            owner.RestoreCursor();
            this.timerDfuDeviceDetection.Stop();

            // The flag is cleared after showing, so a second OnCancel in the same visit, such as
            // Cancel followed by closing, does not repeat the message.
            if (this.showHowToExitDfuModeMessage)
            {
                MessageBox.Show("Your device is in firmware update mode.\nTo recover the device you need to power cycle\n" +
                "the device and run the Firmware Updater again.", Resources.MessageBoxTitle, 
                MessageBoxButtons.OK, MessageBoxIcon.Warning);

                this.showHowToExitDfuModeMessage = false;
            }

            return true;
        }

        //Called when user clicks Help button
        public string OnHelp()
        {
            // Name of the help page for this step, returned to the caller to open.
            return "DFU_Driver_Installation.htm";
        }

        /// <summary>
        /// Runs each time the page is shown. It clears status labels and icons, blocks Next and
        /// Cancel, and wipes every DFU flag and name, so an earlier visit cannot make a target look
        /// already switched or found.
        /// </summary>
        public void OnVisible()
        {
            this.labelStatusHeadset.Text = "";
            this.labelStatusStm.Text = "";
            this.labelStatusBlueCore.Text = "";

            this.pictureBoxHeadset.Visible = false;
            this.pictureBoxStm.Visible = false;
            this.pictureBoxBlueCore.Visible = false;

            this.showHowToExitDfuModeMessage = true;
            this.allowCancel = false;

            owner.EnableBackButton(true);
            owner.EnableNextButton(false);
            owner.EnableCancelButton(false);
            // Lets the label and button changes paint before the device calls below run.
            Application.DoEvents();

            this.buildVectorInfo = this.owner.BuildVector;

            // Only the *InDfuMode and *DfuDeviceName fields are reset here; the Update* flags
            // chosen earlier are kept and decide which targets are handled.
            this.buildVectorInfo.BaseProcessorInDfuMode = false;
            this.buildVectorInfo.BaseProcessorDfuDeviceName = null;
            this.buildVectorInfo.BluetoothProcessorInDfuMode = false;
            this.buildVectorInfo.BluetoothProcessorDfuDeviceName = null;
            this.buildVectorInfo.HeadsetInDfuMode = false;
            this.buildVectorInfo.HeadsetDfuDeviceName = null;

            // Recovery path: the device is already in DFU mode. BlueCore is always marked as
            // needing an update and as switched, so SwitchNextTargetToDfuMode skips it and the
            // tick polls for it. The headset and base are added only if their DFU product IDs are
            // on USB now.
            if (this.owner.GetDeviceToRecover() != null)
            {
                // Make sure that we are prepared to recover both BlueCore and STM32 FW.
                this.buildVectorInfo.UpdateBluetoothFirmware = true;

                this.buildVectorInfo.BluetoothProcessorInDfuMode = true; // We are already in DFU mode...

                if (this.owner.DeviceManager.IsUsbDevicePresent(DFU_VENDOR_ID, PID_DFU_HEADSET))
                {
                    this.buildVectorInfo.HeadsetInDfuMode = true;
                    this.buildVectorInfo.UpdateHeadsetFirmware = true;
                }

                if (this.owner.DeviceManager.IsUsbDevicePresent(DFU_VENDOR_ID, PID_DFU_STM))
                {
                    // A base found in DFU mode is recovered in full: firmware, graphics and
                    // language pack.
                    this.buildVectorInfo.BaseProcessorInDfuMode = true;
                    this.buildVectorInfo.UpdateBaseProcessorFirmware = true;
                    this.buildVectorInfo.UpdateGraphics = true;
                    this.buildVectorInfo.UpdateLanguagePack = true;
                }

                // Example: with only the STM product ID present, the base and BlueCore give 2
                // targets. The label goes on the first target the tick will poll, in the order
                // headset, base, BlueCore.
                this.totalUpdateTargets = this.GetNumberOfUpdateTargets();

                if (this.buildVectorInfo.UpdateHeadsetFirmware)
                {
                    this.labelStatusHeadset.Text = "Preparing Fenlario system component 1 of " + this.totalUpdateTargets + " for firmware update...";
                    this.pictureBoxHeadset.Visible = true; // Yellow search icon
                }
                else if (this.buildVectorInfo.UpdateBaseProcessorFirmware)
                {
                    this.labelStatusStm.Text = "Preparing Fenlario system component 1 of " + this.totalUpdateTargets + " for firmware update...";
                    this.pictureBoxStm.Visible = true; // Yellow search icon
                }
                else
                {
                    this.labelStatusBlueCore.Text = "Preparing Fenlario system component 1 of " + this.totalUpdateTargets + " for firmware update...";
                    this.pictureBoxBlueCore.Visible = true; // Yellow search icon
                }
            }
            else
            {
                // Check that the currently selected device has the correct PID
                this.device = this.owner.GetSelectedDevice();
                // Without a selected device no switch request can be sent, so the wizard returns
                // to the start page.
                if (this.device == null)
                {
                    MessageBox.Show(Resources.HeadsetConnectionNeeded,
                    Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);

                    this.owner.GotoStartPage();
                    return;
                }
            }

            // Keep track of the currently selected update target and how many are remaining
            this.totalUpdateTargets = this.GetNumberOfUpdateTargets();
            // SwitchNextTargetToDfuMode raises this to 1 before building its label text.
            this.updateTargetCounter = 0;

            // If the first request fails, an error has already been shown. The page then stays
            // with Back enabled and no polling.
            if (this.SwitchNextTargetToDfuMode())
            {
                // Save DFU file name and product ID to be used if the tool should fail
                if (this.owner.BuildVectorFilename != null)
                {
                    // Saved only after the first switch succeeded and a build vector file name is
                    // known.
                    Settings.Default.RecoveryFirmwareFilename = owner.BuildVectorFilename;
                    Settings.Default.RecoveryProductId = owner.FirmwareUpdateModeUsbProductId;
                    Settings.Default.Save();
                }

                // The wait cursor and disabled Back stay until a tick calls RestoreCursor, on
                // success or on giving up.
                owner.UseWaitCursor = true;
                owner.EnableBackButton(false);

                // Start polling for the DFU devices being detected
                this.timerDfuDeviceDetection.Start();
            }
        }

        /// <summary>
        /// Requests DFU mode for the first target, in the order headset, base, BlueCore, that is
        /// set to update, not yet asked to switch and not yet named. Before choosing, it increments
        /// the counter and resets the retry count. It returns false only after an error box, when a
        /// permission read gives a value other than FW_UPDATE_PERMISSION_READY or throws.
        /// </summary>
        private bool SwitchNextTargetToDfuMode()
        {
            // Switch product to DFU mode
            this.updateTargetCounter++;

            string searchText = "Preparing Fenlario system component " + this.updateTargetCounter + " of " + this.totalUpdateTargets + " for firmware update...";

            this.dfuDeviceDetectionRetryCount = 0;
            // The *InDfuMode flag is set only after the device accepts, so the tick starts polling
            // for this target only from then on.
            if (this.buildVectorInfo.UpdateHeadsetFirmware &&
                !this.buildVectorInfo.HeadsetInDfuMode && (this.buildVectorInfo.HeadsetDfuDeviceName == null))
            {
                try
                {
                    if (this.device.GetIntegerParameter("DOCKED_HEADSET_FIRMWARE_UPDATE_PERMISSION") !=
                        FW_UPDATE_PERMISSION_READY)
                    {
                        MessageBox.Show("Headset firmware update request failed", 
                            Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);

                        return false;
                    }

                    this.labelStatusHeadset.Text = searchText;
                    this.pictureBoxHeadset.Visible = true; // Yellow search icon
                    this.buildVectorInfo.HeadsetInDfuMode = true;
                }
                catch (Exception e)
                {
                    MessageBox.Show("Failed to switch headset to firmware update mode.\n" +
                        "Error: " + e.Message, 
                        Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);

                    return false;
                }
            }
            else if ((this.buildVectorInfo.UpdateBaseProcessorFirmware ||
                this.buildVectorInfo.UpdateLanguagePack ||
                this.buildVectorInfo.UpdateGraphics) &&
                !this.buildVectorInfo.BaseProcessorInDfuMode &&
                (this.buildVectorInfo.BaseProcessorDfuDeviceName == null))
            {
                try
                {
                    // The base is one target for firmware, language pack and graphics together,
                    // which matches GetNumberOfUpdateTargets and AreAllDfuDevicesPresent.
                    if (this.device.GetIntegerParameter("BASE_STM32_FIRMWARE_UPDATE_PERMISSION") !=
                        FW_UPDATE_PERMISSION_READY)
                    {
                        MessageBox.Show("Base firmware update request failed", 
                            Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);

                        return false;
                    }

                    this.buildVectorInfo.BaseProcessorInDfuMode = true;
                    this.labelStatusStm.Text = searchText;
                    this.pictureBoxStm.Visible = true; // Yellow search icon
                }
                catch (Exception e)
                {
                    MessageBox.Show("Failed to switch display processor to firmware update mode.\n" +
                        "Error: " + e.Message,
                        Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);

                    return false;
                }
            }
            else if (this.buildVectorInfo.UpdateBluetoothFirmware &&
                !this.buildVectorInfo.BluetoothProcessorInDfuMode && (this.buildVectorInfo.BluetoothProcessorDfuDeviceName == null))
            {
                try
                {
                    // BlueCore comes last. In recovery its flag is preset, so this branch is
                    // skipped.
                    if (this.device.GetIntegerParameter("BASE_BLUECORE_FIRMWARE_UPDATE_PERMISSION") !=
                        FW_UPDATE_PERMISSION_READY)
                    {
                        MessageBox.Show("Base bluetooth firmware update request failed", 
                            Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);

                        return false;
                    }

                    this.buildVectorInfo.BluetoothProcessorInDfuMode = true;
                    this.labelStatusBlueCore.Text = searchText;
                    this.pictureBoxBlueCore.Visible = true; // Yellow search icon
                }
                catch (Exception e)
                {
                    MessageBox.Show("Failed to switch base processor to firmware update mode.\n" +
                        "Error: " + e.Message,
                        Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);

                    return false;
                }
            }

            // When no target qualifies, nothing else changes and true is returned. Example: with
            // all three switched, a call still raises updateTargetCounter but picks no branch.
            return true;
        }

        /// <summary>
        /// True once every requested target has a DFU device name; a target not requested never
        /// blocks. With no Update* flag set, it returns true at once.
        /// </summary>
        private bool AreAllDfuDevicesPresent()
        {
            if (this.buildVectorInfo.UpdateHeadsetFirmware && (this.buildVectorInfo.HeadsetDfuDeviceName == null))
            {
                return false;
            }

            if (this.buildVectorInfo.UpdateBaseProcessorFirmware ||
                this.buildVectorInfo.UpdateLanguagePack ||
                this.buildVectorInfo.UpdateGraphics)
            {
                if (this.buildVectorInfo.BaseProcessorDfuDeviceName == null)
                {
                    return false;
                }
            }
            
            if (this.buildVectorInfo.UpdateBluetoothFirmware && (this.buildVectorInfo.BluetoothProcessorDfuDeviceName == null))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Gives M in "component N of M". Example: headset firmware plus graphics and language pack
        /// gives 2, because the base items share one target.
        /// </summary>
        private int GetNumberOfUpdateTargets()
        {
            int count = 0;
            if (buildVectorInfo.UpdateHeadsetFirmware)
            {
                count++;
            }

            if (buildVectorInfo.UpdateBaseProcessorFirmware ||
                buildVectorInfo.UpdateLanguagePack ||
                buildVectorInfo.UpdateGraphics)
            {
                count++;
            }

            if (buildVectorInfo.UpdateBluetoothFirmware)
            {
                count++;
            }
            return count;
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Polls one target per tick, in the same order as SwitchNextTargetToDfuMode. When a target
        /// is found it requests the next one. The timer restarts only while something is still
        /// missing, the retry limit has not been hit and no request has failed.
        /// </summary>
        private void timerDfuDeviceDetection_Tick(object sender, EventArgs e)
        {
            // Stopping first keeps ticks from stacking while message boxes or USB queries run.
            // Every path that should keep polling starts it again.
            this.timerDfuDeviceDetection.Stop();

            Trace.WriteLine("timerDfuDeviceDetection_Tick called");

            // If the page is hidden, has no handle or is no longer current, the tick returns
            // without restarting the timer, which ends polling.
            if (!this.MainPanel.Visible || !this.MainPanel.IsHandleCreated || !owner.IsCurrentPage(this))
            {
                return;
            }

            // Headset branch: switched but not yet named. A tick handles at most one target, so
            // later targets wait until this one is found.
            if (this.buildVectorInfo.UpdateHeadsetFirmware && this.buildVectorInfo.HeadsetInDfuMode && (this.buildVectorInfo.HeadsetDfuDeviceName == null))
            {
                this.pictureBoxHeadset.Visible = true;
                if (!this.owner.DeviceManager.IsUsbDevicePresent(DFU_VENDOR_ID, PID_DFU_HEADSET))
                {
                    // Example with 5000 ms: the sixth miss, about 30 seconds in, switches to the
                    // warning icon and text; the 200th miss gives up.
                    this.dfuDeviceDetectionRetryCount++;

                    // Giving up returns without restarting the timer and enables Cancel, while
                    // Back and Next stay disabled.
                    if (this.dfuDeviceDetectionRetryCount >= MAX_RETRY_COUNT)
                    {
                        MessageBox.Show("Unable to detect headset (Fenlario GO 6400) in DFU mode.\nDFU driver installation has probably failed.\nClick the Help button for troubleshooting help.", 
                            Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);

                        this.labelStatusHeadset.Text = "Unable to detect headset (Fenlario GO 6400) in DFU mode.\nClick Help for troubleshooting tips.";
                        this.pictureBoxHeadset.Image = Resources.Warning_mini;
                        this.owner.RestoreCursor();
                        this.allowCancel = true;
                        this.owner.EnableCancelButton(true);
                        return;
                    }
                    else
                    {
                        // Uses equality, not >=, so the text and icon are set once, on the sixth
                        // miss.
                        if (this.dfuDeviceDetectionRetryCount == WARNING_RETRY_COUNT)
                        {
                            this.labelStatusHeadset.Text = "Waiting for DFU driver installation for Fenlario system component " + this.updateTargetCounter + " of " + totalUpdateTargets + "...";
                            this.pictureBoxHeadset.Image = Resources.Warning_mini; // Red warning icon
                        }
                    }
                    this.timerDfuDeviceDetection.Start();
                    return;
                }
                else
                {
                    // The USB product ID shows the device exists, but the name comes from
                    // CsrDfuApi. The first entry starting with "CSR" and containing "PORT3" is
                    // taken, and that name is later excluded when picking the BlueCore device.
                    string[] devices = this.owner.CsrDfuApi.GetAvailableDevices();
                    foreach (string device in devices)
                    {
                        Trace.WriteLine("CSR DFU device name: " + device);

                        if (device.StartsWith("CSR") && device.Contains("PORT3"))
                        {
                            this.buildVectorInfo.HeadsetDfuDeviceName = device;
                            break;
                        }
                    }

                    // If no entry matches, the name stays null and the final check restarts the
                    // timer for another look, without counting a miss.
                    if (this.buildVectorInfo.HeadsetDfuDeviceName != null)
                    {
                        this.labelStatusHeadset.Text = "Fenlario system component " + updateTargetCounter + " of " + totalUpdateTargets + " ready for firmware update";
                        this.pictureBoxHeadset.Image = Resources.Check; // Green check mark icon

                        // If the next request fails, detection gives up as when a device is not
                        // found, so Cancel is offered instead of polling for a target never switched.
                        if (!this.SwitchNextTargetToDfuMode())
                        {
                            this.owner.RestoreCursor();
                            this.allowCancel = true;
                            this.owner.EnableCancelButton(true);
                            return;
                        }
                    }
                }
            }
            else if ((this.buildVectorInfo.UpdateBaseProcessorFirmware || this.buildVectorInfo.UpdateLanguagePack || this.buildVectorInfo.UpdateGraphics) &&
                     this.buildVectorInfo.BaseProcessorInDfuMode && (this.buildVectorInfo.BaseProcessorDfuDeviceName == null))
            {
                // Base branch. Unlike the headset branch, a miss below falls through to the final
                // check, which restarts the timer because the name is still null.
                this.pictureBoxStm.Visible = true;
                if (!this.owner.DeviceManager.IsUsbDevicePresent(DFU_VENDOR_ID, PID_DFU_STM))
                {
                    this.dfuDeviceDetectionRetryCount++;

                    if (this.dfuDeviceDetectionRetryCount >= MAX_RETRY_COUNT)
                    {
                        MessageBox.Show("Unable to detect display processor in DFU mode.\nDFU driver installation has probably failed.\nClick the Help button for troubleshooting help.",
                            Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);

                        this.labelStatusStm.Text = "Unable to detect display processor in DFU mode.\nClick Help for troubleshooting tips.";
                        this.pictureBoxStm.Image = Resources.Warning_mini;
                        this.owner.RestoreCursor();
                        this.allowCancel = true;
                        this.owner.EnableCancelButton(true);
                        return;
                    }
                    else
                    {
                        if (this.dfuDeviceDetectionRetryCount == WARNING_RETRY_COUNT)
                        {
                            this.labelStatusStm.Text = "Waiting for DFU driver installation for Fenlario system component " + this.updateTargetCounter + " of " + totalUpdateTargets + "...";
                            this.pictureBoxStm.Image = Resources.Warning_mini; // Red warning icon
                        }
                    }
                }
                else
                {
                    // The path comes from StDfuApi for the same vendor and product pair; a null
                    // path leaves the target pending for the next tick.
                    this.buildVectorInfo.BaseProcessorDfuDeviceName = this.owner.StDfuApi.GetUsbDevicePath(
                        DFU_VENDOR_ID, PID_DFU_STM);

                    if (this.buildVectorInfo.BaseProcessorDfuDeviceName != null)
                    {
                        this.labelStatusStm.Text = "Fenlario system component " + updateTargetCounter + " of " + totalUpdateTargets + " ready for firmware update";
                        this.pictureBoxStm.Image = Resources.Check; // Green check mark icon

                        // This moves on to the Bluetooth target, if one is requested; a failed
                        // request gives up as above.
                        if (!this.SwitchNextTargetToDfuMode())
                        {
                            this.owner.RestoreCursor();
                            this.allowCancel = true;
                            this.owner.EnableCancelButton(true);
                            return;
                        }
                    }
                }
            }
            else if (this.buildVectorInfo.UpdateBluetoothFirmware && this.buildVectorInfo.BluetoothProcessorInDfuMode && (this.buildVectorInfo.BluetoothProcessorDfuDeviceName == null))
            {
                // BlueCore branch, reached only when the headset and base are named or not
                // requested.
                this.pictureBoxBlueCore.Visible = true;
                if (!this.owner.DeviceManager.IsUsbDevicePresent(DFU_VENDOR_ID, PID_DFU_BLUECORE))
                {
                    this.dfuDeviceDetectionRetryCount++;

                    if (this.dfuDeviceDetectionRetryCount >= MAX_RETRY_COUNT)
                    {
                        MessageBox.Show("Unable to detect base processor in DFU mode.\nDFU driver installation has probably failed.\nClick the Help button for troubleshooting help.",
                            Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);

                        this.labelStatusBlueCore.Text = "Unable to detect base processor in DFU mode.\nClick Help for troubleshooting tips.";
                        this.pictureBoxBlueCore.Image = Resources.Warning_mini;
                        this.owner.RestoreCursor();
                        this.allowCancel = true;
                        this.owner.EnableCancelButton(true); 
                        return;
                    }
                    else
                    {
                        if (this.dfuDeviceDetectionRetryCount == WARNING_RETRY_COUNT)
                        {
                            this.labelStatusBlueCore.Text = "Waiting for DFU driver installation for Fenlario system component " + updateTargetCounter + " of " + totalUpdateTargets + "...";
                            this.pictureBoxBlueCore.Image = Resources.Warning_mini; // Red warning icon
                        }
                    }
                }
                else
                {
                    // Check for a second device on the same USB interface
                    string[] devices = this.owner.CsrDfuApi.GetAvailableDevices();
                    // Takes the first "CSR" entry that differs from the headset's name. If the
                    // headset is not updated, its name is null, Equals(null) is false, and the
                    // first "CSR" entry is taken.
                    foreach (string device in devices)
                    {
                        Trace.WriteLine("CSR DFU device name: " + device);

                        if (device.StartsWith("CSR") &&
                            !device.Equals(this.buildVectorInfo.HeadsetDfuDeviceName))
                        {
                            this.buildVectorInfo.BluetoothProcessorDfuDeviceName = device;
                            break;
                        }
                    }

                    // No switch follows, because BlueCore is the last target; the final check
                    // decides whether Next is enabled.
                    if (this.buildVectorInfo.BluetoothProcessorDfuDeviceName != null)
                    {
                        this.labelStatusBlueCore.Text = "Fenlario system component " + updateTargetCounter + " of " + totalUpdateTargets + " ready for firmware update";
                        this.pictureBoxBlueCore.Image = Resources.Check; // Green check mark icon
                    }
                }
            }

            // On success polling ends: the timer stays stopped, the cursor is restored and Next is
            // enabled. Otherwise another tick is scheduled.
            if (this.AreAllDfuDevicesPresent())
            {
                this.owner.RestoreCursor();
                this.owner.EnableNextButton(true);
                this.labelBottomStatusLine.Text = "Click Next to continue...";
            }
            else
            {
                this.timerDfuDeviceDetection.Start();
            }
        }
        #endregion

        #endregion

        #region Nested Types

        #region Nested Structures

        #endregion

        #region Nested Classes

        #endregion

        #region Nested Enumerations

        #endregion

        #endregion
    }
}
