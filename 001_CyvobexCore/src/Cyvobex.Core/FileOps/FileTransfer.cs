/*
 * Moves or copies dropped items into a folder in two phases. PlanAsync reads the disk once,
 * settles name clashes through the resolve callback and reserves every destination name, which
 * produces a TransferPlan. Execute then walks that plan item by item: it renames within a volume
 * and copies otherwise, and it removes moved originals through the recycle bin or a
 * NoRecycleBinMoves fallback. The plan is the only state the two share, so Execute asks no
 * questions and treats a destination that appears later as a failure. MoveBack reverses finished
 * moves using the TransferredItem records that Execute returns.
 */
using System.ComponentModel;
using System.IO;
using Cyvobex.Core.Diagnostics;
using Cyvobex.Core.Localization;

namespace Cyvobex.Core.FileOps;

/// <summary>
/// 移动 / 复制。<br/>
/// 规划与执行分开：<see cref="PlanAsync"/> 读盘、处理重名，产出 <see cref="TransferPlan"/>；
/// <see cref="Execute"/> 只做移动、复制、进度和取消。
/// </summary>
public static class FileTransfer
{
    /// <summary>规划每一项要做什么（读盘、清算冲突），不移动任何东西。</summary>
    /// <param name="sources">拖进来的项目的路径。</param>
    /// <param name="folder">目标文件夹的绝对路径；不存在时每一项都报失败。</param>
    /// <param name="move"><c>true</c> 是"移动到这里"，<c>false</c> 是"复制到这里"。两者对冲突和卷内移动有不同结论，规划阶段需要知道。</param>
    /// <param name="resolve">
    /// 一项目标位置已有同名项目时调用的询问。方法内部缓存"应用到余下的"选择（<see cref="ConflictResolution.ApplyToAll"/>），
    /// 所以拖 20 个文件里有 5 个重名只弹一次。返回 <c>null</c> 表示用户取消整批操作。
    /// </param>
    /// <param name="confirmAboveCount">存进返回的 <see cref="TransferPlan"/>，供调用方决定项目多于它时先确认。</param>
    /// <param name="env">判断是否同一卷、查询回收站的依赖边界。</param>
    public static async Task<TransferPlan> PlanAsync(
        IReadOnlyList<string> sources,
        string folder,
        bool move,
        Func<TransferConflict, CancellationToken, Task<ConflictResolution?>> resolve,
        int confirmAboveCount,
        FileOpsEnvironment env,
        CancellationToken ct = default)
    {
        // The plan carries the move flag and the threshold, so Execute and the caller need nothing
        // else from this call.
        var plan = new TransferPlan { Folder = folder, Move = move, ConfirmAboveCount = confirmAboveCount };
        // Holds destinations already claimed earlier in this batch, compared case-insensitively. A
        // later item that wants the same name counts as a conflict even though nothing exists on
        // disk yet.
        var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Set only by an answer with ApplyToAll. Once set, resolve is not called again for the
        // rest of the batch.
        ConflictResolution? remembered = null;

        // A missing target folder fails every source up front, with no normalization and no
        // prompts. The returned plan has no items.
        if (!Directory.Exists(folder))
        {
            foreach (var raw in sources)
                plan.Failed.Add(FileOpErrors.Fail(raw, FileOpErrorKind.NotFound,
                    Loc.Lf("目标文件夹“{0}”不存在", FileOpErrors.Name(folder))));
            return plan;
        }

        foreach (var raw in sources)
        {
            // Cancellation throws here instead of returning a partial plan.
            ct.ThrowIfCancellationRequested();
            // The normalized path is what the plan records and compares. The raw string is used
            // only in the missing-folder case above.
            var source = FileOpsIO.Normalize(raw);
            // A source that vanished since the drop is recorded as failed, and the rest of the
            // batch is still planned.
            if (!Path.Exists(source)) { plan.Failed.Add(FileOpErrors.NotFound(source)); continue; }

            var isDir = FileOpsIO.IsDirectory(source);
            var name = FileOpErrors.Name(source);

            // 把文件夹放进它自己或它下面的文件夹：不允许
            if (isDir && FileOpsIO.IsSameOrInside(folder, source))
            {
                plan.Failed.Add(FileOpErrors.Fail(source, FileOpErrorKind.IntoItself,
                    Loc.Lf("不能把“{0}”放进它自己里面", name)));
                continue;
            }

            // GetDirectoryName returns null for a root such as D:\. That skips the same-folder
            // branch, and the root is planned as a normal transfer.
            var parent = Path.GetDirectoryName(source);
            // 移动到自己所在的文件夹：没有任何效果，静默忽略；复制走"这里复制一份"
            if (parent is not null && FileOpsIO.SamePath(parent, folder))
            {
                if (!move)
                {
                    // copySuffix: true asks for a copy-style name, unlike the conflict rename
                    // below. Passing reserved keeps two copies made in one batch from getting the
                    // same name.
                    var copy = FileOpsIO.UniquePath(folder, name, isDir, copySuffix: true, reserved);
                    reserved.Add(copy);
                    // ReplaceExisting is false because the copy gets a fresh name and nothing is
                    // overwritten.
                    plan.Items.Add(new TransferPlanItem(source, copy, false));
                }
                continue;
            }

            var destination = Path.Combine(folder, name);
            if (Path.Exists(destination) || reserved.Contains(destination))
            {
                // 同一批里先被另一项占了名字的，也算冲突：规划定型之后执行不再询问
                var choice = remembered
                    ?? await resolve(new TransferConflict(source, destination, move), ct).ConfigureAwait(false);
                // A null answer stops planning at once. Cancelled is set, and the items planned so
                // far stay in the returned plan.
                if (choice is null) { plan.Cancelled = true; return plan; }
                if (choice.ApplyToAll) remembered = choice;

                switch (choice.Choice)
                {
                    case ConflictChoice.Skip:
                        continue;
                    // Replace is honoured only when no earlier item in this batch reserved the
                    // name. Otherwise it falls to default and is renamed, so the batch does not
                    // plan two items onto one path.
                    case ConflictChoice.Replace when !reserved.Contains(destination):
                        reserved.Add(destination);
                        plan.Items.Add(new TransferPlanItem(source, destination, true));
                        continue;
                    default:
                        // Rename, and any choice not handled above, gets a name that also takes
                        // into account the names reserved earlier in this batch.
                        var renamed = FileOpsIO.UniquePath(folder, name, isDir, copySuffix: false, reserved);
                        reserved.Add(renamed);
                        plan.Items.Add(new TransferPlanItem(source, renamed, false));
                        continue;
                }
            }

            // The plain destination is reserved as well, so a later item with the same name is
            // caught as a conflict above.
            reserved.Add(destination);
            plan.Items.Add(new TransferPlanItem(source, destination, false));
        }

        // 移动时，源在另一个卷上的项目：记下源卷没有回收站的那些（每个卷只查一次）
        if (move)
        {
            // Maps a volume root to its CanRecycle answer. A batch of many items from one drive
            // therefore queries the recycle bin once per drive.
            var perVolume = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in plan.Items)
            {
                // Items on the same volume as the target are expected to be plain renames and are
                // not checked here.
                if (env.SameVolume(item.Source, folder)) continue;
                var sourceRoot = Win32Files.VolumeRoot(item.Source);
                if (!perVolume.TryGetValue(sourceRoot, out var canRecycle))
                    perVolume[sourceRoot] = canRecycle = env.RecycleBin.Query(item.Source).CanRecycle;
                // These are the items whose originals cannot go to their own volume's recycle bin
                // after copying. That is the case noRecycleMode governs in Execute.
                if (!canRecycle) plan.SourcesWithoutRecycleBin.Add(item.Source);
            }
        }
        return plan;
    }

    /// <summary>
    /// 执行规划。逐项处理并报进度，允许部分失败；取消时已完成的项目保持原样，未开始的放进
    /// <see cref="TransferResult.NotStarted"/>。
    /// </summary>
    /// <param name="noRecycleMode">
    /// 跨卷移动时源卷没有回收站，原件怎样去掉（核对后删除，或先备份到本机回收站再删）。
    /// <see langword="null"/> 表示这时保留原件并报失败。只有移动才用到；复制从不删源。
    /// </param>
    public static TransferResult Execute(
        TransferPlan plan,
        NoRecycleMoveMode? noRecycleMode,
        FileOpsEnvironment env,
        IProgress<FileOpProgress>? progress = null,
        CancellationToken ct = default)
    {
        var result = new TransferResult();
        var move = plan.Move;
        var total = plan.Items.Count;

        for (var index = 0; index < total; index++)
        {
            var item = plan.Items[index];
            if (ct.IsCancellationRequested)
            {
                // 取消在两项之间生效：当前项目不被截断。没开始的项目报出来，用户知道哪些没动
                result.Cancelled = true;
                // Skip(index) includes the current item, because nothing has been done to it yet.
                result.NotStarted.AddRange(plan.Items.Skip(index).Select(i => i.Source));
                break;
            }

            // Each item starts with a zero-byte report. Byte counts follow only on the copy path.
            progress?.Report(new FileOpProgress(index, total, item.Source, 0, 0));
            var name = FileOpErrors.Name(item.Source);

            // Checked again because the disk may have changed since planning. A missing source is
            // a single failure, and the batch continues.
            if (!Path.Exists(item.Source))
            {
                result.Failed.Add(FileOpErrors.NotFound(item.Source));
                continue;
            }

            var destinationFolder = Path.GetDirectoryName(item.Destination);
            // Only moves care about volumes. A copy always takes the copy path below.
            var sameVolume = move && env.SameVolume(item.Source, destinationFolder);

            // 选了替换：先把目标位置的旧项目移到回收站，移不走就不替换
            RecycledItem? replaced = null;
            // If the old target has disappeared since planning, a Replace item simply proceeds as
            // a normal transfer.
            if (item.ReplaceExisting && Path.Exists(item.Destination))
            {
                var (delete, deleteFailure) = env.RecycleBin.RecycleOne(item.Destination);
                // When the old item cannot be recycled, the replace is abandoned and the source is
                // left untouched.
                if (delete is null)
                {
                    var failure = FileOpErrors.Fail(item.Source, FileOpErrorKind.ReplaceFailed,
                        Loc.Lf("目标位置的“{0}”没能移到回收站，所以没有替换（不会覆盖已有文件）", FileOpErrors.Name(item.Destination)));
                    // 被占用时带上占用的路径
                    result.Failed.Add(deleteFailure?.Kind == FileOpErrorKind.InUse
                        ? failure with { Kind = FileOpErrorKind.InUse, LockedPath = deleteFailure.LockedPath ?? item.Destination }
                        : failure);
                    continue;
                }
                // Kept so the displaced item can be put back if this transfer fails, or reported
                // as Replaced on success.
                replaced = delete;
            }

            // Checked after recycling, so a replace that worked passes this check. Otherwise
            // PutBackReplaced tries to restore anything recycled above.
            if (Path.Exists(item.Destination))
            {
                // 批量操作里同批另一项已经放在这里；规划与执行之间又被别的程序放了一份。不覆盖
                result.Failed.Add(Transfer(item, name, FileOpErrors.DestinationExists(item.Destination).Message, null, PutBackReplaced(replaced)));
                continue;
            }

            if (sameVolume)
            {
                try
                {
                    // A same-volume move is one rename with no copy and no byte progress. On
                    // success the item is finished with its moved flag set to true.
                    Win32Files.MoveNoReplace(item.Source, item.Destination);
                    result.Done.Add(new TransferredItem(item.Source, item.Destination, true) { Replaced = replaced });
                    continue;
                }
                catch (Win32Exception e) when (e.NativeErrorCode == 17)
                {
                    // ERROR_NOT_SAME_DEVICE：其实不在同一个卷上，改走复制
                    sameVolume = false;
                }
                catch (Exception e)
                {
                    // Any other rename error fails the item and tries to put a replaced target
                    // back. InUse relabels the failure when the source is locked.
                    result.Failed.Add(InUse(Transfer(item, name, NoRecycleBinMoves.Reason(e), null, PutBackReplaced(replaced)), e, item.Source));
                    continue;
                }
            }

            // 复制到目标位置并报进度；移动时复制成功后才去掉源
            try
            {
                // PrepareCopy yields the byte total, which is the denominator for this item's byte
                // progress.
                var totalBytes = FileOpsIO.PrepareCopy(item.Source);
                FileOpsIO.CopyItem(item.Source, item.Destination,
                    b => progress?.Report(new FileOpProgress(index, total, item.Source, b, totalBytes)), ct);
            }
            catch (Exception e)
            {
                // 复制中途失败或被取消要留下不完整的副本，Cyvobex 不替用户删文件
                var leftover = !FileOpErrors.IsAlreadyExists(e) && Path.Exists(item.Destination) ? item.Destination : null;
                // Either form of cancellation ends the whole batch. Other errors fail only this
                // item.
                var cancelled = e is OperationCanceledException
                    || (e is Win32Exception we && we.NativeErrorCode == 1235);   // ERROR_OPERATION_ABORTED
                var failed = Transfer(item, name, cancelled ? Loc.L("已取消") : NoRecycleBinMoves.Reason(e), leftover, PutBackReplaced(replaced));
                result.Failed.Add(cancelled
                    ? failed with { Kind = FileOpErrorKind.Cancelled }
                    : InUse(failed, e, item.Source));
                if (cancelled)
                {
                    result.Cancelled = true;
                    // This uses index + 1 because the current item was started and is already in
                    // Failed.
                    result.NotStarted.AddRange(plan.Items.Skip(index + 1).Select(i => i.Source));
                    break;
                }
                continue;
            }

            // A finished copy is complete, and its source stays where it was.
            if (!move)
            {
                result.Done.Add(new TransferredItem(item.Source, item.Destination, false) { Replaced = replaced });
                continue;
            }

            // 跨卷的移动：复制已经完成，再把原件移走
            var (sent, sendFailure) = env.RecycleBin.RecycleOne(item.Source);
            if (sent is not null)
            {
                result.Done.Add(new TransferredItem(item.Source, item.Destination, false) { SourceInRecycleBin = sent, Replaced = replaced });
            }
            else if (sendFailure is not null && NoRecycleBinMoves.IsNoRecycleBin(sendFailure.Kind) && noRecycleMode is { } mode)
            {
                // Reached only when the failure kind means the volume has no recycle bin and a
                // mode was passed. Other failures, or a null mode, go to the last branch.
                try
                {
                    if (mode == NoRecycleMoveMode.DeleteOriginal)
                    {
                        // 删之前再核对一次副本
                        NoRecycleBinMoves.RemoveVerifiedOriginal(item.Source, item.Destination);
                        result.Done.Add(new TransferredItem(item.Source, item.Destination, false) { SourceDeleted = true, Replaced = replaced });
                    }
                    else
                    {
                        // 先把原件备份进本机回收站，再删原件
                        var recycled = NoRecycleBinMoves.BackupToLocalRecycleThenRemove(item.Source, item.Destination, env);
                        result.Done.Add(new TransferredItem(item.Source, item.Destination, false) { SourceInRecycleBin = new RecycledItem(item.Source, recycled), Replaced = replaced });
                    }
                }
                catch (Exception e)
                {
                    // The item lands in both lists: Done because the copy exists at the
                    // destination, and Failed because the original is still there.
                    result.Failed.Add(FileOpErrors.Fail(item.Source, FileOpErrorKind.OriginalNotRemoved,
                        Loc.Lf("已复制到目标位置，但原件“{0}”没有从原来的磁盘删除：{1}。原件保持原样", name, NoRecycleBinMoves.Reason(e))));
                    result.Done.Add(new TransferredItem(item.Source, item.Destination, false) { Replaced = replaced });
                }
            }
            else
            {
                // 没能进回收站、也不能强制移动：副本已经就位，原件保持原样
                Diag.Warn("FileOps", $"跨卷移动：原件没能进回收站，保持原样 {item.Source}: {sendFailure?.Kind}");
                // Same double reporting as above. The Failed entry also carries any locked path
                // that the recycle attempt reported.
                result.Failed.Add(FileOpErrors.Fail(item.Source, FileOpErrorKind.OriginalNotRecycled,
                    Loc.Lf("已复制到目标位置，但原件“{0}”没能移到回收站，原件保持原样（{1}）", name, sendFailure?.Message ?? "")) with { LockedPath = sendFailure?.LockedPath });
                result.Done.Add(new TransferredItem(item.Source, item.Destination, false) { Replaced = replaced });
            }
        }

        // 没被取消时报一次满格进度
        if (!result.Cancelled) progress?.Report(new FileOpProgress(total, total, null, 0, 0));

        return result;
    }

    /// <summary>把替换时移进回收站的旧项目放回原处；返回 <c>true</c> 表示它没能放回、还在回收站里。</summary>
    private static bool PutBackReplaced(RecycledItem? replaced) => replaced is not null && RecycleBin.PutBackOne(replaced) is not null;

    /// <summary>复制/移动失败的通用失败行：这一项是怎么失败的、原件原处还在、目标位置可能留下不完整的项目。</summary>
    private static FileOpFailure Transfer(TransferPlanItem item, string name, string reason, string? leftover, bool replacedLeftInRecycleBin)
    {
        // Each part becomes a paragraph: the reason, then an optional note about a partial copy,
        // then an optional note about a replaced item left in the recycle bin.
        var parts = new List<string>
        {
            Loc.Lf("{0}。原件“{1}”保持原样，没有被移动或删除", reason, name),
        };
        if (leftover is not null)
            parts.Add(Loc.Lf("目标位置留下了不完整的“{0}”，Cyvobex 不会永久删除文件，请在资源管理器里手动删除：{1}",
                FileOpErrors.Name(leftover), Path.GetDirectoryName(leftover) ?? leftover));
        if (replacedLeftInRecycleBin) parts.Add(Loc.L("选择“替换”时原来的同名项目已移到回收站，没能自动放回，可以在回收站里找回"));
        // Leftover and ReplacedLeftInRecycleBin are also set as fields, so callers can act on them
        // without parsing the text.
        return FileOpErrors.Fail(item.Source, FileOpErrorKind.TransferFailed, string.Join(Loc.L("。") + "\n\n", parts))
            with { Leftover = leftover, ReplacedLeftInRecycleBin = replacedLeftInRecycleBin };
    }

    /// <summary>文件被占用时把失败种类改成占用，并带上被占用的路径。</summary>
    private static FileOpFailure InUse(FileOpFailure failure, Exception e, string lockedPath) =>
        FileOpErrors.IsInUse(e) ? failure with { Kind = FileOpErrorKind.InUse, LockedPath = lockedPath } : failure;

    /// <summary>
    /// 把移过去的项目移回原处：原处已经有同名项目、或目标位置的项目已经不在时不放回，
    /// 保护用户额外新建的东西。
    /// </summary>
    public static PutBackResult MoveBack(IReadOnlyList<TransferredItem> items)
    {
        var result = new PutBackResult();
        foreach (var item in items)
        {
            // An item now sitting at the original path is not overwritten. That item fails, and
            // the loop moves on.
            if (Path.Exists(item.Source)) { result.Failed.Add(FileOpErrors.DestinationExists(item.Source)); continue; }
            if (!Path.Exists(item.Destination)) { result.Failed.Add(FileOpErrors.NotFound(item.Destination)); continue; }
            try
            {
                // Each restore is a separate rename, so a failure on one item does not stop the
                // others.
                Win32Files.MoveNoReplace(item.Destination, item.Source);
                result.Restored.Add(item.Source);
            }
            catch (Exception e)
            {
                result.Failed.Add(FileOpErrors.FromException(item.Source, e, FileOpErrorKind.IoError,
                    Loc.Lf("“{0}”没能移回原处：{1}", FileOpErrors.Name(item.Source), FileOpErrors.Reason(e)), item.Destination));
            }
        }
        return result;
    }
}
