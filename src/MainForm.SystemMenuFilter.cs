/*
 * Watches window system-menu commands application-wide through an IMessageFilter and acts on two
 * item ids. One opens AboutForm modally over the MainForm instance. The other toggles trace
 * logging to a file under local application data, reaching form state through the static
 * _instance, with a null _traceListener meaning off. The filter returns false every time, so these
 * messages still reach their normal handlers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using FenteVel.Properties;

public sealed partial class MainForm : Form
{
    private sealed class SystemMenuFilter : IMessageFilter
    {
        #region IMessageFilter Members

        public bool PreFilterMessage(ref Message m)
        {
            // WM_SYSCOMMAND is the Windows system-menu command message, and the two IDM values are
            // the item ids compared against WParam.
            const int WM_SYSCOMMAND = 0x0112;
            const int IDM_CONTENTS = 0x101;
            const int IDM_ABOUT = 0x100;

            if (m.Msg == WM_SYSCOMMAND)
            {
                switch (m.WParam.ToInt32())
                {
                    case IDM_ABOUT:
                        {
                            var f = new AboutForm();
                            f.ShowDialog(_instance);
                            // ShowDialog blocks until the box closes, and a form shown modally is
                            // not disposed on close, hence the explicit Dispose.
                            f.Dispose();
                            break;
                        }
                    case IDM_CONTENTS:
                    {
                        // A null _traceListener means logging is off, so this item toggles between
                        // the two branches.
                        if (_instance._traceListener == null)
                        {
                            _instance._logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenteVel");
                            if (!Directory.Exists(_instance._logFolder))
                            {
                                Directory.CreateDirectory(_instance._logFolder);
                            }

                            var traceFilePath = Path.Combine(_instance._logFolder, "fentevel.log");

                            // File.CreateText overwrites an existing log, so each time logging is
                            // turned on the file starts empty.
                            _instance._traceListener = new TextWriterTraceListener(File.CreateText(traceFilePath));

                            // Turn on logging
                            Trace.Listeners.Add(_instance._traceListener);
                            // AutoFlush writes every trace line to disk at once, so the file stays
                            // complete if the process ends abruptly.
                            Trace.AutoFlush = true;

                            // Enable logging menu item
                            _instance._systemMenu.SetItem(IDM_CONTENTS, Resources.logging_false, true);
                            Trace.WriteLine(string.Format(Resources.log_opened__0____1_, DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString()));
                        }
                        else
                        {
                            // Written before the listener is removed so the closing line still
                            // reaches the file.
                            Trace.WriteLine(string.Format(Resources.log_closed__0____1_, DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString()));

                            // Close file and remove handler
                            Trace.Listeners.Remove(_instance._traceListener);
                            _instance._traceListener.Close();
                            _instance._traceListener.Dispose();
                            // Resetting to null restores the off state that the next click tests
                            // for.
                            _instance._traceListener = null;

                            // Disable menu item
                            _instance._systemMenu.SetItem(IDM_CONTENTS, Resources.logging_false, false);
                        }
                        break;
                    }
                }
            }
            // Returning false lets the message continue to normal processing instead of being
            // swallowed.
            return false;
        }
        #endregion
    }
}
