/*
 * Runs the firmware-update check step of a wizard. Each time the page is shown, it resets its
 * controls and starts a BackgroundWorker that reads the latest firmware info from a web server and
 * the connected device's current versions. The completion handler then compares the two and
 * chooses between up-to-date advice, the manual route or the download panel. In automatic mode the
 * download button fetches the file with a WebClient and stores the local path on the owner form as
 * either the DFU or the build-vector filename. Next is enabled only after a successful download or
 * when manual mode is chosen. The worker fills two shared fields that the UI thread reads once the
 * worker completes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using System.IO;
using System.Net;
using GNDeviceManager;
using GNLibrary;

namespace FenteVel
{
    public partial class CheckForUpdatesPage : Form, IWizardPage
    {
        /// <summary>
        /// Wizard host form: it supplies the selected device, button enabling, page navigation and
        /// the DfuFilename and BuildVectorFilename properties that later pages read.
        /// </summary>
        private MainForm owner;
        /// <summary>
        /// Versions read from the connected device on the worker thread; stays null when no device
        /// is selected, for example when recovering a device.
        /// </summary>
        private FirmwareVersionInfo currentFwVersionInfo;
        /// <summary>
        /// Firmware info parsed from the web server on the worker thread. It is read by the
        /// completion handler, the download button and the release-notes link.
        /// </summary>
        private FirmwareVersionInfo webFwVersionInfo;
        /// <summary>
        /// Non-null only while a download is in progress. The completion callback disposes it and
        /// sets it back to null, so a non-null busy client means the button acts as Abort.
        /// </summary>
        private WebClient webClient = null;
        /// <summary>
        /// When set, OnNext asks this Yes/No question before letting the wizard move on.
        /// </summary>
        private String warningMessageOnNext;
        /// <summary>
        /// Chooses which owner property receives the downloaded path. It also decides in OnNext
        /// whether the file-selection page can be skipped.
        /// </summary>
        private Boolean firmwareIsABuildVector;

        public CheckForUpdatesPage(MainForm parent)
        {
            owner = parent;
            InitializeComponent();
            // Builds a bold copy of the designer font so the advice line stands out; the size and
            // family stay the same.
            labelUpdateAdvise.Font = new System.Drawing.Font(labelUpdateAdvise.Font, System.Drawing.FontStyle.Bold);
        }


        public Panel MainPanel
        {
            get
            {
                // Returns the outer panel rather than the form itself, so the host gets all of the
                // page's controls through this one panel.
                return panel1;
            }
        }


        public void OnVisible()
        {
            // A check left over from an earlier visit must finish first, because calling
            // RunWorkerAsync on a busy worker throws.
            if (backgroundWorker1.IsBusy)
            {
                backgroundWorker1.CancelAsync();
                // The check cannot stop midway; its end is let through before a new one starts.
                while (backgroundWorker1.IsBusy)
                {
                    // BackgroundWorker clears IsBusy and raises RunWorkerCompleted through the UI
                    // message queue, so without pumping messages this loop would never end. The
                    // completion handler then sees CancellationPending and leaves the page alone.
                    Application.DoEvents();
                }
            }

            // In manual mode the user may go on at once. In automatic mode Next stays disabled
            // until a download succeeds.
            owner.EnableNextButton(radioButtonManual.Checked);

            panelInner.Visible = false;
            labelBottomStatusLine.Visible = radioButtonManual.Checked;
            buttonDownloadOrAbort.Text = "Download";
            buttonDownloadOrAbort.Enabled = true;
            groupBoxAutoManual.Enabled = true;
            checkBoxPromptForFileLocation.Visible = radioButtonAutomatic.Checked;
            labelDownloadStatus.Text = "Click Download button to start downloading...";
            progressBar1.Value = 0;
            warningMessageOnNext = null;

            // Clears results of an earlier visit so later pages don't pick up a stale file path.
            currentFwVersionInfo = null;
            owner.DfuFilename = null;
            owner.BuildVectorFilename = null;

            try
            {
                Device selectedDevice = owner.GetSelectedDevice();
                if (selectedDevice != null)
                {
                    labelCurrentFirmwareVersion.Text = selectedDevice.FirmwareVersion;

                    // If Baboon get composite firmware version if possible
                    if (selectedDevice.ProductId.Equals("GN0520"))
                    {
                        // For this one product id, a composite version read through the update API
                        // replaces the device's own string. A major of 0 is taken as no usable
                        // version, and the device string is kept.
                        Version version = ConexantFwUpdate.ConexantFwUpdateApi.GetVersion(owner.FirmwareUpdateModeUsbProductId);
                        if (version.Major != 0)
                        {
                            labelCurrentFirmwareVersion.Text = version.ToString();
                        }
                    }


                    String baseUrl = selectedDevice.GetStringParameter("FIRMWARE_UPDATE_CHECK_URL");
                    // Registry.GetValue returns the "" default when the value is missing and null
                    // when the key is missing; IsNullOrEmpty covers both, and the device URL is
                    // then used unchanged.
                    String updateCheckBaseUrl = (String)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Fenlario\Fenlario PC Suite", "FirmwareUpdateCheckBaseUrl", "");
                    if (!string.IsNullOrEmpty(updateCheckBaseUrl))
                    {
                        baseUrl = VersionChecker.ReplaceUrlPath(baseUrl, updateCheckBaseUrl);
                    }

                    labelFirmwareStatus.Text = "Retrieving firmware info from web server...";
                    // True when the update protocol is neither of the two DFU names, or when the
                    // update-mode USB product id matches any of the four listed constants. For
                    // example, protocol CSR_DFU with some other product id gives false, so the
                    // download path goes to DfuFilename.
                    firmwareIsABuildVector = (!selectedDevice.GetStringParameter("FIRMWARE_UPDATE_PROTOCOL").Equals("CSR_DFU") &&
                        !selectedDevice.GetStringParameter("FIRMWARE_UPDATE_PROTOCOL").Equals("ST_DFU")) ||
                        owner.FirmwareUpdateModeUsbProductId == MainForm.APACHE_DONGLE_DFU_USB_PRODUCT_ID ||
                        owner.FirmwareUpdateModeUsbProductId == MainForm.SUPREME_DFU_USB_PRODUCT_ID ||
                        owner.FirmwareUpdateModeUsbProductId == MainForm.MOTION_DFU_USB_PRODUCT_ID ||
                        owner.FirmwareUpdateModeUsbProductId == MainForm.STEALTH_DFU_USB_PRODUCT_ID;
                    // The wait cursor is restored in the completion handler or in OnBack.
                    owner.UseWaitCursor = true;
                    // Perform check for new firmware in background task
                    backgroundWorker1.RunWorkerAsync(baseUrl);
                }
                else
                {
                    // No connected headsets
                    RecoverableDevice recoverableDevice = owner.GetDeviceToRecover();
                    if (recoverableDevice != null)
                    {
                        labelCurrentFirmwareVersion.Text = "N/A";
                        // With no working device but one to recover, the URL comes from a
                        // parameter default for a fixed product and version string, because there
                        // is no device to read it from.
                        String latestFwUrl = owner.DeviceManager.GetDeviceParameterDefaultValueString("GNA340", "", "4.5", MainForm.PARM_ID_FIRMWARE_UPDATE_CHECK_URL);
                        if (!String.IsNullOrEmpty(latestFwUrl))
                        {
                            String updateCheckBaseUrl = (String)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Fenlario\Fenlario PC Suite", "FirmwareUpdateCheckBaseUrl", "");
                            if (!string.IsNullOrEmpty(updateCheckBaseUrl))
                            {
                                latestFwUrl = VersionChecker.ReplaceUrlPath(latestFwUrl, updateCheckBaseUrl);
                            }

                            labelFirmwareStatus.Text = "Retrieving firmware info from web server...";
                            // The recovery path always stores its download as a build vector.
                            firmwareIsABuildVector = true;
                            owner.UseWaitCursor = true;
                            // Perform check for new firmware in background task
                            backgroundWorker1.RunWorkerAsync(latestFwUrl);
                        }
                        else
                        {
                            String errorMessage = "Unable to read firmware update check URL";
                            MessageBox.Show(errorMessage, FenteVel.Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            // Without a URL no check can run, so the wizard goes back to the start
                            // page.
                            owner.GotoStartPage();
                        }
                    }
                    else
                    {
                        // No headset ready in DFU mode either
                        MessageBox.Show(FenteVel.Properties.Resources.HeadsetConnectionNeeded, FenteVel.Properties.Resources.MessageBoxTitle,
                                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                        owner.GotoStartPage();
                    }
                }
            }
            catch (System.Exception e)
            {
                MessageBox.Show(e.Message, FenteVel.Properties.Resources.MessageBoxTitle,
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Any failure while preparing the check also ends in a message box and a return to
                // the start page.
                owner.GotoStartPage();
            }
        }


        public bool OnBack()
        {
            // The cursor is restored here because a cancelled check may still be running when the
            // user leaves the page.
            owner.RestoreCursor();
            if (backgroundWorker1.IsBusy)
            {
                // CancelAsync only raises a flag; DoWork is not interrupted, and the completion
                // handler skips its UI updates when the flag is set.
                backgroundWorker1.CancelAsync();
            }
            return true;
        }

        
        public bool OnNext()
        {
            if (warningMessageOnNext != null)
            { 
                // Any answer other than Yes keeps the wizard on this page.
                if (MessageBox.Show(warningMessageOnNext, FenteVel.Properties.Resources.MessageBoxTitle,
                            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    return false;
                }
            }

            // The file-selection page is skipped only for an automatic DFU download, whose path is
            // already on the owner. For example, manual mode, or a build vector in automatic mode,
            // gives false, so the next page is shown.
            owner.SkipFileSelectionPage = !firmwareIsABuildVector && radioButtonAutomatic.Checked;

            return true;
        }

        public bool OnCancel()
        {
            if (backgroundWorker1.IsBusy)
            {
                backgroundWorker1.CancelAsync();
            }
            return true;
        }

        public string OnHelp()
        {
            return null;
        }

        private void buttonDownloadOrAbort_Click(object sender, EventArgs e)
        {
            // The same button starts, aborts and retries downloads; the two modes are told apart
            // by whether a client is busy.
            labelBottomStatusLine.Visible = false;

            if (webClient != null && webClient.IsBusy)
            {
                // Abort current download
                webClient.CancelAsync();
                // The abort finishes in DownloadCompletedCallback with Cancelled set, which resets
                // the button and clears the file paths.
                return;
            }

            // Start new download
            if (String.IsNullOrEmpty(webFwVersionInfo.DownloadUrl))
            {
                labelDownloadStatus.Text = "Invalid download URL";
                return;
            }

            String localFilename;
            Uri downloadUri = new Uri(webFwVersionInfo.DownloadUrl);
            // The last path segment becomes the default file name; for a path /files/fw.dfu the
            // segments are "/", "files/" and "fw.dfu", which gives "fw.dfu".
            String[] segments = downloadUri.Segments;
            if (segments.Length > 0)
                localFilename = segments[segments.Length - 1];
            else
            {
                labelDownloadStatus.Text = "Invalid download URL";
                return;
            }

            if (checkBoxPromptForFileLocation.Checked)
            {
                // Display save-as dialog 
                SaveFileDialog saveDialog = new SaveFileDialog();
                saveDialog.Title = "Save Firmware File";
                saveDialog.CheckPathExists = true;
                saveDialog.ValidateNames = true;
                saveDialog.FileName = localFilename;
                if (saveDialog.ShowDialog() == DialogResult.OK)
                {
                    // User specified file name
                    localFilename = saveDialog.FileName;
                }
                else
                {
                    // User cancelled file save dialog
                    owner.DfuFilename = null;
                    // Cancelling the dialog clears both paths so nothing half-chosen reaches the
                    // next pages; the dialog is disposed on both branches.
                    owner.BuildVectorFilename = null;
                    saveDialog.Dispose();
                    return;
                }
                saveDialog.Dispose();
            }
            else
            {
                // Save to default path
                localFilename = Path.Combine(owner.FirmwareDownloadFolder, localFilename);
            }

            // The path is stored before the transfer starts. Cancel and error both clear it again,
            // so it only stays set after a complete download.
            if (firmwareIsABuildVector)
            {
                owner.BuildVectorFilename = localFilename;
            }
            else
            {
                owner.DfuFilename = localFilename;
            }

            progressBar1.Value = 0;
            try
            {
                // Start a new download
                if (webClient != null)
                {
                    // A fresh client is made for each download, and any earlier one is disposed
                    // first.
                    webClient.Dispose();
                    webClient = null;
                }

                webClient = new WebClient();
                webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadCompletedCallback);
                webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(DownloadProgressCallback);
                // WebClient raises its progress and completion events through the UI thread's
                // synchronization context, so the callbacks below can update controls directly.
                webClient.DownloadFileAsync(downloadUri, localFilename);

                // The mode choice and Back are locked while the transfer runs, so the page can't
                // change under an active download; the completion callback unlocks both.
                groupBoxAutoManual.Enabled = false;
                buttonDownloadOrAbort.Text = "Abort";
                labelDownloadStatus.Text = "Download started";
                checkBoxPromptForFileLocation.Visible = false;
                owner.EnableBackButton(false);
            }
            catch (Exception ex)
            {
                // If the download fails to start, the stored paths are cleared and the client is
                // released, so the button starts a fresh attempt next time.
                owner.DfuFilename = null;
                owner.BuildVectorFilename = null;
                labelDownloadStatus.Text = "Download failed";

                webClient.Dispose();
                webClient = null;

                MessageBox.Show(ex.Message, FenteVel.Properties.Resources.MessageBoxTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void radioButton_CheckedChanged(object sender, EventArgs e)
        {
            // Both radio buttons use this handler, so one switch raises it twice; each run sets
            // the same state, so running it again has no further effect.
            bool automatic = radioButtonAutomatic.Checked;

            // Enable/disable GUI controls
            labelDownloadStatus.Visible = automatic;
            labelDownloadStatus.Text = "Click Download button to start downloading...";
            progressBar1.Value = 0;
            progressBar1.Visible = automatic;
            checkBoxPromptForFileLocation.Visible = automatic;
            buttonDownloadOrAbort.Visible = automatic;
            buttonDownloadOrAbort.Text = "Download";
            buttonDownloadOrAbort.Enabled = true;
            labelBottomStatusLine.Visible = !automatic;

            // Switching modes drops any downloaded or chosen file, so a file from the other mode
            // can't carry over.
            owner.DfuFilename = null;
            owner.BuildVectorFilename = null;

            // Manual mode can go on at once; automatic mode must first download.
            owner.EnableNextButton(!automatic);
        }

        private void DownloadProgressCallback(object sender, DownloadProgressChangedEventArgs e)
        {
            labelDownloadStatus.Text = String.Format("{0} of {1} bytes downloaded",
                                        e.BytesReceived, e.TotalBytesToReceive, e.ProgressPercentage);
            // ProgressPercentage runs from 0 to 100, which matches the progress bar's default
            // range.
            progressBar1.Value = e.ProgressPercentage;
        }

        private void DownloadCompletedCallback(object sender, AsyncCompletedEventArgs e)
        {
            // The client is released first so the button's busy check sees no download and starts
            // a new one next time.
            webClient.Dispose();
            webClient = null;

            groupBoxAutoManual.Enabled = true;
            owner.EnableBackButton(true);

            if (e.Cancelled)
            {
                // Download was cancelled
                labelDownloadStatus.Text = "Download aborted";
                // After an abort the page goes back to its ready state, with the prompt check box
                // shown again.
                buttonDownloadOrAbort.Text = "Download";
                buttonDownloadOrAbort.Enabled = true;
                checkBoxPromptForFileLocation.Visible = true;
                owner.DfuFilename = null;
                owner.BuildVectorFilename = null;
                return;
            }

            if (e.Error != null)
            {

                // Error occurred
                buttonDownloadOrAbort.Text = "Retry";

                owner.DfuFilename = null;
                owner.BuildVectorFilename = null;

                // Need to check if NotFound error is occurring
                if (e.Error is WebException)
                {
                    WebException webException = (WebException)e.Error;
                    HttpWebResponse response = (HttpWebResponse) webException.Response;
                    // Only an HTTP 404 response gets its own message; other web errors, and errors
                    // without a response, fall through to "Download failed".
                    if ((response != null) && (response.StatusCode != HttpStatusCode.OK) &&
                        (response.StatusCode == HttpStatusCode.NotFound))
                    {
                        labelDownloadStatus.Text = "File not found on web server";
                        return;
                    }
                }

                // Unknown error
                labelDownloadStatus.Text = "Download failed";
            }
            else
            {
                // Completed succesfully
                labelDownloadStatus.Text = "Download complete";
                // The bar is set to 100 explicitly, because the last progress event may report
                // less.
                progressBar1.Value = 100;
                buttonDownloadOrAbort.Enabled = false;

                labelBottomStatusLine.Visible = true;
                // This is the only point in automatic mode where Next becomes enabled.
                owner.EnableNextButton(true);
            }
        }

        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            String url = (String)e.Argument;
            try
            {
                // Append time to URL to avoid possible caching in proxy
                url = String.Format("{0}?datehour={1}", url, DateTime.Now.ToString("yyyyMMddHH"));

                // Runs on the worker thread. Its result is shared through the field and is read
                // only after the worker completes.
                webFwVersionInfo = VersionChecker.ReadFirmwareVersionInfo(url);

                Device selectedDevice = owner.GetSelectedDevice();
                if (selectedDevice != null)
                {
                    // With no selected device, as in recovery, the current info stays null and no
                    // up-to-date comparison is made.
                    currentFwVersionInfo = ReadCurrentFirmwareVersion(selectedDevice);
                }
            }
            catch (Exception ex)
            {
                // The exception is stored as the Result instead of being thrown; reading e.Result
                // in the completion handler would throw if Error were set.
                e.Result = ex;
            }
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            owner.RestoreCursor();

            // DoWork ignores cancellation, so a cancelled check still completes normally. The
            // pending flag is what keeps it from changing a page the user has left or reopened.
            if (backgroundWorker1.CancellationPending || e.Cancelled)
            {
                return;
            }

            // The check counts as failed when there is no info, when the parser reported an error,
            // or when DoWork stored an exception. The wizard then falls back to manual mode.
            if ((webFwVersionInfo == null) || (webFwVersionInfo.ErrorMessage != null) || (e.Result != null))
            {
                // Failed to retrieve info from web server
                labelUpdateAdvise.Visible = false;
                labelFirmwareStatus.Text = "Unable to retrieve firmware info from web server";
                // Checking the manual button raises radioButton_CheckedChanged, which hides the
                // download controls and clears the file paths.
                radioButtonManual.Checked = true;
                owner.EnableNextButton(true);
                if (webFwVersionInfo != null)
                {
                    MessageBox.Show(webFwVersionInfo.ErrorMessage, FenteVel.Properties.Resources.MessageBoxTitle,
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            else
            {
                warningMessageOnNext = null;
                // Devices below the announcement minimum get no offer. For example, current 1.2
                // against a minimum of 1.3 compares below 0, and Next stays disabled.
                if ((currentFwVersionInfo != null) &&
                    (webFwVersionInfo.MinFirmwareForAnnouncement != null) &&
                    (currentFwVersionInfo.LatestVersion.CompareTo(webFwVersionInfo.MinFirmwareForAnnouncement) < 0))
                {
                    // No firmware available for this device type
                    labelFirmwareStatus.Text = "There are no firmware updates for your device.";
                    owner.EnableNextButton(false);
                }
                else if ((webFwVersionInfo.LatestVersion.Major == 0) && (webFwVersionInfo.LatestVersion.Minor == 0) && (webFwVersionInfo.LatestVersion.Build == 0))
                {
                    // Firmware not yet made available on web server
                    labelFirmwareStatus.Text = "Firmware for your product is not yet available on www.contoso.example";
                    // Reached when major, minor and build are all zero, for example 0.0.0; the
                    // revision is not checked. The user is sent to manual mode, as on a failed
                    // check.
                    radioButtonManual.Checked = true;
                    owner.EnableNextButton(true);
                }
                else
                {
                    // The inner panel is shown only when real firmware info exists.
                    panelInner.Visible = true;
                    // More info was retrieved
                    labelFirmwareStatus.Text = "Latest firmware for your Contoso device is:";
                    labelFirmwareVersion.Text = webFwVersionInfo.LatestVersion.ToString();
                    labelReleaseDate.Text = webFwVersionInfo.ReleaseDate;
                    linkLabelReleaseNote.Visible = (webFwVersionInfo.ReleaseNotesUrl != null);

                    if (webFwVersionInfo.MinFirmwareUpdaterAppVersion != null)
                    {
                        Version executingAppVersion = Assembly.GetExecutingAssembly().GetName().Version;
                        if (executingAppVersion.CompareTo(webFwVersionInfo.MinFirmwareUpdaterAppVersion) < 0)
                        {
                            // Firmware requires a newer PC Suite, abort here
                            MessageBox.Show("You need to update your Contoso PC Suite to version " +
                                webFwVersionInfo.MinFirmwareUpdaterAppVersion.ToString() + "\n" +
                                "or later in order to update firmware in your device.",
                                FenteVel.Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            owner.Close();
                            return;
                        }
                    }

                    if (currentFwVersionInfo != null)
                    {
                        // Currently connected device is known
                        if (currentFwVersionInfo.CompareTo(webFwVersionInfo) >= 0)
                        {
                            // Equal or newer firmware still lets the user go on, but OnNext asks
                            // for confirmation first.
                            labelUpdateAdvise.Text = "Your device firmware is up-to-date. You should not upgrade.";
                            warningMessageOnNext = "Your device firmware is up-to-date.\n" +
                                                   "Do you want to continue anyway?";
                        }
                        else if (currentFwVersionInfo.ComponentVersions.Count > 0)
                        {
                            // Composite firmware version
                            if (!currentFwVersionInfo.IsHeadsetFwUpToDate(webFwVersionInfo))
                            {
                                // With component versions present, the advice says whether the
                                // headset part itself or only another component is behind.
                                labelUpdateAdvise.Text = "Your headset firmware version is not up-to-date.";
                            }
                            else
                            {
                                labelUpdateAdvise.Text = "Part of the device firmware is not up-to-date.";
                            }
                        }
                        else
                        {
                            labelUpdateAdvise.Text = "Your device firmware is not up-to-date.";
                        }
                    }
                    else
                    {
                        // Unknown device connected
                        labelUpdateAdvise.Visible = false;
                    }
                }
            }
        }

        private void linkLabelReleaseNote_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                Uri releaseNotesUri;
                // Only absolute http or https URLs are opened. Anything else, including a null
                // URL, gets the warning instead of being passed to Process.Start.
                if (Uri.TryCreate(webFwVersionInfo.ReleaseNotesUrl, UriKind.Absolute, out releaseNotesUri) &&
                    (releaseNotesUri.Scheme == Uri.UriSchemeHttp || releaseNotesUri.Scheme == Uri.UriSchemeHttps))
                {
                    // Process.Start with a web URL opens it through the shell, normally in the
                    // default browser.
                    Process.Start(releaseNotesUri.AbsoluteUri);
                }
                else
                {
                    MessageBox.Show("Invalid release notes URL", FenteVel.Properties.Resources.MessageBoxTitle,
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, FenteVel.Properties.Resources.MessageBoxTitle,
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Collects the main version and any component versions the device reports. Failures of the
        /// optional reads are ignored one by one; any other failure sets ErrorMessage and returns
        /// what was gathered so far.
        /// </summary>
        private FirmwareVersionInfo ReadCurrentFirmwareVersion(Device device)
        {
            FirmwareVersionInfo firmwareVersionInfo = new FirmwareVersionInfo();
            try
            {
                // The version must parse as numbers, for example "1.2.3". A non-numeric string
                // throws and goes to the outer catch, with no components read.
                firmwareVersionInfo.LatestVersion = new Version(device.FirmwareVersion);
                string protocol = device.GetStringParameter("FIRMWARE_UPDATE_PROTOCOL");
                // Get additional firmware version numbers, some of these are only supported by some devices
                String compVer;
                try
                {
                    // A failure reading the docked version is ignored. Language-pack and graphics
                    // failures are not wrapped this way and end the whole read through the outer
                    // catch.
                    if (device.IsParameterSupported("DOCKED_HEADSET_FIRMWARE_VERSION"))
                    {
                        compVer = device.GetStringParameter("DOCKED_HEADSET_FIRMWARE_VERSION");
                        firmwareVersionInfo.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.Dock, new Version(compVer));
                    }
                }
                catch (Exception)
                {
                    // Docked headset firmware version not supported, ignore and use headset firmware version
                }
                if (device.IsParameterSupported("LANGUAGE_PACK_VERSION"))
                {
                    compVer = device.GetStringParameter("LANGUAGE_PACK_VERSION");
                    firmwareVersionInfo.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.LanguagePack, new Version(compVer));
                }
                if (device.IsParameterSupported("GRAPHICS_VERSION"))
                {
                    compVer = device.GetStringParameter("GRAPHICS_VERSION");
                    firmwareVersionInfo.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.GraphicsPack, new Version(compVer));
                }
                if (device.IsParameterSupported("CHILD_ADDRESS_2_FIRMWARE_VERSION") &&
                    protocol.Equals("SITEL_HID"))
                {
                    // For this protocol, the headset component is the main firmware version. The
                    // second child version is filed as HbbHeadset for the two listed DFU product
                    // ids, and as PcDongle otherwise.
                    firmwareVersionInfo.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.Headset, new Version(device.FirmwareVersion));
                    try
                    {
                        compVer = device.GetStringParameter("CHILD_ADDRESS_2_FIRMWARE_VERSION");
                        if ((owner.FirmwareUpdateModeUsbProductId == MainForm.SCORPIO_DFU_USB_PRODUCT_ID) ||
                            (owner.FirmwareUpdateModeUsbProductId == MainForm.MARVIN_GARDENS_OBROLIN_DFU_USB_PRODUCT_ID))
                        {
                            firmwareVersionInfo.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.HbbHeadset, new Version(compVer));
                        }
                        else
                        {
                            firmwareVersionInfo.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.PcDongle, new Version(compVer));
                        }
                    }
                    catch (Exception)
                    {
                        // Second PC Dongle firmware version not supported, ignore and use headset firmware version
                    }
                }
                if (protocol.Equals("CSR_ST_DFU"))
                {
                    // Here the main version counts as the PC dongle, and the second child version,
                    // when readable, counts as Boot.
                    firmwareVersionInfo.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.PcDongle, new Version(device.FirmwareVersion));
                    try
                    {
                        compVer = device.GetStringParameter("CHILD_ADDRESS_2_FIRMWARE_VERSION");
                        firmwareVersionInfo.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.Boot, new Version(compVer));
                    }
                    catch (Exception)
                    {
                        // Second firmware version not supported, ignore and use headset firmware version
                    }
                }
                // Baboon 
                if (device.ProductId.Equals("GN0520"))
                {
                    Version version = ConexantFwUpdate.ConexantFwUpdateApi.GetVersion(owner.FirmwareUpdateModeUsbProductId);
                    if (version.Major != 0)
                    {
                        // Overrides the main version only after the component versions have been
                        // gathered, so they keep the device's own main version string.
                        firmwareVersionInfo.LatestVersion = version; // Use Baboon composite version instead of UHQ version
                    }
                }
            }
            catch (Exception ex)
            {
                // The message is only recorded; callers get a partly filled object rather than an
                // exception.
                firmwareVersionInfo.ErrorMessage = ex.Message;
            }
            return firmwareVersionInfo;
        }
    }
}
