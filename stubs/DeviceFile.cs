// Stand-in state: the device file that the Windows Runtime Bluetooth, WMI and InTheHand stand-ins
// read in place of the computer's Bluetooth radio. Its path comes from BLUETOOTH_DEVICES, and it is
// read afresh at every call, so editing it pairs, connects, disconnects or recharges a device.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Stubs;

/// <summary>
/// One device of the file.
/// </summary>
internal sealed class DeviceEntry
{
    public string? Address { get; set; }
    public string? Name { get; set; }
    public bool Paired { get; set; }
    public bool Connected { get; set; }
    public bool LowEnergy { get; set; }
    public int? BatteryLevel { get; set; }
    public int? ClassOfDevice { get; set; }

    /// <summary>
    /// The address as upper-case hex digits only, empty when the entry has none.
    /// </summary>
    public string HexAddress => new((Address ?? string.Empty).Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray());

    public ulong NumericAddress => HexAddress.Length == 0 ? 0 : ulong.Parse(HexAddress, NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    /// <summary>
    /// The Windows device Id of the entry's endpoint: the protocol, this computer's radio and the
    /// device's address.
    /// </summary>
    public string Id => (LowEnergy ? "BluetoothLE#BluetoothLE" : "Bluetooth#Bluetooth") + DeviceFile.LocalRadioAddress + "-" + (Address ?? string.Empty).ToLowerInvariant();
}

internal static class DeviceFile
{
    public const string LocalRadioAddress = "00:00:00:00:00:00";

    public static string? FilePath => Environment.GetEnvironmentVariable("BLUETOOTH_DEVICES");

    /// <summary>
    /// The devices of the file; none when the variable is unset or the file is missing.
    /// </summary>
    public static IReadOnlyList<DeviceEntry> Read()
    {
        var path = FilePath;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return Array.Empty<DeviceEntry>();
        }

        return JsonSerializer.Deserialize<List<DeviceEntry>>(File.ReadAllText(path)) ?? new List<DeviceEntry>();
    }

    /// <summary>
    /// The entries of one address, whatever the form it is written in (a dual-mode device has two).
    /// </summary>
    public static IEnumerable<DeviceEntry> WithAddress(string hexAddress)
    {
        return Read().Where(e => e.HexAddress.Length > 0 && string.Equals(e.HexAddress, hexAddress, StringComparison.OrdinalIgnoreCase));
    }
}
