/*
 * Prints one image file on a single page. The header is read on a worker thread, and the landscape
 * or portrait orientation it reports presets the paper orientation in the print ticket before the
 * system print dialog opens. After the user confirms, the printer's imageable area sets the decode
 * size at 300 pixels per inch. The image is turned 90° when its shape and the area's disagree,
 * drawn centred and scaled into a DrawingVisual, and handed to PrintVisual. The result is null on
 * success or cancel, otherwise error text.
 */
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Cyvobex.App.Services;
using Cyvobex.Core.Imaging;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Views.Present;

/// <summary>
/// 打印图片：弹系统打印对话框（选打印机 / 份数 / 纸张方向 / 双面 / 颜色），
/// 按可打印区等比缩放后交给 <see cref="PrintDialog.PrintVisual"/>。
/// </summary>
public static class ImagePrinter
{
    /// <summary>
    /// Pixels per inch used for decoding. WPF units are 1/96 inch, so a DIP length times 300/96
    /// gives the pixel count.
    /// </summary>
    private const double PrintDpi = 300;

    /// <summary>成功触发打印返回 null，否则返回错误文本。</summary>
    public static async Task<string?> PrintAsync(string path, Window owner)
    {
        var name = Path.GetFileName(path);

        // 先只读头 —— 拿到方向，按方向预设纸张方向。
        var hr = await Task.Run(() => WicImageDecoder.ReadHeader(path));
        if (hr.Header is not { } h)
            return hr.Error?.Describe() ?? Loc.L("无法读取这张图片");

        // A single image has no pages to choose, so the page-range option is turned off.
        var dialog = new PrintDialog { UserPageRangeEnabled = false };

        // 按原片方向预设纸张方向（横拍→横向）。显式写新 PageOrientation：
        // 默认 ticket 常带着上次确认过的方向进来。只设方向、不设纸张。
        try
        {
            var ticket = dialog.PrintTicket ?? new PrintTicket();
            // A square image counts as not wider, so it gets Portrait.
            ticket.PageOrientation = h.OrientedWidth > h.OrientedHeight
                ? System.Printing.PageOrientation.Landscape
                : System.Printing.PageOrientation.Portrait;
            dialog.PrintTicket = ticket;
        }
        catch (Exception ex) { AppLog.Warn("print", "set orientation failed: " + ex.Message); }

        AppLog.Write("print", $"dialog {name} {h.OrientedWidth}x{h.OrientedHeight} preset={dialog.PrintTicket?.PageOrientation}");
        // ShowDialog returns bool?, and both false and null count as cancel. Cancel returns null
        // like success, so the caller shows no error.
        if (dialog.ShowDialog() != true)
        {
            AppLog.Write("print", "dialog cancelled");
            return null;
        }

        // This runs after the dialog, so the area reflects the orientation the user finally chose.
        var (area, page) = ImageableArea(dialog);
        // Example: an 8×11 inch area of 768×1056 DIP gives boxW = 2400 and boxH = 3300 pixels.
        var boxW = (int)Math.Ceiling(area.Width / 96.0 * PrintDpi);
        var boxH = (int)Math.Ceiling(area.Height / 96.0 * PrintDpi);

        // h.OrientedWidth/Height 已经过 EXIF 旋转。
        var iw = (double)h.OrientedWidth;
        var ih = (double)h.OrientedHeight;
        // 图和纸朝向相反时整体顺时针转 90°，否则长图会被缩得很小。
        var turned = iw != ih && (iw > ih) != (area.Width > area.Height);

        // 转 90° 时按转过来的框解码。
        var res = await Task.Run(() => WicImageDecoder.Decode(path, DecodeOptions.Fit(Math.Max(1, turned ? boxH : boxW), Math.Max(1, turned ? boxW : boxH))));
        if (res.Image is not { } source)
            return res.Error?.Describe() ?? Loc.L("无法读取这张图片");

        // These are the image's dimensions as they lie on paper after any turn. They are used only
        // to pick the scale.
        var fitW = turned ? ih : iw;
        var fitH = turned ? iw : ih;
        // 等比缩放到可打印区，不可打印的边距不画。
        var z = Math.Min(area.Width / fitW, area.Height / fitH);

        var center = new Point(area.X + area.Width / 2, area.Y + area.Height / 2);
        // The rect keeps the unturned size, and rotating it about the centre swaps its footprint.
        // Example: z = min(768/3000, 1056/4000) = 0.256, so the target is 1024×768, and turned it
        // covers 768×1024 inside the 768×1056 area.
        var target = new Rect(center.X - iw * z / 2, center.Y - ih * z / 2, iw * z, ih * z);
        var drawing = new DrawingVisual();
        using (var dc = drawing.RenderOpen())
        {
            // Each PushTransform must be matched by a Pop before the context closes.
            if (turned) dc.PushTransform(new RotateTransform(90, center.X, center.Y));
            dc.DrawImage(source, target);
            if (turned) dc.Pop();
        }
        RenderOptions.SetBitmapScalingMode(drawing, BitmapScalingMode.HighQuality);

        try
        {
            // Any exception from the print path is logged, and its message is returned as the
            // error text.
            dialog.PrintVisual(drawing, name);
            AppLog.Write("print", $"sent {name} orientation={dialog.PrintTicket?.PageOrientation} page={page.Width:0}x{page.Height:0} area={area} rotate={turned} image={source.PixelWidth}x{source.PixelHeight} drawn={target.Width:0}x{target.Height:0}");
            return null;
        }
        catch (Exception ex)
        {
            AppLog.Error("print", "PrintVisual failed: " + ex);
            return ex.Message;
        }
    }

    /// <summary>打印对话框方向选完后的打印机驱动可打印区 + 纸张尺寸（DIP）。报不出可打印区时整张纸。</summary>
    private static (Rect Area, Size Page) ImageableArea(PrintDialog dialog)
    {
        // Page size in DIP. It is also the fallback area when the driver reports nothing usable.
        var page = new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
        try
        {
            // Capabilities are queried for the ticket the user confirmed, so paper size and
            // orientation match what will print.
            var imageable = dialog.PrintQueue.GetPrintCapabilities(dialog.PrintTicket).PageImageableArea;
            if (imageable is { ExtentWidth: > 0, ExtentHeight: > 0 })
            {
                // 横向时驱动报的是未旋转的矩形，宽高对调。
                var area = dialog.PrintTicket.PageOrientation is PageOrientation.Landscape or PageOrientation.ReverseLandscape
                    ? new Rect(imageable.OriginHeight, imageable.OriginWidth, imageable.ExtentHeight, imageable.ExtentWidth)
                    : new Rect(imageable.OriginWidth, imageable.OriginHeight, imageable.ExtentWidth, imageable.ExtentHeight);
                // Clipping to the page keeps a driver rectangle that overhangs the paper from
                // placing the image off the sheet. An empty result falls through to the whole
                // page.
                area.Intersect(new Rect(page));
                if (!area.IsEmpty && area.Width > 0 && area.Height > 0)
                    return (area, page);
            }
        }
        catch (Exception ex) { AppLog.Warn("print", "capabilities failed: " + ex.Message); }
        return (new Rect(page), page);
    }
}
