/*
 * Runs MainForm on its own STA thread against a temporary device file and checks the tray
 * application end to end. Showing the form puts a visible icon with About and Exit items in the
 * tray and starts a monitor that sees the connected headset. About opens one modal window with the
 * assembly version. Exit hides the icon, drops the monitor and writes the cache file. A connect
 * and a disconnect each print one toast line to standard output and write log entries. Private
 * fields are read by name through Field.
 */
using Xunit;
using static BluetoothConnect.Tests.TestSupport;

namespace BluetoothConnect.Tests;

public class MainFormTests
{
    private const string HeadsetAddress = "00:1A:7D:DA:71:13";
    private const string HeadsetId = "BT::001A7DDA7113";

    [Fact]
    public void StartPutsTheIconInTheTrayAndStartsMonitoring()
    {
        using var folder = new TestFolder();
        folder.WriteDevices(Device(HeadsetAddress, "Headset", connected: true));

        OnUiThread(() =>
        {
            using var form = new MainForm();
            form.Show();

            var notifyIcon = Field<NotifyIcon>(form, "notifyIcon");
            Assert.True(notifyIcon.Visible);
            Assert.NotNull(notifyIcon.Icon);
            Assert.Equal(new[] { "About(&A)", "終了(&X)" },
                notifyIcon.ContextMenuStrip!.Items.Cast<ToolStripItem>().Select(item => item.Text));

            var monitor = Field<BluetoothDeviceMonitor>(form, "_deviceMonitor");
            // The headset is already in the cache right after Show, with no waiting, so showing
            // the form started monitoring and a first scan.
            var headset = Assert.Single(monitor.GetCachedDevicesSnapshot());
            Assert.Equal(HeadsetId, headset.DeviceId);
            Assert.True(headset.IsConnected);
        });
    }

    [Fact]
    public void AboutShowsTheAssemblyVersionInOneWindowAtATime()
    {
        using var folder = new TestFolder();

        OnUiThread(() =>
        {
            using var form = new MainForm();
            form.Show();
            var aboutMenuItem = Field<ToolStripMenuItem>(form, "aboutMenuItem");
            var openWindows = 0;
            var versionText = string.Empty;

            // The About window is modal: the second click and the checks run inside its loop.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                aboutMenuItem.PerformClick();
                var windows = Application.OpenForms.OfType<About>().ToList();
                openWindows = windows.Count;
                versionText = Field<Label>(windows[0], "versionLabel").Text;
                windows[0].Close();
            };
            timer.Start();
            aboutMenuItem.PerformClick();

            // The second click, made while a window was open, must not have opened another one.
            Assert.Equal(1, openWindows);
            Assert.Equal("ver. " + typeof(MainForm).Assembly.GetName().Version, versionText);
            // Once the window has closed, the form's reference to it is cleared.
            Assert.Null(Field<About?>(form, "_aboutForm"));
        });
    }

    [Fact]
    public void ExitStopsMonitoringHidesTheIconAndSavesTheCache()
    {
        using var folder = new TestFolder();
        folder.WriteDevices(Device(HeadsetAddress, "Headset", connected: true));

        OnUiThread(() =>
        {
            using var form = new MainForm();
            form.Show();
            var notifyIcon = Field<NotifyIcon>(form, "notifyIcon");
            // Half a second of pumping lets the monitor record the headset before Exit saves the
            // cache.
            Pump(0.5);

            Field<ToolStripMenuItem>(form, "exitMenuItem").PerformClick();

            Assert.False(notifyIcon.Visible);
            // Exit both stops the monitor and clears the field that held it.
            Assert.Null(Field<BluetoothDeviceMonitor?>(form, "_deviceMonitor"));
            Assert.Contains(HeadsetId, File.ReadAllText(folder.CacheFile));
        });
    }

    [Fact]
    public void ConnectAndDisconnectShowAToastAndWriteTheLog()
    {
        using var folder = new TestFolder();
        folder.WriteDevices(Device(HeadsetAddress, "Headset"));
        // The battery was read in an earlier run and comes from the device cache.
        Directory.CreateDirectory(Path.GetDirectoryName(folder.CacheFile)!);
        // The device file gives no battery, while this cache entry gives 80, so the 80% in the
        // toasts can only come from the cache.
        File.WriteAllText(folder.CacheFile,
            "[{\"DeviceId\":\"" + HeadsetId + "\",\"DeviceName\":\"Headset\",\"IsPaired\":true,\"BatteryLevel\":80}]");
        var output = new StringWriter();
        var standardOutput = Console.Out;
        // Toasts go to Console.Out and are captured here; the finally block restores the real
        // output even if the test fails, since tests share standard output.
        Console.SetOut(output);

        try
        {
            OnUiThread(() =>
            {
                using var form = new MainForm();
                form.Show();
                // 3.5 seconds outlasts the quiet period after start, during which changes are
                // recorded but not reported, so the next change is announced.
                Pump(3.5);

                folder.WriteDevices(Device(HeadsetAddress, "Headset", connected: true));
                Assert.True(WaitUntil(() => output.ToString().Contains("接続されました")));
                folder.WriteDevices(Device(HeadsetAddress, "Headset"));
                Assert.True(WaitUntil(() => output.ToString().Contains("切断されました")));
            });
        }
        finally
        {
            Console.SetOut(standardOutput);
        }

        // Exactly two toast lines are expected; the disconnect toast repeats the cached 80%
        // followed by a bracketed note.
        var toasts = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(new[]
        {
            $"[{HeadsetId}] Headset | 接続されました バッテリー: 80%",
            $"[{HeadsetId}] Headset | 切断されました バッテリー: 80% (最終取得値)"
        }, toasts);
        var log = File.ReadAllText(folder.LogFile);
        Assert.Contains("Bluetooth機器の接続を検知しました。", log);
        Assert.Contains("機器名: Headset", log);
        Assert.Contains("DeviceId: " + HeadsetId, log);
        Assert.Contains("Bluetooth機器の切断を検知しました。", log);
    }
}
