/*
 * Checks the device cache on its own and through the monitor. A save-and-load round trip through a
 * cache file keeps each field, and a later update with no battery reading keeps the earlier
 * reading while taking the new connection state. Entries last updated more than 30 days ago are
 * gone once monitoring starts. Each test that touches files disposes its TestFolder with using,
 * because the folder also points the process environment at its temporary paths.
 */
using Xunit;
using static BluetoothConnect.Tests.TestSupport;

namespace BluetoothConnect.Tests;

public class DeviceCacheTests
{
    private const string HeadsetId = "BT::001A7DDA7113";

    [Fact]
    public async Task ASavedCacheLoadsBackAsItWas()
    {
        using var folder = new TestFolder();
        var headset = new BluetoothDeviceInfo { DeviceId = HeadsetId, DeviceName = "Headset", DeviceAddress = "00:1A:7D:DA:71:13", IsPaired = true, BatteryLevel = 80 };
        // The connection is set through UpdateConnectionState rather than the initializer, and the
        // loaded LastConnectedTime must then equal whatever that call set on the original.
        headset.UpdateConnectionState(true);
        var cache = new BluetoothDeviceCache();
        cache.AddOrUpdateDevice(headset);

        await cache.SaveAsync(folder.CacheFile);
        var loaded = new BluetoothDeviceCache();
        await loaded.LoadAsync(folder.CacheFile);

        var device = loaded.GetDevice(HeadsetId)!;
        // One tuple compares five fields in a single assertion; the battery is cast to int? so
        // both tuples have the same types.
        Assert.Equal(("Headset", "00:1A:7D:DA:71:13", true, true, (int?)80), (device.DeviceName, device.DeviceAddress, device.IsPaired, device.IsConnected, device.BatteryLevel));
        Assert.Equal(headset.LastConnectedTime, device.LastConnectedTime);
    }

    [Fact]
    public void AnUpdateWithoutABatteryKeepsTheLastReading()
    {
        var cache = new BluetoothDeviceCache();
        cache.AddOrUpdateDevice(new BluetoothDeviceInfo { DeviceId = HeadsetId, DeviceName = "Headset", BatteryLevel = 80, IsConnected = true });

        // The second update uses the same id with no battery and a disconnected state, so the
        // cache must merge it into the existing entry rather than replace the battery.
        cache.AddOrUpdateDevice(new BluetoothDeviceInfo { DeviceId = HeadsetId, DeviceName = "Headset", BatteryLevel = null, IsConnected = false });

        var device = cache.GetDevice(HeadsetId)!;
        Assert.Equal(80, device.BatteryLevel);
        Assert.False(device.IsConnected);
    }

    [Fact]
    public async Task EntriesOlderThan30DaysAreDroppedWhenMonitoringStarts()
    {
        using var folder = new TestFolder();
        // Ages are measured from BluetoothDeviceInfo.GetJapanNow rather than DateTime.Now, so the
        // written times use the same clock as the device info type.
        var now = BluetoothDeviceInfo.GetJapanNow();
        Directory.CreateDirectory(Path.GetDirectoryName(folder.CacheFile)!);
        // The raw JSON holds only DeviceId and LastUpdatedTime, in the sortable "s" format. At 31
        // days the old entry is past the 30-day limit, and at 29 days the recent one is inside it,
        // so exactly one entry goes.
        File.WriteAllText(folder.CacheFile,
            $"[{{\"DeviceId\":\"BT::OLD\",\"LastUpdatedTime\":\"{now.AddDays(-31):s}\"}}," +
            $"{{\"DeviceId\":\"BT::RECENT\",\"LastUpdatedTime\":\"{now.AddDays(-29):s}\"}}]");
        using var monitor = NewMonitor();
        await monitor.LoadDeviceCacheAsync(folder.CacheFile);

        // The snapshot is read right after StartMonitoring returns with no waiting, so the pruning
        // must already be done by then.
        monitor.StartMonitoring();

        Assert.Equal(new[] { "BT::RECENT" }, monitor.GetCachedDevicesSnapshot().Select(d => d.DeviceId));
    }
}
