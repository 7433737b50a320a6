namespace Cyvobex.Core.Licensing;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// The Pro 全機能お試し: a time-based window during which a not-Pro user gets the full
/// feature set. The window is a fixed 72-hour duration anchored at the first start plus a
/// clock-rollback guard; nothing extends or resets it. State lives in the shared
/// <see cref="TrialStore"/>.
/// </summary>
public sealed partial class ProTrial
{
    /// <summary>The platform-uniform window length.</summary>
    public static readonly System.TimeSpan Duration = System.TimeSpan.FromHours(72);

    private readonly TrialStore store;

    public ProTrial(TrialStore store)
    {
        this.store = store;
    }

    /// <summary>
    /// A start+high pair that satisfies the rollback invariant
    /// (<c>proTrialHighestObservedUtc &gt;= proTrialStartUtc</c>, both present).
    /// Anything else — one field alone, or an inverted pair — is not a valid record.
    /// </summary>
    private bool HasValidRecord(out System.DateTimeOffset start, out System.DateTimeOffset high)
    {
        start = default;
        high = default;
        if (store.ProTrialStartUtc is { } s && store.ProTrialHighestObservedUtc is { } h)
        {
            if (h >= s)
            {
                start = s;
                high = h;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Phase: NotStarted while no valid record exists and no other record is present; Active
    /// while inside the 72h window; Expired once it has elapsed or the record is invalid.
    /// </summary>
    public ProTrialPhase Phase(System.DateTimeOffset now)
    {
        if (!HasValidRecord(out var start, out var high))
        {
            return HasAnyRecord ? ProTrialPhase.Expired : ProTrialPhase.NotStarted;
        }
        var effective = now > high ? now : high;
        return effective < start + Duration ? ProTrialPhase.Active : ProTrialPhase.Expired;
    }

    /// <summary>When an active or expired trial ends; null without a valid record.</summary>
    public System.DateTimeOffset? EndsAt =>
        HasValidRecord(out var start, out _) ? start + Duration : null;

    /// <summary>
    /// 残り時間 after rollback protection; zero once expired or never started. Advisory
    /// (UI display) — the gate decision is <see cref="Phase"/> alone.
    /// </summary>
    public System.TimeSpan Remaining(System.DateTimeOffset now)
    {
        if (!HasValidRecord(out var start, out var high))
        {
            return System.TimeSpan.Zero;
        }
        var effective = now > high ? now : high;
        var left = start + Duration - effective;
        return left > System.TimeSpan.Zero ? left : System.TimeSpan.Zero;
    }

    /// <summary>Start the window, recording the clock-rollback high-water mark with it.</summary>
    public bool Start(System.DateTimeOffset now)
    {
        if (Phase(now) != ProTrialPhase.NotStarted) { return false; }
        store.SetProTrial(now, now);
        return true;
    }

    /// <summary>Raise the rollback high-water mark when time moved forward (start unchanged).</summary>
    public void Observe(System.DateTimeOffset now)
    {
        if (HasValidRecord(out _, out var high) && now > high)
        {
            store.SetProTrialHighestObserved(now);
        }
    }
}
