/*
 * Checks FileTransfer.PlanAsync, which works out where each copied or moved source will land
 * before anything is transferred. Each test runs in a temp folder with a FileOpsEnvironment whose
 * SameVolume returns true. Plan wraps a synchronous answer callback into the async conflict
 * prompt. Unasked throws, so a test that passes it proves no question was asked. The resulting
 * plan has items with a Destination and a ReplaceExisting flag, failures with a kind, a Cancelled
 * flag and a flag for confirming many items.
 */
using Cyvobex.Core.FileOps;

namespace Cyvobex.Tests.FileOps;

public sealed class TransferPlanTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("cyvobex-plan-").FullName;
    private readonly FileOpsEnvironment env;

    public TransferPlanTests() => env = new FileOpsEnvironment
    {
        RecycleBin = new RecycleBin(), LocalBackupStagingRoot = Path.Combine(dir, "staging"), SameVolume = (_, _) => true,
    };

    public void Dispose() => Directory.Delete(dir, recursive: true);

    /// <summary>
    /// Creates the folder under the temp root if needed and writes a file whose content is its own
    /// name, then returns the full path.
    /// </summary>
    private string Touch(string folder, string name)
    {
        string path = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, folder)).FullName, name);
        File.WriteAllText(path, name);
        return path;
    }

    private Task<TransferPlan> Plan(IReadOnlyList<string> sources, string folder, bool move,
        Func<TransferConflict, ConflictResolution?> resolve, int confirmAbove = 50) =>
        FileTransfer.PlanAsync(sources, folder, move, (c, _) => Task.FromResult(resolve(c)), confirmAbove, env);

    private static ConflictResolution? Unasked(TransferConflict c) => throw new InvalidOperationException("asked about " + c.Source);

    [Fact]
    public async Task CopyIntoItsOwnFolderMakesACopyAndMoveThereDoesNothing()
    {
        string a = Touch("here", "a.jpg");
        string here = Path.GetDirectoryName(a)!;

        TransferPlan copy = await Plan([a], here, move: false, Unasked);
        // Copying a.jpg into its own folder plans a copy with the " - 副本" suffix and asks nothing.
        Assert.Equal(Path.Combine(here, "a - 副本.jpg"), Assert.Single(copy.Items).Destination);

        TransferPlan move = await Plan([a], here, move: true, Unasked);
        // Moving a file into the folder it is already in plans nothing and reports no failure.
        Assert.Empty(move.Items);
        Assert.Empty(move.Failed);
    }

    [Fact]
    public async Task EachConflictIsSettledByItsAnswer()
    {
        foreach (var name in new[] { "a.jpg", "b.jpg", "c.jpg" }) Touch("to", name);
        string to = Path.Combine(dir, "to");
        var sources = new[] { Touch("from", "a.jpg"), Touch("from", "b.jpg"), Touch("from", "c.jpg") };
        var answers = new Dictionary<string, ConflictChoice>
        {
            ["a.jpg"] = ConflictChoice.Skip, ["b.jpg"] = ConflictChoice.Replace, ["c.jpg"] = ConflictChoice.KeepBoth,
        };

        // Skip leaves a out. Replace keeps b's name and marks the existing file for replacement.
        // KeepBoth picks c (2).jpg with nothing replaced.
        TransferPlan plan = await Plan(sources, to, move: true, c => new ConflictResolution(answers[Path.GetFileName(c.Source)]));

        Assert.Collection(plan.Items,
            b => Assert.Equal((Path.Combine(to, "b.jpg"), true), (b.Destination, b.ReplaceExisting)),
            c => Assert.Equal((Path.Combine(to, "c (2).jpg"), false), (c.Destination, c.ReplaceExisting)));
    }

    [Fact]
    public async Task ApplyToAllAsksOnceAndNoAnswerCancels()
    {
        Touch("to", "a.jpg");
        Touch("to", "b.jpg");
        string to = Path.Combine(dir, "to");
        var sources = new[] { Touch("from", "a.jpg"), Touch("from", "b.jpg") };
        int asked = 0;

        // ApplyToAll on the first answer settles the second conflict without asking again.
        TransferPlan plan = await Plan(sources, to, move: false, _ => { asked++; return new ConflictResolution(ConflictChoice.Skip, ApplyToAll: true); });
        Assert.Equal(1, asked);
        Assert.Empty(plan.Items);

        // A null answer cancels the whole plan.
        Assert.True((await Plan(sources, to, move: false, _ => null)).Cancelled);
    }

    [Fact]
    public async Task ASecondItemOfTheSameNameNeverReplacesTheFirst()
    {
        var sources = new[] { Touch("one", "a.jpg"), Touch("two", "a.jpg") };
        string to = Directory.CreateDirectory(Path.Combine(dir, "to")).FullName;

        // The second a.jpg collides with the first planned item, not with a file on disk. It gets
        // a (2).jpg even though the answer given is Replace.
        TransferPlan plan = await Plan(sources, to, move: false, _ => new ConflictResolution(ConflictChoice.Replace), confirmAbove: 1);

        Assert.Equal([Path.Combine(to, "a.jpg"), Path.Combine(to, "a (2).jpg")], plan.Items.Select(i => i.Destination));
        Assert.All(plan.Items, i => Assert.False(i.ReplaceExisting));
        Assert.True(plan.NeedsManyItemsConfirmation);
    }

    [Fact]
    public async Task ItemsThatCannotGoAreReportedNotPlanned()
    {
        string a = Touch("from", "a.jpg");
        string from = Path.GetDirectoryName(a)!;

        // A destination folder that does not exist makes the source fail with NotFound.
        TransferPlan noFolder = await Plan([a], Path.Combine(dir, "gone"), move: true, Unasked);
        Assert.Equal(FileOpErrorKind.NotFound, Assert.Single(noFolder.Failed).Kind);

        // The missing source fails as NotFound and moving the folder into itself fails as
        // IntoItself, in source order.
        TransferPlan plan = await Plan([Path.Combine(from, "missing.jpg"), from], from, move: true, Unasked);
        Assert.Empty(plan.Items);
        Assert.Equal([FileOpErrorKind.NotFound, FileOpErrorKind.IntoItself], plan.Failed.Select(f => f.Kind));
    }
}
