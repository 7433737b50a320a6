using System.Windows.Media.Imaging;
using Cyvobex.Core.Scanning;

namespace Cyvobex.Core.Imaging;

/// <summary>Which rung of <see cref="ThumbnailService"/>'s ladder produced a thumbnail.</summary>
public enum ThumbnailSource
{
    None,
    DiskCache,
    SystemCache,
    Embedded,
    SystemThumbnail,
    External,
    Decoded,
    SystemIcon,
}

/// <summary>A thumbnail to make. The file facts are optional: missing ones are read from disk.</summary>
public sealed record ThumbnailRequest(string Path, int Size, DateTime? ModifiedUtc, FileAttributes? Attributes, MediaKind? Kind)
{
    /// <summary>A request that reuses what a folder scan already knows about the file.</summary>
    public static ThumbnailRequest For(FileEntry entry, int size) =>
        new(entry.Path, size, entry.ModifiedUtc, entry.Attributes, entry.Kind);
}

/// <summary>A thumbnail (frozen), where it came from, and why a decode failed if one did.</summary>
public sealed record ThumbnailResult(BitmapSource? Image, ThumbnailSource Source, ImageDecodeError? Error);

/// <summary>How <see cref="ThumbnailService"/> works.</summary>
public sealed record ThumbnailServiceOptions
{
    /// <summary>Where decoded thumbnails are kept between runs; null = no disk cache.</summary>
    public string? CacheDirectory { get; init; }

    /// <summary>JPEG quality of the disk cache's files.</summary>
    public int JpegQuality { get; init; } = 85;

    /// <summary>Workers for the cache reads, shell extractors and ordinary decodes.</summary>
    public int MaxConcurrency { get; init; } = Math.Clamp(Environment.ProcessorCount / 2, 2, 4);

    /// <summary>Workers for the slow decodes (HEIF, AVIF, RAW), kept apart so they cannot starve the rest.</summary>
    public int SlowDecodeConcurrency { get; init; } = 1;

    /// <summary>Ask Explorer's thumbnail cache before decoding.</summary>
    public bool UseSystemCache { get; init; } = true;

    /// <summary>An embedded thumbnail is used when its long edge is at least this share of the asked size.</summary>
    public double EmbeddedThumbnailMinRatio { get; init; } = 0.75;

    /// <summary>Makes a video thumbnail when the shell has none (path, size, cancellation).</summary>
    public Func<string, int, CancellationToken, BitmapSource?>? ExternalProvider { get; init; }
}
