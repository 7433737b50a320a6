namespace Cyvobex.Core.Data;

/// <summary>
/// A hand-picked set of images. Membership is explicit per image, and an image can live in any
/// number of albums.
/// </summary>
public sealed record Album(long Id, string Name, double CreatedAt, int SortIndex);

/// <summary>
/// One image's membership in an album, keyed by path. A reference is recorded so that if a file is
/// later moved on disk it can be traced back to its album entry.
/// </summary>
public sealed record AlbumItem(long AlbumId, string Path, byte[]? Reference, double AddedAt)
{
    public bool Equals(AlbumItem? other)
    {
        if (other is not null && AlbumId == other.AlbumId && Path == other.Path && AddedAt == other.AddedAt)
        {
            if (Reference is not null)
                return other.Reference is not null && Reference.AsSpan().SequenceEqual(other.Reference);
            return other.Reference is null;
        }
        return false;
    }

    public override int GetHashCode() => HashCode.Combine(AlbumId, Path, AddedAt);
}

/// <summary>How many images one add attempted to include, and what was left out.</summary>
/// <param name="Added">Newly included items.</param>
/// <param name="AlreadyInAlbum">Skipped because they were already in the album.</param>
/// <param name="SkippedNotFile">Skipped because they are no longer a file on disk.</param>
public sealed record AlbumAddResult(
    IReadOnlyList<AlbumItem> Added, int AlreadyInAlbum, int SkippedNotFile);

/// <summary>
/// Free-tier gate: 1 album; more albums are Pro.
/// </summary>
public static class AlbumPolicy
{
    /// <summary>Number of albums a free user may have.</summary>
    public const int FreeAlbumLimit = 1;

    public static bool CanCreateAlbum(int existingCount, bool isPro) =>
        isPro || existingCount < FreeAlbumLimit;
}
