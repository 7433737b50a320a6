/*
 * Meters free map opens against a cap of 15 held in TrialStore: only a successful action by a
 * non-Pro user uses one up, and Pro users are never counted.
 */
namespace Cyvobex.Core.Licensing;

/// <summary>打开地图在线片段的体验计费。</summary>
public sealed class MapOpenTrial(TrialStore store)
{
    public const int FreeLimit = 15;

    /// <summary>
    /// Clamped to 0..15, so a stored 20 reads as no opens remaining.
    /// </summary>
    public int UsedCount => Math.Clamp(store.MapOpenFreeUses, 0, FreeLimit);
    public int RemainingCount => FreeLimit - UsedCount;
    public event Action? Changed;

    public MapOpenResult Open(bool isPro, Func<bool> action)
    {
        if (!isPro && RemainingCount <= 0)
        {
            return MapOpenResult.RequiresPro;
        }

        if (!action())
        {
            return MapOpenResult.Failed;
        }

        if (!isPro)
        {
            store.SetMapOpenFreeUses(UsedCount + 1);
            Changed?.Invoke();
        }

        return MapOpenResult.Opened;
    }
}
