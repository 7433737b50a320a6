/*
 * Runs each file-changing operation through the tracker's single gate and returns its outcome
 * paired with a FileChanges record of what was removed, moved or created. When an operation
 * succeeds or partly succeeds, it pushes an undo step wrapped as a Tracked* action, so that a
 * later undo or redo can report its own changes back through Report. Undo and redo both go through
 * StepAsync in the other part of this class.
 */
using Cyvobex.Core.FileOps;
using Cyvobex.Core.Localization;

namespace Cyvobex.Core.FileOpsUi;

/// <summary>
/// 产生挪移的操作各一个包装：做完内报出具体改动，结果交给“能撤销”的任务继续往下做
/// 顶层永远是 Tracked*，嵌在批量撤销里的同理 —— 里层动作返回的“反向/剩余”由包装器再换一遍
/// </summary>
public sealed partial class FileOpsTracker
{
    /// <summary>经回收站的删除；报出离开的项（含被永久删除的）</summary>
    public Task<(DeleteOutcome, FileChanges)> DeleteAsync(
        IReadOnlyList<string> paths,
        IProgress<FileOpProgress>? progress = null,
        CancellationToken ct = default,
        bool alreadyConfirmed = false) =>
        Run(async () =>
        {
            // recycled lists the items that went to the recycle bin; items that failed stay in
            // outcome.Result.Failed.
            var (outcome, recycled) = await service.RecycleConfirmedAsync(
                paths,
                RecycleConfirmReason.Delete,
                progress,
                ct,
                alreadyConfirmed).ConfigureAwait(false);
            // With nothing recycled, no undo step is pushed, so the stack never gains a step that
            // would restore nothing.
            if (recycled.Count > 0)
                service.Undo.Push(new TrackedRecycle(this, new RecycleAction(service, recycled)));
            // Failures of kind PermanentlyDeleted also count as removed, because those items left
            // the folder too. For example, recycled [a] with failures [b PermanentlyDeleted, c
            // other] gives Removed [a, b].
            return (outcome, RemovedBy(recycled, outcome.Result.Failed));
        });

    /// <summary>
    /// 没开回收站时的删除：直删或移进备份文件夹，移走的项推入撤销栈；两条路都会让项离开文件夹
    /// </summary>
    public Task<(NoRecycleDeleteResult, FileChanges)> DeleteWithoutRecycleBinAsync(
        IReadOnlyList<string> paths,
        NoRecycleDeleteChoice choice,
        CancellationToken ct = default) =>
        Run(() =>
        {
            // The three buckets are: items moved into the backup folder, which can be undone;
            // failures; and items deleted outright.
            var done = new List<RecycledItem>();
            var directDeleted = new List<string>();
            var failures = new List<FileOpFailure>();
            foreach (var path in paths)
            {
                // Cancellation is checked only between items, so items already handled stay in the
                // result and remain undoable.
                if (ct.IsCancellationRequested)
                    break;
                // A non-null moved means a backup move and a non-null failure means an error; both
                // null means the path was deleted directly.
                var (moved, failure) = NoRecycleBinMoves.DeleteWithoutRecycleBin(path, choice, service.Environment);
                if (moved is not null)
                    done.Add(moved);
                else if (failure is not null)
                    failures.Add(failure);
                else
                    directDeleted.Add(path);
            }

            // Only backup moves are undoable, so direct deletions are not part of the pushed step.
            if (done.Count > 0)
                service.Undo.Push(new TrackedBackupDelete(this, service.Environment, done));
            var result = new NoRecycleDeleteResult(done, directDeleted, failures);
            // Removed lists backup-moved originals first, then direct deletions.
            var changes = new FileChanges
            {
                Removed = [.. done.Select(i => i.OriginalPath), .. directDeleted]
            };
            // The body is synchronous, so its value is wrapped with Task.FromResult to fit Run.
            return Task.FromResult((result, changes));
        });

    /// <summary>复制/移动；成功项推入撤销栈（复制的撤销是送回回收站，移动的撤销是搬回原处）</summary>
    public Task<(TransferOutcome, FileChanges)> TransferAsync(
        IReadOnlyList<string> sources,
        string folder,
        bool move,
        IProgress<FileOpProgress>? progress = null,
        CancellationToken ct = default) =>
        Run(async () =>
        {
            var outcome = await service.TransferCoreAsync(sources, folder, move, progress, ct).ConfigureAwait(false);
            // Only completed items are pushed for undo; a partly failed or cancelled transfer
            // still records what it finished.
            if (outcome.Done.Count > 0)
                service.Undo.Push(new TrackedTransfer(this, new TransferAction(service, outcome.Done, folder, move)));
            // DoneChanges splits the completed items into replaced targets, moves and copies.
            return (outcome, DoneChanges(outcome.Done));
        });

    /// <summary>单项重命名；扩展名 / 非法名的提示会带结果回来，confirmed 过后重来一次</summary>
    public Task<(RenameOutcome, FileChanges)> RenameAsync(
        string path,
        string newName,
        bool extensionChangeConfirmed = false) =>
        Run(() =>
        {
            // Names are screened before the disk is touched. A valid name, or an extension change
            // that has already been confirmed, matches no case and falls through to the rename.
            switch (FileOperations.CheckNewName(path, newName))
            {
                case { Kind: NameCheckKind.Unchanged }:
                    // An unchanged name returns the original path with no failure and an empty
                    // message, and reports no changes.
                    return Task.FromResult((new RenameOutcome(path, null, ""), FileChanges.Empty));
                case { Kind: NameCheckKind.Invalid } check:
                    return Task.FromResult((new RenameOutcome(null,
                        FileOpErrors.Fail(path, FileOpErrorKind.InvalidName, check.Message), check.Message),
                        FileChanges.Empty));
                // The caller is expected to show the message and call again with
                // extensionChangeConfirmed set to true.
                case { Kind: NameCheckKind.ExtensionChanged } check when !extensionChangeConfirmed:
                    return Task.FromResult((new RenameOutcome(null, null, check.Message) with
                    {
                        NeedsExtensionConfirmation = true
                    }, FileChanges.Empty));
            }

            try
            {
                // The path returned by Rename is what gets recorded in the undo action and in
                // Moved, not a path built from newName.
                var final = FileOperations.Rename(path, newName);
                service.Undo.Push(new TrackedRename(this, new RenameAction(path, final, true), path, final));
                var changes = new FileChanges { Moved = [new PathMove(path, final)] };
                return Task.FromResult((new RenameOutcome(final, null, Loc.Lf("已重命名为“{0}”，Ctrl+Z 撤销", newName)),
                    changes));
            }
            catch (FileOpException ex)
            {
                // Only FileOpException becomes a failure outcome; any other exception propagates
                // out of Run.
                return Task.FromResult((new RenameOutcome(null, ex.Failure, ex.Failure.Message), FileChanges.Empty));
            }
        });

    /// <summary>新建文件夹；非法名/重名的错误以工作区默认提示的形式回来</summary>
    public Task<(CreateFolderOutcome, FileChanges)> CreateFolderAsync(string folder, string name)
    {
        return Run(() =>
        {
            try
            {
                // The name is trimmed before creation, so surrounding spaces never become part of
                // the folder name.
                var created = FileOperations.CreateFolder(folder, name.Trim());
                service.Undo.Push(new TrackedCreateFolder(this, new CreateFolderAction(service, created, true), created));
                var changes = new FileChanges { Created = [created] };
                return Task.FromResult((
                    new CreateFolderOutcome(created, null, Loc.Lf("已新建文件夹“{0}”，Ctrl+Z 撤销", FileOpErrors.Name(created))),
                    changes));
            }
            catch (FileOpException ex)
            {
                // Name errors and duplicate-name errors arrive here as a failure, and their
                // message is used as the outcome's prompt.
                return Task.FromResult((new CreateFolderOutcome(null, ex.Failure, ex.Failure.Message),
                    FileChanges.Empty));
            }
        });
    }

    /// <summary>执行撤销；界面刷新交给调用方，不另做整库枚举</summary>
    public Task<(UndoStepResult, FileChanges)> UndoAsync(
        IProgress<FileOpProgress>? progress = null,
        CancellationToken ct = default) => StepAsync(true, progress, ct);

    /// <summary>执行重做</summary>
    public Task<(UndoStepResult, FileChanges)> RedoAsync(
        IProgress<FileOpProgress>? progress = null,
        CancellationToken ct = default) => StepAsync(false, progress, ct);
}
