/*
 * Runs a full-screen slideshow on a single monitor with only one instance at a time. Start builds
 * the window on the monitor found by MonitorRect, and Begin pins it there, shows the first image
 * and starts the advance timer. Timer ticks, arrow and page keys step through the list, Space
 * pauses, and Escape, Enter, a left click or closing ends it. Each image is decoded on a pool
 * task, and a generation counter plus cancellation make sure only the newest result reaches the
 * screen. Finish is the one exit path: it runs once, clears the running instance and hands the
 * path shown last to the caller's callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;
using Cyvobex.Core.Imaging;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Views.Present;

/// <summary>
/// Full-screen slideshow on one monitor. Plain and keyboard first — one window handles the
/// whole lifecycle so exiting never strands a second window.
/// </summary>
public sealed class SlideshowWindow : Window
{
    /// <summary>
    /// The single running instance; non-null means IsRunning, and Finish sets it back to null.
    /// </summary>
    private static SlideshowWindow? current;

    /// <summary>Raised before a slideshow takes over the screen.</summary>
    public static event Action? Starting;

    private readonly IReadOnlyList<string> paths;
    private readonly Action<string> onFinish;
    private readonly TimeSpan interval;
    private readonly int boxWidth;
    private readonly int boxHeight;
    private readonly double pixelsPerDip;
    private readonly Image image = new()
    {
        Stretch = Stretch.Uniform,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly Border hint;
    private readonly TextBlock hintText;
    private readonly DispatcherTimer timer = new();
    private readonly DispatcherTimer hintHide = new() { Interval = TimeSpan.FromSeconds(2.5) };

    private readonly Int32Rect monitor;
    private int index;
    private bool paused;
    private bool finished;
    /// <summary>
    /// Bumped by each ShowImage; a decode continuation that captured an older value is dropped even
    /// if its cancellation came too late.
    /// </summary>
    private int generation;
    private CancellationTokenSource? decodeCts;
    /// <summary>
    /// Null until the first mouse move inside the window sets the reference point.
    /// </summary>
    private Point? cursorAnchor;

    const uint MONITOR_DEFAULTTOPRIMARY = 1;
    const uint MONITOR_DEFAULTTONEAREST = 2;
    const uint SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;

    [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
    [DllImport("user32.dll")] static extern IntPtr MonitorFromPoint(POINT pt, uint flags);
    [DllImport("user32.dll")] static extern bool GetMonitorInfo(IntPtr hmon, ref MONITORINFO info);
    [DllImport("shcore.dll")] static extern int GetDpiForMonitor(IntPtr hmon, int dpiType, out uint dpiX, out uint dpiY);
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    /// <summary>True while a slideshow owns the screen. Callers hide whatever viewer they had before.</summary>
    public static bool IsRunning => current != null;

    public static void Start(IReadOnlyList<string> paths, int startIndex, int intervalSeconds,
                             Window? screenOf, Action<string> onFinish)
    {
        // A second Start while one is running only brings the existing window forward and ignores
        // its own arguments.
        if (current != null) { current.Activate(); return; }
        if (paths.Count == 0) return;
        // A throwing Starting handler is logged and does not stop the slideshow from starting.
        try { Starting?.Invoke(); }
        catch (Exception ex) { AppLog.Warn("slideshow", "Starting handler failed: " + ex.Message); }
        // Clamp the start index into range, e.g. with 5 paths a startIndex of 9 becomes 4 and -1
        // becomes 0; the empty-list check above keeps the upper bound at least 0.
        current = new SlideshowWindow(paths, Math.Clamp(startIndex, 0, paths.Count - 1),
                                      intervalSeconds, MonitorRect(screenOf), onFinish);
        current.Begin();
    }

    private SlideshowWindow(IReadOnlyList<string> paths, int startIndex, int intervalSeconds,
                            (Int32Rect monitor, double scale) screen, Action<string> onFinish)
    {
        this.paths = paths;
        this.onFinish = onFinish;
        index = startIndex;
        // Clamp the advance interval to 1–60 seconds, so 0 becomes 1 s and 120 becomes 60 s.
        interval = TimeSpan.FromSeconds(Math.Clamp(intervalSeconds, 1, 60));
        monitor = screen.monitor;
        pixelsPerDip = screen.scale;
        // Decode bounds are in physical pixels and kept at least 1 even for a degenerate monitor
        // rect.
        boxWidth = Math.Max(1, monitor.Width);
        boxHeight = Math.Max(1, monitor.Height);

        Title = Loc.L("幻灯片放映");
        // Normal window, not WindowState.Maximized: a maximized window on a monitor with a
        // different DPI than the app's make WPF reconfigure itself mid-render, which surfaced
        // as HRESULT 0x88980012 (D2DERR_RECREATE_TARGET) killing the whole process.
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Background = Brushes.Black;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // The monitor rect is in physical pixels while WPF positions in DIPs, so divide by the
        // scale; a 3840x2160 monitor at scale 1.5 gives a 2560x1440 DIP window.
        Left = monitor.X / pixelsPerDip;
        Top = monitor.Y / pixelsPerDip;
        Width = monitor.Width / pixelsPerDip;
        Height = monitor.Height / pixelsPerDip;
        Focusable = true;
        // The cursor stays hidden until OnMouseMove sees a deliberate movement.
        Cursor = Cursors.None;

        hint = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(18, 7, 18, 7),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 60),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            Child = hintText = new TextBlock
            {
                Foreground = Brushes.White,
                FontSize = 15,
                FontWeight = FontWeights.Medium,
            },
        };

        AutomationProperties.SetAutomationId(this, "Slideshow");
        AutomationProperties.SetAutomationId(image, "Slideshow.Image");
        AutomationProperties.SetAutomationId(hintText, "Slideshow.Hint");
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);

        var grid = new Grid { Background = Brushes.Black };
        grid.Children.Add(image);
        grid.Children.Add(hint);
        Content = grid;

        // Each tick advances one image; RestartTimer decides whether the timer runs at all.
        timer.Tick += (_, _) => Step(+1);
        hintHide.Tick += (_, _) => { hintHide.Stop(); hint.Visibility = Visibility.Collapsed; };

        PreviewKeyDown += OnKey;
        MouseLeftButtonUp += (_, e) => { e.Handled = true; Finish(); };
        MouseMove += OnMouseMove;
        // Closing by any route goes through Finish, so cleanup and the callback always run; the
        // finished flag makes repeat calls harmless.
        Closed += (_, _) => Finish();

        var main = AppHost.MainWindow;
        // Closing the main window closes the slideshow too; Finish removes this handler again.
        if (main != null) main.Closed += OnMainClosed;
    }

    private void OnMainClosed(object? sender, EventArgs e) => Close();

    private void Begin()
    {
        // Pin to the target monitor by Win32 *before* it shows, then again once it is visible.
        var hwnd = new WindowInteropHelper(this).EnsureHandle();
        // The first placement uses SWP_NOACTIVATE because the window is not shown yet; the second,
        // after Show, lets it activate.
        SetWindowPos(hwnd, IntPtr.Zero, monitor.X, monitor.Y, monitor.Width, monitor.Height, SWP_NOZORDER | SWP_NOACTIVATE);
        Show();                               // normal visible state; not maximized on purpose
        SetWindowPos(hwnd, IntPtr.Zero, monitor.X, monitor.Y, monitor.Width, monitor.Height, SWP_NOZORDER);
        Activate();
        // Must run after the handle exists (Activate/Keyboard.Focus touch HwndSource.RootVisual).
        Focus();
        Keyboard.Focus(this);
        AppLog.Write("slideshow", $"start count={paths.Count} index={index} interval={interval.TotalSeconds}s "
                                + $"monitor={monitor.X},{monitor.Y} {monitor.Width}x{monitor.Height} scale={pixelsPerDip}");
        // Start the decode before the timer, so the first interval counts from when the first
        // image was requested.
        ShowImage();
        ShowHint(Loc.L("空格暂停　← / → 切换　Esc 退出"), autoHide: true);
        RestartTimer();
    }

    private void Finish()
    {
        // Close() below raises Closed, which calls Finish again; this early return stops that
        // second pass.
        if (finished) return;
        finished = true;
        timer.Stop();
        hintHide.Stop();
        decodeCts?.Cancel();
        var main = AppHost.MainWindow;
        if (main != null) main.Closed -= OnMainClosed;
        // Cleared before the callback runs, so onFinish can start a new slideshow without Start
        // seeing this one.
        current = null;

        // The index is read before any teardown so the callback gets the image that was last
        // shown.
        string shown = paths[index];
        AppLog.Write("slideshow", $"finish index={index}");
        if (IsVisible) Close();
        image.Source = null;
        if (AppHost.MainWindow is { IsLoaded: true } loadedMain) loadedMain.Activate();
        try { onFinish(shown); }
        catch (Exception ex) { AppLog.Error("slideshow", "onFinish failed: " + ex); }
    }

    private void Step(int delta)
    {
        // Wraps both ways: with 5 paths, index 0 and delta -1 gives (-1 + 5) % 5 = 4, and index 4
        // with +1 gives 0.
        index = ((index + delta) % paths.Count + paths.Count) % paths.Count;
        ShowImage();
    }

    private void ShowImage()
    {
        // Cancel any decode still running for the previous image before starting the next.
        decodeCts?.Cancel();
        var cts = decodeCts = new CancellationTokenSource();
        var token = cts.Token;
        int gen = ++generation;
        string path = paths[index];
        int bw = boxWidth, bh = boxHeight;
        // A fresh pool task per image; a newer request cancels the previous decode.
        Task.Run(() => WicImageDecoder.Decode(path, DecodeOptions.Fit(bw, bh), token), token)
            .ContinueWith(t =>
            {
                // Runs on the UI thread because ShowImage is called there; the continuation itself
                // is not cancellable, so stale or post-finish results are filtered here instead.
                if (gen != generation || finished) return;   // a newer request owns the screen
                // A faulted or cancelled decode leaves img null, and the screen is cleared rather
                // than keeping the previous image.
                var img = t.IsCompletedSuccessfully ? t.Result.Image : null;
                if (img == null)
                {
                    if (t.IsFaulted) AppLog.Warn("slideshow", "decode failed " + path + ": " + t.Exception!.GetBaseException().Message);
                    else if (t.IsCompletedSuccessfully) AppLog.Warn("slideshow", "decode failed " + path + ": " + t.Result.Error?.Describe());
                    image.Source = null;
                    return;
                }
                // Size to the image, no bigger than the screen: Stretch=Uniform fits the actual
                // pixels, and capping the layout at image-px / scale avoids upscaling them.
                image.MaxWidth = img.PixelWidth / pixelsPerDip;
                image.MaxHeight = img.PixelHeight / pixelsPerDip;
                image.Source = img;
                // What's actually on screen — not the control's own name, which never changes.
                AutomationProperties.SetItemStatus(image,
                    $"{index + 1}/{paths.Count} {Path.GetFileName(path)} {img.PixelWidth}x{img.PixelHeight}");
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void RestartTimer()
    {
        timer.Stop();
        // Stopping first means any manual step or resume starts a full new interval; with one
        // image or while paused the timer stays off.
        if (paused || paths.Count <= 1) return;
        timer.Interval = interval;
        timer.Start();
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        var chord = KeyChord.From(e);
        // Alt chords pass on unhandled; every other key is marked handled, including keys with no
        // action below.
        if (chord.Modifiers.HasFlag(ModifierKeys.Alt)) return;   // leave Alt chords to the system
        e.Handled = true;
        switch (chord.Key)
        {
            case Key.Escape or Key.Enter:
                Finish();
                break;
            case Key.Space:
                paused = !paused;
                // The paused hint stays up until the next toggle, while the resume hint hides
                // itself after 2.5 s.
                ShowHint(paused ? Loc.L("已暂停　空格继续　Esc 退出") : Loc.L("继续播放"), autoHide: !paused);
                RestartTimer();
                break;
            case var k when k is Key.Left or Key.PageUp:
                Step(-1);
                RestartTimer();
                break;
            case var k when k is Key.Right or Key.PageDown:
                Step(+1);
                RestartTimer();
                break;
        }
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        // The first move sets an anchor; only a deliberate move away from it reveals the cursor.
        var p = e.GetPosition(this);
        if (cursorAnchor is not { } a) { cursorAnchor = p; return; }
        // Movement of more than 2 DIPs on either axis from the anchor shows the default cursor,
        // and it stays visible afterwards.
        if (Cursor == Cursors.None && (Math.Abs(p.X - a.X) > 2 || Math.Abs(p.Y - a.Y) > 2))
            Cursor = null;
    }

    private void ShowHint(string text, bool autoHide)
    {
        // Stopping the hide timer first gives a new hint its full 2.5 s.
        hintHide.Stop();
        hintText.Text = text;
        hint.Visibility = Visibility.Visible;
        if (autoHide) hintHide.Start();
    }

    /// <summary>
    /// The monitor as a physical-pixel rect plus its DPI scale; falls back to the primary
    /// screen when the monitor cannot be queried.
    /// </summary>
    private static (Int32Rect monitor, double scale) MonitorRect(Window? window)
    {
        IntPtr hmon = IntPtr.Zero;
        if (window != null)
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd != IntPtr.Zero) hmon = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        }
        // Without a usable window handle, the monitor containing point (0,0) is taken, defaulting
        // to the primary one.
        if (hmon == IntPtr.Zero) hmon = MonitorFromPoint(default, MONITOR_DEFAULTTOPRIMARY);

        // GetMonitorInfo needs cbSize set to the structure size before the call.
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (hmon == IntPtr.Zero || !GetMonitorInfo(hmon, ref info))
        {
            int w = (int)SystemParameters.PrimaryScreenWidth, h = (int)SystemParameters.PrimaryScreenHeight;
            // Fallback: primary screen size from SystemParameters at the origin with scale 1.0.
            return (new Int32Rect(0, 0, w, h), 1.0);
        }
        double scale = 1.0;
        // Returns 0 on success; an effective DPI of 144 gives a scale of 144 / 96 = 1.5.
        if (GetDpiForMonitor(hmon, 0, out uint dx, out _) == 0 && dx > 0)  // MDT_EFFECTIVE_DPI
            scale = dx / 96.0;
        var r = info.rcMonitor;
        // rcMonitor is the whole monitor, not the work area, so the window covers the taskbar too.
        return (new Int32Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top), scale);
    }

    /// <summary>
    /// Layouts mirror the Win32 POINT, RECT and MONITORINFO structures field by field for the
    /// P/Invoke calls above.
    /// </summary>
    struct POINT { public int X, Y; }
    struct RECT { public int Left, Top, Right, Bottom; }
    struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }
}
