using System.Diagnostics;

namespace Cyvobex.App.Services;

/// <summary>
/// Work that must finish before the program exits (saves, file operations, album writes).
/// <c>using var work = BackgroundWork.Begin("name");</c> marks it; the main window waits for it on close.
/// </summary>
public static class BackgroundWork
{
    private static readonly object gate = new();
    private static readonly List<Work> running = [];
    /// <summary>
    /// This starts out completed, so WhenIdleAsync returns at once before any work has begun.
    /// </summary>
    private static TaskCompletionSource idle = NewIdle(done: true);

    public static bool IsBusy { get { lock (gate) return running.Count > 0; } }

    public static Work Begin(string name)
    {
        var work = new Work(name);
        lock (gate)
        {
            // The first Begin after an idle period swaps in a fresh, uncompleted source. Callers
            // that already hold the finished task are unaffected.
            if (running.Count == 0) idle = NewIdle(done: false);
            running.Add(work);
        }
        return work;
    }

    /// <summary>"watermark save 3 s, fileops delete 1 s"; "idle" when nothing runs.</summary>
    public static string Describe()
    {
        lock (gate)
            return running.Count == 0 ? "idle"
                : string.Join(", ", running.Select(w => $"{w.Name} {w.Elapsed.TotalSeconds:0} s"));
    }

    /// <summary>Asks every running work to stop (through its <see cref="Work.Token"/>).</summary>
    public static void CancelAll()
    {
        lock (gate)
            foreach (var work in running) work.Cancel();
    }

    public static Task WhenIdleAsync() { lock (gate) return idle.Task; }

    private static void End(Work work)
    {
        TaskCompletionSource? done = null;
        lock (gate)
        {
            // Disposing a Work twice does nothing the second time, because it is no longer in the
            // list.
            if (!running.Remove(work)) return;
            // Only the last work to end completes idle. With two running, the first Dispose leaves
            // WhenIdleAsync pending.
            if (running.Count == 0) done = idle;
        }
        // This is completed outside the lock. Because continuations run asynchronously, waiters
        // never run inline under the disposing thread.
        done?.TrySetResult();
    }

    private static TaskCompletionSource NewIdle(bool done)
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (done) tcs.SetResult();
        return tcs;
    }

    /// <summary>One running piece of work; disposing it ends it.</summary>
    public sealed class Work(string name) : IDisposable
    {
        private readonly CancellationTokenSource cancel = new();
        private readonly Stopwatch clock = Stopwatch.StartNew();

        public string Name { get; } = name;

        public TimeSpan Elapsed => clock.Elapsed;

        /// <summary>Cancelled by <see cref="CancelAll"/>.</summary>
        public CancellationToken Token => cancel.Token;

        internal void Cancel() => cancel.Cancel();

        public void Dispose() => End(this);
    }
}
