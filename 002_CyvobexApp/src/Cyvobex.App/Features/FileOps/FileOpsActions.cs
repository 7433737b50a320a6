using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using Cyvobex.App.Browser;
using Cyvobex.App.Controls;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;
using Cyvobex.App.Viewer;
using Cyvobex.App.Views.FileOps;
using Cyvobex.Core.ClipboardImages;
using Cyvobex.Core.FileOps;
using Cyvobex.Core.FileOpsUi;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Features;

/// <summary>
/// Delete / rename / move / copy / new folder / undo, bound to Explorer's own
/// keys. Each action works on whatever the user is looking at: with the viewer
/// open it acts on the picture being shown, otherwise on the current selection.
/// </summary>
public static class FileOpsActions
{
    static BrowserState B => AppHost.Browser;
    static ViewerState V => AppHost.Viewer;

    static Cyvobex.Core.FileOpsUi.FileOpsTracker? tracker;

    /// <summary>The tracked file operations behind delete, transfers, rename, new folder and undo/redo.</summary>
    public static Cyvobex.Core.FileOpsUi.FileOpsTracker Tracker
    {
        get
        {
            // The tracker is created on first use, so AppHost.FileOps must exist by then.
            tracker ??= new Cyvobex.Core.FileOpsUi.FileOpsTracker(AppHost.FileOps);
            return tracker;
        }
    }

    /// <summary>One move / copy at a time.</summary>
    static bool transferring;

    static void Requery() => System.Windows.Input.CommandManager.InvalidateRequerySuggested();

    /// <summary>
    /// This is async void, so every exception must be caught here. Requery runs last so that
    /// command states, such as a cleared transferring flag, are re-evaluated.
    /// </summary>
    static async void Run(System.Func<Task> work, string what)
    {
        using var _ = BackgroundWork.Begin("fileops " + what);
        try { await work(); }
        catch (System.Exception e)
        {
            // No action should take the application down with it.
            AppLog.Error("fileops", $"{what} failed: {e}");
            Dialogs.Warn(Loc.Lf("操作没有完成：{0}", e.Message));
        }
        finally
        {
            Requery();
        }
    }


    // ---- delete ---------------------------------------------------------------

    /// <summary>What a delete should act on right now.</summary>
    public static IReadOnlyList<BrowserItem> DeleteTargets
        => V.IsOpen ? (V.Current is { } c ? new[] { c } : [])
                    : B.SelectedItems;

    /// <summary>Whether any delete target can be deleted. A viewer mode that
    /// owns the picture (cropping, drawing…) is using the keys for itself.</summary>
    public static bool CanDelete
        => V.IsOpen ? V.Current != null && V.ActiveMode == null
                    : B.Selection.Count > 0;

    /// <summary>Delete <see cref="DeleteTargets"/>.</summary>
    public static void Delete() => Delete(DeleteTargets);

    /// <summary>
    /// Delete a specific set. The shortcut calls this with
    /// <see cref="DeleteTargets"/>, while a context menu passes the selection
    /// that was right-clicked. Where an extension offers its own delete for the
    /// location, it does it instead of the default recycle.
    /// </summary>
    public static void Delete(IReadOnlyList<BrowserItem> items)
        => Run(() => DeleteAsync(items), "delete");


    static async Task DeleteAsync(IReadOnlyList<BrowserItem> items)
    {
        if (items.Count == 0) return;

        var over = AppHost.Extensions.DeleteOverride;
        // The override is matched against the browser's current location, not against each item's
        // path.
        if (over != null && over.Handles(B.Location))
        {
            await over.DeleteAsync(items);
            return;
        }

        await RecycleAsync(items, alreadyConfirmed: false);
    }


    /// <summary>Recycle items the caller has already confirmed, so a hub that asks
    /// its own question and then recycles them is not asked the same thing twice.</summary>
    public static Task RecycleConfirmedAsync(IReadOnlyList<BrowserItem> items)
        => RecycleAsync(items, alreadyConfirmed: true);

    static Task RecycleAsync(IReadOnlyList<BrowserItem> items, bool alreadyConfirmed)
        => RecycleAsync(items.Select(i => i.Path).ToList(), alreadyConfirmed);

    static async Task RecycleAsync(IReadOnlyList<string> paths, bool alreadyConfirmed)
    {
        if (paths.Count == 0) return;

        var (outcome, changes) = await Tracker.DeleteAsync(paths, alreadyConfirmed: alreadyConfirmed);
        // A cancelled delete changes nothing, so nothing is applied.
        if (outcome.Cancelled) return;

        // Some volumes (notably network shares) have no usable recycle bin, so the
        // move cannot happen at all; ask what to do about those specific items.
        var noRecycle = outcome.Result.Failed.Where(NoRecycleBinMoves.IsNoRecycleBinFailure).ToList();
        var failures = outcome.Result.Failed.Where(f => !NoRecycleBinMoves.IsNoRecycleBinFailure(f)).ToList();

        // The first pass is applied now unless its only failures were volumes without a recycle
        // bin and nothing was removed. In that case one message is shown after the choice below,
        // instead of two in a row.
        if (noRecycle.Count == 0 || changes.Removed.Count > 0)
            Apply(changes, outcome.Message);

        if (noRecycle.Count > 0)
        {
            var choice = AskNoRecycleBinDelete(noRecycle);
            if (choice is { } c)
            {
                B.Flash(Loc.L("正在处理没有回收站的项目…"), 5);
                var (r, extra) = await Tracker.DeleteWithoutRecycleBinAsync(noRecycle.Select(f => f.Path).ToList(), c);
                AppLog.Write("fileops", $"no recycle bin: {c}, recycled {r.Recycled.Count}, deleted {r.Deleted.Count}, failed {r.Failed.Count}");

                failures.AddRange(r.Failed);
                // This counts both passes. Example: 3 items recycled normally plus 2 copied to the
                // local recycle bin gives 5.
                var recycled = outcome.Result.Recycled.Count + r.Recycled.Count;
                var msg = r.Deleted.Count > 0
                    ? Loc.Lf("已移到回收站 {0} 项，彻底删除 {1} 项，{2} 项未删除", recycled, r.Deleted.Count, failures.Count)
                        + (recycled > 0 ? " " + Loc.L("移到回收站的项目可按 Ctrl+Z 撤销。") : "")
                    : recycled > 0
                        ? Loc.Lf("已移到回收站 {0} 项，Ctrl+Z 撤销", recycled)
                        : Loc.L("没有删除任何项目");
                Apply(extra, msg);
            }
            else if (changes.Removed.Count == 0)
                Apply(changes, Loc.L("没有删除任何项目"));
        }

        IReadOnlyList<FileOpFailure> unresolved = Array.Empty<FileOpFailure>();
        if (failures.Count > 0)
        {
            unresolved = await ShowFailuresAsync(failures.Count == 1
                    ? Loc.Lf("“{0}”没有删除", FileOpPrompts.Name(failures[0].Path))
                    : Loc.Lf("有 {0} 个项目没有删除", failures.Count),
                failures,
                Loc.L("这些项目未能完成删除。请检查文件是否仍在原处，以及访问权限、磁盘连接和可用空间；如果已复制到本机回收站，备份会保留。"),
                canRetry: true);
        }

        // This recurses until the user stops choosing Retry. ShowFailuresAsync only ever returns
        // in-use failures.
        if (unresolved.Count > 0)
        {
            // A retried delete is not confirmed a second time.
            await RecycleAsync(unresolved.Select(f => f.Path).ToList(), alreadyConfirmed: true);
        }
    }


    static NoRecycleDeleteChoice? AskNoRecycleBinDelete(IReadOnlyList<FileOpFailure> failed)
    {
        // At most five names are listed, with a trailing "etc." when there are more.
        var names = failed.Take(5).Select(f => FileOpPrompts.Name(f.Path)).ToList();
        var shown = string.Join(Loc.L("、"), names) + (failed.Count > 5 ? Loc.L(" 等。") : Loc.L("。"));

        var detail = shown + "\n\n"
            + Loc.L("移到本机回收站：先复制到本机回收站，核对后再删除原件，需要本机有足够空间。可在 Cyvobex 中按 Ctrl+Z 撤销；回收站里的“还原”放不回原处。") + "\n\n"
            + Loc.L("彻底删除：直接删除原件，不经过回收站，无法撤销。文件夹里的全部内容也会一起删除。");

        var dlg = new FileOpDialog(Loc.L("删除"),
            Loc.Lf("所在位置没有回收站，要如何处理这 {0} 个项目？", failed.Count), detail,
            new[]
            {
                new FileOpDialog.Button("BackupToLocal", Loc.L("移到本机回收站"), IsDefault: true),
                new FileOpDialog.Button("DeletePermanently", Loc.L("彻底删除")),
                new FileOpDialog.Button("Cancel", Loc.L("取消"), IsCancel: true),
            },
            FileOpDialog.Glyph.Warning);
        // Closing the dialog any other way counts as cancel, and those items stay where they are.
        return dlg.ShowModal() switch
        {
            "BackupToLocal" => NoRecycleDeleteChoice.BackupToLocalRecycle,
            "DeletePermanently" => NoRecycleDeleteChoice.DeletePermanently,
            _ => null,
        };
    }


    // ---- clipboard (Explorer's Ctrl+C / Ctrl+X / Ctrl+V) -----------------------

    /// <summary>What Ctrl+C / Ctrl+X act on: the viewed picture, else the
    /// selection.</summary>
    static IReadOnlyList<string> ClipboardTargets
        => V.IsOpen ? (V.Current is { } c ? [c.Path] : Array.Empty<string>())
                    : B.SelectedPaths;

    /// <summary>Whether anything can be put on the clipboard.</summary>
    public static bool CanCopy => ClipboardTargets.Count > 0 && (!V.IsOpen || V.ActiveMode == null);


    public static void CopyToClipboard(bool cut)
    {
        var paths = ClipboardTargets;
        if (paths.Count == 0) return;
        var data = FileClipboard.Create(paths, cut);
        if (!TrySetClipboard(data))
        {
            B.Flash(Loc.L("剪贴板正被别的程序占用，请稍后再试"), 5);
            return;
        }
        ClipboardHasFiles = true;
        // A copy clears the cut marks left by an earlier cut.
        B.SetCutPaths(cut ? paths : []);
        B.Flash(cut
            ? Loc.Lf("已剪切 {0} 项，到目标文件夹按 Ctrl+V 移动过去", paths.Count)
            : Loc.Lf("已复制 {0} 项，到目标文件夹按 Ctrl+V 粘贴", paths.Count), 5);
    }


    /// <summary>
    /// Whether the clipboard holds files, as last recorded, so the paste command
    /// and menus need not read the clipboard themselves.
    /// </summary>
    public static bool ClipboardHasFiles { get; internal set; }

    /// <summary>Whether the clipboard can be pasted into <paramref name="folder"/>.</summary>
    public static bool CanPasteInto(string? folder) => folder != null && (ClipboardHasFiles || ClipboardHasImage) && !transferring;

    /// <summary>Whether the clipboard holds an image (and no files), as last recorded.</summary>
    public static bool ClipboardHasImage { get; private set; }

    /// <summary>
    /// Where paste is offered: record what the clipboard holds now, drop the cut marks once it
    /// no longer holds files, and say whether it can be pasted into <paramref name="folder"/>.
    /// </summary>
    public static bool PasteOffered(string? folder)
    {
        // Files take precedence: an image is only recorded when no file list is present. Cut marks
        // are dropped once another program has replaced the files.
        ClipboardHasFiles = ProbeClipboardHasFiles();
        ClipboardHasImage = !ClipboardHasFiles && ProbeClipboardHasImage();
        if (!ClipboardHasFiles) B.SetCutPaths([]);
        // Paste is never offered while the viewer is open.
        return CanPasteInto(folder) && !V.IsOpen;
    }


    /// <summary>Paste the clipboard into <paramref name="folder"/> (defaults to
    /// the current folder). Copies, or moves after a cut.</summary>
    public static void Paste(string? folder = null)
        => Run(() => PasteAsync(folder ?? B.CurrentFolder!), "paste");


    static async Task PasteAsync(string? folder)
    {
        if (folder == null) return;
        // Command availability is only re-queried, so a shortcut can still start a second paste
        // while a transfer runs. This check refuses it.
        if (transferring)
        {
            B.Flash(Loc.L("上一次复制 / 移动还没完成"), 5);
            return;
        }
        var content = ReadClipboard();
        if (content == null)
        {
            // Without a file list, try an image. "No files" is only flashed when there is no image
            // either.
            if (!await PasteImageAsync(folder)) B.Flash(Loc.L("剪贴板里没有文件"), 5);
            return;
        }

        var changes = await TransferAsync(content.Paths, folder, content.IsCut);
        if (content.IsCut && changes.Moved.Count > 0)
        {
            // A cut paste empties the clipboard afterwards, as Explorer does, but
            // only if the clipboard has not been replaced in the meantime.
            var again = ReadClipboard();
            // Zip stops at the shorter list, so the counts are compared first. Paths are compared
            // in order, case-insensitively.
            if (again is { IsCut: true } && again.Paths.Count == content.Paths.Count
                && again.Paths.Zip(content.Paths).All(p =>
                    string.Equals(p.First, p.Second, System.StringComparison.OrdinalIgnoreCase)))
            {
                try { Clipboard.Clear(); ClipboardHasFiles = false; B.SetCutPaths([]); }
                catch (System.Exception e) { AppLog.Warn("fileops", "clear clipboard: " + e.Message); }
            }
        }
    }


    /// <summary>
    /// Save an image copied to the clipboard (a screenshot, say) as a PNG in <paramref name="folder"/>,
    /// so it comes back into the grid selected. False when the clipboard holds no image.
    /// </summary>
    static async Task<bool> PasteImageAsync(string folder)
    {
        IReadOnlyList<ClipboardImageData> candidates;
        try { candidates = Clipboard.GetDataObject() is { } data ? ClipboardImage.Extract(data) : []; }
        catch (System.Exception e) when (e is COMException or ExternalException)
        {
            AppLog.Warn("fileops", "read clipboard image: " + e.Message);
            return false;
        }
        if (candidates.Count == 0) return false;

        // Decoding and saving run off the UI thread, and the decoded image is disposed there. A
        // null image yields a null path.
        var path = await Task.Run(() =>
        {
            using var image = ClipboardImage.Decode(candidates);
            return image == null ? null : ClipboardImage.SaveAsPng(image, folder, System.DateTime.Now);
        });
        if (path == null)
        {
            B.Flash(Loc.L("剪贴板里的图片无法读取"), 5);
            // This returns true even though nothing was saved, so the caller does not also flash
            // that there were no files.
            return true;
        }
        AppLog.Write("fileops", "pasted clipboard image as " + path);
        Apply(new FileChanges { Created = [path] }, Loc.Lf("已粘贴图片“{0}”", FileOpPrompts.Name(path)));
        return true;
    }


    /// <summary>Drag-and-drop counterpart of paste: copy or move dropped files.</summary>
    public static void Drop(IReadOnlyList<string> sources, string folder, bool move)
        => Run(async () =>
        {
            if (transferring)
            {
                B.Flash(Loc.L("上一次复制 / 移动还没完成"), 5);
                return;
            }
            await TransferAsync(sources, folder, move);
        }, "drop");


    /// <summary>Copy or move, reporting progress, then explain what failed and
    /// offer a retry.</summary>
    static async Task<FileChanges> TransferAsync(IReadOnlyList<string> sources, string folder, bool move)
    {
        // The flag is set before any await, so a paste or drop started while this runs is refused.
        // The finally below clears it even when the tracker throws.
        transferring = true;
        FileOpPrompts.TransferTarget = folder;
        B.Flash(move ? Loc.Lf("正在移动 {0} 项…", sources.Count) : Loc.Lf("正在复制 {0} 项…", sources.Count), 3600);

        var progress = new Progress<FileOpProgress>(p =>
        {
            // Progress<T> posts its reports to the UI context, so a report can arrive after the
            // transfer has finished. The flag drops those late reports. Single-item transfers keep
            // the initial message.
            if (!transferring || p.TotalItems <= 1) return;
            B.Flash(move ? Loc.Lf("正在移动 {0} / {1} 项…", p.CompletedItems, p.TotalItems)
                         : Loc.Lf("正在复制 {0} / {1} 项…", p.CompletedItems, p.TotalItems), 3600);
        });

        FileChanges changes;
        TransferOutcome result;
        try
        {
            (result, changes) = await Tracker.TransferAsync(sources, folder, move, progress: progress);
        }
        finally
        {
            transferring = false;
            FileOpPrompts.TransferTarget = null;
        }

        IReadOnlyList<FileOpFailure> failures = Array.Empty<FileOpFailure>();
        if (result.Failures.Count > 0)
        {
            var name = FileOpPrompts.Name(result.Failures[0].Path);
            var title = move ? Loc.Lf("“{0}”没有移动成功", name) : Loc.Lf("“{0}”没有复制成功", name);
            if (result.Failures.Count > 1)
                title = move ? Loc.Lf("有 {0} 个项目没有移动成功", result.Failures.Count)
                             : Loc.Lf("有 {0} 个项目没有复制成功", result.Failures.Count);
            failures = await ShowFailuresAsync(title, result.Failures,
                Loc.L("其余项目不受影响。Cyvobex 不会覆盖或永久删除已有文件。"), canRetry: true);
        }

        Apply(changes, result.Message);

        // Retry what the user chose to retry, and count its moves too.
        if (failures.Count > 0)
        {
            // The retry runs its own Apply and can retry again. Only its moves are merged into the
            // result, because PasteAsync uses Moved to decide whether to clear a cut clipboard.
            var retried = await TransferAsync(failures.Select(f => f.Path).ToList(), folder, move);
            changes = changes with
            {
                Moved = changes.Moved.Concat(retried.Moved).ToArray(),
            };
        }
        return changes;
    }


    // ---- rename ---------------------------------------------------------------

    // ---- rename in place (Explorer's slow second click) ----

    /// <summary>Whatever a rename shortcut or menu item acts on right now.</summary>
    static BrowserItem? RenameTarget
        => V.IsOpen ? V.Current
           : B.FocusedItem is { IsSelected: true } f ? f
           : B.SelectedItems.FirstOrDefault();

    public static bool CanRename => RenameTarget != null && (!V.IsOpen || V.ActiveMode == null);

    /// <summary>Rename the current picture, or the selected file/folder.</summary>
    public static void Rename()
    {
        if (RenameTarget is { } item) Rename(item.Path);
    }

    /// <summary>
    /// Rename a specific file or folder. Outside the viewer the name is edited
    /// where it sits; otherwise, or when that cannot start, a dialog asks for it.
    /// </summary>
    public static void Rename(string path, string? dialogTitle = null)
    {
        // With the viewer open, or when the in-place edit cannot start, the dialog asks instead.
        if (!V.IsOpen && TryRenameInPlace(path)) return;
        Run(() => RenameAsync(path, dialogTitle), "rename");
    }

    /// <summary>
    /// Put an edit box over the name itself, the way Explorer does on its second
    /// click. False when there is no items view, the item is not listed, or the
    /// edit could not begin.
    /// </summary>
    static bool TryRenameInPlace(string path)
    {
        var view = (AppHost.MainWindow as MainWindow)?.ActiveItemsView;
        var item = view == null ? null : B.FindItem(path);
        if (view == null || item == null) return false;

        var oldName = FileOpPrompts.Name(path);
        return InlineRename.Begin(view, item, oldName, RenameSelectLength(path, oldName),
            text => ValidateRename(path, oldName, text),
            newName => Run(() => CommitRenameAsync(path, newName), "rename"));
    }

    /// <summary>
    /// How much of the name Explorer selects to begin with: a file selects up to,
    /// not including, the extension, so typing replaces the name rather than the
    /// extension; a folder selects all of it.
    /// </summary>
    private static int RenameSelectLength(string path, string oldName)
    {
        // Example: "photo.jpg" selects 5 characters. ".gitignore" has an empty name without
        // extension, so the whole name is selected. A folder such as "a.b" is always fully
        // selected.
        if (Directory.Exists(path)) return oldName.Length;
        var n = Path.GetFileNameWithoutExtension(oldName).Length;
        return n > 0 ? n : oldName.Length;
    }

    /// <summary>
    /// Why the new name cannot be used, judged against the name it would replace
    /// and the folder it would live in; null when it can.
    /// </summary>
    static string? ValidateRename(string path, string oldName, string text)
    {
        text = text.Trim();
        // The trimmed text equal to the old name is accepted, and the callers then do nothing.
        if (text == oldName) return null;
        var problem = FileOperations.ValidateName(text);
        if (problem != null) return problem;
        var folder = Path.GetDirectoryName(path);
        // A change of case only, such as "Photo.jpg" to "photo.jpg", skips the existence check. On
        // a case-insensitive volume that check would find the item itself.
        if (folder != null && !string.Equals(text, oldName, System.StringComparison.OrdinalIgnoreCase)
            && Path.Exists(Path.Combine(folder, text)))
        {
            return Loc.Lf("已存在同名项目“{0}”", text);
        }
        return null;
    }

    static async Task RenameAsync(string path, string? dialogTitle)
    {
        var oldName = FileOpPrompts.Name(path);
        var isFolder = Directory.Exists(path);
        var dlg = new FileOpDialog(dialogTitle ?? Loc.L("重命名"), dialogTitle ?? Loc.L("重命名"), null,
            new[]
            {
                new FileOpDialog.Button("Rename", Loc.L("确定"), IsDefault: true),
                new FileOpDialog.Button("Cancel", Loc.L("取消"), IsCancel: true),
            },
            FileOpDialog.Glyph.None)
            .WithInput(oldName, RenameSelectLength(path, oldName),
                isFolder ? Loc.L("输入新的文件夹名称：") : Loc.L("输入新的名称（含扩展名）："));
        dlg.Validate = text => ValidateRename(path, oldName, text);

        if (dlg.ShowModal() != "Rename") return;
        var newName = dlg.Input.Text.Trim();
        if (newName == oldName) return;

        await CommitRenameAsync(path, newName);
    }

    /// <summary>
    /// Apply the new name. A name whose extension is about to change — say from
    /// ".jpg" to ".png" — asks first, Explorer's way.
    /// </summary>
    static async Task CommitRenameAsync(string path, string newName, bool extensionConfirmed = false)
    {
        // The name is checked again at commit, because the folder can change between typing and
        // committing.
        var problem = ValidateRename(path, FileOpPrompts.Name(path), newName);
        if (problem != null)
        {
            Dialogs.Warn(problem, Loc.L("重命名"));
            return;
        }
        var (outcome, changes) = await Tracker.RenameAsync(path, newName, extensionConfirmed);

        if (outcome.NeedsExtensionConfirmation)
        {
            var dlg = new FileOpDialog(Loc.L("重命名"), outcome.Message, null,
                new[]
                {
                    new FileOpDialog.Button("Change", Loc.L("修改扩展名"), IsDefault: true),
                    new FileOpDialog.Button("Cancel", Loc.L("取消"), IsCancel: true),
                },
                FileOpDialog.Glyph.Warning);
            if (dlg.ShowModal() != "Change") return;

            (outcome, changes) = await Tracker.RenameAsync(path, newName, extensionChangeConfirmed: true);
            // The confirmation is carried into an in-use retry, so the extension question is not
            // asked a second time.
            extensionConfirmed = true;
        }

        // Only an in-use failure is offered a retry, and each retry uses the same name again.
        if (outcome.Failure is { Kind: FileOpErrorKind.InUse } inUse)
        {
            // Offer to try the same name again.
            var failed = new List<FileOpFailure> { inUse };
            var unresolved = await ShowFailuresAsync(
                Loc.Lf("“{0}”没有改名", FileOpPrompts.Name(path)), failed, null,
                canRetry: true, title: Loc.L("重命名"));
            if (unresolved.Count > 0)
                await CommitRenameAsync(path, newName, extensionConfirmed);
        }
        else if (outcome.Failure != null)
            Dialogs.Warn(outcome.Failure.Message, Loc.L("重命名"));
        else
            Apply(changes, outcome.Message);
    }


    // ---- new folder -----------------------------------------------------------

    public static bool CanCreateFolder => B.CurrentFolder != null && !V.IsOpen;

    public static void CreateFolder() => Run(CreateFolderAsync, "new folder");


    static async Task CreateFolderAsync()
    {
        if (B.CurrentFolder is not { } folder) return;

        // Explorer creates the folder under a suggested name and opens a rename
        // box on it immediately.
        var suggested = await Task.Run(() => FileOperations.SuggestNewFolderName(folder));
        var (outcome, changes) = await Tracker.CreateFolderAsync(folder, suggested);

        if (outcome.Failure is { } problem)
        {
            Dialogs.Warn(problem.Message, Loc.L("新建文件夹"));
            return;
        }

        var path = outcome.Path!;
        // The rename begins after the reload, so the new folder is listed and can be edited in
        // place.
        Apply(changes, outcome.Message, afterLoad: () =>
            Rename(path, Loc.L("新建文件夹")));
    }


    // ---- undo -----------------------------------------------------------------

    public static bool CanUndo => AppHost.Undo.CanUndo && !Tracker.IsBusy && (!V.IsOpen || V.ActiveMode == null);
    public static bool CanRedo => AppHost.Undo.CanRedo && !Tracker.IsBusy && (!V.IsOpen || V.ActiveMode == null);

    public static string UndoLabel()
        => AppHost.Undo.UndoName is { } n ? Loc.Lf("撤销{0}(_U)", n) : Loc.L("撤销(_U)");
    public static string RedoLabel()
        => AppHost.Undo.RedoName is { } n ? Loc.Lf("重做{0}(_R)", n) : Loc.L("重做(_R)");

    public static void Undo() => Run(() => StepAsync(undo: true), "undo");
    public static void Redo() => Run(() => StepAsync(undo: false), "redo");


    static async Task StepAsync(bool undo)
    {
        // The name is read before the step, because undoing or redoing changes it.
        var name = undo ? AppHost.Undo.UndoName : AppHost.Undo.RedoName;
        var (result, changes) = undo ? await Tracker.UndoAsync() : await Tracker.RedoAsync();
        if (result == null) return;

        if (result.UserCancelled)
        {
            if (result.Message.Length > 0) B.Flash(result.Message, 5);
            return;
        }

        if (result.Failures.Count > 0)
        {
            var heading = undo ? Loc.Lf("撤销{0}没有全部完成", name ?? "") : Loc.Lf("重做{0}没有全部完成", name ?? "");
            await ShowFailuresAsync(heading, result.Failures,
                Loc.L("没有完成的项目保持原样。Cyvobex 不会覆盖已有文件，也不会永久删除文件。"),
                title: "Cyvobex");
        }

        // When everything was put back somewhere other than the current folder,
        // say where.
        var message = result.Message;
        // This applies only when everything was restored and nothing moved, and no restored item
        // is in the current folder. The folder of the first restored item is named.
        if (changes.Restored.Count > 0 && changes.Moved.Count == 0
            && !changes.Restored.Any(IsInCurrentFolder))
        {
            message = Loc.Lf("已放回原处 {0} 项（位于“{1}”）",
                changes.Restored.Count, FileOpPrompts.Name(Path.GetDirectoryName(changes.Restored[0]) ?? ""));
        }

        // Only an undo moves the viewer to a restored picture.
        Apply(changes, message, viewerJumpToRestored: undo);
    }


    static bool IsInCurrentFolder(string path)
        => B.CurrentFolder is {} f && string.Equals(Path.GetDirectoryName(path), f, System.StringComparison.OrdinalIgnoreCase);


    /// <summary>
    /// The separator is appended before the prefix test, so "C:\Photos2" is not taken as inside
    /// "C:\Photos". A folder that already ends in a backslash, such as "C:\", is used as it is.
    /// </summary>
    static bool IsSameOrInside(string path, string folder)
        => string.Equals(path, folder, System.StringComparison.OrdinalIgnoreCase)
           || path.StartsWith(folder.EndsWith('\\') ? folder : folder + "\\", System.StringComparison.OrdinalIgnoreCase);


    /// <summary>
    /// Reconcile the UI with what actually happened: tell subscribers, then make
    /// sure the viewer and the selection neither keep pointing at something that
    /// moved away nor have lost the file they were on.
    /// </summary>
    static void Apply(FileChanges changes, string message, bool viewerJumpToRestored = false,
        System.Action? afterLoad = null)
    {
        RaiseEvents(changes);
        if (message.Length > 0) B.Flash(message, 5);

        // Without a location there is nothing to reload.
        if (B.Location is not {} loc) return;

        var current = B.CurrentFolder;
        if (current != null)
        {
            // The folder being shown moved somewhere else (including being renamed
            // from inside it): follow it.
            foreach (var move in changes.Moved)
                if (IsSameOrInside(current, move.From))
                {
                    if (V.IsOpen) V.Close();
                    B.Navigate(move.To + current[move.From.Length..]);
                    return;
                }

            // The folder being shown was deleted; the parent takes it over.
            var gone = changes.Removed.FirstOrDefault(r => IsSameOrInside(current, r));
            if (gone != null)
            {
                if (V.IsOpen) V.Close();
                // A root has no parent, so the view stays where it is.
                if (Path.GetDirectoryName(gone) is {} parent) B.Navigate(parent);
                return;
            }
        }

        // Reload the same location, selecting what appeared here and keeping the
        // selection on what still exists.
        var goneOrMoved = new HashSet<string>(changes.Removed.Concat(changes.Moved.Select(m => m.From)),
            System.StringComparer.OrdinalIgnoreCase);
        var select = changes.Appeared.Where(IsInCurrentFolder).ToList();

        // Where the viewer should land after the reload.
        string? viewerTarget = null;
        if (V.IsOpen && V.Current is { } shown)
        {
            if (changes.Moved.FirstOrDefault(m => string.Equals(m.From, shown.Path, System.StringComparison.OrdinalIgnoreCase))
                is { } moved && IsInCurrentFolder(moved.To))
            {
                viewerTarget = moved.To;
            }
            else if (viewerJumpToRestored
                     && changes.Restored.FirstOrDefault(IsInCurrentFolder) is { } back)
            {
                // An undo put a picture back here: open it.
                viewerTarget = back;
            }
            // The picture shown is gone, so move to whatever followed it, or
            // close the viewer when nothing is left.
            else if (goneOrMoved.Contains(shown.Path))
            {
                var visible = B.ViewableItems;
                // The position is clamped to 0 when the shown path is not listed. The min below
                // clamps it to the survivors. Example: visible [a,b,c,d] with c shown; if only c
                // is gone, fallback is [a,b,d] and index 2 gives d, the next picture. If c and d
                // are gone, fallback is [a,b] and min(2,1) gives b.
                var at = System.Math.Max(0, IndexOf(visible, shown.Path));
                var fallback = visible.Where(i => !goneOrMoved.Contains(i.Path)).ToList();
                if (fallback.Count == 0)
                    V.Close();
                else
                {
                    var next = fallback[System.Math.Min(at, fallback.Count - 1)];
                    // Prefer the instance the browser lists now, and fall back to the one from the
                    // snapshot.
                    V.Open(B.FindItem(next.Path) ?? next);
                    // Select it too when nothing else is to be selected.
                    if (select.Count == 0) select.Add(next.Path);
                }
            }
        }
        else if (select.Count == 0 && B.SelectedItems.Any(i => goneOrMoved.Contains(i.Path)))
        {
            // Nothing to re-select: keep the tile where the deleted one was.
            var was = B.Items.ToList();
            // This is the first selected-or-not tile that went away. It is clamped to 0 and then
            // to the survivors, the same way as the viewer fallback above.
            var at = System.Math.Max(0, was.FindIndex(i => goneOrMoved.Contains(i.Path)));
            var next = was.Where(i => !goneOrMoved.Contains(i.Path)).ToList();
            if (next.Count > 0) select.Add(next[System.Math.Min(at, next.Count - 1)].Path);
        }

        // The viewer's target goes first in the selection.
        if (viewerTarget != null && !select.Contains(viewerTarget, System.StringComparer.OrdinalIgnoreCase))
            select.Insert(0, viewerTarget);

        // The viewer opens the target only if it is still open and the target is listed and
        // viewable once loading ends.
        B.Navigate(loc, select, () =>
        {
            // Open the viewer's new target once it is listed.
            if (viewerTarget != null && V.IsOpen
                && B.FindItem(viewerTarget) is { IsViewable: true } target)
            {
                V.Open(target);
            }
            afterLoad?.Invoke();
        });
    }


    static int IndexOf(IReadOnlyList<BrowserItem> items, string path)
    {
        for (var i = 0; i < items.Count; i++)
            if (string.Equals(items[i].Path, path, System.StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }


    static void RaiseEvents(FileChanges changes)
    {
        var hub = AppHost.FileEvents;
        try
        {
            hub.RaiseRemoved(changes.Removed);
            // Exceptions from subscribers are logged, so a failing handler does not stop the UI
            // from being reconciled.
            hub.RaiseMoved(changes.Moved.Select(m => new FileMove(m.From, m.To)).ToList());
            hub.RaiseRestored(changes.Restored);
        }
        catch (System.Exception e) { AppLog.Error("fileops", "file event handler failed: " + e); }
    }


    /// <summary>
    /// Explain which items could not be handled and why, naming any program that
    /// holds them, with retry and close choices. Returns the failures the user
    /// chose to retry.
    /// </summary>
    static async Task<IReadOnlyList<FileOpFailure>> ShowFailuresAsync(
        string heading, IReadOnlyList<FileOpFailure> failures, string? footer,
        bool canRetry = false, string title = "Cyvobex")
    {
        // At most 20 failures are listed, and locks are looked up only for those. The overflow
        // line gives the total count.
        var shown = failures.Take(20).ToList();
        var holders = await QueryHoldersAsync(shown);

        var lines = new List<string>();
        foreach (var f in shown)
        {
            lines.Add("• " + f.Message);
            if (f.LockedPath is { } lp && holders.TryGetValue(lp, out var h))
                lines.Add("   " + FileLockText.Describe(h));
        }
        if (failures.Count > 20) lines.Add(Loc.Lf("……等 {0} 项", failures.Count));

        // Offer a retry only for the failures a retry can fix.
        var retryable = canRetry
            ? failures.Where(f => f.Kind == FileOpErrorKind.InUse).ToList()
            : new List<FileOpFailure>();
        var dlg = new FileOpDialog(title, heading, footer,
                new[]
                {
                    retryable.Count > 0 ? new FileOpDialog.Button("Retry", Loc.L("重试"), IsDefault: true) : null!,
                    new FileOpDialog.Button("OK", retryable.Count > 0 ? Loc.L("关闭") : Loc.L("好"),
                        retryable.Count == 0, IsCancel: true),
                }.Where(b => b != null).ToArray(),
                FileOpDialog.Glyph.Warning)
            .WithList(null, lines);
        return dlg.ShowModal() == "Retry" ? retryable : new List<FileOpFailure>();
    }


    /// <summary>Find any process with a handle on the failed paths, showing the
    /// wait cursor on the main window meanwhile.</summary>
    static async Task<IReadOnlyDictionary<string, FileLockQueryResult>> QueryHoldersAsync(
        IReadOnlyList<FileOpFailure> failures)
    {
        var paths = failures.Select(f => f.LockedPath).OfType<string>().ToList();
        if (paths.Count == 0) return new Dictionary<string, FileLockQueryResult>();

        var owner = AppHost.MainWindow;
        var oldCursor = owner?.Cursor;
        if (owner != null) owner.Cursor = System.Windows.Input.Cursors.Wait;
        try
        {
            var result = await RestartManager.QueryEachAsync(paths);
            foreach (var (path, r) in result)
                AppLog.Write("fileops",
                    $"in use: {path} -> {r.Status} {string.Join(", ", r.Holders.Select(h => $"{h.ProcessName}/{h.AppName}#{h.ProcessId}"))} {r.Error}");
            return result;
        }
        finally
        {
            // The previous cursor is restored even when the lookup throws.
            if (owner != null) owner.Cursor = oldCursor;
        }
    }


    // ---- windows clipboard (file list) ----------------------------------------

    /// <summary>The file list on the windows clipboard, if it holds one.</summary>
    public static FileClipboardContent? ReadClipboard()
    {
        // There are six attempts, 30 ms apart, while another process holds the clipboard. A sixth
        // failure falls through to the catch below and returns null. Any other exception returns
        // null at once. The retries block the calling thread.
        for (var attempt = 0; ; attempt++)
        {
            try { return FileClipboard.Read(Clipboard.GetDataObject()); }
            catch (System.Exception e) when (
                (e is COMException or ExternalException) && attempt < 5)
            {
                System.Threading.Thread.Sleep(30);
            }
            catch (System.Exception e)
            {
                AppLog.Warn("fileops", "read clipboard: " + e.Message);
                return null;
            }
        }
    }

    static bool TrySetClipboard(DataObject data)
    {
        // There are six attempts, 50 ms apart. False makes the caller report the clipboard as
        // busy.
        for (var attempt = 0; attempt < 6; attempt++)
        {
            // copy: true leaves the data on the clipboard after this application exits.
            try { Clipboard.SetDataObject(data, copy: true); return true; }
            catch (System.Exception e) when (e is COMException or ExternalException)
            {
                AppLog.Warn("fileops", "set clipboard: " + e.Message);
                System.Threading.Thread.Sleep(50);
            }
        }
        return false;
    }


    /// <summary>
    /// The actual state of the clipboard, for deciding when the cached
    /// <see cref="ClipboardHasFiles"/> must be refreshed.
    /// </summary>
    internal static bool ProbeClipboardHasFiles()
    {
        try { return Clipboard.ContainsFileDropList(); }
        catch (System.Exception e)
        {
            AppLog.Warn("fileops", "probe clipboard: " + e.Message);
            // When probing fails, the last recorded value is kept rather than flipped.
            return ClipboardHasFiles;
        }
    }

    /// <summary>Whether the clipboard holds an image flavour <see cref="ClipboardImage"/> can read.</summary>
    static bool ProbeClipboardHasImage()
    {
        try { return Clipboard.GetDataObject() is { } data && ClipboardImage.Candidates(data.GetFormats(false)).Count > 0; }
        catch (System.Exception e)
        {
            AppLog.Warn("fileops", "probe clipboard image: " + e.Message);
            // When probing fails, the last recorded value is kept.
            return ClipboardHasImage;
        }
    }
}
