using System.Diagnostics.CodeAnalysis;

namespace Cyvobex.Core.Data;

/// <summary>
/// Representation of an <c>image</c> database record.
/// </summary>
public sealed record ImageRecord
{
    /// <summary>
    /// Internal image identifier.
    /// </summary>
    public long? Id { get; init; }

    /// <summary>
    /// Parent directory path.
    /// </summary>
    public required string Path { get; init; }

    /// <summary>
    /// Image name.
    /// </summary>
    public required string Filename { get; init; }

    /// <summary>
    /// File format used.
    /// </summary>
    public required string Format { get; init; }

    /// <summary>
    /// Image width in pixels.
    /// </summary>
    public int? Width { get; init; }

    /// <summary>
    /// Image height in pixels.
    /// </summary>
    public int? Height { get; init; }

    /// <summary>
    /// File size in bytes.
    /// </summary>
    public long FileSize { get; init; }

    /// <summary>
    /// Image creation time (Unix timestamp in seconds) from file system.
    /// </summary>
    public double? CreatedAt { get; init; }

    /// <summary>
    /// Last file modification time (Unix timestamp in seconds) from file system.
    /// </summary>
    public double ModifiedAt { get; init; }

    /// <summary>
    /// Path to thumbnail in cache directory.
    /// </summary>
    public string? ThumbnailPath { get; init; }

    /// <summary>
    /// Thumbnail last time (Unix Timestamp) modification from file system.
    /// </summary>
    public double? ThumbnailModifiedAt { get; init; }

    /// <summary>
    /// Hash value of the image file.
    /// </summary>
    public string? FileHash { get; init; }

    /// <summary>
    /// Perceptual feature data of the image.
    /// </summary>
    public byte[]? PerceptualFeature { get; init; }

    /// <summary>
    /// EXIF extracted data as JSON.
    /// </summary>
    public string? ExifJson { get; init; }

    /// <summary>
    /// Time (Unix timestamp) of the last scan.
    /// </summary>
    public double LastScannedAt { get; init; }
}
