/*
 * Hidden and system entries are excluded unless these flags are set.
 */
namespace Cyvobex.Core.Scanning;

public sealed record FolderScanOptions
{
    public bool IncludeHidden { get; init; }
    public bool IncludeSystem { get; init; }

    public static FolderScanOptions Default { get; } = new();
}
