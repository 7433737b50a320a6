/*
 * Shows two image files side by side so they can be compared, one per column of a two-column grid.
 * The constructor builds each column with Side, which puts the image above a caption and starts
 * that side's load without waiting for it, so the window opens at once and the pictures fill in
 * later. LoadAsync decodes on the thread pool, capped to the DecodeBox fit, and then resumes on
 * the UI thread to set the image. On success it adds the oriented pixel size to the caption; on
 * failure it logs and shows a reason instead.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Cyvobex.App.Services;
using Cyvobex.App.Views.Batch;
using Cyvobex.Core.Imaging;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Views.Compare;

/// <summary>两张图并排：左 A、右 B，各自按窗口等比缩放，下方是文件名和像素尺寸。</summary>
public sealed class CompareWindow : Window
{
    /// <summary>解码上限：够铺满大屏，又不必整张原图进内存。</summary>
    private const int DecodeBox = 2560;

    public CompareWindow(string a, string b)
    {
        Title = Loc.Lf("对比：{0} | {1}", Path.GetFileName(a), Path.GetFileName(b));
        Width = 1200;
        Height = 720;
        MinWidth = 480;
        MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        AutomationProperties.SetAutomationId(this, "Compare");
        BatchUi.ApplyTheme(this);

        var grid = new Grid { Margin = new Thickness(8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // A goes in column 0 and B in column 1, and the two star columns split the width evenly.
        grid.Children.Add(Side(a, "A", 0));
        grid.Children.Add(Side(b, "B", 1));
        Content = grid;
    }

    private static DockPanel Side(string path, string letter, int column)
    {
        var image = new Image { Stretch = Stretch.Uniform };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        var caption = BatchUi.Note(letter + " · " + Path.GetFileName(path));
        caption.TextAlignment = TextAlignment.Center;
        caption.ToolTip = path;
        var panel = new DockPanel { Margin = new Thickness(4) };
        AutomationProperties.SetAutomationId(panel, "Compare." + letter);
        DockPanel.SetDock(caption, Dock.Bottom);
        panel.Children.Add(caption);
        panel.Children.Add(image);
        Grid.SetColumn(panel, column);
        // The returned task is discarded, so the panel is returned before the image is decoded.
        _ = LoadAsync(path, image, caption);
        return panel;
    }

    private static async Task LoadAsync(string path, Image image, TextBlock caption)
    {
        // The decode runs off the UI thread. The await then returns to the UI thread's context,
        // which is why the image and caption can be touched directly below.
        var result = await Task.Run(() => WicImageDecoder.Decode(path, DecodeOptions.Fit(DecodeBox, DecodeBox)));
        if (result.Image is { } source)
        {
            image.Source = source;
            // This uses the oriented size, so a rotated photo reports width and height as it is
            // displayed, not as it is stored.
            if (result.Header is { } h)
                caption.Text += $"  {h.OrientedWidth} × {h.OrientedHeight}";
            return;
        }
        // This generic message is used when the result carries no error of its own.
        var reason = result.Error?.Describe() ?? Loc.L("无法读取这张图片");
        AppLog.Warn("compare", $"decode {path}: {reason}");
        caption.Text += "  " + reason;
    }
}
