/*
 * Undoes and redoes one rename by calling FileOperations.Rename between the two stored paths in
 * opposite directions. Each success returns a new action with the same paths and applied flipped.
 * A FileOpException becomes a failure result with no next action.
 */
using Cyvobex.Core.Localization;

namespace Cyvobex.Core.FileOps;

/// <summary>
/// 重命名这一步本身。
/// 撤销时改回去，重做时再改成新名字。
/// </summary>
internal sealed class RenameAction : IUndoableAction
{
    string oldPath; string newPath; bool applied;
    public RenameAction(string oldPath, string newPath, bool applied) { this.oldPath = oldPath; this.newPath = newPath; this.applied = applied; }

    public string Name => Loc.L("重命名");

    /// <summary>二参收 IProgress —— 契约见 IUndoableAction。</summary>
    public Task<UndoStepResult> UndoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct)
        => Task.FromResult(Run(newPath, oldPath, Loc.L("已撤销重命名")));

    /// <summary>二参收 IProgress —— 契约见 IUndoableAction。</summary>
    public Task<UndoStepResult> RedoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct)
        => Task.FromResult(Run(oldPath, newPath, Loc.L("已重做重命名")));

    private UndoStepResult Run(string from, string to, string message)
    {
        try
        {
            // Only the file name of to is used, so the rename always stays inside from's
            // directory.
            FileOperations.Rename(from, FileOpErrors.Name(to));
            return new UndoStepResult(new RenameAction(oldPath, newPath, !applied), null, message);
        }
        catch (FileOpException ex)
        {
            return new UndoStepResult(null, null, ex.Failure.Message) { Failures = new[] { ex.Failure } };
        }
    }
}
