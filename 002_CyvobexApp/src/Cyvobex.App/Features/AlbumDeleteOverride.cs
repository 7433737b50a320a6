/*
 * Routes deletes made while an album is shown. Handles claims album locations, and DeleteAsync
 * asks a three-way question, then either drops the items from the current album or sends the files
 * to the recycle bin. Before asking, it counts on a worker thread the paths that the recycle bin
 * reports a problem for, so the prompt can warn about them. A failed trash is logged and flashed
 * instead of being thrown to the caller.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyvobex.App.Browser;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;
using Cyvobex.Core.FileOps;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Features;

/// <summary>
/// Delete inside an album: ask whether to remove from the album or move the files.
/// </summary>
/// <remarks>
/// Removing from the album leaves the files where they are; moving them to the recycle bin takes
/// them out of every album. Both can be undone with Ctrl+Z.
/// </remarks>
public sealed class AlbumDeleteOverride : IDeleteOverride
{
    public bool Handles(BrowseLocation location) => location is AlbumLocation;

    public async Task DeleteAsync(IReadOnlyList<BrowserItem> items)
    {
        AlbumLocation? album = AppHost.Browser.CurrentAlbum;
        // With no current album or no items it returns quietly, so an empty delete shows no
        // dialog.
        if (album is null || items.Count == 0)
        {
            return;
        }

        // One item is named in the prompt; several are given as a count instead, so three items
        // yield the number 3.
        string message = items.Count == 1
            ? Loc.Lf("要从相册“{0}”移除“{1}”，还是把文件移到回收站？", album.Name, items[0].Name)
            : Loc.Lf("要从相册“{0}”移除这 {1} 项，还是把文件移到回收站？", album.Name, items.Count);
        RecycleBin bin = AppHost.FileOps.Environment.RecycleBin;
        List<string> paths = items.Select(static i => i.Path).ToList();
        // Runs off the UI thread because each path is checked against its disk. Any non-null
        // result from CheckCanRecycle counts as a path that cannot go to the bin the normal way.
        int noRecycleBin = await Task.Run(() => paths.Count(p => bin.CheckCanRecycle(p) is not null));
        List<string> detail = [
            Loc.L("从相册移除：只是不再显示在这个相册里，文件保持不动。"),
            Loc.L("移到回收站：文件会从原来的文件夹移到回收站，所有相册里都不再显示。"),
        ];
        // The extra paragraph appears only when at least one path failed that check.
        if (noRecycleBin > 0)
        {
            detail.Add(Loc.Lf("其中 {0} 项所在的磁盘没有回收站或找不到文件：选“移到回收站”后，没有回收站的会再问你移到本机回收站还是彻底删除，找不到的不会被删除。", noRecycleBin));
        }

        detail.Add(Loc.L("从相册移除、移到回收站都可以按 Ctrl+Z 撤销；彻底删除无法撤销。"));
        string text = string.Join("\n\n", detail);
        // The result follows the order of the choices: 0 removes from the album, 1 trashes, and 2
        // or any other value falls through and changes nothing.
        switch (AlbumDialogs.Choose(
            Loc.L("从相册移除"), message, text,
            [new AlbumDialogs.Choice(Loc.L("从相册移除"), "AlbumDelete.Remove"), new AlbumDialogs.Choice(Loc.L("移到回收站"), "AlbumDelete.Trash"), new AlbumDialogs.Choice(Loc.L("取消"), "AlbumDelete.Cancel")],
            0, 2))
        {
            case 0:
                AlbumActions.RemoveFromCurrent(items);
                break;
            case 1:
                await TrashAsync(items);
                break;
        }
    }

    private static async Task TrashAsync(IReadOnlyList<BrowserItem> items)
    {
        try
        {
            // Any exception is logged in full and flashed with its message, so it does not escape
            // DeleteAsync.
            await FileOpsActions.RecycleConfirmedAsync(items);
        }
        catch (System.Exception ex)
        {
            AppLog.Error("album", "trash from album failed: " + ex);
            AppHost.Browser.Flash(Loc.Lf("删除失败：{0}", ex.Message), 5);
        }
    }
}
