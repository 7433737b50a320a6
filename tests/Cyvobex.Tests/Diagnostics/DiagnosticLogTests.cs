/*
 * Checks DiagnosticLog and the static Diag front. Entries reach the file only while Diag.Log is
 * set, entries from parallel writers arrive as whole lines, and CommandLineText.Format quotes
 * arguments the way Windows parses a command line. Each test calls Flush with a timeout before
 * reading the file, so its entries are on disk first.
 */
using Cyvobex.Core.Diagnostics;

namespace Cyvobex.Tests.Diagnostics;

public sealed class DiagnosticLogTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "cyvobex-log-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }

    [Fact]
    public void DiagWritesToTheLogWhileOneIsSetAndDropsEntriesOtherwise()
    {
        var log = new DiagnosticLog(dir);
        Diag.Log = log;
        Diag.Warn("test-area", "first " + dir);
        Diag.Log = null;
        Diag.Error("test-area", "second " + dir);
        log.Flush(TimeSpan.FromSeconds(5));

        var text = File.ReadAllText(log.FilePath);
        Assert.Contains("WARN  [test-area] first " + dir, text);
        Assert.DoesNotContain("second " + dir, text);
    }

    [Fact]
    public void EntriesFromManyThreadsAllReachTheFileWhole()
    {
        var log = new DiagnosticLog(dir);

        Parallel.For(0, 400, i => log.Write(LogLevel.Info, "t", $"entry {i:D3}"));
        log.Flush(TimeSpan.FromSeconds(5));

        // The last nine characters of each line are "entry NNN". Sorting them removes the thread
        // order, and matching 0 to 399 shows that no entry was lost, split or repeated.
        var entries = File.ReadAllLines(log.FilePath).Select(l => l[^9..]).Order().ToList();
        Assert.Equal(Enumerable.Range(0, 400).Select(i => $"entry {i:D3}"), entries);
    }

    [Fact]
    public void CommandLinesAreQuotedTheWayWindowsReadsThem()
    {
        // Arguments with spaces are wrapped in quotes, and inner quotes become \". An empty
        // argument becomes "". A trailing backslash before the closing quote is doubled.
        Assert.Equal(
            """ffmpeg -i "C:\My Videos\a.mp4" "say \"hi\"" "" "C:\out dir\\" """.TrimEnd(),
            CommandLineText.Format("ffmpeg", ["-i", @"C:\My Videos\a.mp4", "say \"hi\"", "", @"C:\out dir\"]));
    }
}
