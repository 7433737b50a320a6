namespace Cyvobex.Core.Diagnostics;

/// <summary>
/// The diagnostic log every part writes to: entries go to <see cref="Log"/>, and are
/// dropped while none is set. Safe to call from any thread.
/// </summary>
public static class Diag
{
    private static DiagnosticLog? log;

    /// <summary>Where entries go; null (until the program sets one) drops them.</summary>
    public static DiagnosticLog? Log
    {
        get => Volatile.Read(ref log);
        set => Volatile.Write(ref log, value);
    }

    public static void Info(string area, string message) => Write(LogLevel.Info, area, message);

    public static void Warn(string area, string message) => Write(LogLevel.Warn, area, message);

    public static void Error(string area, string message) => Write(LogLevel.Error, area, message);

    public static void Write(LogLevel level, string area, string message) => Log?.Write(level, area, message);
}
