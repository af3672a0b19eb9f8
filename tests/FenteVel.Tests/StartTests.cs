/*
 * Drives the main wizard window through the Wizard harness to check its first page and start-up:
 * which devices the combo box lists and how the list follows simulated plugging, when the
 * firmware-check box shows, where Next leads, the system menu commands, closing during a download,
 * the title variant and the command-line entry point. Most tests load a device set into
 * SimulatedUsb, open the form on its own UI thread, wait for the combo box to fill, then act
 * through posted clicks and answered message boxes. The command-line test instead runs Main by
 * reflection and in a separate process, and watches Application.OpenForms.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GNDeviceManager;
using Xunit;

namespace FenteVel.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Reads the combo entries as strings on the UI thread; tests call it inside WaitFor polls
        /// because the list fills and changes after the form is shown.
        /// </summary>
        private static string[] Items(Wizard wizard)
        {
            var combo = wizard.Control<ComboBox>("comboBoxDevices");
            return wizard.Ui(() => combo.Items.Cast<object>().Select(o => o.ToString()).ToArray());
        }

        [Fact]
        public void StartListsAttachedDevicesAndDevicesInUpdateModeAndFollowsHotPlug()
        {
            // The shipped set is edited in memory so that one device starts in update mode, and
            // the result is handed to Wizard.Start as XML, which LoadDeviceSet writes to set.xml.
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(File.ReadAllText(Path.Combine(TestFiles.OutputDir, "devices.xml")));
            ((System.Xml.XmlElement)doc.SelectSingleNode("//device[@name='Fenlario MOTION OFFICE']")).SetAttribute("startsInUpdateMode", "true");
            using (var wizard = Wizard.Start(doc.OuterXml))
            {
                wizard.WaitFor(() => Items(wizard).Contains("Fenlario LINK 280"));
                Assert.Contains("Fenlario LINK 850", Items(wizard));
                // On the first page the back button is labelled Refresh.
                Assert.Equal("Refresh", wizard.Button("buttonBack").Text);

                // The chosen device stays chosen when the list changes, the MOTION OFFICE in
                // update mode too.
                var combo = wizard.Control<ComboBox>("comboBoxDevices");
                // If the name is listed more than once, Last takes the final entry; the selection
                // must then survive the removal of a different device.
                wizard.Ui(() => combo.SelectedItem = combo.Items.Cast<object>().Last(o => o.ToString() == "Fenlario MOTION OFFICE"));
                // Unplugging this vendor and product pair removes the entry the next wait looks
                // for, and plugging it back restores it.
                SimulatedUsb.Unplug(0x0B0E, 0x0910);
                wizard.WaitFor(() => !Items(wizard).Contains("Fenlario LINK 280"));
                // The combo text still shows the chosen device after the list was rebuilt without
                // the unplugged entry.
                Assert.Equal("Fenlario MOTION OFFICE", wizard.Text("comboBoxDevices"));
                SimulatedUsb.PlugIn(0x0B0E, 0x0910);
                wizard.WaitFor(() => Items(wizard).Contains("Fenlario LINK 280"));

                // A device in update mode is followed through WM_DEVICECHANGE.
                SimulatedUsb.Unplug(0x0B0E, 0x0851);
                wizard.WaitFor(() => !Items(wizard).Contains("Fenlario LINK 850"));
                SimulatedUsb.PlugIn(0x0B0E, 0x0851);
                wizard.WaitFor(() => Items(wizard).Contains("Fenlario LINK 850"));
            }
        }

        [Fact]
        public void CheckForUpdatesShowsOnlyWhereTheDeviceOrTableAllowsIt()
        {
            using (var wizard = Wizard.Start())
            {
                var combo = wizard.Control<ComboBox>("comboBoxDevices");
                var check = wizard.Control<CheckBox>("checkBoxCheckForLatestFirmware");
                wizard.WaitFor(() => Items(wizard).Contains("Fenlario LINK 850"));
                wizard.Ui(() => combo.SelectedItem = combo.Items.Cast<object>().First(o => o.ToString() == "Fenlario LINK 280"));
                // Visible is read on the UI thread, after the selection change has run there; the
                // first selection shows the box and the second hides it.
                Assert.True(wizard.Ui(() => check.Visible));
                wizard.Ui(() => combo.SelectedItem = combo.Items.Cast<object>().First(o => o.ToString() == "Fenlario LINK 850"));
                Assert.False(wizard.Ui(() => check.Visible));
            }
        }

        [Fact]
        public void NextGoesToTheFirstPageOfTheProtocolAndRefusesAPidOnTheBusTwice()
        {
            using (var wizard = Wizard.Start())
            {
                var combo = wizard.Control<ComboBox>("comboBoxDevices");
                var check = wizard.Control<CheckBox>("checkBoxCheckForLatestFirmware");
                wizard.WaitFor(() => Items(wizard).Contains("Fenlario LINK 30/32"));
                // Selection and unchecking happen in one UI call, so both are in place before Next
                // is posted.
                wizard.Ui(() => { combo.SelectedItem = combo.Items.Cast<object>().First(o => o.ToString() == "Fenlario LINK 30/32"); check.Checked = false; });
                wizard.Next();
                wizard.WaitForPage<DfuFileSelectionPage>();
                // The page list is built for the device's protocol when Next is pressed; the
                // expected array pins its order from selection page to download page.
                Assert.Equal(new[] { typeof(DeviceSelectionPage), typeof(DfuFileSelectionPage), typeof(StDfuModePage), typeof(StDfuDownloadPage) }, wizard.PageTypes);
            }

            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(File.ReadAllText(Path.Combine(TestFiles.OutputDir, "devices.xml")));
            var link850 = doc.SelectSingleNode("//device[@name='Fenlario LINK 850']");
            // Cloning the node puts a second device with the same pid on the simulated bus; Next
            // then answers with a message box and the wizard stays on page 0.
            link850.ParentNode.AppendChild(link850.CloneNode(true));
            using (var wizard = Wizard.Start(doc.OuterXml))
            {
                wizard.WaitFor(() => Items(wizard).Contains("Fenlario LINK 850"));
                wizard.Next();
                Assert.Contains("Only one Fenlario device", wizard.Answer());
                Assert.Equal(0, wizard.PageIndex);
            }
        }

        /// <summary>
        /// Waits for the name to appear, then selects the first matching entry on the UI thread.
        /// </summary>
        private static void Select(Wizard wizard, string name)
        {
            var combo = wizard.Control<ComboBox>("comboBoxDevices");
            wizard.WaitFor(() => Items(wizard).Contains(name));
            wizard.Ui(() => combo.SelectedItem = combo.Items.Cast<object>().First(o => o.ToString() == name));
        }

        [Fact]
        public void SystemMenuShowsAboutAndTogglesTheLogFile()
        {
            using (var wizard = Wizard.Start())
            {
                // The private nested MessageFilter is built by reflection with the form as its
                // constructor argument, so the test can feed it menu messages without opening the
                // system menu.
                var filter = (IMessageFilter)Activator.CreateInstance(typeof(MainForm).GetNestedType("MessageFilter", BindingFlags.NonPublic), wizard.Form);
                // Builds a WM_SYSCOMMAND (0x112) message for the form with the menu command id in
                // WParam.
                Func<int, Message> command = id => Message.Create(wizard.Form.Handle, 0x112, (IntPtr)id, IntPtr.Zero);

                // Command 0x101 turns the log file on, and sending it a second time turns it off.
                wizard.Ui(() => { var m = command(0x101); filter.PreFilterMessage(ref m); });
                Assert.True(wizard.Form.CreateLogFile);
                // The trace written between the two toggles must reach the log file, followed by
                // the line written when logging stops.
                Trace.WriteLine("traced while logging");
                wizard.Ui(() => { var m = command(0x101); filter.PreFilterMessage(ref m); });
                Assert.False(wizard.Form.CreateLogFile);
                string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fenlario", "FirmwareUpdateLog.txt");
                Assert.Contains("traced while logging", File.ReadAllText(log));
                Assert.Contains("Logging stopped", File.ReadAllText(log));

                // Post is used so a window opened by command 0x100 does not block the test thread;
                // the test then waits for the about box and closes it.
                wizard.Post(() => { var m = command(0x100); filter.PreFilterMessage(ref m); });
                Form about = wizard.WaitForForm(f => f is AboutBox);
                wizard.Ui(() => about.Close());
            }
        }

        [Fact]
        public void ClosingWhereThePageRefusesAsksAndStaysOnNo()
        {
            Wizard wizard = Wizard.Start();
            // The path is read before the using block so it is still at hand for the final assert,
            // after Dispose.
            string tempFolder = wizard.Form.BuildVectorTempFolder;
            using (wizard)
            {
                Select(wizard, "Fenlario LINK 220");
                wizard.Next();
                wizard.WaitForPage<RecoveryDfuFilePage>();
                wizard.Click("buttonBrowse");
                wizard.ChooseFile(TestFiles.DfuFile("link220.dfu", 0x090D, "1.20"));
                wizard.Next();
                wizard.Answer(DialogResult.OK);
                wizard.WaitForPage<CsrDfuDownloadPage>();
                // The folder is created here so the final assert shows that closing the wizard
                // removes it, not that it was never made.
                Directory.CreateDirectory(tempFolder);

                wizard.Post(() => wizard.Form.Close());
                // Closing on the download page asks first; answering No keeps the page, and
                // Dispose later answers Yes, which lets the form close and the folder go.
                Assert.Contains("not safe", wizard.Answer(DialogResult.No));
                Assert.IsType<CsrDfuDownloadPage>(wizard.Page);
            }
            Assert.False(Directory.Exists(tempFolder));
        }

        [Fact]
        public void DirectVariantGivesTheDirectTitle()
        {
            // The setting is changed in memory only; Reload in finally restores the stored value
            // so later tests see the usual title.
            Properties.Settings.Default["FwUpdaterVariant"] = "direct";
            try
            {
                using (var wizard = Wizard.Start())
                    Assert.Equal(Properties.Resources.AppTitleDirect, wizard.Ui(() => wizard.Form.Text));
            }
            finally
            {
                Properties.Settings.Default.Reload();
            }
        }

        /// <summary>
        /// Main is static and non-public, so it is found and invoked by reflection with the
        /// switches as its single string-array argument.
        /// </summary>
        private static readonly Type Program = typeof(MainForm).Assembly.GetType("FenteVel.Program");

        private static void RunMain(params string[] args)
        {
            Program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
        }

        [Fact]
        public void CommandLineSwitchesHelpAndSecondCopy()
        {
            // Help and unknown switches print the syntax and exit without a window.
            foreach (string arg in new[] { "-h", "-unknown" })
            {
                // The exe runs in its own process under mono; both output streams are read to the
                // end before the 30-second wait for exit.
                var start = new ProcessStartInfo("mono", "\"" + Path.Combine(TestFiles.OutputDir, "FenteVel.exe") + "\" " + arg)
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var process = Process.Start(start))
                {
                    string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                    Assert.True(process.WaitForExit(30000));
                    Assert.Contains("Supported command line switches", output);
                }
            }

            // The switches reach MainForm.
            TestFiles.LoadDeviceSet("devices.xml");
            MainForm form = null;
            // Forms left open by other tests are noted so that only the MainForm made by this Main
            // call is picked up.
            var before = Application.OpenForms.OfType<MainForm>().ToList();
            // One switch is passed with a dash and one with a slash, and both must reach the
            // form's properties.
            var ui = new Thread(() => RunMain("-noversioncheck", "/noheadset"));
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            var end = DateTime.Now.AddSeconds(30);
            while ((form = Application.OpenForms.OfType<MainForm>().Except(before).FirstOrDefault()) == null && DateTime.Now < end)
                Thread.Sleep(50);
            Assert.NotNull(form);
            Assert.True(form.SkipVersionCheck);
            Assert.True(form.AllowNoHeadset);
            // Under Mono a close that arrives while the form is still loading is lost.
            var shown = new ManualResetEvent(false);
            while (!form.IsHandleCreated)
                Thread.Sleep(50);
            // The Shown handler is attached on the UI thread; the wait gives up after three
            // seconds and closes the form anyway.
            form.Invoke(new Action(() => form.Shown += (s, e) => shown.Set()));
            shown.WaitOne(3000);
            form.BeginInvoke(new Action(() => form.Close()));
            Assert.True(ui.Join(10000), "Main did not return");

            // A second copy says so and returns without a window.
            using (new Mutex(true, "Global\\Fenlario_FwUpdater"))
            {
                var second = new Thread(() => RunMain());
                second.SetApartmentState(ApartmentState.STA);
                second.Start();
                end = DateTime.Now.AddSeconds(30);
                Form box = null;
                // The message box is found by its type name, and its text is read from a private
                // field by reflection.
                while ((box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")) == null && DateTime.Now < end)
                    Thread.Sleep(50);
                Assert.NotNull(box);
                Assert.Contains("already running", (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
                // Setting DialogResult closes the box so that Main can return.
                box.Invoke(new Action(() => box.DialogResult = DialogResult.OK));
                Assert.True(second.Join(10000), "second Main did not return");
                // No new MainForm may be left open by the second copy.
                Assert.Empty(Application.OpenForms.OfType<MainForm>().Except(before));
            }
        }
    }
}
