namespace Cyvobex.Core.Video;

/// <summary>
/// Extensions that mean "video" to the organiser. The extension set is fixed
/// up front, so classification does not depend on whether FFmpeg is present.
/// </summary>
public static class VideoFormats
{
    public static IReadOnlyList<string> Extensions { get; } =
    [
        "mp4", "mov", "m4v", "3gp", "3g2", "mpg", "mpeg", "mts", "m2ts", "mkv", "webm", "avi", "wmv", "flv",
    ];

    private static readonly HashSet<string> Set = new(Extensions, StringComparer.OrdinalIgnoreCase);

    public static bool IsVideoExtension(string? extension)
        => !string.IsNullOrEmpty(extension) && Set.Contains(extension.TrimStart('.'));

    public static bool IsVideoFile(string path)
        => IsVideoExtension(Path.GetExtension(path));
}
