/*
 * Registers the file-operation commands with the app's command host. Menu commands and their key
 * chords are built once and placed on the File and Edit menus. Context entries are lambdas run for
 * each right-click: they read the clicked items or folder and return a command, or null to leave
 * the entry out. A handler on moves keeps sidebar pins pointing at renamed or moved folders, and a
 * settings section is added at the end.
 */
using System.Windows.Input;
using Cyvobex.App.Browser;
using Cyvobex.App.Shell;
using Cyvobex.App.Sidebar;
using Cyvobex.App.Views.FileOps;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Features;

/// <summary>
/// Puts <see cref="FileOpsActions"/> on the Edit and File menus, the item, background and sidebar
/// context menus and Explorer's keys; adds "who is using these files", pin / unpin of folders in
/// the sidebar, and the file-operation settings.
/// </summary>
public sealed class FileOpsFeature : IAppFeature
{
    /// <summary>
    /// Shorthand for the browser state, used by paste to test the folder now shown.
    /// </summary>
    private static BrowserState B => AppHost.Browser;

    public void Register()
    {
        var commands = AppHost.Commands;

        // Ctrl+Z. Its label comes from FileOpsActions, unlike the fixed labels of the commands
        // below.
        var undo = new UiCommand
        {
            Id = "fileops.undo",
            Label = FileOpsActions.UndoLabel,
            Keys = [new KeyChord(Key.Z, ModifierKeys.Control)],
            Scope = KeyScope.Window,
            Execute = FileOpsActions.Undo,
            CanExecute = () => FileOpsActions.CanUndo,
        };
        // Ctrl+Y.
        var redo = new UiCommand
        {
            Id = "fileops.redo",
            Label = FileOpsActions.RedoLabel,
            Keys = [new KeyChord(Key.Y, ModifierKeys.Control)],
            Scope = KeyScope.Window,
            Execute = FileOpsActions.Redo,
            CanExecute = () => FileOpsActions.CanRedo,
        };
        // cut and copy share CanCopy and differ only in the flag they pass.
        var cut = new UiCommand
        {
            Id = "fileops.cut",
            Label = () => Loc.L("剪切(_T)"),
            Keys = [new KeyChord(Key.X, ModifierKeys.Control)],
            Scope = KeyScope.Window,
            Execute = () => FileOpsActions.CopyToClipboard(cut: true),
            CanExecute = () => FileOpsActions.CanCopy,
        };
        var copy = new UiCommand
        {
            Id = "fileops.copy",
            Label = () => Loc.L("复制(_C)"),
            Keys = [new KeyChord(Key.C, ModifierKeys.Control)],
            Scope = KeyScope.Window,
            Execute = () => FileOpsActions.CopyToClipboard(cut: false),
            CanExecute = () => FileOpsActions.CanCopy,
        };
        // Scoped to KeyScope.Browser, unlike most commands here, and enabled only when pasting
        // into the current folder is offered.
        var paste = new UiCommand
        {
            Id = "fileops.paste",
            Label = () => Loc.L("粘贴(_P)"),
            Keys = [new KeyChord(Key.V, ModifierKeys.Control)],
            Scope = KeyScope.Browser,
            Execute = () => FileOpsActions.Paste(),
            CanExecute = () => FileOpsActions.PasteOffered(B.CurrentFolder),
        };
        // The menu and key variant calls Delete with no items. The item context entry below passes
        // the clicked items explicitly.
        var delete = new UiCommand
        {
            Id = "fileops.delete",
            Label = () => Loc.L("删除(_D)"),
            Keys = [new KeyChord(Key.Delete)],
            Scope = KeyScope.Window,
            Execute = () => FileOpsActions.Delete(),
            CanExecute = () => FileOpsActions.CanDelete,
        };
        // F2 on two or more items is batch rename's (registered first, Order -1).
        var rename = new UiCommand
        {
            Id = "fileops.rename",
            Label = () => Loc.L("重命名(_M)"),
            Keys = [new KeyChord(Key.F2)],
            Scope = KeyScope.Window,
            Execute = () => FileOpsActions.Rename(),
            CanExecute = () => FileOpsActions.CanRename,
        };
        // Ctrl+Shift+N, scoped to the browser like paste.
        var newFolder = new UiCommand
        {
            Id = "fileops.newFolder",
            Label = () => Loc.L("新建文件夹(_N)"),
            Keys = [new KeyChord(Key.N, ModifierKeys.Control | ModifierKeys.Shift)],
            Scope = KeyScope.Browser,
            Execute = FileOpsActions.CreateFolder,
            CanExecute = () => FileOpsActions.CanCreateFolder,
        };

        // The numbers group the Edit entries into undo/redo (100), clipboard (200) and
        // delete/rename (300), with 10, 20 and 30 setting their order.
        commands.AddMenu("file", 100, 10, newFolder);
        commands.AddMenu("edit", 100, 10, undo);
        commands.AddMenu("edit", 100, 20, redo);
        commands.AddMenu("edit", 200, 10, cut);
        commands.AddMenu("edit", 200, 20, copy);
        commands.AddMenu("edit", 200, 30, paste);
        commands.AddMenu("edit", 300, 10, delete);
        commands.AddMenu("edit", 300, 20, rename);

        // Right-click on the selection.
        commands.AddContext(ContextTarget.Items, 200, 10, ctx => ctx.Items.Count > 0 ? cut : null);
        // The same cut and copy command objects serve the menu and the context menu. They are
        // shown only when something is selected.
        commands.AddContext(ContextTarget.Items, 200, 20, ctx => ctx.Items.Count > 0 ? copy : null);
        // Paste-into is offered only for exactly one selected folder that PasteOffered accepts.
        commands.AddContext(ContextTarget.Items, 200, 30, ctx =>
            ctx.Items is [{ IsFolder: true } folder] && FileOpsActions.PasteOffered(folder.Path)
                ? new UiCommand
                {
                    Id = "fileops.pasteInto",
                    Label = () => Loc.L("粘贴到此文件夹"),
                    Execute = () => FileOpsActions.Paste(folder.Path),
                } : null);
        // Pin or unpin appears only when exactly one folder is selected.
        commands.AddContext(ContextTarget.Items, 250, 10, ctx =>
            ctx.Items is [{ IsFolder: true } folder] ? PinCommand(folder.Path) : null);
        // A single item of any kind gets its own rename command bound to its path. It shows F2
        // through rename.Keys.
        commands.AddContext(ContextTarget.Items, 300, 20, ctx => ctx.Items is [{ } one]
            ? new UiCommand
            {
                Id = "fileops.rename.item",
                Label = () => Loc.L("重命名(_M)"),
                Keys = rename.Keys,
                Execute = () => FileOpsActions.Rename(one.Path),
            } : null);
        // The delete entry captures ctx.Items, so it acts on what was right-clicked.
        commands.AddContext(ContextTarget.Items, 300, 30, ctx => ctx.Items.Count == 0 ? null : new UiCommand
        {
            Id = "fileops.delete.items",
            Label = () => Loc.L("删除(_D)"),
            Keys = delete.Keys,
            Execute = () => FileOpsActions.Delete(ctx.Items),
        });
        // The paths are copied into a list when the command runs.
        commands.AddContext(ContextTarget.Items, 800, 10, ctx => ctx.Items.Count == 0 ? null : new UiCommand
        {
            Id = "fileops.locks",
            Label = () => Loc.L("谁在使用这些文件…"),
            Execute = () => ShowLocks(ctx.Items.Select(i => i.Path).ToList()),
        });

        // Right-click on the empty area of a folder.
        commands.AddContext(ContextTarget.Background, 200, 10, ctx => FileOpsActions.PasteOffered(ctx.FolderPath) ? paste : null);
        // Undo is offered on the background only if something can be undone when the menu is
        // built.
        commands.AddContext(ContextTarget.Background, 200, 20, _ => FileOpsActions.CanUndo ? undo : null);
        // Offered only when a folder can be created here.
        commands.AddContext(ContextTarget.Background, 210, 10, _ => FileOpsActions.CanCreateFolder ? newFolder : null);

        // Right-click on a folder in the sidebar.
        commands.AddContext(ContextTarget.Folder, 100, 10, ctx => PinCommand(ctx.FolderPath));
        // Pins follow their folder when Cyvobex renames or moves it.
        AppHost.FileEvents.Moved += moves =>
        {
            // Sum, not Any, so every move is applied: Any would stop after the first one that
            // updates a pin. The sidebar is rebuilt only when at least one pin changed.
            if (moves.Sum(m => AppHost.BrowsingState.UpdatePinnedPath(m.From, m.To)) > 0)
                SidebarViewModel.Current?.BuildQuickAccess();
        };

        // Adds the file-operation settings page, placed at 150 among the settings sections.
        AppHost.Extensions.AddSettingsSection(150, () => Loc.L("文件操作"), FileOpsSettingsSection.Create);
    }

    /// <summary>Pin a folder to the sidebar's quick access, or unpin it when it is pinned already.</summary>
    private static UiCommand? PinCommand(string? folder)
    {
        // A null or empty folder yields no entry.
        if (folder is not { Length: > 0 } path) return null;
        // Read when the menu is built; the label and the action both use this value.
        var pinned = AppHost.BrowsingState.IsPinned(path);
        return new UiCommand
        {
            Id = pinned ? "fileops.unpin" : "fileops.pin",
            Label = pinned ? () => Loc.L("从侧栏取消固定") : () => Loc.L("固定到侧栏"),
            Execute = () =>
            {
                // Pin stores a reference to the folder made by FileReferences. The sidebar is
                // rebuilt only when Pin or Unpin returns true.
                if (pinned ? AppHost.BrowsingState.Unpin(path) : AppHost.BrowsingState.Pin(path, AppHost.FileReferences.CreateReference(path)))
                    SidebarViewModel.Current?.BuildQuickAccess();
            },
        };
    }

    /// <summary>One "who is using these files" window; asking again re-queries it for the new paths.</summary>
    private static void ShowLocks(IReadOnlyList<string> paths)
        => AppHost.Windows.ShowSingleton(() => new FileLocksWindow()).Load(paths);
}
