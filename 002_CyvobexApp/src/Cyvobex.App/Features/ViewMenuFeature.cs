/*
 * Registers the browser's View menu and command-bar entries through AppHost.Commands: three
 * view-mode commands, a sort submenu, thumbnail zoom in and out, and an info-panel toggle. Every
 * command reads and writes the shared BrowserState through B when it runs or is queried. Checked
 * and enabled states therefore follow the current browser state instead of values captured at
 * registration. The sort, view-mode and info-panel instances are each passed to both AddMenu and
 * AddCommandBar, so both places share the same Execute and IsChecked.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Cyvobex.Core.Browsing;
using Cyvobex.Core.Localization;
using Cyvobex.App.Browser;
using Cyvobex.App.Shell;

namespace Cyvobex.App.Features;

/// <summary>
/// 「查看」菜单栏组：视图方式 / 排序 / 缩放 / 信息面板。
/// </summary>
public sealed class ViewMenuFeature : IAppFeature
{
    /// <summary>
    /// Re-reads AppHost.Browser on every access instead of caching it.
    /// </summary>
    private static BrowserState B => AppHost.Browser;

    public void Register()
    {
        var cmds = AppHost.Commands;

        // Each view mode gets a Ctrl+Shift+digit shortcut: 2 for grid, 5 for list, 6 for details.
        var viewGrid = ViewModeCommand(BrowserViewMode.Grid, "view.grid", () => Loc.L("大图标(_G)"), "\uF0E2", Key.D2);
        var viewList = ViewModeCommand(BrowserViewMode.List, "view.list", () => Loc.L("列表(_L)"), "\uE8FD", Key.D5);
        var viewDetails = ViewModeCommand(BrowserViewMode.Details, "view.details", () => Loc.L("详细信息(_D)"), "\uE179", Key.D6);
        cmds.AddMenu("view", 100, 10, viewGrid);
        cmds.AddMenu("view", 100, 20, viewList);
        cmds.AddMenu("view", 100, 30, viewDetails);

        var sortMenu = new UiCommand
        {
            Id = "view.sort", Label = () => Loc.L("排序方式(_S)"), Icon = "\uE8CB",
            Children = SortChildren,
        };
        cmds.AddMenu("view", 200, 10, sortMenu);

        var zoomIn = new UiCommand
        {
            Id = "view.thumbBigger", Label = () => Loc.L("放大缩略图"),
            Keys = new[] { new KeyChord(Key.OemPlus, ModifierKeys.Control), new KeyChord(Key.Add, ModifierKeys.Control) },
            Execute = () => B.ThumbnailSize += 20,
            CanExecute = () => B.ViewMode == BrowserViewMode.Grid && B.ThumbnailSize < BrowserState.MaxThumbnailSize,
        };
        var zoomOut = new UiCommand
        {
            Id = "view.thumbSmaller", Label = () => Loc.L("缩小缩略图"),
            Keys = new[] { new KeyChord(Key.OemMinus, ModifierKeys.Control), new KeyChord(Key.Subtract, ModifierKeys.Control) },
            Execute = () => B.ThumbnailSize -= 20,
            CanExecute = () => B.ViewMode == BrowserViewMode.Grid && B.ThumbnailSize > BrowserState.MinThumbnailSize,
        };
        cmds.AddMenu("view", 200, 20, zoomIn);
        cmds.AddMenu("view", 200, 30, zoomOut);

        var infoPanel = new UiCommand
        {
            Id = "view.infoPanel", Label = () => Loc.L("信息面板(_I)"), Icon = "\uE946",
            Keys = [new Shell.KeyChord(Key.P, ModifierKeys.Alt)],
            Scope = KeyScope.Window,
            Execute = () => B.IsInfoPanelVisible = !B.IsInfoPanelVisible,
            IsChecked = () => B.IsInfoPanelVisible,
        };
        cmds.AddMenu("view", 500, 10, infoPanel);

        // 命令栏：排序 → 视图切换 → 信息面板。
        cmds.AddCommandBar(1100, sortMenu);
        cmds.AddCommandBar(1210, viewGrid);
        cmds.AddCommandBar(1220, viewList);
        cmds.AddCommandBar(1230, viewDetails);
        cmds.AddCommandBar(1300, infoPanel);
    }

    /// <summary>
    /// Builds a radio-style item: Execute sets the mode it captured, and IsChecked is true only
    /// while that mode is active.
    /// </summary>
    private static UiCommand ViewModeCommand(BrowserViewMode mode, string id, System.Func<string> label, string icon, Key key)
        => new()
        {
            Id = id, Label = label, Icon = icon,
            Keys = [new Shell.KeyChord(key, ModifierKeys.Control | ModifierKeys.Shift)],
            Execute = () => B.ViewMode = mode,
            IsChecked = () => B.ViewMode == mode,
        };

    /// <summary>排序菜单：各排序键（单选）+ 升序/降序（单选）。</summary>
    private static IEnumerable<UiCommand?> SortChildren()
    {
        // One entry per sort key. Its id is built from BrowseSortKeys.Key and its label from
        // BrowseSortKeys.DisplayName.
        foreach (var key in BrowseSortKeys.All)
        {
            var k = key;
            yield return new UiCommand
            {
                Id = "view.sort." + BrowseSortKeys.Key(k),
                Label = () => BrowseSortKeys.DisplayName(k),
                Execute = () => B.SortKey = k,
                IsChecked = () => B.SortKey == k,
            };
        }
        yield return null; // 分隔
        // Both direction items read the single SortAscending flag, so exactly one of the pair is
        // checked at a time.
        yield return new UiCommand
        {
            Id = "view.sort.ascending", Label = () => Loc.L("升序"),
            Execute = () => B.SortAscending = true,
            IsChecked = () => B.SortAscending,
        };
        yield return new UiCommand
        {
            Id = "view.sort.descending", Label = () => Loc.L("降序"),
            Execute = () => B.SortAscending = false,
            IsChecked = () => !B.SortAscending,
        };
    }
}
