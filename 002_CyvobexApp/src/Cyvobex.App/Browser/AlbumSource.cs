using Cyvobex.Core.Data;
using Cyvobex.Core.Scanning;

namespace Cyvobex.App.Browser;

/// <summary>What an album load found besides its present members.</summary>
public sealed record AlbumLoadInfo(long AlbumId, IReadOnlyList<AlbumItem> Missing, int OfflineCount);

/// <summary>Lists an album's members: <see cref="AlbumLoader"/> splits them into
/// present (following moved files through the file references) and missing, and
/// <see cref="Loaded"/> reports the missing and offline counts (on the pool thread).</summary>
public sealed class AlbumSource(Func<CyvobexDatabase> database, Func<IFileReferenceResolver?> resolver) : IBrowseSource
{
    public event Action<AlbumLoadInfo>? Loaded;

    public bool CanLoad(BrowseLocation location) => location is AlbumLocation;

    public BrowseListing Load(BrowseLocation location, CancellationToken cancellationToken)
    {
        var album = (AlbumLocation)location;
        // AlbumLoader runs to completion before cancellation is checked, so a superseded load
        // still finishes its database pass and is dropped only afterwards.
        AlbumLoadResult result = AlbumLoader.Load(database(), album.Id, new AlbumFileProbe { Resolver = resolver() });
        cancellationToken.ThrowIfCancellationRequested();
        // OfType drops the null entries, and directories are filtered out, so an album lists only
        // files and its folder list is always empty.
        List<FileEntry> files = result.Present.Select(i => FolderScanner.Entry(i.Path))
            .OfType<FileEntry>().Where(e => !e.IsDirectory).ToList();
        // Raised on the pool thread, before the listing is returned; handlers must marshal to the
        // UI themselves.
        Loaded?.Invoke(new AlbumLoadInfo(album.Id, result.Missing, result.OfflineCount));
        return new BrowseListing([], files);
    }
}
