// Stand-in for the GN device manager library: lists the headsets attached in normal mode,
// reports attach and detach, reads their typed parameters and sends them commands. The devices
// are those of the simulated USB bus (SimulatedUsb), read from the device set file.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace GNDeviceManager
{
    public delegate void DeviceEventHandler(Device device);

    public class GNDeviceAPIException : Exception
    {
        public GNDeviceAPIException(string message) : base(message)
        {
        }
    }

    /// <summary>The device is still plugged in but does not answer, for instance while it restarts.</summary>
    public class DeviceTimeoutException : GNDeviceAPIException
    {
        public DeviceTimeoutException(string message) : base(message)
        {
        }
    }

    public class DeviceManager
    {
        private readonly ISynchronizeInvoke synchronizingObject;
        private readonly List<DeviceEventHandler> attachedHandlers = new List<DeviceEventHandler>();
        private readonly List<DeviceEventHandler> detachedHandlers = new List<DeviceEventHandler>();

        /// <summary>
        /// When synchronizingObject is an ISynchronizeInvoke (a Form), events are posted to its
        /// thread; otherwise (the program passes null) they come on a worker thread. The second
        /// argument has no role in this stand-in. Throws when the device set cannot be read.
        /// </summary>
        public DeviceManager(object synchronizingObject, bool reserved)
        {
            this.synchronizingObject = synchronizingObject as ISynchronizeInvoke;
            SimulatedUsb.EnsureLoaded();
            SimulatedUsb.Register(this);
        }

        /// <summary>
        /// Raised for every device that comes on the bus in normal mode. A handler added later
        /// still gets the devices already attached, as arrivals.
        /// </summary>
        public event DeviceEventHandler DeviceAttached
        {
            add
            {
                lock (SimulatedUsb.Sync)
                {
                    attachedHandlers.Add(value);
                    Device[] present = SimulatedUsb.State.Devices.Where(d => d.Handle != null).Select(d => d.Handle).ToArray();
                    SimulatedUsb.Deliver(() =>
                    {
                        foreach (Device device in present)
                        {
                            Call(value, device);
                        }
                    });
                }
            }
            remove
            {
                lock (SimulatedUsb.Sync)
                {
                    attachedHandlers.Remove(value);
                }
            }
        }

        public event DeviceEventHandler DeviceDetached
        {
            add { lock (SimulatedUsb.Sync) { detachedHandlers.Add(value); } }
            remove { lock (SimulatedUsb.Sync) { detachedHandlers.Remove(value); } }
        }

        /// <summary>The devices on the bus in normal mode.</summary>
        public Device[] GetAttachedDevices()
        {
            lock (SimulatedUsb.Sync)
            {
                return SimulatedUsb.State.Devices.Where(d => d.Handle != null).Select(d => d.Handle).ToArray();
            }
        }

        /// <summary>True when a USB device with these ids is on the bus, in either mode.</summary>
        public bool IsUsbDevicePresent(int vendorId, int productId)
        {
            lock (SimulatedUsb.Sync)
            {
                return SimulatedUsb.State.Devices.Any(d => d.Plugged && d.IsOnBusAs(vendorId, productId));
            }
        }

        /// <summary>
        /// The default value of a parameter (by its numeric id) for a product (by its product id
        /// text), from the &lt;product&gt; entries of the device set; null when there is none. The
        /// variant and firmware version arguments do not narrow the entries in this stand-in.
        /// </summary>
        public string GetDeviceParameterDefaultValueString(string productId, string variant, string firmwareVersion, int parameterId)
        {
            lock (SimulatedUsb.Sync)
            {
                Dictionary<int, string> defaults;
                string value;
                if (productId != null && SimulatedUsb.State.ProductDefaults.TryGetValue(productId, out defaults) &&
                    defaults.TryGetValue(parameterId, out value))
                {
                    return value;
                }
                return null;
            }
        }

        /// <summary>Called with SimulatedUsb.Sync held: queues the event for the handlers there are now.</summary>
        internal void Raise(bool attached, Device device)
        {
            DeviceEventHandler[] handlers = (attached ? attachedHandlers : detachedHandlers).ToArray();
            SimulatedUsb.Deliver(() =>
            {
                foreach (DeviceEventHandler handler in handlers)
                {
                    Call(handler, device);
                }
            });
        }

        /// <summary>A handler that throws does not keep the others from hearing of the device.</summary>
        private void Call(DeviceEventHandler handler, Device device)
        {
            try
            {
                if (synchronizingObject != null)
                {
                    synchronizingObject.BeginInvoke(handler, new object[] { device });
                }
                else
                {
                    handler(device);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("DeviceManager event handler failed: " + ex);
            }
        }
    }

    /// <summary>
    /// A device attached in normal mode. Each arrival is a new Device; once the device leaves
    /// normal mode its parameters and commands fail.
    /// </summary>
    public class Device
    {
        private readonly SimDevice device;

        internal Device(SimDevice device)
        {
            this.device = device;
            ProductName = device.Name;
            ProductId = device.ProductIdText;
            VendorId = device.VendorId;
        }

        internal SimDevice Sim
        {
            get { return device; }
        }

        public string ProductName { get; private set; }

        /// <summary>"GN" and four hex digits.</summary>
        public string ProductId { get; private set; }

        public int VendorId { get; private set; }

        public string FirmwareVersion
        {
            get { lock (SimulatedUsb.Sync) { return device.FirmwareVersion; } }
        }

        public override string ToString()
        {
            return ProductName;
        }

        public bool IsParameterSupported(string name)
        {
            lock (SimulatedUsb.Sync)
            {
                return IsDerived(name) || device.FindParameter(name) != null;
            }
        }

        public int GetIntegerParameter(string name)
        {
            lock (SimulatedUsb.Sync)
            {
                CheckConnected();
                switch (name)
                {
                    case "USB_PRODUCT_ID": return device.NormalPid;
                    case "FIRMWARE_UPDATE_MODE_USB_PID": return device.UpdatePid;
                }
                SimParameter parameter = Find(name, "integer");
                int value = DeviceSet.ParseInt(parameter.Value);
                if (value == 0 && name.EndsWith("_FIRMWARE_UPDATE_PERMISSION"))
                {
                    // Permission granted: the part this permission belongs to switches to
                    // firmware update mode.
                    foreach (SimTarget target in device.Targets.Where(t => t.Permission == name && !t.OnBus))
                    {
                        SimulatedUsb.EnterUpdateMode(target);
                    }
                }
                return value;
            }
        }

        public string GetStringParameter(string name)
        {
            lock (SimulatedUsb.Sync)
            {
                CheckConnected();
                if (name == "FIRMWARE_UPDATE_PROTOCOL")
                {
                    return device.Protocol;
                }
                return Find(name, "string").Value;
            }
        }

        /// <summary>Reads a string parameter by its numeric id, from the part at the given child address.</summary>
        public string GetStringParameter(int parameterId, int address)
        {
            lock (SimulatedUsb.Sync)
            {
                CheckConnected();
                SimParameter parameter = device.Parameters.FirstOrDefault(p => p.Id == parameterId && p.Address == address);
                if (parameter == null)
                {
                    throw new GNDeviceAPIException(String.Format("Parameter 0x{0:X} at address {1} not supported by {2}", parameterId, address, device.Name));
                }
                if (parameter.Type != "string")
                {
                    throw new GNDeviceAPIException("Parameter " + parameter.Name + " is not a string");
                }
                return parameter.Value;
            }
        }

        public bool GetBooleanParameter(string name)
        {
            lock (SimulatedUsb.Sync)
            {
                CheckConnected();
                return Find(name, "boolean").Value == "true";
            }
        }

        /// <summary>No parameter of the simulated devices takes request data; pass null or an empty array.</summary>
        public byte[] GetBinaryParameter(string name, byte[] requestData)
        {
            lock (SimulatedUsb.Sync)
            {
                CheckConnected();
                SimParameter parameter = Find(name, "binary");
                if (requestData != null && requestData.Length > 0)
                {
                    throw new GNDeviceAPIException("Parameter " + name + " takes no request data");
                }
                return DeviceSet.SplitList(parameter.Value)
                    .Select(b => Byte.Parse(b, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToArray();
            }
        }

        /// <summary>
        /// ENTER_FIRMWARE_UPDATE_MODE: the device leaves normal mode and its update mode USB device
        /// shows up shortly after. SYSTEM_FIRMWARE_UPDATE_COMPLETED: the parts still in update mode
        /// restart into the system with the firmware they received (refused while one of them is
        /// unfinished).
        /// </summary>
        public void SendCommand(string command)
        {
            lock (SimulatedUsb.Sync)
            {
                CheckConnected();
                switch (command)
                {
                    case "ENTER_FIRMWARE_UPDATE_MODE":
                        SimulatedUsb.EnterUpdateMode(device.MainTarget);
                        break;

                    case "SYSTEM_FIRMWARE_UPDATE_COMPLETED":
                        if (device.Targets.Any(t => t.Bricked || t.Busy))
                        {
                            throw new GNDeviceAPIException("System firmware update not completed");
                        }
                        foreach (SimTarget target in device.Targets.Where(t => t.OnBus && !t.Main))
                        {
                            SimulatedUsb.LeaveUpdateMode(target);
                        }
                        break;

                    default:
                        throw new GNDeviceAPIException("Command not supported: " + command);
                }
            }
        }

        private static bool IsDerived(string name)
        {
            return name == "USB_PRODUCT_ID" || name == "FIRMWARE_UPDATE_MODE_USB_PID" || name == "FIRMWARE_UPDATE_PROTOCOL";
        }

        private void CheckConnected()
        {
            if (device.Handle == this)
            {
                return;
            }
            if (device.Plugged)
            {
                throw new DeviceTimeoutException(ProductName + " does not answer");
            }
            throw new GNDeviceAPIException(ProductName + " is not connected");
        }

        /// <summary>
        /// Finds a parameter to read. A docked headset's parameters fail when no headset is
        /// docked, and a part's version fails while that part is in firmware update mode.
        /// </summary>
        private SimParameter Find(string name, string type)
        {
            SimParameter parameter = device.FindParameter(name);
            if (parameter == null)
            {
                throw new GNDeviceAPIException("Parameter " + name + " not supported by " + device.Name);
            }
            if (name.StartsWith("DOCKED_HEADSET_") && !device.HeadsetDocked)
            {
                throw new GNDeviceAPIException("No headset docked in " + device.Name);
            }
            if (device.Targets.Any(t => !t.Main && t.VersionSlot == name && (t.OnBus || t.Bricked)))
            {
                throw new DeviceTimeoutException("The part of " + device.Name + " holding " + name + " is in firmware update mode");
            }
            if (parameter.Type != type)
            {
                throw new GNDeviceAPIException("Parameter " + name + " is not of type " + type);
            }
            return parameter;
        }
    }
}
