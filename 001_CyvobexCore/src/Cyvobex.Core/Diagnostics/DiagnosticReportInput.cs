namespace Cyvobex.Core.Diagnostics;

/// <summary>What goes into a <see cref="DiagnosticReport"/>.</summary>
public sealed class DiagnosticReportInput
{
    public DateTime GeneratedAt { get; init; }

    /// <summary>"name: value" lines about the machine and the program.</summary>
    public IReadOnlyList<string> Environment { get; init; } = [];

    /// <summary>A summary of the program's state.</summary>
    public string AppState { get; init; } = "";

    /// <summary>Settings files copied into the report whole.</summary>
    public IReadOnlyList<string> SettingsFiles { get; init; } = [];

    /// <summary>Where the day logs are; the newest ones are copied in.</summary>
    public string LogDirectory { get; init; } = "";

    /// <summary>Reads the system's error events; asked only while the report is built.</summary>
    public Func<string> SystemErrors { get; init; } = () => "";

    /// <summary>A note for the reader at the top.</summary>
    public string Notes { get; init; } = "";
}
