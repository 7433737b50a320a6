namespace Cyvobex.Tests.Update;

/// <summary>Reports on the calling thread, so what it collected is whole when the call under test returns.</summary>
public sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Unlike Progress&lt;T&gt;, nothing is posted to a synchronization context or the thread pool.
    /// </summary>
    public void Report(T value) => report(value);
}
