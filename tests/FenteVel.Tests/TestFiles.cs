using System;
using System.IO;
using System.Linq;
using System.Text;
using GNDeviceManager;
using Xunit;



namespace FenteVel.Tests
{
    /// <summary>
    /// Device sets, DFU files and firmware packages for the tests.
    /// </summary>
    internal static class TestFiles
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "FenteVelTests");
        public static readonly string OutputDir = Path.GetDirectoryName(typeof(TestFiles).Assembly.Location);

        /// <summary>
        /// Loads a device set: a file beside the test assembly (the ship set is devices.xml), or
        /// the XML of a set.
        /// </summary>
        public static void LoadDeviceSet(string nameOrXml)
        {
            string path = nameOrXml;
            if (nameOrXml.TrimStart().StartsWith("<"))
            {
                path = Write("set.xml", Encoding.UTF8.GetBytes(nameOrXml));
            }
            else if (!Path.IsPathRooted(path))
            {
                path = Path.Combine(TestFiles.OutputDir, nameOrXml);
            }
            SimulatedUsb.Load(path);
        }

        public static string Write(string name, byte[] content)
        {
            Directory.CreateDirectory(Dir);
            string path = Path.Combine(Dir, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// A firmware body with the USB DFU suffix: bcdDevice (the version as BCD major.minor),
        /// idProduct, idVendor, bcdDFU, "UFD", length 16 and the CRC-32 of all before it.
        /// </summary>
        public static byte[] Dfu(int productId, string version, int vendorId = 0x0B0E)
        {
            string[] parts = version.Split('.');
            int bcd = Convert.ToInt32(parts[0].PadLeft(2, '0') + parts[1].PadLeft(2, '0'), 16);
            var data = Encoding.ASCII.GetBytes("firmware image").Concat(new byte[] {
                (byte)bcd, (byte)(bcd >> 8), (byte)productId, (byte)(productId >> 8),
                (byte)vendorId, (byte)(vendorId >> 8), 0x00, 0x01, (byte)'U', (byte)'F', (byte)'D', 16 }).ToList();
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            data.AddRange(BitConverter.GetBytes(crc));
            return data.ToArray();
        }

        public static string DfuFile(string name, int productId, string version, int vendorId = 0x0B0E)
        {
            return Write(name, Dfu(productId, version, vendorId));
        }

        /// <summary>
        /// A firmware package: a zip with info.xml and the files it names.
        /// </summary>
        public static string Package(string name, string infoXml, params Tuple<string, byte[]>[] files)
        {
            Directory.CreateDirectory(Dir);
            string path = Path.Combine(Dir, name);
            File.Delete(path);
            using (var zip = new Ionic.Zip.ZipFile())
            {
                zip.AddEntry("info.xml", infoXml);
                foreach (var file in files)
                    zip.AddEntry(file.Item1, file.Item2);
                zip.Save(path);
            }
            return path;
        }
    }
}
