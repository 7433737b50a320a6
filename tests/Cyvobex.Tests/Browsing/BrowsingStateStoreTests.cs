/*
 * Checks BrowsingStateStore, which keeps pinned and recent folders in a JSON file. Tests write
 * through one instance and often read back through a fresh one, to prove the state reached disk.
 * Covered are persistence, setting an unreadable file aside as .corrupt before it is overwritten,
 * treating paths with and without a trailing separator as one folder, following a renamed or moved
 * pin, and the recent list's order and limit.
 */
using System.Text;
using Cyvobex.Core.Data;

namespace Cyvobex.Tests.Browsing;

public sealed class BrowsingStateStoreTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("cyvobex-browsing-").FullName;

    public void Dispose() => Directory.Delete(dir, recursive: true);

    /// <summary>
    /// This is only a path. Each test starts with no file because its directory is new.
    /// </summary>
    private string File => Path.Combine(dir, "browsing.json");

    private string Folder(string name) => Path.Combine(dir, name);

    [Fact]
    public void PinsAndRecentsAreKeptAcrossARestart()
    {
        var store = new BrowsingStateStore(File);
        Assert.True(store.Pin(Folder("a")));
        Assert.True(store.Pin(Folder("b")));
        store.RecordRecent(Folder("x"));

        // A second instance on the same file proves the state was written to disk, not just held
        // in memory.
        var reopened = new BrowsingStateStore(File);
        Assert.Equal([Folder("a"), Folder("b")], reopened.PinnedFolders.Select(p => p.Path));
        Assert.Equal([Folder("x")], reopened.RecentFolders);
        Assert.Null(reopened.LastError);
    }

    [Fact]
    public void AFileWithBadEntriesIsKeptAsideBeforeTheNextWrite()
    {
        // The ref value is not valid Base64, so loading records a read error in LastError rather
        // than throwing.
        const string text = """{"pinned":[{"path":"a","ref":"not base64!"}],"recent":[]}""";
        System.IO.File.WriteAllText(File, text);

        var store = new BrowsingStateStore(File);
        Assert.StartsWith("read:", store.LastError);
        store.Pin(Folder("b"));

        // The unreadable text survives unchanged in the .corrupt copy after the first write
        // replaces the file.
        Assert.Equal(text, System.IO.File.ReadAllText(File + ".corrupt"));
    }

    [Fact]
    public void APinIsOneFolderHoweverItIsSpelled()
    {
        var store = new BrowsingStateStore(File);
        store.Pin(Folder("a"));

        // A trailing separator names the same folder, so the second Pin returns false while
        // IsPinned still matches.
        Assert.False(store.Pin(Folder("a") + Path.DirectorySeparatorChar));
        Assert.True(store.IsPinned(Folder("a") + Path.DirectorySeparatorChar));
        Assert.True(store.Unpin(Folder("a")));
        Assert.False(store.Unpin(Folder("a")));
        Assert.Empty(store.PinnedFolders);
    }

    /// <summary>References are the folder's name; resolving finds it wherever it now is under the test folder.</summary>
    private sealed class NameResolver(string root) : IFileReferenceResolver
    {
        public byte[]? CreateReference(string path) => Encoding.UTF8.GetBytes(Path.GetFileName(path));

        public string? Resolve(byte[] reference) =>
            Directory.EnumerateDirectories(root, Encoding.UTF8.GetString(reference), SearchOption.AllDirectories).FirstOrDefault();
    }

    [Fact]
    public void APinFollowsItsFolderRenamedInCyvobexAndMergesIntoAPinAlreadyThere()
    {
        var store = new BrowsingStateStore(File);
        store.Pin(Folder("a"));
        store.Pin(Folder("b"));

        Assert.Equal(1, store.UpdatePinnedPath(Folder("a"), Folder("c")));
        // Both updates report one pin changed. The second merges b into the existing c, so only
        // one c remains after reloading.
        Assert.Equal(1, store.UpdatePinnedPath(Folder("b"), Folder("c")));
        Assert.Equal([Folder("c")], new BrowsingStateStore(File).PinnedFolders.Select(p => p.Path));
    }

    [Fact]
    public void APinnedFolderMovedElsewhereIsFoundByItsReferenceUnlessItWentToTheRecycleBin()
    {
        var resolver = new NameResolver(dir);
        var store = new BrowsingStateStore(File);
        string a = Directory.CreateDirectory(Folder("a")).FullName;
        store.Pin(a, resolver.CreateReference(a));
        string moved = Path.Combine(Directory.CreateDirectory(Folder("elsewhere")).FullName, "a");
        Directory.Move(a, moved);

        // LocatePinned reports the new path and also rewrites the stored pin, as the next line
        // shows.
        Assert.Equal(new PinnedLookup(PinnedLookupStatus.Moved, moved), store.LocatePinned(a, resolver));
        Assert.Equal([moved], store.PinnedFolders.Select(p => p.Path));

        // The resolver would still find the folder under $Recycle.Bin, yet LocatePinned reports
        // NotFound.
        Directory.Move(moved, Path.Combine(Directory.CreateDirectory(Folder("$Recycle.Bin")).FullName, "a"));
        Assert.Equal(PinnedLookupStatus.NotFound, store.LocatePinned(moved, resolver).Status);
    }

    [Fact]
    public void RecentsPutTheLatestFirstOnceAndKeepTen()
    {
        var store = new BrowsingStateStore(File);
        for (int i = 0; i < 12; i++) store.RecordRecent(Folder("f" + i));
        // Twelve visits push out f0 and f1. Revisiting f5 with a trailing separator moves it to
        // the front instead of adding a copy.
        store.RecordRecent(Folder("f5") + Path.DirectorySeparatorChar);

        Assert.Equal(BrowsingStateStore.MaxRecentFolders, store.RecentFolders.Count);
        Assert.Equal(Folder("f5"), store.RecentFolders[0]);
        Assert.Single(store.RecentFolders, Folder("f5"));
        Assert.DoesNotContain(Folder("f1"), store.RecentFolders);

        // Removing f5 leaves f11, the latest remaining visit, first.
        Assert.True(store.RemoveRecent(Folder("f5")));
        Assert.Equal(Folder("f11"), store.RecentFolders[0]);
    }
}
