// Stand-in support: reads the firmware files the program hands to the device library
// stand-ins, so that each download checks its file for real. A .dfu file carries the USB DFU
// suffix (its last 16 bytes: bcdDevice, idProduct, idVendor, bcdDFU, "UFD", bLength 16 and a
// CRC-32 over everything before the CRC). A package is the program's own zip with info.xml
// (see BuildVectorUtil); a file extracted from one sits beside that info.xml.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Ionic.Zip;

namespace GNDeviceManager
{
    /// <summary>One file entry of a package's info.xml.</summary>
    internal sealed class PackageFile
    {
        public string Name;
        public string Content;
        public string Target;
        public string Subtarget;
        public string Version;
        public int RegionId;
        public int LanguageId;
        public long Length;

        /// <summary>
        /// The key the device set uses for this kind of file: "target" or "target/subtarget" for
        /// firmware, "graphics", "langpack", "ps_keys/target".
        /// </summary>
        public string Component
        {
            get
            {
                switch (Content)
                {
                    case "firmware":
                        return Subtarget == null ? Target : Target + "/" + Subtarget;
                    case "graphics":
                    case "monographics":
                        return "graphics";
                    case "langpack":
                    case "monolangpack":
                        return "langpack";
                    case "ps_keys":
                        return "ps_keys/" + Target;
                    default:
                        return Content;
                }
            }
        }
    }

    /// <summary>What a package's info.xml says: its version, the devices it is for, its files.</summary>
    internal sealed class PackageInfo
    {
        public string Version;
        public List<int> TargetUsbPids = new List<int>();
        public List<PackageFile> Files = new List<PackageFile>();

        public static PackageInfo Parse(Stream infoXml)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(infoXml);
            if (doc.DocumentElement.Name != "buildVector")
            {
                throw new InvalidDataException("info.xml: root element is not <buildVector>");
            }
            PackageInfo info = new PackageInfo();
            info.Version = doc.DocumentElement.GetAttribute("version");
            foreach (XmlNode node in doc.SelectNodes("/buildVector/targetUsbPids/usbPid"))
            {
                // Read as the program reads it: two prefix characters, then hex digits.
                int pid;
                string text = node.InnerText.Trim();
                if (text.Length > 2 && Int32.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out pid))
                {
                    info.TargetUsbPids.Add(pid);
                }
            }
            foreach (XmlElement fileNode in doc.SelectNodes("/buildVector/files/file"))
            {
                PackageFile file = new PackageFile { Name = fileNode.GetAttribute("name") };
                foreach (XmlNode child in fileNode.ChildNodes)
                {
                    switch (child.Name)
                    {
                        case "content": file.Content = child.InnerText.Trim(); break;
                        case "target": file.Target = child.InnerText.Trim(); break;
                        case "subtarget": file.Subtarget = child.InnerText.Trim(); break;
                        case "version": file.Version = child.InnerText.Trim(); break;
                        case "regionId": Int32.TryParse(child.InnerText.Trim(), out file.RegionId); break;
                        case "language": Int32.TryParse(((XmlElement)child).GetAttribute("id").Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out file.LanguageId); break;
                    }
                }
                info.Files.Add(file);
            }
            return info;
        }

        /// <summary>Reads info.xml from a package zip, with the size of each listed file.</summary>
        public static PackageInfo FromZip(string path)
        {
            using (ZipFile zip = ZipFile.Read(path))
            {
                ZipEntry infoEntry = zip.Entries.FirstOrDefault(e => e.FileName.Equals("info.xml", StringComparison.OrdinalIgnoreCase));
                if (infoEntry == null)
                {
                    throw new InvalidDataException("info.xml not found in package");
                }
                PackageInfo info;
                using (Stream stream = infoEntry.OpenReader())
                {
                    info = Parse(stream);
                }
                foreach (PackageFile file in info.Files)
                {
                    ZipEntry entry = zip.Entries.FirstOrDefault(e => e.FileName.Replace('\\', '/').Equals(file.Name.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase));
                    if (entry == null)
                    {
                        throw new InvalidDataException("File '" + file.Name + "' of info.xml not found in package");
                    }
                    file.Length = entry.UncompressedSize;
                }
                return info;
            }
        }
    }

    /// <summary>A firmware file handed to a download: its DFU suffix, if any, and its package entry, if any.</summary>
    internal sealed class FirmwareImage
    {
        public string Path;
        public long Length;

        public bool HasValidSuffix;
        public string SuffixProblem;
        public int SuffixVendorId;
        public int SuffixProductId;
        public int BcdDevice;
        public int BcdDfu;

        /// <summary>Set when the file is a package zip, or lies beside the info.xml of its package.</summary>
        public PackageInfo Package;
        public PackageFile Entry;
        public bool IsPackage;

        public static FirmwareImage Open(string path)
        {
            if (String.IsNullOrEmpty(path) || !File.Exists(path))
            {
                throw new FileNotFoundException("Firmware file not found: " + path, path);
            }
            FirmwareImage image = new FirmwareImage { Path = path, Length = new FileInfo(path).Length };
            if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                image.IsPackage = true;
                image.Package = PackageInfo.FromZip(path);
                return image;
            }

            image.ReadSuffix(File.ReadAllBytes(path));
            string infoXml = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)), "info.xml");
            if (File.Exists(infoXml))
            {
                using (Stream stream = File.OpenRead(infoXml))
                {
                    PackageInfo package = PackageInfo.Parse(stream);
                    string name = System.IO.Path.GetFileName(path);
                    image.Entry = package.Files.FirstOrDefault(f => System.IO.Path.GetFileName(f.Name.Replace('\\', '/')).Equals(name, StringComparison.OrdinalIgnoreCase));
                    if (image.Entry != null)
                    {
                        image.Package = package;
                    }
                }
            }
            return image;
        }

        /// <summary>Reads and checks the 16-byte DFU suffix at the end of the file.</summary>
        private void ReadSuffix(byte[] data)
        {
            int n = data.Length;
            if (n <= 16)
            {
                SuffixProblem = "File too short for a DFU suffix";
                return;
            }
            if (data[n - 8] != 'U' || data[n - 7] != 'F' || data[n - 6] != 'D')
            {
                SuffixProblem = "DFU signature not found";
                return;
            }
            if (data[n - 5] != 16)
            {
                SuffixProblem = "DFU suffix length is not 16";
                return;
            }
            uint stored = BitConverter.ToUInt32(data, n - 4);
            uint computed = Crc32(data, n - 4);
            if (stored != computed)
            {
                SuffixProblem = String.Format("DFU CRC mismatch (file 0x{0:X8}, computed 0x{1:X8})", stored, computed);
                return;
            }
            BcdDevice = data[n - 16] | (data[n - 15] << 8);
            SuffixProductId = data[n - 14] | (data[n - 13] << 8);
            SuffixVendorId = data[n - 12] | (data[n - 11] << 8);
            BcdDfu = data[n - 10] | (data[n - 9] << 8);
            HasValidSuffix = true;
        }

        /// <summary>CRC-32 as the DFU suffix has it: reflected polynomial 0xEDB88320, start 0xFFFFFFFF, no final xor.</summary>
        public static uint Crc32(byte[] data, int count)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return crc;
        }

        /// <summary>bcdDevice read as two BCD bytes, major.minor: 0x0213 gives "2.13", 0x0105 gives "1.5".</summary>
        public static string VersionOfBcd(int bcd)
        {
            int major = ((bcd >> 12) & 0xF) * 10 + ((bcd >> 8) & 0xF);
            int minor = ((bcd >> 4) & 0xF) * 10 + (bcd & 0xF);
            return major + "." + minor;
        }

        /// <summary>Bytes to send: the firmware without the DFU suffix.</summary>
        public int PayloadLength
        {
            get { return (int)(HasValidSuffix ? Length - 16 : Length); }
        }

        /// <summary>The package component of the file, when it belongs to a package.</summary>
        public string Component
        {
            get { return Entry == null ? null : Entry.Component; }
        }

        /// <summary>The version the file carries: its entry in info.xml, else its DFU suffix's bcdDevice.</summary>
        public string Version
        {
            get
            {
                if (Entry != null && !String.IsNullOrEmpty(Entry.Version))
                {
                    return Entry.Version;
                }
                return HasValidSuffix ? VersionOfBcd(BcdDevice) : null;
            }
        }

        /// <summary>
        /// Checks the file against the part it is sent to: a DFU suffix must name the vendor and
        /// the part's update mode product id; a package must list that product id or the one of
        /// the whole device. A file with neither is refused. Returns null when it fits, else why not.
        /// </summary>
        public string CheckFits(SimTarget target)
        {
            int devicePid = target.Device.UpdatePid;
            if (Package != null && !Package.TargetUsbPids.Contains(target.Pid) && !Package.TargetUsbPids.Contains(devicePid))
            {
                return String.Format("Package is not for product id 0x{0:X4}", devicePid);
            }
            if (IsPackage)
            {
                return null;
            }
            if (!HasValidSuffix && Package == null)
            {
                return "Not a valid DFU file: " + SuffixProblem;
            }
            if (HasValidSuffix && (SuffixVendorId != target.VendorId || SuffixProductId != target.Pid))
            {
                return String.Format("DFU file is for {0:X4}:{1:X4}, not {2:X4}:{3:X4}", SuffixVendorId, SuffixProductId, target.VendorId, target.Pid);
            }
            return null;
        }
    }
}
