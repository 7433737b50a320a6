/*
 * Runs the batch image window. Every control replaces the immutable BatchSettings record with a
 * changed copy, so the window always holds one complete job description. RunAsync takes the
 * current record as the job, checks the licence, output folder and replace confirmation, then
 * awaits BatchProcessor.RunAsync with progress reported to the footer. Finish then fills the
 * result list, logs the exports, records the undo for replaced originals and refreshes the
 * gallery. The running token is also the busy flag. While it is set, Start and ReceiveExternal are
 * refused, Close becomes Stop, and closing the window only cancels the run.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;
using Cyvobex.App.Views.Watermark;
using Cyvobex.Core.Batch;
using Cyvobex.Core.Editing;
using Cyvobex.Core.Licensing;
using Cyvobex.Core.Localization;
using Microsoft.Win32;

namespace Cyvobex.App.Views.Batch;

/// <summary>
/// 批量处理窗口：转格式、改尺寸、压缩、重命名、水印、微调，输出到原位置或另一个文件夹。
/// 控件只改 <see cref="BatchSettings"/>；「开始」把它交给 <see cref="BatchProcessor.RunAsync"/>，
/// 结果列在下方、写进导出日志，替换掉的原图经 <see cref="FileSwapUndoAction"/> 可撤销。
/// </summary>
public sealed class BatchWindow : Window
{
    /// <summary>
    /// The window's own copy of the image list. ReceiveExternal merges into it or replaces it, and
    /// each run copies it again.
    /// </summary>
    private readonly List<string> paths;
    /// <summary>
    /// Replaced as a whole on every change, never altered in place, so a job taken from it is
    /// unaffected by edits during the run.
    /// </summary>
    private BatchSettings settings;
    /// <summary>
    /// Non-null only between the start of a run and its finally block.
    /// </summary>
    private CancellationTokenSource? running;

    private readonly TextBlock count = new() { FontWeight = FontWeights.SemiBold };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly ProgressBar progress = new() { Height = 6, Margin = new Thickness(0, 8, 0, 0) };
    private readonly ListBox results = new() { Height = 140, Margin = new Thickness(0, 6, 0, 0) };
    private readonly ScrollViewer scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    /// <summary>
    /// Both sections are kept so JumpTo can scroll to them and focus them.
    /// </summary>
    private readonly FrameworkElement formatSection;
    private readonly FrameworkElement resizeSection;
    private readonly Button startButton;
    private readonly Button closeButton;
    /// <summary>
    /// Read-only: only PickFolder changes this text.
    /// </summary>
    private readonly TextBox outputFolder = new() { IsReadOnly = true, Width = 260 };
    /// <summary>
    /// Kept as a field so PickFolder can switch the choice to the custom folder.
    /// </summary>
    private readonly ComboBox destination;

    public BatchWindow(IReadOnlyList<string> paths, bool watermark, BatchStartSection start)
    {
        this.paths = paths.ToList();
        var presets = WatermarkPresets.Store.Presets;
        // The watermark starts with the first saved preset's layers, or no layers when there are
        // none. It is enabled only when the window was opened for a watermark.
        settings = new BatchSettings
        {
            Watermark = new WatermarkSettings { Enabled = watermark, Layers = presets.FirstOrDefault()?.Settings.Layers ?? [] },
        };

        Title = Loc.L("批处理");
        Width = 560;
        Height = 720;
        MinWidth = 460;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        AutomationProperties.SetAutomationId(this, "Batch");
        BatchUi.ApplyTheme(this);

        var body = new StackPanel { Margin = new Thickness(20, 8, 20, 8) };
        body.Children.Add(count);

        // 格式 / 压缩
        var formats = new List<(ImageOutputFormat? Value, string Text)> { (null, BatchSettings.FormatTitle(null)) };
        // The first entry, with a null value, stands for keeping each image's format; the
        // exporter's available formats follow it.
        formats.AddRange(ImageExporter.AvailableFormats().Select(f => ((ImageOutputFormat?)f, BatchSettings.FormatTitle(f))));
        var format = new StackPanel();
        format.Children.Add(BatchUi.SectionTitle(Loc.L("格式")));
        // Each control callback swaps in a changed copy of settings; nothing reads the control
        // back later.
        format.Children.Add(BatchUi.Row(Loc.L("输出格式"), BatchUi.Combo(formats, settings.Format, v => settings = settings with { Format = v }, automationId: "Batch.Format")));
        // SliderRow returns a tuple, and only its first item, the row element, is placed in the
        // section.
        format.Children.Add(BatchUi.SliderRow(Loc.L("质量"), 1, 100, settings.Quality, 85, BatchUi.Percent,
            v => settings = settings with { Quality = (int)Math.Round(v) }, "Batch.Quality", 96).Item1);
        format.Children.Add(BatchUi.Check(Loc.L("重新压缩原格式的图片"), settings.RecompressOriginal,
            v => settings = settings with { RecompressOriginal = v }, "Batch.Recompress"));
        formatSection = format;
        body.Children.Add(format);

        // 尺寸
        var resize = new StackPanel();
        resize.Children.Add(BatchUi.SectionTitle(Loc.L("尺寸")));
        resize.Children.Add(BatchUi.Row(Loc.L("缩放方式"), BatchUi.Combo(
            [(BatchResizeMode.None, Loc.L("不缩放")), (BatchResizeMode.LongEdge, Loc.L("长边")), (BatchResizeMode.Width, Loc.L("宽度")),
             (BatchResizeMode.Height, Loc.L("高度")), (BatchResizeMode.Percent, Loc.L("百分比"))],
            settings.ResizeMode, v => settings = settings with { ResizeMode = v }, automationId: "Batch.ResizeMode")));
        // The box accepts 1 to 30000, read as pixels or as a percent depending on the resize mode.
        resize.Children.Add(BatchUi.Row(Loc.L("数值（像素或 %）"), BatchUi.IntBox(settings.ResizeValue, 1, 30000,
            v => settings = settings with { ResizeValue = v }, automationId: "Batch.ResizeValue")));
        resizeSection = resize;
        body.Children.Add(resize);

        // 重命名
        body.Children.Add(BatchUi.SectionTitle(Loc.L("重命名")));
        var preview = BatchUi.Note(Loc.Lf("示例：{0}", settings.RenamePreview));
        // Every rename change goes through here, so the sample name always matches the current
        // settings.
        void SetRename(BatchSettings next) { settings = next; preview.Text = Loc.Lf("示例：{0}", settings.RenamePreview); }
        var prefix = new TextBox { Text = settings.RenamePrefix, Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
        // TextChanged fires on every keystroke, so the preview follows the prefix as it is typed.
        prefix.TextChanged += (_, _) => SetRename(settings with { RenamePrefix = prefix.Text });
        body.Children.Add(BatchUi.Check(Loc.L("按前缀 + 序号重新命名"), false, v => SetRename(settings with { RenameEnabled = v }), "Batch.Rename"));
        body.Children.Add(BatchUi.Row(Loc.L("前缀"), prefix));
        // Start numbers from 0 to 999999, padded to 1 to 6 digits.
        body.Children.Add(BatchUi.Row(Loc.L("起始序号"), BatchUi.IntBox(settings.RenameStartNumber, 0, 999999, v => SetRename(settings with { RenameStartNumber = v }))));
        body.Children.Add(BatchUi.Row(Loc.L("位数"), BatchUi.IntBox(settings.RenameDigits, 1, 6, v => SetRename(settings with { RenameDigits = v }))));
        body.Children.Add(preview);

        // 水印：用已保存的水印预设
        body.Children.Add(BatchUi.SectionTitle(Loc.L("水印")));
        body.Children.Add(BatchUi.Check(Loc.L("添加水印"), watermark,
            v => settings = settings with { Watermark = settings.Watermark with { Enabled = v } }, "Batch.Watermark"));
        // The preset list shows only when presets exist. Choosing one copies its layers, and the
        // first one's layers are already in settings from the constructor.
        if (presets.Count > 0)
            body.Children.Add(BatchUi.Row(Loc.L("水印预设"), BatchUi.Combo(presets.Select(p => (p, p.Name)), presets[0],
                p => settings = settings with { Watermark = settings.Watermark with { Layers = p.Settings.Layers } }, automationId: "Batch.WatermarkPreset")));
        else
            body.Children.Add(BatchUi.Note(Loc.L("还没有水印预设：先在水印编辑器里保存一个预设。"), warning: watermark));

        // 微调
        body.Children.Add(BatchUi.SectionTitle(Loc.L("调整")));
        // Adjust applies a change to the current adjustments and stores the result in a new
        // settings copy.
        void Adjust(Func<ImageAdjustments, ImageAdjustments> change) => settings = settings with { Adjustments = change(settings.Adjustments) };
        // The sliders change the values even when this is unchecked; AdjustmentsEnabled decides
        // whether they are used.
        body.Children.Add(BatchUi.Check(Loc.L("应用调整"), false, v => settings = settings with { AdjustmentsEnabled = v }, "Batch.Adjust"));
        // The item value is the number of quarter turns, 0 to 3, for 0° to 270°.
        body.Children.Add(BatchUi.Row(Loc.L("旋转"), BatchUi.Combo([(0, "0°"), (1, "90°"), (2, "180°"), (3, "270°")], 0,
            v => Adjust(a => a with { RotationQuarterTurns = v }), 100, "Batch.Rotate")));
        // Brightness starts at 0, and contrast and saturation at 1, inside each range from
        // ImageAdjustments.
        body.Children.Add(BatchUi.SliderRow(Loc.L("亮度"), ImageAdjustments.BrightnessRange.Min, ImageAdjustments.BrightnessRange.Max, 0, 0,
            BatchUi.Signed, v => Adjust(a => a with { Brightness = v }), "Batch.Brightness", 96).Item1);
        body.Children.Add(BatchUi.SliderRow(Loc.L("对比度"), ImageAdjustments.ContrastRange.Min, ImageAdjustments.ContrastRange.Max, 1, 1,
            BatchUi.Signed, v => Adjust(a => a with { Contrast = v }), "Batch.Contrast", 96).Item1);
        body.Children.Add(BatchUi.SliderRow(Loc.L("饱和度"), ImageAdjustments.SaturationRange.Min, ImageAdjustments.SaturationRange.Max, 1, 1,
            BatchUi.Signed, v => Adjust(a => a with { Saturation = v }), "Batch.Saturation", 96).Item1);

        // 保存位置
        body.Children.Add(BatchUi.SectionTitle(Loc.L("保存位置")));
        // The combo is also stored in destination as it is created.
        body.Children.Add(BatchUi.Row(Loc.L("保存到"), destination = BatchUi.Combo(
            [(BatchDestination.OriginalFolder, Loc.L("原图所在文件夹")), (BatchDestination.CustomFolder, Loc.L("指定文件夹"))],
            settings.Destination, v => settings = settings with { Destination = v }, automationId: "Batch.Destination")));
        body.Children.Add(BatchUi.Row(Loc.L("原图"), BatchUi.Combo(
            [(BatchOriginalMode.Replace, Loc.L("替换原图（原图移到回收站）")), (BatchOriginalMode.KeepBoth, Loc.L("保留原图，另存一份"))],
            settings.OriginalMode, v => settings = settings with { OriginalMode = v }, automationId: "Batch.OriginalMode")));
        body.Children.Add(BatchUi.Row(Loc.L("指定文件夹"), BatchUi.Horizontal(outputFolder,
            BatchUi.Button(Loc.L("浏览…"), PickFolder, "Batch.PickFolder"))));

        scroll.Content = body;

        // The returned task is discarded; RunAsync catches the processor's errors itself and
        // reports them in the status line.
        startButton = BatchUi.Button(Loc.L("开始"), () => _ = RunAsync(), "Batch.Start");
        startButton.IsDefault = true;
        // During a run this button cancels the run instead of closing the window.
        closeButton = BatchUi.Button(Loc.L("关闭"), () => { if (running is { } r) r.Cancel(); else Close(); }, "Batch.Close");
        AutomationProperties.SetAutomationId(results, "Batch.Results");
        AutomationProperties.SetAutomationId(status, "Batch.Status");
        var footer = new StackPanel { Margin = new Thickness(20, 4, 20, 16) };
        footer.Children.Add(progress);
        footer.Children.Add(status);
        footer.Children.Add(results);
        var buttons = BatchUi.Horizontal(startButton, closeButton);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        buttons.Margin = new Thickness(0, 10, 0, 0);
        footer.Children.Add(buttons);

        var root = new DockPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(scroll);
        Content = root;

        Closing += (_, e) =>
        {
            // 正在跑时先停：当前张做完即止，已完成的保留。
            if (running is { } r) { r.Cancel(); e.Cancel = true; }
        };
        UpdateCount();
        // Scrolling and focusing wait for Loaded, when the sections have been laid out.
        Loaded += (_, _) => JumpTo(start);
    }

    /// <summary>
    /// 命令行 / 再次启动 / 右键菜单又送来一批：<paramref name="merge"/> 时并进当前列表，否则换掉它。
    /// 正在处理上一批时不收，返回 false。
    /// </summary>
    public bool ReceiveExternal(IReadOnlyList<string> incoming, BatchStartSection start, bool merge)
    {
        // While a run is going, the new paths are refused and the list stays as it is.
        if (running is not null) return false;
        if (!merge) paths.Clear();
        // Paths already in the list, compared case-insensitively, are not added again.
        paths.AddRange(incoming.Where(p => !paths.Contains(p, StringComparer.OrdinalIgnoreCase)));
        // Results and status from an earlier run are cleared, since they describe a different
        // list.
        results.Items.Clear();
        status.Text = "";
        UpdateCount();
        JumpTo(start);
        Activate();
        return true;
    }

    private void UpdateCount() => count.Text = Loc.Lf("{0} 张图片", paths.Count);

    private void JumpTo(BatchStartSection start)
    {
        // None, or any other value, matches no section and nothing moves.
        FrameworkElement? section = start switch
        {
            BatchStartSection.Format => formatSection,
            BatchStartSection.Resize => resizeSection,
            _ => null,
        };
        if (section is null) return;
        section.BringIntoView();
        // Focus moves to the first focusable control inside the section.
        section.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
    }

    private void PickFolder()
    {
        // The dialog opens in the last folder chosen for this window.
        var dialog = new OpenFolderDialog { InitialDirectory = settings.OutputFolder };
        if (dialog.ShowDialog(this) != true) return;
        outputFolder.Text = dialog.FolderName;
        settings = settings with { OutputFolder = dialog.FolderName };
        // Index 1 is the custom folder entry, following the order of the destination combo's
        // items.
        destination.SelectedIndex = 1; // 选了文件夹就存到“指定文件夹”
    }

    private async Task RunAsync()
    {
        // A second start during a run, or a start with no images, does nothing.
        if (running is not null || paths.Count == 0) return;
        if (!LicenseService.RequirePro(ProFeature.Batch, this)) return;
        // The job is taken once here; edits made while it runs apply only to the next run.
        var job = settings;
        // A custom destination needs a folder; an empty OutputFolder stops the run before anything
        // starts.
        if (job.Destination == BatchDestination.CustomFolder && job.OutputFolder.Length == 0)
        {
            Dialogs.Warn(Loc.L("请先选择保存到的文件夹。"), Title, this);
            return;
        }
        // Confirmation is asked only when originals would be replaced and the user setting asks
        // for it; declining stops the run.
        if (job.IsReplacing && SettingsService.Load().ConfirmBeforeReplace
            && !Dialogs.Confirm(Loc.Lf("处理后的图片将替换 {0} 张原图，原图会移到回收站。继续吗？", paths.Count), Title, this))
            return;

        // The run works on its own copy of the list.
        var sources = paths.ToList();
        var env = AppHost.FileOps.Environment;
        running = new CancellationTokenSource();
        startButton.IsEnabled = false;
        closeButton.Content = Loc.L("停止");
        results.Items.Clear();
        // The bar counts images: its maximum is the image total and its value is the done count.
        progress.Maximum = sources.Count;
        progress.Value = 0;
        AppLog.Write("batch", $"start {sources.Count} images: {job.OperationSummary} {job.ParametersJson}");
        // The background-work marker is held for the whole run and disposed when RunAsync returns.
        using var work = BackgroundWork.Begin("batch");
        try
        {
            // The Progress object is created on the window's thread, so its updates arrive there
            // and can touch the controls.
            var report = new Progress<BatchProgress>(p =>
            {
                progress.Value = p.Done;
                status.Text = Loc.Lf("正在处理 {0}/{1}：{2}", p.Done, p.Total, p.FileName);
            });
            var summary = await BatchProcessor.RunAsync(sources, job, env, report, running.Token);
            Finish(summary, job);
        }
        catch (Exception ex)
        {
            AppLog.Error("batch", "run failed: " + ex);
            status.Text = Loc.Lf("批处理没有完成：{0}", ex.Message);
        }
        finally
        {
            // Always runs, so the busy state ends even after an error. InvalidateRequerySuggested
            // asks WPF to check the commands again now that the run is over.
            running.Dispose();
            running = null;
            startButton.IsEnabled = true;
            closeButton.Content = Loc.L("关闭");
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>结果入列表、写导出日志、替换原图的那几张进撤销栈，再让图库重读。</summary>
    private void Finish(BatchSummary summary, BatchSettings job)
    {
        // One line per image: the source and output names on success, or the source name and its
        // error on failure.
        foreach (var r in summary.Results)
            results.Items.Add(r.Succeeded ? $"✓ {r.FileName} → {Path.GetFileName(r.OutputPath)}" : $"✗ {r.FileName}：{r.Error}");

        var done = BatchProcessor.SucceededEntries(summary);
        var failed = summary.Results.Count(r => !r.Succeeded);
        AppLog.Write("batch", $"done {done.Count}/{summary.Total}, failed {failed}, cancelled={summary.Cancelled}");
        EditOutputs.LogExports(done, job.OperationSummary, job.SaveMode, job.ParametersJson);

        // Only images that succeeded and had their original recycled count as replacements, and
        // only those get an undo.
        var replaced = summary.Results.Where(r => r.Succeeded && r.RecycledOriginal is not null).ToList();
        // Each swap records the output, the source path it took over, and where the recycled
        // original went.
        var swaps = replaced.Select(r => new FileSwap(r.OutputPath!, r.SourcePath, r.RecycledOriginal!)).ToList();
        if (swaps.Count > 0)
        {
            // Each source path is reported as moved to its output path.
            EditOutputs.RaiseMoves(replaced.Select(r => (r.SourcePath, r.OutputPath!)).ToList());
            EditOutputs.PushReplaceUndo(swaps, () => Loc.L("批处理"));
        }

        // The status adds up its parts: 3 done, 1 failed and stopped gives the counts plus the
        // stopped note. The undo hint appears only when originals were replaced.
        status.Text = Loc.Lf("完成 {0} 张，失败 {1} 张", done.Count, failed)
            + (summary.Cancelled ? Loc.L("（已停止）") : "")
            + (swaps.Count > 0 ? Loc.L("。Ctrl+Z 可放回原图") : "");
        // Only the output files of successful images are refreshed, and nothing is refreshed when
        // none succeeded.
        if (done.Count > 0) EditOutputs.Refresh(done.Select(d => d.Output).ToList());
    }
}
