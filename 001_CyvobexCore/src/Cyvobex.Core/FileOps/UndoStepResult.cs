/*
 * Outcome of one undo or redo step: Opposite goes onto the other stack and Remaining back onto its
 * source, with any failures and recycled items attached.
 */
namespace Cyvobex.Core.FileOps;

public sealed record UndoStepResult(
    IUndoableAction? Opposite,
    IUndoableAction? Remaining,
    string Message)
{
    public IReadOnlyList<FileOpFailure> Failures { get; init; } = Array.Empty<FileOpFailure>();
    public IReadOnlyList<RecycledItem> RecycledItems { get; init; } = Array.Empty<RecycledItem>();
    public bool UserCancelled { get; init; }

    public static UndoStepResult Cancelled(IUndoableAction self, string message)
        => new(null, self, message) { UserCancelled = true };
}
