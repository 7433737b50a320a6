/*
 * Checks RenamePlanner on names alone: the exists and photo delegates answer the disk and metadata
 * questions, so nothing is read from Folder. It covers template names with a counter and a taken
 * date, conflicts within the batch and on disk, and a bad regex that stops every rename.
 */
using Cyvobex.Core.Rename;

namespace Cyvobex.Tests.Rename;

public sealed class RenamePlannerTests
{
    private static readonly DateTime Modified = new(2023, 1, 2, 3, 4, 5);
    private static readonly string Folder = Path.Combine(Path.GetTempPath(), "cyvobex-rename");

    /// <summary>
    /// Both times are Modified, so a file with no taken date falls back to it.
    /// </summary>
    private static RenameInput File(string name) => new(Path.Combine(Folder, name), false, Modified, Modified);

    [Fact]
    public void TemplateNamesEachFileWithCounterAndTakenDate()
    {
        // NameOnly keeps each extension as written, so .JPG stays upper case. The counter starts
        // at 1 and pads to three digits.
        var rules = new RenameRules { Replace = "$YYYY-$MM_${start=1,padding=3}", Scope = RenameScope.NameOnly };
        var taken = new PhotoMetadata { Taken = new DateTime(2024, 5, 6) };

        // c.txt is unchecked, so it keeps its name and is marked Skipped.
        var plan = RenamePlanner.Plan([File("a.JPG"), File("b.jpg"), File("c.txt") with { Checked = false }], rules,
            exists: _ => false, photo: p => p.EndsWith("a.JPG") ? taken : PhotoMetadata.Empty);

        Assert.Null(plan.RuleError);
        Assert.Equal(["2024-05_001.JPG", "2023-01_002.jpg", "c.txt"], plan.Items.Select(i => i.NewName));
        Assert.False(plan.Items[0].UsedTakenFallback);
        Assert.True(plan.Items[1].UsedTakenFallback); // no EXIF date: the modified time stands in
        Assert.Equal(RenameStatus.Skipped, plan.Items[2].Status);
        // Only the two checked files count.
        Assert.Equal(2, plan.RenameCount);
    }

    [Fact]
    public void SameNameInTheBatchAndNamesOnDiskAreConflicts()
    {
        var rules = new RenameRules { Find = "photo", Replace = "pic", Case = RenameCase.Lower };
        var taken = Path.Combine(Folder, "pic-2.jpg");

        var plan = RenamePlanner.Plan([File("photo.jpg"), File("PHOTO.jpg"), File("photo-2.jpg"), File("pic-3.jpg")], rules,
            exists: p => p.Equals(taken, StringComparison.OrdinalIgnoreCase));

        // photo.jpg and PHOTO.jpg collide with each other. photo-2.jpg becomes pic-2.jpg, which
        // exists reports as on disk. pic-3.jpg holds no "photo", so it is Unchanged.
        Assert.Equal([RenameStatus.ConflictInBatch, RenameStatus.ConflictInBatch, RenameStatus.ConflictOnDisk, RenameStatus.Unchanged],
            plan.Items.Select(i => i.Status));
        Assert.Equal(3, plan.ConflictCount);
        // Neither conflicting nor unchanged items are renamed.
        Assert.Empty(plan.ToRename);
    }

    [Fact]
    public void BadRegexStopsTheWholeBatch()
    {
        // An invalid pattern is reported in RuleError instead of throwing, and each item stays
        // Unchanged.
        var plan = RenamePlanner.Plan([File("a.jpg")], new RenameRules { Find = "(", UseRegex = true, Replace = "x" }, _ => false);

        Assert.NotNull(plan.RuleError);
        Assert.Equal(RenameStatus.Unchanged, Assert.Single(plan.Items).Status);
    }
}
