/*
 * Wraps a transfer action so that each undo or redo also reports the resulting file changes to the
 * owning tracker. Undo compares the items against the step's failures and recycled items, and
 * against what now exists on disk. From that it derives which paths moved back, which copies were
 * removed and which replaced originals returned. Redo reports the changes of the opposite action's
 * items.
 */
using Cyvobex.Core.FileOps;

namespace Cyvobex.Core.FileOpsUi;

internal sealed class TrackedTransfer(FileOpsTracker owner, TransferAction inner) : IUndoableAction
{
    public string Name => inner.Name;

    public async Task<UndoStepResult> UndoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct)
    {
        // 做之前就记下哪些“消失”的项的原位置已有东西占着 —— 做完以后分不清是自己搬空的还是外部占用的
        var items = inner.Items;
        // Index-aligned with items, so the loop below reads occupied[k] for items[k].
        var occupied = items.Select(i => i.SourceGone && System.IO.Path.Exists(i.Source)).ToList();
        var r = await inner.UndoAsync(progress, ct).ConfigureAwait(false);
        if (r.UserCancelled)
        {
            // A cancelled undo still reports, but with an empty change set and no per-item
            // analysis.
            owner.Report(FileChanges.Empty);
            return FileOpsTracker.Rewrap(r, inner, this, Wrap);
        }

        var failed = FileOpsTracker.PathSet(r.Failures.Select(f => f.Path));
        // For items whose failure is CopyKept, the replaced original is not counted as restored,
        // even if that path exists.
        var kept = FileOpsTracker.PathSet(r.Failures
            .Where(f => f.Kind == FileOpErrorKind.CopyKept)
            .Select(f => f.Path));
        var recycled = FileOpsTracker.PathSet(r.RecycledItems.Select(x => x.OriginalPath));
        var moved = new List<PathMove>();
        var removed = new List<string>();
        var restored = new List<string>();
        for (var k = 0; k < items.Count; k++)
        {
            var it = items[k];
            if (it.SourceGone)
            {
                // 挪走的项回到原位置；做之前原位置已被占的不算
                if (!occupied[k] && !failed.Contains(it.Source) && System.IO.Path.Exists(it.Source))
                    moved.Add(new PathMove(it.Destination, it.Source));
            }
            else if (recycled.Contains(it.Destination))
            {
                // 复制进来的项被这一步送回了回收站
                removed.Add(it.Destination);
            }

            // 被替换掉的那份目标原件回来了
            if (it.Replaced is { } replaced && !kept.Contains(it.Destination)
                                      && !failed.Contains(replaced.OriginalPath) && System.IO.Path.Exists(replaced.OriginalPath))
                restored.Add(replaced.OriginalPath);
        }

        owner.Report(new FileChanges { Removed = removed, Moved = moved, Restored = restored });
        return FileOpsTracker.Rewrap(r, inner, this, Wrap);
    }

    public async Task<UndoStepResult> RedoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct)
    {
        var r = await inner.RedoAsync(progress, ct).ConfigureAwait(false);
        // When the result's Opposite is a TransferAction, its items describe what redo did;
        // otherwise nothing is reported.
        owner.Report(r.Opposite is TransferAction back
            ? FileOpsTracker.DoneChanges(back.Items)
            : FileChanges.Empty);
        return FileOpsTracker.Rewrap(r, inner, this, Wrap);
    }

    /// <summary>
    /// Passed to Rewrap so any TransferAction in the result is tracked again by the same owner;
    /// other actions pass through unchanged.
    /// </summary>
    private IUndoableAction Wrap(IUndoableAction o) =>
        o is TransferAction { } transfer ? new TrackedTransfer(owner, transfer) : o;
}
