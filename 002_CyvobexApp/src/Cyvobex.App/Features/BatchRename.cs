/*
 * Registers batch rename in the edit menu, the command bar, two right-click menus and the F2 key.
 * Every path ends in Open, which closes any rename windows already open and shows one over the
 * given items. Targets come from the selection, from the right-clicked items, or from every
 * non-folder in view. F2 works only for multi-selections when the focus is outside the sidebar.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Cyvobex.App.Browser;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;
using Cyvobex.App.Views.Rename;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Features;

/// <summary>Opens the batch rename window over the selection, or every file when nothing is selected.</summary>
public sealed class BatchRenameFeature : IAppFeature
{
    public int Order => -1;
    private static BrowserState B => AppHost.Browser;

    /// <summary>Selected names, else every non-folder in view.</summary>
    private static IReadOnlyList<BrowserItem> Targets() => B.SelectedItems.Count > 0 ? B.SelectedItems : AllFiles();

    private static IReadOnlyList<BrowserItem> AllFiles()
    {
        List<BrowserItem> files = [];
        // Folders are left out and the rest are copied into a new list.
        files.AddRange(B.Items.Where(static i => !i.IsFolder));
        return files;
    }

    /// <summary>
    /// Enabled when the viewer is closed and either something is selected or at least one file is
    /// in view.
    /// </summary>
    private static bool CanOpen() => !AppHost.Viewer.IsOpen && (B.Selection.Count > 0 || B.Items.Any(static i => !i.IsFolder));

    internal static void Open(IReadOnlyList<BrowserItem> items)
    {
        if (items.Count == 0 || AppHost.Viewer.IsOpen)
        {
            return;
        }

        // Only the path and the folder flag go to the window.
        var entries = items.Select(static i => (i.Path, i.IsFolder)).ToList();
        // One window at a time: renaming underneath another one would hand it a stale plan.
        foreach (BatchRenameWindow other in Application.Current.Windows.OfType<BatchRenameWindow>().ToList())
        {
            other.Close();
        }

        AppLog.Write("rename", $"open batch rename: {entries.Count} items");
        AppHost.Windows.ShowSingleton(() => new BatchRenameWindow(entries));
    }

    public void Register()
    {
        CommandRegistry commands = AppHost.Commands;
        UiCommand open = new()
        {
            Id = "rename.batch",
            Label = static () => Loc.L("批量重命名(_B)…"),
            Icon = "\uE762",
            ToolTip = static () => Loc.L("批量重命名：查找替换、正则、序号、按日期或拍摄时间命名（多选时按 F2）"),
            Execute = () => Open(Targets()),
            CanExecute = CanOpen,
        };
        commands.AddMenu("edit", 300, 30, open);
        commands.AddCommandBar(305, open);
        // The right-clicked items are used as they are, folders included.
        commands.AddContext(ContextTarget.Items, 300, 25, ctx => ctx.Items.Count == 0 ? null : new UiCommand
        {
            Id = "rename.batch.items",
            Label = static () => Loc.L("批量重命名…"),
            Execute = () => Open(ctx.Items),
        });
        // Hidden when the view holds only folders.
        commands.AddContext(ContextTarget.Background, 300, 10, _ => !B.Items.Any(static i => !i.IsFolder) ? null : new UiCommand
        {
            Id = "rename.batch.all",
            Label = static () => Loc.L("批量重命名全部文件…"),
            Execute = () => Open(AllFiles()),
        });
        // F2 opens batch rename only for two or more selected items, and never while the
        // sidebar holds the keyboard focus.
        commands.AddKeys(new UiCommand
        {
            Id = "rename.batch.f2",
            Label = static () => Loc.L("批量重命名(_B)…"),
            Keys = [new KeyChord(Key.F2, ModifierKeys.None)],
            Scope = KeyScope.Browser,
            Execute = () => Open(B.SelectedItems),
            CanExecute = static () => B.Selection.Count >= 2 && !AppHost.Viewer.IsOpen && !KeyboardFocusInSidebar(),
        });
    }

    private static bool KeyboardFocusInSidebar()
    {
        DependencyObject? current = Keyboard.FocusedElement as DependencyObject;
        while (current is not null)
        {
            if (current is Sidebar.SidebarView)
            {
                return true;
            }

            // Visuals climb the visual tree and other elements climb the logical tree. The loop
            // ends when the root returns a null parent.
            current = current is System.Windows.Media.Visual
                ? System.Windows.Media.VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }

        return false;
    }
}
