/*
 * Builds the shared preset store from a JSON file in the app data directory, logs rather than
 * throws load errors, and relays change notifications that callers trigger.
 */
using System.IO;
using Cyvobex.App.Services;
using Cyvobex.Core.Editing;

namespace Cyvobex.App.Views.Watermark;

/// <summary>
/// 水印预设全局入口：共用**同一份** store，首次访问时加载，
/// 保存/删除后发 <see cref="Changed"/>，订阅方自行刷新预设列表。
/// </summary>
internal static class WatermarkPresets
{
    private static WatermarkPresetStore? store;

    public static WatermarkPresetStore Store => store ??= Create();

    /// <summary>预设列表变化</summary>
    public static event Action? Changed;

    /// <summary>
    /// Nothing here fires the event by itself: callers must invoke this after changing the store,
    /// and it does nothing when no one is subscribed.
    /// </summary>
    public static void RaiseChanged() => Changed?.Invoke();

    private static WatermarkPresetStore Create()
    {
        var s = new WatermarkPresetStore(Path.Combine(AppPaths.DataDir, "watermark-presets.json"));
        // A load error is only logged. The store is still returned and cached, so later reads
        // never retry loading.
        if (s.LastError is { } e) AppLog.Warn("watermark", "presets: " + e);
        return s;
    }
}
