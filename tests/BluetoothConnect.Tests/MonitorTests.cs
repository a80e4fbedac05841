/*
 * Runs BluetoothDeviceMonitor with a 1-second poll against device lists written to a temporary
 * file. Changes in the first seconds after start raise no event, and each later connect or
 * disconnect raises exactly one. An unpaired Bluetooth LE device reports a connect and a battery
 * reading, classic and LE batteries are read on request, and one address makes one cache entry.
 * Events arrive off the test thread, so handlers collect into concurrent queues while WaitUntil
 * pumps messages.
 */
using System.Collections.Concurrent;
using Xunit;
using static BluetoothConnect.Tests.TestSupport;

namespace BluetoothConnect.Tests;

public class MonitorTests
{
    private const string HeadsetAddress = "00:1A:7D:DA:71:13";
    private const string MouseAddress = "C4:8E:8F:12:34:56";

    [Fact]
    public void AfterTheQuietWindowAConnectAndADisconnectRaiseOneEventEach()
    {
        using var folder = new TestFolder();
        folder.WriteDevices(Device(HeadsetAddress, "Headset"));
        using var monitor = NewMonitor();
        var connected = new ConcurrentQueue<string>();
        var disconnected = new ConcurrentQueue<string>();
        monitor.DeviceConnected += (s, e) => connected.Enqueue(e.DeviceInfo.DeviceName);
        monitor.DeviceDisconnected += (s, e) => disconnected.Enqueue(e.DeviceInfo.DeviceName);
        monitor.StartMonitoring();

        // A change inside the quiet window is recorded but never reported.
        folder.WriteDevices(Device(HeadsetAddress, "Headset", connected: true));
        // The cache must show the connection within 2.5 seconds, still inside the quiet window;
        // after a further 3.5 seconds no connect event may have been raised.
        Assert.True(WaitUntil(() => monitor.GetCachedDevicesSnapshot().Single().IsConnected, 2.5));
        Pump(3.5);
        Assert.Empty(connected);

        folder.WriteDevices(Device(HeadsetAddress, "Headset"));
        Assert.True(WaitUntil(() => disconnected.Count == 1));
        folder.WriteDevices(Device(HeadsetAddress, "Headset", connected: true));
        Assert.True(WaitUntil(() => connected.Count == 1));
        // A further 1.5 seconds of polling gives any duplicate event time to appear before the
        // queues are compared.
        Pump(1.5);

        Assert.Equal(new[] { "Headset" }, connected);
        Assert.Equal(new[] { "Headset" }, disconnected);
    }

    [Fact]
    public void WithOnlyUnpairedDevicesTheInquiryReportsAConnectAndItsBatteryOverGatt()
    {
        using var folder = new TestFolder();
        // The only device is unpaired and LE, with a battery of 65 that only a GATT read would
        // pick up.
        folder.WriteDevices(Device(MouseAddress, "LE Mouse", paired: false, lowEnergy: true, battery: 65));
        using var monitor = NewMonitor();
        var connected = new ConcurrentQueue<string>();
        var batteries = new ConcurrentQueue<int?>();
        monitor.DeviceConnected += (s, e) => connected.Enqueue(e.DeviceInfo.DeviceName);
        monitor.DeviceInfoUpdated += (s, e) => batteries.Enqueue(e.DeviceInfo.BatteryLevel);
        monitor.StartMonitoring();
        Pump(3.5);

        folder.WriteDevices(Device(MouseAddress, "LE Mouse", paired: false, connected: true, lowEnergy: true, battery: 65));

        // The wait ends on the DeviceInfoUpdated event carrying the battery, and the connect event
        // must already be queued by then.
        Assert.True(WaitUntil(() => batteries.Count == 1));
        Assert.Equal(new[] { "LE Mouse" }, connected);
        Assert.Equal(new int?[] { 65 }, batteries);
        var mouse = monitor.GetCachedDevicesSnapshot().Single();
        // The id is "BT::" plus the address without colons, so C4:8E:8F:12:34:56 becomes
        // BT::C48E8F123456; IsPaired stays false.
        Assert.Equal(("BT::C48E8F123456", "C4:8E:8F:12:34:56", false, (int?)65), (mouse.DeviceId, mouse.DeviceAddress, mouse.IsPaired, mouse.BatteryLevel));
    }

    [Fact]
    public void ABatteryRefreshReadsAClassicDeviceAndAnLeDevice()
    {
        using var folder = new TestFolder();
        folder.WriteDevices(
            Device(HeadsetAddress, "Headset", connected: true, battery: 80),
            Device(MouseAddress, "LE Mouse", connected: true, lowEnergy: true, battery: 65));
        using var monitor = NewMonitor();
        monitor.StartMonitoring();

        foreach (var device in monitor.GetCachedDevicesSnapshot())
        {
            // Refreshes run asynchronously, so the levels are awaited below rather than read
            // straight after these calls.
            monitor.RequestBatteryRefresh(device.DeviceId);
        }

        Assert.True(WaitUntil(() => monitor.GetCachedDevicesSnapshot().All(d => d.BatteryLevel.HasValue)));
        var levels = monitor.GetCachedDevicesSnapshot().ToDictionary(d => d.DeviceName, d => d.BatteryLevel);
        Assert.Equal(80, levels["Headset"]);
        Assert.Equal(65, levels["LE Mouse"]);
    }

    [Fact]
    public void OneAddressIsOneEntryWhateverFindsItAndAnEntryWithoutAddressIsSkipped()
    {
        using var folder = new TestFolder();
        folder.WriteDevices(Device(HeadsetAddress, "Speaker", paired: false, connected: true));
        using var monitor = NewMonitor();
        monitor.StartMonitoring();
        Assert.False(monitor.GetCachedDevicesSnapshot().Single().IsPaired);

        // Paired, the speaker is listed by Windows as a classic and an LE endpoint.
        folder.WriteDevices(
            Device(HeadsetAddress, "Speaker", connected: true),
            Device(HeadsetAddress.ToLowerInvariant(), "Speaker", connected: true, lowEnergy: true),
            new { Name = "No address", Paired = true, Connected = true });

        // The wait ends once the LE endpoint has been merged into the single entry, which shows as
        // a set BluetoothLeDeviceId.
        Assert.True(WaitUntil(() => monitor.GetCachedDevicesSnapshot().Single().BluetoothLeDeviceId is not null));
        var speaker = monitor.GetCachedDevicesSnapshot().Single();
        // After the merge, the id and address keep the upper-case colon form, and the entry is now
        // paired.
        Assert.Equal(("BT::001A7DDA7113", "00:1A:7D:DA:71:13", true, true), (speaker.DeviceId, speaker.DeviceAddress, speaker.IsPaired, speaker.IsConnected));
    }
}
