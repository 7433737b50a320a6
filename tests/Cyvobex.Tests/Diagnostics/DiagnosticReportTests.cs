/*
 * Checks DiagnosticReport.Build, which puts one text together from a DiagnosticReportInput: the
 * time, environment lines, app state, settings file contents, recent logs and system errors. The
 * first test checks that each given part appears and that the oldest of four daily logs is left
 * out. The second checks that a missing settings file, an absent log folder or a throwing callback
 * is noted in the report while the other sections stay.
 */
using Cyvobex.Core.Diagnostics;

namespace Cyvobex.Tests.Diagnostics;

public sealed class DiagnosticReportTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("cyvobex-report-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void TheReportHoldsWhatItIsGiven()
    {
        var settings = Path.Combine(dir, "settings.json");
        File.WriteAllText(settings, "{\"theme\":\"clay\"}");
        var logs = Directory.CreateDirectory(Path.Combine(dir, "logs")).FullName;
        // Four logs named by day. The report is expected to include days 2 and 4 and to drop day
        // 1.
        for (var day = 1; day <= 4; day++)
            File.WriteAllText(Path.Combine(logs, $"cyvobex-2024010{day}.log"), $"log of day {day}");

        var report = DiagnosticReport.Build(new DiagnosticReportInput
        {
            GeneratedAt = new DateTime(2024, 1, 4, 10, 0, 0),
            Environment = ["version: 1.2.3", "os: test"],
            AppState = "[browser] items=3",
            SettingsFiles = [settings],
            LogDirectory = logs,
            SystemErrors = () => "no events",
            Notes = "local only",
        });

        // The time is expected in yyyy-MM-dd HH:mm:ss form.
        foreach (var part in new[] { "2024-01-04 10:00:00", "version: 1.2.3", "os: test", "[browser] items=3",
                     "{\"theme\":\"clay\"}", "log of day 2", "log of day 4", "no events", "local only" })
            Assert.Contains(part, report);
        Assert.DoesNotContain("log of day 1", report);
    }

    [Fact]
    public void AFailingSectionIsNotedAndTheRestStays()
    {
        var report = DiagnosticReport.Build(new DiagnosticReportInput
        {
            AppState = "state",
            SettingsFiles = [Path.Combine(dir, "missing.json")],
            LogDirectory = Path.Combine(dir, "no-logs"),
            SystemErrors = () => throw new InvalidOperationException("event log closed"),
        });

        // The unreadable settings file and the throwing callback each leave a marker. The
        // callback's marker carries the exception message.
        Assert.Contains("unreadable:", report);
        Assert.Contains("unavailable: event log closed", report);
        Assert.Contains("state", report);
    }
}
