using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Xunit;

// Tests share MainForm's static log path, the process environment and standard output.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BluetoothConnect.Tests;

/// <summary>
/// A temporary folder for one test: the device file that BLUETOOTH_DEVICES names, the
/// application-data folder (XDG_CONFIG_HOME) that holds the device cache, and log.txt.
/// </summary>
internal sealed class TestFolder : IDisposable
{
    public TestFolder()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("BLUETOOTH_DEVICES", DeviceFile);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        MainForm.logFilePath = LogFile;
        MainForm.logFileFirstWriteFlg = true;
    }

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "bt-test-" + Guid.NewGuid().ToString("N"));

    public string DeviceFile => Path.Combine(Root, "devices.json");

    public string LogFile => Path.Combine(Root, "log.txt");

    public string CacheFile => Path.Combine(Root, "config", "BluetoothConnect", "devicecache.json");

    public void WriteDevices(params object[] devices)
    {
        File.WriteAllText(DeviceFile, JsonSerializer.Serialize(devices));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BLUETOOTH_DEVICES", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Directory.Delete(Root, recursive: true);
    }
}

internal static class TestSupport
{
    /// <summary>
    /// Runs a test on a UI thread of its own, so that each form has its own message queue.
    /// </summary>
    public static void OnUiThread(Action test)
    {
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try
            {
                test();
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure is not null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>
    /// Pumps the thread's messages until the condition holds or the time is up.
    /// </summary>
    public static bool WaitUntil(Func<bool> condition, double seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            Application.DoEvents();
            if (condition())
            {
                return true;
            }
            Thread.Sleep(20);
        }
        return condition();
    }

    /// <summary>
    /// Pumps the thread's messages for the given time.
    /// </summary>
    public static void Pump(double seconds)
    {
        WaitUntil(() => false, seconds);
    }

    /// <summary>
    /// A monitor set up as MainForm sets it up, not yet started.
    /// </summary>
    public static BluetoothDeviceMonitor NewMonitor()
    {
        var monitor = new BluetoothDeviceMonitor();
        monitor.SetDevicePollInterval(TimeSpan.FromSeconds(1));
        return monitor;
    }

    public static T Field<T>(object instance, string name)
    {
        return (T)instance.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(instance)!;
    }

    public static object Device(string address, string name, bool paired = true, bool connected = false, bool lowEnergy = false, int? battery = null)
    {
        return new { Address = address, Name = name, Paired = paired, Connected = connected, LowEnergy = lowEnergy, BatteryLevel = battery };
    }
}
