using System;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using StDfuWrapper;
using GNDeviceManager;
using System.Globalization;
using System.Linq;

namespace FenteVel
{
    public partial class DeviceSelectionPage : Form, IWizardPage
    {
        private MainForm owner;

        private System.Threading.Timer refreshPanelTimer;

        /// <summary>
        /// Table entries are looked up by their firmware update mode PID. Entries that share a
        /// display name differ by PID. The entry with PID 4192 is required by UpdatePanel.
        /// </summary>
        private RecoverableDevice[] recoverableDevices = new RecoverableDevice[] {
            // ST DFU USB product IDs for Fenlario devices in recovery mode
            new RecoverableDevice(2830, 2342, "Fenlario LINK 30/32", FirmwareUpdateProtocol.ST_DFU, false),
            new RecoverableDevice(2830, 2344, "Fenlario LINK 33/41", FirmwareUpdateProtocol.ST_DFU, false),
            new RecoverableDevice(2830, 41777, "A330", FirmwareUpdateProtocol.CSR_DFU, false),
            new RecoverableDevice(2830, 41782, "A335w", FirmwareUpdateProtocol.CSR_DFU, false),
            new RecoverableDevice(2830, 41783, "A335w OC", FirmwareUpdateProtocol.CSR_DFU, false),
            new RecoverableDevice(2830, 2129, "Fenlario LINK 850", FirmwareUpdateProtocol.ST_DFU, false),
            new RecoverableDevice(2830, 801, "Fenlario LINK 320", FirmwareUpdateProtocol.CSR_DFU, false),
            new RecoverableDevice(2830, 41793, "Fenlario LINK 350", FirmwareUpdateProtocol.CSR_DFU, false),
            new RecoverableDevice(2830, 41799, "Fenlario LINK 360", FirmwareUpdateProtocol.CSR_DFU, false),
            new RecoverableDevice(2830, 2331, "Fenlario BIZ 2400", FirmwareUpdateProtocol.CSR_DFU, false),
            new RecoverableDevice(2830, 9218, "Fenlario BIZ 2400", FirmwareUpdateProtocol.CSR_DFU, false),
            new RecoverableDevice(2830, 2410, "Fenlario BIZ 2400 II", FirmwareUpdateProtocol.CSR_DFU, false),
            new RecoverableDevice(2830, 2412, "Fenlario BIZ 2400 II", FirmwareUpdateProtocol.CSR_DFU, false),
            new RecoverableDevice(2830, 2317, "Fenlario LINK 220", FirmwareUpdateProtocol.CSR_DFU, false),
            new RecoverableDevice(2830, 2319, "Fenlario LINK 280", FirmwareUpdateProtocol.CSR_DFU, false),
            new RecoverableDevice(2830, 1041, "Fenlario SPEAK 410", FirmwareUpdateProtocol.CSR_DFU, false),
            new RecoverableDevice(2830, 1043, "Fenlario SPEAK 410", FirmwareUpdateProtocol.CSR_DFU, false),
            new RecoverableDevice(2830, 1057, "Fenlario SPEAK 510", FirmwareUpdateProtocol.CSR_DFU, false),
            new RecoverableDevice(2830, 2417, "Fenlario SPEAK 810", FirmwareUpdateProtocol.CSR_DFU, false),
            new RecoverableDevice(2830, 2376, "Fenlario SPEAK 450 Cisco", FirmwareUpdateProtocol.CSR_DFU, false),
            new RecoverableDevice(2830, 2362, "Fenlario SUPREME", FirmwareUpdateProtocol.CSR_DFU, false),
            new RecoverableDevice(2830, 2378, "Fenlario MOTION", FirmwareUpdateProtocol.CSR_DFU, false),
            new RecoverableDevice(2830, 2402, "Fenlario STEALTH", FirmwareUpdateProtocol.CSR_DFU, false),
            new RecoverableDevice(2830, 4096, "Fenlario GO 6400", FirmwareUpdateProtocol.CSR_DFU, true),
            new RecoverableDevice(2830, 2382, "Fenlario EVOLVE 65", FirmwareUpdateProtocol.CSR_DFU, false),
            new RecoverableDevice(2830, 2388, "Fenlario EVOLVE 65", FirmwareUpdateProtocol.CSR_DFU, false),

            // SITEL HID USB product IDs for Fenlario devices in recovery mode
            new RecoverableDevice(2830, 4128, "Fenlario PRO 9450", FirmwareUpdateProtocol.SITEL_HID, false),
            new RecoverableDevice(2830, 4117, "Fenlario PRO 9x0", FirmwareUpdateProtocol.SITEL_HID, false),
            new RecoverableDevice(2830, 4150, "Fenlario PRO 9x5", FirmwareUpdateProtocol.SITEL_HID, false),
            new RecoverableDevice(2830, 4160, "Fenlario PRO 94x0", FirmwareUpdateProtocol.SITEL_HID, false),
            new RecoverableDevice(2830, 4122, "Fenlario HANDSET 450 Cisco", FirmwareUpdateProtocol.SITEL_HID, false),
            new RecoverableDevice(2830, 8960, "Fenlario BIZ 2300", FirmwareUpdateProtocol.SITEL_HID, false),
            new RecoverableDevice(2830, 765, "Fenlario BIZ 2300", FirmwareUpdateProtocol.SITEL_HID, false),
            new RecoverableDevice(2830, 4176, "Fenlario DIAL 550", FirmwareUpdateProtocol.SITEL_HID, false),
            new RecoverableDevice(2830, 8980, "Fenlario LINK 230", FirmwareUpdateProtocol.SITEL_HID, false),
            new RecoverableDevice(2830, 763, "Fenlario LINK 230", FirmwareUpdateProtocol.SITEL_HID, false),
            new RecoverableDevice(2830, 8984, "Fenlario LINK 260", FirmwareUpdateProtocol.SITEL_HID, false),
            new RecoverableDevice(2830, 762, "Fenlario LINK 260", FirmwareUpdateProtocol.SITEL_HID, false),
            new RecoverableDevice(2830, 8976, "Fenlario LINK 265", FirmwareUpdateProtocol.SITEL_HID, false),
            new RecoverableDevice(2830, 764, "Fenlario LINK 265", FirmwareUpdateProtocol.SITEL_HID, false),
            new RecoverableDevice(2830, 772, "Fenlario EVOLVE 20/30", FirmwareUpdateProtocol.SITEL_HID, false),
            new RecoverableDevice(2830, 766, "Fenlario EVOLVE 20/30", FirmwareUpdateProtocol.SITEL_HID, false),
            new RecoverableDevice(2830, 777, "Fenlario EVOLVE LINK", FirmwareUpdateProtocol.SITEL_HID, false),
            new RecoverableDevice(2830, 767, "Fenlario EVOLVE LINK", FirmwareUpdateProtocol.SITEL_HID, false),
            new RecoverableDevice(2830, 8992, "Fenlario BIZ 2400 II CC", FirmwareUpdateProtocol.SITEL_HID, false),
            new RecoverableDevice(2830, 8997, "Fenlario BIZ 1500", FirmwareUpdateProtocol.SITEL_HID, false),
            new RecoverableDevice(2830, 2114, "Fenlario LINK 43", FirmwareUpdateProtocol.SITEL_HID, false),
            new RecoverableDevice(2830, 2131, "Fenlario LINK 860", FirmwareUpdateProtocol.SITEL_HID, false),
            new RecoverableDevice(2830, 4353, "Fenlario RIO 1", FirmwareUpdateProtocol.SITEL_HID, false),

            // ST DFU USB product IDs for Fenlario devices in recovery mode
            new RecoverableDevice(2830, 4097, "Fenlario GO 64x0", FirmwareUpdateProtocol.CSR_ST_DFU, false),

            // CSR DFU + STM HID USB product IDs for Fenlario devices in recovery mode
            new RecoverableDevice(2830, 4192, "Fenlario MOTION OFFICE", FirmwareUpdateProtocol.CSR_DFU_STM_HID, false),

            // Conexant
            new RecoverableDevice(2830, 837, "Fenlario UC VOICE 150a mono", FirmwareUpdateProtocol.CONEXANT, false),
            new RecoverableDevice(2830, 835, "Fenlario UC VOICE 150a duo", FirmwareUpdateProtocol.CONEXANT, false),
            new RecoverableDevice(2830, 834, "Fenlario UC VOICE 150a MS duo", FirmwareUpdateProtocol.CONEXANT, false),
            new RecoverableDevice(2830, 838, "Fenlario UC VOICE 250a MS", FirmwareUpdateProtocol.CONEXANT, false),
            new RecoverableDevice(2830, 839, "Fenlario UC VOICE 250a", FirmwareUpdateProtocol.CONEXANT, false),
            new RecoverableDevice(2830, 843, "Fenlario UC VOICE 550a mono", FirmwareUpdateProtocol.CONEXANT, false),
            new RecoverableDevice(2830, 842, "Fenlario UC VOICE 550a MS mono", FirmwareUpdateProtocol.CONEXANT, false),
            new RecoverableDevice(2830, 841, "Fenlario UC VOICE 550a duo", FirmwareUpdateProtocol.CONEXANT, false),
            new RecoverableDevice(2830, 840, "Fenlario UC VOICE 550a MS duo", FirmwareUpdateProtocol.CONEXANT, false),
            new RecoverableDevice(2830, 848, "Fenlario UC VOICE 550a MS BT", FirmwareUpdateProtocol.CONEXANT, false),
            new RecoverableDevice(2830, 850, "Fenlario UC VOICE 550a MS BT mono", FirmwareUpdateProtocol.CONEXANT, false),
            new RecoverableDevice(2830, 847, "Fenlario UC VOICE 750a mono", FirmwareUpdateProtocol.CONEXANT, false),
            new RecoverableDevice(2830, 846, "Fenlario UC VOICE 750a MS mono", FirmwareUpdateProtocol.CONEXANT, false),
            new RecoverableDevice(2830, 845, "Fenlario UC VOICE 750a duo", FirmwareUpdateProtocol.CONEXANT, false),
            new RecoverableDevice(2830, 844, "Fenlario UC VOICE 750a MS duo", FirmwareUpdateProtocol.CONEXANT, false),
            new RecoverableDevice(2830, 849, "Fenlario LINK 180a", FirmwareUpdateProtocol.CONEXANT, false),

            // DFU USB product IDs for the recovery devices
            // First Fenlario REC PRODUCT            
            new RecoverableDevice(1869, 
            13654, 
            "Fenlario device in recovery mode", FirmwareUpdateProtocol.TRIDENT_UAC, false),

                };



        public DeviceSelectionPage(MainForm parent)
        {
            owner = parent;
            InitializeComponent();
            // Created with no due time, so the timer stays idle until OnAvailableHeadsetsChanged
            // arms it.
            refreshPanelTimer = new System.Threading.Timer(RefreshPanelTimerTick);

            // Make the warning text bold
            labelUsbHubWarning.Font = new System.Drawing.Font(labelUsbHubWarning.Font, System.Drawing.FontStyle.Bold);
        }

        /// <summary>
        /// Returns the panel to be added to the main form.
        /// </summary>
        public Panel MainPanel
        {
            get { return panel1; }
        }

        #region IWizardPage members

        public bool OnBack()
        {
            // Rebuilds the device list and returns false.
            OnVisible();
            return false;
        }

        public bool OnNext()
        {
            // Next stays refused with an empty list or no selection. Nothing is passed to the
            // owner in that case.
            if (comboBoxDevices.Items.Count == 0)
            {
                return false;
            }

            object selectedDeviceObj = comboBoxDevices.SelectedItem;
            if (selectedDeviceObj == null)
            {
                return false;
            }
            bool showDualModeWarning = false;
            // Pops the first PID each pass and looks for it in what remains, stopping at the first
            // repeat. For example, [4097, 2342, 4097]: 4097 is popped and found in [2342, 4097],
            // so Next is refused. An empty or repeat-free list passes. The list is a fresh one
            // from the API, so consuming it here doesn't affect UpdatePanel.
            IList<int> pidList = StDfuApi.GetUsbProductIds(MainForm.GN_OBROLIN_USB_VENDOR_ID);
            while (pidList.Count > 0)
            {
                int pid = pidList[0];
                pidList.RemoveAt(0);

                // This check ignores which entry is selected, so any repeated PID under the vendor
                // ID blocks Next, even for a normal-mode Device.
                if (pidList.Contains(pid))
                {
                    // The same PID is found in the list more than once, so it must be a device with both normal mode USB VID/PID and firmware update mode USB VID/PID
                    showDualModeWarning = true;
                    break;
                }
            }

            if (showDualModeWarning)
            {
                MessageBox.Show("Only one Fenlario device can be updated at a time.\nPlease unplug other Fenlario devices than the selected device.", Properties.Resources.MessageBoxTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            // See if the device to update is a device in normal mode
            if (selectedDeviceObj is Device)
            {
                // The check flag counts only while the checkbox is visible. A hidden checkbox
                // keeps its last Checked state, which starts out true.
                owner.SetSelectedDevice((Device)selectedDeviceObj, checkBoxCheckForLatestFirmware.Visible && checkBoxCheckForLatestFirmware.Checked);
            }
            else
            {
                // The device to update is a recovery device
                owner.SetDeviceToRecover((RecoverableDevice)selectedDeviceObj, checkBoxCheckForLatestFirmware.Visible && checkBoxCheckForLatestFirmware.Checked);
            }

            return true;
        }

        public bool OnCancel()
        {
            return true;
        }

        public string OnHelp()
        {
            return null;
        }

        // Called by MainForm when this page is displayed
        public void OnVisible()
        {
            // Clear the next files to use
            owner.BuildVectorFilename = null;
            // These are cleared each time the page is shown, including after Back, before the list
            // is rebuilt.
            owner.DfuFilename = null;
            owner.DfuDeviceName = null;

            UpdatePanel();
        }

        public void OnAvailableHeadsetsChanged()
        {
            // Refreshes only while this page is shown and current. Otherwise the list is rebuilt
            // by OnVisible when the page is next displayed.
            if (MainPanel.Visible && comboBoxDevices.IsHandleCreated && owner.IsCurrentPage(this))
            {
                // One-shot timer: the 500 ms due time with an infinite period fires once. Each new
                // call restarts the delay, so a burst of change notifications causes a single
                // refresh.
                refreshPanelTimer.Change(500, Timeout.Infinite);
            }
        }

        #endregion

        #region Private methods

        private void UpdatePanel()
        {
            // Read before Clear, because clearing the items also clears the selection.
            object selectedObj = comboBoxDevices.SelectedItem;
            comboBoxDevices.Items.Clear();
            // The list order is: connected Devices, then table entries in the order the API
            // returns PIDs, then the 4192 entry, then entries found under the second vendor ID.
            Device[] deviceList = owner.GetAvailableDevices();
            // Was the selected device removed from the list?
            bool selectedDeviceAdded = false;

            // Fill the combobox with the devices currently connected
            foreach (var device in deviceList)
            {
                comboBoxDevices.Items.Add(device);
                // A surviving selection is recognised with ==, so it is reselected only if the
                // same object is returned again. Table entries always are, since they come from
                // the fixed array.
                if (device == selectedObj)
                {
                    selectedDeviceAdded = true;
                }
            }

            // Filter the list before adding the ST DFU devices based on the VID
            // Retrieve a list of all Fenlario devices in DFU
            IList<int> pidList = StDfuApi.GetUsbProductIds(MainForm.GN_OBROLIN_USB_VENDOR_ID);
            // If the GO 64x0 shows up with both firmware update mode PIDs, remove the CSR DFU only PID
            if (pidList.Contains(MainForm.APACHE_BASE_BC_DFU_USB_PRODUCT_ID) && pidList.Contains(MainForm.APACHE_HEADSET_DFU_USB_PRODUCT_ID))
            {
                // With both PIDs present, only the 4097 entry is listed. Remove drops just the
                // first occurrence of 4096.
                pidList.Remove(MainForm.APACHE_HEADSET_DFU_USB_PRODUCT_ID);
            }
            // Fill the combobox with the recoverable devices in dfu based on the retrieved filtered list. 
            foreach (int pid in pidList)
            {
                foreach (var device in recoverableDevices)
                {
                    if (device.firmwareUpdateModeUsbProductId == pid)
                    {                      
                        bool deviceAlreadyAdded;
                        // There can be multiple devices with the same USB PID in firmware update mode, e.g. CSR based PSKEY type devices like GO 6400
                        // and Discover where a normal mode PID and a single DFU mode PID is used
                        // Here we make sure not to add the device twice in that case
                        if (device.protocol == FirmwareUpdateProtocol.CONEXANT)
                        {
                            // A Conexant table entry is left out when a connected Device already
                            // reports the same PID as the entry's firmware update mode PID, so the
                            // same unit isn't listed twice.
                            deviceAlreadyAdded = false;
                            // For Conexant devices add the device to the combo only if it is not already available in normal mode
                            for (int deviceInListIndex = 0; deviceInListIndex < comboBoxDevices.Items.Count; deviceInListIndex++)
                            {
                                var deviceInList = comboBoxDevices.Items[deviceInListIndex] as Device;
                                if (deviceInList != null)
                                {                                    
                                        // Only add if it has not been added already
                                    try
                                    {
                                        // ProductId is read as a two-character prefix followed by
                                        // hex digits, e.g. "0x0345" gives 837. A shorter or
                                        // non-hex string throws, and the catch just skips that
                                        // entry.
                                        int devicesInListPid = int.Parse(deviceInList.ProductId.Substring(2), System.Globalization.NumberStyles.HexNumber);
                                        if (devicesInListPid == device.firmwareUpdateModeUsbProductId)
                                        {
                                            deviceAlreadyAdded = true;
                                            break;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        // Just ignore device in list and carry on with next one.
                                    }
                                }
                            }
                        }
                        else
                        {
                            deviceAlreadyAdded = false;
                    
                        }
                        if (!deviceAlreadyAdded)
                        {
                            comboBoxDevices.Items.Add(device);
                        }
                        if (!deviceAlreadyAdded && device == selectedObj)
                        {
                            // The selected device is on the list so clear the flag
                            selectedDeviceAdded = true;
                        }
                         
                    }
                }
            }

            // MOTION OFFICE - special handling of MOTION OFFICE. This section adds the device to the device selection list based on the APPLICATION PID
            // which is 4193 and based on the UPDATER_PID which is 4194.
            if (pidList.Contains(MainForm.MOTION_OFFICE_USB_PRODUCT_ID) || pidList.Contains(MainForm.MOTION_OFFICE_MS_USB_PRODUCT_ID))
            {
                // The motion office is now in the list. Before we can add it we must make sure it has not been added already
                bool deviceAlreadyAdded = false;
                // The PIDs 4193 and 4194 map to the table entry with PID 4192. That entry is added
                // only when no listed Device already reports either of them.
                for (int deviceInListIndex = 0; deviceInListIndex < comboBoxDevices.Items.Count; deviceInListIndex++)
                {
                    // Loop through each item in the device selection list
                    var deviceInList = comboBoxDevices.Items[deviceInListIndex] as Device;
                    if (deviceInList != null)
                    {
                        try
                        {
                            // Check if the MOTION OFFICE is in the list based on the APPLICATIION PID and the UPDATER PID
                            int devicesInListPid = int.Parse(deviceInList.ProductId.Substring(2), System.Globalization.NumberStyles.HexNumber);
                            if (devicesInListPid == MainForm.MOTION_OFFICE_USB_PRODUCT_ID || devicesInListPid == MainForm.MOTION_OFFICE_MS_USB_PRODUCT_ID)
                            {
                                deviceAlreadyAdded = true;
                                break;
                            }
                        }
                        catch (Exception)
                        {
                            // Just ignore device in list and carry on with next one.
                        }
                    }
                }
                // The MOTION OFFICE was not in the list so we add it
                if (!deviceAlreadyAdded)
                {
                    // First throws if no table entry has PID 4192, so that entry must stay in
                    // recoverableDevices while this branch exists.
                    RecoverableDevice device = recoverableDevices.First(x => x.firmwareUpdateModeUsbProductId == MainForm.MOTION_OFFICE_DFU_USB_PRODUCT_ID);
                    comboBoxDevices.Items.Add(device);
                    if (device == selectedObj)
                    {
                        // The selected device is on the list so clear the flag
                        selectedDeviceAdded = true;
                    }
                }
            }
            
            // As last step add the recovery mode devices found on their own USB VID
            pidList = StDfuApi.GetUsbProductIds(MainForm.MICRONAS_USB_VENDOR_ID);
            // Fill the combobox with the devices currently connected

            foreach (int pid in pidList)
            {
                // Matching is on PID alone, with the vendor ID ignored. PIDs in the table must
                // therefore not collide across the two vendor IDs. Entries found here are added
                // with no duplicate check.
                for (int i = 0; i < recoverableDevices.Length;i++)
                {
                    RecoverableDevice device = recoverableDevices[i];
                    if (device.firmwareUpdateModeUsbProductId == pid)
                    {
                        comboBoxDevices.Items.Add(device);
                        if (device == selectedObj)
                        {
                            // The selected device is on the list so clear the flag
                            selectedDeviceAdded = true;
                        }
                    }
                }
            }
            if (comboBoxDevices.Items.Count > 0)
            {
                // The earlier selection is restored only when it was found again. Otherwise the
                // first item is taken. After Clear the index is -1, so either assignment raises
                // SelectedIndexChanged, which updates the checkbox and the Next button.
                if (comboBoxDevices.Items.Count == 1 || ((selectedObj == null) || !selectedDeviceAdded))
                {
                    // If only one item or NULL selected autoselect the first
                    comboBoxDevices.SelectedIndex = 0;
                }
                else
                {
                    comboBoxDevices.SelectedItem = selectedObj;
                }
            }
            // With an empty list no selection event fires, so the checkbox is hidden here instead.
            if (comboBoxDevices.SelectedItem == null)
            {
                checkBoxCheckForLatestFirmware.Visible = false;
            }
            owner.EnableNextButton(comboBoxDevices.SelectedItem != null);
        }

        private void comboBoxDevices_SelectedIndexChanged(object sender, EventArgs e)
        {
            object selectedObj = comboBoxDevices.SelectedItem;
            if (selectedObj != null)
            {
                if (selectedObj is Device)
                {
                    Device device = (Device)selectedObj;
                    // For a connected Device, the online check is offered only when it supports
                    // this parameter.
                    checkBoxCheckForLatestFirmware.Visible = device.IsParameterSupported(
                        "FIRMWARE_UPDATE_CHECK_URL");
                }
                else
                {
                    RecoverableDevice device = (RecoverableDevice)selectedObj;
                    // For a table entry, the online check is offered only when its
                    // canCheckForUpdates flag is set.
                    checkBoxCheckForLatestFirmware.Visible = device.canCheckForUpdates;
                }
            }
            else
            {
                checkBoxCheckForLatestFirmware.Visible = false;
            }
            owner.EnableNextButton(comboBoxDevices.SelectedItem != null);
        }

        private void RefreshPanelTimerTick(object state)
        {
            UpdatePanelDelegate del = UpdatePanel;
            // The timer callback runs on a thread-pool thread. Invoke runs UpdatePanel on the
            // thread that owns the main form and blocks until it finishes; a closed form is left
            // alone.
            if (!owner.IsDisposed && owner.IsHandleCreated)
            {
                owner.Invoke(del);
            }
        }

        /// <summary>
        /// Delegate type handed to Invoke for UpdatePanel.
        /// </summary>
        private delegate void UpdatePanelDelegate();

        #endregion
    }
}
