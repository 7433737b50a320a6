/*
 * Wraps undoable file actions so that each undo or redo also reports the resulting path changes to
 * the shared FileOpsTracker, which notifies the UI. The rename and create-folder wrappers first
 * await the inner action, then derive a FileChanges value from its UndoStepResult, report it, and
 * pass the result through FileOpsTracker.Rewrap together with their own Wrap callback. The
 * backup-delete action restores its items itself and reports the paths it put back. Its redo only
 * returns a message.
 */
using Cyvobex.Core.FileOps;
using Cyvobex.Core.Localization;

namespace Cyvobex.Core.FileOpsUi;

// 重命名的撤销 / 重做套在 RenameAction 外面，撤销 / 重做成功时报结构化的变动（两条路径
// 对调），由追踪器统一通知 UI。
internal sealed class TrackedRename : IUndoableAction
{
    private readonly FileOpsTracker _owner;
    private readonly IUndoableAction _inner;
    private readonly string _old;
    private readonly string _new;

    public TrackedRename(FileOpsTracker owner, IUndoableAction inner, string oldPath, string newPath)
    {
        _owner = owner;
        _inner = inner;
        _old = oldPath;
        _new = newPath;
    }

    public string Name => _inner.Name;

    public async Task<UndoStepResult> UndoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct)
    {
        var r = await _inner.UndoAsync(progress, ct).ConfigureAwait(false);
        // A null Opposite is treated as the undo not having taken effect, so an empty change is
        // reported. Otherwise undo moves the item back from the new path to the old one.
        _owner.Report(r.Opposite == null ? FileChanges.Empty : new FileChanges { Moved = [new PathMove(_new, _old)] });
        return FileOpsTracker.Rewrap(r, _inner, this, Wrap);
    }

    public async Task<UndoStepResult> RedoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct)
    {
        var r = await _inner.RedoAsync(progress, ct).ConfigureAwait(false);
        // Redo reports the same pair of paths in the opposite direction: old to new.
        _owner.Report(r.Opposite == null ? FileChanges.Empty : new FileChanges { Moved = [new PathMove(_old, _new)] });
        return FileOpsTracker.Rewrap(r, _inner, this, Wrap);
    }

    private IUndoableAction Wrap(IUndoableAction o) =>
        o is RenameAction ? new TrackedRename(_owner, o, _old, _new) : o;
}

// 重做把新建的文件夹又建回来并报告新建；撤销时只有文件夹确实被回收了才报告移除。
internal sealed class TrackedCreateFolder : IUndoableAction
{
    private readonly FileOpsTracker _owner;
    private readonly IUndoableAction _inner;
    private readonly string _path;

    public TrackedCreateFolder(FileOpsTracker owner, IUndoableAction inner, string path)
    {
        _owner = owner;
        _inner = inner;
        _path = path;
    }

    public string Name => _inner.Name;

    public async Task<UndoStepResult> UndoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct)
    {
        var r = await _inner.UndoAsync(progress, ct).ConfigureAwait(false);
        // Removal is reported only when the inner undo recycled at least one item. If nothing was
        // recycled, no removal is reported.
        _owner.Report(r.RecycledItems.Count > 0 ? new FileChanges { Removed = [_path] } : FileChanges.Empty);
        return FileOpsTracker.Rewrap(r, _inner, this, Wrap);
    }

    public async Task<UndoStepResult> RedoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct)
    {
        var r = await _inner.RedoAsync(progress, ct).ConfigureAwait(false);
        _owner.Report(r.Opposite == null ? FileChanges.Empty : new FileChanges { Created = [_path] });
        return FileOpsTracker.Rewrap(r, _inner, this, Wrap);
    }

    private IUndoableAction Wrap(IUndoableAction o) =>
        o is CreateFolderAction ? new TrackedCreateFolder(_owner, o, _path) : o;
}

// 不经系统回收站的删除结果：移到本机回收站的项、直接删除的路径以及失败的项。
public sealed record NoRecycleDeleteResult(
    IReadOnlyList<RecycledItem> Recycled,
    IReadOnlyList<string> Deleted,
    IReadOnlyList<FileOpFailure> Failed);

// 移到本机回收站的撤销：把各项从本机回收站放回原处；不支持重做。
internal sealed class TrackedBackupDelete : IUndoableAction
{
    private readonly FileOpsTracker _owner;
    private readonly FileOpsEnvironment _env;
    private readonly IReadOnlyList<RecycledItem> _items;

    public TrackedBackupDelete(FileOpsTracker owner, FileOpsEnvironment env, IReadOnlyList<RecycledItem> items)
    {
        _owner = owner;
        _env = env;
        _items = items;
    }

    public string Name => Loc.L("移到本机回收站");

    public Task<UndoStepResult> UndoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct)
    {
        var restored = new List<string>();
        var failed = new List<FileOpFailure>();
        foreach (var item in _items)
        {
            // A null return means the item was restored. A failure is recorded and the loop
            // continues with the remaining items.
            var fail = NoRecycleBinMoves.RestoreFromRecycle(item, _env);
            if (fail != null) failed.Add(fail);
            else restored.Add(item.OriginalPath);
        }
        // The report is sent even when the restored list is empty.
        _owner.Report(new FileChanges { Restored = restored });
        var summary = restored.Count > 0
            ? Loc.Lf("已放回原处 {0} 项", restored.Count)
            : Loc.L("没有放回任何项目");
        // A null Opposite is returned, so this step offers no redo action. Per-item failures
        // travel in Failures.
        return Task.FromResult(new UndoStepResult(null, null, summary) { Failures = failed });
    }

    /// <summary>
    /// Nothing is moved here; the result only carries a summary message.
    /// </summary>
    public Task<UndoStepResult> RedoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct) =>
        Task.FromResult(new UndoStepResult(null, null, Loc.L("没有可以重做的操作")));
}
