/*
 * Turns window messages into DeviceArrived and DeviceRemoved events. Message 537 with wParam 32768
 * raises DeviceArrived, and with wParam 32772 it raises DeviceRemoved. Each event is raised with
 * empty EventArgs on the thread that pumps the window's messages.
 */
#define TRACE
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows.Forms;

internal sealed partial class DeviceEventListener : System.IDisposable
{
    private sealed class DeviceEventWindow : System.Windows.Forms.NativeWindow
    {
        protected override void WndProc(ref System.Windows.Forms.Message message)
        {
            if (message.Msg == 537)
            {
                // Any other wParam value falls through without raising an event.
                switch (message.WParam.ToInt32())
                {
                    case 32768:
                        {
                            System.Diagnostics.Trace.WriteLine(StringTable.Get(1390835316));
                            // The null check skips raising the event when no handler is
                            // subscribed.
                            if (DeviceArrived != null)
                            {
                                DeviceArrived(this, new EventArgs());
                            }
                            break;
                        }
                    case 32772:
                        {
                            System.Diagnostics.Trace.WriteLine(StringTable.Get(1390835266));
                            if (DeviceRemoved != null)
                            {
                                DeviceRemoved(this, new EventArgs());
                            }
                            break;
                        }
                }
            }
            // Every message, handled or not, still goes to the base window procedure, so default
            // processing continues.
            base.WndProc(ref message);
        }
    }
}
