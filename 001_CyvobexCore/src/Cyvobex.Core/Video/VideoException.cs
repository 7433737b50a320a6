namespace Cyvobex.Core.Video;

/// <summary>
/// A single user-facing failure from an edit: the message shown to the user,
/// and any diagnostic detail (FFmpeg's stderr tail) for the log.
/// </summary>
public sealed class VideoException : Exception
{
    public VideoException(string userMessage, string? detail = null) : base(userMessage)
        => Detail = detail;

    /// <summary>Diagnostic text — safe to show, but not the headline.</summary>
    public string? Detail { get; }
}
