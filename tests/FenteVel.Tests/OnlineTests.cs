/*
 * Exercises the wizard's online firmware check end to end against a local HTTP server. The
 * constructor copies the stub server files into a test folder, finds a free loopback port, starts
 * Python's http.server on that port and polls until it accepts connections; Dispose stops the
 * process. Start rewrites the shipped device set so its URLs name that port, or a delayed server
 * from SlowServer, then selects a device and waits on the check page. The tests then read labels,
 * click buttons and answer dialogs to check versions, downloads, the manual path, returning during
 * a check, and failures.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace FenteVel.Tests
{
    /// <summary>
    /// The online update check against a copy of stubs/server, served by python's http.server on
    /// a free port that the device set's URLs name.
    /// </summary>
    public class OnlineTests : IDisposable
    {
        /// <summary>
        /// Folder the stubs are copied into and served from, so a test can edit a served file
        /// without touching the shipped stubs.
        /// </summary>
        private readonly string root = Path.Combine(TestFiles.Dir, "server");
        private readonly int port;
        private readonly Process server;

        public OnlineTests()
        {
            // Walks up from the output folder, one parent at a time, until a folder holding
            // stubs/server is found.
            string shipped = TestFiles.OutputDir;
            while (!Directory.Exists(Path.Combine(shipped, "stubs", "server")))
                shipped = Path.GetDirectoryName(shipped);
            Directory.CreateDirectory(root);
            // Copies with overwrite, so a file edited by an earlier test is restored; xUnit runs
            // this constructor once for each test.
            foreach (string file in Directory.GetFiles(Path.Combine(shipped, "stubs", "server")))
                File.Copy(file, Path.Combine(root, Path.GetFileName(file)), true);
            // Port 0 makes the system pick a free port; the listener is stopped at once so Python
            // can bind that same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // --bind keeps the server on loopback and --directory serves the copied folder rather
            // than the working directory.
            server = Process.Start(new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory \"" + root + "\"") { UseShellExecute = false });
            // Polls up to 100 times at 100 ms, about ten seconds, for the server to accept a
            // connection.
            for (int i = 0; i < 100 && !Listening(); i++)
                System.Threading.Thread.Sleep(100);
        }

        private bool Listening()
        {
            // An opened connection means the port is served; a refused one raises SocketException
            // and counts as not yet listening.
            try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; }
        }

        public void Dispose()
        {
            // One test kills the server itself, and Kill on a process that has already exited
            // throws, hence the check.
            if (!server.HasExited)
                server.Kill();
        }

        /// <summary>
        /// A server on a port of its own that answers every request, after four seconds, with the
        /// LINK 280's version document; returns the port.
        /// </summary>
        private int SlowServer()
        {
            // A listener of its own on a system-chosen port, so the delayed server never clashes
            // with the Python one.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new System.Threading.Thread(() =>
            {
                // Connections are served one at a time, so a second request waits out the first
                // one's delay.
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    {
                        try
                        {
                            var reader = new StreamReader(stream);
                            // Reads and drops the request line and headers, up to the blank line
                            // that ends them.
                            while (reader.ReadLine() != "") { }
                            // The four-second delay keeps a check pending long enough for a test
                            // to leave the page and come back.
                            System.Threading.Thread.Sleep(4000);
                            // Read from the copied folder on every request, so the reply is the
                            // same document the Python server holds.
                            byte[] body = File.ReadAllBytes(Path.Combine(root, "GN0910.xml"));
                            // Content-Length tells the client where the body ends; the connection
                            // closes when the using block ends.
                            byte[] head = System.Text.Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: " + body.Length + "\r\n\r\n");
                            stream.Write(head, 0, head.Length);
                            stream.Write(body, 0, body.Length);
                        }
                        catch (IOException)
                        {
                            // The wizard has closed the connection.
                        }
                    }
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private Wizard Start(string device, string extraDevices = "", int serverPort = 0)
        {
            var wizard = Wizard.Start(File.ReadAllText(Path.Combine(TestFiles.OutputDir, "devices.xml"))
                .Replace("127.0.0.1:8765", "127.0.0.1:" + (serverPort == 0 ? port : serverPort)).Replace("</deviceSet>", extraDevices + "</deviceSet>"));
            var combo = wizard.Control<ComboBox>("comboBoxDevices");
            // The device list fills in after start, so this waits for an item with the exact
            // display text before selecting it.
            wizard.WaitFor(() => wizard.Ui(() => combo.Items.Cast<object>().Any(o => o.ToString() == device)));
            wizard.Ui(() => combo.SelectedItem = combo.Items.Cast<object>().First(o => o.ToString() == device));
            wizard.Next();
            wizard.WaitForPage<CheckForUpdatesPage>();
            return wizard;
        }

        [Fact]
        public void ShowsLatestVersionReleaseDateAndWhetherUpToDate()
        {
            using (var wizard = Start("Fenlario LINK 280"))
            {
                // The latest version appears once the check completes, so the other labels are
                // asserted only after it.
                wizard.WaitFor(() => wizard.Text("labelFirmwareVersion") == "1.20");
                Assert.Equal("1.10", wizard.Text("labelCurrentFirmwareVersion"));
                Assert.Equal("2024-05-01", wizard.Text("labelReleaseDate"));
                Assert.Equal("Your device firmware is not up-to-date.", wizard.Text("labelUpdateAdvise"));
            }
        }

        [Fact]
        public void AutomaticDownloadsAndTheNextPageUsesTheFile()
        {
            using (var wizard = Start("Fenlario SUPREME"))
            {
                wizard.WaitFor(() => wizard.Text("labelFirmwareVersion") == "1.4.0");
                wizard.Click("buttonDownloadOrAbort");
                wizard.WaitFor(() => wizard.Text("labelDownloadStatus") == "Download complete");
                // The download is saved under the server's file name in the form's download folder
                // and must match the served bytes exactly.
                string saved = Path.Combine(wizard.Form.FirmwareDownloadFolder, "GN0939_1.4.0.zip");
                Assert.Equal(File.ReadAllBytes(Path.Combine(root, "GN0939_1.4.0.zip")), File.ReadAllBytes(saved));
                wizard.Next();
                wizard.WaitForPage<SupremeBuildVectorSelectionPage>();
                // The next page takes up the saved path without a browse step.
                wizard.WaitFor(() => wizard.Text("textBoxFirmwareFile") == saved);
                Assert.Equal("1.4.0", wizard.Text("labelNewFirmwareVersionValue"));
            }

            // A second device goes on to the DFU mode page instead, with DfuFilename already set
            // to its saved file.
            using (var wizard = Start("Fenlario LINK 280"))
            {
                wizard.WaitFor(() => wizard.Text("labelFirmwareVersion") == "1.20");
                wizard.Click("buttonDownloadOrAbort");
                wizard.WaitFor(() => wizard.Text("labelDownloadStatus") == "Download complete");
                wizard.Next();
                wizard.WaitForPage<DfuModePage>();
                Assert.Equal(Path.Combine(wizard.Form.FirmwareDownloadFolder, "GN0910_1.20.dfu"), wizard.Form.DfuFilename);
            }
        }

        [Fact]
        public void ManualGoesOnToChooseAFile()
        {
            using (var wizard = Start("Fenlario LINK 280"))
            {
                wizard.WaitFor(() => wizard.Text("labelFirmwareVersion") == "1.20");
                // Next stays disabled until a way is chosen; choosing manual enables it.
                Assert.False(wizard.Button("buttonNext").Enabled);
                wizard.Click("radioButtonManual");
                wizard.WaitFor(() => wizard.Button("buttonNext").Enabled);
                wizard.Next();
                wizard.WaitForPage<DfuFileSelectionPage>();
                Assert.False(wizard.Form.SkipFileSelectionPage);
                Assert.Null(wizard.Form.DfuFilename);
            }
        }

        [Fact]
        public void ComingBackWhileTheCheckRunsWaitsForItAndChecksAgain()
        {
            // Every slow-server answer takes four seconds, so each Back below reaches the page
            // while a new check is still pending.
            using (var wizard = Start("Fenlario LINK 280", serverPort: SlowServer()))
            {
                wizard.WaitFor(() => wizard.Text("labelFirmwareVersion") == "1.20");
                wizard.Click("radioButtonManual");
                // Back checks again, and the manual way keeps Next enabled meanwhile.
                for (int i = 0; i < 2; i++)
                {
                    wizard.WaitFor(() => wizard.Button("buttonNext").Enabled);
                    wizard.Next();
                    wizard.WaitForPage<DfuFileSelectionPage>();
                    // No file is chosen yet, so Next turns disabled; waiting for that lets the
                    // page settle before Back.
                    wizard.WaitFor(() => !wizard.Button("buttonNext").Enabled);
                    wizard.Back();
                    wizard.WaitForPage<CheckForUpdatesPage>();
                    wizard.WaitFor(() => wizard.Text("labelFirmwareStatus") == "Retrieving firmware info from web server...");
                }
                // The last check still completes, and the abandoned ones raised no message box.
                wizard.WaitFor(() => wizard.Text("labelFirmwareStatus") == "Latest firmware for your Contoso device is:");
                Assert.False(wizard.Ui(() => Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "MessageBoxForm")));
            }
        }

        [Fact]
        public void MissingFileAndStoppedServerLeaveTheManualWay()
        {
            // Makes the copied version document name a file the server lacks; the next test's copy
            // restores it.
            File.WriteAllText(Path.Combine(root, "GN0910.xml"), File.ReadAllText(Path.Combine(root, "GN0910.xml")).Replace("GN0910_1.20.dfu", "missing.dfu"));
            using (var wizard = Start("Fenlario LINK 280"))
            {
                wizard.WaitFor(() => wizard.Text("labelFirmwareVersion") == "1.20");
                wizard.Click("buttonDownloadOrAbort");
                wizard.WaitFor(() => wizard.Text("labelDownloadStatus") == "File not found on web server");
                wizard.Click("radioButtonManual");
                wizard.WaitFor(() => wizard.Button("buttonNext").Enabled);

                // Waiting for exit ensures the next check cannot connect.
                server.Kill();
                server.WaitForExit();
                wizard.Back();
                wizard.WaitFor(() => wizard.PageIndex == 0);
                wizard.Next();
                // The error quotes the version document's URL with the rewritten port; answering
                // it leaves the failure status shown.
                Assert.Contains("Unable to read firmware information from http://127.0.0.1:" + port + "/GN0910.xml", wizard.Answer());
                Assert.Equal("Unable to retrieve firmware info from web server", wizard.Text("labelFirmwareStatus"));
                wizard.Next();
                wizard.WaitForPage<DfuFileSelectionPage>();
            }
        }

        [Fact]
        public void GoHeadsetInRecoveryChecksWithItsProductDefaultUrl()
        {
            // The added entry starts in update mode, so its current version shows N/A while the
            // check still finds a latest one.
            using (var wizard = Start("Fenlario GO 6400", "<device name=\"GO 6400 headset\" vendorId=\"0x0B0E\" usbProductId=\"0x1004\" " +
                "protocol=\"CSR_DFU\" updatePid=\"0x1000\" firmwareVersion=\"1.0\" startsInUpdateMode=\"true\"/>"))
            {
                wizard.WaitFor(() => wizard.Text("labelFirmwareVersion") == "1.3.0");
                Assert.Equal("N/A", wizard.Text("labelCurrentFirmwareVersion"));
            }
        }
    }
}
