/*
 * Runs CyvobexDatabase against a real SQLite file in a fresh temp folder, which Dispose deletes.
 * The file sits in a data subfolder that does not exist beforehand, so the first open must create
 * it. The tests cover migrations applied once and in order, a failing migration rolled back with
 * the later ones skipped, and album creation with its free limit and member counts. They also
 * cover what opening does with a damaged file, a file that is not a database, and a path that is a
 * folder.
 */
using Cyvobex.Core.Data;
using Microsoft.Data.Sqlite;

namespace Cyvobex.Tests.Data;

public sealed class CyvobexDatabaseTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("cyvobex-db-").FullName;
    private string DbPath => Path.Combine(dir, "data", "cyvobex.sqlite");

    public void Dispose() => Directory.Delete(dir, recursive: true);

    [Fact]
    public void OpenCreatesTheFileAndRunsEveryMigrationOnce()
    {
        using (var db = new CyvobexDatabase(DbPath))
        {
            Assert.False(db.IsInMemory);
            Assert.Null(db.MigrationError);
            // The ids are compared with AppMigrations.All in sequence, so they come back in the
            // order they were defined.
            Assert.Equal(AppMigrations.All.Select(m => m.Id), db.AppliedMigrations());
        }
        using var again = new CyvobexDatabase(DbPath);
        // A second open of the same file finds nothing left to run.
        Assert.Empty(again.MigrationsRunThisOpen);
    }

    [Fact]
    public void AnOlderDatabaseGetsOnlyTheMissingMigrations()
    {
        // Opening with only the first two migrations and then disposing leaves a file at the older
        // schema. The next default open runs just v3_create_albums, and after that albums work.
        new CyvobexDatabase(DbPath, AppMigrations.All.Take(2).ToList(), clock: null).Dispose();

        using var db = new CyvobexDatabase(DbPath);
        Assert.Equal(["v3_create_albums"], db.MigrationsRunThisOpen);
        Assert.True(db.TryCreateAlbum("Trip", isPro: false, out _));
    }

    [Fact]
    public void AFailingMigrationIsRolledBackAndTheRestAreNotRun()
    {
        var all = AppMigrations.All;
        // The bad migration creates a table and then fails on a missing one within the same call,
        // so a partly run step is what the rollback must undo.
        Migration bad = new("v2_bad", (c, t) => AppMigrations.Exec(c, t, "CREATE TABLE \"broken\" (x); SELECT * FROM no_such_table"));
        using var db = new CyvobexDatabase(DbPath, [all[0], bad, all[2]], clock: null);

        Assert.StartsWith("v2_bad:", db.MigrationError);
        Assert.Equal([all[0].Id], db.AppliedMigrations());
        // v3 never ran, so the albums table is absent and album creation throws SqliteException
        // instead of returning false.
        Assert.Throws<SqliteException>(() => db.TryCreateAlbum("x", isPro: true, out _));
    }

    [Fact]
    public void AlbumsKeepTheFreeLimitAndTheirMembers()
    {
        var photo = Path.Combine(dir, "a.jpg");
        File.WriteAllText(photo, "x");
        using var db = new CyvobexDatabase(DbPath);

        // Names are trimmed, so "  Trip " is stored as Trip.
        Assert.True(db.TryCreateAlbum("  Trip ", isPro: false, out var album));
        Assert.Equal("Trip", album!.Name);
        // With one album already present, a second one for a non-pro user is refused and the album
        // comes back null. Setting isPro lifts the limit.
        Assert.False(db.TryCreateAlbum("Second", isPro: false, out var refused));
        Assert.Null(refused);
        Assert.True(db.TryCreateAlbum("Second", isPro: true, out _));

        // The first photo is added. The same photo repeated in this call counts neither as added
        // nor as already in the album. The missing gone.jpg counts as skipped, which gives (1, 0,
        // 1).
        var added = db.AddToAlbum(album.Id, [photo, photo, Path.Combine(dir, "gone.jpg")]);
        Assert.Equal((1, 0, 1), (added.Added.Count, added.AlreadyInAlbum, added.SkippedNotFile));
        Assert.Equal(1, db.AddToAlbum(album.Id, [photo]).AlreadyInAlbum);

        Assert.True(db.RenameAlbum(album.Id, "Holiday"));
        Assert.Equal("Holiday", db.GetAlbums()[0].Name);
        // Deleting the album removes its items. The second album remains, so the count is 1.
        Assert.True(db.DeleteAlbum(album.Id));
        Assert.Empty(db.GetAlbumItemsByPath(photo));
        Assert.Equal(1, db.AlbumCount());
    }

    [Fact]
    public void ADamagedFileIsSetAsideAndItsReadableRowsSalvaged()
    {
        using (var db = new CyvobexDatabase(DbPath))
        {
            db.TryCreateAlbum("Trip", isPro: false, out var album);
            // 2000 rows with paths over 200 characters long spread album_items across many pages,
            // so damaging the middle of the file hits only some of them.
            db.InsertAlbumItems(Enumerable.Range(0, 2000).Select(i => new AlbumItem(album!.Id, $"/photos/{i:D5}-{new string('p', 200)}.jpg", null, i)));
        }
        Damage(DbPath);

        using var reopened = new CyvobexDatabase(DbPath);
        var recovery = reopened.Recovery!;
        Assert.False(reopened.IsInMemory);
        Assert.Equal(DbPath, recovery.PreservedFiles[0].OriginalPath);
        Assert.True(File.Exists(recovery.DamagedFilePath));
        Assert.Null(recovery.SalvageError);
        Assert.Equal(1, recovery.Recovered("albums"));
        var items = recovery.Table("album_items")!;
        // Some rows come back but not all. Written plus LostAtMost must account for all 2000.
        Assert.InRange(items.Written, 1, 1999);
        Assert.Equal(2000, items.Written + items.LostAtMost);
        Assert.True(recovery.HasLoss);
        // The salvaged count is exactly what the reopened database serves for the one album.
        Assert.Equal(recovery.Recovered("album_items"), reopened.GetAlbumItems(reopened.GetAlbums()[0].Id).Count);
    }

    [Fact]
    public void AFileThatIsNoDatabaseIsKeptAsItWasAndANewOneStarts()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
        // 4096 bytes of plain text make a file that SQLite cannot open as a database.
        File.WriteAllText(DbPath, new string('x', 4096));

        using var db = new CyvobexDatabase(DbPath);

        Assert.True(db.Recovery!.NotADatabase);
        Assert.Equal("not a database", db.Recovery.SalvageError);
        // The set-aside copy keeps the original bytes unchanged.
        Assert.Equal(new string('x', 4096), File.ReadAllText(db.Recovery.DamagedFilePath));
        Assert.True(db.TryCreateAlbum("Trip", isPro: false, out _));
    }

    [Fact]
    public void APathThatIsAFolderFallsBackToMemoryUntilItCanBeReopened()
    {
        // A directory at the file's path makes the open fail. The test expects a fallback to
        // memory that still accepts writes.
        Directory.CreateDirectory(DbPath);

        using var db = new CyvobexDatabase(DbPath);
        Assert.True(db.IsInMemory);
        Assert.Equal(DatabaseOpenErrorKind.PathIsDirectory, db.OpenErrorKind);
        Assert.True(db.TryCreateAlbum("Trip", isPro: false, out _));

        Directory.Delete(DbPath);
        // Once the folder is gone, TryReopen switches to the file. The album made in memory is not
        // carried over, so AlbumCount is 0.
        Assert.True(db.TryReopen());
        Assert.False(db.IsInMemory);
        Assert.Null(db.OpenErrorKind);
        Assert.Equal(0, db.AlbumCount());
    }

    // Overwrites the middle of the album items' pages, leaving the schema and the albums readable.
    private static void Damage(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite);
        // The length is read before writing, so the bytes start at the midpoint of the file as it
        // was.
        file.Position = file.Length / 2;
        file.Write(Enumerable.Repeat((byte)0xA5, 3 * 4096).ToArray());
    }
}
