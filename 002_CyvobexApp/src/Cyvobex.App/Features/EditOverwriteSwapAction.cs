using Cyvobex.App.Views.Batch;
using Cyvobex.Core.Batch;
using Cyvobex.Core.FileOps;

namespace Cyvobex.App.Features;

/// <summary>
/// Undo of "saved over the original": a <see cref="FileSwapUndoAction"/> with one <see cref="FileSwap"/>
/// (the edited file goes to the recycle bin, the original comes back from it).
/// </summary>
public sealed class EditOverwriteSwapAction(string outputPath, RecycledItem original, EditKind kind, FileOpsEnvironment env)
    : IUndoableAction
{
    private readonly FileSwapUndoAction swap = new(
        [new FileSwap(outputPath, original.OriginalPath, original)], () => EditKinds.Name(kind), env, swapped: EditOutputs.Swapped);

    public string Name => swap.Name;

    public Task<UndoStepResult> UndoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct) => swap.UndoAsync(progress, ct);

    public Task<UndoStepResult> RedoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct) => swap.RedoAsync(progress, ct);
}
