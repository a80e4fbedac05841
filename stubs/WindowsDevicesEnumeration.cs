// Stand-in for Windows.Devices.Enumeration: Windows' list of the paired Bluetooth devices, read from
// the device file. Windows lists paired devices only; an unpaired one is found by an inquiry alone.
using System;
using System.Collections.Generic;
using System.Linq;
using Stubs;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind
    {
        AssociationEndpoint
    }

    public sealed class DeviceInformationPairing
    {
        internal DeviceInformationPairing(bool isPaired)
        {
            IsPaired = isPaired;
        }

        public bool IsPaired { get; }
    }

    public sealed class DeviceInformation
    {
        private const string AddressProperty = "System.Devices.Aep.DeviceAddress";
        private const string BatteryProperty = "System.Devices.Aep.BatteryLevel";

        private DeviceInformation(DeviceEntry entry, IEnumerable<string> requestedProperties)
        {
            Id = entry.Id;
            Name = entry.Name ?? string.Empty;
            Pairing = new DeviceInformationPairing(entry.Paired);

            var known = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["System.Devices.Aep.IsConnected"] = entry.Connected,
                ["System.Devices.Aep.IsPaired"] = entry.Paired
            };
            if (!string.IsNullOrEmpty(entry.Address))
            {
                known[AddressProperty] = entry.Address!;
            }
            // An LE device tells its battery through GATT only.
            if (!entry.LowEnergy && entry.BatteryLevel.HasValue)
            {
                known[BatteryProperty] = entry.BatteryLevel.Value;
            }

            Properties = requestedProperties
                .Where(known.ContainsKey)
                .ToDictionary(name => name, name => known[name], StringComparer.OrdinalIgnoreCase);
        }

        public string Id { get; }

        public string Name { get; }

        public DeviceInformationPairing Pairing { get; }

        public IReadOnlyDictionary<string, object> Properties { get; }

        /// <summary>
        /// The kind argument is ignored in this stub, whereas in Windows it chooses which kind of
        /// device object the search returns.
        /// </summary>
        public static IAsyncOperation<IReadOnlyList<DeviceInformation>> FindAllAsync(string selector, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            return new AsyncOperation<IReadOnlyList<DeviceInformation>>(() => DeviceFile.Read()
                .Where(entry => entry.Paired && DeviceSelector.Matches(selector, entry))
                .Select(entry => new DeviceInformation(entry, additionalProperties))
                .ToList());
        }

        public static IAsyncOperation<DeviceInformation> CreateFromIdAsync(string deviceId, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            return new AsyncOperation<DeviceInformation>(() =>
            {
                var entry = DeviceFile.Read().FirstOrDefault(e => e.Paired && string.Equals(e.Id, deviceId, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException("Element not found: " + deviceId, nameof(deviceId));
                return new DeviceInformation(entry, additionalProperties);
            });
        }
    }

    /// <summary>
    /// The selectors that BluetoothDevice and BluetoothLEDevice give: the protocol, and the pairing
    /// state where one is asked for.
    /// </summary>
    internal static class DeviceSelector
    {
        public static string Build(bool lowEnergy, bool? paired)
        {
            var protocol = lowEnergy ? "BluetoothLE" : "Bluetooth";
            return paired.HasValue ? protocol + ";Paired=" + paired.Value : protocol;
        }

        public static bool Matches(string selector, DeviceEntry entry)
        {
            var parts = selector.Split(';');
            if (parts[0] != Build(entry.LowEnergy, null))
            {
                return false;
            }

            return parts.Length == 1 || parts[1] == "Paired=" + entry.Paired;
        }
    }
}
