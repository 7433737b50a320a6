/*
 * Holds one row of a rename plan, and its status decides whether the row counts as a name change
 * and whether it shows as a conflict.
 */
namespace Cyvobex.Core.Rename;

/// <summary>计划里的一行：原路径、原名、新名和这一行的状态。</summary>
public sealed record RenamePlanItem(string Path, string OldName, string NewName, RenameStatus Status, string? Message = null)
{
    /// <summary>
    /// When GetDirectoryName returns null, as for a root path, the result is just NewName.
    /// </summary>
    public string NewPath => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path) ?? "", NewName);

    public bool ExtensionChanged { get; init; }
    public bool UsedTakenFallback { get; init; }

    public bool NameDiffers => Status is RenameStatus.Rename or RenameStatus.ConflictInBatch or RenameStatus.ConflictOnDisk
        or RenameStatus.SourceMissing;

    /// <summary>
    /// AccessDenied is a conflict but not a name change, while SourceMissing counts as both.
    /// </summary>
    public bool IsConflict => Status is RenameStatus.ConflictInBatch or RenameStatus.ConflictOnDisk
        or RenameStatus.SourceMissing or RenameStatus.AccessDenied;
}
