/*
 * Checks SessionMarker, which stores a session's process id, version and start time in a folder.
 * Begin returns the marker left by an earlier session that never called End, or null when there is
 * none. End clears the marker, so the next Begin reports nothing.
 */
using Cyvobex.Core.Diagnostics;

namespace Cyvobex.Tests.Diagnostics;

public sealed class SessionMarkerTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "cyvobex-marker-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

    [Fact]
    public void AMarkerLeftBehindIsReportedAtTheNextStart()
    {
        var started = new DateTime(2024, 5, 6, 7, 8, 9);
        Assert.Null(SessionMarker.Begin(dir, 1234, "1.2.3", started));

        var previous = SessionMarker.Begin(dir, 5678, "1.2.4", DateTime.Now);

        // The marker from the first Begin comes back with equal values, even though a new session
        // has started.
        Assert.Equal(new SessionMarker(1234, "1.2.3", started), previous);
    }

    [Fact]
    public void ANormalExitLeavesNothingToReport()
    {
        SessionMarker.Begin(dir, 1234, "1.2.3", DateTime.Now);
        SessionMarker.End(dir);

        Assert.Null(SessionMarker.Begin(dir, 5678, "1.2.4", DateTime.Now));
    }
}
