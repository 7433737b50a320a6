/*
 * Checks AdjustmentRenderer.Apply on small solid bitmaps: the output size under each rotation
 * canvas mode, where a marked pixel goes under a flip or a quarter turn, and how brightness shifts
 * the channel values. For free rotation, the size is compared with ImageAdjustments.OutputSize, so
 * the renderer and that calculation must agree.
 */
using Cyvobex.Core.Editing;
using SkiaSharp;
using static Cyvobex.Tests.Imaging.TestImages;

namespace Cyvobex.Tests.Imaging;

public sealed class AdjustmentRendererTests
{
    [Fact]
    public void OutputSizeFollowsTheCanvasMode()
    {
        using var source = Filled(40, 20, SKColors.Gray);
        using var quarter = AdjustmentRenderer.Apply(source, new ImageAdjustments { RotationQuarterTurns = 1 });
        // A quarter turn swaps 40 x 20 to 20 x 40.
        Assert.Equal((20, 40), (quarter.Width, quarter.Height));

        var full = new ImageAdjustments { RotationDegrees = 30, RotationCanvasMode = RotationCanvasMode.FullCanvas };
        using var fullCanvas = AdjustmentRenderer.Apply(source, full);
        Assert.Equal(full.OutputSize(40, 20), (fullCanvas.Width, fullCanvas.Height));
        // At 30 degrees, the full canvas must enclose the turned rectangle, so it grows past both
        // source sides. Crop-to-fill instead shrinks below both.
        Assert.True(fullCanvas.Width > 40 && fullCanvas.Height > 20);
        Assert.Equal(0, fullCanvas.GetPixel(0, 0).Alpha); // corners outside the rotated image stay transparent

        var fill = full with { RotationCanvasMode = RotationCanvasMode.CropToFill };
        using var cropped = AdjustmentRenderer.Apply(source, fill);
        Assert.Equal(fill.OutputSize(40, 20), (cropped.Width, cropped.Height));
        Assert.True(cropped.Width < 40 && cropped.Height < 20);
        Assert.Equal(255, cropped.GetPixel(0, 0).Alpha); // every output pixel is covered
    }

    [Fact]
    public void QuarterTurnAndFlipMoveAMarkedPixel()
    {
        using var source = Filled(4, 2, SKColors.Black);
        source.SetPixel(0, 0, SKColors.Red);

        using var flipped = AdjustmentRenderer.Apply(source, new ImageAdjustments { FlipHorizontal = true });
        // A horizontal flip of a 4-pixel-wide image moves x 0 to x 3.
        Assert.Equal(SKColors.Red, flipped.GetPixel(3, 0));
        Assert.Equal(SKColors.Black, flipped.GetPixel(0, 0));

        using var turned = AdjustmentRenderer.Apply(source, new ImageAdjustments { RotationQuarterTurns = 1 });
        Assert.Equal(SKColors.Red, turned.GetPixel(1, 0)); // top-left goes to top-right on a clockwise turn
    }

    [Fact]
    public void BrightnessRaisesEveryChannel()
    {
        using var source = Filled(2, 2, new SKColor(100, 100, 100));
        using var brighter = AdjustmentRenderer.Apply(source, new ImageAdjustments { Brightness = 0.2 });
        // 0.2 * 255 is 51, so the target is about 151. The range leaves room for rounding.
        var pixel = brighter.GetPixel(1, 1);
        Assert.InRange(pixel.Red, 145, 160); // 100 + 0.2 * 255
        Assert.Equal(pixel.Red, pixel.Blue);
    }
}
