// Stand-in for Windows.Devices.Bluetooth and its GenericAttributeProfile (GATT): the Bluetooth
// devices of the device file and their Battery Service, whose level is read from the file.
using System;
using System.Collections.Generic;
using System.Linq;
using Stubs;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth
{
    /// <summary>
    /// The Windows enumeration also has a Cached member; this stub has Uncached only.
    /// </summary>
    public enum BluetoothCacheMode
    {
        Uncached
    }

    public static class BluetoothDevice
    {
        /// <summary>
        /// Unlike Windows, whose selectors are Advanced Query Syntax filter strings, this stub
        /// returns just the protocol name, which only its own DeviceSelector.Matches reads.
        /// </summary>
        public static string GetDeviceSelector()
        {
            return DeviceSelector.Build(lowEnergy: false, paired: null);
        }

        public static string GetDeviceSelectorFromPairingState(bool pairingState)
        {
            return DeviceSelector.Build(lowEnergy: false, paired: pairingState);
        }
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        private readonly string _hexAddress;

        private BluetoothLEDevice(string hexAddress)
        {
            _hexAddress = hexAddress;
        }

        public static string GetDeviceSelector()
        {
            return DeviceSelector.Build(lowEnergy: true, paired: null);
        }

        public static string GetDeviceSelectorFromPairingState(bool pairingState)
        {
            return DeviceSelector.Build(lowEnergy: true, paired: pairingState);
        }

        /// <summary>
        /// The device whose address ends the Id; any device of the file answers, as a dual-mode one does over LE.
        /// </summary>
        public static IAsyncOperation<BluetoothLEDevice?> FromIdAsync(string deviceId)
        {
            var address = deviceId.Substring(deviceId.LastIndexOf('-') + 1);
            return new AsyncOperation<BluetoothLEDevice?>(() => Find(new string(address.Where(Uri.IsHexDigit).ToArray())));
        }

        public static IAsyncOperation<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            return new AsyncOperation<BluetoothLEDevice?>(() => Find(bluetoothAddress.ToString("X12")));
        }

        private static BluetoothLEDevice? Find(string hexAddress)
        {
            return DeviceFile.WithAddress(hexAddress).Any() ? new BluetoothLEDevice(hexAddress) : null;
        }

        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode)
        {
            return new AsyncOperation<GattDeviceServicesResult>(() => ReadServices(serviceUuid));
        }

        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
        {
            return new AsyncOperation<GattDeviceServicesResult>(() => ReadServices(null));
        }

        /// <summary>
        /// The device's services, only the Battery Service being known here: it is there while the
        /// device's entry has a battery level.
        /// </summary>
        private GattDeviceServicesResult ReadServices(Guid? serviceUuid)
        {
            var entries = DeviceFile.WithAddress(_hexAddress).ToList();
            if (entries.Count == 0)
            {
                return new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, Array.Empty<GattDeviceService>());
            }

            var services = new List<GattDeviceService>();
            if (entries.Any(e => e.BatteryLevel.HasValue) && (serviceUuid is null || serviceUuid == GattServiceUuids.Battery))
            {
                services.Add(new GattDeviceService(GattServiceUuids.Battery, _hexAddress));
            }
            return new GattDeviceServicesResult(GattCommunicationStatus.Success, services);
        }

        /// <summary>
        /// Empty in this stub, whereas Windows' Dispose closes the device object.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success,
        Unreachable
    }

    public static class GattServiceUuids
    {
        /// <summary>
        /// The Battery Service, 0x180F in the Bluetooth base UUID.
        /// </summary>
        public static Guid Battery { get; } = new("0000180f-0000-1000-8000-00805f9b34fb");
    }

    public static class GattCharacteristicUuids
    {
        /// <summary>
        /// The Battery Level characteristic, 0x2A19 in the Bluetooth base UUID.
        /// </summary>
        public static Guid BatteryLevel { get; } = new("00002a19-0000-1000-8000-00805f9b34fb");
    }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }

        public GattCommunicationStatus Status { get; }

        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattDeviceService : IDisposable
    {
        private readonly Guid _uuid;
        private readonly string _hexAddress;

        internal GattDeviceService(Guid uuid, string hexAddress)
        {
            _uuid = uuid;
            _hexAddress = hexAddress;
        }

        public IReadOnlyList<GattCharacteristic> GetCharacteristics(Guid characteristicUuid)
        {
            if (_uuid == GattServiceUuids.Battery && characteristicUuid == GattCharacteristicUuids.BatteryLevel)
            {
                return new[] { new GattCharacteristic(_hexAddress) };
            }
            return Array.Empty<GattCharacteristic>();
        }

        /// <summary>
        /// Empty in this stub, whereas Windows' Dispose closes the service.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class GattCharacteristic
    {
        private readonly string _hexAddress;

        internal GattCharacteristic(string hexAddress)
        {
            _hexAddress = hexAddress;
        }

        /// <summary>
        /// The battery level written in the device file at the moment of the read, as one byte.
        /// </summary>
        public IAsyncOperation<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode)
        {
            return new AsyncOperation<GattReadResult>(() =>
            {
                var level = DeviceFile.WithAddress(_hexAddress).Select(e => e.BatteryLevel).FirstOrDefault(b => b.HasValue);
                return level.HasValue
                    ? new GattReadResult(GattCommunicationStatus.Success, new ByteBuffer(new[] { (byte)level.Value }))
                    : new GattReadResult(GattCommunicationStatus.Unreachable, null);
            });
        }
    }

    public sealed class GattReadResult
    {
        internal GattReadResult(GattCommunicationStatus status, IBuffer? value)
        {
            Status = status;
            Value = value;
        }

        public GattCommunicationStatus Status { get; }

        public IBuffer? Value { get; }
    }
}
