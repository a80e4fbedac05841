// Stand-in for the InTheHand Bluetooth library (InTheHand.Net): an inquiry that finds every device
// of the device file, paired or not.
using System;
using System.Collections.Generic;
using System.Linq;
using Stubs;

namespace InTheHand.Net
{
    public sealed class BluetoothAddress
    {
        private readonly ulong _value;

        internal BluetoothAddress(ulong value)
        {
            _value = value;
        }

        public ulong ToUInt64()
        {
            return _value;
        }

        /// <summary>
        /// The six bytes of the address, least significant first.
        /// </summary>
        public byte[] ToByteArray()
        {
            return Enumerable.Range(0, 6).Select(i => (byte)(_value >> (8 * i))).ToArray();
        }

        /// <summary>
        /// Twelve upper-case hex digits with no separator.
        /// </summary>
        public override string ToString()
        {
            return _value.ToString("X12");
        }
    }

    /// <summary>
    /// The major and minor device class bits of a Class of Device.
    /// </summary>
    public enum DeviceClass
    {
    }

    public sealed class ClassOfDevice
    {
        private readonly uint _value;

        internal ClassOfDevice(uint value)
        {
            _value = value;
        }

        public DeviceClass Device => (DeviceClass)(_value & 0x1FFC);

        public override string ToString()
        {
            return _value.ToString("X");
        }
    }
}

namespace InTheHand.Net.Sockets
{
    public sealed class BluetoothDeviceInfo
    {
        internal BluetoothDeviceInfo(DeviceEntry entry)
        {
            DeviceName = entry.Name ?? string.Empty;
            DeviceAddress = new BluetoothAddress(entry.NumericAddress);
            ClassOfDevice = entry.ClassOfDevice.HasValue ? new ClassOfDevice((uint)entry.ClassOfDevice.Value) : null;
            Authenticated = entry.Paired;
            Connected = entry.Connected;
        }

        public string DeviceName { get; }

        public BluetoothAddress DeviceAddress { get; }

        public ClassOfDevice? ClassOfDevice { get; }

        /// <summary>
        /// Paired with this computer.
        /// </summary>
        public bool Authenticated { get; }

        public bool Connected { get; }
    }

    public sealed class BluetoothClient : IDisposable
    {
        public IReadOnlyCollection<BluetoothDeviceInfo> DiscoverDevices()
        {
            return DeviceFile.Read().Select(entry => new BluetoothDeviceInfo(entry)).ToList();
        }

        public void Dispose()
        {
        }
    }
}
