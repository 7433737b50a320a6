using SkiaSharp;

namespace Cyvobex.Core.Editing;

/// <summary>Realtime color suggestions. Rotation and flips remain repair-only manual adjustments.</summary>
public static class ImageEnhancer
{
    /// <summary>Suggested parameters: brightness derived from the average color's luminance, plus
    /// fixed contrast and saturation boosts.</summary>
    public static ImageAdjustments Suggest(SKBitmap image)
    {
        var (r, g, b) = AverageColor(image);
        // Weighted luminance in 0..1. Example: a luminance of 0.2 gives a brightness of 0.15; the
        // result is clamped to ±0.25.
        var lum = (0.299 * r + 0.587 * g + 0.114 * b) / 255.0;
        return new ImageAdjustments
        {
            Brightness = Math.Clamp((0.5 - lum) * 0.5, -0.25, 0.25),
            Contrast = 1.1,
            Saturation = 1.15,
        };
    }

    /// <summary>Average of the first three channels over all pixels of the working-format copy.</summary>
    public static (double R, double G, double B) AverageColor(SKBitmap image)
    {
        using var working = SkiaBitmaps.ToWorkingFormat(image);
        var pixels = working.GetPixelSpan();
        var count = working.Width * working.Height;
        // An empty image returns black instead of dividing by zero.
        if (count == 0) return (0, 0, 0);
        long sr = 0, sg = 0, sb = 0;
        // Steps 4 bytes per pixel; the fourth byte is never summed.
        for (var i = 0; i < pixels.Length; i += 4)
        {
            sr += pixels[i];
            sg += pixels[i + 1];
            sb += pixels[i + 2];
        }
        return (sr / (double)count, sg / (double)count, sb / (double)count);
    }
}
