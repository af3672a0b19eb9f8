/*
 * Keeps the list of connected devices and lets callers run code once the headset is connected.
 * m_devices is changed by the device present and absent events and is used only under a lock on
 * itself. That lock also guards the single parked callback m_deviceCallback. A handler runs on the
 * UI thread through BeginInvoke, either at once if a matching device is already listed or later
 * when OnDevicePresent sees one. The file also checks firmware files against the headset's product
 * ID, and installs a message filter that toggles a debug trace file from system-menu commands.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

public sealed partial class MainForm : Form
{
    public void RunWhenDeviceReady(DeviceCallback handler)
    {
        Trace.WriteLine(@" ");
        GNDeviceManager.Device device = null;

        lock (m_devices)
        {
            foreach (GNDeviceManager.Device d in m_devices)
            {
                // A device matches when its ProductID parameter equals the headset product ID; the
                // first match wins.
                if (d.GetIntegerParameter(@"ProductID") == GetHeadsetProdId())
                {
                    device = d;
                    break;
                }
            }
            // Parked under the same lock, so a headset arriving after the scan finds the handler.
            // Only one handler is kept; a second call made before any device appears replaces the
            // first one.
            if (device == null)
            {
                m_deviceCallback = handler;
            }
        }

        if (device != null)
        {
            object[] args = { device };
            // This runs after the lock is released. BeginInvoke posts the handler to the UI thread
            // without waiting for it to run.
            BeginInvoke(handler, args);
        }
    }

    public bool ValidateFirmwareFile(string dfuFilePath)
    {
        bool ok = true;
        string releaseNote = string.Empty;
        int fileVendorId = 0;
        int fileProductId = 0;
        int fileVersion = 0;

        // Only headset case 0 is checked. For any other case the method returns true without
        // reading the file.
        if (GetHeadsetCase() == 0)
        {
            if (GetDfuApi().IsDFUFileValid(dfuFilePath, ref releaseNote, ref fileVendorId, ref fileProductId, ref fileVersion) == false)
            {
                MessageBox.Show(Resources.BadDfuFile, Resources.ApplicationTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                ok = false;
            }
            else
            {
                Trace.WriteLine(@"  File path:    " + dfuFilePath);
                Trace.WriteLine(string.Format(@"  PID:          0x{0:x4}", fileVendorId));
                Trace.WriteLine(string.Format(@"  BCD version:  0x{0:x4}", fileProductId));
                Trace.WriteLine(@"  Release note: " + releaseNote);

                // Both checks must pass: the file's vendor ID must be 2830, and its product ID must
                // equal the headset's product ID.
                if ((2830 != fileVendorId) || (GetHeadsetProdId() != fileProductId))
                {
                    MessageBox.Show(Resources.WrongHeadsetVersion, Resources.ApplicationTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    ok = false;
                }
            }
        }

        return ok;
    }

    private void OnDevicePresent(GNDeviceManager.Device device)
    {
        Trace.WriteLine(@"OnDevicePresent: " + device.ProductName);

        lock (m_devices)
        {
            // Devices lacking any of the three parameters are neither listed nor offered to a
            // parked callback, and their later absence is ignored.
            if ((device.IsParameterSupported(@"HidPath")) &&
                (device.IsParameterSupported(@"ProductID")) &&
                (device.IsParameterSupported(@"BcdDevice")))
            {
                m_devices.Add(device);

                if ((m_state == State.WAITING_FOR_DEVICE_TO_REBOOT) &&
                    (m_minionForm != null))
                {
                    m_minionForm.UpdateDevicePresence();
                }

                // A parked callback fires for the first matching headset only and is then cleared,
                // so it runs at most once.
                if ((m_deviceCallback != null) && (device.GetIntegerParameter(@"ProductID") == GetHeadsetProdId()))
                {
                    object[] args = { device };
                    BeginInvoke(m_deviceCallback, args);
                    m_deviceCallback = null;
                }
            }
        }
    }

    private void OnDeviceAbsent(GNDeviceManager.Device device)
    {
        Trace.WriteLine(@"OnDeviceAbsent: " + device.ProductName);

        lock (m_devices)
        {
            // Remove returns false for devices that were never added, so filtered-out devices
            // trigger nothing here.
            if (m_devices.Remove(device))
            {
                if ((m_state == State.WAITING_FOR_DEVICE_TO_REBOOT) &&
                    (m_minionForm != null))
                {
                    m_minionForm.UpdateDevicePresence();
                }

                // Dropping the reference means a disconnected device is no longer held as the
                // recovery device.
                if (device == m_recoveryDevice)
                {
                    m_recoveryDevice = null;
                }
            }
        }
    }

    private sealed class TraceToggleFilter : IMessageFilter
    {
        /// <summary>
        /// Returns false in every case, so the message still goes on to normal handling after the
        /// filter acts on it.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg == 0x112) // WM_SYSCOMMAND
            {
                switch (m.WParam.ToInt32())
                {
                    case 0x100:
                        // ShowDialog blocks until the dialog closes. A form shown modally is not
                        // disposed on close, hence the explicit Dispose.
                        TraceLogDialog form = new TraceLogDialog();
                        form.ShowDialog(getFenteVelForm());
                        form.Dispose();
                        break;
                    case 0x101: // Toggle debug trace
                        // The listener field serves as the on/off flag: null means file tracing is
                        // off.
                        if (getFenteVelForm().m_debugTraceListener == null)
                        {
                            getFenteVelForm().m_appDataPath = Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                @"FenteVel (v2.17)");

                            if (!Directory.Exists(getFenteVelForm().m_appDataPath))
                            {
                                Directory.CreateDirectory(getFenteVelForm().m_appDataPath);
                            }

                            string debugTracePath = Path.Combine(getFenteVelForm().m_appDataPath, @"DebugTrace(v2.17).txt");
                            // File.CreateText truncates an existing trace file, so each time
                            // tracing is enabled a new log starts.
                            getFenteVelForm().m_debugTraceListener = new TextWriterTraceListener(File.CreateText(debugTracePath));
                            Trace.Listeners.Add(getFenteVelForm().m_debugTraceListener);
                            // AutoFlush writes each Trace line to the file at once instead of when
                            // the writer is closed.
                            Trace.AutoFlush = true;

                            getFenteVelForm().menu.SetChecked(0x101, @"DebugMenuItem", true);
                            getFenteVelForm().writeSettingsFile(true);
                            Trace.WriteLine(string.Format(@"{0}  {1}", DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString()));
                        }
                        else
                        {
                            // The timestamp is written before the listener is removed, so it still
                            // reaches the file.
                            Trace.WriteLine(string.Format(@"{0}  {1}", DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString()));
                            Trace.Listeners.Remove(getFenteVelForm().m_debugTraceListener);
                            getFenteVelForm().m_debugTraceListener.Close();
                            getFenteVelForm().m_debugTraceListener.Dispose();
                            getFenteVelForm().m_debugTraceListener = null;
                            getFenteVelForm().menu.SetChecked(0x101, @"DebugMenuItem", false);
                            getFenteVelForm().writeSettingsFile(false);
                        }

                        break;
                }
            }

            return false;
        }
    }
}
