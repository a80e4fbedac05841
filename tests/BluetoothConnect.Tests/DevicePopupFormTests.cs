/*
 * Feeds the popup snapshots from a running monitor. With only an unpaired device, the popup shows
 * a single placeholder row. With twelve paired devices plus that device, it shows ten rows, with
 * the three connected devices first and their battery percentages. The body runs on its own STA
 * thread through OnUiThread, so WaitUntil can pump messages while the monitor picks up the
 * rewritten device file. The popup is then positioned near both corners of the primary working
 * area and must stay inside it.
 */
using Xunit;
using static BluetoothConnect.Tests.TestSupport;

namespace BluetoothConnect.Tests;

public class DevicePopupFormTests
{
    [Fact]
    public void ThePopupListsTenPairedDevicesConnectedFirstAndStaysOnTheScreen()
    {
        using var folder = new TestFolder();
        var phone = Device("AA:00:00:00:00:99", "Unpaired phone", paired: false, connected: true);
        folder.WriteDevices(phone);
        using var monitor = NewMonitor();
        monitor.StartMonitoring();

        OnUiThread(() =>
        {
            using var popup = new DevicePopupForm();
            popup.UpdateDevices(monitor.GetCachedDevicesSnapshot());
            // The phone is connected but unpaired, so it gets no row, and the popup shows only the
            // "no paired devices" text.
            Assert.Equal(new[] { "ペアリング済の機器はありません" }, Rows(popup));

            // Twelve paired devices, with indices 0 to 2 connected and batteries of 50 + i, plus
            // the phone, make 13 cache entries.
            folder.WriteDevices(Enumerable.Range(0, 12)
                .Select(i => Device($"AA:00:00:00:00:{i:D2}", $"Device {i}", connected: i < 3, battery: 50 + i))
                .Append(phone).ToArray());
            Assert.True(WaitUntil(() => monitor.GetCachedDevicesSnapshot().Count == 13));
            // As MainForm does when the popup opens: the batteries of connected devices are asked for.
            foreach (var device in monitor.GetCachedDevicesSnapshot().Where(d => d.IsConnected))
            {
                monitor.RequestBatteryRefresh(device.DeviceId);
            }
            // Only the three connected devices had a refresh requested, so exactly three battery
            // levels are expected.
            Assert.True(WaitUntil(() => monitor.GetCachedDevicesSnapshot().Count(d => d.BatteryLevel.HasValue) == 3));

            popup.UpdateDevices(monitor.GetCachedDevicesSnapshot());

            var rows = Rows(popup);
            Assert.Equal(10, rows.Count);
            // The order among the connected rows is not fixed, so they are sorted before
            // comparing; each row is name, two spaces, state, two spaces, percent.
            Assert.Equal(new[] { "Device 0  接続中  50%", "Device 1  接続中  51%", "Device 2  接続中  52%" }, rows.Take(3).OrderBy(r => r));
            // Disconnected rows show no percentage, although the device file gives every device a
            // battery.
            Assert.All(rows.Skip(3), row => Assert.Matches(@"^Device \d+  切断$", row));

            var workingArea = Screen.PrimaryScreen.WorkingArea;
            // The bottom-right pixel of the working area is the anchor that would push a popup
            // past the edge if it were not adjusted.
            popup.PositionNear(new Point(workingArea.Right - 1, workingArea.Bottom - 1));
            Assert.True(workingArea.Contains(popup.Bounds));
            popup.PositionNear(workingArea.Location);
            Assert.True(workingArea.Contains(popup.Bounds));
        });
    }

    private static List<string> Rows(DevicePopupForm popup)
    {
        // Labels are sorted by Top, because the order of the Controls collection need not match
        // the on-screen order.
        return popup.Controls.OfType<Label>().OrderBy(label => label.Top).Select(label => label.Text).ToList();
    }
}
