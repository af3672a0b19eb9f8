// Stand-in support: the device set file (plain XML) that says which devices are plugged into the
// simulated USB bus, and the simulated devices read from it. Used by SimulatedUsb and, through
// it, by every library stand-in. The schema is described in devices.xml.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace GNDeviceManager
{
    internal sealed class DeviceSet
    {
        public List<SimDevice> Devices = new List<SimDevice>();

        /// <summary>Default parameter values per product id text, keyed by parameter id.</summary>
        public Dictionary<string, Dictionary<int, string>> ProductDefaults = new Dictionary<string, Dictionary<int, string>>();

        public static DeviceSet Load(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Device set not found: " + path, path);
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            if (doc.DocumentElement.Name != "deviceSet")
            {
                throw new InvalidDataException("Device set " + path + ": root element must be <deviceSet>");
            }

            DeviceSet set = new DeviceSet();
            foreach (XmlElement product in doc.DocumentElement.SelectNodes("product"))
            {
                Dictionary<int, string> defaults = new Dictionary<int, string>();
                foreach (XmlElement entry in product.SelectNodes("default"))
                {
                    defaults[ParseInt(Required(entry, "parameterId"))] = Required(entry, "value");
                }
                set.ProductDefaults[Required(product, "productId")] = defaults;
            }
            foreach (XmlElement element in doc.DocumentElement.SelectNodes("device"))
            {
                set.Devices.Add(SimDevice.FromXml(element, set.Devices.Count + 1));
            }
            return set;
        }

        internal static string Required(XmlElement element, string name)
        {
            if (!element.HasAttribute(name))
            {
                throw new InvalidDataException(String.Format("Device set: <{0}> lacks attribute {1}", element.Name, name));
            }
            return element.GetAttribute(name);
        }

        internal static int ParseInt(string text)
        {
            text = text.Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return Int32.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            return Int32.Parse(text, CultureInfo.InvariantCulture);
        }

        internal static string[] SplitList(string text)
        {
            return (text ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    internal sealed class SimParameter
    {
        public string Name;
        public int Id = -1;
        public int Address;
        public string Type;          // integer, string, boolean, binary
        public string Value;
        public string[] Components;  // package components whose version this parameter holds
    }

    /// <summary>
    /// A part of a device that has its own firmware update mode USB device: the whole device for
    /// most products, or one processor of a multi-processor product.
    /// </summary>
    internal sealed class SimTarget
    {
        public SimDevice Device;
        public int Pid;
        public string Chip;          // CSR, ST, HID, TRIDENT, CONEXANT
        public string DfuName;       // CSR: the name the DFU engine lists
        public string VersionSlot;   // "firmware" or the parameter that a bare .dfu file updates
        public string Permission;    // parameter whose read of 0 switches this part
        public bool Main;            // switching it takes the whole device off as a normal device

        // State
        public bool OnBus;
        public bool Bricked;         // firmware erased and not completed
        public bool Busy;            // a download is running

        public int VendorId { get { return Device.VendorId; } }

        public string DevicePath
        {
            get { return String.Format(@"\\?\usb#vid_{0:x4}&pid_{1:x4}#{2}#{{fenlario-sim-dfu}}", VendorId, Pid, Device.Index); }
        }
    }

    internal sealed class SimDevice
    {
        public int Index;
        public string Name;
        public int VendorId;
        public int NormalPid;
        public string ProductIdText;
        public string Protocol;
        public int UpdatePid;
        public string FirmwareVersion;
        public string[] FirmwareComponents;
        public List<SimParameter> Parameters = new List<SimParameter>();
        public List<SimTarget> Targets = new List<SimTarget>();
        public Dictionary<int, ushort[]> PsKeys = new Dictionary<int, ushort[]>();

        // State
        public bool Plugged;
        public Device Handle;        // not null while on the bus in normal mode

        public SimTarget MainTarget
        {
            get { return Targets.First(t => t.Main); }
        }

        /// <summary>Reads a device; index is its place in the set, which keeps generated names unique.</summary>
        public static SimDevice FromXml(XmlElement element, int index)
        {
            SimDevice device = new SimDevice();
            device.Index = index;
            device.Name = DeviceSet.Required(element, "name");
            device.VendorId = DeviceSet.ParseInt(DeviceSet.Required(element, "vendorId"));
            device.NormalPid = DeviceSet.ParseInt(DeviceSet.Required(element, "usbProductId"));
            device.ProductIdText = element.HasAttribute("productId") ? element.GetAttribute("productId") : String.Format("GN{0:X4}", device.NormalPid);
            device.Protocol = DeviceSet.Required(element, "protocol");
            device.UpdatePid = DeviceSet.ParseInt(DeviceSet.Required(element, "updatePid"));
            device.FirmwareVersion = DeviceSet.Required(element, "firmwareVersion");
            device.FirmwareComponents = DeviceSet.SplitList(element.GetAttribute("firmwareComponents"));
            bool startsInUpdateMode = element.GetAttribute("startsInUpdateMode") == "true";

            foreach (XmlElement p in element.SelectNodes("parameter"))
            {
                SimParameter parameter = new SimParameter();
                parameter.Name = DeviceSet.Required(p, "name");
                parameter.Type = DeviceSet.Required(p, "type");
                parameter.Value = p.GetAttribute("value");
                parameter.Components = DeviceSet.SplitList(p.GetAttribute("components"));
                if (p.HasAttribute("id"))
                {
                    parameter.Id = DeviceSet.ParseInt(p.GetAttribute("id"));
                }
                if (p.HasAttribute("address"))
                {
                    parameter.Address = DeviceSet.ParseInt(p.GetAttribute("address"));
                }
                if (parameter.Type != "integer" && parameter.Type != "string" && parameter.Type != "boolean" && parameter.Type != "binary")
                {
                    throw new InvalidDataException("Device set: parameter " + parameter.Name + " has unknown type " + parameter.Type);
                }
                device.Parameters.Add(parameter);
            }

            foreach (XmlElement t in element.SelectNodes("target"))
            {
                SimTarget target = new SimTarget();
                target.Pid = DeviceSet.ParseInt(DeviceSet.Required(t, "pid"));
                target.Chip = DeviceSet.Required(t, "chip");
                target.DfuName = t.GetAttribute("name");
                target.VersionSlot = t.HasAttribute("versionSlot") ? t.GetAttribute("versionSlot") : "firmware";
                target.Permission = t.GetAttribute("permission");
                target.Main = t.GetAttribute("main") == "true";
                device.AddTarget(target);
            }
            if (device.Targets.Count == 0)
            {
                // One part: the whole device, at its update mode product id.
                int busPid = element.HasAttribute("updateBusPid") ? DeviceSet.ParseInt(element.GetAttribute("updateBusPid")) : device.UpdatePid;
                device.AddTarget(new SimTarget { Pid = busPid, Chip = ChipOf(device.Protocol), VersionSlot = "firmware", Main = true });
            }
            if (device.Targets.Count(x => x.Main) != 1)
            {
                throw new InvalidDataException("Device set: " + device.Name + " needs exactly one main target");
            }
            foreach (SimTarget target in device.Targets)
            {
                target.Bricked = startsInUpdateMode;
            }

            foreach (XmlElement k in element.SelectNodes("psKey"))
            {
                ushort[] words = DeviceSet.SplitList(k.GetAttribute("words"))
                    .Select(w => (ushort)DeviceSet.ParseInt(w.StartsWith("0x") ? w : "0x" + w)).ToArray();
                device.PsKeys[DeviceSet.ParseInt(DeviceSet.Required(k, "id"))] = words;
            }
            return device;
        }

        private void AddTarget(SimTarget target)
        {
            target.Device = this;
            if (target.Chip == "CSR" && String.IsNullOrEmpty(target.DfuName))
            {
                target.DfuName = String.Format("CSR BlueCore USB DFU {0:X4}:{1:X4} #{2}", VendorId, target.Pid, Index);
            }
            Targets.Add(target);
        }

        private static string ChipOf(string protocol)
        {
            switch (protocol)
            {
                case "CSR_DFU": return "CSR";
                case "ST_DFU": return "ST";
                case "SITEL_HID": return "HID";
                case "CSR_DFU_STM_HID": return "HID";
                case "TRIDENT_UAC": return "TRIDENT";
                case "GN_TRIDENT": return "TRIDENT";
                case "CONEXANT": return "CONEXANT";
                default: throw new InvalidDataException("Device set: protocol " + protocol + " needs <target> elements");
            }
        }

        public bool IsOnBusAs(int vendorId, int productId)
        {
            return VendorId == vendorId &&
                ((Handle != null && NormalPid == productId) || Targets.Any(t => t.OnBus && t.Pid == productId));
        }

        public SimParameter FindParameter(string name)
        {
            return Parameters.FirstOrDefault(p => p.Name == name);
        }

        /// <summary>
        /// The headset is docked when IS_HEADSET_DOCKED says so; else a base device (one that keeps
        /// a base component's version) has it when it keeps a docked headset version, and a device
        /// with no base to dock in is its own headset.
        /// </summary>
        public bool HeadsetDocked
        {
            get
            {
                SimParameter docked = FindParameter("IS_HEADSET_DOCKED");
                if (docked != null)
                {
                    return docked.Value == "true";
                }
                bool isBase = FirmwareComponents.Concat(Parameters.SelectMany(p => p.Components)).Any(c => c.Split('/')[0] == "base");
                return !isBase || FindParameter("DOCKED_HEADSET_FIRMWARE_VERSION") != null;
            }
        }

        public string GetVersion(string slot)
        {
            if (slot == "firmware")
            {
                return FirmwareVersion;
            }
            SimParameter parameter = FindParameter(slot);
            return parameter == null ? null : parameter.Value;
        }

        /// <summary>Names of the version slots ("firmware" or parameter names) that hold the given package component.</summary>
        public List<string> SlotsOf(string component)
        {
            List<string> slots = new List<string>();
            if (component == null)
            {
                return slots;
            }
            if (FirmwareComponents.Contains(component))
            {
                slots.Add("firmware");
            }
            slots.AddRange(Parameters.Where(p => p.Components.Contains(component)).Select(p => p.Name));
            return slots;
        }

        public void SetVersion(string slot, string version)
        {
            if (slot == "firmware")
            {
                FirmwareVersion = version;
                return;
            }
            SimParameter parameter = FindParameter(slot);
            if (parameter != null)
            {
                parameter.Value = version;
            }
        }

        /// <summary>
        /// Keeps the version of a firmware image a part received: a file of a package goes to the
        /// slots that hold its package component (none for configuration keys); a bare DFU file
        /// goes to the part's own slot.
        /// </summary>
        public void Store(SimTarget target, string component, string version)
        {
            if (version == null)
            {
                return;
            }
            List<string> slots = component == null ? new List<string> { target.VersionSlot } : SlotsOf(component);
            foreach (string slot in slots)
            {
                SetVersion(slot, version);
            }
        }

        /// <summary>
        /// Keeps the versions of everything a part received in one file: each file of a package
        /// (its own version, else the package's), or the single file. When no file of a package
        /// maps to any slot, the part's own slot takes the package's version.
        /// </summary>
        public void Store(SimTarget target, FirmwareImage image)
        {
            if (!image.IsPackage)
            {
                Store(target, image.Component, image.Version);
                return;
            }
            bool stored = false;
            foreach (PackageFile file in image.Package.Files)
            {
                stored |= SlotsOf(file.Component).Count > 0;
                Store(target, file.Component, String.IsNullOrEmpty(file.Version) ? image.Package.Version : file.Version);
            }
            if (!stored)
            {
                Store(target, null, image.Package.Version);
            }
        }

        public void SetInteger(string name, int value)
        {
            SimParameter parameter = FindParameter(name);
            if (parameter != null && parameter.Type == "integer")
            {
                parameter.Value = value.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
