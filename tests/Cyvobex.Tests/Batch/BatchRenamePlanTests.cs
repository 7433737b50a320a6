using Cyvobex.Core.Rename;

namespace Cyvobex.Tests.Batch;

/// <summary>Planning as the batch rename window does it: inputs read from disk, EXIF through the real reader, the real disk asked for names.</summary>
public sealed class BatchRenamePlanTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("cyvobex-rename-").FullName;

    public void Dispose() => Directory.Delete(dir, recursive: true);

    private string Make(string name)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, "not a photo");
        // The fixed modified time gives every file the same year and month in its new name.
        File.SetLastWriteTime(path, new DateTime(2022, 3, 4, 5, 6, 7));
        return path;
    }

    /// <summary>
    /// Builds the inputs from disk and reads EXIF through the real reader, so the planner sees what
    /// the window would.
    /// </summary>
    private static RenamePlan Plan(IEnumerable<(string Path, bool IsFolder)> entries, RenameRules rules) =>
        RenamePlanner.Plan(entries.Select(e => RenameInput.FromDisk(e.Path, e.IsFolder)).ToList(), rules,
            photo: PhotoMetadataReader.Read);

    [Fact]
    public void FileTimesStandInForTakenDatesAndNamesOnDiskConflict()
    {
        var folder = Directory.CreateDirectory(Path.Combine(dir, "album")).FullName;
        // Takes the name the second file is planned to get.
        Make("2022-03_3.jpg");
        // The counter starts at 2. Folders are left out, so the folder is skipped and keeps its
        // name.
        var rules = new RenameRules { Replace = "$YYYY-$MM_${start=2}", Scope = RenameScope.NameOnly, IncludeFolders = false };

        var plan = Plan([(Make("1.jpg"), false), (Make("2.jpg"), false), (folder, true)], rules);

        Assert.Equal(["2022-03_2.jpg", "2022-03_3.jpg", "album"], plan.Items.Select(i => i.NewName));
        Assert.Equal([RenameStatus.Rename, RenameStatus.ConflictOnDisk, RenameStatus.Skipped], plan.Items.Select(i => i.Status));
        Assert.True(plan.Items[0].UsedTakenFallback); // no EXIF in the file: its modified time is used
        // Only the first file is actually renamed.
        Assert.Single(plan.ToRename);
    }

    [Fact]
    public void ANameFreedByTheBatchIsNotAConflictUntilItsOwnerIsBlocked()
    {
        var batch = new[] { (Make("1.jpg"), false), (Make("2.jpg"), false) };
        var rules = new RenameRules { Replace = "${start=2}", Scope = RenameScope.NameOnly };

        // 1 → 2 and 2 → 3: "2.jpg" is leaving, so both go ahead.
        Assert.All(Plan(batch, rules).Items, i => Assert.Equal(RenameStatus.Rename, i.Status));

        // With a "3.jpg" already there, 2 stays, and so 1 has nowhere to go either.
        Make("3.jpg");
        var blocked = Plan(batch, rules);
        Assert.All(blocked.Items, i => Assert.Equal(RenameStatus.ConflictOnDisk, i.Status));
        // The count includes the file blocked by the chain, not just the one facing the existing
        // name.
        Assert.Equal(2, blocked.ConflictCount);
    }
}
