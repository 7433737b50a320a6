/*
 * Checks ExternalRequest on four points. Launch arguments become a mode plus absolute paths. A
 * request survives Serialize and TryParse. The legacy bare-array form is still read while unknown
 * forms give null. Coalesce merges neighbouring requests of one mode.
 */
using Cyvobex.Core.Integration;

namespace Cyvobex.Tests.Integration;

public sealed class ExternalRequestTests
{
    /// <summary>
    /// Relative arguments are combined with this directory.
    /// </summary>
    private static readonly string Cwd = Path.GetTempPath();

    [Fact]
    public void ALaunchLineBecomesARequestThatTravelsWhole()
    {
        // The surrounding quotes of the third argument are stripped before it is made absolute.
        var request = ExternalRequest.FromArgs(["--resize", "a.jpg", "\"b c.png\""], Cwd);

        Assert.Equal(ExternalMode.Resize, request.Mode);
        Assert.Equal([Path.Combine(Cwd, "a.jpg"), Path.Combine(Cwd, "b c.png")], request.Paths);
        var back = ExternalRequest.TryParse(request.Serialize())!;
        Assert.Equal(request.Mode, back.Mode);
        Assert.Equal(request.Paths, back.Paths);
    }

    [Fact]
    public void TheFirstKnownSwitchWinsAndOtherDashesAreSkipped()
    {
        // Matching ignores case. --verbose and -x are skipped as unknown, --batch loses to the
        // earlier --CONVERT, and the blank argument is dropped.
        var request = ExternalRequest.FromArgs(["--verbose", "--CONVERT", "--batch", "-x", " ", "a.jpg"], Cwd);

        Assert.Equal(ExternalMode.Convert, request.Mode);
        Assert.Equal([Path.Combine(Cwd, "a.jpg")], request.Paths);
        Assert.Equal(ExternalMode.Open, ExternalRequest.FromArgs(["a.jpg"], Cwd).Mode);
    }

    [Fact]
    public void ParseTakesTheLegacyArrayAndRefusesWhatItDoesNotKnow()
    {
        // Null and empty entries of the array are dropped.
        var legacy = ExternalRequest.TryParse("""["/a.jpg", null, ""]""")!;
        Assert.Equal(ExternalMode.Open, legacy.Mode);
        Assert.Equal(["/a.jpg"], legacy.Paths);

        // These v1 objects are refused: one lists no paths, the next lacks the paths member.
        Assert.Null(ExternalRequest.TryParse("""{"v":1,"mode":"Batch","paths":[]}"""));
        Assert.Null(ExternalRequest.TryParse("""{"v":1,"mode":"open"}"""));
        Assert.Null(ExternalRequest.TryParse("{not json"));
        Assert.Null(ExternalRequest.TryParse(""));
    }

    [Fact]
    public void CoalesceMergesRunsOfOneModeWithoutDuplicates()
    {
        // The first two Batch requests merge to /a.jpg and /b.jpg, with duplicates compared
        // ignoring case and the first spelling kept. The Open request breaks the run, so the last
        // Batch stays apart.
        var merged = ExternalRequest.Coalesce([
            new(ExternalMode.Batch, ["/a.jpg", "/A.JPG"]),
            new(ExternalMode.Batch, ["/b.jpg", "/a.jpg"]),
            new(ExternalMode.Open, ["/c.jpg"]),
            new(ExternalMode.Batch, ["/d.jpg"]),
        ]);

        Assert.Equal([ExternalMode.Batch, ExternalMode.Open, ExternalMode.Batch], merged.Select(r => r.Mode));
        Assert.Equal(["/a.jpg", "/b.jpg"], merged[0].Paths);
    }
}
