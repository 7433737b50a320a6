/*
 * Shows one image at a time: each Show cancels the previous item's work, reuses a prefetched
 * preview if it is large enough, and otherwise decodes on a background task at the viewport's
 * device-pixel size. Results come back on the UI thread and are dropped unless the same item is
 * still current. A NeedsFullResolution event from the zoom view starts one full-size decode per
 * shown item. After each preview, the items just before and after the current one in the browser's
 * viewable list are decoded into a small cache keyed by path and modification time. All of this
 * pending work shares one CancellationTokenSource, so Show and Clear stop it together.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Cyvobex.App.Browser;
using Cyvobex.App.Controls;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;
using Cyvobex.Core.Imaging;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Viewer;

/// <summary>The viewer's image branch: WIC decode at window scale, a background
/// full-res upgrade once zoomed, a ±1 item prefetch cache, and a named error UI
/// with the Microsoft Store restore path.</summary>
public sealed class ImageViewerContent : Grid, IViewerContentView
{
    /// <summary>
    /// Hit-test surface for ZoomImageView — returned from ImageView only when
    /// there is a current item that is not in error; exposed as ViewerModeContext.ImageView.
    /// </summary>
    public ZoomImageView? ImageView => item is not null && currentError is null ? view : null;

    private readonly ZoomImageView view = new();
    private readonly StackPanel errorPanel = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 520, Visibility = Visibility.Collapsed };
    private readonly TextBlock errorText = new() { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, FontSize = 15 };
    private readonly TextBlock errorHint = new() { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button storeButton = new() { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 0), Padding = new Thickness(14, 5, 14, 5) };
    private readonly TextBlock loading = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
    /// <summary>
    /// Keys come from Key (path plus modified ticks) and are compared case-insensitively, so a file
    /// rewritten with a new timestamp gets a different key.
    /// </summary>
    private readonly Dictionary<string, DecodedImage> prefetched = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Replaced on each Show and cancelled by Show and Clear; preview, full-resolution and prefetch
    /// tasks all take its token.
    /// </summary>
    private CancellationTokenSource? cts;
    private BrowserItem? item;
    /// <summary>
    /// Limits full-resolution decoding to one request per shown item; Show resets it.
    /// </summary>
    private bool fullRequested;
    /// <summary>
    /// Non-null only while the error panel describes the current item; ImageView and OpenStore both
    /// read it.
    /// </summary>
    private ImageDecodeError? currentError;

    public ImageViewerContent()
    {
        AutomationProperties.SetAutomationId(view, "Viewer.Image");
        Children.Add(view);
        var glyph = new TextBlock { Text = "\uE7BA", FontSize = 36, Margin = new Thickness(0, 0, 0, 12) };
        glyph.SetResourceReference(StyleProperty, "Cyvobex.IconGlyph");
        glyph.SetResourceReference(TextBlock.ForegroundProperty, "Cyvobex.ViewerTextSecondary");
        errorText.SetResourceReference(TextBlock.ForegroundProperty, "Cyvobex.ViewerText");
        errorHint.SetResourceReference(TextBlock.ForegroundProperty, "Cyvobex.ViewerTextSecondary");
        loading.SetResourceReference(TextBlock.ForegroundProperty, "Cyvobex.ViewerTextSecondary");
        AutomationProperties.SetAutomationId(errorText, "Viewer.Error");
        storeButton.Click += (_, _) => OpenStore();
        errorPanel.Children.Add(glyph);
        errorPanel.Children.Add(errorText);
        errorPanel.Children.Add(errorHint);
        errorPanel.Children.Add(storeButton);
        Children.Add(errorPanel);
        Children.Add(loading);
        // The zoom view asks for full pixels and for steps to neighbouring items; this content
        // answers the first itself and passes the second to the viewer host.
        view.NeedsFullResolution += LoadFullResolution;
        view.StepRequested += delta => AppHost.Viewer.Step(delta);
    }

    /// <summary>Viewer keys: none are consumed by the image content.</summary>
    public bool HandleKey(KeyEventArgs e) => false;

    public void Show(BrowserItem newItem)
    {
        // Cancelling first makes late results from the previous item find their token cancelled
        // and skip painting.
        cts?.Cancel();
        cts = new CancellationTokenSource();
        var token = cts.Token;
        item = newItem;
        fullRequested = false;
        currentError = null;
        errorPanel.Visibility = Visibility.Collapsed;
        var box = BoxPixels();

        // The cache entry is removed whether or not it is used. It is shown only if it was decoded
        // for a box at least as large as the current one; for example, a 1920x1080 entry is
        // discarded when the box is now 2560x1440.
        if (prefetched.Remove(Key(newItem), out var cached) && cached.BoxWidth >= box.Width && cached.BoxHeight >= box.Height)
        {
            Display(cached);
            // A cache hit still refreshes the neighbours, since the adjacent items have changed.
            Prefetch(newItem, token);
            return;
        }

        loading.Text = Loc.L("正在打开…");
        // Only slow decodes show anything: a 150 ms delayed loading label that is
        // removed when the image lands — no name-to-first-bitmap flash.
        var showLoading = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        showLoading.Tick += (_, _) =>
        {
            showLoading.Stop();
            // The timer may fire after a faster decode or a newer Show; this check keeps it from
            // clearing the image of another item.
            if (token.IsCancellationRequested || item != newItem)
            {
                return;
            }
            view.Clear();
            loading.Visibility = Visibility.Visible;
        };
        showLoading.Start();
        var path = newItem.Path;
        var sw = Stopwatch.StartNew();

        Task.Run(() => WicImageDecoder.Decode(path, DecodeOptions.Fit(box.Width, box.Height), token), token)
            .ContinueWith(task =>
            {
                showLoading.Stop();
                // Both the cancelled token and the item check are needed: a result for an older
                // item is never painted even if its cancellation raced with completion.
                if (token.IsCancellationRequested || item != newItem)
                {
                    return;
                }
                loading.Visibility = Visibility.Collapsed;
                // A cancelled decode leaves the screen as it is; only a fault becomes an error,
                // classified from the base exception with the container unknown.
                if (task.IsFaulted || task.IsCanceled)
                {
                    if (task.IsFaulted)
                    {
                        ShowError(ImageFormatProbe.Classify(ImageContainer.Unknown, task.Exception!.GetBaseException(), null));
                    }
                    return;
                }
                var result = task.Result;
                if (result.Image is not null && result.Header is not null)
                {
                    AppLog.Write("perf", $"viewer decode {result.Image.PixelWidth}x{result.Image.PixelHeight} of {result.Header.OrientedWidth}x{result.Header.OrientedHeight} in {sw.ElapsedMilliseconds} ms");
                    Display(new DecodedImage(result.Image, result.Header, box.Width, box.Height));
                }
                else
                {
                    // The decoder may also report failure through the result (no image or header)
                    // without throwing; that error is shown the same way.
                    ShowError(result.Error);
                }
                // Prefetch runs after a decoded image or a reported error alike, but not after a
                // thrown fault.
                Prefetch(newItem, token);
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Re-decode after a destructive edit rewrote the file in place: drop cached
    /// pixels for this path and show the fresh bytes. The current item only — a
    /// reload never moves to another image (no cycling to the previous photo).
    /// </summary>
    public void Reload(BrowserItem newItem)
    {
        // Every cached entry for this path is removed whatever its timestamp, because the
        // rewritten file may keep the old modified time; ToList copies the keys before removal.
        foreach (var key in prefetched.Keys.Where(k => k.StartsWith(newItem.Path + "|", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            prefetched.Remove(key);
        }
        Show(newItem);
    }

    private void Display(DecodedImage d)
    {
        loading.Visibility = Visibility.Collapsed;
        view.Visibility = Visibility.Visible;
        view.SetImage(d.Image, d.Header.OrientedWidth, d.Header.OrientedHeight);
        AppHost.Viewer.ContentShown();
    }

    private void ShowError(ImageDecodeError? error)
    {
        // A null error still yields a displayable Unknown error, so currentError is never null
        // after this call.
        currentError = error ?? ImageDecodeError.Simple(ImageDecodeErrorKind.Unknown, ImageContainer.Unknown, "unknown");
        view.Clear();
        errorText.Text = currentError.Describe();
        // Only a missing codec extension shows the hint and the store button; other kinds show the
        // description alone.
        var needsCodec = currentError.Kind == ImageDecodeErrorKind.MissingExtension;
        errorHint.Text = needsCodec ? Loc.L("安装后重新启动 Cyvobex 就能打开。") : "";
        errorHint.Visibility = needsCodec ? Visibility.Visible : Visibility.Collapsed;
        storeButton.Content = Loc.L("在微软商店中搜索");
        storeButton.Visibility = needsCodec ? Visibility.Visible : Visibility.Collapsed;
        errorPanel.Visibility = Visibility.Visible;
        AppLog.Write("viewer", $"cannot open: {currentError.Kind} {currentError.Container} hr=0x{currentError.HResult:X8}");
        AppHost.Viewer.ContentShown();
    }

    /// <summary>
    /// Opens the Microsoft Store on the codec the missing item needs.
    /// </summary>
    private void OpenStore()
    {
        // Only the first required extension is searched for; with no error or an empty list, the
        // click does nothing.
        var required = currentError?.RequiredExtensions.FirstOrDefault();
        if (required is not { } extension)
        {
            return;
        }
        // Any extension not listed here falls through to the raw image extension search.
        var product = extension switch
        {
            StoreExtension.Heif => "HEIF Image Extensions",
            StoreExtension.Hevc => "HEVC Video Extensions",
            StoreExtension.Av1 => "AV1 Video Extension",
            StoreExtension.Webp => "Webp Image Extensions",
            _ => "Raw Image Extension",
        };
        // A failure to launch the store URI is logged and does not reach the click handler.
        try
        {
            Process.Start(new ProcessStartInfo($"ms-windows-store://search/?query={Uri.EscapeDataString(product)}") { UseShellExecute = true });
        }
        catch (Exception e)
        {
            AppLog.Warn("viewer", $"open store failed: {e.Message}");
        }
    }

    /// <summary>
    /// Replaces preview pixels with a full-resolution decode once the user has
    /// zoomed — off the UI thread, and only kept if the same image is still
    /// current (a fast NEXT must never paint the previous photo).
    /// </summary>
    private void LoadFullResolution()
    {
        // Besides the one-request guard, this returns when nothing is shown: Clear sets item to
        // null but leaves cts in place.
        if (fullRequested || item is null || cts is null)
        {
            return;
        }
        fullRequested = true;
        var target = item;
        var token = cts.Token;
        var sw = Stopwatch.StartNew();
        Task.Run(() => WicImageDecoder.Decode(target.Path, DecodeOptions.Full, token), token)
            .ContinueWith(task =>
            {
                // Faults and cancellations are ignored here, leaving the preview pixels on screen.
                if (token.IsCancellationRequested || item != target || task.IsFaulted || task.IsCanceled)
                {
                    return;
                }
                var image = task.Result.Image;
                if (image is not null)
                {
                    AppLog.Write("perf", $"viewer full decode {image.PixelWidth}x{image.PixelHeight} in {sw.ElapsedMilliseconds} ms");
                    // Only the source is swapped, so the size given by SetImage from the oriented
                    // header stays unchanged.
                    view.ReplaceSource(image);
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>±1 preview decode, kept in a single-slot-per-direction cache.</summary>
    private void Prefetch(BrowserItem around, CancellationToken token)
    {
        // The index is found by reference equality; an item not in the current list gets no
        // prefetch and leaves the cache untouched.
        var items = AppHost.Browser.ViewableItems;
        var index = -1;
        for (var i = 0; i < items.Count; i++)
        {
            if (items[i] == around) { index = i; break; }
        }
        if (index < 0)
        {
            return;
        }
        var box = BoxPixels();
        // With index 0 only the next item qualifies, and with the last index only the previous
        // one; non-image neighbours are skipped.
        var neighbours = new[] { index + 1, index - 1 }
            .Where(k => k >= 0 && k < items.Count)
            .Select(k => items[k]).Where(x => x.IsImage).ToList();
        // Drop anything no longer adjacent so the cache never grows.
        foreach (var key in prefetched.Keys.ToList())
        {
            // Eviction also drops an entry whose file changed, because its key carries the old
            // ticks.
            if (!neighbours.Any(w => Key(w) == key))
            {
                prefetched.Remove(key);
            }
        }
        foreach (var next in neighbours)
        {
            var key = Key(next);
            if (prefetched.ContainsKey(key))
            {
                continue;
            }
            // This uses the caller's token, so the next Show cancels pending neighbour decodes.
            Task.Run(() => WicImageDecoder.Decode(next.Path, DecodeOptions.Fit(box.Width, box.Height), token), token)
                .ContinueWith(t =>
                {
                    if (token.IsCancellationRequested || t.IsFaulted || t.IsCanceled)
                    {
                        return;
                    }
                    // The count check caps the cache at four entries even when continuations
                    // arrive after the neighbours have changed.
                    if (t.Result is { Image: { } image, Header: { } header } && prefetched.Count < 4)
                    {
                        prefetched[key] = new DecodedImage(image, header, box.Width, box.Height);
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    /// <summary>
    /// For example, a path "C:\a.jpg" with ticks 123 gives "C:\a.jpg|123"; Reload matches on the
    /// path plus the separator.
    /// </summary>
    private static string Key(BrowserItem i) => i.Path + "|" + i.Entry.ModifiedUtc.Ticks;

    // DPI-aware box for the decode: at >100 % the viewport's DIPs are not device
    // pixels, so scale by the window DPI, with the work area as a fallback
    // before the first layout pass.
    private (int Width, int Height) BoxPixels()
    {
        // The horizontal DPI scale is applied to both dimensions; at 150 % a 1280x720 DIP viewport
        // gives a 1920x1080 box.
        var scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // Before the first layout ActualWidth is 0, so the work area gives the size instead.
        var dipW = ActualWidth > 0 ? ActualWidth : SystemParameters.WorkArea.Width;
        var dipH = ActualHeight > 0 ? ActualHeight : SystemParameters.WorkArea.Height;
        return ((int)Math.Ceiling(dipW * scale), (int)Math.Ceiling(dipH * scale));
    }

    public void Clear()
    {
        // The source is cancelled but not replaced; the next Show creates a new one.
        cts?.Cancel();
        item = null;
        currentError = null;
        view.Clear();
        // The whole cache is emptied, so the next Show decodes from scratch.
        prefetched.Clear();
        errorPanel.Visibility = Visibility.Collapsed;
        loading.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// BoxWidth and BoxHeight record the box the pixels were decoded for, which Show compares with
    /// the current box before reusing them.
    /// </summary>
    private sealed record DecodedImage(BitmapSource Image, ImageHeader Header, int BoxWidth, int BoxHeight);
}
