using System.Text;

namespace Cyvobex.Core.Diagnostics;

/// <summary>The text report a user exports and sends with a problem: environment, state, settings and recent logs.</summary>
public static class DiagnosticReport
{
    /// <summary>How many of the newest day logs are copied in.</summary>
    public const int LogFiles = 3;

    public static string Build(DiagnosticReportInput input)
    {
        var report = new StringBuilder();
        report.AppendLine("Cyvobex diagnostic report");
        report.AppendLine($"generated: {input.GeneratedAt:yyyy-MM-dd HH:mm:ss}");
        report.AppendLine(input.Notes);
        Section(report, "environment").AppendJoin(System.Environment.NewLine, input.Environment).AppendLine();
        Section(report, "app state").AppendLine(input.AppState.TrimEnd());
        Section(report, "settings");
        foreach (var file in input.SettingsFiles)
            report.AppendLine("--- " + file).AppendLine(ReadText(file));
        Section(report, "logs");
        var logs = Directory.Exists(input.LogDirectory)
            ? Directory.GetFiles(input.LogDirectory, "*.log").OrderDescending(StringComparer.OrdinalIgnoreCase).Take(LogFiles).Reverse()
            : [];
        foreach (var file in logs)
            report.AppendLine("--- " + file).AppendLine(ReadText(file));
        Section(report, "system errors");
        try { report.AppendLine(input.SystemErrors()); }
        catch (Exception e) { report.AppendLine("unavailable: " + e.Message); }
        return report.ToString();
    }

    private static StringBuilder Section(StringBuilder report, string title)
        => report.AppendLine().AppendLine($"===== {title} =====");

    /// <summary>Reads a file another writer may hold open (the day log is appended to).</summary>
    private static string ReadText(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new StreamReader(stream).ReadToEnd().TrimEnd();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return "unreadable: " + e.Message;
        }
    }
}
