/*
 * Declares the Win32 calls and constants the program uses to wait for pending device
 * installations, keep the system from idling into sleep, and learn when USB devices are plugged in
 * or removed. RegisterForDeviceNotifications builds a USB device-interface filter, passes it to
 * RegisterDeviceNotification for a window, and returns the resulting handle. The window then
 * receives WM_DEVICECHANGE messages whose wParam is DBT_DEVICEARRIVAL or DBT_DEVICEREMOVECOMPLETE.
 */
using System;
using System.Runtime.InteropServices;

namespace FenteVel
{
    internal static class NativeMethods
    {

        /// <summary>
        /// Return values of CMP_WaitNoPendingInstallEvents: no installs pending, the timeout
        /// elapsed, or the call failed.
        /// </summary>
        public const int WAIT_OBJECT_0 = 0;
        public const int WAIT_TIMEOUT = 0x00000102;
        public const int WAIT_FAILED = -1;

        /// <summary>
        /// Passed alone to SetThreadExecutionState, this flag resets the system idle timer once
        /// rather than holding it.
        /// </summary>
        public const uint ES_SYSTEM_REQUIRED = 0x00000001;

        [DllImport("cfgmgr32.dll")]
        public static extern int CMP_WaitNoPendingInstallEvents(int dwTimeout);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        public static extern uint SetThreadExecutionState(uint esFlags);

        #region Device register notifications

        internal const int WM_DEVICECHANGE = 0x0219;
        internal const int DBT_DEVICEARRIVAL = 32768;
        internal const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        internal const int DBT_DEVTYP_DEVICEINTERFACE = 5;

        #region structures

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            /// <summary>
            /// Marks the start of the variable-length device name; the filter sets it to 0.
            /// </summary>
            public ushort dbcc_name;
        }

        #endregion

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern IntPtr RegisterDeviceNotification(IntPtr hwnd, IntPtr notificationFilter, uint flags);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern uint UnregisterDeviceNotification(IntPtr handle);

        internal const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;

        internal static IntPtr RegisterForDeviceNotifications(IntPtr windowHandle)
        {
            IntPtr ret;
            DEV_BROADCAST_DEVICEINTERFACE devBroadcastDeviceInterface = new DEV_BROADCAST_DEVICEINTERFACE();
            IntPtr devBroadcastDeviceInterfaceBuffer = IntPtr.Zero;

            // Register for USB devices
            try
            {
                // dbcc_size holds the marshalled size of the struct, and the same size is used to
                // allocate the buffer, so the header and the buffer agree.
                int size = Marshal.SizeOf(devBroadcastDeviceInterface);
                devBroadcastDeviceInterface.dbcc_size = size;
                devBroadcastDeviceInterface.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE; // DBT_DEVTYP_DEVICEINTERFACE

                devBroadcastDeviceInterface.dbcc_reserved = 0;
                devBroadcastDeviceInterface.dbcc_classguid = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED"); // GUID_DEVINTERFACE_USB_DEVICE
                devBroadcastDeviceInterface.dbcc_name = 0;

                devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(devBroadcastDeviceInterface, devBroadcastDeviceInterfaceBuffer, true);

                // Flag 0 sends notifications to windowHandle. A zero return means failure, and
                // because SetLastError is set, the reason can be read with
                // Marshal.GetLastWin32Error.
                ret = RegisterDeviceNotification(windowHandle, devBroadcastDeviceInterfaceBuffer, DEVICE_NOTIFY_WINDOW_HANDLE); //DEVICE_NOTIFY_WINDOW_HANDLE
            }
            finally
            {
                // The unmanaged copy is released whether registration returns or throws.
                if (devBroadcastDeviceInterfaceBuffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(devBroadcastDeviceInterfaceBuffer);
            }
            return ret;
        }

        #endregion

        internal const int WS_OVERLAPPED = 0;
        /// <summary>
        /// Window style bits, combined with bitwise OR when a window is created.
        /// </summary>
        internal const int WS_VISIBLE = 268435456;
        internal const int WS_CAPTION = 12582912;
        internal const int WS_THICKFRAME = 262144;


    }
}
