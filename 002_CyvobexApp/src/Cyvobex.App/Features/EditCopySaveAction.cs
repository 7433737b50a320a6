/*
 * Undoes a "save as copy" edit by moving the saved copy to the recycle bin or the local backup,
 * and redoes it by restoring that copy. Each step returns a new action for the opposite direction.
 * UndoAsync builds one that holds the RecycledItem it produced. RedoAsync builds one through the
 * public constructor, with no item. An instance from the public constructor can therefore only be
 * undone, and only one returned by UndoAsync can be redone.
 */
using Cyvobex.Core.FileOps;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Features;

/// <summary>
/// Undo of "saved as a copy": the copy goes to the recycle bin (or the local backup); redo puts it back.
/// </summary>
public sealed class EditCopySaveAction : IUndoableAction
{
    private readonly string outputPath;
    private readonly RecycledItem? recycled;   // set on the redo side
    private readonly EditKind kind;
    private readonly FileOpsEnvironment env;

    public EditCopySaveAction(string outputPath, EditKind kind, FileOpsEnvironment env)
        : this(outputPath, null, kind, env)
    {
    }

    private EditCopySaveAction(string outputPath, RecycledItem? recycled, EditKind kind, FileOpsEnvironment env)
    {
        this.outputPath = outputPath;
        this.recycled = recycled;
        this.kind = kind;
        this.env = env;
    }

    public string Name => EditKinds.Name(kind);

    public Task<UndoStepResult> UndoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct)
    {
        // When nothing could be moved, the result carries no follow-up action. Failures is empty
        // when no failure was reported.
        var (item, failure) = NoRecycleBinMoves.RecycleOrBackupToLocal(outputPath, env);
        if (item is null)
            return Task.FromResult(new UndoStepResult(null, null, Loc.Lf("没有撤销{0}", Name)) { Failures = failure is null ? [] : [failure] });
        return Task.FromResult(new UndoStepResult(new EditCopySaveAction(outputPath, item, kind, env), null,
            Loc.Lf("已撤销{0}：副本“{1}”已移到回收站，Ctrl+Y 重做", Name, Path.GetFileName(outputPath))) { RecycledItems = [item] });
    }

    public Task<UndoStepResult> RedoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct)
    {
        // Relies on recycled being set, which holds only for instances made by UndoAsync.
        var failure = NoRecycleBinMoves.RestoreFromRecycle(recycled!, env);
        if (failure is not null)
            return Task.FromResult(new UndoStepResult(null, null, Loc.Lf("没有重做{0}", Name)) { Failures = [failure] });
        // The returned action has no recycled item, so it is ready to be undone again.
        return Task.FromResult(new UndoStepResult(new EditCopySaveAction(outputPath, kind, env), null,
            Loc.Lf("已重做{0}：副本“{1}”已放回，Ctrl+Z 撤销", Name, Path.GetFileName(outputPath))));
    }
}
