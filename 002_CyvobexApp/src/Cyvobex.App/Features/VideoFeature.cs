/*
 * Adds video support to the viewer that photos also use. It registers a video content provider and
 * a trim mode, builds the video commands, and places them in the "image" and "file" menus and in
 * the viewer and item context menus. It then starts the encoder probe and cancels any running
 * video processes when the application exits. The player commands reach the player through
 * ActiveVideo, which is null unless the current entry is a video shown by a VideoPlayerView with a
 * path, so their Execute calls do nothing otherwise. Compression goes through OpenCompressWindow,
 * for the current file or for browser batch targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyvobex.App.Browser;
using Cyvobex.App.Shell;
using Cyvobex.App.Viewer.Video;
using Cyvobex.App.Views.Video;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Features;

/// <summary>视频相关命令：与看图共用同一个查看器，按当前条目是不是视频呈现。</summary>
public sealed class VideoFeature : IAppFeature
{
    /// <summary>
    /// A plain cast of whatever the viewer currently shows, so it is null while an image or any
    /// other view is displayed.
    /// </summary>
    private static VideoPlayerView? View => AppHost.Viewer.ContentView as VideoPlayerView;

    /// <summary>当前正在播放的才是视频（上一张还是照片时不算）。</summary>
    private static VideoPlayerView? ActiveVideo =>
        AppHost.Viewer.Current is { IsVideo: true } && View is { CurrentPath: not null } v ? v : null;

    /// <summary>
    /// Builds each command once and shares the same instance between the menu and context entries.
    /// </summary>
    public void Register()
    {
        // The provider lets the viewer show video entries, and the trim mode is registered
        // alongside it.
        AppHost.Viewer.RegisterContentProvider(new VideoContentProvider());
        AppHost.Viewer.RegisterMode(new VideoTrimMode());

        var cmd = AppHost.Commands;

        // Needs loaded media and no active viewer mode, so a running mode such as trimming
        // disables play/pause.
        var playPause = new UiCommand
        {
            Id = "video.playPause",
            Label = () => Loc.L("播放 / 暂停"),
            ToolTip = () => Loc.L("播放 / 暂停（空格）"),
            Execute = () => ActiveVideo?.TogglePlayPause(),
            CanExecute = () => ActiveVideo is { IsMediaLoaded: true } && AppHost.Viewer.ActiveMode is null,
        };

        // Children are rebuilt from VideoPlayerView.Rates each time they are requested, and each
        // child id ends in the rate's label. The check mark compares rates with a 0.001 tolerance
        // because they are doubles, so a stored 1.2500001 still counts as 1.25.
        var speed = new UiCommand
        {
            Id = "video.speed",
            Label = () => Loc.L("播放速度"),
            CanExecute = () => ActiveVideo is { IsMediaLoaded: true },
            Children = () => VideoPlayerView.Rates.Select(r => new UiCommand
            {
                Id = "video.speed." + VideoPlayerView.RateLabel(r),
                Label = () => VideoPlayerView.RateLabel(r),
                IsChecked = () => ActiveVideo is { } v && Math.Abs(v.Rate - r) < 0.001,
                Execute = () => ActiveVideo?.SetRate(r),
            }),
        };

        // Unlike play/pause, this also checks IsTrimming on the player itself.
        var fullScreen = new UiCommand
        {
            Id = "video.fullScreen",
            Label = () => Loc.L("全屏播放"),
            ToolTip = () => Loc.L("全屏（F，或双击画面）"),
            Execute = () => ActiveVideo?.ToggleFullScreen(),
            CanExecute = () => ActiveVideo is { IsMediaLoaded: true, IsTrimming: false }
            && AppHost.Viewer.ActiveMode is null,
        };

        // Passes -1 and the command on the next line passes +1 to Rotate, and both need CanEdit.
        var rotateLeft = new UiCommand
        {
            Id = "video.rotateLeft",
            Label = () => Loc.L("向左旋转视频"),
            Execute = () => ActiveVideo?.Rotate(-1),
            CanExecute = () => ActiveVideo is { CanEdit: true } && AppHost.Viewer.ActiveMode is null,
        };
        var rotateRight = new UiCommand
        {
            Id = "video.rotateRight",
            Label = () => Loc.L("向右旋转视频"),
            Execute = () => ActiveVideo?.Rotate(1),
            CanExecute = () => ActiveVideo is { CanEdit: true } && AppHost.Viewer.ActiveMode is null,
        };
        // Enabled only while QuarterTurns is nonzero, so there is something rotated to save.
        var saveRotated = new UiCommand
        {
            Id = "video.saveRotated",
            Label = () => Loc.L("另存旋转后的视频"),
            Execute = () => ActiveVideo?.SaveRotated(),
            CanExecute = () => ActiveVideo is { CanEdit: true, QuarterTurns: not 0 }
            && AppHost.Viewer.ActiveMode is null,
        };

        var trim = new UiCommand
        {
            Id = "video.trim",
            Label = () => Loc.L("修剪视频…"),
            Execute = () => ActiveVideo?.BeginTrimFromUi(),
            CanExecute = () => ActiveVideo is { CanEdit: true } && AppHost.Viewer.ActiveMode is null,
        };

        var capture = new UiCommand
        {
            Id = "video.captureFrame",
            Label = () => Loc.L("截取当前画面"),
            Execute = () => ActiveVideo?.CaptureFrameAsync(),
            CanExecute = () => ActiveVideo is { IsMediaLoaded: true, IsTrimming: false }
            && AppHost.Viewer.ActiveMode is null,
        };

        // 压缩：看着某个视频时压它（源码即当前文件）；选中的视频走批量，一次压多个。
        var compressCurrent = new UiCommand
        {
            Id = "video.compressCurrent",
            Label = () => Loc.L("压缩视频…"),
            Execute = () =>
            {
                // Checks the viewer's current entry rather than ActiveVideo, so only the file path
                // is needed and the media does not have to be loaded.
                if (AppHost.Viewer.Current is { IsVideo: true } c)
                    OpenCompressWindow([c.Path]);
            },
            CanExecute = () => AppHost.Viewer.Current is { IsVideo: true } && AppHost.Viewer.ActiveMode is null,
        };
        var compressBatch = new UiCommand
        {
            Id = "video.compressBatch",
            Label = () => Loc.L("批量压缩视频…"),
            Execute = () =>
            {
                // BatchTargets is also called by CanExecute, so the browser items are filtered
                // again on every check.
                var targets = BatchTargets();
                if (targets.Count > 0) OpenCompressWindow(targets);
            },
            CanExecute = () => BatchTargets().Count > 0,
        };

        // Playback commands share 700 and the editing and export commands share 710.
        cmd.AddMenu("image", 700, 10, playPause);
        cmd.AddMenu("image", 700, 20, speed);
        cmd.AddMenu("image", 700, 30, fullScreen);
        cmd.AddMenu("image", 710, 10, rotateLeft);
        cmd.AddMenu("image", 710, 20, rotateRight);
        cmd.AddMenu("image", 710, 30, saveRotated);
        cmd.AddMenu("image", 710, 40, trim);
        cmd.AddMenu("image", 710, 50, capture);
        cmd.AddMenu("image", 710, 60, compressCurrent);

        // 查看器右键也给视频一份（旋转/修剪/截取/压缩）。
        cmd.AddContext(ContextTarget.Viewer, 450, 10,
            ctx => ctx.First is { IsVideo: true } ? rotateLeft : null);
        // Each context selector returns null when the first item isn't a video, so images get none
        // of these entries.
        cmd.AddContext(ContextTarget.Viewer, 450, 20,
            ctx => ctx.First is { IsVideo: true } ? rotateRight : null);
        cmd.AddContext(ContextTarget.Viewer, 450, 30,
            ctx => ctx.First is { IsVideo: true } ? trim : null);
        cmd.AddContext(ContextTarget.Viewer, 450, 40,
            ctx => ctx.First is { IsVideo: true } ? capture : null);
        cmd.AddContext(ContextTarget.Viewer, 450, 50,
            ctx => ctx.First is { IsVideo: true } ? compressCurrent : null);

        // 文件菜单说的是*文件操作*——压缩是文件操作，不是图片编辑。
        // 挂在「图片编辑 ▸」底下的话，图库里选中视频右键会完全找不到它（那里压根不是看视频）。
        cmd.AddMenu("file", 300, 50, compressBatch);
        // Builds a new command each time the menu opens and captures that ctx. Only the video
        // items' paths are passed on, so mixed selections still work, and no CanExecute is set.
        cmd.AddContext(ContextTarget.Items, 350, 10, ctx =>
            ctx.Items.Any(i => i.IsVideo)
                ? new UiCommand
                {
                    Id = "video.compressSelected",
                    Label = () => Loc.L("压缩视频…"),
                    Execute = () => OpenCompressWindow(ctx.Items.Where(i => i.IsVideo).Select(i => i.Path).ToList()),
                }
                : null);

        // 探测编码器要起一个 ffmpeg 进程——开机时做一次就够，不必等进第一个视频。
        VideoServices.StartEncoderProbe();
        // 关窗时收掉仍在跑的解码 / 导出 / 压缩进程。
        if (System.Windows.Application.Current is { } app)
            app.Exit += (_, _) => VideoServices.CancelAll();
    }

    /// <summary>视频文件集合的压缩入口（主窗口 / 图库批量压缩共用）。</summary>
    public static void OpenCompressWindow(IReadOnlyList<string> paths)
    {
        // An empty list opens nothing.
        if (paths.Count == 0) return;
        // The factory goes to ShowSingleton rather than building the window here.
        AppHost.Windows.ShowSingleton(() => new VideoCompressWindow(paths));
    }

    /// <summary>选中的条目里的视频；没选就算全部。</summary>
    private static List<string> BatchTargets()
    {
        // With three items selected of which one is a video, this gives one path. With nothing
        // selected in a folder of ten items of which four are videos, it gives four.
        var browser = AppHost.Browser;
        var items = browser.SelectedItems.Count > 0 ? browser.SelectedItems : browser.Items;
        return items.Where(i => i.IsVideo).Select(i => i.Path).ToList();
    }
}
