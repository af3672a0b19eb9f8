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
        private static string[] Items(Wizard wizard)
        {
            var combo = wizard.Control<ComboBox>("comboBoxDevices");
            return wizard.Ui(() => combo.Items.Cast<object>().Select(o => o.ToString()).ToArray());
        }

        [Fact]
        public void StartListsAttachedDevicesAndDevicesInUpdateModeAndFollowsHotPlug()
        {
            using (var wizard = Wizard.Start())
            {
                wizard.WaitFor(() => Items(wizard).Contains("Fenlario LINK 280"));
                Assert.Contains("Fenlario LINK 850", Items(wizard));
                Assert.Equal("Refresh", wizard.Button("buttonBack").Text);

                SimulatedUsb.Unplug(0x0B0E, 0x0910);
                wizard.WaitFor(() => !Items(wizard).Contains("Fenlario LINK 280"));
                SimulatedUsb.PlugIn(0x0B0E, 0x0910);
                wizard.WaitFor(() => Items(wizard).Contains("Fenlario LINK 280"));

                // Refresh lists a device in update mode that came without a device change message.
                SimulatedUsb.Unplug(0x0B0E, 0x0851);
                wizard.Back();
                wizard.WaitFor(() => !Items(wizard).Contains("Fenlario LINK 850"));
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
                wizard.Ui(() => { combo.SelectedItem = combo.Items.Cast<object>().First(o => o.ToString() == "Fenlario LINK 30/32"); check.Checked = false; });
                wizard.Next();
                wizard.WaitForPage<DfuFileSelectionPage>();
                Assert.Equal(new[] { typeof(DeviceSelectionPage), typeof(DfuFileSelectionPage), typeof(StDfuModePage), typeof(StDfuDownloadPage) }, wizard.PageTypes);
            }

            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(File.ReadAllText(Path.Combine(TestFiles.OutputDir, "devices.xml")));
            var link850 = doc.SelectSingleNode("//device[@name='Fenlario LINK 850']");
            link850.ParentNode.AppendChild(link850.CloneNode(true));
            using (var wizard = Wizard.Start(doc.OuterXml))
            {
                wizard.WaitFor(() => Items(wizard).Contains("Fenlario LINK 850"));
                wizard.Next();
                Assert.Contains("Only one Fenlario device", wizard.Answer());
                Assert.Equal(0, wizard.PageIndex);
            }
        }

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
            var before = Application.OpenForms.OfType<MainForm>().ToList();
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
                while ((box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")) == null && DateTime.Now < end)
                    Thread.Sleep(50);
                Assert.NotNull(box);
                Assert.Contains("already running", (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
                box.Invoke(new Action(() => box.DialogResult = DialogResult.OK));
                Assert.True(second.Join(10000), "second Main did not return");
                Assert.Empty(Application.OpenForms.OfType<MainForm>().Except(before));
            }
        }
    }
}
