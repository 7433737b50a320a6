/*
 * Registers slideshow, set-as-wallpaper, print and share commands in the file and image menus, the
 * viewer toolbar and the viewer context menu, plus a settings section for the slideshow interval.
 * The target of each command is recomputed on every CanExecute and Execute call. When the viewer
 * is open it comes from the viewer's current item; otherwise it comes from the browser selection.
 * Wallpaper, print and share run as async void handlers. Each sets a static busy flag that
 * disables its command until the work ends. The flag is cleared in finally, and
 * CommandManager.InvalidateRequerySuggested makes WPF re-query CanExecute. When a slideshow ends,
 * the window reports the last path shown, and the viewer or browser moves to that item.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Cyvobex.App.Browser;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;
using Cyvobex.App.Views.Present;
using Cyvobex.Core.Imaging;
using Cyvobex.Core.Localization;
using Cyvobex.Core.Settings;

namespace Cyvobex.App.Features;

/// <summary>
/// 放映与呈现菜单（文件 / 图像）：幻灯片放映（F11）、设为桌面壁纸、打印图片、
/// "分享…"（Windows 共享面板）；设置窗口里能调幻灯片的秒数。
/// </summary>
public sealed class PresentFeature : IAppFeature
{
    /// <summary>
    /// Both shortcuts read AppHost on every access and are not cached.
    /// </summary>
    private static BrowserState B => AppHost.Browser;
    private static Viewer.ViewerState V => AppHost.Viewer;

    /// <summary>壁纸 / 打印走同一套"有单张图可用"的判定。</summary>
    private static BrowserItem? SingleImageTarget
    {
        get
        {
            // An open viewer decides the target on its own and the browser selection is ignored.
            // While ActiveMode is set the result is null, which disables wallpaper and print.
            if (V.IsOpen)
            {
                return V.ActiveMode is null && V.Current is { IsImage: true } c ? c : null;
            }

            // Only a selection of exactly one image qualifies. Two selected images, or one
            // selected folder, give null.
            var sel = B.SelectedItems;
            return sel.Count == 1 && sel[0].IsImage ? sel[0] : null;
        }
    }

    /// <summary>分享的对象：图库里能选中几项给几项（文件夹忽略），看图器里只分享在看的这张。</summary>
    private static IReadOnlyList<string> ShareTargets
    {
        get
        {
            if (V.IsOpen)
            {
                // There is no IsImage check here, so whatever item the viewer shows can be shared.
                return V.ActiveMode is null && V.Current is { } c ? new[] { c.Path } : Array.Empty<string>();
            }

            // Selected items that are not IsViewable are dropped. Three selected items, one of
            // them not viewable, give two paths.
            return B.SelectedItems.Where(i => i.IsViewable).Select(i => i.Path).ToList();
        }
    }

    /// <summary>
    /// The same command instances are placed in the menus, the toolbar and the context menu, so
    /// every entry shares one enabled state.
    /// </summary>
    public void Register()
    {
        var commands = AppHost.Commands;
        var slideshow = new UiCommand
        {
            Id = "present.slideshow",
            Label = () => Loc.L("幻灯片放映(_L)"),
            Keys = new[] { new KeyChord(Key.F11), new KeyChord(Key.F, ModifierKeys.Control | ModifierKeys.Shift) },
            Scope = KeyScope.Window,
            Execute = StartSlideshow,
            CanExecute = () => CanStartSlideshow,
        };
        // 不挂键：看图器右键菜单里的入口。
        var slideshowFromHere = new UiCommand
        {
            Id = "present.slideshowFromHere",
            Label = () => Loc.L("从这张开始幻灯片放映"),
            Execute = StartSlideshow,
            CanExecute = () => CanStartSlideshow,
        };
        var wallpaper = new UiCommand
        {
            Id = "present.wallpaper",
            Label = () => Loc.L("设为桌面壁纸(_D)"),
            Execute = () =>
            {
                if (SingleImageTarget is { } i)
                {
                    SetWallpaper(i);
                }
            },
            CanExecute = () => !wallpaperBusy && SingleImageTarget is not null,
        };
        var print = new UiCommand
        {
            Id = "present.print",
            Label = () => Loc.L("打印(_P)…"),
            Keys = new[] { new KeyChord(Key.P, ModifierKeys.Control) },
            Scope = KeyScope.Window,
            Execute = () =>
            {
                if (SingleImageTarget is { } i)
                {
                    Print(i);
                }
            },
            CanExecute = () => !printBusy && SingleImageTarget is not null,
        };
        var share = new UiCommand
        {
            Id = "present.share",
            Label = () => Loc.L("分享(_H)…"),
            Icon = "\uE72D",
            ToolTip = () => Loc.L("分享"),
            Execute = () => Share(ShareTargets),
            CanExecute = () => !shareBusy && ShareTargets.Count > 0,
        };

        commands.AddMenu("file", 400, 10, slideshow);
        commands.AddMenu("file", 400, 20, wallpaper);
        commands.AddMenu("file", 400, 30, print);
        commands.AddMenu("image", 800, 10, share);
        commands.AddViewerToolbar(910, share);

        // Each context factory ignores its argument and returns the shared command.
        commands.AddContext(ContextTarget.Viewer, 450, 10, _ => slideshowFromHere);
        commands.AddContext(ContextTarget.Viewer, 450, 20, _ => wallpaper);
        commands.AddContext(ContextTarget.Viewer, 450, 30, _ => print);
        commands.AddContext(ContextTarget.Viewer, 450, 40, _ => share);

        AppHost.Extensions.AddSettingsSection(400, () => Loc.L("幻灯片放映"), CreateSettingsSection);
    }

    /// <summary>
    /// Requires that no slideshow is running, that no viewer mode is active, and that the gallery
    /// holds at least one image.
    /// </summary>
    private static bool CanStartSlideshow
        => !SlideshowWindow.IsRunning
           && V.ActiveMode is null
           && B.ImageItems.Count > 0;

    // ---------------- 幻灯片放映 ----------------

    /// <summary>放映范围：浏览时选中两张及以上图只放选中的；否则放整张图库。</summary>
    private static void StartSlideshow()
    {
        // Execute checks the conditions again, so a stale enabled state cannot start a second
        // slideshow.
        if (!CanStartSlideshow)
        {
            return;
        }

        var gallery = B.ImageItems;
        var picked = B.SelectedItems.Where(i => i.IsImage).ToList();
        // The selection is used only while browsing. With the viewer open, the whole gallery
        // plays. Example: a gallery of 5 images with 2 selected in the browser gives a playlist of
        // 2.
        var useSelection = !V.IsOpen && picked.Count >= 2;
        var playlist = useSelection ? picked : gallery.ToList();
        // The start item is the viewer's current item first, then the browser's focused item, then
        // the first selected image.
        var start = V.Current ?? B.FocusedItem ?? picked.FirstOrDefault();
        if (V.Current is { IsVideo: true } video)
        {
            // 正在看的是视频：从图库里它后面的第一张图起放；找不到就从头。
            var pool = B.ViewableItems.ToList();
            // The video is found by reference among the viewable items. If no image follows it,
            // start becomes null, which maps to index 0.
            var at = pool.FindIndex(i => i == video);
            start = at < 0 ? null : pool.Skip(at + 1).FirstOrDefault(i => i.IsImage);
        }

        // Paths are compared case-insensitively. A start item missing from the playlist, such as a
        // focused item outside the selection, gives FindIndex -1, which is clamped to 0.
        var startIndex = start is null
            ? 0
            : Math.Max(0, playlist.FindIndex(i => string.Equals(i.Path, start.Path, StringComparison.OrdinalIgnoreCase)));
        // The interval is loaded from settings each time a slideshow starts.
        var interval = SettingsService.Load().SlideshowIntervalSeconds;
        SlideshowWindow.Start(playlist.Select(i => i.Path).ToList(), startIndex, interval, AppHost.MainWindow,
            OnSlideshowFinished);
    }

    /// <summary>放映结束时落到最后放到的那张图上：看图器里打开它，图库里选中它。</summary>
    private static void OnSlideshowFinished(string lastPath)
    {
        // If the last path no longer resolves to a browser item, nothing happens.
        if (B.FindItem(lastPath) is not { } item)
        {
            return;
        }

        if (V.IsOpen)
        {
            // An active viewer mode is left undisturbed.
            if (V.ActiveMode is not null)
            {
                return;
            }

            V.Open(item);
        }
        else
        {
            B.SelectPaths(new[] { lastPath }, lastPath, true);
        }
    }

    // ---------------- 设置：放映间隔 ----------------

    private static FrameworkElement CreateSettingsSection()
    {
        // This settings object is loaded once and captured by the slider handler. Every slider
        // change is written through it.
        var settings = SettingsService.Load();
        var panel = new StackPanel();

        var label = new TextBlock { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 12, 0), MinWidth = 120 };
        // The slider snaps to whole seconds from 1 to 60.
        var slider = new Slider
        {
            Minimum = 1,
            Maximum = 60,
            SmallChange = 1,
            LargeChange = 5,
            IsSnapToTickEnabled = true,
            TickFrequency = 1,
            Value = settings.SlideshowIntervalSeconds,
            Width = 240,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
        AutomationProperties.SetAutomationId(slider, "Settings.SlideshowInterval");
        AutomationProperties.SetName(slider, Loc.L("放映间隔"));
        void Caption() => label.Text = Loc.Lf("每张停留 {0} 秒", (int)slider.Value);
        Caption();
        slider.ValueChanged += (_, e) =>
        {
            Caption();
            // Rounding makes any fractional value from the slider store as whole seconds.
            settings.SetSlideshowIntervalSeconds((int)Math.Round(e.NewValue));
        };
        // The caption update is queued on the panel's dispatcher, so it runs on the thread that
        // owns the label.
        void OnLanguage() => panel.Dispatcher.BeginInvoke(Caption);
        Loc.Changed += OnLanguage;
        // The handler unsubscribes when the panel unloads, so the static Loc.Changed event stops
        // referring to the panel.
        panel.Unloaded += (_, _) => Loc.Changed -= OnLanguage;

        var row = new DockPanel();
        row.Children.Add(label);
        row.Children.Add(slider);
        panel.Children.Add(row);
        var hint = new TextBlock
        {
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 4, 0, 0),
            Text = Loc.L("“文件 › 幻灯片放映”（F11 或 Ctrl+Shift+F）：空格暂停 / 继续，← / → 切换，Esc 或点击退出。浏览时选中两张及以上只放选中的。"),
        };
        // A resource reference keeps the hint's colour in step with changes to the system's
        // gray-text brush.
        hint.SetResourceReference(TextBlock.ForegroundProperty, System.Windows.SystemColors.GrayTextBrushKey);
        panel.Children.Add(hint);
        return panel;
    }

    // ---------------- 设为桌面壁纸 ----------------

    private static bool wallpaperBusy;

    /// <summary>
    /// 先在后台读图片头确认这张图能解码，再在单独的 STA 线程上把它设为所有显示器的壁纸。
    /// </summary>
    private static async void SetWallpaper(BrowserItem item)
    {
        // The flag is set before the first await, so the command is disabled for the whole
        // operation.
        wallpaperBusy = true;
        try
        {
            var path = item.Path;
            // The header is read on the thread pool. A null Header means the image cannot be read,
            // and Error may also be null, in which case a generic message is shown.
            var header = await Task.Run(() => WicImageDecoder.ReadHeader(path));
            if (header.Header is null)
            {
                var reason = header.Error?.Describe() ?? Loc.L("无法读取这张图片");
                AppLog.Warn("wallpaper", $"unreadable {path}: {reason}");
                Dialogs.Warn(reason, Loc.L("无法设为桌面壁纸"));
                return;
            }

            AppLog.Write("wallpaper", $"set {path}");
            // A null result means success. A non-null string is the error text shown to the user.
            var error = await RunSta(() => DesktopWallpaper.SetForAllMonitors(path));
            if (error is not null)
            {
                AppLog.Warn("wallpaper", $"failed: {error}");
                Dialogs.Warn(error, Loc.L("无法设为桌面壁纸"));
                return;
            }

            B.Flash(Loc.Lf("已设为桌面壁纸：{0}（Windows 另存了一份，之后移走或删除这张图，壁纸不受影响）", item.Name), seconds: 8);
        }
        finally
        {
            // This runs on every exit, including the two early returns.
            wallpaperBusy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>在一条后台 STA 线程上执行 <paramref name="work"/>，结果经任务带回。</summary>
    private static Task<T> RunSta<T>(Func<T> work)
    {
        // RunContinuationsAsynchronously stops the awaiting code from running inline on the worker
        // thread when the result is set.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                tcs.SetResult(work());
            }
            catch (Exception ex)
            {
                // An exception from the work is stored in the task, so the await rethrows it in
                // the caller.
                tcs.SetException(ex);
            }
        })
        {
            // As a background thread it does not keep the process alive after the app exits.
            IsBackground = true,
            Name = "Cyvobex wallpaper",
        };
        // The apartment state has to be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }

    // ---------------- 打印 ----------------

    private static bool printBusy;

    private static async void Print(BrowserItem item)
    {
        printBusy = true;
        try
        {
            // A null result means the print went through. A string describes the problem.
            var trouble = await ImagePrinter.PrintAsync(item.Path, AppHost.MainWindow);
            if (trouble is not null)
            {
                Dialogs.Warn(trouble, Loc.Lf("无法打印“{0}”", item.Name));
            }
        }
        catch (Exception ex)
        {
            // Any exception is logged and shown to the user and does not escape the async void
            // method.
            AppLog.Error("print", $"print failed: {ex}");
            Dialogs.Warn(ex.Message, Loc.Lf("无法打印“{0}”", item.Name));
        }
        finally
        {
            printBusy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    // ---------------- 分享 ----------------

    private static bool shareBusy;

    private static async void Share(IReadOnlyList<string> paths)
    {
        // With no paths or no main window the method returns without setting the busy flag.
        if (paths.Count == 0 || AppHost.MainWindow is not { } owner)
        {
            return;
        }

        shareBusy = true;
        try
        {
            // A non-null result means the share panel could not be opened.
            var trouble = await ShareSheet.ShowAsync(owner, paths);
            if (trouble is not null)
            {
                Dialogs.Warn(trouble, Loc.L("无法打开分享面板"));
            }
        }
        finally
        {
            shareBusy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
