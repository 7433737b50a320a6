/*
 * Classifies file extensions as image, video or other using case-insensitive sets, after
 * normalizing them to lowercase without a leading dot. Raw camera formats count as images and can
 * also be tested on their own.
 */
namespace Cyvobex.Core.Scanning;

public enum MediaKind
{
    Other,
    Image,
    Video
}

public static class MediaTypes
{
    // Camera raw formats: classified as Image, and also reported separately through IsRaw.
    public static IReadOnlySet<string> RawExtensions { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "raw", "cr2", "cr3", "nef", "arw", "dng", "orf", "rw2", "raf", "srw", "pef"
    };

    /// <summary>
    /// Raw formats are merged into this set, so KindOf reports them as Image.
    /// </summary>
    public static IReadOnlySet<string> ImageExtensions { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "jpg", "jpeg", "png", "heic", "heif", "avif", "webp", "gif", "tiff", "tif", "bmp"
    }.Concat(RawExtensions).ToHashSet(StringComparer.OrdinalIgnoreCase);

    public static IReadOnlySet<string> VideoExtensions { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "mp4", "mov", "m4v", "3gp", "3g2", "mpg", "mpeg", "mts", "m2ts", "mkv", "webm", "avi", "wmv", "flv"
    };

    public static MediaKind KindOf(string extension)
    {
        var ext = Normalize(extension);
        // Null or empty input is classified as Other.
        if (ext.Length == 0) return MediaKind.Other;
        if (ImageExtensions.Contains(ext)) return MediaKind.Image;
        if (VideoExtensions.Contains(ext)) return MediaKind.Video;
        return MediaKind.Other;
    }

    public static bool IsRaw(string extension) => RawExtensions.Contains(Normalize(extension));

    public static string Normalize(string? extension)
    {
        if (string.IsNullOrEmpty(extension)) return "";
        // Only one leading dot is removed: ".JPG" becomes "jpg", but "..x" becomes ".x".
        return (extension.StartsWith('.') ? extension[1..] : extension).ToLowerInvariant();
    }
}
