/*
 * Compares the firmware versions read from the connected device with those in a chosen firmware
 * package, and decides which parts to update. When the page becomes visible, OnVisible resets
 * per-visit state and reads the device's current versions into a BuildVectorInfo according to the
 * firmware-update USB product ID; it then reloads the last used package if one is remembered.
 * Picking a package goes through LoadBuildVectorFile, which fills the same BuildVectorInfo and the
 * region and voice-pack combo boxes, and choosing a region copies that region's language pack data
 * into it. When child versions could not be read, timer1 polls the device again every three
 * seconds. OnNext turns the comparison into Update flags, runs device-specific checks and prompts,
 * and hands the BuildVectorInfo to the owner only on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using GNDeviceManager;

namespace FenteVel
{
    /// <summary>
    /// The wizard uses this page through MainPanel. buildVectorInfo is the state every handler
    /// shares, and OnVisible replaces it only when no valid package is loaded.
    /// </summary>
    public class BuildVectorSelectionPage : Form, IWizardPage
    {
        /// <summary>
        /// The owner supplies the selected device, the product ID, the settings and the place where
        /// the finished build vector is stored. The region language list is created here so it
        /// exists before any region is chosen.
        /// </summary>
        public BuildVectorSelectionPage(MainForm parent)
        {
            owner = parent;
            languagesInSelectedRegion = new List<NameIdPair>();
            InitializeComponent();
        }

        #region IWizardPage Members

        /// <summary>
        /// Returns panel1, which holds every control of the page.
        /// </summary>
        public System.Windows.Forms.Panel MainPanel
        {
            get { return panel1; }
        }

        /// <summary>
        /// Stops polling and drops the package, so the next OnVisible starts with a fresh
        /// BuildVectorInfo instead of keeping the old one. Going back is never refused.
        /// </summary>
        public bool OnBack()
        {
            timer1.Stop();
            validFirmwareFile = false;
            textBoxFirmwareFile.Text = "";
            return true;
        }

        /// <summary>
        /// Decides the update plan in stages. Version comparisons set Update flags, device-family
        /// checks may force more flags or refuse, and a final check requires at least one flag and,
        /// for one product ID, system permission. Returning false keeps the user on the page. Flags
        /// set before a refusal stay set, because they are cleared only by LoadBuildVectorFile, and
        /// UpdateLanguagePack also by a region change.
        /// </summary>
        public bool OnNext()
        {
            // Polling stops while the checks run. The refusal branches that wait on a docked
            // headset or on the display processor start it again.
            timer1.Stop();
            // Without a valid package there is nothing to compare, so the page refuses to advance.
            if (validFirmwareFile == false)
            {
                return false;
            }
            
            // The device is fetched again here, and a null result stops the wizard with an error.
            Device device = owner.GetSelectedDevice();
            if (device == null)
            {
                MessageBox.Show(Properties.Resources.HeadsetConnectionNeeded, Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            
            // Only a visible combo box with a language of the package selected overrides the
            // language code (the designer's own entries are plain text). Otherwise
            // NewHeadsetLanguageCode keeps whatever the build vector already holds.
            if (comboBoxHeadsetLanguage.Visible && comboBoxHeadsetLanguage.SelectedItem is NameIdPair)
            {
                NameIdPair pair = (NameIdPair)comboBoxHeadsetLanguage.SelectedItem;
                buildVectorInfo.NewHeadsetLanguageCode = pair.Id;
            }

            // Each processor is compared only when both the current and the new version are known.
            // SkipVersionCheck forces the update; otherwise only a strictly newer version counts.
            // For example, new 2.1 against current 2.0 gives CompareTo > 0 and sets the flag,
            // while equal versions leave it false.
            if (buildVectorInfo.CurrentBaseProcessorFirmwareVersion != null && buildVectorInfo.NewBaseProcessorFirmwareVersion != null)
            {
                if (owner.SkipVersionCheck || (buildVectorInfo.NewBaseProcessorFirmwareVersion.CompareTo(buildVectorInfo.CurrentBaseProcessorFirmwareVersion) > 0))
                {
                    buildVectorInfo.UpdateBaseProcessorFirmware = true;
                }
            }

            if (buildVectorInfo.CurrentBluetoothProcessorFirmwareVersion != null && buildVectorInfo.NewBluetoothProcessorFirmwareVersion != null)
            {
                if (owner.SkipVersionCheck || (buildVectorInfo.NewBluetoothProcessorFirmwareVersion.CompareTo(buildVectorInfo.CurrentBluetoothProcessorFirmwareVersion) > 0))
                {
                    buildVectorInfo.UpdateBluetoothFirmware = true;
                }
            }

            if (buildVectorInfo.CurrentUsbControllerFirmwareVersion != null && buildVectorInfo.NewUsbControllerFirmwareVersion != null)
            {
                if (owner.SkipVersionCheck || (buildVectorInfo.NewUsbControllerFirmwareVersion.CompareTo(buildVectorInfo.CurrentUsbControllerFirmwareVersion) > 0))
                {
                    buildVectorInfo.UpdateUsbControllerFirmware = true;
                }
            }

            // The headset also updates when the chosen voice-pack language differs from the one
            // read from the docked headset, even at the same version. currentHeadsetLanguageCode
            // stays 0 when it could not be read.
            if (buildVectorInfo.CurrentHeadsetFirmwareVersion != null && buildVectorInfo.NewHeadsetFirmwareVersion != null)
            {
                if (owner.SkipVersionCheck || buildVectorInfo.NewHeadsetLanguageCode != currentHeadsetLanguageCode || (buildVectorInfo.NewHeadsetFirmwareVersion.CompareTo(buildVectorInfo.CurrentHeadsetFirmwareVersion) > 0))
                {
                    buildVectorInfo.UpdateHeadsetFirmware = true;
                }
            }

            // Only the new graphics version has to be present. Version.CompareTo treats a null
            // argument as smaller, so a device whose graphics version was never read gets the
            // update.
            if (buildVectorInfo.NewGraphicsVersion != null)
            {
                if (owner.SkipVersionCheck || (buildVectorInfo.NewGraphicsVersion.CompareTo(buildVectorInfo.CurrentGraphicsVersion) > 0))
                {
                    buildVectorInfo.UpdateGraphics = true;
                }
            }

            // The language pack is chosen by version or by a region change. NewRegionCode and
            // NewLanguagePackVersion come from the region picked in comboBoxNewRegion.
            if (buildVectorInfo.NewLanguagePackVersion != null)
            {
                if (owner.SkipVersionCheck || buildVectorInfo.NewRegionCode != currentRegionCode || (buildVectorInfo.NewLanguagePackVersion.CompareTo(buildVectorInfo.CurrentLanguagePackVersion) > 0))
                {
                    buildVectorInfo.UpdateLanguagePack = true;
                    
                    // If the base language code is included in the new region we select that language for the device. If not, we become english.
                    if (currentBaseLanguageCode != 0) 
                    {
                        bool languageInRegion = false;
                        // Searches the languages of the selected region, which
                        // comboBoxNewRegion_SelectedIndexChanged fills. An empty list means no
                        // match.
                        foreach(NameIdPair pair in languagesInSelectedRegion)
                        {
                            if (pair.Id == currentBaseLanguageCode)
                            {
                                languageInRegion = true;
                            }
                        }

                        // the current language in the device is not present in the selected region. Become english.
                        if (languageInRegion == false)
                        {
                            DialogResult response = MessageBox.Show("The current language in the device is\nnot present in the selected region." +
                                "\nIf you click OK the language in the\ndevice will become English.", Properties.Resources.AppMessageBoxTitle, 
                                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                            if (response != DialogResult.OK)
                            {
                                // Cancelling withdraws only the language pack flag. Other flags
                                // set above remain for the next attempt.
                                buildVectorInfo.UpdateLanguagePack = false;
                                return false;
                            }
                        }
                    }
                }
            }
       
            // We need the docked headset firmware version in order to decide if we need to update the headset
            // We need to be able to set the value to null if the headset is missing
            if (!owner.AllowNoHeadset && device.IsParameterSupported("DOCKED_HEADSET_FIRMWARE_VERSION"))
            {
                // A failing read clears the version stored in the owner, which sends the page into
                // the docked-headset checks below even if OnVisible or the timer had found one. A
                // successful read leaves the stored value as it was.
                try 
                {
                    device.GetStringParameter("DOCKED_HEADSET_FIRMWARE_VERSION");
                }
                catch (Exception)
                {
                    owner.DockedHeadsetFirmwareVersion = null;
                }

                if (owner.DockedHeadsetFirmwareVersion == null)
                {
                    // For these product IDs the user can confirm docking. For any other product
                    // ID, a missing headset version refuses Next outright.
                    if (owner.FirmwareUpdateModeUsbProductId == MainForm.DOLPHIN_BASIC_DFU_USB_PRODUCT_ID ||
                        owner.FirmwareUpdateModeUsbProductId == MainForm.DOLPHIN_PERFORMANCE_ADVANCED_DFU_USB_PRODUCT_ID ||
                        owner.FirmwareUpdateModeUsbProductId == MainForm.SCORPIO_DFU_USB_PRODUCT_ID ||
                        owner.FirmwareUpdateModeUsbProductId == MainForm.MARVIN_GARDENS_OBROLIN_DFU_USB_PRODUCT_ID ||
                        owner.FirmwareUpdateModeUsbProductId == MainForm.MANILA_DFU_USB_PRODUCT_ID ||
                        owner.FirmwareUpdateModeUsbProductId == MainForm.RIO_DFU_USB_PRODUCT_ID)
                    {
                        bool isDocked = false;
                        string isDockedText = "headset";
                        string isDockedTextCapitalized = "Headset";

                        // This product ID words the prompts for a handset instead of a headset.
                        if (owner.FirmwareUpdateModeUsbProductId == MainForm.MARVIN_GARDENS_OBROLIN_DFU_USB_PRODUCT_ID)
                        {
                            isDockedText = "handset";
                            isDockedTextCapitalized = "Handset";
                        }
                    
                        // When IS_HEADSET_DOCKED can be read, true forces the headset update and
                        // false refuses. When it is unsupported or the read throws, isDocked stays
                        // false and the OK/Cancel prompt below asks the user instead.
                        if (device.IsParameterSupported("IS_HEADSET_DOCKED"))
                        {
                            try
                            {
                                isDocked = device.GetBooleanParameter("IS_HEADSET_DOCKED");
                                if (isDocked)
                                {
                                    // Force update of headset
                                    buildVectorInfo.UpdateHeadsetFirmware = true;
                                }
                                else
                                {
                                    MessageBox.Show(String.Format("{0} not detected.\nMake sure {1} is docked in the base.", isDockedTextCapitalized, isDockedText), 
                                        Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                    timer1.Start();
                                    return false;
                                }
                            }
                            catch (Exception)
                            {
                                isDocked = false;
                            }
                        }

                        if (isDocked == false)
                        {
                            // OK forces the headset update without a known current version. Cancel
                            // refuses and resumes polling.
                            if (MessageBox.Show(String.Format("{0} not detected.\nMake sure the {1} is docked in the base.\n\nPress OK to confirm that the {1} is docked\nor press Cancel to abort.", isDockedTextCapitalized, isDockedText),
                                Properties.Resources.MessageBoxTitle, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
                            {
                                // Force update of headset
                                buildVectorInfo.UpdateHeadsetFirmware = true;
                            }
                            else
                            {
                                timer1.Start();
                                return false;
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show("Headset not detected.\nMake sure headset is docked in the cradle.", Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        timer1.Start();
                        return false;
                    }
                }
            }

            // For these two product IDs, armInDfuMode, set in OnVisible from USB presence, decides
            // between forcing the base set and requiring the second child version.
            if (owner.FirmwareUpdateModeUsbProductId == MainForm.APACHE_BASE_BC_DFU_USB_PRODUCT_ID || owner.FirmwareUpdateModeUsbProductId == MainForm.MOTION_OFFICE_DFU_USB_PRODUCT_ID)
            {
                // need to check if device is in DFU mode

                if (armInDfuMode)
                {
                    // Force update of base processor and language pack
                    buildVectorInfo.UpdateBaseProcessorFirmware = true;
                    // The current versions are set to 0.0, so the Details dialog lists them as 0.0
                    // and the base processor, language pack and graphics are all flashed.
                    buildVectorInfo.CurrentBaseProcessorFirmwareVersion = new Version(0, 0);
                    buildVectorInfo.UpdateLanguagePack = true;
                    buildVectorInfo.CurrentLanguagePackVersion = new Version(0, 0);
                    buildVectorInfo.UpdateGraphics = true;
                    buildVectorInfo.CurrentGraphicsVersion = new Version(0, 0);
                    buildVectorInfo.BaseProcessorInDfuMode = true;
                }
                else if (secondaryBaseProcessorFirmwareVersion == null)
                {
                    // Outside ARM DFU mode these product IDs need the second child version.
                    // Without it the page refuses and keeps polling for it.
                    MessageBox.Show("Display processor not detected", Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    timer1.Start();
                    return false;
                }

                // Applies only when a headset version is known and the headset was not already
                // chosen for update.
                if (owner.DockedHeadsetFirmwareVersion != null && !buildVectorInfo.UpdateHeadsetFirmware)
                {
                    // Not able to query wireless headset for firmware version while in DFU mode
                    // When any other part of base firmware needs to be updated, we force update of headset firmware
                    if (buildVectorInfo.UpdateBaseProcessorFirmware || buildVectorInfo.UpdateBluetoothFirmware || buildVectorInfo.UpdateGraphics || buildVectorInfo.UpdateLanguagePack)
                    {
                        buildVectorInfo.UpdateHeadsetFirmware = true;
                        buildVectorInfo.HeadsetFirmwareFilename = null;
                    }
                }

                // Test that there are no other CSR Devices in DFU mode attached
                // if there are, we dont know what device to update
                string[] devices = owner.CsrDfuApi.GetAvailableDevices();
                // Every available DFU device whose name starts with "CSR" is counted. Any count
                // above zero refuses Next without restarting the timer.
                int otherDeviceCount = 0;
                foreach (string s in devices)
                {
                    if (s.StartsWith("CSR"))
                        otherDeviceCount++;
                }
                if (otherDeviceCount != 0)
                {
                    MessageBox.Show("There are unexpected devices in DFU mode.\nPlease unplug all USB devices except your Fenlario device." + 
                        "\nYou may also have to turn off any built-in\nBluetooth radio in your computer.",
                        Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
            else if (owner.FirmwareUpdateModeUsbProductId == MainForm.DOLPHIN_PERFORMANCE_ADVANCED_DFU_USB_PRODUCT_ID)
            {
                // Check device type parameter to decice if we are the Bluetooth Processor
                try
                {
                    // A two-byte DEVICE_TYPE equal to 00 0C, together with a missing second child
                    // version, selects the Bluetooth update. Any other value, or a failing read
                    // that the empty catch swallows, leaves the flags unchanged.
                    byte[] buffer = device.GetBinaryParameter("DEVICE_TYPE", null);
                    if (buffer.Length == 2 && buffer[0] == 0x00 && buffer[1] == 0x0C)
                    {
                        if (secondaryBaseProcessorFirmwareVersion == null)
                        {
                            // If the other part of the base processor isnt found, we assume that this is a base headset and not an integrated device
                            buildVectorInfo.UpdateBluetoothFirmware = true;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            else if (owner.FirmwareUpdateModeUsbProductId == MainForm.SCORPIO_DFU_USB_PRODUCT_ID || owner.FirmwareUpdateModeUsbProductId == MainForm.MARVIN_GARDENS_OBROLIN_DFU_USB_PRODUCT_ID || owner.FirmwareUpdateModeUsbProductId == MainForm.CHIBA_DFU_USB_PRODUCT_ID)
            {
                // For these product IDs, a missing second child version forces the USB controller
                // update without any comparison.
                if (secondaryBaseProcessorFirmwareVersion == null)
                {
                    // The USB controller firmware is in the legacy base headset
                    buildVectorInfo.UpdateUsbControllerFirmware = true;
                }
            }
            
            // Sanity check to determine that something needs to be updated
            if (buildVectorInfo.UpdateBaseProcessorFirmware == false &&
                buildVectorInfo.UpdateBluetoothFirmware == false &&
                buildVectorInfo.UpdateUsbControllerFirmware == false &&
                buildVectorInfo.UpdateHeadsetFirmware == false &&
                buildVectorInfo.UpdateLanguagePack == false &&
                buildVectorInfo.UpdateGraphics == false
                )
            {
                // The resource text uses '|' as a line separator, which is turned into newlines
                // for the message box.
                MessageBox.Show(Properties.Resources.NothingToUpdate.Replace('|', '\n'), Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            // Asked only after the nothing-to-update check, so the device is queried only when an
            // update will follow. A result of 0 grants permission; any other value, or an
            // exception, refuses.
            if (owner.FirmwareUpdateModeUsbProductId == MainForm.APACHE_BASE_BC_DFU_USB_PRODUCT_ID)
            {
                // check if device requests system update
                try
                {
                    int result = device.GetIntegerParameter("SYSTEM_FIRMWARE_UPDATE_PERMISSION");
                    if (result != 0)
                    {
                        MessageBox.Show("Firmware update request was refused by the system.\nMake sure the system is in an idle state and try again.", Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show("Failed to enter system update mode.\nError: " + e.Message, Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
            
            // We are ready to go
            owner.BuildVector = buildVectorInfo;
            return true;
        }

        /// <summary>
        /// Cancelling is never refused and leaves the page state as it is.
        /// </summary>
        public bool OnCancel()
        {
            return true;
        }

        public string OnHelp()
        {
            return null;
        }

        /// <summary>
        /// Runs each time the page is shown. It resets per-visit values, reads the device's current
        /// versions into buildVectorInfo and maps them by product ID. It then reloads the
        /// remembered package and starts polling when child versions are missing. Its reads feed
        /// the fields OnNext compares against.
        /// </summary>
        public void OnVisible()
        {
            // Clearing the values read on an earlier visit means every later check sees only what
            // this visit reads.
            owner.DockedHeadsetFirmwareVersion = null;
            secondaryBaseProcessorFirmwareVersion = null;
            requiredChildDevicesMissing = false;
            currentBaseLanguageCode = 0;
            currentHeadsetLanguageCode = 0;

            // Next and the status line follow validFirmwareFile, which survives between visits
            // unless OnBack cleared it.
            owner.EnableNextButton(validFirmwareFile);
            labelBottomStatus.Visible = validFirmwareFile;
            panelNewFirmwareInfo.Visible = validFirmwareFile;

            // Workaround for buggy behaviour with visibility in groupbox. 
            // We remove the controls and add them back
            if (!flowLayoutPanel1.Controls.Contains(panelFirmwareFile))
            {
                // Re-adding both panels in order restores panelFirmwareFile after the
                // remembered-package path below removed it on an earlier visit.
                flowLayoutPanel1.Controls.Clear();
                flowLayoutPanel1.Controls.Add(panelFirmwareFile);
                flowLayoutPanel1.Controls.Add(panelNewFirmwareInfo);
            }

            // If we havent previoously loaded a file, clear buildvector info
            if (validFirmwareFile == false || String.IsNullOrEmpty(textBoxFirmwareFile.Text))
            {
                // A new BuildVectorInfo drops everything from an earlier package. Display names
                // that depend on the product ID are set before any version is read.
                buildVectorInfo = new BuildVectorInfo();
                comboBoxNewRegion.Items.Clear();
                labelLanguagesInRegion.Text = "";
                if (owner.FirmwareUpdateModeUsbProductId == MainForm.MARVIN_GARDENS_OBROLIN_DFU_USB_PRODUCT_ID)
                {
                    buildVectorInfo.HeadsetFirmwareName = "Handset firmware";
                }
                else if (owner.FirmwareUpdateModeUsbProductId == MainForm.DUBLIN_ADVANCED_DFU_USB_PRODUCT_ID)
                {
                    buildVectorInfo.HeadsetFirmwareName = "Controller firmware";
                }
                if (owner.FirmwareUpdateModeUsbProductId == MainForm.CHIBA_DFU_USB_PRODUCT_ID)
                {
                    buildVectorInfo.BaseProcessorFirmwareName = "Handset firmware";
                }

            }
            
            // DoEvents lets the wait cursor appear before the blocking device reads. RestoreCursor
            // is called on each exit of the try block below.
            Application.UseWaitCursor = true;
            Application.DoEvents();

            Device device = owner.GetSelectedDevice();
            if (device == null)
            {
                MessageBox.Show(Properties.Resources.HeadsetConnectionNeeded, Properties.Resources.MessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Without a device the wizard returns to its start page instead of showing this
                // one.
                owner.GotoStartPage();
                return;
            }

            // First read out parameters that be set to null if they are not supported
            try
            {
                // If the read throws, the outer catch leaves the version null. If the text does
                // not parse as a Version, the inner catch only traces it, and the null from the
                // reset stays.
                if (device.IsParameterSupported("DOCKED_HEADSET_FIRMWARE_VERSION"))
                {
                    string tmpstr = device.GetStringParameter("DOCKED_HEADSET_FIRMWARE_VERSION");
                    try
                    {
                        owner.DockedHeadsetFirmwareVersion = new Version(tmpstr);
                    }
                    catch (Exception dhEx)
                    {
                        System.Diagnostics.Trace.WriteLine(dhEx.Message);
                    }
                }
            }
            catch (Exception)
            {
                owner.DockedHeadsetFirmwareVersion = null;
            }

            // The second child address holds the other processor's version, which the product-ID
            // mapping below puts into a version slot. A failure leaves it null so timer1 can
            // retry.
            if (device.IsParameterSupported("CHILD_ADDRESS_2_FIRMWARE_VERSION"))
            {
                try
                {
                    string tmpstr = device.GetStringParameter("CHILD_ADDRESS_2_FIRMWARE_VERSION");
                    try
                    {
                        secondaryBaseProcessorFirmwareVersion = new Version(tmpstr);
                    }
                    catch (Exception dhEx)
                    {
                        System.Diagnostics.Trace.WriteLine(dhEx.Message);
                    }
                }
                catch (Exception)
                {
                    secondaryBaseProcessorFirmwareVersion = null;
                }
            }
            
            // armInDfuMode is true when a USB device with this vendor and product ID is present,
            // and it is recomputed on each visit.
            if (owner.DeviceManager.IsUsbDevicePresent(MainForm.GN_OBROLIN_USB_VENDOR_ID, MainForm.APACHE_BASE_STM32_DFU_USB_PRODUCT_ID))
            {
                armInDfuMode = true;
            }
            else 
            {
                armInDfuMode = false;
            }

            // Region and language controls are shown only outside ARM DFU mode and only when
            // LANGUAGE_CODE is supported. That visibility later tells LoadBuildVectorFile whether
            // to fill the region box, and tells OnNext whether to read the voice-pack choice.
            if (armInDfuMode == false && device.IsParameterSupported("LANGUAGE_CODE"))
            {
                labelExistingRegion.Visible = true;
                labelExistingRegionStatic.Visible = true;
                labelExistingLanguageStatic.Visible = true;
                labelExistingLanguage.Visible = true;
                labelNewRegionStatic.Visible = true;
                comboBoxNewRegion.Visible = true;
                labelAvailableLanguagesNew.Visible = true;
                labelLanguagesInRegion.Visible = true;
                // When the docked-headset language is supported, the voice-pack controls keep
                // their earlier visibility. LoadBuildVectorFile shows them again whenever the
                // package has language-specific files.
                if (!device.IsParameterSupported("DOCKED_HEADSET_LANGUAGE_CODE"))
                {
                    labelHeadsetLanguage.Visible = false;
                    comboBoxHeadsetLanguage.Visible = false;
                }
            }
            else
            {
                labelExistingRegion.Visible = false;
                labelExistingRegionStatic.Visible = false;
                labelExistingLanguageStatic.Visible = false;
                labelExistingLanguage.Visible = false;
                labelNewRegionStatic.Visible = false;
                comboBoxNewRegion.Visible = false;
                labelAvailableLanguagesNew.Visible = false;
                labelLanguagesInRegion.Visible = false;
                labelHeadsetLanguage.Visible = false;
                comboBoxHeadsetLanguage.Visible = false;

            }

            try
            {
                // new Version(string) below throws on text that is not a dotted version, such as
                // "1.2 beta", while "2.10.1" parses. A throw lands in the general catch, which
                // shows the error and disables Next.
                string extendedVersionStr = device.FirmwareVersion;
                labelExistingVersion.Text = extendedVersionStr;
                if (device.IsParameterSupported("EXTENDED_FIRMWARE_VERSION"))
                {
                    try {
                        // This should contain a more accurate version number. However not all devices support this command.
                        byte[] extendedVersion = device.GetBinaryParameter("EXTENDED_FIRMWARE_VERSION", null);
                        // The label appends the extended version text. A GNDeviceAPIException from
                        // that read keeps only the plain firmware version.
                        labelExistingVersion.Text = String.Format("{0}  {1}", extendedVersionStr, Converter.GetValueAndServicePackString(extendedVersion));
                    }
                    catch (GNDeviceAPIException)
                    {
                    }
                }

                // Where the main firmware version and the second child version go depends on the
                // product ID. Here the device reports the Bluetooth processor, and the child
                // address reports the base processor.
                if (owner.FirmwareUpdateModeUsbProductId == MainForm.APACHE_BASE_BC_DFU_USB_PRODUCT_ID || owner.FirmwareUpdateModeUsbProductId == MainForm.MOTION_OFFICE_DFU_USB_PRODUCT_ID)
                {
                    buildVectorInfo.CurrentBluetoothProcessorFirmwareVersion = new Version(extendedVersionStr);
                    if (secondaryBaseProcessorFirmwareVersion != null)
                    {
                        buildVectorInfo.CurrentBaseProcessorFirmwareVersion = secondaryBaseProcessorFirmwareVersion;
                    }
                    else
                    {
                        // A missing child version starts the retry timer at the end of this
                        // method.
                        requiredChildDevicesMissing = true;
                    }
                }
                else if (owner.FirmwareUpdateModeUsbProductId == MainForm.SCORPIO_DFU_USB_PRODUCT_ID || owner.FirmwareUpdateModeUsbProductId == MainForm.MARVIN_GARDENS_OBROLIN_DFU_USB_PRODUCT_ID || owner.FirmwareUpdateModeUsbProductId == MainForm.CHIBA_DFU_USB_PRODUCT_ID)
                {
                    // Here the main version is the base processor, and the child address holds the
                    // USB controller.
                    buildVectorInfo.CurrentBaseProcessorFirmwareVersion = new Version(extendedVersionStr);
                    if (secondaryBaseProcessorFirmwareVersion != null)
                    {
                        buildVectorInfo.CurrentUsbControllerFirmwareVersion = secondaryBaseProcessorFirmwareVersion;
                    }
                    else
                    {
                        requiredChildDevicesMissing = true;
                    }
                }
                else if (owner.FirmwareUpdateModeUsbProductId == MainForm.SAO_PAULO_DFU_USB_PRODUCT_ID || owner.FirmwareUpdateModeUsbProductId == MainForm.DUBLIN_ADVANCED_DFU_USB_PRODUCT_ID || owner.FirmwareUpdateModeUsbProductId == MainForm.DUBLIN_BASIC_DFU_USB_PRODUCT_ID ||
                        owner.FirmwareUpdateModeUsbProductId == MainForm.SANTOS_DFU_USB_PRODUCT_ID || owner.FirmwareUpdateModeUsbProductId == MainForm.SANTANA_BASIC_DFU_USB_PRODUCT_ID || owner.FirmwareUpdateModeUsbProductId == MainForm.SANTANA_ADVANCED_DFU_USB_PRODUCT_ID ||
                        owner.FirmwareUpdateModeUsbProductId == MainForm.BIZ2400_II_CC_DFU_USB_PRODUCT_ID || owner.FirmwareUpdateModeUsbProductId == MainForm.LINK_43_DFU_USB_PRODUCT_ID || owner.FirmwareUpdateModeUsbProductId == MainForm.BUSAN_DFU_USB_PRODUCT_ID ||
                        owner.FirmwareUpdateModeUsbProductId == MainForm.CASABLANCA_DFU_USB_PRODUCT_ID)
                {
                    // For these product IDs the device's own version is stored as the current
                    // headset version.
                    buildVectorInfo.CurrentHeadsetFirmwareVersion = new Version(extendedVersionStr);
                }
                else if (owner.FirmwareUpdateModeUsbProductId == MainForm.MANILA_DFU_USB_PRODUCT_ID)
                {
                    buildVectorInfo.CurrentBluetoothProcessorFirmwareVersion = new Version(extendedVersionStr);
                    if (secondaryBaseProcessorFirmwareVersion != null)
                    {
                        buildVectorInfo.CurrentBaseProcessorFirmwareVersion = secondaryBaseProcessorFirmwareVersion;
                    }
                    else
                    {
                        requiredChildDevicesMissing = true;
                    }
                }
                else if (owner.FirmwareUpdateModeUsbProductId == MainForm.RIO_DFU_USB_PRODUCT_ID)
                {
                    // This product ID stores the child version as the Bluetooth version even when
                    // it is null. It reads the MMI version through a numeric parameter address and
                    // ignores any failure of that read.
                    buildVectorInfo.CurrentBaseProcessorFirmwareVersion = new Version(extendedVersionStr);
                    buildVectorInfo.CurrentBluetoothProcessorFirmwareVersion = secondaryBaseProcessorFirmwareVersion;
                    try
                    {
                        buildVectorInfo.CurrentMmiProcessorFirmwareVersion = new Version(device.GetStringParameter(0xdae, 0x03));
                    }
                    catch (Exception)
                    {
                    }
                }
                else 
                {
                    // Any other product ID stores the main version as the base processor and the
                    // child version as Bluetooth. A missing child triggers a retry only when the
                    // device supports the child parameter at all.
                    buildVectorInfo.CurrentBaseProcessorFirmwareVersion = new Version(extendedVersionStr);
                    if (secondaryBaseProcessorFirmwareVersion != null)
                    {
                        buildVectorInfo.CurrentBluetoothProcessorFirmwareVersion = secondaryBaseProcessorFirmwareVersion;
                    }
                    else if (device.IsParameterSupported("CHILD_ADDRESS_2_FIRMWARE_VERSION"))
                    {
                        // We need to trigger a later query
                        requiredChildDevicesMissing = true;
                    }
                }
                // With AllowNoHeadset set, a missing docked headset version is accepted and does
                // not start polling.
                if (device.IsParameterSupported("DOCKED_HEADSET_FIRMWARE_VERSION"))
                {
                    if (owner.DockedHeadsetFirmwareVersion != null)
                    {
                        buildVectorInfo.CurrentHeadsetFirmwareVersion = owner.DockedHeadsetFirmwareVersion;
                    }
                    else if (!owner.AllowNoHeadset)
                    {
                        // We need to trigger a later query
                        requiredChildDevicesMissing = true;
                    }
                }

                if (armInDfuMode == false && device.IsParameterSupported("LANGUAGE_CODE"))
                {
                    // Unparsable language pack or graphics versions fall back to 0.0, so any
                    // package version compares as newer. A throwing read, unlike a bad parse, ends
                    // in the general catch.
                    extendedVersionStr = device.GetStringParameter("LANGUAGE_PACK_VERSION");
                    try
                    {
                        buildVectorInfo.CurrentLanguagePackVersion = new Version(extendedVersionStr);
                    }
                    catch
                    {
                        buildVectorInfo.CurrentLanguagePackVersion = new Version(0, 0);
                    }
                    extendedVersionStr = device.GetStringParameter("GRAPHICS_VERSION");
                    try
                    {
                        buildVectorInfo.CurrentGraphicsVersion = new Version(extendedVersionStr);
                    }
                    catch
                    {
                        buildVectorInfo.CurrentGraphicsVersion = new Version(0, 0);
                    }
                    // currentRegionCode is compared with NewRegionCode in OnNext, and
                    // LoadBuildVectorFile uses it to preselect the current region.
                    currentRegionCode = device.GetIntegerParameter("REGION_CODE");
                    labelExistingRegion.Text = Converter.GetRegionName(currentRegionCode);

                    // currentBaseLanguageCode is checked in OnNext against the languages of the
                    // selected region.
                    currentBaseLanguageCode = device.GetIntegerParameter("LANGUAGE_CODE");
                    labelExistingLanguage.Text = Converter.GetLanguageName(currentBaseLanguageCode);

                    if (device.IsParameterSupported("DOCKED_HEADSET_LANGUAGE_CODE"))
                    {
                        try
                        {
                            // currentHeadsetLanguageCode preselects the voice-pack combo and is
                            // compared with the chosen language in OnNext. A failing read leaves
                            // it 0.
                            currentHeadsetLanguageCode = device.GetIntegerParameter("DOCKED_HEADSET_LANGUAGE_CODE");
                            if (currentBaseLanguageCode != currentHeadsetLanguageCode)
                            {
                                // If base and hs language are different, add the language of the HS in the device textbox
                                labelExistingLanguage.Text += String.Format(" / {0}", Converter.GetLanguageName(currentHeadsetLanguageCode));
                            }
                        }
                        catch  (Exception)
                        {
                        }
                    }
                }

                // We use the last used build vector filename, if it is specified.
                if (owner.BuildVectorFilename != null)
                {
                    // Reloading the remembered package refills buildVectorInfo and the combo
                    // boxes. The file row is then removed so only the package details show, and
                    // the panel rebuild at the top of OnVisible brings it back on a later visit.
                    LoadBuildVectorFile(owner.BuildVectorFilename);
                    if (validFirmwareFile)
                    {
                        if (flowLayoutPanel1.Controls.Contains(panelFirmwareFile))
                        {
                            flowLayoutPanel1.Controls.Remove(panelFirmwareFile);
                        }
                        owner.EnableNextButton(true);
                        labelBottomStatus.Visible = true;
                    }
                }

                owner.RestoreCursor();
            }
            catch (DeviceTimeoutException)
            {
                // A timeout only traces and falls through, so polling still starts below when
                // child versions are missing. Other exceptions return before that point.
                owner.RestoreCursor();
                System.Diagnostics.Trace.WriteLine("Device timeout exception");
            }
            catch (Exception ex)
            {
                owner.RestoreCursor();
                MessageBox.Show(ex.Message, Properties.Resources.AppMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                owner.EnableNextButton(false);
                labelBottomStatus.Visible = false;
                return;
            }

            if (requiredChildDevicesMissing)
            {
                // Try to read them after 3 seconds.
                timer1.Start();
            }
        }

        #endregion


        /// <summary>
        /// Lets the user pick a package. The file name is remembered in the owner only when it
        /// loads as valid, and Next follows the result even when the dialog is cancelled.
        /// </summary>
        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.CheckFileExists = true;
            dlg.Title = "Open Firmware File";
            dlg.Filter = String.Format("{0} (*.zip)|*.zip|{1} (*.*)|*.*", Properties.Resources.ZipFiles, Properties.Resources.AllFiles);
            
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                LoadBuildVectorFile(dlg.FileName);

                if (validFirmwareFile)
                {
                    owner.BuildVectorFilename = dlg.FileName;
                }
                else {
                    owner.BuildVectorFilename = null;
                }
            }
            dlg.Dispose();
            owner.EnableNextButton(validFirmwareFile);
            labelBottomStatus.Visible = validFirmwareFile;;
        }

        /// <summary>
        /// Fills buildVectorInfo from the package and sets validFirmwareFile. Every Update flag is
        /// cleared first so OnNext decides from scratch, and any exception from extraction counts
        /// as an invalid file.
        /// </summary>
        private void LoadBuildVectorFile(string filename) {
            buildVectorInfo.UpdateBaseProcessorFirmware = false;
            buildVectorInfo.UpdateBluetoothFirmware = false;
            buildVectorInfo.UpdateGraphics = false;
            buildVectorInfo.UpdateHeadsetFirmware = false;
            buildVectorInfo.UpdateLanguagePack = false;
            buildVectorInfo.UpdateDongleFirmware = false;
            buildVectorInfo.UpdateUsbControllerFirmware = false;
            comboBoxNewRegion.Items.Clear();
            labelLanguagesInRegion.Text = "";
            try
            {
                validFirmwareFile = BuildVectorUtil.ExtractBuildVectorInfo(buildVectorInfo, filename, owner.BuildVectorTempFolder, owner.FirmwareUpdateModeUsbProductId);
            }
            catch (Exception xmlEx)
            {
                MessageBox.Show("XML exception: " + xmlEx.Message, Properties.Resources.AppMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                validFirmwareFile = false;
            }

            // Check that we actually can use the information in this build vector.
            if (buildVectorInfo.MinFirmwareUpdaterVersion != null)
            {
                Version updaterVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                if (updaterVersion.CompareTo(buildVectorInfo.MinFirmwareUpdaterVersion) < 0)
                {
                    MessageBox.Show("You need to upgrade your Fenlario Firmware Updater\nto version " + buildVectorInfo.MinFirmwareUpdaterVersion + " or later in order to load this\nfirmware file.", 
                        Properties.Resources.AppMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    validFirmwareFile = false;
                }
            }

            if (validFirmwareFile)
            {
                labelNewVersion.Text = String.Format("{0}  {1}", buildVectorInfo.MainVersion.ToString(), buildVectorInfo.ExtendedVersionInfo);
                textBoxFirmwareFile.Text = filename;
                panelNewFirmwareInfo.Visible = true;
                if (comboBoxNewRegion.Visible)
                {
                    NameIdPair currentNewRegionPair = null;
                    // Suppressing the change handler while items are added keeps it from copying
                    // region data for each item. The explicit selection afterwards runs it once,
                    // for the chosen region.
                    ignoreNewRegionComboboxChanges = true;
                    for (int i = 0; i < buildVectorInfo.Regions.Count; i++)
                    {
                        BuildVectorInfo.Region r = buildVectorInfo.Regions[i];
                        // Regions without a language pack filename are not offered.
                        if (r.languagePackFilename != null)
                        {
                            NameIdPair p = new NameIdPair(r.regionCode, Converter.GetRegionName(r.regionCode));
                            comboBoxNewRegion.Items.Add(p);
                            if (r.regionCode == currentRegionCode)
                            {
                                currentNewRegionPair = p;
                            }
                        }
                    }
                    ignoreNewRegionComboboxChanges = false;

                    // The device's current region is preferred. Otherwise the first item is
                    // chosen, which is the first in the box's sorted order. With no items, nothing
                    // is selected.
                    if (currentNewRegionPair != null)
                    {
                        comboBoxNewRegion.SelectedItem = currentNewRegionPair;
                    }
                    else if (comboBoxNewRegion.Items.Count > 0)
                    {
                        // default to first region in list
                        comboBoxNewRegion.SelectedIndex = 0;
                    }
                }

                // The voice-pack box is filled only when the package has language-specific files.
                // Its designer-time text entries are cleared first, and OnNext uses only
                // NameIdPair items.
                if (buildVectorInfo.LanguageSpecificFirmwareFiles.Count > 0)
                {
                    NameIdPair currentHeadsetLanguagePair = null;
                    labelHeadsetLanguage.Visible = true;
                    comboBoxHeadsetLanguage.Visible = true;
                    comboBoxHeadsetLanguage.Items.Clear();
                    
                    foreach (BuildVectorInfo.LanguageSpecificFirmwareInfo info in buildVectorInfo.LanguageSpecificFirmwareFiles.Values) {
                        NameIdPair pair = new NameIdPair(info.LanguageId, info.LanguageName);
                        comboBoxHeadsetLanguage.Items.Add(pair);
                        if (info.LanguageId == currentHeadsetLanguageCode)
                        {
                            currentHeadsetLanguagePair = pair;
                        }
                    }

                    // The order of preference is the headset's current language, then an English
                    // pair with id 1033 if Contains finds an equal item through NameIdPair's
                    // Equals, and else the first item.
                    if (currentHeadsetLanguagePair != null)
                    {
                        comboBoxHeadsetLanguage.SelectedItem = currentHeadsetLanguagePair;
                    }
                    else
                    {
                        NameIdPair defaultPair = new NameIdPair(1033, "English");
                        if (comboBoxHeadsetLanguage.Items.Contains(defaultPair))
                        {
                            comboBoxHeadsetLanguage.SelectedItem = defaultPair;
                        }
                        else
                        {
                            comboBoxHeadsetLanguage.SelectedIndex = 0;
                        }
                    }
                }
            }
            else
            {
                // An invalid package hides the package details and empties the file box.
                // buildVectorInfo keeps whatever extraction wrote into it.
                panelNewFirmwareInfo.Visible = false;
                textBoxFirmwareFile.Text = "";
            }
        }

        /// <summary>
        /// Runs every 3000 ms while started. It stops itself, retries whichever of the two child
        /// versions is still missing and fills the version slots that are still null. It starts
        /// again while either version remains missing.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            timer1.Stop();
            
            // Query device again to see if we can get other versions
            Device device = owner.GetSelectedDevice();
            if (device == null)
                return;

            // Only the unknown value is queried again. Parse errors are traced and read errors
            // ignored, and both leave it null.
            if (owner.DockedHeadsetFirmwareVersion == null)
            {
                // Device was not ready previously
                try
                {
                    string tmpstr = device.GetStringParameter("DOCKED_HEADSET_FIRMWARE_VERSION");
                    try
                    {
                        owner.DockedHeadsetFirmwareVersion = new Version(tmpstr);
                    }
                    catch (Exception dhEx)
                    {
                        System.Diagnostics.Trace.WriteLine(dhEx.Message);
                    }
                }
                catch (Exception)
                {
                }
            }
            if (secondaryBaseProcessorFirmwareVersion == null && device.IsParameterSupported("CHILD_ADDRESS_2_FIRMWARE_VERSION"))
            {
                try
                {
                    string tmpstr = device.GetStringParameter("CHILD_ADDRESS_2_FIRMWARE_VERSION");
                    try
                    {
                        secondaryBaseProcessorFirmwareVersion = new Version(tmpstr);
                    }
                    catch (Exception dhEx)
                    {
                        System.Diagnostics.Trace.WriteLine(dhEx.Message);
                    }
                }
                catch (Exception)
                {
                }
            }

            // Found versions go into the same slots that OnVisible's mapping uses for each product
            // ID, and only where the slot is still empty.
            if (owner.DockedHeadsetFirmwareVersion != null && buildVectorInfo.CurrentHeadsetFirmwareVersion == null)
            {
                buildVectorInfo.CurrentHeadsetFirmwareVersion = owner.DockedHeadsetFirmwareVersion;
            }
            if (secondaryBaseProcessorFirmwareVersion != null)
            {
                if (owner.FirmwareUpdateModeUsbProductId == MainForm.APACHE_BASE_BC_DFU_USB_PRODUCT_ID || owner.FirmwareUpdateModeUsbProductId == MainForm.MOTION_OFFICE_DFU_USB_PRODUCT_ID || owner.FirmwareUpdateModeUsbProductId == MainForm.MANILA_DFU_USB_PRODUCT_ID)
                {
                    if (buildVectorInfo.CurrentBaseProcessorFirmwareVersion == null)
                    {
                        buildVectorInfo.CurrentBaseProcessorFirmwareVersion = secondaryBaseProcessorFirmwareVersion;
                    }
                }
                if (owner.FirmwareUpdateModeUsbProductId == MainForm.DOLPHIN_PERFORMANCE_ADVANCED_DFU_USB_PRODUCT_ID)
                { // port is BT version
                    if (buildVectorInfo.CurrentBluetoothProcessorFirmwareVersion == null)
                    {
                        buildVectorInfo.CurrentBluetoothProcessorFirmwareVersion = secondaryBaseProcessorFirmwareVersion;
                    }
                }
                if (owner.FirmwareUpdateModeUsbProductId == MainForm.SCORPIO_DFU_USB_PRODUCT_ID || owner.FirmwareUpdateModeUsbProductId == MainForm.MARVIN_GARDENS_OBROLIN_DFU_USB_PRODUCT_ID || owner.FirmwareUpdateModeUsbProductId == MainForm.CHIBA_DFU_USB_PRODUCT_ID)
                {
                    if (buildVectorInfo.CurrentUsbControllerFirmwareVersion == null)
                    {
                        buildVectorInfo.CurrentUsbControllerFirmwareVersion = secondaryBaseProcessorFirmwareVersion;
                    }
                }
            }

            // hs version is optional, sometimes needed when e.g. language pack is updated
            if ((owner.DockedHeadsetFirmwareVersion == null && !owner.AllowNoHeadset) || secondaryBaseProcessorFirmwareVersion == null)
            {
                // Try to read them after 3 seconds.
                timer1.Start();
            }
        }

        /// <summary>
        /// Copies the chosen region's language pack version, filename and code into buildVectorInfo
        /// and lists its languages. It clears UpdateLanguagePack so that OnNext recomputes it.
        /// While ignoreNewRegionComboboxChanges is set, nothing happens.
        /// </summary>
        private void comboBoxNewRegion_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (ignoreNewRegionComboboxChanges == false)
            {
                NameIdPair pair = (NameIdPair)comboBoxNewRegion.SelectedItem;
                if (pair != null)
                {
                    buildVectorInfo.UpdateLanguagePack = false;

                    languagesInSelectedRegion.Clear();
                    // Compile new list of languages contained in this region
                    StringBuilder tmpLanguageList = new StringBuilder();
                    
                    // The first region with a matching code wins. If none matches, the language
                    // list stays empty and the New fields keep their earlier values.
                    foreach (BuildVectorInfo.Region r in buildVectorInfo.Regions)
                    {
                        if (r.regionCode == pair.Id)
                        {
                            foreach (NameIdPair li in r.languages) {
                                languagesInSelectedRegion.Add(li);
                                tmpLanguageList.AppendFormat("{0}, ", li.Name);
                            }
                            buildVectorInfo.NewLanguagePackVersion = r.languagePackVersion;
                            buildVectorInfo.LanguagePackFilename = r.languagePackFilename;
                            buildVectorInfo.NewRegionCode = r.regionCode;
                            break;
                        }
                    }
                    // For example, English and German give "English, German, ", which is trimmed
                    // to "English, German". No languages give an empty label.
                    string tmp = tmpLanguageList.ToString();
                    if (tmp.EndsWith(", ")) {
                        tmp = tmp.Remove(tmp.Length - 2);
                    }
                    labelLanguagesInRegion.Text = tmp;
                }
            }
        }

        /// <summary>
        /// Lists every known current version, in a fixed order, with its display name. The list
        /// grows past its initial capacity of five when all seven versions are present.
        /// </summary>
        private void buttonCurrentFwDetails_Click(object sender, EventArgs e)
        {
            List<NameVersionPair> list = new List<NameVersionPair>(5);
            if (buildVectorInfo.CurrentBaseProcessorFirmwareVersion != null)
            {
                list.Add(new NameVersionPair(buildVectorInfo.BaseProcessorFirmwareName, buildVectorInfo.CurrentBaseProcessorFirmwareVersion));
            }
            if (buildVectorInfo.CurrentBluetoothProcessorFirmwareVersion != null)
            {
                list.Add(new NameVersionPair(buildVectorInfo.BluetoothFirmwareName, buildVectorInfo.CurrentBluetoothProcessorFirmwareVersion));
            }
            if (buildVectorInfo.CurrentUsbControllerFirmwareVersion != null)
            {
                list.Add(new NameVersionPair(buildVectorInfo.UsbControllerFirmwareName, buildVectorInfo.CurrentUsbControllerFirmwareVersion));
            }
            if (buildVectorInfo.CurrentMmiProcessorFirmwareVersion != null)
            {
                list.Add(new NameVersionPair(buildVectorInfo.MmiProcessorFirmwareName, buildVectorInfo.CurrentMmiProcessorFirmwareVersion));
            }
            if (buildVectorInfo.CurrentHeadsetFirmwareVersion != null)
            {
                list.Add(new NameVersionPair(buildVectorInfo.HeadsetFirmwareName, buildVectorInfo.CurrentHeadsetFirmwareVersion));
            }
            if (buildVectorInfo.CurrentGraphicsVersion != null)
            {
                list.Add(new NameVersionPair(buildVectorInfo.GraphicsName, buildVectorInfo.CurrentGraphicsVersion));
            }
            if (buildVectorInfo.CurrentLanguagePackVersion != null)
            {
                list.Add(new NameVersionPair(buildVectorInfo.LanguagePackName, buildVectorInfo.CurrentLanguagePackVersion));
            }

            VersionDetailsDlg dlg = new VersionDetailsDlg(list);
            dlg.ShowDialog();
            dlg.Dispose();
        }

        /// <summary>
        /// Works like the current-version dialog, but for the package versions.
        /// </summary>
        private void buttonNewFwDetails_Click(object sender, EventArgs e)
        {
            List<NameVersionPair> list = new List<NameVersionPair>(5);
            if (buildVectorInfo.NewBaseProcessorFirmwareVersion != null)
            {
                list.Add(new NameVersionPair(buildVectorInfo.BaseProcessorFirmwareName, buildVectorInfo.NewBaseProcessorFirmwareVersion));
            }
            if (buildVectorInfo.NewBluetoothProcessorFirmwareVersion != null)
            {
                list.Add(new NameVersionPair(buildVectorInfo.BluetoothFirmwareName, buildVectorInfo.NewBluetoothProcessorFirmwareVersion));
            }
            if (buildVectorInfo.NewUsbControllerFirmwareVersion != null)
            {
                list.Add(new NameVersionPair(buildVectorInfo.UsbControllerFirmwareName, buildVectorInfo.NewUsbControllerFirmwareVersion));
            }
            if (buildVectorInfo.NewMmiProcessorFirmwareVersion != null)
            {
                list.Add(new NameVersionPair(buildVectorInfo.MmiProcessorFirmwareName, buildVectorInfo.NewMmiProcessorFirmwareVersion));
            }
            if (buildVectorInfo.NewHeadsetFirmwareVersion != null)
            {
                list.Add(new NameVersionPair(buildVectorInfo.HeadsetFirmwareName, buildVectorInfo.NewHeadsetFirmwareVersion));
            }
            if (buildVectorInfo.NewGraphicsVersion != null)
            {
                list.Add(new NameVersionPair(buildVectorInfo.GraphicsName, buildVectorInfo.NewGraphicsVersion));
            }
            if (buildVectorInfo.NewLanguagePackVersion != null)
            {
                list.Add(new NameVersionPair(buildVectorInfo.LanguagePackName, buildVectorInfo.NewLanguagePackVersion));
            }

            VersionDetailsDlg dlg = new VersionDetailsDlg(list);
            dlg.ShowDialog();
            dlg.Dispose();
        }

        #region Designer

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components holds the designer's non-control components, such as timer1.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.panel1 = new System.Windows.Forms.Panel();
            this.labelBottomStatus = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.panelFirmwareFile = new System.Windows.Forms.Panel();
            this.textBoxFirmwareFile = new System.Windows.Forms.TextBox();
            this.labelFirmwareFile = new System.Windows.Forms.Label();
            this.buttonBrowse = new System.Windows.Forms.Button();
            this.panelNewFirmwareInfo = new System.Windows.Forms.Panel();
            this.comboBoxHeadsetLanguage = new System.Windows.Forms.ComboBox();
            this.labelHeadsetLanguage = new System.Windows.Forms.Label();
            this.labelNewVersion = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.labelNewRegionStatic = new System.Windows.Forms.Label();
            this.buttonNewFwDetails = new System.Windows.Forms.Button();
            this.labelAvailableLanguagesNew = new System.Windows.Forms.Label();
            this.comboBoxNewRegion = new System.Windows.Forms.ComboBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.buttonCurrentFwDetails = new System.Windows.Forms.Button();
            this.labelExistingVersion = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.labelExistingLanguage = new System.Windows.Forms.Label();
            this.labelExistingRegion = new System.Windows.Forms.Label();
            this.labelExistingRegionStatic = new System.Windows.Forms.Label();
            this.labelExistingLanguageStatic = new System.Windows.Forms.Label();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.labelLanguagesInRegion = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.flowLayoutPanel1.SuspendLayout();
            this.panelFirmwareFile.SuspendLayout();
            this.panelNewFirmwareInfo.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.Controls.Add(this.labelBottomStatus);
            this.panel1.Controls.Add(this.groupBox2);
            this.panel1.Controls.Add(this.groupBox1);
            this.panel1.Location = new System.Drawing.Point(12, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(463, 312);
            this.panel1.TabIndex = 0;
            // 
            // labelBottomStatus
            // 
            this.labelBottomStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.labelBottomStatus.AutoSize = true;
            this.labelBottomStatus.Location = new System.Drawing.Point(14, 294);
            this.labelBottomStatus.Name = "labelBottomStatus";
            this.labelBottomStatus.Size = new System.Drawing.Size(264, 13);
            this.labelBottomStatus.TabIndex = 2;
            this.labelBottomStatus.Text = "Click Next to bring device into firmware update mode...";
            this.labelBottomStatus.Visible = false;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.flowLayoutPanel1);
            this.groupBox2.Location = new System.Drawing.Point(8, 92);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(444, 188);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "New firmware";
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Controls.Add(this.panelFirmwareFile);
            this.flowLayoutPanel1.Controls.Add(this.panelNewFirmwareInfo);
            this.flowLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanel1.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowLayoutPanel1.Location = new System.Drawing.Point(3, 16);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(438, 169);
            this.flowLayoutPanel1.TabIndex = 0;
            this.flowLayoutPanel1.WrapContents = false;
            // 
            // panelFirmwareFile
            // 
            this.panelFirmwareFile.Controls.Add(this.textBoxFirmwareFile);
            this.panelFirmwareFile.Controls.Add(this.labelFirmwareFile);
            this.panelFirmwareFile.Controls.Add(this.buttonBrowse);
            this.panelFirmwareFile.Location = new System.Drawing.Point(3, 3);
            this.panelFirmwareFile.Name = "panelFirmwareFile";
            this.panelFirmwareFile.Size = new System.Drawing.Size(430, 28);
            this.panelFirmwareFile.TabIndex = 3;
            // 
            // textBoxFirmwareFile
            // 
            this.textBoxFirmwareFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxFirmwareFile.Location = new System.Drawing.Point(68, 2);
            this.textBoxFirmwareFile.Name = "textBoxFirmwareFile";
            this.textBoxFirmwareFile.ReadOnly = true;
            this.textBoxFirmwareFile.Size = new System.Drawing.Size(276, 20);
            this.textBoxFirmwareFile.TabIndex = 6;
            // 
            // labelFirmwareFile
            // 
            this.labelFirmwareFile.AutoSize = true;
            this.labelFirmwareFile.Location = new System.Drawing.Point(0, 5);
            this.labelFirmwareFile.Name = "labelFirmwareFile";
            this.labelFirmwareFile.Size = new System.Drawing.Size(68, 13);
            this.labelFirmwareFile.TabIndex = 5;
            this.labelFirmwareFile.Text = "Firmware file:";
            // 
            // buttonBrowse
            // 
            this.buttonBrowse.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonBrowse.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.buttonBrowse.Location = new System.Drawing.Point(350, 0);
            this.buttonBrowse.Name = "buttonBrowse";
            this.buttonBrowse.Size = new System.Drawing.Size(80, 23);
            this.buttonBrowse.TabIndex = 7;
            this.buttonBrowse.Text = "Browse...";
            this.buttonBrowse.UseVisualStyleBackColor = true;
            this.buttonBrowse.Click += new System.EventHandler(this.buttonBrowse_Click);
            // 
            // panelNewFirmwareInfo
            // 
            this.panelNewFirmwareInfo.Controls.Add(this.labelLanguagesInRegion);
            this.panelNewFirmwareInfo.Controls.Add(this.comboBoxHeadsetLanguage);
            this.panelNewFirmwareInfo.Controls.Add(this.labelHeadsetLanguage);
            this.panelNewFirmwareInfo.Controls.Add(this.labelNewVersion);
            this.panelNewFirmwareInfo.Controls.Add(this.label3);
            this.panelNewFirmwareInfo.Controls.Add(this.labelNewRegionStatic);
            this.panelNewFirmwareInfo.Controls.Add(this.buttonNewFwDetails);
            this.panelNewFirmwareInfo.Controls.Add(this.labelAvailableLanguagesNew);
            this.panelNewFirmwareInfo.Controls.Add(this.comboBoxNewRegion);
            this.panelNewFirmwareInfo.Location = new System.Drawing.Point(3, 37);
            this.panelNewFirmwareInfo.Name = "panelNewFirmwareInfo";
            this.panelNewFirmwareInfo.Size = new System.Drawing.Size(430, 128);
            this.panelNewFirmwareInfo.TabIndex = 4;
            this.panelNewFirmwareInfo.Visible = false;
            // 
            // comboBoxHeadsetLanguage
            // 
            this.comboBoxHeadsetLanguage.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxHeadsetLanguage.FormattingEnabled = true;
            this.comboBoxHeadsetLanguage.Items.AddRange(new object[] {
            "Deutsch",
            "Français",
            "US English"});
            this.comboBoxHeadsetLanguage.Location = new System.Drawing.Point(112, 95);
            this.comboBoxHeadsetLanguage.Name = "comboBoxHeadsetLanguage";
            this.comboBoxHeadsetLanguage.Size = new System.Drawing.Size(145, 21);
            this.comboBoxHeadsetLanguage.TabIndex = 37;
            // 
            // labelHeadsetLanguage
            // 
            this.labelHeadsetLanguage.AutoSize = true;
            this.labelHeadsetLanguage.Location = new System.Drawing.Point(0, 98);
            this.labelHeadsetLanguage.Name = "labelHeadsetLanguage";
            this.labelHeadsetLanguage.Size = new System.Drawing.Size(106, 13);
            this.labelHeadsetLanguage.TabIndex = 36;
            this.labelHeadsetLanguage.Text = "Headset voice pack:";
            // 
            // labelNewVersion
            // 
            this.labelNewVersion.AutoSize = true;
            this.labelNewVersion.Location = new System.Drawing.Point(65, 2);
            this.labelNewVersion.Name = "labelNewVersion";
            this.labelNewVersion.Size = new System.Drawing.Size(76, 13);
            this.labelNewVersion.TabIndex = 10;
            this.labelNewVersion.Text = "                       ";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(0, 2);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(45, 13);
            this.label3.TabIndex = 9;
            this.label3.Text = "Version:";
            // 
            // labelNewRegionStatic
            // 
            this.labelNewRegionStatic.AutoSize = true;
            this.labelNewRegionStatic.Location = new System.Drawing.Point(0, 26);
            this.labelNewRegionStatic.Name = "labelNewRegionStatic";
            this.labelNewRegionStatic.Size = new System.Drawing.Size(44, 13);
            this.labelNewRegionStatic.TabIndex = 1;
            this.labelNewRegionStatic.Text = "Region:";
            // 
            // buttonNewFwDetails
            // 
            this.buttonNewFwDetails.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonNewFwDetails.Location = new System.Drawing.Point(350, 2);
            this.buttonNewFwDetails.Name = "buttonNewFwDetails";
            this.buttonNewFwDetails.Size = new System.Drawing.Size(80, 23);
            this.buttonNewFwDetails.TabIndex = 8;
            this.buttonNewFwDetails.Text = "Details";
            this.buttonNewFwDetails.UseVisualStyleBackColor = true;
            this.buttonNewFwDetails.Click += new System.EventHandler(this.buttonNewFwDetails_Click);
            // 
            // labelAvailableLanguagesNew
            // 
            this.labelAvailableLanguagesNew.AutoSize = true;
            this.labelAvailableLanguagesNew.Location = new System.Drawing.Point(0, 51);
            this.labelAvailableLanguagesNew.Name = "labelAvailableLanguagesNew";
            this.labelAvailableLanguagesNew.Size = new System.Drawing.Size(106, 13);
            this.labelAvailableLanguagesNew.TabIndex = 3;
            this.labelAvailableLanguagesNew.Text = "Languages in region:";
            // 
            // comboBoxNewRegion
            // 
            this.comboBoxNewRegion.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxNewRegion.FormattingEnabled = true;
            this.comboBoxNewRegion.Location = new System.Drawing.Point(112, 23);
            this.comboBoxNewRegion.Name = "comboBoxNewRegion";
            this.comboBoxNewRegion.Size = new System.Drawing.Size(145, 21);
            this.comboBoxNewRegion.Sorted = true;
            this.comboBoxNewRegion.TabIndex = 2;
            this.comboBoxNewRegion.SelectedIndexChanged += new System.EventHandler(this.comboBoxNewRegion_SelectedIndexChanged);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.buttonCurrentFwDetails);
            this.groupBox1.Controls.Add(this.labelExistingVersion);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.labelExistingLanguage);
            this.groupBox1.Controls.Add(this.labelExistingRegion);
            this.groupBox1.Controls.Add(this.labelExistingRegionStatic);
            this.groupBox1.Controls.Add(this.labelExistingLanguageStatic);
            this.groupBox1.Location = new System.Drawing.Point(8, 3);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(444, 82);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Current firmware";
            // 
            // buttonCurrentFwDetails
            // 
            this.buttonCurrentFwDetails.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonCurrentFwDetails.Location = new System.Drawing.Point(356, 20);
            this.buttonCurrentFwDetails.Name = "buttonCurrentFwDetails";
            this.buttonCurrentFwDetails.Size = new System.Drawing.Size(80, 23);
            this.buttonCurrentFwDetails.TabIndex = 7;
            this.buttonCurrentFwDetails.Text = "Details";
            this.buttonCurrentFwDetails.UseVisualStyleBackColor = true;
            this.buttonCurrentFwDetails.Click += new System.EventHandler(this.buttonCurrentFwDetails_Click);
            // 
            // labelExistingVersion
            // 
            this.labelExistingVersion.AutoSize = true;
            this.labelExistingVersion.Location = new System.Drawing.Point(72, 20);
            this.labelExistingVersion.Name = "labelExistingVersion";
            this.labelExistingVersion.Size = new System.Drawing.Size(76, 13);
            this.labelExistingVersion.TabIndex = 6;
            this.labelExistingVersion.Text = "                       ";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(7, 20);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(45, 13);
            this.label1.TabIndex = 5;
            this.label1.Text = "Version:";
            // 
            // labelExistingLanguage
            // 
            this.labelExistingLanguage.AutoSize = true;
            this.labelExistingLanguage.Location = new System.Drawing.Point(72, 60);
            this.labelExistingLanguage.Name = "labelExistingLanguage";
            this.labelExistingLanguage.Size = new System.Drawing.Size(76, 13);
            this.labelExistingLanguage.TabIndex = 4;
            this.labelExistingLanguage.Text = "                       ";
            // 
            // labelExistingRegion
            // 
            this.labelExistingRegion.AutoSize = true;
            this.labelExistingRegion.Location = new System.Drawing.Point(72, 40);
            this.labelExistingRegion.Name = "labelExistingRegion";
            this.labelExistingRegion.Size = new System.Drawing.Size(76, 13);
            this.labelExistingRegion.TabIndex = 2;
            this.labelExistingRegion.Text = "                       ";
            // 
            // labelExistingRegionStatic
            // 
            this.labelExistingRegionStatic.AutoSize = true;
            this.labelExistingRegionStatic.Location = new System.Drawing.Point(7, 40);
            this.labelExistingRegionStatic.Name = "labelExistingRegionStatic";
            this.labelExistingRegionStatic.Size = new System.Drawing.Size(44, 13);
            this.labelExistingRegionStatic.TabIndex = 1;
            this.labelExistingRegionStatic.Text = "Region:";
            // 
            // labelExistingLanguageStatic
            // 
            this.labelExistingLanguageStatic.AutoSize = true;
            this.labelExistingLanguageStatic.Location = new System.Drawing.Point(7, 60);
            this.labelExistingLanguageStatic.Name = "labelExistingLanguageStatic";
            this.labelExistingLanguageStatic.Size = new System.Drawing.Size(58, 13);
            this.labelExistingLanguageStatic.TabIndex = 3;
            this.labelExistingLanguageStatic.Text = "Language:";
            // 
            // timer1
            // 
            this.timer1.Interval = 3000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // labelLanguagesInRegion
            // 
            this.labelLanguagesInRegion.Location = new System.Drawing.Point(112, 51);
            this.labelLanguagesInRegion.Name = "labelLanguagesInRegion";
            this.labelLanguagesInRegion.Size = new System.Drawing.Size(315, 40);
            this.labelLanguagesInRegion.TabIndex = 38;
            this.labelLanguagesInRegion.Text = "English, German, Spanish";
            // 
            // BuildVectorSelectionPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 336);
            this.Controls.Add(this.panel1);
            this.Name = "BuildVectorSelectionPage";
            this.Text = "BuildVectorSelectionPage";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.flowLayoutPanel1.ResumeLayout(false);
            this.panelFirmwareFile.ResumeLayout(false);
            this.panelFirmwareFile.PerformLayout();
            this.panelNewFirmwareInfo.ResumeLayout(false);
            this.panelNewFirmwareInfo.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        #endregion

        /// <summary>
        /// The wizard form that supplies the device, product ID and settings, and that receives the
        /// finished build vector.
        /// </summary>
        private MainForm owner = null;
        /// <summary>
        /// True only after LoadBuildVectorFile accepted a package. OnBack clears it.
        /// </summary>
        private bool validFirmwareFile = false;
        /// <summary>
        /// Region read from the device in OnVisible and compared with NewRegionCode in OnNext.
        /// </summary>
        private int currentRegionCode = 0;
        /// <summary>
        /// 0 means the base language was not read on this visit.
        /// </summary>
        private int currentBaseLanguageCode = 0;
        /// <summary>
        /// 0 means the docked headset language was not read on this visit.
        /// </summary>
        private int currentHeadsetLanguageCode = 0;
        private System.Windows.Forms.Panel panel1;
        /// <summary>
        /// Shared state of the page: current versions from the device, plus new versions and Update
        /// flags from the package. It is null until the first OnVisible.
        /// </summary>
        private BuildVectorInfo buildVectorInfo = null;
        private System.Windows.Forms.Button buttonBrowse;
        private System.Windows.Forms.TextBox textBoxFirmwareFile;
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label labelFirmwareFile;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label labelExistingLanguageStatic;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Label labelNewRegionStatic;
        private System.Windows.Forms.Label labelExistingRegion;
        private System.Windows.Forms.Label labelExistingRegionStatic;
        private System.Windows.Forms.Label labelAvailableLanguagesNew;
        /// <summary>
        /// Ticks every 3000 ms, as set in InitializeComponent, to retry missing child versions.
        /// </summary>
        private System.Windows.Forms.Timer timer1;
        /// <summary>
        /// True when the USB device checked in OnVisible is present. For two product IDs it forces
        /// the base update in OnNext.
        /// </summary>
        private bool armInDfuMode = false;
        private System.Windows.Forms.ComboBox comboBoxNewRegion;
        /// <summary>
        /// Set in OnVisible when a child version is missing, so that polling starts.
        /// </summary>
        private bool requiredChildDevicesMissing = false;
        private System.Windows.Forms.Label labelBottomStatus;
        private System.Windows.Forms.Label labelExistingLanguage;
        private System.Windows.Forms.Label labelExistingVersion;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button buttonCurrentFwDetails;
        private System.Windows.Forms.Button buttonNewFwDetails;
        /// <summary>
        /// Version read from the second child address. It stays null until read, and timer1 keeps
        /// retrying it.
        /// </summary>
        private Version secondaryBaseProcessorFirmwareVersion = null;
        /// <summary>
        /// True while LoadBuildVectorFile adds regions, so the region change handler does nothing.
        /// </summary>
        private bool ignoreNewRegionComboboxChanges = false;
        private System.Windows.Forms.Label labelNewVersion;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Panel panelNewFirmwareInfo;
        private System.Windows.Forms.Panel panelFirmwareFile;
        /// <summary>
        /// Languages of the selected region, rebuilt by the region change handler and searched in
        /// OnNext.
        /// </summary>
        private List<NameIdPair> languagesInSelectedRegion;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private System.Windows.Forms.ComboBox comboBoxHeadsetLanguage;
        private System.Windows.Forms.Label labelHeadsetLanguage;
        private System.Windows.Forms.Label labelLanguagesInRegion;
    }
}
