/*
 * Checks that MarkupRenderer draws annotations into a new bitmap in image pixel coordinates. Also
 * checks that ImageCrop cuts a pixel rectangle and throws EditingException when the rectangle lies
 * outside the source.
 */
using Cyvobex.Core.Editing;
using SkiaSharp;
using static Cyvobex.Tests.Imaging.TestImages;

namespace Cyvobex.Tests.Imaging;

public sealed class MarkupAndCropTests
{
    [Fact]
    public void MarkupDrawsAnnotationsInImagePixels()
    {
        using var source = Filled(100, 100, SKColors.White);
        MarkupAnnotation[] annotations =
        [
            new() { Kind = MarkupTool.Rectangle, StartPoint = new SKPoint(20, 20), EndPoint = new SKPoint(80, 80), ColorHex = "#0000FF", LineWidth = 4 },
        ];

        using var output = MarkupRenderer.Apply(source, annotations);

        Assert.Equal(SKColors.Blue, output.GetPixel(20, 50)); // on the left edge of the stroke
        Assert.Equal(SKColors.White, output.GetPixel(50, 50)); // the inside is not filled
        // Apply draws on a copy, so the source keeps its white pixel.
        Assert.Equal(SKColors.White, source.GetPixel(20, 50));
    }

    [Fact]
    public void CropTakesThePixelRect()
    {
        using var source = Filled(50, 40, SKColors.White);
        source.SetPixel(10, 5, SKColors.Red);

        using var cropped = ImageCrop.Crop(source, new SKRect(10, 5, 30.4f, 25));

        // 30.4 − 10 rounds out to 21 columns; 25 − 5 gives 20 rows.
        Assert.Equal((21, 20), (cropped.Width, cropped.Height)); // the fractional edge rounds outward
        Assert.Equal(SKColors.Red, cropped.GetPixel(0, 0));
        // The rectangle starts at x = 60, past the 50-pixel width.
        Assert.Throws<EditingException>(() => ImageCrop.Crop(source, new SKRect(60, 0, 70, 10)));
    }
}
