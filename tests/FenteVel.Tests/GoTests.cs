/*
 * Runs the wizard's system update for a GO 6470 base from a generated device set and a generated
 * build vector package. GoSet trims the shipped devices.xml to that one device and sets its two
 * permission parameters or its start in update mode. Package builds a zip whose files are newer
 * than the device for some targets and equal for others. The Update and SwitchAndDownload helpers
 * carry a test from the selection page through the mode and download pages. The tests then check
 * which components were switched and written, and where a refused permission stops the wizard.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using GNDeviceManager;
using Xunit;

namespace FenteVel.Tests
{
    public class GoTests
    {
        /// <summary>
        /// The ship set with only the GO 6470, its system and display processor permissions as
        /// given, or in firmware update mode.
        /// </summary>
        private static string GoSet(string systemPermission = "0", bool inUpdateMode = false, string stmPermission = "0")
        {
            var doc = new XmlDocument();
            doc.Load(Path.Combine(TestFiles.OutputDir, "devices.xml"));
            // Removes every other device, so the wizard sees only the GO 6470 and Single() below
            // finds exactly one device.
            foreach (XmlNode device in doc.SelectNodes("//device[@name!='Fenlario GO 6470']"))
                device.ParentNode.RemoveChild(device);
            // Each test passes "0" or "1"; with "1" the tests below expect a refusal from the
            // system or from the display processor request.
            doc.SelectSingleNode("//parameter[@name='SYSTEM_FIRMWARE_UPDATE_PERMISSION']").Attributes["value"].Value = systemPermission;
            doc.SelectSingleNode("//parameter[@name='BASE_STM32_FIRMWARE_UPDATE_PERMISSION']").Attributes["value"].Value = stmPermission;
            if (inUpdateMode)
                ((XmlElement)doc.SelectSingleNode("//device")).SetAttribute("startsInUpdateMode", "true");
            return doc.OuterXml;
        }

        /// <summary>
        /// Newer than the GO 6470 for the headset and the display processor, the same for the base
        /// Bluetooth, the graphics and the language pack of its region.
        /// </summary>
        private static string Package()
        {
            // Builds one file entry of the build vector. A target with a slash is split into a
            // target and a subtarget, so "base/arm" gives the target base and the subtarget arm,
            // while "headset" gives no subtarget.
            Func<string, string, string, string, string> file = (name, content, target, version) =>
                "<file name='" + name + "'><content>" + content + "</content><target>" + target.Split('/')[0] + "</target>" +
                (target.Contains("/") ? "<subtarget>" + target.Split('/')[1] + "</subtarget>" : "") + "<version>" + version + "</version><regionId>1</regionId></file>";
            // The package is meant for USB pid 0x1001 and region 1. The headset (1.5.0) and
            // base/arm (1.6.0) entries are the newer ones, while bluecore, graphics and language
            // pack match the device.
            return TestFiles.Package("go.zip", "<buildVector version='2.0'><targetUsbPids><usbPid>0x1001</usbPid></targetUsbPids>" +
                "<regions><region id='1' name='EMEA'><language id='0x0409'>English</language></region></regions><files>" +
                file("hs.dfu", "firmware", "headset", "1.5.0") + file("arm.dfu", "firmware", "base/arm", "1.6.0") + file("bc.dfu", "firmware", "base/bluecore", "1.6.0") +
                file("gfx.dfu", "graphics", "base", "1.1") + file("lp.dfu", "langpack", "base", "1.1") + "</files></buildVector>",
                Tuple.Create("hs.dfu", TestFiles.Dfu(0x1000, "1.50")), Tuple.Create("arm.dfu", TestFiles.Dfu(0x1002, "1.60")),
                Tuple.Create("bc.dfu", TestFiles.Dfu(0x1001, "1.60")), Tuple.Create("gfx.dfu", TestFiles.Dfu(0x1002, "1.1")),
                Tuple.Create("lp.dfu", TestFiles.Dfu(0x1002, "1.1")));
        }

        /// <summary>Chooses the package on the page shown and goes on.</summary>
        private static void ChoosePackage(Wizard wizard)
        {
            wizard.Click("buttonBrowse");
            wizard.ChooseFile(Package());
            wizard.WaitFor(() => wizard.Text("textBoxFirmwareFile") != "");
            wizard.Next();
        }

        private static Wizard Update(string set)
        {
            var wizard = Wizard.Start(set);
            // The latest-firmware check is cleared so that the wizard goes to package selection
            // with a file the test supplies.
            wizard.Ui(() => wizard.Control<CheckBox>("checkBoxCheckForLatestFirmware").Checked = false);
            wizard.Next();
            wizard.WaitForPage<BuildVectorSelectionPage>();
            // The package is chosen only after the existing version has been read and shown.
            wizard.WaitFor(() => wizard.Text("labelExistingVersion").Trim() != "");
            ChoosePackage(wizard);
            return wizard;
        }

        /// <summary>
        /// Waits for every component to be found in update mode, confirms, and waits for the system
        /// to come back in normal mode with the package's versions.
        /// </summary>
        private static void SwitchAndDownload(Wizard wizard, Action onDfuModePage)
        {
            wizard.WaitForPage<ApacheDfuModePage>();
            // Switching every component to update mode can take long, so this waits up to 30
            // seconds.
            wizard.WaitFor(() => wizard.Text("labelBottomStatusLine") == "Click Next to continue...", 30000);
            onDfuModePage();
            wizard.Next();
            // The confirmation is answered without checking its text.
            wizard.Answer();
            wizard.WaitForPage<ApacheDownloadPage>();
            wizard.WaitFor(() => wizard.Text("labelStatus") == "System update completed", 30000);
            Device go = wizard.Form.GetAvailableDevices().Single();
            Assert.Equal("1.5.0", go.GetStringParameter("DOCKED_HEADSET_FIRMWARE_VERSION"));
            // Both base values must read 1.6.0, the base version in the package.
            Assert.Equal("1.6.0", go.GetStringParameter("CHILD_ADDRESS_2_FIRMWARE_VERSION"));
            Assert.Equal("1.6.0", go.FirmwareVersion);
        }

        [Fact]
        public void UpdateSwitchesDownloadsAndReportsOnlyTheNewerComponents()
        {
            using (var wizard = Update(GoSet()))
            {
                SwitchAndDownload(wizard, () =>
                {
                    // Only two components are newer, so they are counted out of two: the headset
                    // first, then the display processor.
                    Assert.Contains("component 1 of 2 ready", wizard.Text("labelStatusHeadset"));
                    Assert.Contains("component 2 of 2 ready", wizard.Text("labelStatusStm"));
                    // The base Bluetooth has the same version as the package, so it gets no status
                    // text at all.
                    Assert.Equal("", wizard.Text("labelStatusBlueCore"));
                });
            }
        }

        [Fact]
        public void RecoveryOfABaseInUpdateModeWritesEveryComponentOfThePackage()
        {
            // No saved recovery pid, so the recovery page has no file to offer.
            FenteVel.Properties.Settings.Default.RecoveryProductId = 0;
            using (var wizard = Wizard.Start(GoSet(inUpdateMode: true)))
            {
                // A device in update mode is listed under the family name "Fenlario GO 64x0", not
                // as the 6470.
                wizard.WaitFor(() => wizard.Text("comboBoxDevices") == "Fenlario GO 64x0");
                wizard.Next();
                wizard.WaitForPage<RecoveryBuildVectorSelectionPage>();
                // Next stays disabled until a package is chosen.
                wizard.WaitFor(() => !wizard.Button("buttonNext").Enabled);
                ChoosePackage(wizard);
                // In recovery every component is written, so the base Bluetooth shows up as the
                // third of three.
                SwitchAndDownload(wizard, () => Assert.Contains("component 3 of 3 ready", wizard.Text("labelStatusBlueCore")));
            }
        }

        [Fact]
        public void ARefusedRequestForTheNextComponentOffersCancel()
        {
            using (var wizard = Update(GoSet(stmPermission: "1")))
            {
                wizard.WaitForPage<ApacheDfuModePage>();
                // With the display processor permission set to "1", the request for that component
                // fails on the mode page.
                Assert.Equal("Base firmware update request failed", wizard.Answer(timeoutMs: 30000));
                wizard.WaitFor(() => wizard.Button("buttonCancel").Enabled);
            }
        }

        [Fact]
        public void RefusedSystemPermissionStopsOnTheSelectionPage()
        {
            using (var wizard = Update(GoSet("1")))
            {
                // With the system permission set to "1", the refusal comes right after the package
                // is chosen, and the wizard stays on the selection page.
                Assert.Contains("refused by the system", wizard.Answer());
                Assert.IsType<BuildVectorSelectionPage>(wizard.Page);
            }
        }
    }
}
