/*
 * Checks AlbumLoader.Load against a real SQLite album database in a temp folder, using a resolver
 * whose references are bare file names. Files are added to an album and then moved, deleted or
 * placed on a volume reported unavailable. The load must sort each entry into present, missing or
 * offline, and write recovered moves back to the database so later reads see the new path.
 */
using System.Text;
using Cyvobex.Core.Data;

namespace Cyvobex.Tests.Browsing;

public sealed class AlbumLoaderTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("cyvobex-album-").FullName;

    public void Dispose() => Directory.Delete(dir, recursive: true);

    /// <summary>References are the file's name; resolving finds it wherever it now is under the folder.</summary>
    private sealed class NameResolver(string root) : IFileReferenceResolver
    {
        public byte[]? CreateReference(string path) => Encoding.UTF8.GetBytes(Path.GetFileName(path));

        /// <summary>
        /// This takes the first match of a recursive search, so two files with the same name under
        /// the root resolve to whichever is enumerated first.
        /// </summary>
        public string? Resolve(byte[] reference) =>
            Directory.EnumerateFiles(root, Encoding.UTF8.GetString(reference), SearchOption.AllDirectories).FirstOrDefault();
    }

    private string Photo(string relative)
    {
        string path = Path.Combine(dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "x");
        return path;
    }

    [Fact]
    public void ALoadSplitsPresentMovedOfflineAndMissingAndRecordsTheMove()
    {
        var resolver = new NameResolver(dir);
        string kept = Photo("kept.jpg"), moved = Photo("moved.jpg"), gone = Photo("gone.jpg");
        string offline = Path.Combine(dir, "unplugged", "far.jpg");
        using var db = new CyvobexDatabase(Path.Combine(dir, "cyvobex.sqlite"));
        db.TryCreateAlbum("Trip", isPro: false, out var album);
        db.AddToAlbum(album!.Id, [kept, moved, gone], resolver);
        // The entry is inserted directly with a null reference because the path under unplugged
        // never exists on disk.
        db.InsertAlbumItems([new AlbumItem(album.Id, offline, null, 1)]);
        string movedTo = Path.Combine(dir, "sorted", "moved.jpg");
        Directory.CreateDirectory(Path.GetDirectoryName(movedTo)!);
        File.Move(moved, movedTo);
        File.Delete(gone);
        // Any path containing unplugged counts as on an unavailable volume, so far.jpg is counted
        // as offline rather than missing.
        var probe = new AlbumFileProbe { Resolver = resolver, IsVolumeAvailable = p => !p.Contains("unplugged") };

        var result = AlbumLoader.Load(db, album.Id, probe);

        // The paths are sorted so the check does not depend on the order Load returns items in.
        Assert.Equal([kept, movedTo], result.Present.Select(i => i.Path).Order());
        Assert.Equal([gone], result.Missing.Select(i => i.Path));
        Assert.Equal(1, result.OfflineCount);
        Assert.Equal([new AlbumPathMove(moved, movedTo)], result.Recovered);
        Assert.Contains(movedTo, db.GetAlbumItems(album.Id).Select(i => i.Path));   // the move is kept
    }

    [Fact]
    public void AnEntryWithoutAReferenceThatIsGoneIsMissingNotRecovered()
    {
        using var db = new CyvobexDatabase(Path.Combine(dir, "cyvobex.sqlite"));
        db.TryCreateAlbum("Trip", isPro: false, out var album);
        string gone = Path.Combine(dir, "gone.jpg");
        // With a null reference and no file, Load has nothing to resolve. The entry stays missing
        // and Recovered stays empty.
        db.InsertAlbumItems([new AlbumItem(album!.Id, gone, null, 1)]);

        var result = AlbumLoader.Load(db, album.Id, new AlbumFileProbe { Resolver = new NameResolver(dir) });

        Assert.Empty(result.Present);
        Assert.Equal([gone], result.Missing.Select(i => i.Path));
        Assert.Empty(result.Recovered);
    }
}
