namespace Cyvobex.Core.FileOps;

/// <summary>The outcome of asking the Restart Manager who holds a file.</summary>
public enum FileLockQueryStatus
{
    /// <summary>Programs hold the file: see <see cref="FileLockQueryResult.Holders"/>.</summary>
    Found,
    NoneFound,
    /// <summary>A folder: the Restart Manager cannot tell who holds files inside it.</summary>
    Folder,
    Failed,
    TimedOut,
    Cancelled,
}

/// <summary>A process that holds a file.</summary>
/// <param name="ProcessName">The executable's name without ".exe"; empty when it could not be read.</param>
/// <param name="AppName">The name the Restart Manager gives the application.</param>
/// <param name="ServiceShortName">The service's short name when the holder is a service.</param>
public sealed record FileLockHolder(int ProcessId, string ProcessName, string AppName, string? ServiceShortName)
{
    public bool IsService => ServiceShortName is not null;

    public string DisplayName => AppName.Length > 0 ? AppName : ServiceShortName ?? ProcessName;
}

/// <param name="Error">Why the query failed, for <see cref="FileLockQueryStatus.Failed"/>.</param>
public sealed record FileLockQueryResult(FileLockQueryStatus Status, IReadOnlyList<FileLockHolder> Holders, string? Error)
{
    public static FileLockQueryResult Of(FileLockQueryStatus status, string? error = null) =>
        new(status, Array.Empty<FileLockHolder>(), error);
}
