using System.Diagnostics;

namespace Cyvobex.Core.Diagnostics;

/// <summary>
/// Notices a hung UI thread: every second it posts a no-op to the UI thread; one that is not
/// run within <see cref="HangThreshold"/> is logged as a hang, and its late run as the end of it.
/// Suspended while the system sleeps, so that sleep is not taken for a hang.
/// </summary>
public sealed class UiWatchdog : IDisposable
{
    public static readonly TimeSpan HangThreshold = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

    private readonly Func<Action, bool> post;
    private readonly Action<LogLevel, string> log;
    private readonly object gate = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private Timer? timer;
    private TimeSpan sentAt;
    private bool pending;
    private bool reported;
    private bool suspended;

    /// <param name="post">Queues an action on the UI thread; false when it cannot.</param>
    /// <param name="log">Where hangs are reported.</param>
    public UiWatchdog(Func<Action, bool> post, Action<LogLevel, string> log)
    {
        this.post = post;
        this.log = log;
    }

    public void Start() => timer ??= new Timer(_ => Tick(), null, Interval, Interval);

    public void Suspend()
    {
        lock (gate) { suspended = true; pending = false; reported = false; }
    }

    public void Resume()
    {
        lock (gate) suspended = false;
    }

    private void Tick()
    {
        lock (gate)
        {
            if (suspended) return;
            if (pending)
            {
                var waited = clock.Elapsed - sentAt;
                if (!reported && waited >= HangThreshold)
                {
                    reported = true;
                    log(LogLevel.Warn, $"UI thread not responding for {waited.TotalSeconds:0.0} s");
                }
                return;
            }
            pending = true;
            sentAt = clock.Elapsed;
        }
        if (!post(Answered))
        {
            lock (gate) pending = false;
        }
    }

    private void Answered()
    {
        lock (gate)
        {
            if (!pending) return;
            pending = false;
            if (!reported) return;
            reported = false;
            log(LogLevel.Info, $"UI thread responding again after {(clock.Elapsed - sentAt).TotalSeconds:0.0} s");
        }
    }

    public void Dispose() => timer?.Dispose();
}
