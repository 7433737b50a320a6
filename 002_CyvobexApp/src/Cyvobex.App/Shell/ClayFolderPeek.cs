/*
 * A canvas control that loads thumbnails of up to three of a folder's newest local images and
 * draws them as overlapping cards in one of two layouts. Setting Folder or loading the control
 * runs Request. Request cancels any earlier load and clears the canvas. It skips network folders
 * unless a UI setting allows them, then awaits LoadAsync and draws only if the request is still
 * current. LoadAsync shares a static cache and a static two-slot semaphore across every instance.
 * HasImages reports whether anything was drawn.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Cyvobex.App.Services;
using Cyvobex.Core.Imaging;
using Cyvobex.Core.Scanning;

namespace Cyvobex.App.Shell;

/// <summary>
/// Sidebar file-manager folder icon showing a preview of the folder's images.
/// Network folders can be set to show a preview or keep the typed icon only.
/// </summary>
public sealed class ClayFolderPeek : Canvas
{
    /// <summary>
    /// Each change reruns Request. Request also runs on Loaded, because before load it only clears
    /// the canvas and returns.
    /// </summary>
    public static readonly DependencyProperty FolderProperty =
        DependencyProperty.Register(nameof(Folder), typeof(string), typeof(ClayFolderPeek),
            new PropertyMetadata(null, (d, _) => ((ClayFolderPeek)d).Request()));

    public const string NetworkSettingKey = "theme.clayFolderPreviewOnNetwork";

    /// <summary>
    /// There is no change callback, so changing Layout alone does not redraw. Draw reads it the
    /// next time images arrive.
    /// </summary>
    public static readonly DependencyProperty LayoutProperty =
        DependencyProperty.Register(nameof(Layout), typeof(FolderPeekLayout), typeof(ClayFolderPeek),
            new PropertyMetadata(FolderPeekLayout.Pocket));

    /// <summary>
    /// The key stays private so only this class can set HasImages. It remains false until Draw
    /// receives at least one image.
    /// </summary>
    private static readonly DependencyPropertyKey HasImagesKey =
        DependencyProperty.RegisterReadOnly(nameof(HasImages), typeof(bool), typeof(ClayFolderPeek),
            new PropertyMetadata(false));

    public static readonly DependencyProperty HasImagesProperty = HasImagesKey.DependencyProperty;
    private static readonly SemaphoreSlim Gate = new(2); // at most two folders loaded at once
    /// <summary>
    /// Paths match ignoring case. An entry counts only while its stored stamp equals the folder's
    /// current last-write time. Every access goes through lock (Cache).
    /// </summary>
    private static readonly Dictionary<string, (DateTime stamp, BitmapSource[] images)> Cache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// When the count reaches this limit, the whole cache is cleared rather than trimmed entry by
    /// entry.
    /// </summary>
    private const int CacheLimit = 400;
    private const int ThumbnailSize = 192;
    private CancellationTokenSource? cts;

    public ClayFolderPeek()
    {
        IsHitTestVisible = false;
        ClipToBounds = false; // let cards fan beyond the canvas
        Loaded += (_, _) => Request();
        // Cancelling makes a pending delay, semaphore wait or scan throw. A load that finishes
        // anyway is dropped by the token check in Request.
        Unloaded += (_, _) => { this.cts?.Cancel(); this.cts = null; };
    }

    public string? Folder
    {
        get => (string?)GetValue(FolderProperty);
        set => SetValue(FolderProperty, value);
    }

    public FolderPeekLayout Layout
    {
        get => (FolderPeekLayout)GetValue(LayoutProperty);
        set => SetValue(LayoutProperty, value);
    }

    public bool HasImages => (bool)GetValue(HasImagesProperty);

    /// <summary>
    /// This is false when AppHost is not initialized or the setting has no stored value.
    /// </summary>
    public static bool ShowOnNetwork =>
        AppHost.IsInitialized && (AppHost.UiState.GetBool(NetworkSettingKey) ?? false);

    /// <summary>
    /// This clears entries for all instances, so the next request for any folder scans the disk
    /// again.
    /// </summary>
    public static void ResetCache()
    {
        lock (Cache)
        {
            Cache.Clear();
        }
    }

    private async void Request()
    {
        // Clearing the canvas and cancelling first makes the old preview vanish at once. It also
        // keeps a slower, older load from drawing over this one.
        this.cts?.Cancel();
        this.cts = null;
        Children.Clear();
        SetValue(HasImagesKey, false);
        string? folder = Folder;
        if (folder is null || !IsLoaded)
        {
            return;
        }

        if (IsNetworkPath(folder) && !ShowOnNetwork)
        {
            return;
        }

        cts = new CancellationTokenSource();
        CancellationToken token = cts.Token;
        try
        {
            BitmapSource[] images = await LoadAsync(folder, token);
            // Each Folder change starts a new Request, so this check discards results for a path
            // the control no longer shows.
            if (token.IsCancellationRequested || !string.Equals(folder, Folder, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            Draw(images);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Other failures only log, which leaves the canvas empty and HasImages false.
            AppLog.Warn("theme", "clay folder preview failed: " + ex.Message);
        }
    }

    private static async Task<BitmapSource[]> LoadAsync(string folder, CancellationToken token)
    {
        DateTime stamp;
        try
        {
            stamp = Directory.GetLastWriteTimeUtc(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // An unreadable or missing folder gives an empty result that is not cached.
            return Array.Empty<BitmapSource>();
        }

        lock (Cache)
        {
            // A hit returns at once and skips the delay and the semaphore.
            if (Cache.TryGetValue(folder, out (DateTime stamp, BitmapSource[] images) cached) &&
                cached.stamp == stamp)
            {
                return cached.images;
            }
        }

        // If the folder changes within 300 ms, the delay is cancelled before the disk is touched.
        await Task.Delay(300, token); // mouse settles on rows before we enumerate the disk
        await Gate.WaitAsync(token);
        BitmapSource[] result;
        try
        {
            // The scan runs off the UI thread. It keeps only images not marked cloud-only, newest
            // first, so images[0] is the most recently modified.
            List<FileEntry> entries = await Task.Run(
                () =>
                    FolderScanner.Scan(folder, cancellationToken: token).Files
                        .Where(f => f.Kind == MediaKind.Image && !f.IsCloudOnly)
                        .OrderByDescending(f => f.ModifiedUtc)
                        .Take(3)
                        .ToList(),
                token);
            List<BitmapSource> list = new();
            foreach (FileEntry entry in entries)
            {
                ThumbnailResult image = await AppHost.Thumbnails.Service.GetAsync(entry, ThumbnailSize, token);
                BitmapSource? bitmap = image.Image;
                // Thumbnails that fell back to a system icon are dropped. A folder whose images
                // all fall back therefore ends with zero images.
                if (bitmap is not null && image.Source != ThumbnailSource.SystemIcon)
                {
                    list.Add(bitmap);
                }
            }

            result = list.ToArray();
        }
        finally
        {
            Gate.Release();
        }

        // Empty results are cached too. The stamp was read before the scan, so a change during the
        // scan leaves a stale stamp and the next lookup misses.
        lock (Cache)
        {
            if (Cache.Count >= CacheLimit)
            {
                Cache.Clear();
            }

            Cache[folder] = (stamp, result);
        }

        return result;
    }

    private void Draw(BitmapSource[] images)
    {
        Children.Clear();
        SetValue(HasImagesKey, images.Length != 0);
        if (images.Length == 0)
        {
            return;
        }

        // The declared size is used before layout has produced an actual size.
        double w = ActualWidth > 0 ? ActualWidth : Width;
        double h = ActualHeight > 0 ? ActualHeight : Height;
        if (Layout == FolderPeekLayout.Stack)
        {
            DrawStack(images, w, h);
        }
        else
        {
            DrawPocket(images, w, h);
        }
    }

    // Up to three framed cards peeking over the pocket mouth.
    private void DrawPocket(BitmapSource[] images, double w, double h)
    {
        // Each tuple gives an image index, the card centre as a fraction of the width, the top as
        // a fraction of the height, and a rotation in degrees. Cards are added in array order, so
        // the newest image (index 0) comes last and sits on top.
        double cardW = w * 0.36;
        double cardH = h * 0.92;
        (int image, double left, double top, double angle)[] cards = images.Length switch
        {
            1 => new[] { (0, 0.5, 0.0, 0.0) },
            2 => new[] { (1, 0.36, 0.08, -9.0), (0, 0.62, 0.0, 6.0) },
            _ => new[] { (2, 0.24, 0.10, -12.0), (1, 0.76, 0.10, 11.0), (0, 0.5, 0.0, 0.0) },
        };
        foreach ((int image, double left, double top, double angle) in cards)
        {
            var card = new Border
            {
                Width = cardW,
                Height = cardH,
                Padding = new Thickness(2.2),
                CornerRadius = new CornerRadius(3),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromArgb(48, 0, 0, 0)),
                BorderThickness = new Thickness(0.6),
                Child = new Border { CornerRadius = new CornerRadius(1.5), Background = new ImageBrush(images[image]) { Stretch = Stretch.UniformToFill } },
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(angle),
            };
            // Left is the card centre, hence minus half a card. For w = 58 and left 0.5, cardW =
            // 20.88 and the card starts at 29 − 10.44 = 18.56.
            Canvas.SetLeft(card, (w * left) - (cardW / 2));
            Canvas.SetTop(card, h * top);
            Children.Add(card);
        }
    }

    // Up to three photo cards fanned diagonally, each with a soft shadow.
    private void DrawStack(BitmapSource[] images, double w, double h)
    {
        // Sizes and steps are fractions of a 58 × 46 grid, scaled to the actual size.
        double cardW = w * 40.0 / 58.0;
        double cardH = h * 30.0 / 46.0;
        double stepX = w * 9.0 / 58.0;
        double stepY = h * 5.0 / 46.0;
        int n = Math.Min(images.Length, 3);
        for (int i = 0; i < n; i++)
        {
            BitmapSource img = images[(n - 1) - i];
            // The slot k runs up to 2, so the newest image always lands in the front slot. For n =
            // 2, images[1] gets k = 1 at 0° and images[0] gets k = 2 at +7°.
            int k = 3 - n + i;
            var card = new Border
            {
                Width = cardW,
                Height = cardH,
                CornerRadius = new CornerRadius(5),
                BorderThickness = new Thickness(2),
                BorderBrush = Brushes.White,
                Background = new ImageBrush(img) { Stretch = Stretch.UniformToFill },
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(((k - 1) * 7)),
            };
            var shadow = new Border
            {
                Width = cardW,
                Height = cardH,
                CornerRadius = new CornerRadius(5),
                Background = new SolidColorBrush(Color.FromArgb(0x26, 0, 0, 0)),
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(((k - 1) * 7)),
            };
            // Each shadow is added before its card and sits 2 px lower, so it shows just below the
            // card's bottom edge.
            Canvas.SetLeft(shadow, (k * stepX));
            Canvas.SetTop(shadow, (k * stepY) + 2);
            Children.Add(shadow);
            Canvas.SetLeft(card, (k * stepX));
            Canvas.SetTop(card, k * stepY);
            Children.Add(card);
        }
    }

    private static bool IsNetworkPath(string path)
    {
        // UNC paths are treated as network without querying a drive.
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return true;
        }

        try
        {
            string? root = Path.GetPathRoot(path);
            // Relative paths have an empty root and count as local, as do paths whose root throws.
            return !string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.Network;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException)
        {
            return false;
        }
    }
}
