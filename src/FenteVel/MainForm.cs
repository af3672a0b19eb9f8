/*
 * Runs a step-by-step firmware update wizard. A device selection page always comes first; once the
 * user picks an attached device or a device to recover, SetSelectedDevice or SetDeviceToRecover
 * rebuilds the page list from the device's update protocol and update-mode USB product ID. The
 * Next, Back, Cancel and Help buttons hand off to the current page's OnNext, OnBack, OnCancel and
 * OnHelp, and GotoWizardPanel swaps that page's panel into the content area. Device attach and
 * detach callbacks keep availableDevices current under a lock, refresh the selection page while it
 * is shown, and fire a one-shot handler when a device with the expected update-mode product ID
 * appears. Native update APIs are created on first access, and a message filter adds About and
 * logging commands to the system menu.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using GNLibrary;
using System.Linq;

namespace FenteVel
{
    /// <summary>
    /// The wizard form itself: every page gets this form in its constructor and calls back into its
    /// public navigation, button, device and API members.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// System menu command IDs appended in MainForm_Load; MessageFilter compares the WParam of
        /// system command messages against these exact values.
        /// </summary>
        private const int IDM_ABOUT = 0x100;
        private const int IDM_LOG_TO_FILE = 0x101;

        /// <summary>
        /// Lower bound for the step total in the title text, so a list holding only the selection
        /// page reads step 1 of 3 rather than step 1 of 1.
        /// </summary>
        private const int MIN_STEPS = 3;

        public const String PCSUITE_REGISTRY_KEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\Fenlario\Fenlario PC Suite";

        /// <summary>
        /// USB product IDs reported in firmware update mode; SetSelectedDevice, SetDeviceToRecover
        /// and IsValidDfuFile compare FirmwareUpdateModeUsbProductId against some of these to
        /// choose pages or reject files.
        /// </summary>
        public const int APACHE_HEADSET_DFU_USB_PRODUCT_ID = 0x1000;
        public const int APACHE_BASE_BC_DFU_USB_PRODUCT_ID = 0x1001;
        public const int APACHE_BASE_STM32_DFU_USB_PRODUCT_ID = 0x1002;
        public const int APACHE_DONGLE_DFU_USB_PRODUCT_ID = 0xA341;
        public const int DOLPHIN_BASIC_DFU_USB_PRODUCT_ID = 0x1020;
        public const int DOLPHIN_PERFORMANCE_ADVANCED_DFU_USB_PRODUCT_ID = 0x1040;
        public const int MANILA_DFU_USB_PRODUCT_ID = 0x1036;
        public const int SCORPIO_DFU_USB_PRODUCT_ID = 0x1015;
        public const int SAO_PAULO_DFU_USB_PRODUCT_ID = 0x2300;
        public const int SAO_PAULO_LOADER_LOADER_USB_PRODUCT_ID = 0x02fd;
        public const int CHIBA_DFU_USB_PRODUCT_ID = 0x1050;
        public const int SANTOS_DFU_USB_PRODUCT_ID = 0x2310;
        public const int SANTOS_LOADER_LOADER_USB_PRODUCT_ID = 0x02fc;
        public const int SANTANA_BASIC_DFU_USB_PRODUCT_ID = 0x2314;
        public const int SANTANA_BASIC_LOADER_LOADER_USB_PRODUCT_ID = 0x02fb;
        public const int SANTANA_ADVANCED_DFU_USB_PRODUCT_ID = 0x2318;
        public const int SANTANA_ADVANCED_LOADER_LOADER_USB_PRODUCT_ID = 0x02fa;
        public const int DUBLIN_BASIC_DFU_USB_PRODUCT_ID = 0x0304;
        public const int DUBLIN_BASIC_LOADER_LOADER_USB_PRODUCT_ID = 0x02fe;
        public const int DUBLIN_ADVANCED_DFU_USB_PRODUCT_ID = 0x0309;
        public const int DUBLIN_ADVANCED_LOADER_LOADER_USB_PRODUCT_ID = 0x02ff;
        public const int MARVIN_GARDENS_OBROLIN_DFU_USB_PRODUCT_ID = 0x101a;
        public const int SUPREME_DFU_USB_PRODUCT_ID = 0x093a;
        public const int MOTION_DFU_USB_PRODUCT_ID = 0x094a;
        public const int OTTAWA_DFU_USB_PRODUCT_ID = 0xA347;
        public const int STEALTH_DFU_USB_PRODUCT_ID = 0x0962;
        public const int MOTION_OFFICE_DFU_USB_PRODUCT_ID = 0x1060;
        public const int MOTION_OFFICE_USB_PRODUCT_ID = 0x1061;
        public const int MOTION_OFFICE_MS_USB_PRODUCT_ID = 0x1062;
        public const int BIZ2400_II_CC_DFU_USB_PRODUCT_ID = 0x2320;
        public const int LINK_43_DFU_USB_PRODUCT_ID = 0x0842;
        public const int BUSAN_DFU_USB_PRODUCT_ID = 0x0853;
        public const int DONATELLO_DFU_USB_PRODUCT_ID = 0x0971;
        public const int RIO_DFU_USB_PRODUCT_ID = 0x1101;
        public const int CASABLANCA_DFU_USB_PRODUCT_ID = 0x2325;

        /// <summary>
        /// IsValidDfuFile requires a CSR_DFU file's vendor ID to equal GN_OBROLIN_USB_VENDOR_ID.
        /// </summary>
        public const int GN_OBROLIN_USB_VENDOR_ID = 0x0b0e;
        public const int MICRONAS_USB_VENDOR_ID = 0x074d;
        public const int MICRONAS_RECOVERY_USB_PRODUCT_ID = 0x3556;

        // Parameter IDs as defined in the Device Service Requirements Specification
        public const int PARM_ID_FIRMWARE_UPDATE_CHECK_URL = 0x06;

        /// <summary>
        /// Signature of the one-shot handler that SetFirmwareUpdateCompletedOneShotTrigger or
        /// OnDeviceAttached queues with BeginInvoke, passing the matching device.
        /// </summary>
        public delegate void FirmwareUpdateCompletedDelegate(GNDeviceManager.Device device);
        /// <summary>
        /// Lets GotoNextPageAsync queue PerformNextButtonClick through BeginInvoke.
        /// </summary>
        private delegate void GotoNextPageDelegate();

        /// <summary>
        /// Set and cleared only by the logging command in MessageFilter; SitelHidFwuAPI reads it
        /// once, when it first creates its API, to pick a log folder.
        /// </summary>
        public bool CreateLogFile { get; private set; }
        public bool SkipVersionCheck { get; private set; }
        /// <summary>
        /// Both SetSelectedDevice and SetDeviceToRecover reset this to false; pages may set it
        /// afterwards.
        /// </summary>
        public bool SkipFileSelectionPage { get; set; }
        public bool    AllowNoHeadset { get; private set; }
        public string  DfuFilename    { get; set; }
        public string  BuildVectorFilename { get; set; }
        /// <summary>
        /// Lives under the user's temp folder; MainForm_FormClosing deletes it on every close that
        /// is not cancelled.
        /// </summary>
        public string  BuildVectorTempFolder { get; private set; }    //!< Folder where the build vector files are stored.
        /// <summary>
        /// Under the common application data folder; the constructor creates it when missing.
        /// </summary>
        public string  FirmwareDownloadFolder { get; private set; }

        public FirmwareUpdateProtocol FirmwareUpdateProtocol { get; private set; }

        public BuildVectorInfo BuildVector { get; set; }

        public string DfuDeviceName { get; set; }

        /// <summary>
        /// Zero while a device is being recovered, because SetDeviceToRecover has no normal-mode
        /// product ID to copy.
        /// </summary>
        public int NormalModeUsbProductId { get; private set; }
        public int UsbVendorId { get; private set; }
        /// <summary>
        /// Compared with each device's FIRMWARE_UPDATE_MODE_USB_PID parameter to recognize the
        /// device coming back after an update.
        /// </summary>
        public int FirmwareUpdateModeUsbProductId { get; private set; }
        public int DriverUsbVendorId { get; set; }

        public System.Version DockedHeadsetFirmwareVersion { get; set; }
        
        /// <summary>
        /// Created on first read of CsrDfuApi and disposed in MainForm_FormClosing.
        /// </summary>
        DfuEngineWrapper.DfuApi   dfuAPI;                   //!< The CSR Native DFU API instance.
        /// <summary>
        /// Created on first read of StDfuApi.
        /// </summary>
        StDfuWrapper.StDfuApi     stDfuAPI;
        /// <summary>
        /// Created and initialized on first read of SitelHidFwuAPI.
        /// </summary>
        SitelHidFwuWrapper.SitelHidFwUpdateApi   sitelHidFwuAPI;

        /// <summary>
        /// Cleared by OnDeviceDetached when this device goes away and by SetDeviceToRecover, so
        /// GetSelectedDevice can return null.
        /// </summary>
        GNDeviceManager.Device selectedDevice;
        /// <summary>
        /// SetSelectedDevice and SetDeviceToRecover each set one of this field and selectedDevice
        /// and clear the other.
        /// </summary>
        RecoverableDevice      deviceToRecover;            //! Not null when a device in firmware update mode must be recoved
        /// <summary>
        /// -1 until the first page is shown; GotoWizardPanel then replaces panelContent, and
        /// MainForm_FormClosing asks no page about cancelling.
        /// </summary>
        int                    currentWizardPageIndex;     //!< The index of the wizard page that is currently displayed.
        /// <summary>
        /// Set only when file logging is turned on; SitelHidFwuAPI combines it into its log folder
        /// path.
        /// </summary>
        string                 logPath;
 
        /// <summary>
        /// Created once and re-added at index 0 on every rebuild of wizardPages, so GotoStartPage
        /// always lands on device selection.
        /// </summary>
        private DeviceSelectionPage        deviceSelectionPage;
        /// <summary>
        /// Created in MainForm_Load; null before that, and the form closes if its creation fails.
        /// </summary>
        private GNDeviceManager.DeviceManager deviceManager;
        /// <summary>
        /// Filled by OnDeviceAttached with devices that support the three parameters the wizard
        /// reads and emptied by OnDeviceDetached; those handlers and
        /// SetFirmwareUpdateCompletedOneShotTrigger lock on the list itself.
        /// </summary>
        private List<GNDeviceManager.Device> availableDevices;
        /// <summary>
        /// The ordered wizard steps; currentWizardPageIndex indexes into it, and the last index
        /// turns Next into Finish.
        /// </summary>
        private IList<IWizardPage>            wizardPages;

        /// <summary>
        /// Pending one-shot handler; OnDeviceAttached queues it on the first matching attach and
        /// then sets it back to null.
        /// </summary>
        private FirmwareUpdateCompletedDelegate firmwareUpdateCompletedEventHandler;

        private SystemMenu systemMenu;
        /// <summary>
        /// Non-null exactly while file logging is on; MessageFilter uses it as the toggle state.
        /// </summary>
        private TextWriterTraceListener traceListener;
        /// <summary>
        /// Raises DeviceAdded and DeviceRemoved; disposed in MainForm_FormClosing.
        /// </summary>
        private DeviceChangeMessageListener deviceChangeMessageListener;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Prepares folders and the one-page list; devices are only enumerated later, in
        /// MainForm_Load, once the device manager exists.
        /// </summary>
        public MainForm(bool skipVersionCheck, bool allowNoHeadset)
        {
            // Store the wizard options.
            SkipVersionCheck = skipVersionCheck;
            this.AllowNoHeadset = allowNoHeadset;
            
            this.wizardPages = new List<IWizardPage>();
            this.availableDevices = new List<GNDeviceManager.Device>();

            this.BuildVectorTempFolder = Path.Combine(System.IO.Path.GetTempPath(), "FenlarioBuildVectorFiles");
            this.FirmwareDownloadFolder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Fenlario\\Firmware");
            // Directory.CreateDirectory also creates any missing parent folders in the path.
            if (!Directory.Exists(FirmwareDownloadFolder))
                Directory.CreateDirectory(FirmwareDownloadFolder);

            // Must run before the lines below touch labelTitle, pictureBox1 or the buttons, since
            // the designer code creates them.
            InitializeComponent();
            
            // We use a wizard-like page system, so hide the standard .NET forms layout stuff,
            // and manaully lay the form out at runtime.
            this.labelTitle.Visible    = false;
            
            this.currentWizardPageIndex  = -1;
            this.SetHelpButtonVisibility();
 
            // The selection page gets a reference back to this form for navigation and device
            // queries.
            this.deviceSelectionPage = new DeviceSelectionPage(this);

            wizardPages.Add(this.deviceSelectionPage);

            string pcsVariant = FenteVel.Properties.Settings.Default.FwUpdaterVariant;

            // Only the variant string "direct", in any letter case, swaps in the alternate title
            // and header image; any other value keeps the designer defaults.
            if (pcsVariant.ToLower() == "direct")
            {
                // Set main window title
                this.Text = FenteVel.Properties.Resources.AppTitleDirect;
                pictureBox1.Image = FenteVel.Properties.Resources.HeaderDirect;
            }

            // A failure to create or initialize the listener is swallowed so the form still opens,
            // but then the DeviceAdded and DeviceRemoved refreshes may not arrive.
            try
            {
                deviceChangeMessageListener = new DeviceChangeMessageListener();
                deviceChangeMessageListener.DeviceAdded   += new EventHandler(OnDeviceAdded);
                deviceChangeMessageListener.DeviceRemoved += new EventHandler(OnDeviceRemoved);
                deviceChangeMessageListener.Initialize();
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// The CSR Native DFU API instance.  This will be lazy-instantiated on first use.
        /// </summary>
        public DfuEngineWrapper.DfuApi CsrDfuApi
        {
            get
            {
                // Created on the first read and the same instance returned on every later read.
                if (this.dfuAPI == null)
                {
                    this.dfuAPI = new DfuEngineWrapper.DfuApi();
                }

                return this.dfuAPI;
            }
        }

        public SitelHidFwuWrapper.SitelHidFwUpdateApi SitelHidFwuAPI
        {
            get
            {
                // The log folder is decided only here, on first creation: turning logging on or
                // off later does not change what the initialized API got. With logging off, Init
                // receives null.
                if (this.sitelHidFwuAPI == null)
                {
                    this.sitelHidFwuAPI = new SitelHidFwuWrapper.SitelHidFwUpdateApi();
                    string logFolder = null;
                    if (this.CreateLogFile)
                        logFolder = Path.Combine(this.logPath, "SitelFwu");
                    this.sitelHidFwuAPI.Init(logFolder);
                }
                return this.sitelHidFwuAPI;
            }
        }

        public StDfuWrapper.StDfuApi StDfuApi
        {
            get
            {
                // Created on the first read and reused afterwards.
                if (this.stDfuAPI == null)
                {
                    this.stDfuAPI = new StDfuWrapper.StDfuApi();
                }

                return this.stDfuAPI;
            }
        }

        public GNDeviceManager.DeviceManager DeviceManager
        {
            // Null until MainForm_Load has created the device manager.
            get { return this.deviceManager; }
        }

        /// <summary>
        /// Try to restore the user's mouse cursor if it incorrectly remains an hour-glass.
        /// </summary>
        public void RestoreCursor()
        {
            // Turning off the application-wide wait cursor does not redraw the pointer by itself,
            // so the pointer is nudged one pixel to the right to make its shape refresh.
            Application.UseWaitCursor = false;

            // Move the mouse cursor by 1 pixel to ensure it gets updated to the correct cursor shape.
            Point currMousePos = Cursor.Position;
            currMousePos.Offset(1, 0);
            Cursor.Position = currMousePos;
        }

        public void SetFirmwareUpdateCompletedOneShotTrigger(FirmwareUpdateCompletedDelegate eventHandler)
        {
            // Arms a handler for the moment a device with the expected update-mode PID is present.
            // If one is already in availableDevices, the handler is queued at once with that
            // device and nothing is stored; otherwise OnDeviceAttached fires it on the next
            // matching attach.
            Trace.WriteLine("Setting SetFirmwareUpdateCompletedOneShotTrigger");

            GNDeviceManager.Device deviceInFirmwareUpdateMode = null;

            lock (availableDevices)
            {
                foreach (var iter in availableDevices)
                {
                    // Matches on the update-mode PID, not on device identity, so any listed device
                    // reporting the same FIRMWARE_UPDATE_MODE_USB_PID satisfies the trigger, and
                    // the first one in the list wins.
                    if (iter.GetIntegerParameter("FIRMWARE_UPDATE_MODE_USB_PID") == FirmwareUpdateModeUsbProductId)
                    {
                        deviceInFirmwareUpdateMode = iter;
                        break;
                    }
                }

                // The handler is stored under the same lock, so an attach cannot fall between the
                // check and the assignment.
                if (deviceInFirmwareUpdateMode != null)
                {
                    // The device exited firmware update mode before we set the event handler, so trigger it now.
                    this.BeginInvoke(eventHandler, new object[] { deviceInFirmwareUpdateMode });
                }
                else
                {
                    // Stored only when no match was found, so a device already present cannot fire
                    // the handler a second time from OnDeviceAttached.
                    this.firmwareUpdateCompletedEventHandler = eventHandler;
                }
            }
        }

        public void SetSelectedDevice(GNDeviceManager.Device device, bool checkForLatestFirmware)
        {
            // Rebuilds the wizard from scratch for a normally attached device: selection page at
            // index 0, an optional update check, then pages chosen by protocol and, for CSR_DFU
            // and SITEL_HID, by update-mode PID. Pages built for an earlier choice are dropped, so
            // selecting again after Back starts clean.
            this.deviceToRecover = null;
            this.SkipFileSelectionPage = false;
            this.UsbVendorId = device.VendorId;
            // Reads parameters that OnDeviceAttached already required the device to support.
            this.NormalModeUsbProductId = device.GetIntegerParameter("USB_PRODUCT_ID");
            this.FirmwareUpdateModeUsbProductId = device.GetIntegerParameter("FIRMWARE_UPDATE_MODE_USB_PID");
            // Must be set before the switch below, which branches on it.
            this.FirmwareUpdateProtocol = GetFirmwareUpdateProtocol(device);
            this.selectedDevice = device;
            this.wizardPages.Clear();
            this.wizardPages.Add(this.deviceSelectionPage);

            if (checkForLatestFirmware)
            {
                this.wizardPages.Add(new CheckForUpdatesPage(this));
            }

            // Example: a CSR_DFU device whose update-mode PID is OTTAWA_DFU_USB_PRODUCT_ID, with
            // checkForLatestFirmware true, gets selection, CheckForUpdatesPage,
            // DfuOrDongleBuildVectorSelectionPage, DfuModePage and CsrDfuDownloadPage: five pages,
            // so the title reads step n of 5.
            switch (this.FirmwareUpdateProtocol)
            {
                case FirmwareUpdateProtocol.CSR_DFU:
                {
                    if (this.FirmwareUpdateModeUsbProductId == APACHE_DONGLE_DFU_USB_PRODUCT_ID)
                    {
                        this.wizardPages.Add(new ApacheDongleBuildVectorSelectionPage(this));
                    }
                    else if ((this.FirmwareUpdateModeUsbProductId == SUPREME_DFU_USB_PRODUCT_ID) ||
                             (this.FirmwareUpdateModeUsbProductId == MOTION_DFU_USB_PRODUCT_ID) ||
                             (this.FirmwareUpdateModeUsbProductId == STEALTH_DFU_USB_PRODUCT_ID))
                    {
                        this.wizardPages.Add(new SupremeBuildVectorSelectionPage(this));
                    }
                    else if (this.FirmwareUpdateModeUsbProductId == OTTAWA_DFU_USB_PRODUCT_ID)
                    {
                        this.wizardPages.Add(new DfuOrDongleBuildVectorSelectionPage(this));
                    }
                    else
                    {
                        this.wizardPages.Add(new DfuFileSelectionPage(this));
                    }                    
                    
                    // These two pages follow whichever file page was chosen above, so every
                    // CSR_DFU list built here ends with the same mode-switch and download steps.
                    this.wizardPages.Add(new DfuModePage(this));
                    this.wizardPages.Add(new CsrDfuDownloadPage(this));                    
                    break;
                }

                case FirmwareUpdateProtocol.SITEL_HID:
                {
                    this.wizardPages.Add(new BuildVectorSelectionPage(this));
                    
                    // Only MANILA_DFU_USB_PRODUCT_ID gets a separate mode-switch page ahead of its
                    // own download page; other SITEL_HID devices go straight to the generic
                    // download page.
                    if (this.FirmwareUpdateModeUsbProductId == MANILA_DFU_USB_PRODUCT_ID)
                    {
                        this.wizardPages.Add(new SitelHidFirmwareUpdateModePage(this));
                        this.wizardPages.Add(new ManilaDownloadPage(this));
                    }
                    else
                        this.wizardPages.Add(new GenericDownloadPage(this));
                    break;
                }

                case FirmwareUpdateProtocol.CSR_ST_DFU:
                {
                    this.wizardPages.Add(new BuildVectorSelectionPage(this));
                    this.wizardPages.Add(new ApacheDfuModePage(this));
                    this.wizardPages.Add(new ApacheDownloadPage(this));
                    break;
                }

                case FirmwareUpdateProtocol.CSR_DFU_STM_HID:
                {
                    this.wizardPages.Add(new BuildVectorSelectionPage(this));
                    this.wizardPages.Add(new GenericDownloadPage(this));
                    break;
                }

                case FirmwareUpdateProtocol.ST_DFU:
                {
                    // ST_DFU shares the file selection page with CSR_DFU but uses its own mode and
                    // download pages.
                    this.wizardPages.Add(new DfuFileSelectionPage(this));
                    this.wizardPages.Add(new StDfuModePage(this));
                    this.wizardPages.Add(new StDfuDownloadPage(this));
                    break;
                }

                case FirmwareUpdateProtocol.TRIDENT_UAC:
                {
                    this.wizardPages.Add(new ConexantTridentBuildVectorSelectionPage(this));
                    this.wizardPages.Add(new TridentDriverInstallPage(this));
                    this.wizardPages.Add(new TridentDownloadPage(this));
                    break;
                }

                case FirmwareUpdateProtocol.GN_TRIDENT:
                {
                    this.wizardPages.Add(new ConexantTridentBuildVectorSelectionPage(this));
                    this.wizardPages.Add(new TridentFwuModePage(this));
                    this.wizardPages.Add(new NewTridentDownloadPage(this));
                    break;
                }

                case FirmwareUpdateProtocol.CONEXANT:
                {
                    // The HID usage page comes from the device here; SetDeviceToRecover has no
                    // device to ask and passes a fixed value instead.
                    int usagePage = device.GetIntegerParameter("FIRMWARE_UPDATE_HID_USAGE_PAGE");
                    this.wizardPages.Add(new ConexantTridentBuildVectorSelectionPage(this));
                    this.wizardPages.Add(new ConexantDownloadPage(this, usagePage));
                    break;
                }
            }
        }

        public GNDeviceManager.Device GetSelectedDevice()
        {
            // Null after the selected device detaches or after a recovery target is chosen.
            return this.selectedDevice;
        }

        /// <summary>
        /// Builds the page list for a device that is already in firmware update mode. The CSR_DFU
        /// and ST_DFU lists therefore skip the mode-switch page. Only the vendor ID, update-mode
        /// PID and protocol are set; what belonged to an earlier chosen device is cleared.
        /// </summary>
        public void SetDeviceToRecover(RecoverableDevice deviceToRecover, bool checkForLatestFirmware)
        {
            this.deviceToRecover = deviceToRecover;
            this.selectedDevice = null;
            this.NormalModeUsbProductId = 0;
            this.SkipFileSelectionPage = false;
            this.UsbVendorId = deviceToRecover.usbVendorId;
            this.FirmwareUpdateModeUsbProductId = deviceToRecover.firmwareUpdateModeUsbProductId;
            this.FirmwareUpdateProtocol = deviceToRecover.protocol;
            this.wizardPages.Clear();
            this.wizardPages.Add(this.deviceSelectionPage);

            switch (this.FirmwareUpdateProtocol)
            {
                case FirmwareUpdateProtocol.CSR_DFU:
                {
                    // Only the APACHE_HEADSET_DFU_USB_PRODUCT_ID path offers the update check in
                    // recovery, and only when requested; every other recovery list ignores
                    // checkForLatestFirmware.
                    if (this.FirmwareUpdateModeUsbProductId == APACHE_HEADSET_DFU_USB_PRODUCT_ID)
                    {
						if (checkForLatestFirmware)
							this.wizardPages.Add(new CheckForUpdatesPage(this));
                        this.wizardPages.Add(new ApacheHsBuildVectorSelectionPage(this));
                    }
                    else if (this.FirmwareUpdateModeUsbProductId == APACHE_DONGLE_DFU_USB_PRODUCT_ID)
                    {
                        this.wizardPages.Add(new ApacheDongleBuildVectorSelectionPage(this));
                    }
                    else if ((this.FirmwareUpdateModeUsbProductId == SUPREME_DFU_USB_PRODUCT_ID) ||
                             (this.FirmwareUpdateModeUsbProductId == MOTION_DFU_USB_PRODUCT_ID) ||
                             (this.FirmwareUpdateModeUsbProductId == STEALTH_DFU_USB_PRODUCT_ID))
                    {
                        this.wizardPages.Add(new SupremeBuildVectorSelectionPage(this));
                    }
                    else if (this.FirmwareUpdateModeUsbProductId == OTTAWA_DFU_USB_PRODUCT_ID)
                    {
                        this.wizardPages.Add(new DfuOrDongleBuildVectorSelectionPage(this));
                    }
                    else
                    {
                        // Update-mode PIDs not matched above fall back to the recovery variant of
                        // the DFU file page.
                        this.wizardPages.Add(new RecoveryDfuFilePage(this));
                    }
                    
                    this.wizardPages.Add(new CsrDfuDownloadPage(this));                    
                    break;
                }

                case FirmwareUpdateProtocol.CSR_ST_DFU:
                {
                    // Unlike CSR_DFU and ST_DFU, the CSR_ST_DFU recovery list keeps
                    // ApacheDfuModePage.
                    this.wizardPages.Add(new RecoveryBuildVectorSelectionPage(this));
                    this.wizardPages.Add(new ApacheDfuModePage(this));
                    this.wizardPages.Add(new ApacheDownloadPage(this));
                    break;
                }

                case FirmwareUpdateProtocol.CSR_DFU_STM_HID:
                {
                    this.wizardPages.Add(new RecoveryBuildVectorSelectionPage(this));
                    this.wizardPages.Add(new GenericDownloadPage(this));
                    break;
                }

                case FirmwareUpdateProtocol.ST_DFU:
                {
                    this.wizardPages.Add(new RecoveryDfuFilePage(this));
                    this.wizardPages.Add(new StDfuDownloadPage(this));
                    break;
                }

                case FirmwareUpdateProtocol.SITEL_HID:
                {
                    this.wizardPages.Add(new RecoveryBuildVectorSelectionPage(this));

                    if (this.FirmwareUpdateModeUsbProductId == MANILA_DFU_USB_PRODUCT_ID)
                    {
                        this.wizardPages.Add(new SitelHidFirmwareUpdateModePage(this));                        
                        this.wizardPages.Add(new ManilaDownloadPage(this));
                    }
                    else
                        this.wizardPages.Add(new GenericDownloadPage(this));
                    break;
                }

                case FirmwareUpdateProtocol.TRIDENT_UAC:
                {
                    this.wizardPages.Add(new ConexantTridentBuildVectorSelectionPage(this));
                    this.wizardPages.Add(new TridentDriverInstallPage(this));
                    this.wizardPages.Add(new TridentDownloadPage(this));
                    break;
                }

                case FirmwareUpdateProtocol.CONEXANT:
                {
                    this.wizardPages.Add(new ConexantTridentBuildVectorSelectionPage(this));
                    // Fixed usage page used here in place of the FIRMWARE_UPDATE_HID_USAGE_PAGE
                    // value that SetSelectedDevice reads from the device.
                    this.wizardPages.Add(new ConexantDownloadPage(this, 0x0c));
                    break;
                }

                case FirmwareUpdateProtocol.GN_TRIDENT:
                {
                    // GN_TRIDENT adds nothing, so the list holds only the selection page; if that
                    // page's OnNext returns true, buttonNext_Click treats index 0 as the last page
                    // and closes the form.
                    break;
                }
            }
        }

        public RecoverableDevice GetDeviceToRecover()
        {
            return this.deviceToRecover;
        }

        /// <summary>
        /// Event handler for the "Form Load" event
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            // PreFilterMessage always returns false, so this filter only watches messages and
            // every message is still dispatched normally.
            Application.AddMessageFilter(new MessageFilter(this));

            // Initialize the system menu.
            this.systemMenu = SystemMenu.FromForm(this);
            // FromForm may return null; then no entries are appended to the system menu.
            if (this.systemMenu != null)
            {
                this.systemMenu.AppendSeparator();
                this.systemMenu.AppendMenu(IDM_LOG_TO_FILE, "Enable Logging");
                this.systemMenu.AppendMenu(IDM_ABOUT, "About...");
            }

            this.buttonNext.Enabled    = true;
            this.buttonBack.Enabled    = true;
            this.buttonCancel.Enabled  = true;

            try
            {
                // Any failure creating the manager or listing devices closes the form before a
                // page is shown, since the wizard has nothing to list without it.
                this.deviceManager = new GNDeviceManager.DeviceManager(null, false);
                this.deviceManager.GetAttachedDevices();

                this.deviceManager.DeviceAttached += OnDeviceAttached;
                this.deviceManager.DeviceDetached += OnDeviceDetached;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to initialize Device Service." + "\nException: " + ex.Message,
                                FenteVel.Properties.Resources.AppMessageBoxTitle);
                // Returning skips GotoStartPage; currentWizardPageIndex stays -1, so FormClosing
                // asks no page about cancelling.
                this.Close();
                return;
            }

            // Start the wizard at the first wizard page
            this.GotoStartPage();
        }

        /// <summary>
        /// Event handler for the "Form Closing" event.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The current page decides through OnCancel whether closing is harmless; only if it
            // refuses is the user asked, and anything but Yes cancels the close. Closing via
            // Cancel therefore calls OnCancel twice, once in buttonCancel_Click and again here,
            // and Finish also passes through this check.
            if (this.currentWizardPageIndex != -1 && !wizardPages[this.currentWizardPageIndex].OnCancel())
            {
                DialogResult dialogResult = MessageBox.Show("Closing the Firmware Updater at this point is" +
                                                            "\nnot safe and could leave your device in firmware" +
                                                            "\nupdate mode." +
                                                            "\n\nAre you sure you want to quit anyway?",
                                                            "Warning",
                                                            MessageBoxButtons.YesNo,
                                                            MessageBoxIcon.Warning);

                if (dialogResult != System.Windows.Forms.DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
            }

            // Runs on every close that gets past the prompt above; deletion errors are ignored.
            if (this.BuildVectorTempFolder != null && Directory.Exists(this.BuildVectorTempFolder))
            {
                try
                {
                    FileUtilities.DeleteFolder(this.BuildVectorTempFolder);
                }
                catch (Exception)
                {
                    // Not much we can do about it - when this method is called every time the Firmware Updater
                    // is abormally terminated, we could even end up showing an error dialog for something that's
                    // not really an error.
                }
            }

            // Disposing and then nulling makes a second pass through this code do nothing.
            if (this.deviceChangeMessageListener != null)
            {
                this.deviceChangeMessageListener.Dispose();
                this.deviceChangeMessageListener = null;
            }

            if (this.dfuAPI != null)
            {
                this.dfuAPI.Dispose();
                this.dfuAPI = null;
            }
        }
        
        public GNDeviceManager.Device[] GetAvailableDevices()
        {
            // Returns a copy, so callers can iterate while attach and detach change the list.
            return availableDevices.ToArray();
        }

        /// <summary>
        /// Navigate to the "Start" panel, which is which is the first page of the wizard.
        /// </summary>
        public void GotoStartPage()
        {
            this.GotoWizardPanel(0);
        }

        public void GotoPreviousPage()
        {
            // At index 0 or -1 there is nothing before the current page, so nothing happens.
            if (this.currentWizardPageIndex > 0)
            {
                this.GotoWizardPanel(this.currentWizardPageIndex - 1);
            }
        }

        public void GotoNextPageAsync()
        {
            // Queues the click on the form's message loop rather than running it now, so a page
            // can request the next step from inside its own callbacks or from another thread;
            // BeginInvoke needs the form's window handle to exist.
            this.BeginInvoke(new GotoNextPageDelegate(this.PerformNextButtonClick));
        }

        private void PerformNextButtonClick()
        {
            // Enabled first because PerformClick does nothing on a disabled button, which lets a
            // page advance even after it disabled Next.
            this.buttonNext.Enabled = true;
            this.buttonNext.PerformClick();
        }

        private void GotoNextPage()
        {
            // Stops at the last page instead of closing, unlike buttonNext_Click.
            if (this.currentWizardPageIndex < wizardPages.Count - 1)
            {
                this.GotoWizardPanel(this.currentWizardPageIndex + 1);
            }
        }

        public bool IsCurrentPage(IWizardPage page)
        {
            // Lets pages check whether they are still on screen; requires that a page has been
            // shown, since index -1 makes the list indexer throw.
            return (wizardPages[this.currentWizardPageIndex] == page);
        }

        #region Main Dialog Buttons

        /// <summary>
        /// Event handler for the "Cancel" button on the base dialog.
        /// </summary>
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // Close then runs MainForm_FormClosing, which asks OnCancel on the same page again.
            if (this.wizardPages[this.currentWizardPageIndex].OnCancel())
            {
                // The page allowed the cancellation, so close the dialog
                this.Close();
            }
        }

        /// <summary>
        /// Event handler for the "Next" button on the base dialog.
        /// </summary>
        private void buttonNext_Click(object sender, EventArgs e)
        {
            // Disable the next button so that the user cannot press it when we're busy,
            // but we need the property to remain set to true during the OnNext call so
            // that the correct button is pressed on the first page when pressing enter
            this.buttonNext.Enabled = false;

            bool navigateNext = this.wizardPages[this.currentWizardPageIndex].OnNext();

            // Re-enabled whatever OnNext returned, overriding any EnableNextButton(false) made
            // during OnNext; GotoWizardPanel enables it again for the new page anyway.
            this.buttonNext.Enabled = true;

            // Check if the page wants to let us navigate to the next page
            if (navigateNext)
            {
                // On the last index an accepted Next is the Finish button and closes the form.
                if (this.currentWizardPageIndex == this.wizardPages.Count - 1)
                {
                    // We've reached the last page, so terminate the wizard
                    this.Close();
                }                
                else
                {
                    this.GotoWizardPanel(this.currentWizardPageIndex + 1);
                }
            }
        }

       /// <summary>
        /// Event handler for the "Back" button on the dialog.
        /// </summary>
        private void buttonBack_Click(object sender, EventArgs e)
        {
            // On the first page this button is labeled Refresh and OnBack handles it; if OnBack
            // still returns true there, GotoWizardPanel(-1) returns early and nothing moves.
            if (this.wizardPages[this.currentWizardPageIndex].OnBack())
            {
                this.GotoWizardPanel(this.currentWizardPageIndex - 1);
            }
        }

        /// <summary>
        /// Event handler for the "Help" button on the base dialog.
        /// </summary>
        private void buttonHelp_Click(object sender, EventArgs e)
        {
            // The help file name and default topic are fixed; the button is hidden at startup if
            // the .chm file is not beside the executable.
            string page = this.wizardPages[this.currentWizardPageIndex].OnHelp();
            if (String.IsNullOrEmpty(page))
            {
                // If the page doesn't have an explicit help file, default to the look and feel help topic.
                page = "Introduction_to_the_Firmware_Updater.htm";
            }

            Help.ShowHelp(this, "FenlarioPCSuite.chm", page);
        }

        public void EnableNextButton(bool enabled)
        {
            // Enabling also makes Next the AcceptButton and focuses it, so Enter advances;
            // disabling leaves AcceptButton as it was.
            this.buttonNext.Enabled = enabled;

            if (enabled)
            {
                this.AcceptButton = this.buttonNext;
                this.buttonNext.Focus();
            }
        }

        public void EnableBackButton(bool enabled)
        {
            this.buttonBack.Enabled = enabled;
        }

        public void ShowBackButton(bool visible)
        {
            this.buttonBack.Visible = visible;
        }

        public void EnableCancelButton(bool enabled)
        {
            this.buttonCancel.Enabled = enabled;
        }

        /// <summary>
        /// Perform some basic checks of the selected DFU file and notify
        /// the user if the file is obviously invalid.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public bool IsValidDfuFile(string filename)
        {
            // Only CSR_DFU files are checked; for every other protocol the result is true without
            // opening the file. A CSR_DFU file must parse, carry the expected vendor ID, and carry
            // a product ID equal to the selected update-mode PID, and each failure shows its own
            // error box.
            bool result = true;

            if (this.FirmwareUpdateProtocol == FirmwareUpdateProtocol.CSR_DFU)
            {
                string msg = "";
                int vendorId = 0;
                int productId = 0;
                int version = 0;

                // IsDFUFileValid fills msg, vendorId, productId and version through ref, and they
                // are traced below for the log.
                if (!this.CsrDfuApi.IsDFUFileValid(filename, ref msg, ref vendorId, ref productId, ref version))
                {
                    MessageBox.Show(FenteVel.Properties.Resources.InvalidDfuFile,
                                    FenteVel.Properties.Resources.MessageBoxTitle,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                    result = false;
                }
                else
                {
                    Trace.WriteLine("DFU file: " + filename);
                    Trace.WriteLine(string.Format("DFU file vendor ID: 0x{0:X04}", vendorId));
                    Trace.WriteLine(string.Format("DFU file product ID: 0x{0:X04}", productId));
                    Trace.WriteLine("DFU file comment: " + msg);

                    // Example: a file built for APACHE_HEADSET_DFU_USB_PRODUCT_ID is rejected for
                    // a device whose update-mode PID is DOLPHIN_BASIC_DFU_USB_PRODUCT_ID, even
                    // though its vendor ID matches.
                    if ((vendorId != GN_OBROLIN_USB_VENDOR_ID) || (productId != this.FirmwareUpdateModeUsbProductId))
                    {
                        MessageBox.Show(FenteVel.Properties.Resources.IncompatibleDfuFile,
                                        FenteVel.Properties.Resources.MessageBoxTitle,
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Error);
                        result = false;
                    }
                }
            }

            return result;
        }

        #endregion

        #region Event Handlers

        private FirmwareUpdateProtocol GetFirmwareUpdateProtocol(GNDeviceManager.Device device)
        {
            FirmwareUpdateProtocol protocol;

            // Exact, case-sensitive match on the FIRMWARE_UPDATE_PROTOCOL string; any other
            // string, including a known name in another letter case, maps to CSR_DFU, so the
            // page-building switches always hit a case.
            switch (device.GetStringParameter("FIRMWARE_UPDATE_PROTOCOL"))
            {
                case "CSR_DFU":
                { 
                    protocol = FirmwareUpdateProtocol.CSR_DFU;
                    break;
                }

                case "SITEL_HID":
                { 
                    protocol = FirmwareUpdateProtocol.SITEL_HID;
                    break;
                }

                case "CSR_ST_DFU":
                {
                    protocol = FirmwareUpdateProtocol.CSR_ST_DFU;
                    break;
                }

                case "CSR_DFU_STM_HID":
                {
                    protocol = FirmwareUpdateProtocol.CSR_DFU_STM_HID;
                    break;
                }

                case "ST_DFU":
                {
                    protocol = FirmwareUpdateProtocol.ST_DFU;
                    break;
                }

                case "GN_TRIDENT":
                {
                    protocol = FirmwareUpdateProtocol.GN_TRIDENT;
                    break;
                }

                case "TRIDENT_UAC":
                {
                    protocol = FirmwareUpdateProtocol.TRIDENT_UAC;
                    break;
                }

                case "CONEXANT":
                {
                    protocol = FirmwareUpdateProtocol.CONEXANT;
                    break;
                }
                
                default:
                {
                    protocol = FirmwareUpdateProtocol.CSR_DFU;
                    break;
                }
            }

            return protocol;
        }

        /// <summary>
        /// Update the wizard dialog so that a new page is visible.
        /// </summary>
        /// <param name="panelIndex">The index of the new wizard page to show.</param>
        /// <remarks>When we make the new page visible, we also notify the page that
        /// it has become visible via the call to the "OnVisible" method</remarks>
        private void GotoWizardPanel(int panelIndex)
        {
            // Out-of-range indexes are ignored, so Back from the first page or Next past the end
            // changes nothing.
            if (panelIndex < 0 || panelIndex >= this.wizardPages.Count)
            {
                return;
            }

            int hideIndex;
            // The new panel takes over the slot of whatever fills the content area now:
            // panelContent on the first show, otherwise the previous page's panel. After the first
            // switch panelContent is no longer in Controls and serves only as the template for
            // location and size.
            if (this.currentWizardPageIndex == -1)
            {
                hideIndex = this.Controls.IndexOf(this.panelContent);
            }
            else
            {
                hideIndex = this.Controls.IndexOf(this.wizardPages[this.currentWizardPageIndex].MainPanel);
            }

            // Every page panel fills the same rectangle that panelContent occupies in the designer
            // layout.
            this.wizardPages[panelIndex].MainPanel.Location = this.panelContent.Location;
            this.wizardPages[panelIndex].MainPanel.Size = this.panelContent.Size;
            // Layout is suspended around the remove, add and reorder so the form lays out only
            // once.
            this.SuspendLayout();
            this.Controls.RemoveAt(hideIndex);
            this.Controls.Add(this.wizardPages[panelIndex].MainPanel);
            // Puts the panel back at the removed control's index, keeping the designer's z-order.
            this.Controls.SetChildIndex(this.wizardPages[panelIndex].MainPanel, hideIndex);
            this.ResumeLayout(false);
            this.PerformLayout();

            this.wizardPages[panelIndex].MainPanel.Focus();
            // Each page starts with all three buttons enabled and Back visible; OnVisible below
            // may change them.
            this.buttonNext.Enabled = true;
            this.buttonBack.Enabled = true;
            this.buttonBack.Visible = true;
            this.buttonCancel.Enabled = true;

            // Example: with five pages, index 2 reads step 3 of 5; with only the selection page,
            // index 0 reads step 1 of 3 because of MIN_STEPS. The label was hidden in the
            // constructor, but its text is still kept current.
            this.labelTitle.Text = String.Format(FenteVel.Properties.Resources.WizardStep,
                                                 (panelIndex + 1), System.Math.Max(this.wizardPages.Count, MIN_STEPS));
            // Set before the button labels and OnVisible, so IsCurrentPage called from OnVisible
            // already sees the new page.
            this.currentWizardPageIndex = panelIndex;

            // On the first page Back is relabeled Refresh; its click still goes through OnBack.
            if (this.currentWizardPageIndex == 0)
            {
                this.buttonBack.Text = FenteVel.Properties.Resources.ButtonLabelRefresh;
            }
            else
            {
                this.buttonBack.Text = "< " + FenteVel.Properties.Resources.ButtonLabelBack;
            }
            
            // Finish replaces Next, and Cancel is hidden, only on a last page that is not also the
            // first; a one-page wizard keeps Next and Cancel.
            if (this.currentWizardPageIndex != 0 && this.currentWizardPageIndex == this.wizardPages.Count - 1)
            {
                this.buttonCancel.Visible = false;
                this.buttonNext.Text = FenteVel.Properties.Resources.ButtonLabelFinish;
            }
            else
            {
                this.buttonCancel.Visible = true;
                this.buttonNext.Text = FenteVel.Properties.Resources.ButtonLabelNext + "  >";
            }

            // Let the Windows Forms framework redraw the dialog before notifying the page
            // that it has became visible.
            Application.DoEvents();

            // OnVisible runs after DoEvents has painted the new panel; DoEvents also lets other
            // queued messages, such as button clicks, run first.
            this.wizardPages[panelIndex].OnVisible();
        }

        private void OnDeviceAttached(GNDeviceManager.Device device)
        {
            // Devices missing any of the three parameters the wizard reads are ignored completely:
            // not listed, no refresh, no trigger.
            Trace.WriteLine("Device attached: " + device.ProductName);

            lock (availableDevices)
            {
                //If the device doesn't support the parameter requesteds, make the function return.
                if (!(device.IsParameterSupported("USB_PRODUCT_ID") &&
                      device.IsParameterSupported("FIRMWARE_UPDATE_MODE_USB_PID") &&
                      device.IsParameterSupported("FIRMWARE_UPDATE_PROTOCOL")))
                    return;

                this.availableDevices.Add(device);

                // The selection page is refreshed only while it is the current page.
                if ((this.currentWizardPageIndex == 0) && (this.deviceSelectionPage != null))
                {
                    this.deviceSelectionPage.OnAvailableHeadsetsChanged();
                }

                // If we're monitoring the device to leave firmware update mode, trigger the event handler now.
                if (this.firmwareUpdateCompletedEventHandler != null &&
                    device.GetIntegerParameter("FIRMWARE_UPDATE_MODE_USB_PID") == this.FirmwareUpdateModeUsbProductId)
                {
                    // The handler is queued onto the form's thread and cleared within the same
                    // locked step, so a second matching attach does not call it again.
                    this.BeginInvoke(this.firmwareUpdateCompletedEventHandler, new object[] { device });
                    this.firmwareUpdateCompletedEventHandler = null;
                }
            }
        }

        private void OnDeviceDetached(GNDeviceManager.Device device)
        {
            Trace.WriteLine("Device detached: " + device.ProductName);

            lock (availableDevices)
            {
                // Uses the result of Remove, so a device that was never listed, for lacking the
                // required parameters, causes no refresh.
                if (this.availableDevices.Remove(device))
                {
                    if ((this.currentWizardPageIndex == 0) && (this.deviceSelectionPage != null))
                    {
                        this.deviceSelectionPage.OnAvailableHeadsetsChanged();
                    }

                    // Forgets the selection when the selected device detaches, so
                    // GetSelectedDevice then returns null.
                    if (device == this.selectedDevice)
                    {
                        this.selectedDevice = null;
                    }
                }
            }
        }

        //! Called when one or more headsets are available for the first time after no headsets were available.
        private void OnDeviceAdded(object sender, EventArgs e)
        {
            // Refreshes only while the selection page is the current page.
            if (this.currentWizardPageIndex == 0)
            {
                this.deviceSelectionPage.OnAvailableHeadsetsChanged();
            }
        }

        //! Called when last of the available headsets are removed..
        private void OnDeviceRemoved(object sender, EventArgs e)
        {
            // Refreshes only while the selection page is the current page.
            if (this.currentWizardPageIndex == 0)
            {
                this.deviceSelectionPage.OnAvailableHeadsetsChanged();
            }
        }

        /// <summary>
        /// Hide the "Help" button if the the help file is not available.
        /// </summary>
        private void SetHelpButtonVisibility()
        {
            // Checked once from the constructor, under the same file name that buttonHelp_Click
            // opens.
            buttonHelp.Visible = File.Exists(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath),
                                                          "FenlarioPCSuite.chm"));
        }

        #endregion

        #region Windows Forms Designer Generated Code

        protected override void Dispose(bool disposing)
        {
            // Only the designer component container is released here; dfuAPI and the device change
            // listener are released in MainForm_FormClosing.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonHelp = new System.Windows.Forms.Button();
            this.labelTitle = new System.Windows.Forms.Label();
            this.buttonNext = new System.Windows.Forms.Button();
            this.panelContent = new System.Windows.Forms.Panel();
            this.buttonBack = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.buttonCancel.Location = new System.Drawing.Point(379, 443);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(92, 23);
            this.buttonCancel.TabIndex = 1;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // buttonHelp
            // 
            this.buttonHelp.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonHelp.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.buttonHelp.Location = new System.Drawing.Point(9, 443);
            this.buttonHelp.Name = "buttonHelp";
            this.buttonHelp.Size = new System.Drawing.Size(92, 23);
            this.buttonHelp.TabIndex = 2;
            this.buttonHelp.Text = "Help";
            this.buttonHelp.UseVisualStyleBackColor = true;
            this.buttonHelp.Click += new System.EventHandler(this.buttonHelp_Click);
            // 
            // labelTitle
            // 
            this.labelTitle.AutoSize = true;
            this.labelTitle.ForeColor = System.Drawing.Color.White;
            this.labelTitle.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelTitle.Location = new System.Drawing.Point(405, 90);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new System.Drawing.Size(63, 13);
            this.labelTitle.TabIndex = 0;
            this.labelTitle.Text = "Wizard Title";
            // 
            // buttonNext
            // 
            this.buttonNext.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonNext.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.buttonNext.Location = new System.Drawing.Point(270, 443);
            this.buttonNext.Name = "buttonNext";
            this.buttonNext.Size = new System.Drawing.Size(92, 23);
            this.buttonNext.TabIndex = 0;
            this.buttonNext.Text = "Next  >";
            this.buttonNext.UseVisualStyleBackColor = true;
            this.buttonNext.Click += new System.EventHandler(this.buttonNext_Click);
            // 
            // panelContent
            // 
            this.panelContent.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelContent.Location = new System.Drawing.Point(9, 124);
            this.panelContent.Name = "panelContent";
            this.panelContent.Size = new System.Drawing.Size(462, 304);
            this.panelContent.TabIndex = 2;
            // 
            // buttonBack
            // 
            this.buttonBack.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonBack.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.buttonBack.Location = new System.Drawing.Point(172, 443);
            this.buttonBack.Name = "buttonBack";
            this.buttonBack.Size = new System.Drawing.Size(92, 23);
            this.buttonBack.TabIndex = 3;
            this.buttonBack.Text = "<  Back";
            this.buttonBack.UseVisualStyleBackColor = true;
            this.buttonBack.Click += new System.EventHandler(this.buttonBack_Click);
            // 
            // label1
            // 
            this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.label1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.label1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label1.Location = new System.Drawing.Point(9, 435);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(462, 2);
            this.label1.TabIndex = 3;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pictureBox1.Image = global::FenteVel.Properties.Resources.Header;
            this.pictureBox1.Location = new System.Drawing.Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(480, 118);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 4;
            this.pictureBox1.TabStop = false;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(480, 475);
            this.Controls.Add(this.labelTitle);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.buttonBack);
            this.Controls.Add(this.panelContent);
            this.Controls.Add(this.buttonNext);
            this.Controls.Add(this.buttonHelp);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.Text = "Fenlario Firmware Updater";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Button buttonHelp;
        private System.Windows.Forms.Label labelTitle;
        private System.Windows.Forms.Button buttonNext;
        private System.Windows.Forms.Panel panelContent;
        private System.Windows.Forms.Button buttonBack;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.PictureBox pictureBox1;

        #endregion

        /// <summary>
        /// Watches the thread's messages for system commands carrying the two menu IDs added in
        /// MainForm_Load and acts on the form's private state directly.
        /// </summary>
        class MessageFilter : IMessageFilter
        {
            private MainForm mainForm;

            public MessageFilter(MainForm mainForm)
            {
                this.mainForm = mainForm;
            }

            public bool PreFilterMessage(ref Message m)
            {
                // WParam of a system command carries the menu ID; only exact matches with
                // IDM_ABOUT and IDM_LOG_TO_FILE are handled.
                if (m.Msg == 0x112 /*WM_SYSCOMMAND*/)
                {
                    switch (m.WParam.ToInt32())
                    {
                        case IDM_ABOUT:
                        {
                            // Show the "About" box.

                            AboutBox aboutBox = new AboutBox();
                            // Shown modally with the main form as owner, then disposed once it
                            // closes.
                            aboutBox.ShowDialog(this.mainForm);
                            aboutBox.Dispose();
                            break;
                        }

                        case IDM_LOG_TO_FILE:
                        {
                            // Toggle logging to file.

                            if (this.mainForm.traceListener == null)
                            {
                                // The log always goes to the same file under the local application
                                // data folder; File.CreateText overwrites any earlier log, so each
                                // time logging is enabled it starts a fresh file.
                                this.mainForm.logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fenlario");
                                if (!Directory.Exists(this.mainForm.logPath))
                                    Directory.CreateDirectory(this.mainForm.logPath);

                                string logFilename = Path.Combine(this.mainForm.logPath, "FirmwareUpdateLog.txt");

                                this.mainForm.traceListener = new TextWriterTraceListener(File.CreateText(logFilename));
                                Trace.Listeners.Add(this.mainForm.traceListener);
                                // AutoFlush sends each trace line to the file right away instead
                                // of holding it in a buffer.
                                Trace.AutoFlush = true;

                                // The last argument is true here and false when logging stops, so
                                // the menu entry follows the toggle state.
                                this.mainForm.systemMenu.ModifyMenu(IDM_LOG_TO_FILE, "Enable Logging", true);
                                // Has an effect on SitelHidFwuAPI only if that API has not been
                                // created yet.
                                this.mainForm.CreateLogFile = true;

                                Trace.WriteLine(String.Format("Logging started {0} {1}", DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString()));
                            }
                            else
                            {
                                // The stop line is written before the listener is removed, so it
                                // still lands in the file.
                                Trace.WriteLine(String.Format("Logging stopped {0} {1}", DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString()));
                                Trace.Listeners.Remove(this.mainForm.traceListener);
                                this.mainForm.traceListener.Close();
                                this.mainForm.traceListener.Dispose();
                                this.mainForm.traceListener = null;

                                this.mainForm.systemMenu.ModifyMenu(IDM_LOG_TO_FILE, "Enable Logging", false);
                                this.mainForm.CreateLogFile = false;
                            }
                            break;
                        }
                    }
                }
                
                // Returning false lets every message, these commands included, continue to normal
                // processing.
                return false;
            }
        }
    }
}
