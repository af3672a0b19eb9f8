using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;

namespace FenteVel
{
    /// <summary>
    /// Class that registers for and listens to Windows Device Change messages
    /// </summary>
    class DeviceChangeMessageListener : IDisposable
    {
        private DeviceMessageWindow window;
        private IntPtr windowHandle;
        private IntPtr deviceNotificationHandle;
        private ApplicationContext messageLoopContext = new ApplicationContext();
        private ManualResetEvent windowCreated = new ManualResetEvent(false);

        /// <summary>
        /// Event raised when a device is added or removed
        /// </summary>
        public event EventHandler DeviceAdded;
        public event EventHandler DeviceRemoved;

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public void Initialize() {
            // The window must be created on the same thread that later runs Application.Run,
            // because a NativeWindow only receives messages on the thread that owns its handle.
            Thread th_message_loop = new Thread(() => {
                window = new DeviceMessageWindow();
                windowHandle = window.Handle;

                // Route the window messages to this class
                window.DeviceAdded += new EventHandler(OnDeviceAdded);
                window.DeviceRemoved += new EventHandler(OnDeviceRemoved);

                // Register for device change messages for all device interface classes
                deviceNotificationHandle = NativeMethods.RegisterForDeviceNotifications(windowHandle);

                windowCreated.Set();

                // Run an application message pump to receive window messages; Dispose ends it
                Application.Run(messageLoopContext);
            });
            th_message_loop.Name = "MessagePumpThread";
            // As a background thread, the pump never keeps the process alive after the main form
            // closes.
            th_message_loop.IsBackground = true;
            th_message_loop.Start();
        }

        #region IDisposable Members

        /// <summary>
        /// Dispose waits until the message thread has created the window and registered it.
        /// </summary>
        public void Dispose() {
            windowCreated.WaitOne();
            //cleanup resources
            NativeMethods.UnregisterDeviceNotification(deviceNotificationHandle);
            try {
                window.DestroyHandle();
            }
            catch (InvalidCastException) {
                // Mono cannot destroy a plain NativeWindow; the window ends with its background
                // message thread.
            }
            messageLoopContext.ExitThread();
        }

        #endregion

        public void OnDeviceAdded(object sender, EventArgs args) {
            if (DeviceAdded != null) {
                // Listeners receive a fresh EventArgs, not the one passed in, while the removal
                // path forwards its args unchanged.
                DeviceAdded(sender, new EventArgs());
            }
        }

        public void OnDeviceRemoved(object sender, EventArgs args) {
            if (DeviceRemoved != null) {
                DeviceRemoved(sender, args);
            }
        }

        /// <summary>
        /// Nested Class that allows the listener to access the hidden window.Handle and WndProc function.
        /// </summary>
        private class DeviceMessageWindow : NativeWindow
        {
            public event EventHandler DeviceAdded;
            public event EventHandler DeviceRemoved;
            public DeviceMessageWindow() {
                // Create the actual window
                CreateParams createParams = new CreateParams();
                createParams.Caption = "USB Device Message Window";
                createParams.X = 200;
                createParams.Y = 50;
                createParams.Width = 100;
                createParams.Height = 100;
                // WS_CAPTION | WS_THICKFRAME
                createParams.Style = NativeMethods.WS_CAPTION | NativeMethods.WS_THICKFRAME;
                    
                CreateHandle(createParams);
            }
            protected override void WndProc(ref Message m) {
                // Listen for operating system messages
                switch (m.Msg) {
                    case NativeMethods.WM_DEVICECHANGE:
                        // WParam carries the DBT event code; only arrival and remove-complete
                        // raise events, and every other code is ignored.
                        switch ((int)m.WParam) {
                            case NativeMethods.DBT_DEVICEARRIVAL:
                                Trace.WriteLine("WM_DEVICECHANGE - DBT_DEVICEARRIVAL");
                                if (DeviceAdded != null) {
                                    DeviceAdded(this, new EventArgs());
                                }
                                break;
                            case NativeMethods.DBT_DEVICEREMOVECOMPLETE:
                                Trace.WriteLine("WM_DEVICECHANGE - DBT_DEVICEREMOVECOMPLETE");
                                if (DeviceRemoved != null) {
                                    DeviceRemoved(this, new EventArgs());
                                }
                                break;
                            default:
                                break;
                        }
                        break;
                }
                // Every message, handled or not, must still reach the base handler so the window
                // keeps its default behaviour.
                base.WndProc(ref m);
            }
        } 
    }

}
