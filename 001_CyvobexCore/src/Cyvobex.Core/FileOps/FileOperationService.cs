using Cyvobex.Core.Localization;

namespace Cyvobex.Core.FileOps;

/// <summary>
/// The single owner of user-initiated file changes: delete, move / copy, rename, and
/// new folder, with recycle-bin handling and coordinated undo.
/// </summary>
/// <remarks>
/// The service has no UI of its own; every question goes through <see cref="IFileOpPrompts"/>.
/// It serializes its own operations — at most one at a time, including undo / redo — since
/// two file sessions must not run together.
/// </remarks>
public sealed class FileOperationService
{
    private readonly IFileOpPrompts prompts;
    /// <summary>
    /// One permit, so a mutation, its undo push and any undo or redo never overlap.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public FileOperationService(IFileOpPrompts prompts, FileOpSettings? settings = null,
                                UndoStack? undo = null, FileOpsEnvironment? environment = null)
    {
        this.prompts = prompts;
        Settings = settings ?? new FileOpSettings(50, null);
        Undo = undo ?? new UndoStack(100);
        Environment = environment ?? FileOpsEnvironment.CreateDefault();
    }

    /// <summary>The undo history of the operations this service performs.</summary>
    public UndoStack Undo { get; }

    /// <summary>Shell abstractions, exposed so callers and tests can inspect or replace them.</summary>
    public FileOpsEnvironment Environment { get; }

    internal IFileOpPrompts Prompts => prompts;

    /// <summary>
    /// The settings in effect, mutable. The choice of how to move items off a drive without
    /// a recycle bin replaces it through a `with` expression. Storing the settings belongs
    /// to the caller: <see cref="SettingsChanged"/> reports the new value, the service never
    /// writes a file.
    /// </summary>
    public FileOpSettings Settings { get; set; }

    /// <summary>Fires when <see cref="Settings"/> changes on the service's own initiative.</summary>
    public event Action<FileOpSettings>? SettingsChanged;

    /// <summary>
    /// Runs one file operation at a time. A successful mutation, its undo action and
    /// applying a settings replacement all happen inside this gate.
    /// </summary>
    private async Task<T> Serialized<T>(Func<Task<T>> work)
    {
        // Waiting outside the try means Release runs only after the wait has succeeded.
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The file work is blocking disk I/O; never run it on the caller's thread.
            return await Task.Run(work).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally, so an exception or cancellation inside the work still frees the
            // gate for the next operation.
            gate.Release();
        }
    }

    // --- Delete -> Recycle Bin --------------------------------------------------

    /// <summary>
    /// Sends the paths to the recycle bin, a recoverable delete.
    /// </summary>
    /// <param name="progress">Reports file by file.</param>
    /// <param name="alreadyConfirmed">
    /// When true the caller has already presented the confirmation prompt and got it
    /// accepted, so the gate does not ask again.
    /// </param>
    public Task<DeleteOutcome> DeleteAsync(IReadOnlyList<string> paths,
                                           IProgress<FileOpProgress>? progress = null,
                                           CancellationToken ct = default,
                                           bool alreadyConfirmed = false) =>
        Serialized(async () =>
        {
            // The undo step is pushed inside the gate, so no other operation can run between the
            // change and its history entry.
            var (outcome, recycled) = await RecycleConfirmedAsync(
                paths, RecycleConfirmReason.Delete, progress, ct, alreadyConfirmed)
                .ConfigureAwait(false);
            // Nothing recycled means no undo entry, whether the user declined or every item
            // failed.
            if (recycled.Count > 0)
            {
                Undo.Push(new RecycleAction(this, recycled));
            }
            return outcome;
        });

    /// <summary>
    /// The shared recycle core behind deleting and redoing a delete. The caller supplies
    /// the gate and the undo push. Items that cannot be recycled are reported together
    /// with the confirmation.
    /// </summary>
    /// <param name="alreadyConfirmed">
    /// When true the caller has already asked for confirmation and taken a yes, so the
    /// prompt is skipped.
    /// </param>
    internal async Task<(DeleteOutcome Outcome, List<RecycledItem> Recycled)> RecycleConfirmedAsync(
        IReadOnlyList<string> paths, RecycleConfirmReason reason,
        IProgress<FileOpProgress>? progress, CancellationToken ct, bool alreadyConfirmed = false)
    {
        // Keeps only the failures, so paths that can be recycled drop out here.
        var unusable = paths.Select(p => Environment.RecycleBin.CheckCanRecycle(p))
                            .OfType<FileOpFailure>().ToList();
        var result = new RecycleResult();
        // With an empty path list both counts are 0, so this returns "nothing deleted" without
        // prompting.
        if (unusable.Count == paths.Count)
        {// Not one item can be recycled: say why, recycle nothing.
            result.Failed.AddRange(unusable);
            return (new DeleteOutcome(
                false, result, Loc.L("没有删除任何项目")), new List<RecycledItem>());
        }

        // The prompt receives the unusable items so the user sees what will be skipped before
        // agreeing.
        if (!alreadyConfirmed && !await prompts
                .ConfirmRecycleAsync(new RecycleConfirmRequest(paths, reason, unusable),
                                     ct).ConfigureAwait(false))
        {
            // A declined prompt returns an empty result and no recycled items, so the caller
            // records no undo step.
            return (new DeleteOutcome(true, result,
                reason == RecycleConfirmReason.RedoDelete ? Loc.L("已取消重做删除，可再按 Ctrl+Y 重做") : Loc.L("已取消删除")), new List<RecycledItem>());
        }

        // All paths are passed, not just the usable ones. The unusable list is not merged into
        // this result.
        result = Environment.RecycleBin.Recycle(paths, progress, ct);

        var done = result.Recycled.Count;
        var failed = result.Failed.Count;
        // With 5 recycled and 2 failed, the third message is chosen and reads 5 and 2.
        var message = done == 0 ? Loc.L("没有删除任何项目")
            : failed == 0 ? Loc.Lf("已移到回收站 {0} 项，Ctrl+Z 撤销", done)
            : Loc.Lf("已移到回收站 {0} 项，{1} 项没有删除，Ctrl+Z 撤销", done, failed);
        return (new DeleteOutcome(false, result, message), result.Recycled);
    }

    // --- Move / Copy ------------------------------------------------------------

    /// <summary>
    /// Moves or copies the sources into a folder. Conflicts are resolved through the
    /// prompts. Over <see cref="FileOpSettings.ConfirmAboveCount"/> items the user is asked
    /// to confirm. Moving off a drive without a recycle bin asks how to proceed while no
    /// choice is stored.
    /// </summary>
    public Task<TransferOutcome> TransferAsync(IReadOnlyList<string> sources, string folder, bool move,
                                               IProgress<FileOpProgress>? progress = null,
                                               CancellationToken ct = default) =>
        Serialized(async () =>
        {
            var outcome = await TransferCoreAsync(sources, folder, move, progress, ct).ConfigureAwait(false);
            if (outcome.Done.Count > 0)
            {
                // An undo step is recorded only when at least one item was transferred, even when
                // the run was cancelled partway.
                Undo.Push(new TransferAction(this, outcome.Done, folder, move));
            }
            return outcome;
        });

    /// <summary>The shared transfer core behind the Move / Copy flow and its undo / redo.</summary>
    internal async Task<TransferOutcome> TransferCoreAsync(
        IReadOnlyList<string> sources, string folder, bool move,
        IProgress<FileOpProgress>? progress, CancellationToken ct)
    {
        // Snapshot taken before any await. The no-recycle choice below starts from this value, not
        // from a later Settings write.
        var settings = Settings;
        var plan = await FileTransfer.PlanAsync(
            sources, folder, move, prompts.ResolveConflictAsync,
            settings.ConfirmAboveCount, Environment, ct).ConfigureAwait(false);
        var cancelled = move ? Loc.L("已取消移动") : Loc.L("已取消复制");
        // Every question comes before Execute, so an early return here leaves the disk untouched
        // and returns a null result.
        if (plan.Cancelled)
        {
            return new TransferOutcome(true, null, plan.Failed, cancelled);
        }
        // Planning kept nothing to do. Its failures are still reported, and the outcome is not
        // marked cancelled.
        if (plan.Items.Count == 0)
        {
            return new TransferOutcome(false, null, plan.Failed,
                move ? Loc.L("没有移动任何项目") : Loc.L("没有复制任何项目"));
        }
        if (plan.NeedsManyItemsConfirmation &&
            !await prompts.ConfirmManyItemsAsync(plan.Items.Count, move, ct).ConfigureAwait(false))
        {
            return new TransferOutcome(true, null, plan.Failed, cancelled);
        }

        // The answer becomes the settings value and is announced for the app layer to store.
        var answered = settings.NoRecycleMoveMode;
        // The prompt appears only when the plan needs a choice that the stored value does not
        // supply.
        if (plan.NeedsNoRecycleMoveChoice(answered))
        {
            answered = await prompts.ChooseNoRecycleMoveModeAsync(plan.SourcesWithoutRecycleBin, ct).ConfigureAwait(false);
            // A null answer means the user backed out. Nothing has been transferred at this point.
            if (answered is null)
            {
                return new TransferOutcome(true, null, plan.Failed, cancelled);
            }
            // The change is applied and announced while the gate is held, on a thread-pool thread,
            // before Execute runs.
            Settings = Settings with { NoRecycleMoveMode = answered };
            SettingsChanged?.Invoke(Settings);
        }

        var result = FileTransfer.Execute(plan, answered, Environment, progress, ct);
        // Plan-stage and execution failures are counted together, so the summary's failure number
        // covers both.
        var combinedFailures = plan.Failed.Concat(result.Failed).ToList();
        var done = result.Done.Count;
        var failed = combinedFailures.Count;
        // Counts moves whose original was deleted from the source disk.
        var sourceDeleted = result.Done.Count(d => d.SourceDeleted);
        // A move of 4 with 1 original deleted and 2 failures uses the last message: 4, 1 and 2.
        var message = done == 0
            ? move ? Loc.L("没有移动任何项目") : Loc.L("没有复制任何项目")
            : move == false
                ? failed == 0
                    ? Loc.Lf("已复制 {0} 项，Ctrl+Z 撤销", done)
                    : Loc.Lf("已复制 {0} 项，{1} 项失败，Ctrl+Z 撤销", done, failed)
                : sourceDeleted == 0
                    ? failed == 0
                        ? Loc.Lf("已移动 {0} 项，Ctrl+Z 撤销", done)
                        : Loc.Lf("已移动 {0} 项，{1} 项失败，Ctrl+Z 撤销", done, failed)
                    : failed == 0
                        ? Loc.Lf("已移动 {0} 项（{1} 项已从原磁盘删除原件），Ctrl+Z 撤销", done, sourceDeleted)
                        : Loc.Lf("已移动 {0} 项（{1} 项已从原磁盘删除原件），{2} 项失败，Ctrl+Z 撤销", done, sourceDeleted, failed);
        if (result.Cancelled)
        {
            // A cancelled run still reports what finished before the cancellation, with the cancel
            // notice in front.
            message = cancelled + Loc.L("。") + message;
        }
        return new TransferOutcome(result.Cancelled, result, combinedFailures, message);
    }

    // --- Rename -----------------------------------------------------------------

    /// <summary>
    /// Renames a file or folder. When the request changes the extension the item is not
    /// renamed yet (<see cref="RenameOutcome.NeedsExtensionConfirmation"/>): the caller asks
    /// and calls back with <paramref name="extensionChangeConfirmed"/>.
    /// </summary>
    public Task<RenameOutcome> RenameAsync(string path, string newName,
                                           bool extensionChangeConfirmed = false) =>
        Serialized(() =>
        {
            // Only these kinds return early. Any other result, and a confirmed extension change,
            // go on to the rename.
            var check = FileOperations.CheckNewName(path, newName);
            switch (check.Kind)
            {
                case NameCheckKind.Unchanged:
                    // An unchanged name returns the original path with an empty message and
                    // records no undo step.
                    return Task.FromResult(new RenameOutcome(path, null, ""));
                case NameCheckKind.Invalid:
                    return Task.FromResult(new RenameOutcome(
                        null, FileOpErrors.Fail(path, FileOpErrorKind.InvalidName, check.Message),
                        check.Message));
                case NameCheckKind.ExtensionChanged when !extensionChangeConfirmed:
                    // Returns no new path and no failure. The caller must confirm and call again
                    // with the flag set.
                    return Task.FromResult(new RenameOutcome(null, null, check.Message) { NeedsExtensionConfirmation = true });
            }

            try
            {
                var newPath = FileOperations.Rename(path, newName);
                // Pushed only after Rename returns, so a thrown rename leaves the history
                // untouched.
                Undo.Push(new RenameAction(path, newPath, true));
                return Task.FromResult(new RenameOutcome(newPath, null, Loc.Lf("已重命名为“{0}”，Ctrl+Z 撤销", newName)));
            }
            catch (FileOpException ex)
            {
                // Only FileOpException becomes an outcome. Any other exception propagates to the
                // caller, and the gate is still released.
                return Task.FromResult(new RenameOutcome(null, ex.Failure, ex.Failure.Message));
            }
        });

    // --- New folder -------------------------------------------------------------

    /// <summary>
    /// Creates a new folder directly in <paramref name="folder"/>, with the name trimmed.
    /// </summary>
    public Task<CreateFolderOutcome> CreateFolderAsync(string folder, string name) =>
        Serialized(() =>
        {
            try
            {
                var path = FileOperations.CreateFolder(folder, name.Trim());
                Undo.Push(new CreateFolderAction(this, path, true));
                // The message takes the name from the created path, not from the name as typed.
                return Task.FromResult(new CreateFolderOutcome(path, null,
                    Loc.Lf("已新建文件夹“{0}”，Ctrl+Z 撤销", FileOpErrors.Name(path))));
            }
            catch (FileOpException ex)
            {
                return Task.FromResult(new CreateFolderOutcome(null, ex.Failure, ex.Failure.Message));
            }
        });

    // --- Undo / redo ------------------------------------------------------------

    /// <summary>Undoes the most recent action, serialized with every other file operation.</summary>
    public Task<UndoStepResult?> UndoAsync(IProgress<FileOpProgress>? progress = null,
                                           CancellationToken ct = default) =>
        Serialized(() => Undo.UndoAsync(progress, ct));

    /// <summary>Redoes the most recently undone action, serialized with every other file operation.</summary>
    public Task<UndoStepResult?> RedoAsync(IProgress<FileOpProgress>? progress = null,
                                           CancellationToken ct = default) =>
        Serialized(() => Undo.RedoAsync(progress, ct));
}

/// <summary>A per-item failure: where, what went wrong, and a message for the summary.</summary>
/// <param name="Path">The affected item's path.</param>
/// <param name="Kind">What went wrong.</param>
/// <param name="Message">The ready message for the summary.</param>
public sealed record FileOpFailure(string Path, FileOpErrorKind Kind, string Message)
{
    /// <summary>A leftover that could not be cleaned up, worth a mention in the summary.</summary>
    public string? Leftover { get; init; }

    /// <summary>Whether a replaced file was left behind instead of reaching the recycle bin.</summary>
    public bool ReplacedLeftInRecycleBin { get; init; }

    /// <summary>The specific item that blocked the operation, when one is known.</summary>
    public string? LockedPath { get; init; }
}

/// <summary>A per-item progress report: items for the operation, bytes within a single item.</summary>
/// <param name="CompletedItems">Items whose work is finished.</param>
/// <param name="TotalItems">The whole set.</param>
/// <param name="CurrentPath">The item now in progress.</param>
public readonly record struct FileOpProgress(int CompletedItems, int TotalItems, string CurrentPath,
                                              long BytesDone, long BytesTotal);

/// <summary>One item sent to the recycle bin: where it was and what the recycle bin calls it now.</summary>
/// <param name="OriginalPath">The location before — the restore target.</param>
/// <param name="RecycledPath">The location the recycle bin gave it afterwards.</param>
public sealed record RecycledItem(string OriginalPath, string RecycledPath);
