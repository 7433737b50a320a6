/*
 * Swaps processed results with their originals in the recycle bin, file by file, for undo and redo
 * without re-encoding. RunAsync walks the list, may ask for confirmation first, and calls SwapOne
 * for each pair. It then builds a step in the opposite direction from the pairs that succeeded,
 * plus a same-direction step for any pairs that cancellation left untouched. Each pair SwapOne
 * completes comes back already flipped, so the next step can run the same logic in reverse. The
 * instance's undoing flag ties it to one direction.
 */
using Cyvobex.Core.FileOps;

namespace Cyvobex.Core.Batch;

/// <summary>
/// 一对要交换的图：<paramref name="Remove"/>（处理结果）移进回收站，
/// <paramref name="RestoreFrom"/>（回收站里的原图）放回 <paramref name="RestoreTo"/>。
/// </summary>
public sealed record FileSwap(string Remove, string RestoreTo, RecycledItem RestoreFrom);

/// <summary>
/// 撤销/重做用的"换一换"：把处理结果移进回收站，再把回收站里的原图放回原处；
/// 每换一次就得到方向相反的一步。不重新编码，只换文件。
///
/// <see cref="UndoAsync"/> 与 <see cref="RedoAsync"/> 共用同一段换位逻辑；撤销在张数超过
/// <see cref="ConfirmAbove"/> 时先经 <see cref="Confirm"/> 确认，换好的路径对通过
/// <see cref="Swapped"/> 告诉调用方。
/// </summary>
public sealed class FileSwapUndoAction : IUndoableAction
{
    private readonly IReadOnlyList<FileSwap> swaps;
    /// <summary>
    /// True for actions built by the public constructor. Flipped steps toggle it, and RunAsync
    /// rejects a call from the opposite direction.
    /// </summary>
    private readonly bool undoing;
    private readonly Func<string> name;
    private readonly FileOpsEnvironment env;

    public FileSwapUndoAction(
        IReadOnlyList<FileSwap> swaps,
        Func<string> name,
        FileOpsEnvironment env,
        Func<int>? confirmAbove = null,
        Func<int, Task<bool>>? confirm = null,
        Action<IReadOnlyList<(string Content, string Restored)>, bool>? swapped = null)
        : this(swaps, true, name, env, confirmAbove, confirm, swapped)
    {
    }

    /// <summary>
    /// The private constructor is used only to build the flipped step and the remainder step. Both
    /// carry the same name, environment and callbacks forward.
    /// </summary>
    private FileSwapUndoAction(
        IReadOnlyList<FileSwap> swaps,
        bool undoing,
        Func<string> name,
        FileOpsEnvironment env,
        Func<int>? confirmAbove,
        Func<int, Task<bool>>? confirm,
        Action<IReadOnlyList<(string Content, string Restored)>, bool>? swapped)
    {
        this.swaps = swaps;
        this.undoing = undoing;
        this.name = name;
        this.env = env;
        ConfirmAbove = confirmAbove;
        Confirm = confirm;
        Swapped = swapped;
    }

    private Func<int>? ConfirmAbove { get; }
    private Func<int, Task<bool>>? Confirm { get; }
    private Action<IReadOnlyList<(string Content, string Restored)>, bool>? Swapped { get; }

    public string Name => name();
    public IReadOnlyList<FileSwap> Swaps => swaps;

    public Task<UndoStepResult> UndoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct) =>
        RunAsync(isUndo: true, progress, ct);

    public Task<UndoStepResult> RedoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct) =>
        RunAsync(isUndo: false, progress, ct);

    private async Task<UndoStepResult> RunAsync(bool isUndo, IProgress<FileOpProgress>? progress, CancellationToken ct)
    {
        // The check guards against running a step in the wrong direction. For example, calling
        // RedoAsync on a freshly built action throws, because undoing is true and isUndo is false.
        if (isUndo != undoing)
            throw new InvalidOperationException("swap direction mismatch");
        // 撤销会把处理结果连图像数据放进回收站；张数过多就先问一句。重做是拿回刚放进去的东西，不问。
        if (isUndo && ConfirmAbove?.Invoke() is { } resultsConfirmAbove && swaps.Count > resultsConfirmAbove
            && Confirm is not null && !await Confirm(swaps.Count).ConfigureAwait(false))
            return UndoStepResult.Cancelled(this, Localization.Loc.Lf("已取消撤销{0}，可再按 Ctrl+Z 撤销", Name));
        var done = new List<FileSwap>();
        var failures = new List<FileOpFailure>();
        var i = 0;
        foreach (var swap in swaps)
        {
            // Cancellation is checked only between pairs, so a pair already started always
            // finishes or fails.
            if (ct.IsCancellationRequested) break;
            // i is incremented here, before the swap, so it counts pairs attempted. That includes
            // failed ones, which are dropped rather than retried.
            progress?.Report(new FileOpProgress(i++, swaps.Count, swap.RestoreTo, 0, 0));

            var one = SwapOne(swap, isUndo, out var failure);
            if (one is not null) done.Add(one);
            else if (failure is not null) failures.Add(failure);
        }

        // 把换好的路径对告诉调用方
        if (done.Count > 0)
            Swapped?.Invoke(done.Select(r => (r.RestoreTo, r.Remove)).ToList(), isUndo);

        // The elements of done are already reversed by SwapOne, so toggling undoing is all that is
        // needed to make them the opposite step.
        var flipped = done.Count > 0
            ? new FileSwapUndoAction(done, !undoing, name, env, ConfirmAbove, Confirm, Swapped)
            : null;
        var summary = done.Count == 0
            ? (isUndo ? Localization.Loc.Lf("没有撤销{0}", Name) : Localization.Loc.Lf("没有重做{0}", Name))
            : isUndo
                ? Localization.Loc.Lf("已撤销{0}：{1} 张原图已放回（处理结果在回收站中），Ctrl+Y 重做", Name, done.Count)
                : Localization.Loc.Lf("已重做{0}：{1} 张（原图在回收站中），Ctrl+Z 撤销", Name, done.Count);
        if (failures.Count > 0) summary += Localization.Loc.L("。") + Localization.Loc.Lf("{0} 张没有处理，保持不动", failures.Count);
        // 取消时还没换的留作同方向的一步，放回原栈。
        var rest = i < swaps.Count
            ? new FileSwapUndoAction(swaps.Skip(i).ToList(), undoing, name, env, ConfirmAbove, Confirm, Swapped)
            : null;
        // Example: with five pairs, cancellation seen at the third and the second pair failed, the
        // result holds a flipped step with one pair, a rest step with three pairs, and one
        // failure.
        return new UndoStepResult(flipped, rest, summary) { Failures = failures };
    }

    // 返回 null = 这一对没换上，失败原因放进 failure。
    private FileSwap? SwapOne(FileSwap swap, bool isUndo, out FileOpFailure? failure)
    {
        failure = null;
        var shortName = Path.GetFileName(swap.RestoreTo);
        // The recycle-bin copy is checked before anything moves, so a missing original leaves the
        // current file in place.
        if (!Path.Exists(swap.RestoreFrom.RecycledPath))
        {
            failure = Fail(swap.RestoreTo, isUndo
                ? Localization.Loc.Lf("“{0}”：回收站里找不到原图，可能已被清空或手动移走", shortName)
                : Localization.Loc.Lf("“{0}”：回收站里找不到处理结果，可能已被清空或手动移走", shortName));
            return null;
        }
        if (!File.Exists(swap.Remove))
        {
            failure = Fail(swap.Remove, Localization.Loc.Lf("“{0}”已不在原来的位置", Path.GetFileName(swap.Remove)));
            return null;
        }
        // 先试回收站，进不去再放到 Cyvobex 自己的副本仓库
        var (recycled, recycleFailure) =
            NoRecycleBinMoves.RecycleOrBackupToLocal(swap.Remove, env);
        // A failed recycle means nothing has moved yet, so no rollback is needed.
        if (recycled is null)
        {
            failure = Fail(swap.Remove, Localization.Loc.Lf("“{0}”没能移到回收站（{1}）", Path.GetFileName(swap.Remove), recycleFailure?.Message ?? ""));
            return null;
        }
        var restore = NoRecycleBinMoves.RestoreFromRecycle(swap.RestoreFrom, env);
        // A non-null value is a failure. The rollback then tries to bring the just-recycled result
        // back to its path.
        if (restore is not null)
        {
            var rollback = NoRecycleBinMoves.RestoreFromRecycle(recycled, env); // 原图放不回去就把已放进回收站的处理结果也拿回来
            failure = Fail(swap.RestoreTo, Localization.Loc.Lf("“{0}”放不回原处（{1}）", shortName, restore.Message)
                + (rollback is null ? "" : Localization.Loc.L("。") + rollback.Message)); // 处理结果也没拿回来时一并说明
            return null;
        }

        // The returned pair is reversed: the restored path becomes the next Remove, and the
        // freshly recycled item becomes the next RestoreFrom.
        return new FileSwap(swap.RestoreTo, swap.Remove, recycled);
    }

    private static FileOpFailure Fail(string path, string message) => new(path, FileOpErrorKind.IoError, message);
}
