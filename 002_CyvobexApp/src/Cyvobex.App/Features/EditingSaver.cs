/*
 * Writes an edited picture to disk and does the bookkeeping around it. SaveAsync picks copy or
 * overwrite from the saved setting or a dialog, asks once about overwriting, then runs SaveCore on
 * a thread-pool thread. SaveCore decodes the full image, passes it through the caller's renderer,
 * and exports the result. A copy goes beside the source under a free name; an overwrite goes
 * through EditingOriginalReplacer, which moves the original to the recycle bin first. After a
 * successful write, SaveAsync pushes an undo action, flashes a status message and refreshes the
 * browser and viewer. If the file is locked, it shows a retry dialog and loops.
 */
using System.Windows.Input;
using Cyvobex.App.Browser;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;
using Cyvobex.App.Views.FileOps;
using Cyvobex.Core.Data;
using Cyvobex.Core.Editing;
using Cyvobex.Core.FileOps;
using Cyvobex.Core.Localization;
using Cyvobex.Core.Settings;
using SkiaSharp;

namespace Cyvobex.App.Features;

/// <summary>
/// Static save pipeline for the editing modes. AvailablePath is shared with
/// EditingOriginalReplacer, which uses it when the original name is still taken.
/// </summary>
public static class EditingSaver
{
    /// <summary>
    /// Decode the full-resolution image, compose the geometry surface, then save per the
    /// user's behavior setting (showing the choice dialog once when "every time" is set).
    /// Returns true when the picture was actually written.
    /// </summary>
    public static async Task<bool> SaveAsync(EditKind kind, BrowserItem item,
        Func<SKBitmap, (SKBitmap Surface, string Parameters)> render)
    {
        // A null mode means the choice dialog was closed without a choice, so nothing is written
        // and the caller gets false.
        if (ChooseMode(kind) is not { } mode)
        {
            return false;
        }
        // Overwrite asks for confirmation only until the user has accepted once. Copy mode never
        // asks.
        if (mode == EditSaveMode.Overwrite && !ConfirmOverwriteRisk())
        {
            return false;
        }

        var path = item.Path;
        var env = AppHost.FileOps.Environment;
        // The work scope is disposed when the method returns, so it covers every retry round.
        using var work = BackgroundWork.Begin("editing save");
        AppLog.Write("editing", $"save {EditKinds.Operation(kind)} {mode}: {path}");

        // Wait cursor on the main window while the save runs.
        var owner = AppHost.MainWindow;
        var oldCursor = owner?.Cursor;
        if (owner is not null)
        {
            owner.Cursor = Cursors.Wait;
        }

        // The loop repeats only when a locked-file failure is answered with Retry. Every other
        // path returns.
        while (true)
        {
            try
            {
                // The render callback runs inside SaveCore on a thread-pool thread, not on the UI
                // thread. The environment is read before this call, on the calling thread.
                var result = await Task.Run(() => SaveCore(kind, path, mode, render, env));

                if (owner is not null)
                {
                    owner.Cursor = oldCursor;
                }

                AppLog.Write("editing",
                    $"saved {result.OutputPath} (original in recycle bin: {result.TrashedOriginal?.RecycledPath ?? "-"})");
                // Copy saves are always undoable. An overwrite is undoable only when the original
                // went to a path other than the output.
                var undoable = false;
                if (mode == EditSaveMode.Copy)
                {
                    AppHost.Undo.Push(new EditCopySaveAction(result.OutputPath, kind, env));
                    undoable = true;
                }
                else if (result.TrashedOriginal is { } trashed
                    && !string.Equals(trashed.RecycledPath, result.OutputPath, StringComparison.OrdinalIgnoreCase))
                {
                    // Undo only when the original was moved somewhere other than the output.
                    AppHost.Undo.Push(new EditOverwriteSwapAction(result.OutputPath, trashed, kind, env));
                    undoable = true;
                }
                // The status text picks one of four messages based on mode and undoability.
                AppHost.Browser.Flash(StatusText(mode == EditSaveMode.Copy, Path.GetFileName(result.OutputPath), undoable), seconds: 5);

                // A copy saved while the viewer is closed passes the new file's path to Refresh.
                // Every other case passes null.
                if (mode == EditSaveMode.Copy && !AppHost.Viewer.IsOpen)
                {
                    AppHost.Browser.Refresh([result.OutputPath]);
                }
                else
                {
                    AppHost.Browser.Refresh(null);
                }
                // Show the overwritten picture's new pixels in the viewer.
                if (mode == EditSaveMode.Overwrite)
                {
                    AppHost.Viewer.Reload([result.OutputPath]);
                }
                return true;
            }
            catch (Exception ex)
            {
                if (owner is not null)
                {
                    owner.Cursor = oldCursor;
                }
                AppLog.Error("editing", $"save {EditKinds.Operation(kind)} failed: {ex}");

                // Expected failures carry a curated message (disk full, permissions, ...);
                // anything else is wrapped around the raw exception message.
                var message = ex is EditingException ? ex.Message : Loc.Lf("写入失败：{0}", ex.Message);

                // A locked file (held by a writer or a reader) gets the retry dialog.
                if (!FileInUse.IsInUse(ex) && !FileInUse.IsLockedAgainstReading(path))
                {
                    // Failures that are not file locks end here with a warning, and nothing is
                    // retried.
                    Dialogs.Warn(message, FailureTitle(kind));
                    return false;
                }
                // If the user cancels the retry dialog, SaveAsync returns false.
                if (!await AskRetryInUseAsync(kind, path, message))
                {
                    return false;
                }
                // The wait cursor is set again before the next attempt, because the catch block
                // restored it before showing dialogs.
                if (owner is not null)
                {
                    owner.Cursor = Cursors.Wait;
                }
                AppLog.Write("editing", $"retry save {EditKinds.Operation(kind)} {mode}: {path}");
            }
        }
    }

    /// <summary>
    /// Logs the processes that RestartManager reports as holding the path and lists them in a modal
    /// dialog. Returns true only when the Retry button is chosen.
    /// </summary>
    private static async Task<bool> AskRetryInUseAsync(EditKind kind, string path, string message)
    {
        var holders = await RestartManager.QueryAsync(path);
        AppLog.Write("editing", $"in use: {path} -> {holders.Status} {string.Join(", ", holders.Holders.Select(h => $"{h.ProcessName}/{h.AppName}#{h.ProcessId}"))} {holders.Error}");
        // Offer a retry, listing the processes that hold the file.
        var dialog = new FileOpDialog(
            FailureTitle(kind),
            message,
            FileLockText.Describe(holders),
            [
                new FileOpDialog.Button("Retry", Loc.L("重试"), IsDefault: true),
                new FileOpDialog.Button("Cancel", Loc.L("取消"), IsCancel: true),
            ],
            FileOpDialog.Glyph.Warning);
        return dialog.ShowModal() == "Retry";
    }

    /// <summary>
    /// TrashedOriginal stays null for copies. For overwrites it holds where the original went.
    /// </summary>
    private sealed record EditSaveResult(string OutputPath, RecycledItem? TrashedOriginal);

    /// <summary>Export the edited pixels next to <paramref name="path"/> (copy) or over it (overwrite + recycle-bin original).</summary>
    private static EditSaveResult SaveCore(EditKind kind, string path, EditSaveMode mode,
        Func<SKBitmap, (SKBitmap Surface, string Parameters)> render, FileOpsEnvironment env)
    {
        // The decoded source and the rendered surface are both disposed when SaveCore returns or
        // throws.
        using var source = EditingImages.DecodeFull(path);
        var (surface, parameters) = render(source);
        using var _ = surface;
        // The output format follows the source file's extension, and metadata is read from the
        // source path.
        var options = new ImageExportOptions
        {
            Format = ImageExporter.FormatForSourceExtension(path),
            MetadataSourcePath = path,
        };

        EditSaveResult result;
        if (mode == EditSaveMode.Copy)
        {
            result = new EditSaveResult(Copy(), null);
        }
        else
        {
            // A new replacer is made on each attempt. Its Recycled value is set only after the
            // replacement file is in place.
            var replacer = new EditingOriginalReplacer(env);
            result = new EditSaveResult(
                ImageExporter.ExportReplacingOriginal(surface, path, options, replacer).OutputPath,
                replacer.Recycled);
        }

        // Record the export (best effort).
        WriteExportRecord(path, result.OutputPath, EditKinds.Operation(kind), mode == EditSaveMode.Copy ? "copy" : "overwrite", parameters);
        return result;

        // Builds the name from the source base name plus the kind's suffix, keeping the source
        // extension. For example, "photo.jpg" becomes the suffixed name, or its " (1)" variant if
        // that is taken.
        string Copy()
        {
            var folder = Path.GetDirectoryName(path)!;
            var baseName = Path.GetFileNameWithoutExtension(path) + EditKinds.Suffix(kind);
            var ext = Path.GetExtension(path).TrimStart('.');
            for (var attempt = 0; ; attempt++)
            {
                var candidate = AvailablePath(folder, baseName, ext);
                try
                {
                    ImageExporter.Export(surface, candidate, options);
                    return candidate;
                }
                catch (EditingException) when (attempt < 5 && File.Exists(candidate))
                {
                    // Lost a race against another copy writing the same name; pick the next free one.
                }
            }
        }
    }

    /// <summary>"name.ext", then "name (1).ext", "name (2).ext", ... until free.</summary>
    public static string AvailablePath(string folder, string baseName, string ext)
    {
        // Name(0) gives "name.ext" and Name(2) gives "name (2).ext". An empty extension adds no
        // dot.
        string Name(int n) => (n == 0 ? baseName : $"{baseName} ({n})") + (ext.Length > 0 ? "." + ext : "");
        for (var i = 0; ; i++)
        {
            var candidate = Path.Combine(folder, Name(i));
            // Path.Exists is true for both files and directories, so a folder with that name is
            // skipped too. The loop has no upper bound.
            if (!Path.Exists(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Indexes the source picture when the database does not know it yet, then records
    /// the export. Failures are only logged.
    /// </summary>
    internal static void WriteExportRecord(string source, string output,
        string operation, string mode, string parameters)
    {
        try
        {
            var db = AppHost.Database;
            // A new source row is created only when the database has no row for this path. An
            // existing row is left untouched.
            if (db.GetImage(source) is null)
            {
                var file = new FileInfo(source);
                // Timestamps are Unix seconds stored as doubles, derived from milliseconds. For
                // example, 1500 ms becomes 1.5.
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
                // If the source file no longer exists, the size is 0, CreatedAt is null and
                // ModifiedAt is the current time.
                db.UpsertImage(new ImageRecord
                {
                    Path = source,
                    Filename = file.Name,
                    Format = file.Extension.TrimStart('.').ToLowerInvariant(),
                    FileSize = file.Exists ? file.Length : 0,
                    CreatedAt = file.Exists ? new DateTimeOffset(file.CreationTimeUtc).ToUnixTimeMilliseconds() / 1000.0 : null,
                    ModifiedAt = file.Exists ? new DateTimeOffset(file.LastWriteTimeUtc).ToUnixTimeMilliseconds() / 1000.0 : now,
                    LastScannedAt = now,
                });
            }
            db.InsertExportRecords([new ExportEntry(source, output)], operation, mode, parameters);
        }
        catch (Exception ex)
        {
            // Only the exception message is logged. The save itself is still reported as
            // successful.
            AppLog.Warn("editing", $"export record failed: {ex.Message}");
        }
    }

    /// <summary>null = canceled.</summary>
    private static EditSaveMode? ChooseMode(EditKind kind)
    {
        // Settings are loaded fresh on every save, so a remembered choice takes effect on the next
        // save.
        var settings = SettingsService.Load();
        switch (settings.EditSaveBehavior)
        {
            case EditSaveBehavior.SaveCopy:
                return EditSaveMode.Copy;
            case EditSaveBehavior.Overwrite:
                return EditSaveMode.Overwrite;
            // Any behavior other than the two fixed ones shows the choice dialog.
            default:
                var dialog = new EditSaveModeDialog(kind) { Owner = AppHost.MainWindow };
                if (dialog.ShowDialog() != true || dialog.Choice is not { } choice)
                {
                    return null;
                }
                // Remember stores the choice so that later saves skip this dialog.
                if (dialog.Remember)
                {
                    settings.SetEditSaveBehavior(choice == EditSaveMode.Copy
                        ? EditSaveBehavior.SaveCopy
                        : EditSaveBehavior.Overwrite);
                }
                return choice;
        }
    }

    /// <summary>
    /// The warning flag is stored only on confirmation. Declining shows the warning again next
    /// time.
    /// </summary>
    private static bool ConfirmOverwriteRisk()
    {
        var settings = SettingsService.Load();
        if (settings.OverwriteWarningShown)
        {
            return true;
        }
        var confirmed = Dialogs.Confirm(
            Loc.L("覆盖原图会用编辑结果替换原来的文件。原图会先移到回收站，可以按 Ctrl+Z 撤销，也可以从回收站放回；清空回收站后就找不回来了。\n\n要覆盖原图吗？"),
            Loc.L("覆盖原图"));
        if (confirmed)
        {
            settings.SetOverwriteWarningShown(true);
        }
        return confirmed;
    }

    /// <summary>
    /// Crop and Adjust have their own titles. Any other kind gets the annotation title.
    /// </summary>
    private static string FailureTitle(EditKind kind) => kind switch
    {
        EditKind.Crop => Loc.L("裁剪保存失败"),
        EditKind.Adjust => Loc.L("调整保存失败"),
        _ => Loc.L("标注保存失败"),
    };

    private static string StatusText(bool isCopy, string fileName, bool undoable) => (isCopy, undoable) switch
    {
        (true, true) => Loc.Lf("已另存副本：{0}，Ctrl+Z 撤销", fileName),
        (true, false) => Loc.Lf("已另存副本：{0}", fileName),
        (false, true) => Loc.L("已覆盖原图（原图在回收站中可放回），Ctrl+Z 撤销"),
        (false, false) => Loc.L("已覆盖原图（原图在回收站中可放回）"),
    };
}

/// <summary>
/// Recycle-before-save for the overwrite mode: the original goes to the recycle bin (or a
/// local backup) before the encoded replacement takes its place; when that move fails,
/// the original is put back.
/// </summary>
public sealed class EditingOriginalReplacer(FileOpsEnvironment env) : IOriginalFileReplacer
{
    /// <summary>
    /// Stays null until Replace has moved the replacement into place.
    /// </summary>
    public RecycledItem? Recycled { get; private set; }

    public OriginalReplacement Replace(string originalPath, string replacementPath)
    {
        // The original is moved away before the new file arrives. If that fails, an
        // EditingException carries the failure message, with a FileOpException inside when a
        // failure was reported.
        var (recycled, failure) = NoRecycleBinMoves.RecycleOrBackupToLocal(originalPath, env);
        if (recycled is null)
        {
            throw new EditingException(Loc.Lf("无法把原图移到回收站：{0}", failure?.Message ?? ""),
                failure is null ? null : new FileOpException(failure));
        }
        var target = originalPath;
        // If the original path still exists after the move, the new pixels go under the next free
        // name instead.
        if (Path.Exists(target))
        {
            // The original path is still taken: write beside it under the next free name.
            target = EditingSaver.AvailablePath(Path.GetDirectoryName(originalPath)!,
                Path.GetFileNameWithoutExtension(originalPath), Path.GetExtension(originalPath).TrimStart('.'));
        }
        try
        {
            File.Move(replacementPath, target);
        }
        catch (Exception ex)
        {
            // RestoreFromRecycle returns a non-null error when the original could not be put back.
            // In either case, an EditingException is thrown.
            var restore = NoRecycleBinMoves.RestoreFromRecycle(recycled, env);
            if (restore is not null)
            {
                AppLog.Error("editing", "replace failed and original not put back: " + restore.Message);
            }
            throw new EditingException(Loc.Lf("写入失败：{0}", ex.Message), ex);
        }
        Recycled = recycled;
        // Returns the path actually written, which can differ from originalPath, together with
        // where the original now lives.
        return new OriginalReplacement(target, recycled.RecycledPath);
    }
}
