/*
 * Runs a firmware update through an IFirmwareUpdater from FwuFactory, as one page of the owner's
 * wizard. OnVisible saves recovery settings and builds the updater, either for the device selected
 * on the owner or for an attached recoverable device with a matching firmware-update-mode product
 * id. It then applies the owner's and build vector's options, checks preconditions and starts the
 * update. Progress arrives in OnProgressChanged, which moves to the owner's UI thread, updates the
 * bar and status, and on the final report unsubscribes and re-enables Next. allowCancel is false
 * while an update may run and true once it fails to start or ends.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using FwuInterface;
using FenlarioUsbApi;
using GNDeviceManager;

namespace FenteVel
{
    /// <summary>
    /// A wizard page that uses a generic (non-vendor-specific) firmware updater.
    /// </summary>
    public partial class GenericDownloadPage : Form, IWizardPage
    {
        /// <summary>
        /// The wizard host: it supplies the selected or recoverable device, the build vector, the
        /// options, and the Next/Back buttons this page toggles.
        /// </summary>
        private MainForm owner;
        /// <summary>
        /// Returned by OnCancel. OnVisible clears it, and it is set again only when the update
        /// fails to start or reports that it has ended.
        /// </summary>
        private bool allowCancel;
        /// <summary>
        /// Reassigned on each OnVisible that finds a device. When no device is found, OnVisible
        /// returns before touching it.
        /// </summary>
        IFirmwareUpdater fwUpdater = null;

        public GenericDownloadPage(MainForm parent)
        {
            owner = parent;
            InitializeComponent();
        }

        public Panel MainPanel
        {
            get
            {
                return panel1;
            }
        }

        /// <summary>
        /// Called when the page is shown. Before any device work, it resets the progress display,
        /// disables Next and Back and refuses Cancel.
        /// </summary>
        public void OnVisible()
        {
            labelProgress.Text = "";
            progressBar1.Value = 0;
            owner.EnableNextButton(false);
            owner.EnableBackButton(false);
            allowCancel = false;
            pictureBoxWarning.Visible = false;
            labelWarning.Visible = false;

            // Recovery settings are written only when a build vector file is known.
            if (owner.BuildVectorFilename != null)
            {
                // Store these recovery settings in case user has to reattach the headset and run again.
                Properties.Settings.Default.RecoveryFirmwareFilename = owner.BuildVectorFilename;
                Properties.Settings.Default.RecoveryProductId = owner.FirmwareUpdateModeUsbProductId;
                Properties.Settings.Default.Save();
            }

            // A selected device takes priority. The recoverable-device search below runs only when
            // there is no selection.
            Device selectedDevice = owner.GetSelectedDevice();
            if (selectedDevice != null)
            {
                IFenlarioHidDevice dev = new FenlarioHidDevice(selectedDevice);
                this.fwUpdater = FwuFactory.GetFirmwareUpdater(dev, owner.BuildVectorFilename);
                // The value is inverted: asking the owner to skip the version check makes the
                // updater update sub-targets even when they are already up to date.
                this.fwUpdater.SkipSubtargetUpdateIfUpToDate = !owner.SkipVersionCheck;
            }
            else
            {
                // Only this branch can fail to find a device. The selected-device branch never
                // reaches the not-found check.
                bool found = false;
                // Find in recoverable device list
                RecoverableDevice recDev = owner.GetDeviceToRecover();
                if (recDev != null)
                {
                    List<FwuInterface.RecoverableDevice> devicesToRecover = UsbUtilities.GetAttachedRecoverableDevices();
                    foreach (FwuInterface.RecoverableDevice recoverable in devicesToRecover)
                    {
                        // Attached recoverable devices are matched to the owner's choice by
                        // product id alone, and the first match wins.
                        if (recoverable.FirmwareUpdateModeUsbProductId == recDev.firmwareUpdateModeUsbProductId)
                        {
                            found = true;
                            this.fwUpdater = FwuFactory.GetFirmwareUpdater(recoverable, owner.BuildVectorFilename);
                            break;
                        }
                    }
                }

                // With no usable device, the error is shown and the wizard goes back to its start
                // page. The return keeps the code below from using the updater.
                if (!found)
                {
                    MessageBox.Show(Properties.Resources.HeadsetConnectionNeeded, Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    owner.GotoStartPage();
                    return;
                }
            }

            this.fwUpdater.AllowNoDockedHeadset = owner.AllowNoHeadset;
            this.fwUpdater.CreateLogFile = owner.CreateLogFile;
            
            // In case we need to change language at the end of the update (CSR only)
            BuildVectorInfo buildVector = owner.BuildVector;
            if (buildVector != null)
            {
                // A zero code skips the assignment and leaves the updater's own value in place.
                if (buildVector.NewHeadsetLanguageCode != 0)
                {
                    this.fwUpdater.LanguageCode = buildVector.NewHeadsetLanguageCode;
                }

                if (buildVector.NewRegionCode != 0)
                {
                    this.fwUpdater.LanguagePackRegion = buildVector.NewRegionCode;
                }
            }
            
            PreconditionStatusCode status = this.fwUpdater.PreconditionStatus;
            // On a precondition failure the page stays on screen with Next enabled and Cancel
            // allowed. No progress handler is attached.
            if (status != PreconditionStatusCode.CheckOk)
            {
                labelStatus.Text = "Unable to start update";
                MessageBox.Show(Utilities.GetEnglishPreconditionText(status), Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                allowCancel = true;
                owner.EnableNextButton(true);
                return;
            }

            // The handler is attached before StartUpdate, so reports raised once the update starts
            // reach this page.
            this.fwUpdater.ProgressChanged += OnProgressChanged;
            if ( this.fwUpdater.StartUpdate() )
            {
                labelStatus.Text = "Download started";
                labelWarning.Text = "Download in progress - DO NOT INTERRUPT";
                // The warning was hidden in OnVisible, so the first tick, 800 ms later, shows it,
                // and the ticks then make it blink.
                timerAnimation.Start();
            }
            else
            {
                labelStatus.Text = "Unable to start update";
                MessageBox.Show("Unable to start update\n" + Utilities.GetEnglishPreconditionText(this.fwUpdater.PreconditionStatus), Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                allowCancel = true;
                owner.EnableNextButton(true);
            }
        }

        /// <summary>
        /// Progress callback from the updater. When called off the UI thread, it re-invokes itself
        /// synchronously on the owner's thread with the same arguments.
        /// </summary>
        void OnProgressChanged(int percentCompleted, FirmwareUpdateProgressStatus status, bool updateEnded, string message)
        {
            if (owner.InvokeRequired)
            {
                owner.Invoke(new FirmwareUpdateProgressHandler(this.OnProgressChanged), new object[] { percentCompleted, status, updateEnded, message });
            }
            else
            {
                // percentCompleted goes straight into the bar, whose default range is 0 to 100.
                progressBar1.Value = percentCompleted;
                labelStatus.Text = message;
                // The final report stops the blink, hides the warning and detaches this handler.
                // Any status other than Done adds the recovery instructions.
                if (updateEnded)
                {
                    timerAnimation.Stop();
                    this.fwUpdater.ProgressChanged -= new FirmwareUpdateProgressHandler(this.OnProgressChanged);
                    allowCancel = true;
                    owner.EnableNextButton(true);
                    pictureBoxWarning.Visible = false;
                    labelWarning.Visible = false;
                    if (status != FirmwareUpdateProgressStatus.Done)
                    {
                        string msg = "Upgrade failed.\n\nTo recover the device follow these steps:\n1. Click Finish to close the Firmware Updater.\n2. Unplug the device from USB.\n3. Power the device off and on.\n4. Insert device into the USB port again.\n5. Run the Firmware Updater again.";
                        MessageBox.Show(msg, Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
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

        /// <summary>
        /// Cancel is refused while an update may still be running.
        /// </summary>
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
        /// Both controls start hidden and flip together, so the icon and the text are always shown
        /// or hidden as a pair.
        /// </summary>
        private void timerAnimation_Tick(object sender, EventArgs e)
        {
            pictureBoxWarning.Visible = !pictureBoxWarning.Visible;
            labelWarning.Visible = !labelWarning.Visible;
        }
    }
}
