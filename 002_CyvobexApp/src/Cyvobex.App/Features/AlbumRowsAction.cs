/*
 * Records one change to album membership as an undoable step that touches only album rows in the
 * database. Undo and redo both go through Run. Run inserts or removes the stored rows, queues a UI
 * refresh on the dispatcher, and returns a new action that covers only the rows that actually
 * changed.
 */
using Cyvobex.App.Shell;
using Cyvobex.Core.Data;
using Cyvobex.Core.FileOps;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Features;

/// <summary>
/// 相册成员的增减：撤销回被改掉的那份快照，重做再做一遍。
/// 只动相册表，照片在自己磁盘上的位置一动不动。
/// </summary>
public sealed class AlbumRowsAction : IUndoableAction
{
    private readonly Kind kind;
    private readonly string album;
    /// <summary>
    /// A snapshot of the affected rows. The album name is kept only for messages.
    /// </summary>
    private readonly IReadOnlyList<AlbumItem> rows;

    public AlbumRowsAction(Kind kind, string albumName, IReadOnlyList<AlbumItem> rows)
    {
        this.kind = kind;
        album = albumName;
        this.rows = rows;
    }

    public string Name => kind switch
    {
        Kind.Add => Loc.L("添加到相册"),
        Kind.Remove => Loc.L("从相册移除"),
        _ => Loc.L("清理找不到的照片"),
    };

    public IReadOnlyList<AlbumItem> Rows => rows;

    /// <summary>
    /// Undo inserts for Remove and Clean and removes for Add; redo does the reverse. Both complete
    /// synchronously.
    /// </summary>
    public Task<UndoStepResult> UndoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct) =>
        Task.FromResult(Run(insert: kind != Kind.Add, undo: true));

    public Task<UndoStepResult> RedoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct) =>
        Task.FromResult(Run(insert: kind == Kind.Add, undo: false));

    private UndoStepResult Run(bool insert, bool undo)
    {
        var changed = insert ? AppHost.Database.InsertAlbumItems(rows) : AppHost.Database.RemoveAlbumItems(rows);
        // When no row changed, for example because the album was deleted in the meantime, the
        // result carries no follow-up action.
        if (changed.Count == 0)
            return new UndoStepResult(null, null, Loc.L("相册已经不在了，没有可以恢复的项"));
        // AfterRowsChanged is queued on the UI thread and not awaited.
        _ = System.Windows.Application.Current?.Dispatcher.InvokeAsync(
            () => AlbumActions.AfterRowsChanged(changed, insert));

        var message = undo
            ? kind switch
            {
                Kind.Add => Loc.Lf("已撤销添加到相册“{0}”", album),
                _ => Loc.Lf("已加回相册 {0} 项", changed.Count),
            }
            : kind switch
            {
                Kind.Add => Loc.Lf("已加回相册 {0} 项", changed.Count),
                _ => Loc.Lf("已从“{0}”移除 {1} 项，文件没有删除", album, changed.Count),
            };
        // The follow-up action holds only the changed rows. Redoing a removal of 5 rows where 2
        // were already gone yields an action over 3.
        return new UndoStepResult(new AlbumRowsAction(kind, album, changed), null, message);
    }

    public enum Kind
    {
        Add,
        Remove,
        /// <summary>清理：摘掉原文件已经找不到的记录。</summary>
        Clean,
    }
}
