/*
 * Checks UndoStack using Step, a fake IUndoableAction that logs each undo and redo and returns a
 * result built by an optional callback. The cases cover walking back and forth, a new push
 * clearing redo, the capacity limit dropping the oldest step, and cancelled or throwing steps
 * staying on the undo side. They also cover pushes made from inside an undo or a redo, and a file
 * swap undone with a token that is already cancelled.
 */
using Cyvobex.Core.Batch;
using Cyvobex.Core.FileOps;

namespace Cyvobex.Tests.FileOps;

public sealed class UndoStackTests
{
    /// <summary>A step that logs what ran; its opposite is itself unless <see cref="Run"/> says otherwise.</summary>
    private sealed class Step(string name, List<string> log, Func<Step, UndoStepResult>? run = null) : IUndoableAction
    {
        public string Name => name;
        /// <summary>
        /// The default result passes the step itself, a null second value and the step's name. The
        /// tests treat such a result as a finished step that moves to the other side.
        /// </summary>
        private Func<Step, UndoStepResult> Run => run ?? (s => new UndoStepResult(s, null, name));
        public Task<UndoStepResult> UndoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct) { log.Add("undo " + name); return Task.FromResult(Run(this)); }
        public Task<UndoStepResult> RedoAsync(IProgress<FileOpProgress>? progress, CancellationToken ct) { log.Add("redo " + name); return Task.FromResult(Run(this)); }
    }

    private readonly List<string> log = [];

    [Fact]
    public async Task UndoAndRedoWalkTheStepsAndANewStepClearsRedo()
    {
        var stack = new UndoStack();
        Assert.Null(await stack.UndoAsync());
        stack.Push(new Step("a", log));
        stack.Push(new Step("b", log));

        // After b is undone, a is next to undo and b is next to redo.
        await stack.UndoAsync();
        Assert.Equal(("a", "b"), (stack.UndoName, stack.RedoName));
        await stack.RedoAsync();
        await stack.UndoAsync();
        // Pushing c after undoing b removes b from redo, which leaves a and c to undo.
        stack.Push(new Step("c", log));

        Assert.Equal(["undo b", "redo b", "undo b"], log);
        Assert.False(stack.CanRedo);
        Assert.Equal(2, stack.UndoCount);
    }

    [Fact]
    public async Task TheOldestStepFallsOffBeyondCapacity()
    {
        var stack = new UndoStack(capacity: 2);
        foreach (var name in new[] { "a", "b", "c" }) stack.Push(new Step(name, log));

        // With a capacity of 2, pushing c drops a. Only c and b are undone before UndoAsync
        // returns null.
        while (await stack.UndoAsync() is not null) { }

        Assert.Equal(["undo c", "undo b"], log);
    }

    [Fact]
    public async Task ACancelledOrFailingStepStaysWhereItWas()
    {
        var stack = new UndoStack();
        stack.Push(new Step("cancelled", log, s => UndoStepResult.Cancelled(s, "no")));

        // A cancelled result keeps the step on the undo side.
        Assert.True((await stack.UndoAsync())!.UserCancelled);
        Assert.Equal("cancelled", stack.UndoName);

        stack = new UndoStack();
        stack.Push(new Step("fails", log, _ => throw new IOException("disk gone")));
        // The exception from a throwing step propagates. The step stays to undo, nothing is added
        // to redo, and the stack is not left busy.
        await Assert.ThrowsAsync<IOException>(() => stack.UndoAsync());
        Assert.Equal(("fails", false, false), (stack.UndoName, stack.CanRedo, stack.IsBusy));
    }

    [Fact]
    public async Task AStepPushedDuringAnUndoOrARedoLeavesNothingToRedo()
    {
        var stack = new UndoStack();
        // Step a pushes a new step while it is being undone. The test expects that push to leave
        // nothing to redo, so a is not offered again.
        stack.Push(new Step("a", log, s => { stack.Push(new Step("new", log)); return new UndoStepResult(s, null, ""); }));

        await stack.UndoAsync();

        Assert.Equal(("new", false), (stack.UndoName, stack.CanRedo));

        // A redo that stops part-way while a step is pushed does not put its rest back to redo.
        var partial = false;
        stack.Push(new Step("b", log, s =>
        {
            if (partial) stack.Push(new Step("newer", log));
            // On the redo with partial set, b pushes newer and returns itself as the second value.
            // The test expects nothing to redo afterward and b next to undo.
            return new UndoStepResult(s, partial ? s : null, "");
        }));
        await stack.UndoAsync();
        partial = true;
        await stack.RedoAsync();

        Assert.Equal(("b", false), (stack.UndoName, stack.CanRedo));
    }

    [Fact]
    public async Task ACancelledSwapStepSwapsNothingAndStaysToUndo()
    {
        var gone = Path.Combine(Path.GetTempPath(), "cyvobex-swap-gone");
        var env = new FileOpsEnvironment { RecycleBin = new RecycleBin(), LocalBackupStagingRoot = gone };
        var stack = new UndoStack();
        // Every path in the swap comes from a temp name that the test never creates.
        stack.Push(new FileSwapUndoAction([new FileSwap(gone + ".jpg", gone + ".jpg", new RecycledItem(gone + ".jpg", gone))], () => "swap", env));

        // The token is cancelled before the call. No failures are reported, and the swap stays to
        // undo.
        var result = await stack.UndoAsync(ct: new CancellationToken(canceled: true));

        Assert.Empty(result!.Failures);
        Assert.Equal("swap", stack.UndoName);
    }
}
