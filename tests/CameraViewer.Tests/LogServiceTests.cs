/*
 * Tests the static LogService. Lines and exceptions are queued and must reach a log file once
 * Flush runs. Pruning must keep just the newest files that match a pattern. The first test moves
 * logging into a fresh temp directory, so the single .log file it reads can only come from this
 * run.
 */
using WelbeTia.Services;

namespace WelbeTia.Tests;

// Job 13: logs and crash reports under %AppData%/CameraViewer.
public class LogServiceTests
{
    [Fact]
    public void QueuedLinesAndExceptions_ReachTheFileOnFlush()
    {
        var dir = TestPaths.NewTempDir();
        // The log directory is redirected before anything is queued, so nothing from this test
        // lands in the usual folder.
        LogService.SetLogDirectory(dir, removeExeDirectory: true);
        LogService.Add("camera started");
        try { throw new InvalidOperationException("decoder lost"); }
        catch (Exception ex) { LogService.Add(ex); }

        LogService.Flush();

        var text = File.ReadAllText(Assert.Single(Directory.GetFiles(dir, "*.log")));
        Assert.Contains("camera started", text);
        Assert.Contains("System.InvalidOperationException: decoder lost", text);
        // The test method's own name has to appear, so the exception is written with its stack
        // trace and not only its type and message.
        Assert.Contains(nameof(QueuedLinesAndExceptions_ReachTheFileOnFlush), text);
    }

    [Fact]
    public void PruneOldFiles_KeepsTheNewestMatchingFiles()
    {
        var dir = TestPaths.NewTempDir();
        for (int i = 0; i < 5; i++)
        {
            var path = Path.Combine(dir, $"crash_{i}.log");
            File.WriteAllText(path, "x");
            // Write times rise with i, so crash_4 is newest and crash_3 next, and with a keep
            // count of 2 only those two survive.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(i));
        }
        // This file does not match the pattern and must be left untouched.
        File.WriteAllText(Path.Combine(dir, "other.txt"), "x");

        LogService.PruneOldFiles(dir, "crash_*.log", 2);

        // The names are sorted, so the comparison does not depend on the order GetFiles returns.
        Assert.Equal(new[] { "crash_3.log", "crash_4.log", "other.txt" }, Directory.GetFiles(dir).Select(Path.GetFileName).Order());
    }
}
