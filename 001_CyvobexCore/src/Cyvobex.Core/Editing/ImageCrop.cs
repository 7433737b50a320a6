using System.Text.Json;
using Cyvobex.Core.Localization;
using SkiaSharp;

namespace Cyvobex.Core.Editing;

/// <summary>Crop on a full-resolution bitmap. The source is never modified.</summary>
public static class ImageCrop
{
    public static IReadOnlyList<string> EditableExtensions { get; } =
        ["jpg", "jpeg", "png", "heic", "heif", "webp", "tiff", "tif", "bmp"];

    public static bool CanEdit(string path)
    {
        // ".JPG" becomes "jpg", so matching ignores case and the leading dot.
        var extension = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        return EditableExtensions.Contains(extension);
    }

    /// <summary>Maps a rectangle measured in display coordinates (full image drawn into displaySize)
    /// back to full-resolution pixel coordinates. The exact rational relation survives display scaling;
    /// duplicate ceil/floor here would turn a 2x2 edit into 3x3. <see cref="ResolvePixelRect"/> owns
    /// the authoritative 1..image-size rounding.</summary>
    public static SKRect ScaleFromDisplay(SKRect rectInDisplay, SKSize displaySize, SKSizeI fullSize)
    {
        if (displaySize.Width <= 0 || displaySize.Height <= 0)
            throw new EditingException(Loc.L("无效的显示尺寸"));
        // A 4000-pixel-wide image drawn 800 wide gives fx = 5, so display x 10.5 maps to 52.5.
        var fx = fullSize.Width / displaySize.Width;
        var fy = fullSize.Height / displaySize.Height;
        return new SKRect(
            rectInDisplay.Left * fx,
            rectInDisplay.Top * fy,
            rectInDisplay.Right * fx,
            rectInDisplay.Bottom * fy);
    }

    public static SKRectI ResolvePixelRect(SKRect rect, int imageWidth, int imageHeight)
    {
        // Standardized swaps reversed edges, so a rectangle dragged up or left still resolves.
        var normalized = rect.Standardized;
        // Near edges floor and far edges ceil so the pixel rect covers every touched pixel;
        // 1.2..3.4 becomes 1..4, width 3.
        var left = (int)Math.Floor(normalized.Left);
        var top = (int)Math.Floor(normalized.Top);
        var right = (int)Math.Ceiling(normalized.Right);
        var bottom = (int)Math.Ceiling(normalized.Bottom);
        // Clamping after rounding trims a selection that spills past the image; one lying wholly
        // outside ends with no width and throws below.
        left = Math.Max(left, 0);
        top = Math.Max(top, 0);
        right = Math.Min(right, imageWidth);
        bottom = Math.Min(bottom, imageHeight);
        if (right - left < 1 || bottom - top < 1)
            throw new EditingException(Loc.L("裁剪范围太小"));
        return new SKRectI(left, top, right, bottom);
    }

    public static SKBitmap Crop(SKBitmap source, SKRect pixelRect)
    {
        var rect = ResolvePixelRect(pixelRect, source.Width, source.Height);
        var output = new SKBitmap(SkiaBitmaps.WorkingInfo(rect.Width, rect.Height, source.ColorSpace));
        using var canvas = new SKCanvas(output);
        canvas.Clear(SKColors.Transparent);
        // Src copies pixels and alpha as-is instead of blending them over the cleared canvas.
        using var paint = new SKPaint { BlendMode = SKBlendMode.Src };
        canvas.DrawBitmap(source, rect,
            new SKRect(0, 0, rect.Width, rect.Height), paint);
        canvas.Flush();
        return output;
    }

    /// <summary>Canonical export_parameters for a crop edit. The integer rect is what apply re-uses,
    /// so the same editor state always produces the same JSON: no duplicate or unstable ordering.</summary>
    public static string ToExportParametersJson(SKRectI r)
    {
        var dict = new Dictionary<string, int>
        {
            ["x"] = r.Left,
            ["y"] = r.Top,
            ["width"] = r.Width,
            ["height"] = r.Height,
        };
        return JsonSerializer.Serialize(dict);
    }
}
