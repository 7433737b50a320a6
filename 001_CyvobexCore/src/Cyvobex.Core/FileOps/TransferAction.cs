/*
 * Undoes and redoes one copy or move, recorded as a list of transferred items. UndoAsync works in
 * a fixed order: it finds the moved originals whose old path is taken again and keeps their
 * copies, asks the user once before recycling the copies, restores the moved originals from the
 * recycle bin or from backup, moves the directly moved items back, recycles the remaining copies
 * and puts replaced files back from the recycle bin. The source paths that came back become a new
 * action with no items, and its RedoAsync runs the transfer again from those sources into the same
 * folder.
 */
using Cyvobex.Core.Localization;

namespace Cyvobex.Core.FileOps;

/// <summary>要撤销的那一趟搬运。</summary>
/// <remarks>
/// 撤销时，移动走的原件从回收站或备份放回原处；原位已有同名文件的不放回，目标位置的副本保留不动。
/// 直接移动的原件挪回原位，其余的副本送进回收站，被替掉的旧文件从回收站放回。
/// <para>Failures 是没做成的部分，从来不让撤销中断。</para>
/// </remarks>
internal sealed class TransferAction : IUndoableAction
{
    private readonly FileOperationService service;
    private readonly IReadOnlyList<TransferredItem> items;
    /// <summary>
    /// This list is empty for an action made by the public constructor. It is filled only when
    /// UndoAsync builds the action that RedoAsync uses.
    /// </summary>
    private readonly IReadOnlyList<string> sources;
    private readonly string folder;
    private readonly bool move;

    public TransferAction(FileOperationService service, IReadOnlyList<TransferredItem> items,
                          string folder, bool move)
        : this(service, items, Array.Empty<string>(), folder, move) { }

    /// <summary>
    /// UndoAsync calls this constructor to build the redo action, which has sources but no items.
    /// </summary>
    private TransferAction(FileOperationService service, IReadOnlyList<TransferredItem> items,
                           IReadOnlyList<string> sources, string folder, bool move)
    {
        this.service = service;
        this.items = items;
        this.sources = sources;
        this.folder = folder;
        this.move = move;
    }

    public string Name => move ? Loc.L("移动") : Loc.L("复制");

    internal IReadOnlyList<TransferredItem> Items => items;

    /// <summary>二参收 IProgress —— 契约见 IUndoableAction。</summary>
    public async Task<UndoStepResult> UndoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct)
    {
        var env = service.Environment;
        var failures = new List<FileOpFailure>();

        // 原位已经有同名的文件：原件不放回，目标位置的副本保留。
        var movedAcross = items.Where(i => i.SourceInRecycleBin is not null || i.SourceDeleted).ToList();
        // If the original path exists again, restoring the original would collide with that file.
        // So these destinations go into kept, which compares paths without regard to case, and
        // their copies are left in place.
        var back = movedAcross.Where(i => Path.Exists(i.Source)).ToList();
        var kept = new HashSet<string>(back.Select(i => i.Destination), StringComparer.OrdinalIgnoreCase);
        foreach (var i in back)
            failures.Add(FileOpErrors.Fail(i.Destination, FileOpErrorKind.CopyKept,
                Loc.Lf("原位置已有同名的“{0}”，原件没有放回，目标位置的副本保留不动：{1}",
                       FileOpErrors.Name(i.Source), i.Destination)));

        // This leaves out directly moved items, kept destinations and destinations that are
        // already gone. The prompt runs before anything is changed, so a refusal returns this same
        // action with the file system untouched.
        var copies = items.Where(i => !i.MovedDirectly && !kept.Contains(i.Destination) && Path.Exists(i.Destination)).ToList();
        if (copies.Count > 0)
        {
            var paths = copies.Select(c => c.Destination).ToList();
            // UI 确认之后在线程池上下文里续接。
            var failed = paths.Select(env.RecycleBin.CheckCanRecycle).OfType<FileOpFailure>().ToList();
            var reason = move ? RecycleConfirmReason.UndoMove : RecycleConfirmReason.UndoCopy;
            if (!await service.Prompts.ConfirmRecycleAsync(
                    new RecycleConfirmRequest(paths, reason, failed), ct).ConfigureAwait(false))
                return UndoStepResult.Cancelled(this, move ? Loc.L("已取消撤销移动，可再按 Ctrl+Z 撤销")
                                                           : Loc.L("已取消撤销复制，可再按 Ctrl+Z 撤销"));
        }

        // When a restore fails, its destination is added to kept. The later steps then neither
        // recycle that copy nor put back the file it replaced, so the data always stays in at
        // least one place.
        foreach (var i in movedAcross.Where(i => !kept.Contains(i.Destination)))
        {
            FileOpFailure? restoreFailure;
            if (i.SourceDeleted)
            {
                try
                {
                    NoRecycleBinMoves.RestoreDeletedOriginal(i.Destination, i.Source);
                    restoreFailure = null;
                }
                catch (Exception ex)
                {
                    restoreFailure = FileOpErrors.Fail(i.Source, FileOpErrorKind.IoError,
                        Loc.Lf("“{0}”没能放回原处：{1}",
                               FileOpErrors.Name(i.Source), NoRecycleBinMoves.Reason(ex)));
                }
            }
            else restoreFailure = NoRecycleBinMoves.RestoreFromRecycle(i.SourceInRecycleBin!, env);
            if (restoreFailure is null) continue;
            kept.Add(i.Destination);
            failures.Add(restoreFailure);
            failures.Add(FileOpErrors.Fail(i.Destination, FileOpErrorKind.CopyKept,
                Loc.Lf("原件“{0}”没有放回，目标位置的副本保留不动：{1}",
                       FileOpErrors.Name(i.Source), i.Destination)));
        }

        // Source paths that are back in place after undo; redo uses them as its sources.
        var puttingBack = new List<string>();

        var direct = items.Where(i => i.MovedDirectly).ToList();
        if (direct.Count > 0)
        {
            var movedBack = FileTransfer.MoveBack(direct);
            failures.AddRange(movedBack.Failed);
            puttingBack.AddRange(movedBack.Restored);
        }

        var recycled = new List<RecycledItem>();
        // This is filtered again because kept may have grown in the restore loop above.
        var onlyCopies = copies.Where(c => !kept.Contains(c.Destination)).ToList();
        if (onlyCopies.Count > 0)
        {
            var put = env.RecycleBin.Recycle(onlyCopies.Select(c => c.Destination).ToList(), progress);
            failures.AddRange(put.Failed);
            recycled.AddRange(put.Recycled);
            var recycledDest = new HashSet<string>(put.Recycled.Select(x => x.OriginalPath),
                                                   StringComparer.OrdinalIgnoreCase);
            // Only the copies the recycle bin actually took are counted. For example, with three
            // copies and two recycled, two sources are added.
            puttingBack.AddRange(onlyCopies.Where(c => recycledDest.Contains(c.Destination)).Select(c => c.Source));
        }

        // 被替掉的旧文件从回收站放回去。
        var replaced = items.Where(i => !kept.Contains(i.Destination) && i.Replaced is not null)
                            .Select(i => i.Replaced!).ToList();
        if (replaced.Count > 0)
            failures.AddRange(env.RecycleBin.PutBack(replaced).Failed);

        var total = puttingBack.Count;
        // If nothing came back, no redo action is made.
        var newSelf = total > 0 ? new TransferAction(service, Array.Empty<TransferredItem>(), puttingBack, folder, move) : null;
        var message = move
            ? (total > 0 ? Loc.Lf("已撤销移动 {0} 项", total) : Loc.L("没有撤销移动"))
            : (total > 0 ? Loc.Lf("已撤销复制 {0} 项", total) : Loc.L("没有撤销复制"));
        return new UndoStepResult(newSelf, null, message) { Failures = failures, RecycledItems = recycled };
    }

    /// <summary>二参收 IProgress —— 契约见 IUndoableAction。</summary>
    public async Task<UndoStepResult> RedoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct)
    {
        // This runs the transfer again from the restored sources into the original folder.
        var outcome = await service.TransferCoreAsync(sources, folder, move, progress, ct).ConfigureAwait(false);
        // Only a cancel that finished nothing returns this action unchanged. A partial run still
        // records what was done as a new action.
        if (outcome.Cancelled && outcome.Done.Count == 0)
            return UndoStepResult.Cancelled(this, outcome.Message);
        var newSelf = outcome.Done.Count > 0 ? new TransferAction(service, outcome.Done, folder, move) : null;
        return new UndoStepResult(newSelf, null, outcome.Message) { Failures = outcome.Failures };
    }
}
