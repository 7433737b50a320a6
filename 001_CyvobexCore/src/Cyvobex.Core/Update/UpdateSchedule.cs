namespace Cyvobex.Core.Update;

/// <summary>When the automatic update check at start is due.</summary>
public static class UpdateSchedule
{
    public static readonly TimeSpan Interval = TimeSpan.FromDays(1);

    /// <summary>Due when never checked, a day after the last check, or when the last check lies ahead (clock set back).</summary>
    public static bool IsDue(DateTimeOffset? lastCheckUtc, DateTimeOffset now) =>
        lastCheckUtc is not { } last || now - last >= Interval || last > now;
}
