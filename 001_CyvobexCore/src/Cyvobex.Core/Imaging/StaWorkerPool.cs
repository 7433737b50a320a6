using System.Collections.Concurrent;

namespace Cyvobex.Core.Imaging;

/// <summary>
/// A fixed number of background STA threads (WIC and the shell's COM objects want an apartment) working
/// through one queue. <see cref="Run{T}"/> bounds how much decoding runs at once.
/// </summary>
public sealed class StaWorkerPool : IDisposable
{
    private readonly BlockingCollection<Action> queue = new();

    public StaWorkerPool(int count, string name)
    {
        for (var i = 0; i < Math.Max(1, count); i++)
        {
            var thread = new Thread(Work) { IsBackground = true, Name = $"{name} {i + 1}", Priority = ThreadPriority.BelowNormal };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
    }

    /// <summary>Runs <paramref name="work"/> on one of the pool's threads. Work still queued when
    /// <paramref name="ct"/> is cancelled never starts.</summary>
    public Task<T> Run<T>(Func<T> work, CancellationToken ct)
    {
        if (ct.IsCancellationRequested) return Task.FromCanceled<T>(ct);
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var registration = ct.Register(() => tcs.TrySetCanceled(ct));
        queue.Add(() =>
        {
            registration.Dispose();
            if (ct.IsCancellationRequested) { tcs.TrySetCanceled(ct); return; }
            try { tcs.TrySetResult(work()); }
            catch (OperationCanceledException) { tcs.TrySetCanceled(ct); }
            catch (Exception ex) { tcs.TrySetException(ex); }
        });
        return tcs.Task;
    }

    private void Work()
    {
        foreach (var item in queue.GetConsumingEnumerable()) item();
    }

    /// <summary>Lets the threads finish what is queued and end.</summary>
    public void Dispose() => queue.CompleteAdding();
}
