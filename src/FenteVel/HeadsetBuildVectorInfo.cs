/*
 * Unpacks a firmware ZIP archive into a fresh directory, reads the info.xml build vector from it,
 * and fills a HeadsetBuildVectorInfo with the firmware version, a readable pack and fix summary,
 * the minimum updater version and one entry per language per listed firmware file. The static
 * extraction method first clears the object it is given, so values from an earlier call never
 * linger. On a rejected archive it shows a message box and returns false, which can leave the
 * object partly filled. An archive is accepted only if one of its target USB product ids equals
 * the given firmware-mode id and every listed file resolves inside the unpack directory and
 * exists.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Windows.Forms;

namespace FenteVel {

    public class HeadsetBuildVectorInfo {

        public HeadsetBuildVectorInfo() {
            FirmwareFiles = new List<FirmwareInfo>();
        }

        /// <summary>
        /// Equality and the hash code use only LanguageCode, so two entries for the same language
        /// but different files compare equal; ToString yields the language name for display in list
        /// controls.
        /// </summary>
        public class FirmwareInfo {
            public int LanguageCode { get; set; }
            public string LanguageName { get; set; }
            public string FirmwareFilename { get; set; }

            public override int GetHashCode() {
                return LanguageCode;
            }

            public override bool Equals(Object obj) {
                return obj != null && GetType() == obj.GetType() && ((FirmwareInfo)obj).LanguageCode == LanguageCode;
            }

            public override string ToString() {
                return LanguageName;
            }
        }

        public Version FirmwareVersion { get; set; }
        public string ExtendedVersionInfo { get; set; }
        public Version MinFirmwareUpdaterVersion { get; set; }
        public List<FirmwareInfo> FirmwareFiles { get; set; }

        /// <summary>
        /// Any existing content of unpackDir is deleted before extraction, and the method returns
        /// true only after every check below passes.
        /// </summary>
        public static bool ExtractHeadsetBuildVectorInfo(HeadsetBuildVectorInfo bvInfo, string zipFile, string unpackDir, int firmwareModeUsbProductId) {
            bool foundMatchingProductId = false;

            bvInfo.FirmwareFiles.Clear();
            bvInfo.FirmwareVersion = null;
            bvInfo.ExtendedVersionInfo = null;
            bvInfo.MinFirmwareUpdaterVersion = null;

            // Delete extraction directory if it exists
            if (System.IO.Directory.Exists(unpackDir)) {
                GNLibrary.FileUtilities.DeleteFolder(unpackDir);
            }
            // Recreate extraction directory
            System.IO.Directory.CreateDirectory(unpackDir);
            // Deletion, directory creation and extraction run outside the try block below, so
            // exceptions they throw reach the caller rather than a message box.
            ZipExtractor.ExtractZip(zipFile, unpackDir);

            String infoXmlFile = System.IO.Path.Combine(unpackDir, "info.xml");
            if (!System.IO.File.Exists(infoXmlFile)) {
                MessageBox.Show("Invalid firmware file.\nError: info.xml not found", Properties.Resources.AppMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            try {
                XmlDocument xmlApp = new XmlDocument();
                xmlApp.Load(infoXmlFile);
                XmlElement root = xmlApp.DocumentElement;
                if (!root.Name.Equals("buildVector")) {
                    MessageBox.Show("Invalid firmware file.\n<buildVector> root element in info.xml not found", Properties.Resources.AppMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                XmlAttributeCollection attrColl = root.Attributes;
                XmlNode nodeAttr = attrColl.GetNamedItem("version");
                if (nodeAttr == null) {
                    MessageBox.Show("Invalid firmware file.\nMissing attribute: \"version\" in info.xml", Properties.Resources.AppMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                // Extract printable and parsable version from string like "48.16.6.22" or "48.16.6"
                bvInfo.FirmwareVersion = new Version(nodeAttr.Value);
                // The summary starts empty and each nonzero attribute is appended in order; for
                // example valuePack "2", servicePack "0" and quickFix "3" give "Value Pack 2,
                // Quick Fix 3", while missing or "0" attributes are left out.
                bvInfo.ExtendedVersionInfo = "";
                nodeAttr = attrColl.GetNamedItem("valuePack");
                if (nodeAttr != null && !nodeAttr.Value.Equals("0")) {
                    bvInfo.ExtendedVersionInfo = String.Format("Value Pack {0}", nodeAttr.Value);
                }
                nodeAttr = attrColl.GetNamedItem("servicePack");
                if (nodeAttr != null && !nodeAttr.Value.Equals("0")) {
                    if (bvInfo.ExtendedVersionInfo.Length > 0) {
                        bvInfo.ExtendedVersionInfo += String.Format(", Service Pack {0}", nodeAttr.Value);
                    } else {
                        bvInfo.ExtendedVersionInfo = String.Format("Service Pack {0}", nodeAttr.Value);
                    }
                }
                nodeAttr = attrColl.GetNamedItem("quickFix");
                if (nodeAttr != null && !nodeAttr.Value.Equals("0")) {
                    if (bvInfo.ExtendedVersionInfo.Length > 0) {
                        bvInfo.ExtendedVersionInfo += String.Format(", Quick Fix {0}", nodeAttr.Value);
                    } else {
                        bvInfo.ExtendedVersionInfo = String.Format("Quick Fix {0}", nodeAttr.Value);
                    }
                }

                // Check if target PIDs conform to current product id
                XmlNodeList targetUsbPidList = xmlApp.SelectNodes("/buildVector/targetUsbPids/usbPid");
                // If the targetUsbPids list is missing or empty, foundMatchingProductId stays
                // false and the archive is rejected as not matching the device.
                foreach (XmlNode targetUsbPidNode in targetUsbPidList) {
                    int targetUsbPid= 0;
                    // The first two characters, such as a "0x" prefix, are dropped before hex
                    // parsing, so "0x1A2B" parses as 0x1A2B; an entry that fails to parse, or is
                    // shorter than that prefix, is skipped rather than rejected.
                    String targetUsbPidStr = targetUsbPidNode.InnerText.Length < 2 ? "" : targetUsbPidNode.InnerText.Substring(2);
                    if (Int32.TryParse(targetUsbPidStr, System.Globalization.NumberStyles.HexNumber, null, out targetUsbPid) && targetUsbPid == firmwareModeUsbProductId) {
                        foundMatchingProductId = true;
                        break;
                    }
                }
                if (!foundMatchingProductId) {
                    MessageBox.Show("This firmware file does not match your device.", Properties.Resources.AppMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // Find supported application version
                XmlNodeList minFirmwareUpdaterAppVersion = xmlApp.SelectNodes("/buildVector/minFirmwareUpdaterAppVersion");
                // Only exactly one node is read; zero or several leave MinFirmwareUpdaterVersion
                // null, and a malformed version string throws into the catch below.
                if (minFirmwareUpdaterAppVersion.Count == 1) {
                    bvInfo.MinFirmwareUpdaterVersion = new Version(minFirmwareUpdaterAppVersion[0].InnerText);
                }
                
                // Find included DFU files
                XmlNodeList fileNodeList = xmlApp.SelectNodes("/buildVector/files/file");
                foreach (XmlNode fileNode in fileNodeList) {
                    XmlNodeList fileChildNodes = fileNode.ChildNodes;
                    // A file node without a name attribute makes the Value access throw, which the
                    // catch reports as an XML exception.
                    String dfuFilename = System.IO.Path.Combine(unpackDir, fileNode.Attributes["name"].Value);

                    // A name such as "../x.dfu" that resolves outside unpackDir is reported the
                    // same way as a file missing from the archive.
                    if (!IsInsideFolder(dfuFilename, unpackDir) || !System.IO.File.Exists(dfuFilename)) {
                        MessageBox.Show(String.Format("File '{0}' not found in ZIP archive.", dfuFilename), Properties.Resources.AppMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                    // Extract "language" nodes
                    foreach (XmlNode node in fileChildNodes) {
                        switch (node.Name) {
                            case "content":
                            case "target":
                                // Ignore node
                                break;
                            case "language":
                                // Unlike the product id parsing, a bad language id is not skipped:
                                // an id shorter than two characters or with invalid hex throws and
                                // rejects the whole archive; for example "0x0409" parses to 0x409,
                                // which is 1033.
                                String langHex = node.Attributes["id"].Value.Substring(2);
                                int langId = Int32.Parse(langHex, System.Globalization.NumberStyles.HexNumber);
                                String langStr = node.InnerText;
                                // Each language child adds its own entry, so a file naming several
                                // languages appears several times with the same filename; child
                                // nodes with other names match no case and are ignored.
                                bvInfo.FirmwareFiles.Add(new FirmwareInfo() { LanguageCode = langId, LanguageName = langStr, FirmwareFilename = dfuFilename });
                                break;
                        }
                    }                    
                }
            } catch (Exception ex) {
                MessageBox.Show("XML exception: " + ex.Message, Properties.Resources.AppMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        private static bool IsInsideFolder(string path, string folder) {
            string fullFolder = System.IO.Path.GetFullPath(folder).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            string fullPath = System.IO.Path.GetFullPath(path);
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }
    }
}
