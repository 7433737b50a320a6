namespace Cyvobex.Core.Diagnostics;

/// <summary>How serious a diagnostic log entry is.</summary>
public enum LogLevel
{
    Info,
    Warn,
    Error,
}
