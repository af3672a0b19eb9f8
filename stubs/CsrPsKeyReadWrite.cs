// Stand-in for the CSR persistent-store key reader/writer: acts on the one CSR device in
// firmware update mode on the simulated USB bus. It reads that device's firmware version, reads
// and writes its PS keys (kept per device, first values from the device set), and sets its
// serial number, which the device then reports as its SERIAL_NUMBER string parameter.
using System;
using System.Globalization;
using System.Linq;
using GNDeviceManager;

namespace CsrPsKeyReadWrite
{
    public enum ReturnCode
    {
        Success,
        NoDevice,
        MoreThanOneDevice,
        KeyNotFound,
        InvalidArgument
    }

    public class CsrPsKeyReaderWriter
    {
        private const int MaxSerialNumberLength = 16;

        private SimTarget device;

        /// <summary>
        /// On Windows this repairs the CSR driver's registry entry before update mode; there is no
        /// such registry here, so there is nothing to repair and it succeeds.
        /// </summary>
        public static bool FixRegistryFDName()
        {
            return true;
        }

        /// <summary>Opens the CSR device in firmware update mode; there must be exactly one.</summary>
        public ReturnCode Open()
        {
            lock (SimulatedUsb.Sync)
            {
                SimTarget[] found = SimulatedUsb.TargetsOnBus().Where(t => t.Chip == "CSR").ToArray();
                if (found.Length == 0)
                {
                    return ReturnCode.NoDevice;
                }
                if (found.Length > 1)
                {
                    return ReturnCode.MoreThanOneDevice;
                }
                device = found[0];
                return ReturnCode.Success;
            }
        }

        public void Close()
        {
            device = null;
        }

        /// <summary>The firmware version of the open device; throws when none is open.</summary>
        public Version ReadFirmwareVersion()
        {
            lock (SimulatedUsb.Sync)
            {
                if (device == null || !device.OnBus)
                {
                    throw new InvalidOperationException("No CSR device open");
                }
                return new Version(device.Device.GetVersion(device.VersionSlot));
            }
        }

        /// <summary>Sets the serial number (hex digits) of the one CSR device in firmware update mode.</summary>
        public ReturnCode SetSerialNumber(string serialNumber)
        {
            if (String.IsNullOrEmpty(serialNumber) || serialNumber.Length > MaxSerialNumberLength ||
                !serialNumber.All(c => Uri.IsHexDigit(c)))
            {
                return ReturnCode.InvalidArgument;
            }
            lock (SimulatedUsb.Sync)
            {
                ReturnCode opened = device != null && device.OnBus ? ReturnCode.Success : Open();
                if (opened != ReturnCode.Success)
                {
                    return opened;
                }
                SimDevice sim = device.Device;
                SimParameter parameter = sim.FindParameter("SERIAL_NUMBER");
                if (parameter == null)
                {
                    parameter = new SimParameter { Name = "SERIAL_NUMBER", Type = "string", Components = new string[0] };
                    sim.Parameters.Add(parameter);
                }
                parameter.Value = serialNumber.ToUpper(CultureInfo.InvariantCulture);
                return ReturnCode.Success;
            }
        }

        /// <summary>Reads up to maxLength words of a PS key into buffer.</summary>
        public ReturnCode ReadPsKey(int key, int maxLength, ushort[] buffer, out int numRead)
        {
            numRead = 0;
            if (buffer == null || maxLength < 0 || maxLength > buffer.Length)
            {
                return ReturnCode.InvalidArgument;
            }
            lock (SimulatedUsb.Sync)
            {
                if (device == null || !device.OnBus)
                {
                    return ReturnCode.NoDevice;
                }
                ushort[] value;
                if (!device.Device.PsKeys.TryGetValue(key, out value))
                {
                    return ReturnCode.KeyNotFound;
                }
                numRead = Math.Min(maxLength, value.Length);
                Array.Copy(value, buffer, numRead);
                return ReturnCode.Success;
            }
        }

        /// <summary>Writes the first length words of data as the PS key's value.</summary>
        public ReturnCode WritePsKey(int key, ushort[] data, int length)
        {
            if (data == null || length < 0 || length > data.Length)
            {
                return ReturnCode.InvalidArgument;
            }
            lock (SimulatedUsb.Sync)
            {
                if (device == null || !device.OnBus)
                {
                    return ReturnCode.NoDevice;
                }
                device.Device.PsKeys[key] = data.Take(length).ToArray();
                return ReturnCode.Success;
            }
        }
    }
}
