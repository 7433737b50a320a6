namespace Cyvobex.Core.FileOps;

/// <summary>One step on the <see cref="UndoStack"/>.</summary>
/// <remarks>
/// Undo and redo each return an <see cref="UndoStepResult"/>: its <c>Opposite</c> goes onto the
/// other stack, its <c>Remaining</c> back onto this one (a cancelled or partial step).
/// </remarks>
public interface IUndoableAction
{
    /// <summary>What the step did, for the Undo/Redo menu items.</summary>
    string Name { get; }

    Task<UndoStepResult> UndoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct);

    Task<UndoStepResult> RedoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct);
}
