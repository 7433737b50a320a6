/*
 * Wraps a finished batch rename as one undo/redo step. Undo runs the reversed moves through
 * BatchRenamer.Execute, and redo runs the forward moves. Each run reports whatever moved to the
 * optional tracker. Each run then returns a follow-up action built only from the moves that
 * succeeded, so a partial run can still be stepped back exactly.
 */
using Cyvobex.Core.FileOps;
using Cyvobex.Core.FileOpsUi;
using Cyvobex.Core.Localization;

namespace Cyvobex.Core.Rename;

/// <summary>
/// 整批改名进撤销栈。一批文件改好退回去就是另一批改，两边都经过 <see cref="BatchRenamer"/>，
/// 冲突检查、临时名、目标还是源的判断都不用为undo单独写一份。
/// </summary>
public sealed class BatchRenameAction : IUndoableAction
{
    /// <summary>
    /// These are the moves as last applied: undo reverses them and redo replays them.
    /// </summary>
    IReadOnlyList<PathMove> moves;
    FileOpsTracker? tracker;

    public BatchRenameAction(IReadOnlyList<PathMove> moves, FileOpsTracker? tracker = null)
    {
        this.moves = moves;
        this.tracker = tracker;
    }

    public IReadOnlyList<PathMove> Moves => moves;
    public string Name => Loc.L("批量重命名");

    public Task<UndoStepResult> UndoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct)
    {
        // 还原走 BatchRenamer：互相挡着的名字一起处理。
        BatchRenameResult r = BatchRenamer.Execute(BatchRenamer.Reverse(moves), progress);
        tracker?.Report(new FileChanges { Moved = r.Done });
        List<PathMove> again = new();
        // Done holds reversed moves. Swapping To and From turns each back into a forward move, and
        // reversing the list replays them in the opposite order to the undo.
        again.AddRange(r.Done.Select(d => new PathMove(d.To, d.From)).Reverse());

        // There are three messages: no failures (even when nothing was done), nothing done, or a
        // partial count such as 5 done and 2 failed.
        string message = r.Failed.Count == 0 ? Loc.Lf("已撤销批量重命名 {0} 项", r.Done.Count)
            : r.Done.Count == 0 ? Loc.L("没有撤销批量重命名")
            : Loc.Lf("已撤销批量重命名 {0} 项，{1} 项没有改回", r.Done.Count, r.Failed.Count);

        // The redo step is null when nothing was undone. Failures travel with the result.
        return Task.FromResult(new UndoStepResult(
            again.Count > 0 ? new BatchRenameAction(again, tracker) : null, null, message)
        { Failures = r.Failed });
    }

    public Task<UndoStepResult> RedoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct)
    {
        BatchRenameResult r = BatchRenamer.Execute(BatchRenamer.Forward(moves), progress);
        tracker?.Report(new FileChanges { Moved = r.Done });

        string message = r.Failed.Count == 0 ? Loc.Lf("已重做批量重命名 {0} 项", r.Done.Count)
            : r.Done.Count == 0 ? Loc.L("没有重做批量重命名")
            : Loc.Lf("已重做批量重命名 {0} 项，{1} 项失败", r.Done.Count, r.Failed.Count);

        // Done here already holds forward moves, so it becomes the next undo step as it is.
        return Task.FromResult(new UndoStepResult(
            r.Done.Count > 0 ? new BatchRenameAction(r.Done, tracker) : null, null, message)
        { Failures = r.Failed });
    }
}
