/*
 * Checks MainForm's log writer against a log file in a temporary folder. The first write of a run
 * adds one border line, and a file of 22000 bytes or more loses its oldest run. An error passed to
 * the monitor's log event is written together with its exception text and stack trace. TestFolder
 * resets MainForm's static log path and first-write flag, so each test starts as a new run.
 */
using System.Reflection;
using Xunit;
using static BluetoothConnect.Tests.TestSupport;

namespace BluetoothConnect.Tests;

public class LogFileTests
{
    private const string Border = "-----------------------------------------------------------------------------";

    [Fact]
    public void ANewRunIsSeparatedFromThePreviousOneByOneBorder()
    {
        using var folder = new TestFolder();
        File.WriteAllText(folder.LogFile, "2026/12/01 10:00:00\tprevious run\r\n");
        using var form = new MainForm();

        form.OutLogFile("first");
        form.OutLogFile("second");

        var lines = File.ReadAllLines(folder.LogFile);
        // The previous run's line, the border, and two entries make four lines, which shows the
        // border comes once per run and not once per write.
        Assert.Equal(4, lines.Length);
        Assert.Equal(Border, lines[1]);
        Assert.EndsWith("\tfirst", lines[2]);
        Assert.EndsWith("\tsecond", lines[3]);
    }

    [Fact]
    public void TheOldestRunIsCutWhileTheFileIs22000BytesOrMore()
    {
        using var folder = new TestFolder();
        // Each oldest-run line is 101 characters plus a line break, about 12360 bytes over 120
        // lines, and the last run adds about 12120 more. The file is over 22000 bytes, while the
        // last run alone is under it.
        var oldestRun = Enumerable.Repeat("oldest run " + new string('x', 90), 120);
        var lastRun = Enumerable.Repeat("last run " + new string('y', 90), 120);
        File.WriteAllLines(folder.LogFile, oldestRun.Append(Border).Concat(lastRun));
        using var form = new MainForm();

        form.OutLogFile("this run");

        var log = File.ReadAllText(folder.LogFile);
        Assert.DoesNotContain("oldest run", log);
        // The file starts with the last run's text, so the oldest run's border line was cut along
        // with the run.
        Assert.StartsWith("last run", log);
        Assert.Contains("\tthis run", log);
    }

    [Fact]
    public void AMonitorErrorIsLoggedWithItsStackTrace()
    {
        using var folder = new TestFolder();
        using var form = new MainForm();
        Exception error;
        try
        {
            throw new InvalidOperationException("enumeration failed");
        }
        catch (InvalidOperationException ex)
        {
            error = ex;
        }

        // RaiseLogRequested is non-public, so it is found by reflection, and the exact (string,
        // Exception) parameter list selects that overload.
        var raiseLogRequested = typeof(BluetoothDeviceMonitor).GetMethod("RaiseLogRequested",
            BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(string), typeof(Exception) }, null)!;
        // The call goes to the monitor MainForm created, so the message reaches the log through
        // the form's own handler.
        raiseLogRequested.Invoke(Field<BluetoothDeviceMonitor>(form, "_deviceMonitor"), new object[] { "Bluetooth監視で例外が発生しました。", error });

        var log = File.ReadAllText(folder.LogFile);
        Assert.Contains("Bluetooth監視で例外が発生しました。", log);
        Assert.Contains("System.InvalidOperationException: enumeration failed", log);
        // The exception was thrown in this method, so finding its name in the log shows the stack
        // trace was written.
        Assert.Contains(nameof(AMonitorErrorIsLoggedWithItsStackTrace), log);
    }
}
