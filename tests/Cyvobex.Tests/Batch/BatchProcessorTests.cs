/*
 * Checks how BatchProcessor plans output names and sizes. An exists delegate stands in for the
 * disk, so each case depends only on the paths given. PlanOutputs is checked for in-place
 * replacement, where names that clash inside the batch get numbered suffixes, and for copies to a
 * folder, where names already taken are avoided. TargetSize is checked for each resize rule, the
 * upscale cap, quarter turns and the cases that need no resize.
 */
using Cyvobex.Core.Batch;
using Cyvobex.Core.Editing;

namespace Cyvobex.Tests.Batch;

public sealed class BatchProcessorTests
{
    /// <summary>
    /// Nothing here creates this folder. The paths are only combined and compared.
    /// </summary>
    private static readonly string Folder = Path.Combine(Path.GetTempPath(), "cyvobex-batch");

    private static string In(string name) => Path.Combine(Folder, name);

    [Fact]
    public void ReplacingInPlaceNumbersSameNamesWithinTheBatch()
    {
        // The disk is not asked: each output takes its original's place.
        var plans = BatchProcessor.PlanOutputs([In("a.png"), In("a.bmp"), In("b.jpg")],
            new BatchSettings { Format = ImageOutputFormat.Jpeg }, exists: _ => true);

        // a.png and a.bmp both become a.jpg, so the second takes the (1) suffix. b.jpg keeps its
        // name because it takes its own source's place.
        Assert.Equal(["a.jpg", "a (1).jpg", "b.jpg"], plans.Select(p => p.OutputName));
        Assert.All(plans, p => Assert.True(p.IsReplace));
        Assert.Equal(In("a (1).jpg"), plans[1].OutputPath);
    }

    [Fact]
    public void CopiesToAFolderTakeFreeNamesAndRenameNumbersFollowTheSources()
    {
        var output = Path.Combine(Folder, "out");
        var onDisk = Path.Combine(output, "trip_01.png");
        var settings = new BatchSettings
        {
            Destination = BatchDestination.CustomFolder,
            OutputFolder = output,
            RenameEnabled = true,
            RenamePrefix = "trip_",
            RenameStartNumber = 1,
            RenameDigits = 2,
        };

        var plans = BatchProcessor.PlanOutputs([In("x.png"), Path.Combine(Folder, "sub", "y.heic")], settings,
            exists: p => p.Equals(onDisk, StringComparison.OrdinalIgnoreCase));

        // trip_01.png is already on disk, so x.png gets the suffix. y.heic still takes number 02
        // because the counter follows source order, and it lands in the output folder though it
        // came from a subfolder.
        Assert.Equal(["trip_01 (1).png", "trip_02.heic"], plans.Select(p => p.OutputName));
        Assert.All(plans, p => Assert.Equal(output, p.Folder));
        Assert.All(plans, p => Assert.False(p.IsReplace));
    }

    [Fact]
    public void TargetSizeScalesByTheRuleAndCapsUpscaling()
    {
        // 4000×3000 with a long edge of 1000 scales by 0.25 to 1000×750.
        Assert.Equal((1000, 750, false), BatchProcessor.TargetSize(4000, 3000, new BatchSettings { ResizeMode = BatchResizeMode.LongEdge, ResizeValue = 1000 }));
        Assert.Equal((200, 100, false), BatchProcessor.TargetSize(400, 200, new BatchSettings { ResizeMode = BatchResizeMode.Percent, ResizeValue = 50 }));
        // A width of 5000 from 500 would be a 10× upscale. The result, 1500×1200, is 3×, and the
        // third value is true only in this capped case.
        Assert.Equal((1500, 1200, true), BatchProcessor.TargetSize(500, 400, new BatchSettings { ResizeMode = BatchResizeMode.Width, ResizeValue = 5000 }));

        // A quarter turn swaps the sides the rule measures: the output is 200 wide before scaling.
        var turned = new BatchSettings
        {
            ResizeMode = BatchResizeMode.Height,
            ResizeValue = 800,
            AdjustmentsEnabled = true,
            Adjustments = ImageAdjustments.Identity with { RotationQuarterTurns = 1 },
        };
        // Turned, the image is 200×400, so a height of 800 doubles it to 400×800.
        Assert.Equal((400, 800, false), BatchProcessor.TargetSize(400, 200, turned));

        // Null means no resize: no rule is set, the percent is 100, or the width equals the
        // source's 400.
        Assert.Null(BatchProcessor.TargetSize(400, 200, new BatchSettings()));
        Assert.Null(BatchProcessor.TargetSize(400, 200, new BatchSettings { ResizeMode = BatchResizeMode.Percent, ResizeValue = 100 }));
        Assert.Null(BatchProcessor.TargetSize(400, 200, new BatchSettings { ResizeMode = BatchResizeMode.Width, ResizeValue = 400 }));
    }
}
