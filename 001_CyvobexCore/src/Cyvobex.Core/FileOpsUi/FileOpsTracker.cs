/*
 * Serializes every file operation and every undo or redo step through a one-slot semaphore, so
 * they never overlap, and IsBusy reports whether that slot is taken. During a step, tracked
 * actions call Report to store the step's changes in lastStep; StepAsync clears this field first
 * and takes it afterwards. If nothing was reported, Untracked infers the changes from the step
 * result. Static helpers convert recycled and transferred items into FileChanges and rewrap step
 * results so that follow-up actions stay tracked.
 */
using Cyvobex.Core.FileOps;

namespace Cyvobex.Core.FileOpsUi;

/// <summary>
/// 文件操作 UI 化层的总入口
/// 每个操作都返回“做的结果 + 已完成部分的具体改动”，调用方据改动修正界面，不重读浏览面
/// 这些操作进同一道单线程门，彼此不并发
/// 能撤销的任务层通过 Report 把实际改动报上来
/// </summary>
public sealed partial class FileOpsTracker
{
    private FileOperationService service;
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// lastStep is written by Report while a step runs and is read and cleared once by StepAsync.
    /// </summary>
    private FileChanges? lastStep;

    /// <summary>包住给定的操作服务</summary>
    public FileOpsTracker(FileOperationService service)
    {
        this.service = service;
    }

    /// <summary>本跟踪层包的操作服务</summary>
    public FileOperationService Service => service;

    /// <summary>门是否被占着 —— 界面据此翻按钮忙碌态、挡重入点击</summary>
    public bool IsBusy => gate.CurrentCount == 0;

    private async Task<T> Run<T>(Func<Task<T>> work)
    {
        // The wait takes no cancellation token, so a queued operation waits until the gate frees.
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The work runs on the thread pool, and the finally block releases the gate even if
            // the work throws.
            return await Task.Run(work).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>撤销/重做中的任务自己报出这一步的实际改动</summary>
    internal void Report(FileChanges changes) => lastStep = changes;

    private async Task<(UndoStepResult, FileChanges)> StepAsync(
        bool undo,
        IProgress<FileOpProgress>? progress,
        CancellationToken ct)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Clearing the field first keeps a report left over from an earlier step from being
            // taken as this step's changes.
            lastStep = null;
            var result = undo
                ? await service.UndoAsync(progress, ct).ConfigureAwait(false)
                : await service.RedoAsync(progress, ct).ConfigureAwait(false);
            // Exchange reads the report and resets the field in one step.
            var changes = Interlocked.Exchange(ref lastStep, null);
            // A null or user-cancelled result reports no changes.
            return (result, changes ?? (result is null || result.UserCancelled
                ? FileChanges.Empty
                : Untracked(result, undo)));
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// 任务自己没报出改动的撤销/重做步骤落在这儿：从结果里推出改动
    /// </summary>
    private static FileChanges Untracked(UndoStepResult r, bool undo)
    {
        // After a redo, an Opposite of RecycleAction means the redo sent those items to the bin,
        // apart from failures.
        if (!undo && r.Opposite is RecycleAction recycle)
            return RemovedBy(recycle.Items, r.Failures);
        if (!undo && r.Opposite is TransferAction transfer)
            return DoneChanges(transfer.Items);
        // In the fallback case, only the result's RecycledItems are reported, as removed.
        return new FileChanges
        {
            Removed = r.RecycledItems.Select(i => i.OriginalPath).ToList()
        };
    }

    internal static FileChanges RemovedBy(
        IEnumerable<RecycledItem> recycled,
        IEnumerable<FileOpFailure> failures) =>
        new()
        {
            Removed =
                recycled.Select(i => i.OriginalPath)
                    .Concat(failures.Where(f => f.Kind == FileOpErrorKind.PermanentlyDeleted)
                        .Select(f => f.Path))
                    .ToList()
        };

    /// <summary>
    /// For example, moving a.txt over an existing D\a.txt gives Removed [D\a.txt] and Moved a.txt
    /// to D\a.txt; a copy instead adds D\a.txt to Created.
    /// </summary>
    internal static FileChanges DoneChanges(IReadOnlyList<TransferredItem> done) =>
        new()
        {
            // 被替换掉的目标原件离开原处
            Removed = done.Where(d => d.Replaced is not null).Select(d => d.Replaced!.OriginalPath).ToList(),
            // 移动来的项到了目标处；复制来的源还在原处，只在目标处多一个
            Moved = done.Where(d => d.SourceGone).Select(d => new PathMove(d.Source, d.Destination)).ToList(),
            Created = done.Where(d => !d.SourceGone).Select(d => d.Destination).ToList()
        };

    /// <summary>
    /// Comparison ignores case, so paths that differ only by letter case match.
    /// </summary>
    internal static HashSet<string> PathSet(IEnumerable<string> paths) =>
        new(paths, StringComparer.OrdinalIgnoreCase);

    /// <summary>把一步撤销/重做结果里的“反向动作”“剩余步骤”换成包装过的版本，使下一步也带改动记录</summary>
    internal static UndoStepResult Rewrap(
        UndoStepResult r,
        IUndoableAction inner,
        IUndoableAction self,
        Func<IUndoableAction, IUndoableAction> wrap) =>
        r with
        {
            Opposite = r.Opposite is { } o ? wrap(o) : null,
            Remaining = r.Remaining is { } s ? ReferenceEquals(s, inner) ? self : s : null
        };
}
