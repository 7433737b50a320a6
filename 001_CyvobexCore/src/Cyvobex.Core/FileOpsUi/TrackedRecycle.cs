/*
 * Wraps a RecycleAction so that undo reports the restored paths and redo reports the removed ones,
 * then rewraps the step result so the next action stays tracked.
 */
using Cyvobex.Core.FileOps;

namespace Cyvobex.Core.FileOpsUi;

internal sealed class TrackedRecycle(FileOpsTracker owner, RecycleAction inner) : IUndoableAction
{
    public string Name => inner.Name;

    public async Task<UndoStepResult> UndoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct)
    {
        var r = await inner.UndoAsync(progress, ct).ConfigureAwait(false);
        // Failed paths are matched ignoring case. Every item not in this set counts as restored,
        // e.g. items [a, b] with failure b give Restored [a].
        var failed = FileOpsTracker.PathSet(r.Failures.Select(f => f.Path));
        owner.Report(new FileChanges
        {
            Restored = inner.Items.Select(i => i.OriginalPath).Where(p => !failed.Contains(p)).ToList()
        });
        return FileOpsTracker.Rewrap(r, inner, this, Wrap);
    }

    public async Task<UndoStepResult> RedoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct)
    {
        var r = await inner.RedoAsync(progress, ct).ConfigureAwait(false);
        // Removed paths are reported only when the redo hands back a RecycleAction; otherwise the
        // report is empty.
        owner.Report(r.Opposite is RecycleAction back
            ? FileOpsTracker.RemovedBy(back.Items, r.Failures)
            : FileChanges.Empty);
        return FileOpsTracker.Rewrap(r, inner, this, Wrap);
    }

    /// <summary>
    /// Only RecycleAction results get wrapped again; any other action passes through unchanged.
    /// </summary>
    private IUndoableAction Wrap(IUndoableAction o) =>
        o is RecycleAction { } recycle ? new TrackedRecycle(owner, recycle) : o;
}
