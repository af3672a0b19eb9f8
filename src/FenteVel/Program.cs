/*
 * Starts the firmware updater's Windows Forms window as a single instance across sessions. A named
 * global mutex is created first; if it already exists, a warning box appears and startup stops.
 * Command-line switches then set the two flags passed to MainForm, and a help or unknown switch
 * prints usage to the parent console and exits. An exception escaping the form's message loop is
 * shown in a message box, after which the mutex is released.
 */
using GNLibrary.Logging;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;

namespace FenteVel
{
    static class Program
    {
        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int dwProcessId);
        /// <summary>
        /// The value -1 makes AttachConsole use the parent process's console, so usage text reaches
        /// the shell that launched this GUI program.
        /// </summary>
        private const int ATTACH_PARENT_PROCESS = -1;
        private static Mutex appMutex = null;

        [STAThread]
        static void Main(string[] args)
        {
            bool noVersionCheck = false;
            bool noHeadsetRequired = false;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool isNewInstance = false;
            appMutex = new Mutex(true, "Global\\Fenlario_FwUpdater", out isNewInstance);

            if (appMutex != null && !isNewInstance)
            {
                MessageBox.Show("Fenlario Firmware Updater is already running", Properties.Resources.AppMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Switches must match exactly, including case, so "-NoHeadset" falls to the default
            // branch, prints usage and ends without opening the window.
            foreach (string arg in args)
            {
                switch (arg)
                {
                    case "-noversioncheck":
                    case "/noversioncheck":
                        noVersionCheck = true;
                        break;
                    case "-noheadset":
                    case "/noheadset":
                        noHeadsetRequired = true;
                        break;
                    case "-h":
                    case "/h":
                    case "-help":
                    case "/help":
                        PrintSyntax();
                        return;
                    default:
                        PrintSyntax();
                        return;
                }
            }

            try
            { 
                Application.Run(new MainForm(noVersionCheck, noHeadsetRequired));
            }
            catch (Exception e)
            {
                var message = "Unhandled application exception\n  Message: " + e.Message + "\n  Data: " + e.Data + "\n  Inner exception: " + e.InnerException;
                MessageBox.Show(message);
            }

            if (appMutex != null)
            {
                appMutex.ReleaseMutex();
            }
        }

        private static void PrintSyntax()
        {
            AttachConsole(ATTACH_PARENT_PROCESS);
            Console.WriteLine("\nSupported command line switches:\n");
            Console.WriteLine("-noversioncheck : Forced update. Build vector version checks are suppressed.");
            Console.WriteLine("-noheadset      : Allow update without a headset in cradle.");
            Console.WriteLine("-h or -help     : Print this help text.");
        }
    }
}
