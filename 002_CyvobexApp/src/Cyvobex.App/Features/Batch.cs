/*
 * Adds batch commands to the file menu, the command bar and the right-click menus, plus a settings
 * toggle, and opens one shared BatchWindow over image paths. Menu commands take the selected
 * images or, with no selection, every image shown. Context commands take the right-clicked images
 * and jump to a start section. Outside requests go through EnqueueExternal, which buffers them in
 * static fields and restarts a 700 ms dispatcher timer on each arrival. When the timer fires,
 * FlushExternal coalesces the buffer and opens or feeds the window once per resulting request; a
 * busy window that refuses paths makes a note appear.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Cyvobex.App.Browser;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;
using Cyvobex.App.Views.Batch;
using Cyvobex.Core.Integration;
using Cyvobex.Core.Localization;
using Cyvobex.Core.Scanning;
using Cyvobex.Core.Settings;

namespace Cyvobex.App.Features;

/// <summary>The batch-processing window plus its settings section and the shell context.</summary>
public sealed class BatchFeature : IAppFeature
{
    /// <summary>
    /// Created by the first outside request and reused afterwards. Each new request restarts it, so
    /// only the last request in a quick series triggers a flush.
    /// </summary>
    private static System.Windows.Threading.DispatcherTimer? externalTimer;
    /// <summary>
    /// Set once per batch, when the buffer is still empty. True means the batch began within the
    /// burst gap of the request before it, and it is passed to the window as the merge flag.
    /// </summary>
    private static bool mergePending;
    private static readonly System.TimeSpan ExternalDebounce = System.TimeSpan.FromMilliseconds(700);
    /// <summary>
    /// For example, a request at 0 s flushes at 0.7 s. Another at 2 s finds the buffer empty and
    /// comes 2 s after the last one, so mergePending becomes true.
    /// </summary>
    private static readonly System.TimeSpan ExternalBurstGap = System.TimeSpan.FromSeconds(3);
    private static readonly List<ExternalRequest> pendingExternal = new();
    /// <summary>
    /// MinValue makes the first gap huge, so the first request never merges.
    /// </summary>
    private static System.DateTime lastExternalReceived = System.DateTime.MinValue;

    /// <summary>Paths the batch window should act on: the canvas selection if any, else every image shown.</summary>
    internal static IReadOnlyList<string> TargetImages()
    {
        BrowserState browser = AppHost.Browser;
        // A selection with no images yields an empty list; it does not fall back to all shown
        // images.
        if (browser.SelectedItems.Count > 0)
        {
            return browser.SelectedItems.Where(static item => item.IsImage).Select(static item => item.Path).ToList();
        }

        return browser.ImageItems.Select(static item => item.Path).ToList();
    }

    private static bool HasTargets()
    {
        // Also keeps the commands disabled while the viewer is open.
        return !AppHost.Viewer.IsOpen && TargetImages().Count > 0;
    }

    internal static void Open(bool watermark)
    {
        IReadOnlyList<string> paths = TargetImages();
        if (paths.Count == 0)
        {
            return;
        }

        AppLog.Write("batch", $"open window: {paths.Count} images, watermark={watermark}");
        AppHost.Windows.ShowSingleton(() => new BatchWindow(paths, watermark, BatchStartSection.None));
    }

    private static List<string>? ContextImages(MenuContext ctx)
    {
        List<string> images = ctx.Items.Where(static item => item.IsImage).Select(static item => item.Path).ToList();
        return images.Count > 0 ? images : null;
    }

    /// <summary>
    /// Opens (or feeds) the batch window with these paths and jumps to a section. When an already
    /// open window refuses them because it is still busy, a note says so.
    /// </summary>
    private static void OpenAt(IReadOnlyList<string> paths, BatchStartSection start)
    {
        AppLog.Write("batch", $"open window from context menu: {paths.Count} images, start={start}");
        bool created = false;
        BatchWindow window = AppHost.Windows.ShowSingleton(() =>
        {
            created = true;
            return new BatchWindow(paths, false, start);
        });
        // The flag is set only inside the factory. A new window already received the paths, so
        // only an existing window is fed, and context requests never merge.
        if (!created && !window.ReceiveExternal(paths, start, merge: false))
        {
            Dialogs.Info(Loc.L("批处理窗口正在处理上一批图片，处理完后再试。"), owner: window);
        }
    }

    internal static void EnqueueExternal(ExternalRequest request)
    {
        if (request.Paths.Count == 0)
        {
            return;
        }

        System.DateTime now = System.DateTime.UtcNow;
        if (pendingExternal.Count == 0)
        {
            // Only the first request of a batch sets the flag; later ones in the same batch leave
            // it alone.
            mergePending = now - lastExternalReceived < ExternalBurstGap;
        }
        lastExternalReceived = now;
        pendingExternal.Add(request);
        if (externalTimer is null)
        {
            externalTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal)
            {
                Interval = ExternalDebounce,
            };
            externalTimer.Tick += static (_, _) =>
            {
                // Stopped first so that each batch flushes only once.
                externalTimer!.Stop();
                FlushExternal();
            };
        }

        // Stopping and then starting restarts the full interval, which makes this a debounce
        // rather than a periodic flush.
        externalTimer.Stop();
        externalTimer.Start();
    }

    private static void FlushExternal()
    {
        IReadOnlyList<ExternalRequest> requests = ExternalRequest.Coalesce(pendingExternal);
        // Emptying the buffer means the next request starts a new batch and works out mergePending
        // again.
        pendingExternal.Clear();
        foreach (ExternalRequest request in requests)
        {
            // Every request in one flush shares the same merge flag.
            OpenExternal(request, mergePending);
        }
    }

    private static void OpenExternal(ExternalRequest request, bool merge)
    {
        // Only the extension decides what counts as an image; file contents are not read.
        List<string> images = request.Paths
            .Where(static path => Cyvobex.Core.Scanning.MediaTypes.KindOf(System.IO.Path.GetExtension(path)) == Cyvobex.Core.Scanning.MediaKind.Image)
            .ToList();
        AppLog.Write("batch", $"external {request.Mode}: {request.Paths.Count} paths, {images.Count} images, merge={merge}");
        if (images.Count == 0)
        {
            Dialogs.Info(
                Loc.L("选中的文件里没有能批量处理的图片。"),
                owner: System.Windows.Application.Current.MainWindow);
            return;
        }

        // Resize and convert requests open at their section; any other mode opens with no section.
        BatchStartSection start = request.Mode switch
        {
            ExternalMode.Resize => BatchStartSection.Resize,
            ExternalMode.Convert => BatchStartSection.Format,
            _ => BatchStartSection.None,
        };
        bool created = false;
        BatchWindow window = AppHost.Windows.ShowSingleton(() =>
        {
            // Built fresh, so it already starts for this request: even with work queued, feeding it
            // as well would ask the same window to run two batches.
            created = true;
            return new BatchWindow(images, false, start);
        });
        if (!created && !window.ReceiveExternal(images, start, merge))
        {
            AppLog.Write("batch", "external: window busy, request ignored");
            Dialogs.Info(Loc.L("批处理窗口正在处理上一批图片，处理完后再试。"), owner: window);
        }
    }

    public void Register()
    {
        CommandRegistry commands = AppHost.Commands;
        UiCommand open = new()
        {
            Id = "batch.open",
            Label = () => Loc.L("批处理(_B)…"),
            Icon = "\uE8F1",
            ToolTip = () => Loc.L("批量处理：转格式、改尺寸、压缩、重命名、调整、加水印"),
            Execute = () => Open(false),
            CanExecute = HasTargets,
        };
        UiCommand watermark = new()
        {
            Id = "batch.watermark",
            Label = () => Loc.L("批量添加水印(_M)…"),
            Execute = () => Open(true),
            CanExecute = HasTargets,
        };
        commands.AddMenu("file", 300, 10, open);
        commands.AddMenu("file", 300, 20, watermark);
        commands.AddCommandBar(500, open);

        // Grid and viewer both: right-click the selection and transform it without losing your place.
        foreach (ContextTarget target in new[] { ContextTarget.Items, ContextTarget.Viewer })
        {
            // Returns null to hide the entry when nothing right-clicked is an image. The paths are
            // captured when the menu is built.
            commands.AddContext(target, 650, 10, ctx =>
            {
                List<string>? convertImages = ContextImages(ctx);
                return convertImages is null ? null : new UiCommand
                {
                    Id = "batch.open.context",
                    Label = () => Loc.L("转换 / 批量处理…"),
                    Execute = () => OpenAt(convertImages, BatchStartSection.Format),
                };
            });

            commands.AddContext(target, 650, 20, ctx =>
            {
                List<string>? resizeImages = ContextImages(ctx);
                return resizeImages is null ? null : new UiCommand
                {
                    Id = "batch.resize.context",
                    Label = () => Loc.L("调整大小…"),
                    Execute = () => OpenAt(resizeImages, BatchStartSection.Resize),
                };
            });
        }

        // Watermarking is offered on the grid only.
        commands.AddContext(ContextTarget.Items, 650, 30, ctx => ctx.Items.Any(static item => item.IsImage)
            ? new UiCommand
            {
                Id = "batch.watermark.context",
                Label = () => Loc.L("批量添加水印…"),
                Execute = () => Open(true),
            }
            : null);

        AppHost.Extensions.AddSettingsSection(300, () => Loc.L("批量处理"), CreateSettings);
    }

    private static FrameworkElement CreateSettings()
    {
        // Settings are loaded when the section is built, and each toggle of the checkbox writes
        // back at once.
        AppSettingsStore settings = SettingsService.Load();
        StackPanel panel = new();
        CheckBox confirm = new()
        {
            Content = Loc.L("替换原图前需要确认"),
            IsChecked = settings.ConfirmBeforeReplace,
        };
        AutomationProperties.SetAutomationId(confirm, "Settings.Batch.ConfirmReplace");
        confirm.Checked += (_, _) => settings.SetConfirmBeforeReplace(true);
        confirm.Unchecked += (_, _) => settings.SetConfirmBeforeReplace(false);
        panel.Children.Add(confirm);
        panel.Children.Add(BatchUi.Note(Loc.L("批量处理选择“替换原图”时，开始前先确认。原图会先移到回收站，可以放回。")));
        return panel;
    }
}
