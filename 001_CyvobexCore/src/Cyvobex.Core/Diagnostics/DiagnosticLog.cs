using System.Globalization;

namespace Cyvobex.Core.Diagnostics;

/// <summary>
/// A day's log file in <c>logDir</c> (<c>cyvobex-yyyyMMdd.log</c>), one line per entry.
/// Writers only queue the line; one background task appends the queue to the file,
/// so a caller never waits on the disk. A write that fails drops its lines.
/// </summary>
public sealed class DiagnosticLog
{
    private readonly object gate = new();
    private readonly Queue<string> pending = new();
    private Task writer = Task.CompletedTask;
    private bool draining;

    public DiagnosticLog(string logDir)
    {
        Directory.CreateDirectory(logDir);
        FilePath = Path.Combine(logDir, $"cyvobex-{DateTime.Now:yyyyMMdd}.log");
    }

    /// <summary>The file the entries go to.</summary>
    public string FilePath { get; }

    public void Write(LogLevel level, string area, string message)
    {
        var line = string.Create(CultureInfo.InvariantCulture,
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level.ToString().ToUpperInvariant(),-5} [{area}] {message}");
        lock (gate)
        {
            pending.Enqueue(line);
            if (draining) return;
            draining = true;
            writer = Task.Run(Drain);
        }
    }

    /// <summary>Waits up to <paramref name="timeout"/> for the queued lines to reach the file.</summary>
    public void Flush(TimeSpan timeout)
    {
        Task current;
        lock (gate) current = writer;
        current.Wait(timeout);
    }

    private void Drain()
    {
        while (true)
        {
            string[] lines;
            lock (gate)
            {
                if (pending.Count == 0)
                {
                    draining = false;
                    return;
                }
                lines = [.. pending];
                pending.Clear();
            }
            try
            {
                // Shared, so that a second instance can append to the same day's file.
                using var file = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                using var text = new StreamWriter(file);
                foreach (var line in lines) text.WriteLine(line);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // the log must never take the program down
            }
        }
    }
}
