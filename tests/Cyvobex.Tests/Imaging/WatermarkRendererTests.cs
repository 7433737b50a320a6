/*
 * Checks that WatermarkRenderer draws image and text layers at their anchor on a new bitmap and
 * disposes the bitmap returned by the logo loader. Also checks that the default loader decodes a
 * file or gives null for a missing one.
 */
using Cyvobex.Core.Editing;
using SkiaSharp;

namespace Cyvobex.Tests.Imaging;

public sealed class WatermarkRendererTests
{
    /// <summary>
    /// Scans the half-open rectangle [x0, x1) × [y0, y1) and reports whether any pixel has red
    /// above 128. On a black source, that means something light was drawn there.
    /// </summary>
    private static bool AnyBright(SKBitmap bitmap, int x0, int y0, int x1, int y1)
    {
        for (var y = y0; y < y1; y++)
            for (var x = x0; x < x1; x++)
                if (bitmap.GetPixel(x, y).Red > 128) return true;
        return false;
    }

    [Fact]
    public void ImageLayerIsDrawnAtItsAnchorAndTheLogoIsDisposed()
    {
        using var source = TestImages.Filled(200, 100, SKColors.Black);
        // Captured so the test can check, after Apply, that the loader's bitmap was disposed.
        SKBitmap? logo = null;
        var layer = new WatermarkLayer
        {
            Kind = WatermarkLayerKind.Image, ImagePath = "logo.png", Anchor = WatermarkAnchor.TopLeft,
            OffsetXPercent = 0, OffsetYPercent = 0, SizePercent = 25, Opacity = 100,
        };

        // The loader returns the 10 × 10 red logo, which Apply scales by SizePercent.
        using var output = WatermarkRenderer.Apply(source, [layer], _ =>
        {
            logo = new SKBitmap(10, 10);
            logo.Erase(SKColors.Red);
            return logo;
        });

        Assert.Equal(SKColors.Red, output.GetPixel(10, 10));   // 50 × 50 logo in the top-left corner
        // The size follows the source width: 25 % of 200 is 50, so x = 60 lies past the logo.
        Assert.Equal(SKColors.Black, output.GetPixel(60, 10));
        Assert.Equal(SKColors.Black, output.GetPixel(150, 80));
        // A zero handle means Apply disposed the loaded bitmap.
        Assert.Equal(IntPtr.Zero, logo!.Handle);
        Assert.Equal(SKColors.Black, source.GetPixel(10, 10)); // the source is untouched
    }

    [Fact]
    public void TheDefaultLogoLoaderFallsBackToSkiaWhereWicCannotReadAndSkipsAMissingFile()
    {
        string path = Path.Combine(Path.GetTempPath(), $"cyvobex-logo-{Guid.NewGuid():N}.png");
        using (var red = TestImages.Filled(10, 10, SKColors.Red)) File.WriteAllBytes(path, red.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        try
        {
            using var logo = WatermarkRenderer.DefaultLogoLoader(path);   // no WIC on Linux: Skia decodes it
            Assert.Equal(SKColors.Red, logo!.GetPixel(5, 5));
            // A missing file gives null rather than an exception.
            Assert.Null(WatermarkRenderer.DefaultLogoLoader(path + ".gone"));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void TextLayerIsDrawnAtTheBottomRightAnchor()
    {
        using var source = TestImages.Filled(200, 100, SKColors.Black);
        var layer = new WatermarkLayer
        {
            Kind = WatermarkLayerKind.Text, Text = "WM", ColorHex = "#FFFFFF", Anchor = WatermarkAnchor.BottomRight,
            OffsetXPercent = 5, OffsetYPercent = 5, SizePercent = 20, Opacity = 100,
        };

        using var output = WatermarkRenderer.Apply(source, [layer]);

        // Needs a font: on Linux fontconfig and a font (e.g. fonts-dejavu-core) must be installed.
        Assert.True(AnyBright(output, 100, 50, 200, 100), "no text in the bottom-right quarter (is a font installed?)");
        // With 5 % offsets from the bottom-right, the top-left quarter stays dark.
        Assert.False(AnyBright(output, 0, 0, 100, 50));
    }
}
