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
        /// The ship set with only the GO 6470; the package is newer for the headset and the display
        /// processor, the same for the base Bluetooth and the graphics.
        /// </summary>
        private static string GoSet(string systemPermission = "0")
        {
            var doc = new XmlDocument();
            doc.Load(Path.Combine(TestFiles.OutputDir, "devices.xml"));
            foreach (XmlNode device in doc.SelectNodes("//device[@name!='Fenlario GO 6470']"))
                device.ParentNode.RemoveChild(device);
            doc.SelectSingleNode("//parameter[@name='SYSTEM_FIRMWARE_UPDATE_PERMISSION']").Attributes["value"].Value = systemPermission;
            return doc.OuterXml;
        }

        private static string Package()
        {
            Func<string, string, string, string, string> file = (name, content, target, version) =>
                "<file name='" + name + "'><content>" + content + "</content><target>" + target.Split('/')[0] + "</target>" +
                (target.Contains("/") ? "<subtarget>" + target.Split('/')[1] + "</subtarget>" : "") + "<version>" + version + "</version></file>";
            return TestFiles.Package("go.zip", "<buildVector version='2.0'><targetUsbPids><usbPid>0x1001</usbPid></targetUsbPids><files>" +
                file("hs.dfu", "firmware", "headset", "1.5.0") + file("arm.dfu", "firmware", "base/arm", "1.6.0") +
                file("bc.dfu", "firmware", "base/bluecore", "1.6.0") + file("gfx.dfu", "graphics", "base", "1.1") + "</files></buildVector>",
                Tuple.Create("hs.dfu", TestFiles.Dfu(0x1000, "1.50")), Tuple.Create("arm.dfu", TestFiles.Dfu(0x1002, "1.60")),
                Tuple.Create("bc.dfu", TestFiles.Dfu(0x1001, "1.60")), Tuple.Create("gfx.dfu", TestFiles.Dfu(0x1002, "1.1")));
        }

        private static Wizard ChoosePackage(string set)
        {
            var wizard = Wizard.Start(set);
            wizard.Ui(() => wizard.Control<CheckBox>("checkBoxCheckForLatestFirmware").Checked = false);
            wizard.Next();
            wizard.WaitForPage<BuildVectorSelectionPage>();
            wizard.WaitFor(() => wizard.Text("labelExistingVersion").Trim() != "");
            wizard.Click("buttonBrowse");
            wizard.ChooseFile(Package());
            wizard.WaitFor(() => wizard.Text("textBoxFirmwareFile") != "");
            wizard.Next();
            return wizard;
        }

        [Fact]
        public void UpdateSwitchesDownloadsAndReportsOnlyTheNewerComponents()
        {
            using (var wizard = ChoosePackage(GoSet()))
            {
                wizard.WaitForPage<ApacheDfuModePage>();
                wizard.WaitFor(() => wizard.Text("labelBottomStatusLine") == "Click Next to continue...", 30000);
                Assert.Contains("ready", wizard.Text("labelStatusHeadset"));
                Assert.Contains("ready", wizard.Text("labelStatusStm"));
                Assert.Equal("", wizard.Text("labelStatusBlueCore"));
                wizard.Next();
                wizard.Answer();
                wizard.WaitForPage<ApacheDownloadPage>();
                wizard.WaitFor(() => wizard.Text("labelStatus") == "System update completed", 30000);

                Device go = wizard.Form.GetAvailableDevices().Single();
                Assert.Equal("1.5.0", go.GetStringParameter("DOCKED_HEADSET_FIRMWARE_VERSION"));
                Assert.Equal("1.6.0", go.GetStringParameter("CHILD_ADDRESS_2_FIRMWARE_VERSION"));
                Assert.Equal("1.6.0", go.FirmwareVersion);
                Assert.Equal("1.1", go.GetStringParameter("GRAPHICS_VERSION"));
            }
        }

        [Fact]
        public void RefusedSystemPermissionStopsOnTheSelectionPage()
        {
            using (var wizard = ChoosePackage(GoSet("1")))
            {
                Assert.Contains("refused by the system", wizard.Answer());
                Assert.IsType<BuildVectorSelectionPage>(wizard.Page);
            }
        }
    }
}
