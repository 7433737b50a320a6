using SkiaSharp;

namespace Cyvobex.Core.Editing;

/// <summary>
/// Draws a watermark layer stack (bottom layer first) for export and for the editor's live preview. Sizes and
/// offsets are percentages of the canvas (<see cref="WatermarkLayer"/>), placed through <see cref="WatermarkAnchors"/>.
/// </summary>
public static class WatermarkRenderer
{
    public const string FontFamily = SkiaBitmaps.DefaultFontFamily;
    public const string DefaultColorHex = "#FFFFFF";

    /// <summary>Default layer opacity, 0..100.</summary>
    public const double DefaultOpacity = 60;

    /// <summary>The style watermark (and markup) text is drawn in.</summary>
    public static SKFontStyle TextStyle { get; } = SKFontStyle.Bold;

    /// <summary>A new bitmap: <paramref name="image"/> in the working format with <paramref name="layers"/> drawn on it.</summary>
    public static SKBitmap Apply(SKBitmap image, IReadOnlyList<WatermarkLayer> layers, Func<string, SKBitmap?>? logoLoader = null)
    {
        var output = SkiaBitmaps.ToWorkingFormat(image);
        using var canvas = new SKCanvas(output);
        Draw(canvas, output.Width, output.Height, layers, logoLoader ?? DefaultLogoLoader);
        canvas.Flush();
        return output;
    }

    /// <summary>Draws the layers onto a <paramref name="width"/> × <paramref name="height"/> canvas. Every bitmap
    /// <paramref name="logoLoader"/> returns is disposed here; a layer whose logo does not load is skipped.</summary>
    public static void Draw(SKCanvas canvas, int width, int height, IReadOnlyList<WatermarkLayer> layers, Func<string, SKBitmap?> logoLoader)
    {
        foreach (var layer in layers)
        {
            var alpha = (byte)Math.Clamp(Math.Round(layer.Opacity / 100 * 255), 0, 255);
            if (layer.Kind == WatermarkLayerKind.Image)
            {
                using var logo = logoLoader(layer.ImagePath);
                if (logo is null || logo.Width <= 0) continue;
                var (w, h) = ImageLayerSize(layer, logo.Width, logo.Height, width);
                var rect = LayerRect(layer, w, h, width, height);
                using var image = SKImage.FromBitmap(logo);
                using var paint = new SKPaint { IsAntialias = true, Color = SKColors.White.WithAlpha(alpha) };
                Rotated(canvas, layer, rect, () => canvas.DrawImage(image, rect,
                    new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), paint));
            }
            else
            {
                using var measured = MeasureText(layer, height);
                if (measured is null) continue;
                var bounds = measured.Bounds;
                var rect = LayerRect(layer, bounds.Width, bounds.Height, width, height);
                var color = (SkiaBitmaps.ParseHex(layer.ColorHex) ?? SKColors.White).WithAlpha(alpha);
                using var paint = new SKPaint { IsAntialias = true, Color = color };
                Rotated(canvas, layer, rect, () => canvas.DrawText(layer.Text, rect.Left - bounds.Left, rect.Top - bounds.Top,
                    SKTextAlign.Left, measured.Font, paint));
            }
        }
    }

    private static void Rotated(SKCanvas canvas, WatermarkLayer layer, SKRect rect, Action draw)
    {
        canvas.Save();
        if (layer.Rotation != 0) canvas.RotateDegrees((float)layer.Rotation, rect.MidX, rect.MidY);
        draw();
        canvas.Restore();
    }

    /// <summary>Decodes a logo file as the editor's preview does: through <see cref="Batch.BatchImageLoader"/> (WIC, EXIF
    /// orientation applied) first, else with SkiaSharp; null when it cannot be read.</summary>
    public static SKBitmap? DefaultLogoLoader(string path)
    {
        try { return File.Exists(path) ? Batch.BatchImageLoader.Load(path) : null; }
        catch (Exception) { }
        try { return SKBitmap.Decode(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// <summary>An image layer's size: <see cref="WatermarkLayer.SizePercent"/> of the canvas width, the logo's aspect kept.</summary>
    public static (double Width, double Height) ImageLayerSize(WatermarkLayer layer, int logoWidth, int logoHeight, int canvasWidth)
    {
        var width = Math.Max(canvasWidth * layer.SizePercent / 100.0, 1);
        return (width, logoWidth > 0 ? width * logoHeight / logoWidth : width);
    }

    /// <summary>A text layer measured at its font size (<see cref="WatermarkLayer.SizePercent"/> of the canvas
    /// height); null for empty text. The caller disposes it.</summary>
    public static MeasuredText? MeasureText(WatermarkLayer layer, int canvasHeight)
    {
        if (layer.Text.Length == 0) return null;
        var size = (float)Math.Max(canvasHeight * layer.SizePercent / 100.0, 1);
        return MeasuredText.Create(layer.FontName, layer.Text, size, TextStyle);
    }

    /// <summary>
    /// Where a <paramref name="width"/> × <paramref name="height"/> layer sits on the canvas (before rotation):
    /// the layer's own anchor point on the canvas's anchor point, then moved by the offsets (percent of the
    /// canvas) in the anchor's inward direction (<see cref="WatermarkAnchors.OffsetSign"/>).
    /// </summary>
    public static SKRect LayerRect(WatermarkLayer layer, double width, double height, int canvasWidth, int canvasHeight)
    {
        var (ux, uy) = WatermarkAnchors.UnitPoint(layer.Anchor);
        var (sx, sy) = WatermarkAnchors.OffsetSign(layer.Anchor);
        var left = ux * (canvasWidth - width) + sx * layer.OffsetXPercent / 100 * canvasWidth;
        var top = uy * (canvasHeight - height) + sy * layer.OffsetYPercent / 100 * canvasHeight;
        return SKRect.Create((float)left, (float)top, (float)width, (float)height);
    }
}
