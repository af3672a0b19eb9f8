/*
 * Drives the firmware update wizard through the CSR and ST DFU paths against the simulated USB
 * bus. Each test starts a Wizard, picks a device through Choose, feeds files through Browse, and
 * checks the message texts returned by Answer against the program's resources. The helpers hold
 * the steps the tests share: confirming once the mode page reports the device ready, answering the
 * CSR download page's unplug request, and polling the device list until the new firmware version
 * shows.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using FenteVel.Properties;
using GNDeviceManager;
using Xunit;

namespace FenteVel.Tests
{
    /// <summary>
    /// CSR DFU and ST DFU: update from a .dfu file, and recovery of a device in firmware update mode.
    /// </summary>
    public class DfuTests
    {
        private static void Choose(Wizard wizard, string name)
        {
            var combo = wizard.Control<ComboBox>("comboBoxDevices");
            var check = wizard.Control<CheckBox>("checkBoxCheckForLatestFirmware");
            // The combo box may not list the device yet when the page is shown, so this polls on
            // the UI thread until an item with exactly this text exists before selecting it.
            wizard.WaitFor(() => wizard.Ui(() => combo.Items.Cast<object>().Any(o => o.ToString() == name)));
            // Selecting the device and clearing the latest-firmware check happen in one UI call,
            // so both are set before Next moves on.
            wizard.Ui(() => { combo.SelectedItem = combo.Items.Cast<object>().First(o => o.ToString() == name); check.Checked = false; });
            wizard.Next();
        }

        private static void Browse(Wizard wizard, string file)
        {
            wizard.Click("buttonBrowse");
            wizard.ChooseFile(file);
        }

        /// <summary>Waits on the mode page until the device is ready, then confirms the download.</summary>
        private static void ConfirmWhenReady<TModePage>(Wizard wizard)
        {
            wizard.WaitForPage<TModePage>();
            // Next is pressed only once the bottom status line shows the ready text, and it must
            // then bring up the DFU confirmation.
            wizard.WaitFor(() => wizard.Text("labelBottomStatusLine") == Resources.done___please_proceed);
            wizard.Next();
            // The resource marks line breaks with '|', and the shown message has them as '\n'.
            Assert.Equal(Resources.ConfirmDfu.Replace('|', '\n'), wizard.Answer());
        }

        private static void WaitForVersion(Wizard wizard, string name, string version)
        {
            // Polls the program's device list, not the UI, until a device of this name reports the
            // expected firmware version.
            wizard.WaitFor(() => wizard.Form.GetAvailableDevices().Any(d => d.ProductName == name && d.FirmwareVersion == version));
        }

        /// <summary>CsrDfuDownloadPage asks for the device to be unplugged after it set the serial number.</summary>
        private static void UnplugWhenAsked(Wizard wizard, int pid)
        {
            // The message box is found by its type name. The device is unplugged while the box is
            // still open, and the box is answered only after that; its text must mention
            // unplugging.
            wizard.WaitForForm(f => f.GetType().Name == "MessageBoxForm");
            SimulatedUsb.Unplug(0x0B0E, pid);
            Assert.Contains("unplug", wizard.Answer());
            Assert.Equal(Resources.FirmwareUpdateCompleted, wizard.Text("labelStatus"));
        }

        [Fact]
        public void CsrUpdateRefusesOtherFilesAndBringsTheDeviceBackWithTheNewVersion()
        {
            using (var wizard = Wizard.Start())
            {
                // Takes the device with pid 0x090D, the one the recovery test uses for LINK 220,
                // off the bus for this test.
                SimulatedUsb.Unplug(0x0B0E, 0x090D);
                Choose(wizard, "Fenlario LINK 280");
                wizard.WaitForPage<DfuFileSelectionPage>();
                wizard.WaitFor(() => wizard.Text("labelCurrentFirmwareVersionValue") == "1.10");
                // A file of 64 zero bytes with a .dfu name must be refused as an invalid DFU file.
                Browse(wizard, TestFiles.Write("text.dfu", new byte[64]));
                Assert.Equal(Resources.InvalidDfuFile, wizard.Answer());
                // A valid DFU file for pid 0x0910 is refused as incompatible. The accepted file
                // below carries 0x090F, and 0x0910 is the pid the device comes back with after the
                // update.
                Browse(wizard, TestFiles.DfuFile("normalpid.dfu", 0x0910, "2.13"));
                Assert.Equal(Resources.IncompatibleDfuFile, wizard.Answer());
                Browse(wizard, TestFiles.DfuFile("link280.dfu", 0x090F, "2.13"));
                wizard.WaitFor(() => wizard.Text("labelNewFirmwareVersionValue") == "2.13");
                wizard.Next();

                ConfirmWhenReady<DfuModePage>(wizard);
                wizard.WaitForPage<CsrDfuDownloadPage>();
                // The device is unplugged under the file's pid 0x090F and plugged back in under
                // 0x0910 so that it shows up in normal mode with the new version.
                UnplugWhenAsked(wizard, 0x090F);
                SimulatedUsb.PlugIn(0x0B0E, 0x0910);
                WaitForVersion(wizard, "Fenlario LINK 280", "2.13");
            }
        }

        [Fact]
        public void CsrRecoveryOffersTheSavedFileTakesAZipAndClearsTheSavedFileOnSuccess()
        {
            string saved = TestFiles.DfuFile("link220.dfu", 0x090D, "1.50");
            // With a saved recovery file and pid, the recovery page offers that file, which the
            // test then replaces with a zip.
            Settings.Default.RecoveryFirmwareFilename = saved;
            Settings.Default.RecoveryProductId = 0x090D;
            string zip = TestFiles.Package("link220.zip", "<buildVector/>", Tuple.Create("link220.dfu", TestFiles.Dfu(0x090D, "2.20")));
            using (var wizard = Wizard.Start())
            {
                Choose(wizard, "Fenlario LINK 220");
                wizard.WaitForPage<RecoveryDfuFilePage>();
                wizard.WaitFor(() => wizard.Text("textBoxDfuFile") == saved);
                Browse(wizard, zip);
                wizard.WaitFor(() => wizard.Text("textBoxDfuFile") == zip);
                wizard.Next();
                Assert.Equal(Resources.ConfirmDfu.Replace('|', '\n'), wizard.Answer());

                wizard.WaitForPage<CsrDfuDownloadPage>();
                // Once the download starts, the saved recovery filename is switched from the zip
                // to a path under the build vector temp folder, while the pid stays 0x090D.
                wizard.WaitFor(() => Settings.Default.RecoveryFirmwareFilename.StartsWith(wizard.Form.BuildVectorTempFolder));
                Assert.Equal(0x090D, Settings.Default.RecoveryProductId);
                UnplugWhenAsked(wizard, 0x090D);
                // A successful recovery clears the saved filename to the empty string.
                Assert.Equal("", Settings.Default.RecoveryFirmwareFilename);
                SimulatedUsb.PlugIn(0x0B0E, 0x090D);
                WaitForVersion(wizard, "Fenlario LINK 220", "2.20");
            }
        }

        [Fact]
        public void FileSelectionGoesOnByItselfWithADownloadedFile()
        {
            using (var wizard = Wizard.Start())
            {
                Choose(wizard, "Fenlario LINK 280");
                wizard.WaitForPage<DfuFileSelectionPage>();
                wizard.WaitFor(() => wizard.Text("labelCurrentFirmwareVersionValue") == "1.10");
                // The page is kept so that OnVisible can be called again on this same page.
                var page = wizard.Page;
                // As CheckForUpdatesPage leaves it after downloading the file.
                wizard.Ui(() =>
                {
                    wizard.Form.DfuFilename = TestFiles.DfuFile("downloaded.dfu", 0x090F, "2.13");
                    wizard.Form.SkipFileSelectionPage = true;
                    // Calling OnVisible again with a file already set and the skip flag on must
                    // move the wizard to the DFU mode page without Next.
                    page.OnVisible();
                });
                wizard.WaitForPage<DfuModePage>();
            }
        }

        private static void StUpdate(Wizard wizard, string file)
        {
            Choose(wizard, "Fenlario LINK 30/32");
            wizard.WaitForPage<DfuFileSelectionPage>();
            wizard.WaitFor(() => wizard.Text("labelCurrentFirmwareVersionValue") == "2.5");
            Browse(wizard, file);
            wizard.WaitFor(() => wizard.Text("textBoxDfuFile") == file);
            wizard.Next();
            ConfirmWhenReady<StDfuModePage>(wizard);
            wizard.WaitForPage<StDfuDownloadPage>();
        }

        [Fact]
        public void StUpdateBringsTheDeviceBackWithTheNewVersion()
        {
            using (var wizard = Wizard.Start())
            {
                StUpdate(wizard, TestFiles.DfuFile("link30.dfu", 0x0926, "2.60"));
                wizard.WaitFor(() => wizard.Text("labelStatus") == Resources.FirmwareUpdateCompleted);
                WaitForVersion(wizard, "Fenlario LINK 30/32", "2.60");
            }
        }

        [Fact]
        public void StUpdateWithAFileForAnotherPidFailsAndAllowsCancel()
        {
            using (var wizard = Wizard.Start())
            {
                // The file is for pid 0x0851, the LINK 850 used below, not for the LINK 30/32, so
                // the start of the download must be reported as failed.
                StUpdate(wizard, TestFiles.DfuFile("link850.dfu", 0x0851, "1.20"));
                Assert.StartsWith(Resources.FirmwareUpdateStartFailed, wizard.Answer());
                // After the failure, the page must still accept Cancel.
                Assert.True(wizard.Ui(() => wizard.Page.OnCancel()));
            }
        }

        [Fact]
        public void StRecoveryBringsTheDeviceBackInNormalMode()
        {
            // With no saved pid there is no file to offer, so Next stays disabled until a file is
            // chosen.
            Settings.Default.RecoveryProductId = 0;
            using (var wizard = Wizard.Start())
            {
                Choose(wizard, "Fenlario LINK 850");
                wizard.WaitForPage<RecoveryDfuFilePage>();
                wizard.WaitFor(() => !wizard.Ui(() => wizard.Button("buttonNext").Enabled));
                string file = TestFiles.DfuFile("link850.dfu", 0x0851, "1.20");
                Browse(wizard, file);
                wizard.WaitFor(() => wizard.Text("textBoxDfuFile") == file);
                wizard.Next();
                Assert.Equal(Resources.ConfirmDfu.Replace('|', '\n'), wizard.Answer());
                wizard.WaitForPage<StDfuDownloadPage>();
                wizard.WaitFor(() => wizard.Text("labelStatus") == Resources.FirmwareUpdateCompleted);
                WaitForVersion(wizard, "Fenlario LINK 850", "1.20");
            }
        }
    }
}
