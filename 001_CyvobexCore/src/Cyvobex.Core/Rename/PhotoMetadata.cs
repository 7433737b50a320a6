/*
 * Holds photo details for building new names, and any field that could not be read is null.
 */
namespace Cyvobex.Core.Rename;

/// <summary>从照片里读出来的、改名时可以用的信息，读不到的项为 null。</summary>
public sealed record PhotoMetadata
{
    public DateTime? Taken { get; init; }
    public string? CameraMake { get; init; }
    public string? CameraModel { get; init; }
    public string? Lens { get; init; }
    public int? Iso { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }

    /// <summary>
    /// This single instance has every field null and is returned when reading fails.
    /// </summary>
    public static PhotoMetadata Empty { get; } = new();
}
