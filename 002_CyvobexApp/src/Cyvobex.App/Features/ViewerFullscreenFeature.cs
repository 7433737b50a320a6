/*
 * Registers the viewer's fullscreen commands: a toggle on F, explicit immersive and standard
 * entries, and an exit bound to Escape. These are placed on the viewer toolbar, the View menu and
 * the viewer context menu. Entering needs CanEnter: the viewer open, no active mode, and not a
 * video. Exit and the toggle stay usable whenever fullscreen is already active. Closing the viewer
 * forces an exit, and every ViewerFullscreen.Changed asks WPF to re-query command states.
 */
using System.Windows.Input;
using Cyvobex.App.Viewer;
using Cyvobex.App.Shell;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Features;

/// <summary>全屏命令 + 工具栏 + 菜单 + 绑定。</summary>
public sealed class ViewerFullscreenFeature : IAppFeature
{
    public int Order => -5;

    private static ViewerState V => AppHost.Viewer;
    private static bool CanEnter() => V.IsOpen && V.ActiveMode == null && ViewerFeature.NotVideo();

    public void Register()
    {
        var cmds = AppHost.Commands;
        var exit = new UiCommand
        {
            Id = "viewer.exitFullscreen", Label = () => Loc.L("退出全屏"),
            Keys = [new KeyChord(Key.Escape)],
            Scope = KeyScope.Viewer,
            Execute = ViewerFullscreen.Exit,
            CanExecute = () => ViewerFullscreen.IsActive,
        };
        var immersive = new UiCommand
        {
            Id = "viewer.fullscreenImmersive", Label = () => Loc.L("沉浸全屏"),
            Execute = () => ViewerFullscreen.Enter(ViewerFullscreenMode.Immersive),
            CanExecute = CanEnter,
            IsChecked = () => ViewerFullscreen.IsActive && ViewerFullscreen.Mode == ViewerFullscreenMode.Immersive,
        };
        var standard = new UiCommand
        {
            Id = "viewer.fullscreenStandard", Label = () => Loc.L("普通全屏"),
            Execute = () => ViewerFullscreen.Enter(ViewerFullscreenMode.Standard),
            CanExecute = CanEnter,
            IsChecked = () => ViewerFullscreen.IsActive && ViewerFullscreen.Mode == ViewerFullscreenMode.Standard,
        };
        var toggle = new UiCommand
        {
            Id = "viewer.fullscreen",
            Label = () => ViewerFullscreen.IsActive ? Loc.L("退出全屏") : Loc.L("全屏"),
            ToolTip = () => ViewerFullscreen.IsActive ? Loc.L("退出全屏（F / Esc）") : Loc.L("全屏（F）"),
            Icon = "\uE740",
            Keys = [new KeyChord(Key.F)],
            Scope = KeyScope.Viewer,
            Execute = ViewerFullscreen.Toggle, CanExecute = () => ViewerFullscreen.IsActive || CanEnter(),
            IsVisible = () => ViewerFullscreen.IsActive || ViewerFeature.NotVideo(),
        };
        var submenu = new UiCommand
        {
            Id = "viewer.fullscreenMenu", Label = () => Loc.L("全屏"),
            Children = () => new[] { immersive, standard, null, exit }
        };

        // Registers exit for its key binding on its own, apart from its menu placement.
        cmds.AddKeys(exit);
        cmds.AddViewerToolbar(920, toggle);
        cmds.AddMenu("view", 700, 10, immersive);
        cmds.AddMenu("view", 700, 20, standard);
        cmds.AddMenu("view", 700, 30, exit);
        cmds.AddContext(ContextTarget.Viewer, 460, 10, _ => submenu);

        // Leaves fullscreen whenever the viewer closes, so it never stays active with no viewer
        // open.
        V.Closed += _ => ViewerFullscreen.Exit();
        // Makes WPF re-evaluate CanExecute for bound commands after each fullscreen change.
        ViewerFullscreen.Changed += System.Windows.Input.CommandManager.InvalidateRequerySuggested;
    }
}
