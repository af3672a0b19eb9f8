/*
 * Tests the wizard on devices that take multi-part packages, through the generic and
 * device-specific download pages. Package turns short part strings into a zip with one three-byte
 * file per part; Choose starts the wizard and Pick selects a device with the online check off;
 * Browse waits for the page to read the device before opening a package. Tests install newer
 * packages, refuse one that is not newer unless version checks are skipped, choose a region and
 * headset voice, read the version details dialogs, and recover a device from the package stored in
 * settings after another device was opened.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using FenteVel.Properties;
using Xunit;

namespace FenteVel.Tests
{
    public class SitelTests
    {
        /// <summary>
        /// A package for the update-mode pid with one file per part, "target/subtarget" or
        /// "ps_keys/target", each of the package's version.
        /// </summary>
        private static string Package(string name, int pid, string version, params string[] parts)
        {
            // Maps each part by its index: "base/dect" at index 0 gives f0.bin with content
            // firmware, target base and subtarget dect; "ps_keys/base" gives content ps_keys,
            // target base and no subtarget; a bare "headset" has no subtarget.
            string files = string.Concat(parts.Select((p, i) =>
            {
                string[] c = p.Split('/');
                bool keys = c[0] == "ps_keys";
                return string.Format("<file name='f{0}.bin'><content>{1}</content><target>{2}</target>{3}<version>{4}</version></file>", i,
                    keys ? "ps_keys" : "firmware", keys ? c[1] : c[0], !keys && c.Length > 1 ? "<subtarget>" + c[1] + "</subtarget>" : "", version);
            }));
            // The manifest names the pid and package version; each zip entry f{i}.bin holds the
            // bytes 1, 2, 3, matching the names written above.
            return TestFiles.Package(name, string.Format("<buildVector version='{0}'><targetUsbPids><usbPid>0x{1:X4}</usbPid></targetUsbPids><files>{2}</files></buildVector>", version, pid, files),
                parts.Select((p, i) => Tuple.Create("f" + i + ".bin", new byte[] { 1, 2, 3 })).ToArray());
        }

        /// <summary>Starts the wizard, picks the device by name and goes to the next page.</summary>
        private static Wizard Choose(string device, string deviceSet = "devices.xml", bool skipVersionCheck = false)
        {
            // The tests pass either the default "devices.xml" or a whole device-set XML text as
            // deviceSet.
            var wizard = Wizard.Start(deviceSet, skipVersionCheck);
            Pick(wizard, device);
            return wizard;
        }

        /// <summary>Picks the device by name on the selection page and goes to the next page.</summary>
        private static void Pick(Wizard wizard, string device)
        {
            var combo = wizard.Control<ComboBox>("comboBoxDevices");
            var check = wizard.Control<CheckBox>("checkBoxCheckForLatestFirmware");
            wizard.WaitFor(() => wizard.Ui(() => combo.Items.Cast<object>().Any(o => o.ToString() == device)));
            // Unchecking the update check sends Next straight to the device's package page.
            wizard.Ui(() => { combo.SelectedItem = combo.Items.Cast<object>().First(o => o.ToString() == device); check.Checked = false; });
            wizard.Next();
            wizard.WaitFor(() => wizard.PageIndex == 1);
        }

        private static string Version(Wizard wizard, string device)
        {
            // Read on the UI thread; null when no listed device has that product name.
            return wizard.Ui(() => wizard.Form.GetAvailableDevices().Where(d => d.ProductName == device).Select(d => d.FirmwareVersion).FirstOrDefault());
        }

        /// <summary>Waits for the page to have read the device, then chooses the package.</summary>
        private static void Browse(Wizard wizard, string package)
        {
            wizard.WaitForPage<BuildVectorSelectionPage>();
            // The existing version label fills in once the device has been read; browsing before
            // that would open a page not yet ready.
            wizard.WaitFor(() => wizard.Text("labelExistingVersion").Trim() != "");
            wizard.Click("buttonBrowse");
            wizard.ChooseFile(package);
            // Waits until the page shows the chosen path.
            wizard.WaitFor(() => wizard.Text("textBoxFirmwareFile") == package);
        }

        [Theory]
        [InlineData("Fenlario PRO 9450", 0x1020, "base/dect base/bluecore headset")]
        [InlineData("Fenlario MOTION OFFICE", 0x1060, "base/bluecore base/arm headset/bluecore")]
        [InlineData("Fenlario BIZ 2300", 0x2300, "headset", "<deviceSet><device name='Fenlario BIZ 2300' vendorId='0x0B0E' usbProductId='0x2301' " +
            "protocol='SITEL_HID' updatePid='0x2300' firmwareVersion='1.0.0' firmwareComponents='headset'/></deviceSet>")]
        public void GenericUpdaterUpdatesANewerPackage(string device, int pid, string parts, string deviceSet = "devices.xml")
        {
            // The pid is the update-mode pid: for the third case's own set that is updatePid
            // 0x2300, not usbProductId 0x2301.
            using (var wizard = Choose(device, deviceSet))
            {
                // Motion Office refuses while another CSR device is in update mode.
                GNDeviceManager.SimulatedUsb.Unplug(0x0B0E, 0x090D);
                // Parts are split on spaces into package files, all at version 4.0.0.
                Browse(wizard, Package("new.zip", pid, "4.0.0", parts.Split(' ')));
                wizard.Next();
                wizard.WaitForPage<GenericDownloadPage>();
                wizard.WaitFor(() => wizard.Text("labelStatus") == "Firmware update completed");
                // Success shows twice: the status line, then the device list reporting 4.0.0.
                wizard.WaitFor(() => Version(wizard, device) == "4.0.0");
            }
        }

        [Fact]
        public void PackageNotNewerGivesNothingToUpdateUnlessNoVersionCheck()
        {
            // Version 2.1.0 is not newer than what the device reports, as the refusal below shows;
            // the same package is used twice.
            string package = Package("same.zip", 0x1020, "2.1.0", "base/dect");
            using (var wizard = Choose("Fenlario PRO 9450"))
            {
                Browse(wizard, package);
                wizard.Next();
                // The refusal shows NothingToUpdate with '|' as newlines, and the wizard stays on
                // the package page.
                Assert.Equal(Resources.NothingToUpdate.Replace('|', '\n'), wizard.Answer());
                Assert.IsType<BuildVectorSelectionPage>(wizard.Page);
            }
            // With skipVersionCheck the same package goes on to download and completes.
            using (var wizard = Choose("Fenlario PRO 9450", skipVersionCheck: true))
            {
                Browse(wizard, package);
                wizard.Next();
                wizard.WaitForPage<GenericDownloadPage>();
                wizard.WaitFor(() => wizard.Text("labelStatus") == "Firmware update completed");
            }
        }

        [Fact]
        public void ManilaUpdatesThroughItsUpdateModeAndDownloadPages()
        {
            using (var wizard = Choose("Fenlario PRO 9470"))
            {
                // Six parts cover base and headset firmware and both ps_keys sets.
                Browse(wizard, Package("manila.zip", 0x1036, "4.0.0", "base/bluecore", "base/dect", "ps_keys/base", "ps_keys/headset", "headset/bluecore", "headset/arm"));
                wizard.Next();
                // This route passes an update-mode step first, so the download page may take 30
                // seconds and the update 60.
                wizard.WaitForPage<ManilaDownloadPage>(30000);
                wizard.WaitFor(() => wizard.Text("labelStatus") == "Firmware update completed", 60000);
                wizard.WaitFor(() => Version(wizard, "Fenlario PRO 9470") == "4.0.0");
            }
        }

        private static string[] Details(Wizard wizard, string button)
        {
            // Opens the dialog, reads each row as its text plus its second column on the UI
            // thread, then closes it by setting DialogResult.
            wizard.Click(button);
            var dlg = wizard.WaitForForm(f => f is VersionDetailsDlg);
            var rows = wizard.Ui(() => wizard.Field<ListView>(dlg, "listViewVersions").Items.Cast<ListViewItem>().Select(i => i.Text + " " + i.SubItems[1].Text).ToArray());
            wizard.Ui(() => { dlg.DialogResult = DialogResult.OK; });
            return rows;
        }

        /// <summary>The ship set with the PRO 9450 reporting its region and languages.</summary>
        private static string LanguageSet()
        {
            var doc = new XmlDocument();
            doc.Load(Path.Combine(TestFiles.OutputDir, "devices.xml"));
            // Gives the device language pack 1.1, graphics 1.1, region 1 and language 0x0409 for
            // base and docked headset; these feed the current details and the preselected region
            // and voice.
            doc.SelectSingleNode("//device[@name='Fenlario PRO 9450']").InnerXml += "<parameter name='LANGUAGE_PACK_VERSION' type='string' value='1.1' components='langpack'/>" +
                "<parameter name='GRAPHICS_VERSION' type='string' value='1.1'/><parameter name='REGION_CODE' type='integer' value='1'/>" +
                "<parameter name='LANGUAGE_CODE' type='integer' value='0x0409'/><parameter name='DOCKED_HEADSET_LANGUAGE_CODE' type='integer' value='0x0409'/>";
            return doc.OuterXml;
        }

        [Fact]
        public void APackageWithoutVoicesGoesOnWhateverTheVoiceBoxShows()
        {
            using (var wizard = Choose("Fenlario PRO 9450", LanguageSet()))
            {
                Browse(wizard, Package("novoice.zip", 0x1020, "4.0.0", "base/dect"));
                var voice = wizard.Control<ComboBox>("comboBoxHeadsetLanguage");
                // Index 0 of the voice box, whatever it holds; a package without voices goes on
                // regardless.
                wizard.Ui(() => { voice.SelectedIndex = 0; });
                wizard.Next();
                wizard.WaitForPage<GenericDownloadPage>();
                wizard.WaitFor(() => wizard.Text("labelStatus") == "Firmware update completed");
            }
        }

        [Fact]
        public void RegionAndVoiceChoiceAndVersionDetails()
        {
            // Template slots: {0} name, {1} content, {2} target, {3} version and {4} an extra
            // element such as a region id or language.
            string file = "<file name='{0}'><content>{1}</content><target>{2}</target><version>{3}</version>{4}</file>";
            // Regions 1, with two languages, and 5, with one, each have their own language pack,
            // listed 5 before 1; the two headset files differ in voice and version.
            string package = TestFiles.Package("regions.zip", "<buildVector version='2.0.0'><targetUsbPids><usbPid>0x1020</usbPid></targetUsbPids><regions>" +
                "<region id='1' name='EMEA'><language id='0x0409'/><language id='0x0407'/></region><region id='5' name='Korea'><language id='0x0412'/></region></regions><files>" +
                string.Format(file, "lp5", "langpack", "base", "1.3", "<regionId>5</regionId>") + string.Format(file, "lp1", "langpack", "base", "1.2", "<regionId>1</regionId>") +
                string.Format(file, "hs1", "firmware", "headset", "3.2.0", "<language id='0x0409'>English</language>") +
                string.Format(file, "hs2", "firmware", "headset", "3.3.0", "<language id='0x0407'>Deutsch</language>") + "</files></buildVector>",
                new[] { "lp1", "lp5", "hs1", "hs2" }.Select(n => Tuple.Create(n, new byte[] { 1 })).ToArray());
            using (var wizard = Choose("Fenlario PRO 9450", LanguageSet()))
            {
                Browse(wizard, package);
                var region = wizard.Control<ComboBox>("comboBoxNewRegion");
                // The device's region 1 and language 0x0409 preselect that region and English; the
                // region box uses its own display name, not the package's.
                Assert.Equal("EMEA/AU/NZ", wizard.Text("comboBoxNewRegion"));
                Assert.Equal("English (US), German", wizard.Text("labelLanguagesInRegion"));
                Assert.Equal("English", wizard.Text("comboBoxHeadsetLanguage"));
                // Current details include the language pack 1.1 set by LanguageSet.
                Assert.Contains("Language pack 1.1", Details(wizard, "buttonCurrentFwDetails"));
                wizard.Ui(() => { region.SelectedIndex = region.Items.Cast<object>().ToList().FindIndex(o => o.ToString() == "Korea"); });
                Assert.Equal("Korean", wizard.Text("labelLanguagesInRegion"));
                // New details list headset 3.3.0 and Korea's language pack 1.3, in that order.
                Assert.Equal(new[] { "Headset firmware 3.3.0", "Language pack 1.3" }, Details(wizard, "buttonNewFwDetails"));
                wizard.Next();
                // The confirmation warns the voice will become English; Cancel keeps the wizard on
                // the package page.
                Assert.Contains("will become English", wizard.Answer(DialogResult.Cancel));
                Assert.IsType<BuildVectorSelectionPage>(wizard.Page);
                wizard.Next();
                // Answered the second time without Cancel, the prompt lets the download start.
                wizard.Answer();
                wizard.WaitForPage<GenericDownloadPage>();
                wizard.WaitFor(() => wizard.Text("labelStatus") == "Firmware update completed");
                // The device holds the chosen region's language pack and the chosen voice's headset
                // file, though another of each came after it.
                wizard.WaitFor(() => wizard.Ui(() => wizard.Form.GetAvailableDevices().Any(d => d.ProductName == "Fenlario PRO 9450" &&
                    d.GetStringParameter("LANGUAGE_PACK_VERSION") == "1.3" && d.GetIntegerParameter("REGION_CODE") == 5 &&
                    d.GetStringParameter("DOCKED_HEADSET_FIRMWARE_VERSION") == "3.2.0" && d.GetIntegerParameter("DOCKED_HEADSET_LANGUAGE_CODE") == 0x409)));
            }
        }

        [Theory]
        [InlineData("Fenlario PRO 9450", 0x1020, "base/dect headset", "Fenlario MOTION OFFICE")]
        [InlineData("Fenlario MOTION OFFICE", 0x1060, "base/bluecore headset/bluecore", "Fenlario PRO 9450")]
        public void RecoveryAfterAnotherDeviceWasOpenedReloadsTheStoredPackageAndUpdatesEveryPart(string device, int pid, string parts, string other)
        {
            var doc = new XmlDocument();
            doc.Load(Path.Combine(TestFiles.OutputDir, "devices.xml"));
            // Keeps only the device to recover, marked to start in update mode, and the other
            // device; every other entry is removed.
            foreach (XmlElement d in doc.SelectNodes("//device").Cast<XmlElement>().ToList())
            {
                if (d.GetAttribute("name") == device)
                    d.SetAttribute("startsInUpdateMode", "true");
                else if (d.GetAttribute("name") != other)
                    d.ParentNode.RemoveChild(d);
            }
            // The stored path and product id are what the recovery page loads, so it shows this
            // path without browsing.
            Settings.Default.RecoveryFirmwareFilename = Package("recover.zip", pid, "3.0.0", parts.Split(' '));
            Settings.Default.RecoveryProductId = pid;
            // The other device is opened and read first, before the recovering device is picked.
            using (var wizard = Choose(other, doc.OuterXml))
            {
                wizard.WaitFor(() => wizard.Text("labelExistingVersion").Trim() != "");
                // Pressed in one call, so that the start page has been shown before the next choice.
                var back = wizard.Button("buttonBack");
                wizard.Ui(() => back.PerformClick());
                Pick(wizard, device);
                wizard.WaitForPage<RecoveryBuildVectorSelectionPage>();
                wizard.WaitFor(() => wizard.Text("textBoxFirmwareFile") == Settings.Default.RecoveryFirmwareFilename);
                wizard.Next();
                wizard.WaitForPage<GenericDownloadPage>();
                // The loaded package marks headset firmware for update but not graphics.
                Assert.True(wizard.Ui(() => wizard.Form.BuildVector.UpdateHeadsetFirmware && !wizard.Form.BuildVector.UpdateGraphics));
                wizard.WaitFor(() => wizard.Text("labelStatus") == "Firmware update completed");
                // The recovered device reports the package's 3.0.0.
                Assert.Equal("3.0.0", Version(wizard, device));
            }
        }
    }
}
