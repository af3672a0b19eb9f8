/*
 * Unpacks a firmware ZIP archive into a working folder, reads its info.xml build vector and fills
 * a BuildVectorInfo with what it finds. The code first clears the new-file fields and recreates
 * the folder. Then it checks the root element and version attributes, and requires that one listed
 * USB product id equals the device's id. After that it reads the regions with their languages, and
 * finally maps each file entry to a component slot by content, target and subtarget. Every failure
 * is shown to the user in a message box and returns false; the caller must check the result before
 * using the filled fields.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Globalization;
using System.Xml;
using GNLibrary;

namespace FenteVel {

    /// <summary>
    /// Stateless helper; all results go into the BuildVectorInfo passed in.
    /// </summary>
    internal static class BuildVectorUtil {
    
        /// <summary>
        /// Utility function to unzip a ZIP archive and process the info.xml contained within.
        /// </summary>
        /// <returns>
        /// True if processing succeeded, otherwise false
        /// </returns>
        public static bool ExtractBuildVectorInfo(BuildVectorInfo bvInfo, 
                                                  string zipFile, 
                                                  string unpackDir, 
                                                  int firmwareModeUsbProductId)
        {
            // Stays false unless some targetUsbPids entry equals firmwareModeUsbProductId;
            // extraction stops if none does.
            bool deviceMatches = false;
            
            // A reused bvInfo is reset first. Only the archive-derived fields are cleared; current
            // versions, update flags, DFU fields and ExtendedVersionInfo are left until set again
            // below.
            bvInfo.Regions.Clear();
            bvInfo.LanguageSpecificFirmwareFiles.Clear();

            bvInfo.MainVersion = null;
            bvInfo.MinFirmwareUpdaterVersion = null;
            bvInfo.NewRegionCode = 0;
            bvInfo.NewHeadsetLanguageCode = 0;
            bvInfo.BaseProcessorFirmwareFilename = null;
            bvInfo.BaseProcessorExtFlashFirmwareFilename = null;
            bvInfo.NewBaseProcessorFirmwareVersion = null;
            bvInfo.BluetoothFirmwareFilename = null;
            bvInfo.NewBluetoothProcessorFirmwareVersion = null;
            bvInfo.UsbControllerFirmwareFilename = null;
            bvInfo.MmiProcessorFirmwareFilename = null;
            bvInfo.NewMmiProcessorFirmwareVersion = null;
            bvInfo.NewUsbControllerFirmwareVersion = null;
            bvInfo.HeadsetFirmwareFilename = null;
            bvInfo.NewHeadsetFirmwareVersion = null;
            bvInfo.GraphicsFilename = null;
            bvInfo.NewGraphicsVersion = null;
            bvInfo.LanguagePackFilename = null;
            bvInfo.NewLanguagePackVersion = null;
            bvInfo.DongleFirmwareFilename = null;
            bvInfo.NewDongleFirmwareVersion = null;
            bvInfo.Headset2ndProcessorFilename = null;
            bvInfo.HeadsetPsKeysFilename = null;
            bvInfo.BasePsKeysFilename = null;
            
            // Deleting the previous unpack folder keeps stale files from passing the File.Exists
            // checks below. Exceptions from these folder and unzip steps are outside the try block
            // and reach the caller.
            if (Directory.Exists(unpackDir) == true) {
                FileUtilities.DeleteFolder(unpackDir);
            }
            Directory.CreateDirectory(unpackDir);

            ZipExtractor.ExtractZip(zipFile, unpackDir);

            string buildVector = Path.Combine(unpackDir, "info.xml");
            // A missing info.xml fails before any XML is read, leaving MainVersion null.
            if (File.Exists(buildVector) == false) {
                MessageBox.Show("Invalid firmware file.\nError: info.xml not found", FenteVel.Properties.Resources.AppMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // Any exception inside this block, such as a malformed version, a missing attribute, a
            // short id string or a duplicate language key, ends in the "XML exception" message and
            // a false result.
            try {
                XmlDocument doc = new XmlDocument();

                doc.Load(buildVector);

                XmlElement root = doc.DocumentElement;
                if (root.Name.Equals("buildVector") == false) {
                    MessageBox.Show("Invalid firmware file.\n<buildVector> root element in info.xml not found", FenteVel.Properties.Resources.AppMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                XmlAttributeCollection rootAttrs = root.Attributes;
                // Missing version attribute is a hard failure; the optional pack attributes below
                // are not.
                XmlNode attr = rootAttrs.GetNamedItem("version");
                if (attr == null) {
                    MessageBox.Show("Invalid firmware file.\nMissing attribute: \"version\" in info.xml", FenteVel.Properties.Resources.AppMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                bvInfo.MainVersion = new Version(attr.Value);
                // Cleared here so that the pack text starts empty for each call.
                bvInfo.ExtendedVersionInfo = "";

                attr = rootAttrs.GetNamedItem("valuePack");
                // A value of "0" means the pack is absent, so it is left out of the text.
                if (attr != null && attr.Value.Equals("0") == false) {
                    bvInfo.ExtendedVersionInfo = String.Format("Value Pack {0}", attr.Value);
                }
                attr = rootAttrs.GetNamedItem("servicePack");
                // A comma is added only when earlier text exists; for example servicePack 3 alone
                // gives "Service Pack 3".
                if (attr != null && attr.Value.Equals("0") == false) {
                    if (bvInfo.ExtendedVersionInfo.Length > 0) {
                        bvInfo.ExtendedVersionInfo += String.Format(", Service Pack {0}", attr.Value);
                    }
                    else {
                        bvInfo.ExtendedVersionInfo = String.Format("Service Pack {0}", attr.Value);
                    }
                }

                attr = rootAttrs.GetNamedItem("quickFix");
                if (attr != null && attr.Value.Equals("0") == false) {
                    if (bvInfo.ExtendedVersionInfo.Length > 0) {
                        bvInfo.ExtendedVersionInfo += String.Format(", Quick Fix {0}", attr.Value);
                    }
                    else {
                        bvInfo.ExtendedVersionInfo = String.Format("Quick Fix {0}", attr.Value);
                    }

                }

                /* Check whether device is listed as target */
                XmlNodeList nodes = doc.SelectNodes("/buildVector/targetUsbPids/usbPid");

                // Target check comes before any file parsing, so a mismatched archive records no
                // regions or files.
                foreach (XmlNode node in nodes) {
                    int val = 0;
                    // Drops a two-character prefix before hex parsing, for example "0x1234" gives
                    // 0x1234 = 4660.
                    string valString = node.InnerText.Length < 2 ? "" : node.InnerText.Substring(2);

                    // Entries that fail to parse or are too short are skipped rather than
                    // rejected; one matching entry is enough.
                    if (Int32.TryParse(valString, NumberStyles.HexNumber, null, out val) && (val == firmwareModeUsbProductId)) {
                        deviceMatches = true;
                        break;
                    }
                }
                if (deviceMatches == false) {
                    MessageBox.Show("This firmware file does not match your device.", FenteVel.Properties.Resources.AppMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }

                // Zero or several elements leave MinFirmwareUpdaterVersion null.
                nodes = doc.SelectNodes("/buildVector/minFirmwareUpdaterAppVersion");
                if (nodes.Count == 1) {
                    bvInfo.MinFirmwareUpdaterVersion = new Version(nodes[0].InnerText);
                }

                // Regions may sit under a regions wrapper or directly under the root; the direct
                // form is read only when the wrapper yields nothing.
                nodes = doc.SelectNodes("/buildVector/regions/region");
                if (nodes.Count == 0) {
                    nodes = doc.SelectNodes("/buildVector/region");
                }
                foreach (XmlNode region in nodes) {
                    BuildVectorInfo.Region regionStruct = new BuildVectorInfo.Region();
                    regionStruct.languages = new List<NameIdPair>();
                    // Region ids are decimal, unlike the hex language ids; a missing or
                    // non-numeric id throws and fails extraction.
                    regionStruct.regionCode = Int32.Parse(region.Attributes["id"].Value);
                    regionStruct.regionName = region.Attributes["name"].Value;
                    // The descendant axis finds language elements at any depth below the region.
                    XmlNodeList languages = region.SelectNodes("descendant::language");

                    foreach (XmlNode language in languages) {
                        // Language elements without an id attribute are skipped.
                        if (language.Attributes["id"] != null) {
                            int val = 0;
                            // The first two characters are dropped before hex parsing, as with the
                            // USB ids; an id shorter than two characters throws and fails
                            // extraction.
                            string valString = language.Attributes["id"].Value.Substring(2);
                            Int32.TryParse(valString, NumberStyles.HexNumber, null, out val);
                            // Zero covers both an unparsable id and a literal zero; either way the
                            // element text becomes the display name.
                            if (val != 0) {
                                regionStruct.languages.Add(new NameIdPair(val, Converter.GetLanguageName(val)));
                            }
                            else {
                                regionStruct.languages.Add(new NameIdPair(0, language.InnerText));
                            }
                        }
                    }

                    bvInfo.Regions.Add(regionStruct);
                }

                nodes = doc.SelectNodes("/buildVector/files/file");
                foreach (XmlNode fileNode in nodes) {
                    XmlNodeList childNodes = fileNode.ChildNodes;
                    String contentStr = null;
                    String targetStr = null;
                    String subtargetStr = null;
                    String versionStr = null;
                    int regionId = 0;
                    int languageId = 0;
                    string languageString = null;

                    // Relative names from info.xml are resolved against the unpack folder.
                    String fileName = Path.Combine(unpackDir, fileNode.Attributes["name"].Value);
                    // A name that resolves outside the unpack folder, for example through "..", is
                    // reported as not found and stops extraction.
                    if (IsInsideFolder(fileName, unpackDir) == false || File.Exists(fileName) == false) {
                        MessageBox.Show(String.Format("File '{0}' not found in ZIP archive.", fileName), FenteVel.Properties.Resources.AppMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                    // Unknown child elements are ignored; when a child repeats, the last one wins.
                    foreach (XmlNode node in childNodes) {
                        switch (node.Name) {
                            case "content":
                                contentStr = node.InnerText;
                                break;
                            case "target":
                                targetStr = node.InnerText;
                                break;
                            case "subtarget":
                                subtargetStr = node.InnerText;
                                break;
                            case "version":
                                versionStr = node.InnerText;
                                break;
                            case "regionId":
                                // Region id is decimal; bad text throws and fails extraction.
                                regionId = Int32.Parse(node.InnerText);
                                break;
                            case "language":
                                string languageIdString = node.Attributes["id"].Value.Substring(2);
                                // A failed parse leaves languageId at 0, so the file is treated as
                                // not language specific.
                                Int32.TryParse(languageIdString, NumberStyles.HexNumber, null, out languageId);
                                languageString = node.InnerText;
                                break;
                        }
                    }

                    // content, target and version are required; subtarget, regionId and language
                    // are optional.
                    if ((fileName != null) && (contentStr != null) && (targetStr != null) && (versionStr != null)) {

                        // Every entry's version is parsed, even for content types that are ignored
                        // later, so a malformed version still fails extraction.
                        Version version = new Version(versionStr);
                        switch (contentStr) {
                            case "firmware":
                                if (targetStr.Equals("base")) {
                                    // Base firmware with no subtarget records nothing.
                                    if (subtargetStr == null) {
                                    }
                                    else if (subtargetStr.Equals("dect") || subtargetStr.Equals("arm") || subtargetStr.Equals("headset")) {
                                        bvInfo.BaseProcessorFirmwareFilename = fileName;
                                        bvInfo.NewBaseProcessorFirmwareVersion = version;
                                    }
                                    else if (subtargetStr.Equals("arm-ext")) {
                                        bvInfo.BaseProcessorExtFlashFirmwareFilename = fileName;
                                    }
                                    else if (subtargetStr.Equals("bluecore")) {
                                        bvInfo.BluetoothFirmwareFilename = fileName;
                                        bvInfo.NewBluetoothProcessorFirmwareVersion = version;
                                        if (File.Exists(bvInfo.BluetoothFirmwareFilename) == false) {
                                            MessageBox.Show(String.Format("File '{0}' not found in ZIP archive.", fileName), FenteVel.Properties.Resources.AppMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                            return false;
                                        }
                                    }
                                    else if (subtargetStr.Equals("usb")) {
                                        bvInfo.UsbControllerFirmwareFilename = fileName;
                                        bvInfo.NewUsbControllerFirmwareVersion = version;
                                    }
                                    else if (subtargetStr.Equals("mmi")) {
                                        bvInfo.MmiProcessorFirmwareFilename = fileName;
                                        bvInfo.NewMmiProcessorFirmwareVersion = version;
                                    }
                                } 
                                else if (targetStr.Equals("headset")) {
                                    bvInfo.NewHeadsetFirmwareVersion = version;
                                    // Language-specific headset files are collected in addition to
                                    // the plain headset slots below.
                                    if (languageId != 0) {
                                        BuildVectorInfo.LanguageSpecificFirmwareInfo info = new BuildVectorInfo.LanguageSpecificFirmwareInfo();
                                        info.LanguageId = languageId;
                                        info.LanguageName = languageString;
                                        info.Version = version;
                                        info.Filename = fileName;
                                        // Add throws on a repeated language id, which is caught
                                        // below and fails extraction.
                                        bvInfo.LanguageSpecificFirmwareFiles.Add(languageId, info);
                                    }
                                    if (subtargetStr != null) {
                                        if (subtargetStr.Equals("bluecore")) {
                                            bvInfo.HeadsetFirmwareFilename = fileName;
                                        }
                                        else if (subtargetStr.Equals("arm")) {
                                            bvInfo.Headset2ndProcessorFilename = fileName;
                                        }
                                        else if (subtargetStr.Equals("dect")) {
                                            bvInfo.HeadsetFirmwareFilename = fileName;
                                        }
                                    }
                                    else {
                                        // Headset firmware without a subtarget fills the main
                                        // headset slot; unknown subtargets fill nothing.
                                        bvInfo.HeadsetFirmwareFilename = fileName;
                                    }
                                }
                                else if (targetStr.Equals("dongle")) {
                                    bvInfo.NewDongleFirmwareVersion = version;
                                    bvInfo.DongleFirmwareFilename = fileName;
                                }
                                break;
                            case "graphics":
                            case "monographics":
                                bvInfo.GraphicsFilename = fileName;
                                bvInfo.NewGraphicsVersion = version;
                                break;

                            case "langpack":
                            case "monolangpack":
                                // Language packs attach to the first region whose code equals
                                // regionId; regionId stays 0 when the element is absent, and a
                                // pack with no matching region is dropped. Region is a class, so
                                // changing the list item updates the stored region.
                                for (int i = 0; i < bvInfo.Regions.Count; i++) {
                                    BuildVectorInfo.Region region = bvInfo.Regions[i];
                                    if (region.regionCode == regionId) {
                                        region.languagePackVersion = version;
                                        region.languagePackFilename = fileName;
                                        break;
                                    }
                                }
                                break;
                            case "ps_keys":
                                // Targets other than base and headset are ignored for PS key
                                // files.
                                if (targetStr.Equals("base")) {
                                    bvInfo.BasePsKeysFilename = fileName;
                                }
                                else if (targetStr.Equals("headset")) {
                                    bvInfo.HeadsetPsKeysFilename = fileName;
                                }
                                break;
                        }
                    } else {
                        MessageBox.Show("Missing file info in info.xml", FenteVel.Properties.Resources.AppMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error); 
                        return false;
                    }
                }
            } catch (Exception e) {
                MessageBox.Show("XML exception: " + e.Message, FenteVel.Properties.Resources.AppMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // True only after every file entry has been checked and mapped.
            return true;
        }

        /// <summary>
        /// Normalizes both paths and compares prefixes ordinally, ignoring case. The trailing
        /// separator keeps sibling folders from matching; for example, for folder C:\tmp\fw the
        /// base is C:\tmp\fw\, so C:\tmp\fw2\a.bin is outside.
        /// </summary>
        private static bool IsInsideFolder(string path, string folder)
        {
            string baseDir = Path.GetFullPath(folder);
            if (baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) == false) {
                baseDir += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }
    }
}
