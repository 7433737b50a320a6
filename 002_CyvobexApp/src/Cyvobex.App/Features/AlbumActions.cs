using Cyvobex.App.Browser;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;
using Cyvobex.Core.Data;
using Cyvobex.Core.Licensing;
using Cyvobex.Core.Localization;
using Cyvobex.Core.FileOps;

namespace Cyvobex.App.Features;

/// <summary>File albums. An album records where its members live —
///   it never copies, moves or renames a file. Every row-level action pushes <see cref="AlbumRowsAction"/> so
///   Ctrl+Z restores exactly what the user took away.
///   Mutations refresh the album list through <see cref="AlbumsChanged"/>.</summary>
public static class AlbumActions
{
    static IReadOnlyList<Album> albums = Array.Empty<Album>();

    /// <summary>Rows removed by a trash action, so an Undo of that trash can bring them back. Keyed by the
    ///   path that was trashed — the user may restore the very same file more than once, so the map is a list
    ///   per path rather than a single value.</summary>
    static readonly Dictionary<string, List<AlbumItem>> removedByTrash = new(StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyList<Album> Albums => albums;

    public static event System.Action? AlbumsChanged;

    static CyvobexDatabase Db => AppHost.Database;
    static BrowserState Browser => AppHost.Browser;

    /// <summary>Re-queries the album list and notifies listeners. A failed read empties the list.
    ///   If the album being browsed has been renamed elsewhere, the address bar follows it.</summary>
    public static void ReloadAlbums()
    {
        try { albums = Db.GetAlbums(); }
        catch (Exception ex)
        {
            AppLog.Error("album", $"read albums failed: {ex}");
            albums = Array.Empty<Album>();
        }
        if (Browser.CurrentAlbum is { } current)
        {
            var live = albums.FirstOrDefault(a => a.Id == current.Id);
            if (live is not null && live.Name != current.Name)
                Browser.Location = new AlbumLocation(live.Id, live.Name);
        }
        AlbumsChanged?.Invoke();
    }

    /// <summary>Opens an album's contents.</summary>
    public static void Open(Album album) => Browser.Navigate(new AlbumLocation(album.Id, album.Name));

    /// <summary>Prompts for a name and creates an album. The suggested name is made unique among the
    ///   existing albums.</summary>
    /// <param name="adding">When non-empty, the selection to put in the new album afterwards.</param>
    public static void PromptNew(IReadOnlyList<string>? adding = null)
    {
        if (!AlbumPolicy.CanCreateAlbum(albums.Count, LicenseService.IsPro))
        {
            LicenseService.RequirePro(ProFeature.Albums);
            return;
        }
        var name = AlbumDialogs.PromptName(Loc.L("新建相册"), Loc.L("相册只记录照片在哪里，不会移动或复制文件。名称："),
            UniqueName(Loc.L("新建相册")), Loc.L("新建"));
        if (name is null) return;
        Album album;
        try
        {
            if (!Db.TryCreateAlbum(name, LicenseService.IsPro, out album!))
            {
                ReloadAlbums();
                LicenseService.RequirePro(ProFeature.Albums);
                return;
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("album", $"create album failed: {ex}");
            Browser.Flash(Loc.Lf("新建相册失败：{0}", ex.Message));
            return;
        }
        AppLog.Write("album", $"created album {album.Id}");
        ReloadAlbums();
        if (adding is { Count: > 0 }) _ = AddAsync(album, adding);
        else Browser.Flash(Loc.Lf("已新建相册“{0}”", album.Name));
    }

    /// <summary>Renames an album.</summary>
    public static void PromptRename(Album album)
    {
        var name = AlbumDialogs.PromptName(Loc.L("重命名相册"), Loc.L("新的相册名称："), album.Name, Loc.L("重命名"));
        if (name is null || name == album.Name) return;
        try { Db.RenameAlbum(album.Id, name); }
        catch (Exception ex)
        {
            AppLog.Error("album", $"rename album failed: {ex}");
            Browser.Flash(Loc.Lf("重命名相册失败：{0}", ex.Message));
            return;
        }
        ReloadAlbums();
        Browser.Flash(Loc.Lf("相册已重命名为“{0}”", name));
    }

    /// <summary>Deletes an album and its rows; the picture files themselves are never touched from the album.
    ///   There is no Ctrl+Z for the album — the confirmation says so.</summary>
    public static void ConfirmDelete(Album album)
    {
        int count;
        try { count = Db.GetAlbumItems(album.Id).Count; } catch { count = 0; }
        var choice = AlbumDialogs.Choose(Loc.L("删除相册"),
            Loc.Lf("要删除相册“{0}”吗？", album.Name),
            Loc.Lf("相册里的 {0} 项不会被删除，照片仍在原来的文件夹里。删除相册后不能撤销。", count),
            new[]
            {
                new AlbumDialogs.Choice(Loc.L("删除相册"), "AlbumDelete.Confirm"),
                new AlbumDialogs.Choice(Loc.L("取消"), "AlbumDelete.Cancel"),
            }, 1, 1);
        if (choice != 0) return;
        try { Db.DeleteAlbum(album.Id); }
        catch (Exception ex)
        {
            AppLog.Error("album", $"delete album failed: {ex}");
            Browser.Flash(Loc.Lf("删除相册失败：{0}", ex.Message));
            return;
        }
        AppLog.Write("album", $"deleted album {album.Id} ({count} item(s), files untouched)");
        var wasOpen = Browser.CurrentAlbum?.Id == album.Id;
        ReloadAlbums();
        if (wasOpen) _ = LeaveDeletedAlbumAsync();
        Browser.Flash(Loc.Lf("已删除相册“{0}”，里面的照片没有删除", album.Name));
    }

    /// <summary>The album being viewed was just deleted, so the destination itself is gone. An open preview is
    ///   closed first and the last real folder is reused when it still exists, or Pictures as the last resort.
    ///   Only navigates when the address bar still points at an album.</summary>
    static async Task LeaveDeletedAlbumAsync()
    {
        if (AppHost.Viewer.IsOpen) AppHost.Viewer.Close();
        var last = AppHost.UiState.GetString("browser.lastFolder");
        var folder = await Task.Run(() =>
        {
            try { if (!string.IsNullOrEmpty(last) && Directory.Exists(last)) return last; } catch { }
            return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        });
        if (Browser.Location is AlbumLocation && !string.IsNullOrEmpty(folder))
            Browser.Navigate(folder);
    }

    static string UniqueName(string baseName)
    {
        var taken = new HashSet<string>(albums.Select(a => a.Name));
        if (!taken.Contains(baseName)) return baseName;
        for (var i = 2; ; i++)
        {
            var candidate = $"{baseName} {i}";
            if (!taken.Contains(candidate)) return candidate;
        }
    }

    // ---- adding --------------------------------------------------------------------------------

    /// <summary>What the album context menu acts on: the item shown in the viewer, else the selection (non-folders only).</summary>
    public static IReadOnlyList<string> Targets()
    {
        if (AppHost.Viewer.Current is { } v) return new[] { v.Path };
        return Browser.SelectedItems.Where(i => !i.IsFolder).Select(i => i.Path).ToList();
    }

    /// <summary>Adds existing files to an album. Files only — a selected folder is skipped.
    ///   Recorded on the undo stack unless everything was already there.</summary>
    public static async Task AddAsync(Album album, IReadOnlyList<string> paths)
    {
        if (paths.Count == 0) return;
        using var work = BackgroundWork.Begin("album add");
        AlbumAddResult result;
        try
        {
            var resolver = AppHost.FileReferences;
            result = await Task.Run(() => Db.AddToAlbum(album.Id, paths, resolver));
        }
        catch (Exception ex)
        {
            AppLog.Error("album", $"add to album failed: {ex}");
            Browser.Flash(Loc.Lf("添加到相册失败：{0}", ex.Message));
            return;
        }
        var added = result.Added;
        if (added.Count > 0)
            AppHost.Undo.Push(new AlbumRowsAction(AlbumRowsAction.Kind.Add, album.Name, added));
        var considered = added.Count + result.AlreadyInAlbum;
        var msg = added.Count == 0
            ? (considered == 0 ? Loc.L("没有可以加进相册的文件") : Loc.Lf("这些项目已经在“{0}”里了", album.Name))
            : (result.AlreadyInAlbum > 0
                ? Loc.Lf("已添加 {0} 项到“{1}”（{2} 项本来就在），Ctrl+Z 撤销", added.Count, album.Name, result.AlreadyInAlbum)
                : Loc.Lf("已添加 {0} 项到“{1}”，Ctrl+Z 撤销", added.Count, album.Name));
        if (result.SkippedNotFile > 0) msg += Loc.Lf("（文件夹不能加进相册，已跳过 {0} 项）", result.SkippedNotFile);
        Browser.Flash(msg);
        AppLog.Write("album", $"add to album {album.Id}: added={added.Count} already={result.AlreadyInAlbum} skipped={result.SkippedNotFile}");
        if (added.Count > 0 && Browser.CurrentAlbum?.Id == album.Id)
            Browser.Refresh(added.Select(r => r.Path));
    }

    // ---- removing (album view) -------------------------------------------------------------------

    /// <summary>Removes the selected files' rows from the current album only. One undo entry, whatever the
    ///   selection size.</summary>
    public static void RemoveFromCurrent(IReadOnlyList<BrowserItem> items)
    {
        if (Browser.CurrentAlbum is not { } album || items.Count == 0) return;
        IReadOnlyList<AlbumItem> removed;
        try { removed = Db.RemoveFromAlbum(album.Id, items.Select(i => i.Path)); }
        catch (Exception ex)
        {
            AppLog.Error("album", $"remove from album failed: {ex}");
            Browser.Flash(Loc.Lf("从相册移除失败：{0}", ex.Message));
            return;
        }
        if (removed.Count == 0) return;
        AppHost.Undo.Push(new AlbumRowsAction(AlbumRowsAction.Kind.Remove, album.Name, removed));
        RemoveFromView(removed.Select(r => r.Path));
        Browser.Flash(Loc.Lf("已从“{0}”移除 {1} 项，文件没有删除，Ctrl+Z 撤销", album.Name, removed.Count));
    }

    /// <summary>Deletes the current album's rows of files that no longer exist.</summary>
    public static void CleanMissing()
    {
        if (Browser.CurrentAlbum is not { } album || Browser.AlbumMissingItems.Count == 0) return;
        IReadOnlyList<AlbumItem> removed;
        try { removed = Db.CleanMissing(Browser.AlbumMissingItems); }
        catch (Exception ex)
        {
            AppLog.Error("album", $"clean missing failed: {ex}");
            Browser.Flash(Loc.Lf("清理失败：{0}", ex.Message));
            return;
        }
        Browser.ClearAlbumStatus(keepOffline: true);
        if (removed.Count == 0) return;
        AppHost.Undo.Push(new AlbumRowsAction(AlbumRowsAction.Kind.Clean, album.Name, removed));
        Browser.Flash(Loc.Lf("已从“{0}”去掉 {1} 项找不到的照片，Ctrl+Z 撤销", album.Name, removed.Count));
    }

    /// <summary>Drops <paramref name="paths"/>' rows from the current view by reloading it: an open preview moves
    ///   to a neighbour, otherwise the cursor lands near where the first removed row was.</summary>
    internal static void RemoveFromView(IEnumerable<string> paths)
    {
        var set = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
        var items = Browser.Items;
        var anchor = -1;
        for (var i = 0; i < items.Count; i++)
            if (set.Contains(items[i].Path)) { anchor = i; break; }
        if (anchor < 0 || Browser.Location is not { } loc) return;

        var viewable = Browser.ViewableItems;
        if (AppHost.Viewer.Current is { } current && set.Contains(current.Path))
        {
            var curIndex = viewable.ToList().FindIndex(v => ReferenceEquals(v, current));
            var next = viewable.Skip(curIndex + 1).FirstOrDefault(v => !set.Contains(v.Path))
                       ?? viewable.Take(Math.Max(curIndex, 0)).LastOrDefault(v => !set.Contains(v.Path));
            if (next is not null && AppHost.Viewer.ActiveMode is null) AppHost.Viewer.Open(next);
        }
        Browser.Navigate(loc, null, () =>
        {
            if (AppHost.Viewer.IsOpen || Browser.Items.Count == 0) return;
            var nextItem = Browser.Items[Math.Min(anchor, Browser.Items.Count - 1)];
            Browser.Selection.Select(new[] { nextItem }, nextItem);
            Browser.RequestScrollIntoView(nextItem);
        });
    }

    // ---- following other file operations ---------------------------------------------------------

    /// <summary>Patches the current album's view after rows were inserted into it or removed from it.</summary>
    internal static void AfterRowsChanged(IReadOnlyList<AlbumItem> changed, bool inserted)
    {
        if (Browser.CurrentAlbum is not { } album) return;
        var paths = changed.Where(r => r.AlbumId == album.Id).Select(r => r.Path).ToList();
        if (paths.Count == 0) return;
        if (inserted) Browser.Refresh(paths);
        else RemoveFromView(paths);
    }

    /// <summary>(album, path) rows under any of <paramref name="paths"/>, exact file or whole folderprefix.</summary>
    static List<AlbumItem> ItemsUnder(IReadOnlyList<string> paths)
    {
        return albums.SelectMany(a => Db.GetAlbumItems(a.Id))
            .Where(item => paths.Any(p => IsSameOrInside(item.Path, p))).ToList();
    }

    static bool IsSameOrInside(string path, string folderOrFile)
    {
        var folder = folderOrFile.TrimEnd('\\');
        return string.Equals(path, folder, StringComparison.OrdinalIgnoreCase)
               || path.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Album rows removed because their path was trashed. Recorded only when one or more rows existed,
    ///   so an album-free library produces no entries.</summary>
    internal static void OnRemoved(IReadOnlyList<string> paths)
    {
        try
        {
            var removed = ItemsUnder(paths).Select(i => i.Path).Distinct(StringComparer.Ordinal).ToList();
            if (removed.Count == 0) return;
            var rows = Db.RemoveFromAllAlbums(removed);
            if (rows.Count == 0) return;
            foreach (var row in rows)
            {
                var trashed = paths.First(p => IsSameOrInside(row.Path, p));
                if (!removedByTrash.TryGetValue(trashed, out var bucket))
                    removedByTrash[trashed] = bucket = new List<AlbumItem>();
                bucket.Add(row);
            }
            AppLog.Write("album", $"files removed: {rows.Count} album row(s) taken out");
            AfterRowsChanged(rows, inserted: false);
        }
        catch (Exception ex) { AppLog.Error("album", $"handle removed failed: {ex}"); }
    }

    /// <summary>Undoing a trash restores the rows it took out — but only rows recorded by an earlier OnRemoved
    ///   call, so an Undo of a trash that never touched an album never re-creates anything.</summary>
    internal static void OnRestored(IReadOnlyList<string> paths)
    {
        try
        {
            var back = new List<AlbumItem>();
            foreach (var path in paths)
                foreach (var key in removedByTrash.Keys.Where(k => IsSameOrInside(k, path)).ToList())
                {
                    back.AddRange(removedByTrash[key]);
                    removedByTrash.Remove(key);
                }
            if (back.Count == 0) return;
            var inserted = Db.InsertAlbumItems(back);
            AppLog.Write("album", $"files restored: {inserted.Count} album row(s) put back");
            AfterRowsChanged(inserted, inserted: true);
        }
        catch (Exception ex) { AppLog.Error("album", $"handle restored failed: {ex}"); }
    }

    internal static void OnMoved(IReadOnlyList<FileMove> moves)
    {
        try
        {
            var rows = albums.SelectMany(a => Db.GetAlbumItems(a.Id)).Select(i => i.Path).Distinct(StringComparer.Ordinal).ToList();
            var updates = new List<AlbumPathMove>();
            foreach (var m in moves)
            {
                var from = m.From.TrimEnd('\\');
                var to = m.To.TrimEnd('\\');
                foreach (var p in rows)
                {
                    if (string.Equals(p, from, StringComparison.OrdinalIgnoreCase))
                        updates.Add(new AlbumPathMove(p, to));
                    else if (p.StartsWith(from + "\\", StringComparison.OrdinalIgnoreCase))
                        updates.Add(new AlbumPathMove(p, to + p[from.Length..]));
                }
            }
            if (updates.Count == 0) return;
            Db.UpdateAlbumPaths(updates);
            AppLog.Write("album", $"files moved: {updates.Count} album path(s) updated");
            if (Browser.CurrentAlbum is not null)
            {
                var shown = new HashSet<string>(Browser.Items.Select(i => i.Path), StringComparer.OrdinalIgnoreCase);
                if (updates.Any(u => shown.Contains(u.From)))
                    Browser.Refresh(Browser.SelectedPaths.Select(p => updates.FirstOrDefault(
                        u => string.Equals(u.From, p, StringComparison.OrdinalIgnoreCase)).To ?? p));
            }
        }
        catch (Exception ex) { AppLog.Error("album", $"handle moved failed: {ex}"); }
    }
}
