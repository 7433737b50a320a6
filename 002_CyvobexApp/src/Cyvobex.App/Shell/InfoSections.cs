/*
 * Builds the right-pane file information block. Create returns a panel at once, holding the item
 * name or a selection hint, then FillAsync reads image metadata on a worker thread and appends
 * label/value rows. Coordinates add a copyable text and a map link whose opening is counted by the
 * license trial, with a Pro prompt and one retry when the trial is spent.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Cyvobex.App.Browser;
using Cyvobex.App.Services;
using Cyvobex.Core.Imaging;
using Cyvobex.Core.Licensing;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Shell;

/// <summary>右栏信息块的上下文——被选中的条目(单选时)+完整选区。</summary>
public sealed record InfoSectionContext(BrowserItem? Item, IReadOnlyList<BrowserItem> Selection);

/// <summary>右栏的“文件信息”块：选中项的 <see cref="ImageInfoReader.Read(Cyvobex.Core.Scanning.FileEntry)"/>
/// 结果（文件、尺寸、拍摄参数、经纬度），经纬度带“在地图上查看”（<see cref="LicenseService.MapTrial"/>：
/// 免费版有次数，用完走 Pro 门槛）。</summary>
public static class ImageInfoSection
{
    public static FrameworkElement Create(InfoSectionContext context)
    {
        var panel = new StackPanel();
        // With no single item, several selected items show a count; zero or one shows a prompt.
        if (context.Item is not { } item)
        {
            panel.Children.Add(Text(context.Selection.Count > 1
                ? Loc.Lf("已选择 {0} 项", context.Selection.Count)
                : Loc.L("选择一个项目查看它的信息"), "Cyvobex.TextSecondary"));
            return panel;
        }
        var title = Text(item.Name, "Cyvobex.Text");
        title.FontWeight = FontWeights.SemiBold;
        title.Margin = new Thickness(0, 0, 0, 8);
        panel.Children.Add(title);
        // The task is discarded on purpose: the panel is returned with just the title, and rows
        // are appended after the metadata read completes.
        _ = FillAsync(panel, item);
        return panel;
    }

    private static async Task FillAsync(StackPanel panel, BrowserItem item)
    {
        ImageInfo info;
        // The read runs off the UI thread; on failure it is logged and the panel keeps only its
        // title.
        try { info = await Task.Run(() => ImageInfoReader.Read(item.Entry)); }
        catch (Exception ex)
        {
            AppLog.Warn("info", $"read {item.Path} failed: {ex.Message}");
            return;
        }
        // Folders get no size row, but both timestamp rows are always added.
        if (!item.IsFolder) Row(panel, Loc.L("大小"), Formats.Size(info.Size));
        Row(panel, Loc.L("修改时间"), Formats.DateTime(info.ModifiedUtc));
        Row(panel, Loc.L("创建时间"), Formats.DateTime(info.CreatedUtc));
        // The size row needs both oriented dimensions; if either is missing, none is shown.
        if (info.OrientedWidth is { } w && info.OrientedHeight is { } h) Row(panel, Loc.L("尺寸"), $"{w} × {h}");
        if (info.CodecName is { } codec) Row(panel, Loc.L("格式"), codec);
        if (info.Exif is { } exif)
        {
            if (exif.Camera is { } camera) Row(panel, Loc.L("相机"), camera);
            if (exif.LensModel is { } lens) Row(panel, Loc.L("镜头"), lens);
            // Parts are joined by two spaces, e.g. ISO 200 and 35.0 mm give "ISO 200  35 mm",
            // since the "0.#" format drops a zero decimal.
            var shot = new List<string>();
            if (exif.FNumber is { } f) shot.Add(ExifSummary.FormatFNumber(f));
            if (exif.ExposureTimeSeconds is { } t) shot.Add(ExifSummary.FormatExposure(t));
            if (exif.Iso is { } iso) shot.Add("ISO " + iso);
            if (exif.FocalLengthMm is { } mm) shot.Add($"{mm:0.#} mm");
            if (shot.Count > 0) Row(panel, Loc.L("拍摄参数"), string.Join("  ", shot));
        }
        if (info.Location is { } at) Location(panel, at);
    }

    /// <summary>经纬度总能看、能复制；打开地图算次数。</summary>
    private static void Location(StackPanel panel, PhotoCoordinate at)
    {
        panel.Children.Add(Text(Loc.L("位置"), "Cyvobex.TextSecondary"));
        // A borderless read-only TextBox looks like text yet still lets the user select and copy
        // the coordinates.
        var value = new TextBox { Text = $"{at.LatitudeText}, {at.LongitudeText}", IsReadOnly = true, BorderThickness = new Thickness(0), Background = null, Padding = new Thickness(0) };
        value.SetResourceReference(Control.ForegroundProperty, "Cyvobex.Text");
        panel.Children.Add(value);
        var link = new Hyperlink(new Run(Loc.L("在地图上查看")));
        link.Click += (_, _) => OpenMap(at);
        var line = new TextBlock(link) { Margin = new Thickness(0, 2, 0, 6) };
        // The remaining count is read once when the panel is built, so the tooltip does not update
        // after a map is opened.
        if (!LicenseService.IsPro) line.ToolTip = Loc.Lf("免费版还可以打开 {0} 次", LicenseService.MapTrial.RemainingCount);
        panel.Children.Add(line);
    }

    private static void OpenMap(PhotoCoordinate at)
    {
        // Launch reports failure as false instead of throwing, so the trial can see whether
        // opening succeeded.
        bool Launch()
        {
            try
            {
                Process.Start(new ProcessStartInfo(MapLinks.OpenStreetMap(at).AbsoluteUri) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Warn("info", "open map failed: " + ex.Message);
                return false;
            }
        }
        var result = LicenseService.MapTrial.Open(LicenseService.IsPro, Launch);
        // If the trial is used up and RequirePro returns true, the open is retried once with IsPro
        // re-read.
        if (result == MapOpenResult.RequiresPro && LicenseService.RequirePro(ProFeature.MapLocation))
            result = LicenseService.MapTrial.Open(LicenseService.IsPro, Launch);
        // Only a failed launch shows a message; a still-refused Pro result stays silent.
        if (result == MapOpenResult.Failed) AppHost.Browser.Flash(Loc.L("无法打开地图"));
    }

    /// <summary>
    /// Each row is a secondary-colored label above a wrapping value, with 6 units of space below.
    /// </summary>
    private static void Row(StackPanel panel, string label, string value)
    {
        panel.Children.Add(Text(label, "Cyvobex.TextSecondary"));
        var text = Text(value, "Cyvobex.Text");
        text.Margin = new Thickness(0, 0, 0, 6);
        panel.Children.Add(text);
    }

    private static TextBlock Text(string text, string brush)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        // SetResourceReference binds to the brush by key, so the color follows later changes to
        // that resource.
        block.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return block;
    }
}
