namespace Cyvobex.Core.Data;

/// <summary>Injectable file-existence checks so album loading is unit-testable.</summary>
public sealed class AlbumFileProbe
{
    /// <summary>True when the path is an existing regular file (not a directory).</summary>
    public Func<string, bool> IsRegularFile { get; init; } = path => File.Exists(path);

    /// <summary>
    /// True when the path's root exists. False for an offline/unmounted drive, so albums on such
    /// drives can distinguish offline from genuinely gone.
    /// </summary>
    public Func<string, bool> IsVolumeAvailable { get; init; } = DefaultIsVolumeAvailable;

    public static bool DefaultIsVolumeAvailable(string path)
    {
        try
        {
            var root = Path.GetPathRoot(path);
            return !string.IsNullOrEmpty(root) && Directory.Exists(root);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Resolver for moved files; optional in tests / legacy entries without a reference.</summary>
    public IFileReferenceResolver? Resolver { get; init; }
}

/// <summary>Partition of an album's stored items into displayable and missing, without deleting anything.</summary>
/// <param name="Present">Existing files, plus entries whose file moved and was traced. Paths may be updated.</param>
/// <param name="Missing">Genuinely gone (no trace). Kept in storage.</param>
/// <param name="OfflineCount">Items whose volume is unmounted - unresolved but NOT classed as missing.</param>
/// <param name="Recovered">Old→new moves applied this load.</param>
public sealed record AlbumLoadResult(
    IReadOnlyList<AlbumItem> Present,
    IReadOnlyList<AlbumItem> Missing,
    int OfflineCount,
    IReadOnlyList<AlbumPathMove> Recovered);

/// <summary>
/// Splits an album's stored items into present vs missing, and repairs paths for files that moved on
/// disk.
///
/// Decision per item, in order:
///  1. A regular file at <see cref="AlbumItem.Path"/> → present (as stored).
///  2. Path gone but the volume is UNMOUNTED → <see cref="AlbumLoadResult.OfflineCount"/>, not missing.
///  3. Volume mounted, path gone, but the stored Reference still resolves to an existing file (moved)
///     → repaired in the database; present at the NEW path.
///  4. Volume mounted, no trace → missing.
/// </summary>
public static class AlbumLoader
{
    /// <summary>Loads the album's resolved items; if they can't be read, returns an empty result.</summary>
    public static AlbumLoadResult Load(CyvobexDatabase database, long albumId, AlbumFileProbe? probe = null)
    {
        probe ??= new AlbumFileProbe();

        IReadOnlyList<AlbumItem> items;
        try { items = database.GetAlbumItems(albumId); }
        catch { return new AlbumLoadResult(Array.Empty<AlbumItem>(), Array.Empty<AlbumItem>(), 0, Array.Empty<AlbumPathMove>()); }

        var present = new List<AlbumItem>();
        var missing = new List<AlbumItem>();
        var recovered = new List<AlbumPathMove>();
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int offline = 0;

        foreach (var item in items)
        {
            if (Safe(probe.IsRegularFile, item.Path))
            {
                if (seenPaths.Add(item.Path)) present.Add(item);
                continue;
            }

            if (!Safe(probe.IsVolumeAvailable, item.Path))
            {
                // Drive unmounted: leave it as-is; it is never counted as missing.
                offline++;
                continue;
            }

            var moved = item.Reference is { } r && probe.Resolver is not null
                ? ResolveMoved(probe, r) : null;
            if (moved is not null && !string.Equals(moved, item.Path, StringComparison.Ordinal))
            {
                recovered.Add(new AlbumPathMove(item.Path, moved));
                if (seenPaths.Add(moved)) present.Add(item with { Path = moved });
                continue;
            }

            missing.Add(item);
        }

        if (recovered.Count > 0)
        {
            try { database.UpdateAlbumPaths(recovered); }
            catch { /* still display the recovered paths this session */ }
        }

        return new AlbumLoadResult(present, missing, offline, recovered);
    }

    /// <summary>A resolved path that still exists on disk and is not in the Recycle Bin; else null.</summary>
    private static string? ResolveMoved(AlbumFileProbe probe, byte[] reference)
    {
        string? resolved;
        try { resolved = probe.Resolver!.Resolve(reference); }
        catch { return null; }
        if (string.IsNullOrEmpty(resolved) || IsInRecycleBin(resolved)) return null;
        return Safe(probe.IsRegularFile, resolved) ? resolved : null;
    }

    public static bool IsInRecycleBin(string path) =>
        path.Replace('/', '\\').Contains("\\$Recycle.Bin\\", StringComparison.OrdinalIgnoreCase);

    private static bool Safe(Func<string, bool> check, string path)
    {
        try { return check(path); } catch { return false; }
    }
}
