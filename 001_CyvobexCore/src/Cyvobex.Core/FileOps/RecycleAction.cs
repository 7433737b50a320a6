/*
 * Undo step for moving items to the recycle bin. Undo asks the environment's recycle bin to put
 * the recorded items back; if any return, it hands back a new RecycleAction holding only the
 * restored paths as the redo step. Redo sends those paths through the service's confirmed recycle
 * and wraps the newly recycled items in a fresh action, so the cycle can repeat. An instance built
 * by the public constructor has an empty restored list, and a redo instance has an empty recycled
 * list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Cyvobex.Core.Localization;

namespace Cyvobex.Core.FileOps;

/// <summary>"移到回收站"的反向动作：Undo 放回原处。Redo 回到"移到回收站"确认语义，捕获新 RecycledItem 后留下再次可 Undo 的历史。</summary>
internal sealed class RecycleAction : IUndoableAction
{
    private readonly FileOperationService service;
    private readonly IReadOnlyList<RecycledItem> recycled;
    private readonly IReadOnlyList<string> restored;

    public RecycleAction(FileOperationService service, IReadOnlyList<RecycledItem> items) : this(service, items, System.Array.Empty<string>())
    {
    }

    /// <summary>Undo 后构造的反向动作：携带放回原处的路径，供 Redo 再次删除。</summary>
    private RecycleAction(FileOperationService service, IReadOnlyList<RecycledItem> recycled, IReadOnlyList<string> restored)
    {
        this.service = service;
        this.recycled = recycled;
        this.restored = restored;
    }

    public string Name => Loc.L("移到回收站");
    internal IReadOnlyList<RecycledItem> Items => recycled;

    public Task<UndoStepResult> UndoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct)
    {
        var outcome = service.Environment.RecycleBin.PutBack(recycled);
        // When nothing is restored there is no redo step, so history gets nothing further to redo.
        var redo = outcome.Restored.Count > 0 ? new RecycleAction(service, System.Array.Empty<RecycledItem>(), outcome.Restored) : null;
        var message = outcome.Restored.Count > 0 ? Loc.Lf("已放回原处 {0} 项", outcome.Restored.Count) : Loc.L("没有放回任何项目");
        // Per-item failures are reported even when some items came back.
        return Task.FromResult(new UndoStepResult(redo, null, message) { Failures = outcome.Failed });
    }

    public async Task<UndoStepResult> RedoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct)
    {
        // 取消时保留本动作，可重试。
        var (outcome, newItems) = await service.RecycleConfirmedAsync(restored, RecycleConfirmReason.RedoDelete, progress, ct).ConfigureAwait(false);
        if (outcome.Cancelled) return UndoStepResult.Cancelled(this, outcome.Message);
        // If no items were newly recycled, no further undo step is produced.
        return new UndoStepResult(newItems.Count > 0 ? new RecycleAction(service, newItems) : null, null, outcome.Message) { Failures = outcome.Result.Failed };
    }
}
