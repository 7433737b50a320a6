using System.Diagnostics;
using Cyvobex.App.Services;
using Cyvobex.Core.Imaging;

namespace Cyvobex.App.Browser;

/// <summary>
/// Puts thumbnails on the items the views realize, through the Core
/// <see cref="ThumbnailService"/>. Called on the UI thread; the result lands there too.
/// An item scrolled away (<see cref="Detach"/>) stops loading but keeps what it has,
/// so scrolling back costs nothing; an item that left the listing is
/// <see cref="Release"/>d.
/// </summary>
public sealed class ThumbnailLoader(ThumbnailService service) : IDisposable
{
    /// <summary>
    /// Ascending order matters: the first tier at or above the pixel count wins.
    /// </summary>
    private static readonly int[] Tiers = [32, 48, 64, 96, 128, 160, 192, 256, 320, 384, 512];

    private readonly Dictionary<BrowserItem, (int Size, CancellationTokenSource Cts)> running = [];
    private Stopwatch? measure;
    private int measured;

    public ThumbnailService Service { get; } = service;

    /// <summary>How long the last first-paint band took: from <see cref="BeginMeasure"/>
    /// until every thumbnail asked for since then had landed. Null before the first.</summary>
    public long? LastMeasureMs { get; private set; }

    /// <summary>The decode size for a tile <paramref name="dip"/> wide at
    /// <paramref name="dpiScale"/>: the physical pixels, rounded up to a tier so the
    /// disk cache keeps few sizes per file.</summary>
    public static int PixelSizeFor(double dip, double dpiScale)
    {
        // A zero or negative scale counts as 1. Example: 100 dip at 1.5 gives 150 px, which rounds
        // up to the 160 tier.
        int pixels = (int)Math.Ceiling(dip * (dpiScale > 0 ? dpiScale : 1));
        foreach (int tier in Tiers)
            if (tier >= pixels) return tier;
        // Above the largest tier the exact pixel count is used.
        return pixels;
    }

    /// <summary>Starts timing the first paint of a new location.</summary>
    public void BeginMeasure()
    {
        measure = Stopwatch.StartNew();
        measured = 0;
    }

    /// <summary>Loads <paramref name="item"/>'s thumbnail at <paramref name="pixelSize"/>
    /// unless it already has one at least that large or is loading it.</summary>
    public void Attach(BrowserItem item, int pixelSize)
    {
        // A thumbnail that is already large enough is kept; asking for a smaller one never
        // downgrades it.
        if (item.Thumbnail is not null && item.ThumbnailPixelSize >= pixelSize) return;
        if (running.TryGetValue(item, out var now))
        {
            // The same size already in flight is left alone; a different size replaces it.
            if (now.Size == pixelSize) return;
            now.Cts.Cancel();
        }
        var cts = new CancellationTokenSource();
        running[item] = (pixelSize, cts);
        // Counts every load started during the band; each load's finally counts it down.
        if (measure is not null) measured++;
        _ = LoadAsync(item, pixelSize, cts, measure);
    }

    private async Task LoadAsync(BrowserItem item, int pixelSize, CancellationTokenSource cts, Stopwatch? band)
    {
        try
        {
            ThumbnailResult result = await Service.GetAsync(item.Entry, pixelSize, cts.Token);
            // A cancelled or replaced load must not overwrite the item.
            if (!cts.IsCancellationRequested && result.Image is { } image)
            {
                item.Thumbnail = image;
                item.ThumbnailPixelSize = pixelSize;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AppLog.Warn("thumbs", $"{item.Path}: {ex.Message}"); }
        finally
        {
            // Only remove the entry if it is still ours; a newer Attach may have replaced it with
            // another size.
            if (running.TryGetValue(item, out var now) && now.Cts == cts) running.Remove(item);
            cts.Dispose();
            // A load from an earlier band, or one started after the band was cleared, must not end
            // the current band.
            if (band is not null && band == measure && --measured <= 0)
            {
                LastMeasureMs = measure.ElapsedMilliseconds;
                AppLog.Write("perf", $"thumbnails: first paint in {LastMeasureMs} ms");
                measure = null;
            }
        }
    }

    /// <summary>The item left the viewport: stop its load, keep its thumbnail.</summary>
    public void Detach(BrowserItem item)
    {
        if (running.Remove(item, out var now)) now.Cts.Cancel();
    }

    /// <summary>The item left the listing: stop its load and drop its thumbnail.</summary>
    public void Release(BrowserItem item)
    {
        Detach(item);
        item.Thumbnail = null;
        item.ThumbnailPixelSize = 0;
    }

    /// <summary>Stops every load (a new location must not queue behind the old one).</summary>
    public void CancelAll()
    {
        // The loads' finally blocks later find no entry of theirs and skip the removal.
        foreach (var (_, now) in running) now.Cts.Cancel();
        running.Clear();
        measure = null;
    }

    public void Dispose()
    {
        CancelAll();
        // The loader owns the service and disposes it with itself.
        Service.Dispose();
    }
}
