/*
 * Adds select-all, select-none and invert-selection to the edit menu, and registers the file info
 * section for the right pane. All three commands are disabled while the viewer is open, so they
 * act only on the browser's list.
 */
using System.Windows.Input;
using Cyvobex.App.Shell;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Features;

/// <summary>全选 / 反选 / 全部不选（编辑菜单），以及右栏里选中项的信息。</summary>
public sealed class SelectionFeature : IAppFeature
{
    public void Register()
    {
        var commands = AppHost.Commands;

        // Ctrl+A is the only key binding of the three. It needs at least one item in the browser.
        commands.AddMenu("edit", 900, 10, new UiCommand
        {
            Id = "edit.selectAll",
            Label = () => Loc.L("全选(_A)"),
            Keys = new[] { new KeyChord(Key.A, ModifierKeys.Control) },
            Execute = () => AppHost.Browser.Selection.SelectAll(),
            CanExecute = () => AppHost.Browser.Items.Count > 0 && !AppHost.Viewer.IsOpen,
        });
        // This is enabled only when something is selected.
        commands.AddMenu("edit", 900, 20, new UiCommand
        {
            Id = "edit.selectNone",
            Label = () => Loc.L("全部不选(_N)"),
            Execute = () => AppHost.Browser.Selection.Clear(),
            CanExecute = () => AppHost.Browser.Selection.Count > 0 && !AppHost.Viewer.IsOpen,
        });
        commands.AddMenu("edit", 900, 30, new UiCommand
        {
            Id = "edit.invertSelection",
            Label = () => Loc.L("反向选择(_I)"),
            Execute = () => AppHost.Browser.Selection.InvertSelection(),
            CanExecute = () => AppHost.Browser.Items.Count > 0 && !AppHost.Viewer.IsOpen,
        });

        // 右栏：选中项的文件信息。
        AppHost.Extensions.AddInfoSection(100, ImageInfoSection.Create);
    }
}
