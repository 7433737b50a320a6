/*
 * Shows the file operation engine's confirmations and choices as modal dialogs and turns the
 * clicked button into the result the engine awaits. Each prompt builds its localized text and
 * wraps dialog construction and display in OnUi, so a prompt requested from a worker thread still
 * opens on the UI thread. Button ids returned by ShowModal are mapped to a bool or an enum value.
 * Cancel, or any id that matches no case, gives false or null. TransferTarget is static state that
 * callers set; ConfirmManyItemsAsync reads it when called, not when its dialog opens.
 */
using System.Windows;
using Cyvobex.App.Browser;
using Cyvobex.Core.FileOps;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Views.FileOps;

/// <summary>UI-thread prompts for the file operations engine.</summary>
public sealed class FileOpPrompts : IFileOpPrompts
{
    /// <summary>The destination named in the bulk transfer confirmation, or null when it is not known.</summary>
    public static string? TransferTarget { get; set; }

    /// <summary>
    /// If a dispatcher exists and this thread has no access to it, f is queued with InvokeAsync and
    /// its task is returned. Otherwise, including when there is no Application, f runs inline and
    /// any exception it throws reaches the caller directly instead of through the task.
    /// </summary>
    private static Task<T> OnUi<T>(Func<T> f)
    {
        var d = Application.Current?.Dispatcher;
        return d is not null && !d.CheckAccess() ? d.InvokeAsync(f).Task : Task.FromResult(f());
    }

    /// <summary>
    /// The trailing backslash is trimmed so that a folder path ending in a separator still yields
    /// its last segment. If no name remains, as for a drive root, the untrimmed path is returned.
    /// </summary>
    internal static string Name(string path)
    {
        var n = Path.GetFileName(path.TrimEnd('\\'));
        return string.IsNullOrEmpty(n) ? path : n;
    }

    /// <summary>
    /// At most five names are shown. With more, the total is appended: eight paths give five names
    /// plus the count 8.
    /// </summary>
    internal static string NameList(IReadOnlyList<string> paths)
    {
        var shown = string.Join(Loc.L("、"), paths.Take(5).Select(Name));
        return paths.Count <= 5 ? Loc.Lf("{0}。", shown) : Loc.Lf("{0} 等 {1} 项。", shown, paths.Count);
    }

    public Task<bool> ConfirmRecycleAsync(RecycleConfirmRequest request, CancellationToken ct) => OnUi(() =>
    {
        var paths = request.Paths;
        // A single item is named in the lead sentence, and several are counted. The names of
        // several items appear in the notes instead.
        var lead = paths.Count == 1
            ? Loc.Lf("要把“{0}”移到回收站吗？", Name(paths[0]))
            : Loc.Lf("要把这 {0} 个项目移到回收站吗？", paths.Count);
        var notes = new List<string>();
        // Only the four undo/redo reasons add an explanatory note. Any other reason adds none, and
        // Title falls back to the plain delete heading.
        switch (request.Reason)
        {
            case RecycleConfirmReason.UndoCopy:
                notes.Add(Loc.L("撤销复制：复制出来的副本会移到回收站。"));
                break;
            case RecycleConfirmReason.UndoMove:
                notes.Add(Loc.L("撤销移动：原件放回原处，目标位置的副本会移到回收站。"));
                break;
            case RecycleConfirmReason.UndoCreateFolder:
                notes.Add(Loc.L("撤销新建文件夹：这个文件夹会移到回收站。"));
                break;
            case RecycleConfirmReason.RedoDelete:
                notes.Add(Loc.L("重做删除：再次把这些项目移到回收站。"));
                break;
        }
        if (paths.Count > 1)
        {
            notes.Add(NameList(paths));
        }
        notes.Add(Loc.L("移到回收站后，可以按 Ctrl+Z 撤销，或在回收站里还原。"));
        // CannotRecycle is split in two: items on a volume with no recycle bin, which are asked
        // about again after confirming, and items that will be left untouched. Each group gets its
        // own list in the dialog.
        var noRecycle = request.CannotRecycle.Where(NoRecycleBinMoves.IsNoRecycleBinFailure).ToList();
        var other = request.CannotRecycle.Where(f => !NoRecycleBinMoves.IsNoRecycleBinFailure(f)).ToList();
        // The notes are separated by blank lines to form the detail text.
        var dialog = new FileOpDialog(Title(request.Reason), lead, string.Join("\n\n", notes),
            [
                new FileOpDialog.Button("Recycle", Loc.L("移到回收站"), IsDefault: true),
                new FileOpDialog.Button("Cancel", Loc.L("取消"), IsCancel: true)
            ],
            FileOpDialog.Glyph.Warning);
        if (noRecycle.Count > 0)
        {
            dialog.WithList(
                Loc.Lf("其中 {0} 项所在的磁盘没有回收站，确认后会再问你移到本机回收站还是彻底删除：", noRecycle.Count),
                Lines(noRecycle));
        }
        if (other.Count > 0)
        {
            dialog.WithList(Loc.Lf("其中 {0} 项不会被删除，保持原样：", other.Count), Lines(other));
        }
        // Only the Recycle button confirms. Cancel or closing the dialog returns false.
        return dialog.ShowModal() == "Recycle";
    });

    /// <summary>
    /// At most ten bullet lines are shown. If there are more, a final line gives the total: 13
    /// failures give ten bullets plus a line with 13.
    /// </summary>
    private static List<string> Lines(IReadOnlyList<FileOpFailure> failures)
    {
        var lines = failures.Take(10).Select(f => "• " + f.Message).ToList();
        if (failures.Count > 10)
        {
            lines.Add(Loc.Lf("……等 {0} 项", failures.Count));
        }
        return lines;
    }

    private static string Title(RecycleConfirmReason reason) => reason switch
    {
        RecycleConfirmReason.RedoDelete => Loc.L("重做删除"),
        RecycleConfirmReason.UndoCopy => Loc.L("撤销复制"),
        RecycleConfirmReason.UndoMove => Loc.L("撤销移动"),
        RecycleConfirmReason.UndoCreateFolder => Loc.L("撤销新建文件夹"),
        _ => Loc.L("删除")
    };

    public async Task<ConflictResolution?> ResolveConflictAsync(TransferConflict conflict, CancellationToken ct)
    {
        // Both sides are described before switching to the UI thread, so the file system is read
        // on the caller's thread.
        var incoming = Describe(conflict.Source);
        var existing = Describe(conflict.ExistingPath);
        return await OnUi(() =>
        {
            // The lead names the folder that holds the existing item. When the path has no parent
            // directory, the existing path itself is used.
            var folder = Name(Path.GetDirectoryName(conflict.ExistingPath) ?? conflict.ExistingPath);
            var lead = Loc.Lf("“{0}”里已经有名为“{1}”的项目", folder, Name(conflict.ExistingPath));
            var lines = string.Join("\n",
                Loc.Lf("要放入的：{0}", incoming),
                Loc.Lf("已有的：{0}", existing));
            var detail = $"{lines}\n\n" + string.Join("\n",
                Loc.L("替换：已有的项目移到回收站（可按 Ctrl+Z 撤销）。"),
                Loc.L("跳过：这一项不处理。"),
                Loc.L("保留两者：要放入的项目自动改名为“名称 (2)”。"));
            var dialog = new FileOpDialog(Loc.L("名称冲突"), lead, detail,
                [
                    new FileOpDialog.Button("KeepBoth", Loc.L("保留两者"), IsDefault: true),
                    new FileOpDialog.Button("Skip", Loc.L("跳过")),
                    new FileOpDialog.Button("Replace", Loc.L("替换")),
                    new FileOpDialog.Button("Cancel", Loc.L("取消"), IsCancel: true)
                ],
                FileOpDialog.Glyph.Warning).WithCheckBox(Loc.L("之后的同名冲突都这样处理"), false);
            // Cancel or closing the dialog maps to null, so no resolution is returned.
            var choice = dialog.ShowModal() switch
            {
                "KeepBoth" => (ConflictChoice?)ConflictChoice.KeepBoth,
                "Skip" => ConflictChoice.Skip,
                "Replace" => ConflictChoice.Replace,
                _ => null
            };
            // The checkbox state goes into the resolution next to the choice. A missing checkbox
            // counts as unticked.
            return choice is { } c ? new ConflictResolution(c, dialog.CheckBox?.IsChecked == true) : null;
        });
    }

    /// <summary>
    /// A directory is described with its last write time, and an existing file with its time and
    /// size. A path that is neither, or any exception (which is logged and swallowed), gives the
    /// generic "file" label.
    /// </summary>
    private static string Describe(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                return Loc.Lf("文件夹，修改于 {0}", Formats.DateTime(Directory.GetLastWriteTimeUtc(path)));
            }
            var info = new FileInfo(path);
            if (info.Exists)
            {
                return Loc.Lf("修改于 {0}，{1}", Formats.DateTime(info.LastWriteTimeUtc), Formats.Size(info.Length));
            }
        }
        catch (Exception ex)
        {
            Services.AppLog.Warn("fileops", "describe conflict: " + ex.Message);
        }
        return Loc.L("文件");
    }

    public Task<bool> ConfirmManyItemsAsync(int count, bool move, CancellationToken ct)
    {
        // The static target is copied now, so a change made before the dialog runs does not alter
        // the message.
        var target = TransferTarget;
        return OnUi(() =>
        {
            // Four wordings: whether the destination is known, crossed with move or copy.
            var text = (target, move) switch
            {
                (null, true) => Loc.Lf("要移动这 {0} 个项目吗？", count),
                (null, false) => Loc.Lf("要复制这 {0} 个项目吗？", count),
                (_, true) => Loc.Lf("要把这 {0} 个项目移动到“{1}”吗？", count, Name(target!)),
                (_, false) => Loc.Lf("要把这 {0} 个项目复制到“{1}”吗？", count, Name(target!))
            };
            var dialog = new FileOpDialog(move ? Loc.L("移动") : Loc.L("复制"), text, Loc.L("一次处理的项目较多。完成后可以按 Ctrl+Z 撤销。"),
                [
                    new FileOpDialog.Button("Go", move ? Loc.L("移动") : Loc.L("复制"), IsDefault: true),
                    new FileOpDialog.Button("Cancel", Loc.L("取消"), IsCancel: true)
                ],
                FileOpDialog.Glyph.Question);
            return dialog.ShowModal() == "Go";
        });
    }

    public Task<NoRecycleMoveMode?> ChooseNoRecycleMoveModeAsync(IReadOnlyList<string> sources, CancellationToken ct) => OnUi(() =>
    {
        // Only the first source sets the volume name. For example, "D:\data\a.txt" gives "D:". An
        // empty list gives an empty name, and a null root falls back to the source path.
        var volume = sources.Count == 0 ? "" : (Path.GetPathRoot(sources[0]) ?? sources[0]).TrimEnd('\\');
        var lead = Loc.Lf("“{0}”所在的磁盘没有回收站。移动后，那里的原件怎么处理？", volume);
        var detail = string.Join("\n\n",
            Loc.L("直接删除：文件复制到目标位置、核对大小一致后，从原来的磁盘删除原件（和资源管理器的移动一致）。"),
            Loc.L("备份到本机回收站：先把原件复制一份到这台电脑的回收站，再从原来的磁盘删除。多一份可找回的备份，但大文件要多传一遍、占用本机空间。"),
            Loc.L("两种方式都可以按 Ctrl+Z 撤销。这个选择会记住，可以在“设置 › 文件操作”里修改。"));
        var dialog = new FileOpDialog(Loc.L("移动"), lead, detail,
            [
                new FileOpDialog.Button("Delete", Loc.L("移动，并删除原件"), IsDefault: true),
                new FileOpDialog.Button("Backup", Loc.L("移动，原件备份到本机回收站")),
                new FileOpDialog.Button("Cancel", Loc.L("取消"), IsCancel: true)
            ],
            FileOpDialog.Glyph.Warning);
        // Delete and Backup map to the two modes. Anything else returns null.
        return dialog.ShowModal() switch
        {
            "Delete" => (NoRecycleMoveMode?)NoRecycleMoveMode.DeleteOriginal,
            "Backup" => NoRecycleMoveMode.BackupToLocalRecycleBin,
            _ => null
        };
    });
}
