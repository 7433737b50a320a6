using System.Globalization;

namespace Cyvobex.Core.Diagnostics;

/// <summary>
/// A marker file in the log directory that lives as long as a run does. A marker still
/// there at the next start means the previous run did not exit normally (crash, kill, power).
/// </summary>
public sealed record SessionMarker(int Pid, string Version, DateTime StartedAt)
{
    private const string FileName = "session.marker";

    /// <summary>Writes this run's marker and returns the one a previous run left behind, or null.</summary>
    public static SessionMarker? Begin(string logDir, int pid, string version, DateTime startedAt)
    {
        var path = Path.Combine(logDir, FileName);
        var previous = Read(path);
        Directory.CreateDirectory(logDir);
        File.WriteAllLines(path, [pid.ToString(CultureInfo.InvariantCulture), version, startedAt.ToString("O", CultureInfo.InvariantCulture)]);
        return previous;
    }

    /// <summary>A normal exit: removes the marker.</summary>
    public static void End(string logDir) => File.Delete(Path.Combine(logDir, FileName));

    private static SessionMarker? Read(string path)
    {
        if (!File.Exists(path)) return null;
        var lines = File.ReadAllLines(path);
        // An unreadable marker still says the run did not end normally.
        return new SessionMarker(
            lines.Length > 0 && int.TryParse(lines[0], CultureInfo.InvariantCulture, out var pid) ? pid : 0,
            lines.Length > 1 ? lines[1] : "?",
            lines.Length > 2 && DateTime.TryParse(lines[2], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at) ? at : default);
    }
}
