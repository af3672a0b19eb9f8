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
            string files = string.Concat(parts.Select((p, i) =>
            {
                string[] c = p.Split('/');
                bool keys = c[0] == "ps_keys";
                return string.Format("<file name='f{0}.bin'><content>{1}</content><target>{2}</target>{3}<version>{4}</version></file>", i,
                    keys ? "ps_keys" : "firmware", keys ? c[1] : c[0], !keys && c.Length > 1 ? "<subtarget>" + c[1] + "</subtarget>" : "", version);
            }));
            return TestFiles.Package(name, string.Format("<buildVector version='{0}'><targetUsbPids><usbPid>0x{1:X4}</usbPid></targetUsbPids><files>{2}</files></buildVector>", version, pid, files),
                parts.Select((p, i) => Tuple.Create("f" + i + ".bin", new byte[] { 1, 2, 3 })).ToArray());
        }

        /// <summary>Starts the wizard, picks the device by name and goes to the next page.</summary>
        private static Wizard Choose(string device, string deviceSet = "devices.xml", bool skipVersionCheck = false)
        {
            var wizard = Wizard.Start(deviceSet, skipVersionCheck);
            var combo = wizard.Control<ComboBox>("comboBoxDevices");
            var check = wizard.Control<CheckBox>("checkBoxCheckForLatestFirmware");
            wizard.WaitFor(() => wizard.Ui(() => combo.Items.Cast<object>().Any(o => o.ToString() == device)));
            wizard.Ui(() => { combo.SelectedItem = combo.Items.Cast<object>().First(o => o.ToString() == device); check.Checked = false; });
            wizard.Next();
            wizard.WaitFor(() => wizard.PageIndex == 1);
            return wizard;
        }

        private static string Version(Wizard wizard, string device)
        {
            return wizard.Ui(() => wizard.Form.GetAvailableDevices().Where(d => d.ProductName == device).Select(d => d.FirmwareVersion).FirstOrDefault());
        }

        [Theory]
        [InlineData("Fenlario PRO 9450", 0x1020, "base/dect")]
        [InlineData("Fenlario MOTION OFFICE", 0x1060, "base/bluecore")]
        public void RecoveryReloadsTheStoredPackageAndUpdatesEveryPart(string device, int pid, string part)
        {
            var doc = new XmlDocument();
            doc.Load(Path.Combine(TestFiles.OutputDir, "devices.xml"));
            foreach (XmlElement d in doc.SelectNodes("//device").Cast<XmlElement>().ToList())
            {
                if (d.GetAttribute("name") == device)
                    d.SetAttribute("startsInUpdateMode", "true");
                else
                    d.ParentNode.RemoveChild(d);
            }
            Settings.Default.RecoveryFirmwareFilename = Package("recover.zip", pid, "3.0.0", part);
            Settings.Default.RecoveryProductId = pid;
            using (var wizard = Choose(device, doc.OuterXml))
            {
                wizard.WaitForPage<RecoveryBuildVectorSelectionPage>();
                wizard.WaitFor(() => wizard.Text("textBoxFirmwareFile") == Settings.Default.RecoveryFirmwareFilename);
                wizard.Next();
                wizard.WaitForPage<GenericDownloadPage>();
                wizard.WaitFor(() => wizard.Text("labelStatus") == "Firmware update completed");
                Assert.Equal("3.0.0", Version(wizard, device));
            }
        }
    }
}
