using Cyvobex.Core.Diagnostics;

namespace Cyvobex.App.Services;

/// <summary>The App's log: handed on to the Core's <see cref="Diag"/>, so one log holds both.</summary>
public static class AppLog
{
    /// <summary>
    /// Each call only forwards to Diag with the area unchanged, so App and Core entries share one
    /// log.
    /// </summary>
    public static void Write(string area, string message) => Diag.Info(area, message);

    public static void Warn(string area, string message) => Diag.Warn(area, message);

    public static void Error(string area, string message) => Diag.Error(area, message);
}
