/*
 * Immutable init-only settings for writing out an edited image, with quality defaulting to 92.
 */
namespace Cyvobex.Core.Editing;

public sealed record ImageExportOptions
{
    public ImageOutputFormat Format { get; init; }
    public int Quality { get; init; } = 92;
    public string? MetadataSourcePath { get; init; }
    public bool OverwriteExisting { get; init; }
}
