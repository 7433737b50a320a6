/*
 * Checks two strings that BatchSettings derives from its properties. ParametersJson records only
 * the settings that take effect, and OperationSummary is a comma list of the steps a batch will
 * perform. The JSON is parsed with System.Text.Json and checked key by key: camelCase enum names,
 * quality as a fraction, and keys left out when a setting is at its default or does not apply.
 * SaveMode is checked against the original mode.
 */
using System.Text.Json;
using Cyvobex.Core.Batch;
using Cyvobex.Core.Editing;

namespace Cyvobex.Tests.Batch;

public sealed class BatchSettingsTests
{
    private static readonly WatermarkSettings OneLayer = new() { Enabled = true, Layers = [new WatermarkLayer { Text = "©" }] };

    [Fact]
    public void ParametersJsonHoldsOnlyTheSettingsInEffect()
    {
        var settings = new BatchSettings
        {
            Format = ImageOutputFormat.Jpeg,
            Quality = 80,
            ResizeMode = BatchResizeMode.LongEdge,
            ResizeValue = 1600,
            RenameEnabled = true,
            RenamePrefix = "trip_",
            Destination = BatchDestination.CustomFolder,
            OutputFolder = "out",
            Watermark = OneLayer,
            AdjustmentsEnabled = true,
            Adjustments = ImageAdjustments.Identity with { RotationQuarterTurns = 5, Brightness = 0.25 },
        };

        var p = JsonDocument.Parse(settings.ParametersJson).RootElement;
        // Enum values are written in camelCase, so Jpeg becomes jpeg, CustomFolder becomes
        // customFolder and LongEdge becomes longEdge.
        Assert.Equal("jpeg", p.GetProperty("format").GetString());
        Assert.Equal("customFolder", p.GetProperty("destination").GetString());
        Assert.False(p.TryGetProperty("originalMode", out _)); // only for the original folder
        // Quality 80 is stored as the fraction 0.8.
        Assert.Equal(0.8, p.GetProperty("quality").GetDouble());
        Assert.Equal("longEdge", p.GetProperty("resizeMode").GetString());
        Assert.Equal(1600, p.GetProperty("resizeValue").GetInt32());
        Assert.Equal("trip_", p.GetProperty("renamePrefix").GetString());
        Assert.Equal(1, p.GetProperty("watermarkLayers").GetInt32());
        // Five quarter turns are 450 degrees, reduced to 90.
        Assert.Equal(90, p.GetProperty("rotationDegrees").GetInt32());
        Assert.Equal(0.25, p.GetProperty("brightness").GetDouble());
        Assert.False(p.TryGetProperty("contrast", out _)); // left at its default

        // Lossless, kept in place: no quality, the original mode is named.
        var plain = JsonDocument.Parse(new BatchSettings { Format = ImageOutputFormat.Png }.ParametersJson).RootElement;
        // The whole key list is compared, so the order format, destination, originalMode is fixed
        // too.
        Assert.Equal(["format", "destination", "originalMode"], plain.EnumerateObject().Select(x => x.Name));
        Assert.Equal("replace", plain.GetProperty("originalMode").GetString());
        // SaveMode follows OriginalMode: the default, replace, gives overwrite, and KeepBoth gives
        // copy.
        Assert.Equal("overwrite", new BatchSettings().SaveMode);
        Assert.Equal("copy", new BatchSettings { OriginalMode = BatchOriginalMode.KeepBoth }.SaveMode);
    }

    [Fact]
    public void OperationSummaryNamesEachStepAndFallsBackToExport()
    {
        // With no step set, the summary is export.
        Assert.Equal("export", new BatchSettings().OperationSummary);
        Assert.Equal("convert,resize", new BatchSettings { Format = ImageOutputFormat.Png, ResizeMode = BatchResizeMode.Percent }.OperationSummary);
        Assert.Equal("compress", new BatchSettings { RecompressOriginal = true }.OperationSummary);
        // WebP brings both convert and compress. The steps keep the fixed order convert, compress,
        // rename, watermark, adjust.
        Assert.Equal("convert,compress,rename,watermark,adjust", new BatchSettings
        {
            Format = ImageOutputFormat.WebP,
            RenameEnabled = true,
            Watermark = OneLayer,
            AdjustmentsEnabled = true,
            Adjustments = ImageAdjustments.Identity with { Contrast = 1.2 },
        }.OperationSummary);

        // Switched on but nothing set, or a watermark with no layers: nothing done.
        Assert.Equal("export", new BatchSettings
        {
            AdjustmentsEnabled = true,
            Watermark = new WatermarkSettings { Enabled = true },
        }.OperationSummary);
    }
}
