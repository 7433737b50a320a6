/*
 * Keeps bounded undo and redo histories of IUndoableAction steps, newest first. Push records a new
 * step and clears redo. UndoAsync and RedoAsync both go through RunAsync, which pops one step and
 * runs it with busy set. It then puts the returned Opposite on the other stack and any Remaining
 * back on the source. A generation counter, bumped by Push and Clear, tells a run whether the
 * history changed while it was in flight, and Changed is raised outside the lock after each
 * change.
 */
using System.Threading;

namespace Cyvobex.Core.FileOps;

public sealed class UndoStack
{
    private int capacity;

    private readonly object gate = new();
    private readonly LinkedList<IUndoableAction> undo = new();
    private readonly LinkedList<IUndoableAction> redo = new();

    private int generation;
    private bool busy;

    public event Action? Changed;

    /// <summary>
    /// While a step runs, neither undo nor redo can start, but the counts still report the stacks.
    /// </summary>
    public bool CanUndo { get { lock (gate) return !busy && undo.Count > 0; } }
    public bool CanRedo { get { lock (gate) return !busy && redo.Count > 0; } }
    public bool IsBusy { get { lock (gate) return busy; } }
    public int UndoCount { get { lock (gate) return undo.Count; } }
    public int RedoCount { get { lock (gate) return redo.Count; } }
    public string? UndoName { get { lock (gate) return undo.First?.Value.Name; } }
    public string? RedoName { get { lock (gate) return redo.First?.Value.Name; } }

    public UndoStack(int capacity = 100) => this.capacity = capacity;

    public void Push(IUndoableAction action)
    {
        lock (gate)
        {
            undo.AddFirst(action);
            while (undo.Count > capacity) undo.RemoveLast();
            redo.Clear();
            generation++;
        }
        Changed?.Invoke();
    }

    public void Clear()
    {
        lock (gate)
        {
            undo.Clear();
            redo.Clear();
            generation++;
        }
        Changed?.Invoke();
    }

    public Task<UndoStepResult?> UndoAsync(IProgress<FileOpProgress>? progress = null,
        CancellationToken ct = default)
        => RunAsync(undo, redo, static (a, p, c) => a.UndoAsync(p, c), progress, ct);

    public Task<UndoStepResult?> RedoAsync(IProgress<FileOpProgress>? progress = null,
        CancellationToken ct = default)
        => RunAsync(redo, undo, static (a, p, c) => a.RedoAsync(p, c), progress, ct);

    // from 正向从头部取出的步骤自身支持 Redo/Undo，所以这里不需要为每个 *Action 写一遍。
    private async Task<UndoStepResult?> RunAsync(LinkedList<IUndoableAction> from,
        LinkedList<IUndoableAction> to,
        Func<IUndoableAction, IProgress<FileOpProgress>?, CancellationToken, Task<UndoStepResult>> run,
        IProgress<FileOpProgress>? progress, CancellationToken ct)
    {
        IUndoableAction action;
        int startGeneration;

        lock (gate)
        {
            // Returns null, not an exception, when a step is already running or the stack is
            // empty.
            if (busy || from.First is null) return null;
            action = from.First.Value;
            from.RemoveFirst();
            busy = true;
            startGeneration = generation;
        }
        Changed?.Invoke();

        UndoStepResult result = null!;
        try
        {
            result = await run(action, progress, ct).ConfigureAwait(false);
            return result;
        }
        catch
        {
            // 出错时把这一步原样放回原栈，不生成反向步骤。
            result = new UndoStepResult(null, action, "");
            throw;
        }
        finally
        {
            lock (gate)
            {
                busy = false;
                // 运行期间压入新步骤（或清空）后，重做栈上的旧步骤都已作废：既不放回，也不生成。
                bool changed = generation != startGeneration;
                // Example: an undo of A starts at generation 4, and a Push during the run makes it
                // 5 and clears redo, so A's Opposite is not added to redo.
                if (result?.Remaining is { } rest && !(changed && from == redo)) from.AddFirst(rest);
                if (result?.Opposite is { } opp && !(changed && to == redo))
                {
                    to.AddFirst(opp);
                    while (to.Count > capacity) to.RemoveLast();
                }
            }
            Changed?.Invoke();
        }
    }
}
