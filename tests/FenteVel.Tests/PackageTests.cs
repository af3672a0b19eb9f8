/*
 * Drives the wizard through firmware updates from local package and DFU files with the online
 * check switched off. Set trims the shipped device set, plus an extra headset entry, to the named
 * devices and can start them in update mode; Package and the static fields build zips whose
 * manifest lists target pids and one file per entry. Choose selects the device and opens the file,
 * and Download confirms, handles the unplug prompt and waits for the simulated device to report
 * the expected version. Tests cover normal updates, recovery and a package refused for the wrong
 * product.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using FenteVel.Properties;
using GNDeviceManager;
using Xunit;

namespace FenteVel.Tests
{
    public class PackageTests
    {
        /// <summary>
        /// An entry not in the shipped set, appended by Set so tests can pick it by name; its pid
        /// 0x1000 is also the two-pid package's first pid.
        /// </summary>
        private const string GO6400 = "<device name=\"Fenlario GO 6400\" vendorId=\"0x0B0E\" usbProductId=\"0x1004\" protocol=\"CSR_DFU\" updatePid=\"0x1000\" firmwareVersion=\"1.0\" firmwareComponents=\"headset\"/>";

        /// <summary>The ship set and a GO 6400 headset, with only the named devices, all in firmware update mode if asked.</summary>
        private static string Set(bool inUpdateMode, params string[] names)
        {
            var doc = new XmlDocument();
            // The extra entry is inserted before the closing tag, so it is filtered like the
            // shipped devices.
            doc.LoadXml(File.ReadAllText(Path.Combine(TestFiles.OutputDir, "devices.xml")).Replace("</deviceSet>", GO6400 + "</deviceSet>"));
            // Matches are copied to a list first, so removing nodes does not disturb the
            // enumeration.
            foreach (XmlElement device in doc.SelectNodes("//device").Cast<XmlElement>().ToList())
            {
                // Unnamed devices are dropped, and names matching no device are ignored; kept
                // devices get startsInUpdateMode only when inUpdateMode is true.
                if (!names.Contains(device.GetAttribute("name")))
                    device.ParentNode.RemoveChild(device);
                else if (inUpdateMode)
                    device.SetAttribute("startsInUpdateMode", "true");
            }
            return doc.OuterXml;
        }

        /// <summary>A package for the pids with one firmware file (pid, target, version) per entry.</summary>
        private static string Package(string name, int[] pids, params Tuple<int, string, string>[] files)
        {
            // Pids are written in four-digit upper hex and each file is named from its pid: 0xA341
            // gives <usbPid>0xA341</usbPid> and a file A341.dfu with target dongle and version
            // 2.7.
            var xml = new StringBuilder("<buildVector version=\"3.0\"><targetUsbPids>");
            foreach (int pid in pids)
                xml.AppendFormat("<usbPid>0x{0:X4}</usbPid>", pid);
            xml.Append("</targetUsbPids><files>");
            foreach (var f in files)
                xml.AppendFormat("<file name=\"{0:X4}.dfu\"><content>firmware</content><target>{1}</target><version>{2}</version></file>", f.Item1, f.Item2, f.Item3);
            xml.Append("</files></buildVector>");
            // Each zip entry holds DFU data for its pid marked 1.0, while the manifest carries the
            // version the tests expect to see.
            return TestFiles.Package(name, xml.ToString(), files.Select(f => Tuple.Create(f.Item1.ToString("X4") + ".dfu", TestFiles.Dfu(f.Item1, "1.0"))).ToArray());
        }

        /// <summary>
        /// One package for two pids, used for a dongle device and for the headset; a device whose
        /// pid is absent, such as 0xA347, is refused.
        /// </summary>
        private static readonly string Apache = Package("apache.zip", new[] { 0x1000, 0xA341 },
            Tuple.Create(0x1000, "headset", "3.4"), Tuple.Create(0xA341, "dongle", "2.7"));
        private static readonly string Link360 = Package("link360.zip", new[] { 0xA347 }, Tuple.Create(0xA347, "dongle", "1.9"));

        /// <summary>Supreme headset firmware in two languages; the build of the version tells the language.</summary>
        private static readonly string Supreme = TestFiles.Package("supreme.zip", "<buildVector version=\"1.6.0\"><targetUsbPids><usbPid>0x093A</usbPid></targetUsbPids><files>"
            + "<file name=\"en.dfu\"><content>firmware</content><target>headset</target><version>1.6.0</version><language id=\"0x0409\">English</language></file>"
            + "<file name=\"de.dfu\"><content>firmware</content><target>headset</target><version>1.6.2</version><language id=\"0x0407\">Deutsch</language></file></files></buildVector>",
            Tuple.Create("en.dfu", TestFiles.Dfu(0x093A, "1.6")), Tuple.Create("de.dfu", TestFiles.Dfu(0x093A, "1.6")));

        /// <summary>Chooses the device without the update check, goes on to its package page and opens the file there.</summary>
        private static void Choose(Wizard wizard, string device, string file)
        {
            var combo = wizard.Control<ComboBox>("comboBoxDevices");
            var check = wizard.Control<CheckBox>("checkBoxCheckForLatestFirmware");
            wizard.WaitFor(() => wizard.Ui(() => combo.Items.Cast<object>().Any(o => o.ToString() == device)));
            // Unchecking the box skips the online check, so Next leads straight to the package
            // page.
            wizard.Ui(() => { combo.SelectedItem = combo.Items.Cast<object>().First(o => o.ToString() == device); check.Checked = false; });
            wizard.Next();
            // The page is shown once its OnVisible has set the current version.
            wizard.WaitFor(() => wizard.PageIndex == 1 && wizard.Text("labelCurrentFirmwareVersionValue") != "");
            // The file dialog opened by Browse is filled with the package path by ChooseFile.
            wizard.Click("buttonBrowse");
            wizard.ChooseFile(file);
        }

        /// <summary>
        /// Next from the package page (and DfuModePage in normal mode), confirm, download; the
        /// device, unplugged when the download page asks for it (not the GO 6400 headset), comes
        /// back with the version.
        /// </summary>
        private static void Download(Wizard wizard, string device, int pid, string version)
        {
            // Next is enabled only once the page has accepted the file.
            wizard.WaitFor(() => wizard.Button("buttonNext").Enabled);
            wizard.Next();
            // Only device sets whose flow includes the DFU mode page pass through it, waiting for
            // its done status before Next.
            if (wizard.PageTypes.Contains(typeof(DfuModePage)))
            {
                wizard.WaitForPage<DfuModePage>();
                wizard.WaitFor(() => wizard.Text("labelBottomStatusLine") == Resources.done___please_proceed);
                wizard.Next();
            }
            // Resources store line breaks as '|', so the expected confirmation swaps them for
            // newlines; answering it starts the download.
            Assert.Equal(Resources.ConfirmDfu.Replace('|', '\n'), wizard.Answer());
            wizard.WaitForPage<CsrDfuDownloadPage>();
            // Every pid but 0x1000 prompts for an unplug; the unplug is simulated before the
            // prompt is answered, then the device is plugged back.
            if (pid != 0x1000)
            {
                wizard.WaitForForm(f => f.GetType().Name == "MessageBoxForm", 30000);
                SimulatedUsb.Unplug(0x0B0E, pid);
                Assert.Contains("unplug the device", wizard.Answer());
                SimulatedUsb.PlugIn(0x0B0E, pid);
            }
            // Completion needs both the finished status and an enabled Next.
            wizard.WaitFor(() => wizard.Text("labelStatus") == Resources.FirmwareUpdateCompleted && wizard.Button("buttonNext").Enabled);
            wizard.WaitFor(() => wizard.Form.GetAvailableDevices().Any(d => d.ProductName == device && d.FirmwareVersion == version));
        }

        [Fact]
        public void SupremeUpdateFromAPackageWithTheHeadsetsLanguagePreselected()
        {
            // Raising the current version to 1.3.2 leads the page to preselect the Deutsch file,
            // whose 1.6.2 ends in the same last part.
            using (var wizard = Wizard.Start(Set(false, "Fenlario SUPREME").Replace("firmwareVersion=\"1.3.0\"", "firmwareVersion=\"1.3.2\"")))
            {
                Choose(wizard, "Fenlario SUPREME", Supreme);
                // The new version label shows 1.6.0, yet the device ends on 1.6.2 from the
                // preselected file.
                wizard.WaitFor(() => wizard.Text("labelNewFirmwareVersionValue") == "1.6.0");
                Assert.Equal("1.3.2", wizard.Text("labelCurrentFirmwareVersionValue"));
                Assert.Equal("Deutsch", wizard.Text("comboBoxLanguage"));
                Download(wizard, "Fenlario SUPREME", 0x093A, "1.6.2");
            }
        }

        [Fact]
        public void Link350FromItsPackageAndLink360FromADfuFileAndFromAPackage()
        {
            // Each job is device name, pid, file and expected version; the second job uses a bare
            // DFU file instead of a package.
            var jobs = new[] {
                Tuple.Create("Fenlario LINK 350", 0xA341, Apache, "2.7"),
                Tuple.Create("Fenlario LINK 360", 0xA347, TestFiles.DfuFile("link360.dfu", 0xA347, "2.1"), "2.1"),
                Tuple.Create("Fenlario LINK 360", 0xA347, Link360, "1.9") };
            foreach (var job in jobs)
            {
                using (var wizard = Wizard.Start(Set(false, job.Item1)))
                {
                    Choose(wizard, job.Item1, job.Item3);
                    wizard.WaitFor(() => wizard.Text("labelNewFirmwareVersionValue") == job.Item4);
                    // Current versions come from the shipped set: 1.2 for the first device, 1.4
                    // for the other.
                    Assert.Equal(job.Item1 == "Fenlario LINK 350" ? "1.2" : "1.4", wizard.Text("labelCurrentFirmwareVersionValue"));
                    Download(wizard, job.Item1, job.Item2, job.Item4);
                }
            }
        }

        [Fact]
        public void RecoveryOfSupremeLink350Link360AndGo6400HeadsetFromTheirPackages()
        {
            // Every device starts in update mode; the headset takes its 3.4 file from the same
            // package as the dongle device.
            var jobs = new[] {
                Tuple.Create("Fenlario SUPREME", 0x093A, Supreme, "1.6.0"),
                Tuple.Create("Fenlario LINK 350", 0xA341, Apache, "2.7"),
                Tuple.Create("Fenlario LINK 360", 0xA347, Link360, "1.9"),
                Tuple.Create("Fenlario GO 6400", 0x1000, Apache, "3.4") };
            foreach (var job in jobs)
            {
                using (var wizard = Wizard.Start(Set(true, job.Item1)))
                {
                    Choose(wizard, job.Item1, job.Item3);
                    wizard.WaitFor(() => wizard.Text("labelNewFirmwareVersionValue") == job.Item4);
                    // In update mode the current version is unknown and shown as Not available.
                    Assert.Equal("Not available", wizard.Text("labelCurrentFirmwareVersionValue"));
                    Download(wizard, job.Item1, job.Item2, job.Item4);
                }
            }
        }

        [Fact]
        public void APackageForAnotherProductIsRefused()
        {
            using (var wizard = Wizard.Start(Set(true, "Fenlario LINK 360")))
            {
                // The package lists 0x1000 and 0xA341 but not this device's 0xA347, so the page
                // rejects it.
                Choose(wizard, "Fenlario LINK 360", Apache);
                Assert.Contains("does not match your device", wizard.Answer());
                // After refusal the file box is empty, Next stays disabled and no DFU file is set.
                Assert.Equal("", wizard.Text("textBoxFirmwareFile"));
                Assert.False(wizard.Button("buttonNext").Enabled);
                Assert.Null(wizard.Form.DfuFilename);
            }
        }
    }
}
