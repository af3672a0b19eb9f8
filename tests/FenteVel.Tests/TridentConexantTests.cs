/*
 * Runs firmware updates end to end for the Trident and Conexant protocols on the simulated USB
 * bus. Each test calls Open to load a device set, select a device, pass the selection page and
 * pick a zip built by Package, then presses Next through the protocol's pages. Downloaded waits
 * for the completion status and then for the device to come back in normal mode with the new
 * version. Packages or files for another device are checked for their message box and for the
 * device keeping its old version.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using FenteVel.Properties;
using Xunit;

namespace FenteVel.Tests
{
    public class TridentConexantTests
    {
        /// <summary>A package for the update mode pid with one headset firmware file.</summary>
        private static string Package(int pid, string version, byte[] firmware)
        {
            // The pid is written as four hex digits, so 0x0A11 gives <usbPid>0x0A11</usbPid>; the
            // one headset file fw.dfu carries the package version, while the DFU bytes passed in
            // may name another pid.
            return TestFiles.Package("tc.zip", "<buildVector version=\"" + version + "\"><targetUsbPids><usbPid>0x" + pid.ToString("X4") +
                "</usbPid></targetUsbPids><files><file name=\"fw.dfu\"><content>firmware</content><target>headset</target><version>" + version +
                "</version></file></files></buildVector>", Tuple.Create("fw.dfu", firmware));
        }

        /// <summary>Selects the device, goes to the package selection page and chooses the package there.</summary>
        private static Wizard Open(string device, string package, string set = "devices.xml")
        {
            var wizard = Wizard.Start(set);
            var combo = wizard.Control<ComboBox>("comboBoxDevices");
            var check = wizard.Control<CheckBox>("checkBoxCheckForLatestFirmware");
            // The combo list fills after start, so selection waits until the device name appears.
            wizard.WaitFor(() => wizard.Ui(() => combo.Items.Cast<object>().Any(o => o.ToString() == device)));
            wizard.Ui(() => { combo.SelectedItem = combo.Items.Cast<object>().First(o => o.ToString() == device); check.Checked = false; });
            wizard.Next();
            wizard.WaitForPage<ConexantTridentBuildVectorSelectionPage>();
            // Browsing starts only after the current version label has any text, which includes
            // Not available for a device in update mode.
            wizard.WaitFor(() => wizard.Text("labelCurrentFirmwareVersionValue") != "");
            wizard.Click("buttonBrowse");
            wizard.ChooseFile(package);
            // The wizard is returned still open; callers own it and dispose it with using.
            return wizard;
        }

        /// <summary>Waits for the end of the download and for the device back in normal mode with the new version.</summary>
        private static void Downloaded<T>(Wizard wizard, string device, string version)
        {
            wizard.WaitForPage<T>();
            wizard.WaitFor(() => wizard.Text("labelStatus") == "Download completed");
            // Completion on the page is not enough: this polls the form's device list until an
            // entry with the normal product name reports the new version.
            wizard.WaitFor(() => wizard.Ui(() => wizard.Form.GetAvailableDevices()).Any(d => d.ProductName == device && d.FirmwareVersion == version));
        }

        [Fact]
        public void TridentUacDeviceIsUpdated()
        {
            using (var wizard = Open("Fenlario UC VOICE 950", Package(0x0A11, "2.1", TestFiles.Dfu(0x0A11, "2.1"))))
            {
                wizard.WaitFor(() => wizard.Text("labelNewFirmwareVersionValue") == "2.1");
                Assert.Equal("1.2.0", wizard.Text("labelCurrentFirmwareVersionValue"));
                wizard.Next();
                wizard.WaitForPage<TridentDriverInstallPage>();
                // The User Account Control box is expected only on Windows major version 6 or
                // later; elsewhere none is answered.
                if (Environment.OSVersion.Version.Major >= 6)
                    Assert.Contains("User Account Control", wizard.Answer());
                wizard.WaitFor(() => wizard.Text("labelStatus") == "Device is ready for firmware update");
                wizard.Next();
                Downloaded<TridentDownloadPage>(wizard, "Fenlario UC VOICE 950", "2.1");
            }
        }

        [Fact]
        public void GnTridentDeviceIsUpdated()
        {
            using (var wizard = Open("Fenlario EVOLVE 40", Package(0x0A21, "2.2", TestFiles.Dfu(0x0A21, "2.2"))))
            {
                wizard.WaitFor(() => wizard.Text("labelNewFirmwareVersionValue") == "2.2");
                wizard.Next();
                wizard.WaitForPage<TridentFwuModePage>();
                // The mode page reports readiness through its bottom status line, compared with
                // the resource text.
                wizard.WaitFor(() => wizard.Text("labelBottomStatusLine") == Resources.done___please_proceed);
                wizard.Next();
                Downloaded<NewTridentDownloadPage>(wizard, "Fenlario EVOLVE 40", "2.2");
            }
        }

        [Fact]
        public void ConexantDeviceIsUpdated()
        {
            using (var wizard = Open("Fenlario UC VOICE 550a duo", Package(0x0349, "1.1", TestFiles.Dfu(0x0349, "1.1"))))
            {
                wizard.WaitFor(() => wizard.Text("labelNewFirmwareVersionValue") == "1.1");
                wizard.Next();
                Downloaded<ConexantDownloadPage>(wizard, "Fenlario UC VOICE 550a duo", "1.1");
            }
        }

        [Fact]
        public void TridentAndConexantDevicesInUpdateModeAreRecovered()
        {
            // Both devices start in update mode; the first is given in decimal numbers, and the
            // package and DFU file below use the same 13654 and 1869.
            string set = "<deviceSet>" +
                "<device name='Fenlario REC' vendorId='1869' usbProductId='0x3555' protocol='TRIDENT_UAC' updatePid='13654' firmwareVersion='1.0' firmwareComponents='headset' startsInUpdateMode='true'/>" +
                "<device name='Fenlario UC VOICE 550a duo' vendorId='0x0B0E' usbProductId='0x0349' protocol='CONEXANT' updatePid='0x0349' firmwareVersion='1.0' firmwareComponents='headset' startsInUpdateMode='true'/>" +
                "</deviceSet>";
            // The update-mode device is listed under the recovery name and shows no current
            // version, yet Downloaded expects it back under its own name.
            using (var wizard = Open("Fenlario device in recovery mode", Package(13654, "2.0", TestFiles.Dfu(13654, "2.0", 1869)), set))
            {
                Assert.Equal("Not available", wizard.Text("labelCurrentFirmwareVersionValue"));
                wizard.WaitFor(() => wizard.Text("labelNewFirmwareVersionValue") == "2.0");
                wizard.Next();
                Downloaded<TridentDownloadPage>(wizard, "Fenlario REC", "2.0");
            }
            using (var wizard = Open("Fenlario UC VOICE 550a duo", Package(0x0349, "2.0", TestFiles.Dfu(0x0349, "2.0")), set))
            {
                wizard.WaitFor(() => wizard.Text("labelNewFirmwareVersionValue") == "2.0");
                wizard.Next();
                Downloaded<ConexantDownloadPage>(wizard, "Fenlario UC VOICE 550a duo", "2.0");
            }
        }

        [Fact]
        public void PackageOrFileForAnotherDeviceIsRefused()
        {
            using (var wizard = Open("Fenlario UC VOICE 550a duo", Package(0x0A11, "2.1", TestFiles.Dfu(0x0A11, "2.1"))))
            {
                // The package targets another pid, so choosing it brings a mismatch message and
                // leaves Next disabled.
                Assert.Contains("does not match", wizard.Answer());
                Assert.False(wizard.Button("buttonNext").Enabled);

                // A package for this device whose firmware file is for another device
                wizard.Click("buttonBrowse");
                // This package targets the device's pid but its DFU suffix names 0x0A11, so it
                // passes selection and fails only during the download.
                wizard.ChooseFile(Package(0x0349, "2.1", TestFiles.Dfu(0x0A11, "2.1")));
                wizard.WaitFor(() => wizard.Text("labelNewFirmwareVersionValue") == "2.1");
                wizard.Next();
                wizard.WaitForPage<ConexantDownloadPage>();
                Assert.Contains("Download failed", wizard.Answer());
                // After the failed download the device still reports its old version.
                Assert.Equal("1.0.5", wizard.Ui(() => wizard.Form.GetAvailableDevices()).Single(d => d.ProductName == "Fenlario UC VOICE 550a duo").FirmwareVersion);
            }
        }
    }
}
