/*
 * Checks that each viewer edit renders as expected and that the parameters JSON it records agrees
 * with what was drawn. The three edits are an adjustment that combines a left quarter turn with a
 * flip, a crop frame drawn on a scaled-down view and mapped to full-resolution pixels, and markup
 * burned into a copy of the source. Read parses the JSON so single properties can be checked.
 */
using System.Text.Json;
using Cyvobex.Core.Editing;
using SkiaSharp;
using static Cyvobex.Tests.Imaging.TestImages;

namespace Cyvobex.Tests.Editing;

/// <summary>What each viewer edit's save rests on: the renderer as the mode calls it and the export parameters it records.</summary>
public sealed class EditSaveTests
{
    private static JsonElement Read(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void AdjustSaveRecordsTheTotalTurnAndTheFlipItRendered()
    {
        // Rotate left once, then flip horizontally (what the panel's buttons set).
        var a = ImageAdjustments.Identity with { RotationQuarterTurns = -1, FlipHorizontal = true, RotationCanvasMode = RotationCanvasMode.CropToFill };
        using var source = Filled(4, 2, SKColors.Black);
        source.SetPixel(0, 0, SKColors.Red);

        using var output = AdjustmentRenderer.Apply(source, a);
        // The turn is recorded as -90 degrees, and the untouched contrast as its neutral 1.
        var json = Read(a.ToExportParametersJson());

        Assert.Equal((2, 4), (output.Width, output.Height));
        Assert.Equal(SKColors.Red, output.GetPixel(1, 3)); // top-left turns to bottom-left, then mirrors to bottom-right
        Assert.Equal(-90, json.GetProperty("rotationDegrees").GetDouble());
        Assert.Equal("cropToFill", json.GetProperty("rotationCanvasMode").GetString());
        Assert.True(json.GetProperty("flipHorizontal").GetBoolean());
        Assert.False(json.GetProperty("flipVertical").GetBoolean());
        Assert.Equal(1, json.GetProperty("contrast").GetDouble());
    }

    [Fact]
    public void CropSaveMapsTheViewFrameOntoTheFullDecode()
    {
        // The frame is drawn on a 100 x 50 view of a 200 x 100 picture.
        using var full = Filled(200, 100, SKColors.White);
        full.SetPixel(20, 10, SKColors.Red);
        var frame = new SKRect(10, 5, 60, 30);

        // The view is half the picture's size in each direction, so the frame (10,5)-(60,30)
        // scales by 2 to (20,10)-(120,60). That is a 100 x 50 rectangle whose top-left pixel is
        // the red one.
        var rect = ImageCrop.ResolvePixelRect(ImageCrop.ScaleFromDisplay(frame, new SKSize(100, 50), new SKSizeI(200, 100)), 200, 100);
        using var cropped = ImageCrop.Crop(full, rect);
        var json = Read(ImageCrop.ToExportParametersJson(rect));

        Assert.Equal((100, 50), (cropped.Width, cropped.Height));
        Assert.Equal(SKColors.Red, cropped.GetPixel(0, 0));
        Assert.Equal((20, 10, 100, 50), (json.GetProperty("x").GetInt32(), json.GetProperty("y").GetInt32(),
            json.GetProperty("width").GetInt32(), json.GetProperty("height").GetInt32()));
        // A zero-width view gives no scale factor, so the mapping throws EditingException.
        Assert.Throws<EditingException>(() => ImageCrop.ScaleFromDisplay(frame, new SKSize(0, 50), new SKSizeI(200, 100)));
    }

    [Fact]
    public void MarkupSaveBurnsArrowAndFreehandAndCountsThem()
    {
        using var source = Filled(100, 100, SKColors.White);
        // Only the arrow and the freehand stroke are expected to draw. The count of 2 passed to
        // the JSON leaves out the empty text.
        MarkupAnnotation[] annotations =
        [
            new() { Kind = MarkupTool.Arrow, StartPoint = new SKPoint(10, 50), EndPoint = new SKPoint(90, 50), ColorHex = "#0000FF", LineWidth = 4 },
            new() { Kind = MarkupTool.Freehand, Points = [new SKPoint(10, 10), new SKPoint(50, 12), new SKPoint(90, 10)], ColorHex = "#00FF00", LineWidth = 4 },
            new() { Kind = MarkupTool.Text, StartPoint = new SKPoint(10, 80), Text = "" },
        ];

        using var output = MarkupRenderer.Apply(source, annotations);

        // (40,50) lies on the horizontal arrow shaft, which runs from x 10 to x 90 with a width of
        // 4.
        Assert.Equal(SKColors.Blue, output.GetPixel(40, 50));
        Assert.Equal(SKColors.Lime, output.GetPixel(30, 11)); // on the smoothed stroke
        Assert.Equal(SKColors.White, output.GetPixel(12, 84)); // an empty text draws no box
        Assert.Equal(2, Read(MarkupRenderer.ToExportParametersJson(2)).GetProperty("annotationCount").GetInt32());
    }
}
