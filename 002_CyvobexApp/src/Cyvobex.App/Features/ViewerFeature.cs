/*
 * Builds the viewer's commands for opening, closing, stepping, jumping to the ends, zooming,
 * fitting, actual size and display rotation. It registers each one with the command host, which
 * puts the same command object into the Image menu, the viewer toolbar, the viewer context menu
 * and the viewer-scoped key bindings. Every lambda reads viewer state through V when it runs.
 * Image actions use HasImage for enabling and NotVideo for visibility.
 */
using System.Linq;
using System.Windows.Input;
using Cyvobex.App.Browser;
using Cyvobex.App.Shell;
using Cyvobex.App.Viewer;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Features;

/// <summary>
/// 这一版的高频功能：翻页 / 缩放 / 适应窗口 / 原始大小 / 显示级旋转。
/// 快捷键、菜单和工具栏用的是同一条命令。
/// </summary>
public sealed class ViewerFeature : IAppFeature
{
    /// <summary>
    /// This is evaluated on every access rather than cached, so each command lambda sees
    /// AppHost.Viewer as it is when the lambda runs, not as it was when Register ran.
    /// </summary>
    private static ViewerState V => AppHost.Viewer;

    /// <summary>图像类动作只在看图（哪怕是错误态）时可用，播放视频时都不该动图片。</summary>
    private static bool HasImage => V.ImageView?.Source != null;

    /// <summary>
    /// This is true when nothing is current or the current item is not a video. A null Current
    /// counts as not a video, so the image commands stay visible in that case.
    /// </summary>
    internal static bool NotVideo() => V.Current is not { IsVideo: true };

    public void Register()
    {
        var cmd = AppHost.Commands;

        var open = new UiCommand
        {
            Id = "viewer.open",
            Label = () => Loc.L("查看(_V)"),
            Execute = () =>
            {
                // Execute checks the focused item again instead of relying on CanExecute. If focus
                // has moved to nothing or to a non-viewable item between the enable check and the
                // call, nothing happens.
                var item = AppHost.Browser.FocusedItem;
                if (item is not null && item.IsViewable)
                    V.Open(item);
            },
            CanExecute = () => !V.IsOpen && AppHost.Browser.FocusedItem is { IsViewable: true },
        };

        // CanExecute requires an open viewer, and both keys are bound only in the viewer scope, so
        // they do nothing while browsing.
        var close = new UiCommand
        {
            Id = "viewer.close",
            Label = () => Loc.L("返回浏览(_B)"),
            // Esc 或回车 = 返回浏览（和浏览里回车=打开是对称的）。
            Keys = [new KeyChord(Key.Escape), new KeyChord(Key.Enter)],
            Scope = KeyScope.Viewer,
            Execute = V.Close,
            CanExecute = () => V.IsOpen,
        };

        // The Step and CanStep arguments share a sign, -1 here and +1 in next. With Shift, Space
        // moves back; plain Space moves forward.
        var previous = new UiCommand
        {
            Id = "viewer.previous",
            Label = () => Loc.L("上一张(_P)"),
            Icon = "\uE76B",
            Keys = [new KeyChord(Key.Left), new KeyChord(Key.PageUp), new KeyChord(Key.Space, ModifierKeys.Shift)],
            Scope = KeyScope.Viewer,
            Execute = () => V.Step(-1),
            CanExecute = () => V.CanStep(-1),
        };

        var next = new UiCommand
        {
            Id = "viewer.next",
            Label = () => Loc.L("下一张(_N)"),
            Icon = "\uE76C",
            Keys = [new KeyChord(Key.Right), new KeyChord(Key.PageDown), new KeyChord(Key.Space)],
            Scope = KeyScope.Viewer,
            Execute = () => V.Step(1),
            CanExecute = () => V.CanStep(1),
        };

        // 第一张 / 最后一张。
        // 图片编辑进行中不该被翻走，那时这条整个不可用。
        var first = new UiCommand
        {
            Id = "viewer.first",
            Label = () => Loc.L("第一张"),
            Keys = [new KeyChord(Key.Home)],
            Scope = KeyScope.Viewer,
            Execute = V.First,
            CanExecute = () => V.IsOpen && V.ActiveMode is null,
        };
        var last = new UiCommand
        {
            Id = "viewer.last",
            Label = () => Loc.L("最后一张"),
            Keys = [new KeyChord(Key.End)],
            Scope = KeyScope.Viewer,
            Execute = V.Last,
            CanExecute = () => V.IsOpen && V.ActiveMode is null,
        };

        // 放大/缩小：上/下方向键、OemPlus/OemMinus（连带小键盘的 Add/Subtract），放大另有 Shift+OemPlus。
        var zoomIn = new UiCommand
        {
            Id = "viewer.zoomIn",
            Label = () => Loc.L("放大"),
            Icon = "\uE8A3",
            Keys = [new KeyChord(Key.Up), new KeyChord(Key.OemPlus),
                    new KeyChord(Key.Add), new KeyChord(Key.OemPlus, ModifierKeys.Shift)],
            Scope = KeyScope.Viewer,
            Execute = () => V.ImageView?.ZoomBy(1.25),
            CanExecute = () => HasImage,
            IsVisible = NotVideo,
        };
        // 0.8 is the reciprocal of zoomIn's 1.25 (1.25 × 0.8 = 1), so one step in and one step out
        // pass matching factors to ZoomBy.
        var zoomOut = new UiCommand
        {
            Id = "viewer.zoomOut",
            Label = () => Loc.L("缩小"),
            Icon = "\uE71F",
            Keys = [new KeyChord(Key.Down), new KeyChord(Key.OemMinus),
                    new KeyChord(Key.Subtract)],
            Scope = KeyScope.Viewer,
            Execute = () => V.ImageView?.ZoomBy(0.8),
            CanExecute = () => HasImage,
            IsVisible = NotVideo,
        };
        // Fit and actual size are bound to both the top-row and the numeric-pad digits 0 and 1.
        var fit = new UiCommand
        {
            Id = "viewer.fit",
            Label = () => Loc.L("适应窗口"),
            Keys = [new KeyChord(Key.D0), new KeyChord(Key.NumPad0)],
            Scope = KeyScope.Viewer,
            Execute = () => V.ImageView?.FitToWindow(),
            CanExecute = () => HasImage,
            IsVisible = NotVideo,
        };
        var actual = new UiCommand
        {
            Id = "viewer.actualSize",
            Label = () => Loc.L("原始大小"),
            Keys = [new KeyChord(Key.D1), new KeyChord(Key.NumPad1)],
            Scope = KeyScope.Viewer,
            Execute = () => V.ImageView?.ActualSize(),
            CanExecute = () => HasImage,
            IsVisible = NotVideo,
        };
        // Rotation has no key chord or scope, so it is reached only through the menu, the toolbar
        // and the viewer context menu. Both rotations are disabled while an ActiveMode is set.
        var rotateLeft = new UiCommand
        {
            Id = "viewer.rotateLeft",
            Label = () => Loc.L("向左旋转"),
            Icon = "\uE80C",
            ToolTip = () => Loc.L("向左旋转（只改显示，不保存）"),
            Execute = () => V.ImageView?.Rotate(-1),
            CanExecute = () => HasImage && V.ActiveMode is null,
            IsVisible = NotVideo,
        };
        var rotateRight = new UiCommand
        {
            Id = "viewer.rotateRight",
            Label = () => Loc.L("向右旋转"),
            Icon = "\uE80D",
            ToolTip = () => Loc.L("向右旋转（只改显示，不保存）"),
            Execute = () => V.ImageView?.Rotate(1),
            CanExecute = () => HasImage && V.ActiveMode is null,
            IsVisible = NotVideo,
        };

        // Backspace 不做「上一张」；查看时只把它吸掉不做任何事，免得它落到别处（比如搜索框里删字）。
        cmd.AddKeys(new UiCommand
        {
            Id = "viewer.swallowBackspace",
            Label = () => "",
            Keys = [new KeyChord(Key.Back)],
            Scope = KeyScope.Viewer,
            Execute = () => { },
        });

        // 命令统一挂进「图片」菜单。
        cmd.AddMenu("image", 100, 10, open);
        // The first number groups related commands: 100 for open and close, 200 for navigation,
        // 300 for zoom and fit, and 400 for rotation. The second number orders the commands within
        // each group.
        cmd.AddMenu("image", 100, 20, close);
        cmd.AddMenu("image", 200, 10, previous);
        cmd.AddMenu("image", 200, 20, next);
        cmd.AddMenu("image", 200, 30, first);
        cmd.AddMenu("image", 200, 40, last);
        cmd.AddMenu("image", 300, 10, zoomIn);
        cmd.AddMenu("image", 300, 20, zoomOut);
        cmd.AddMenu("image", 300, 30, fit);
        cmd.AddMenu("image", 300, 40, actual);
        cmd.AddMenu("image", 400, 10, rotateLeft);
        cmd.AddMenu("image", 400, 20, rotateRight);

        // 查看器工具栏上的图像动作。
        cmd.AddViewerToolbar(110, previous);
        // By these values the toolbar runs zoom out, fit, actual size, zoom in, while in the menu
        // zoom in comes first.
        cmd.AddViewerToolbar(120, next);
        cmd.AddViewerToolbar(210, zoomOut);
        cmd.AddViewerToolbar(220, fit);
        cmd.AddViewerToolbar(230, actual);
        cmd.AddViewerToolbar(240, zoomIn);
        cmd.AddViewerToolbar(310, rotateLeft);
        cmd.AddViewerToolbar(320, rotateRight);

        // 查看器里右键直接给出旋转。
        cmd.AddContext(ContextTarget.Viewer, 300, 10, _ => rotateLeft);
        // The factories ignore their argument and return the same command objects registered
        // above, so enabling and visibility match the menu and the toolbar.
        cmd.AddContext(ContextTarget.Viewer, 300, 20, _ => rotateRight);
        // 右键菜单末尾：返回浏览。
        cmd.AddContext(ContextTarget.Viewer, 900, 90, _ => close);
    }
}
