/*
 * Switches the main window into a borderless cover of its current monitor and back, and in
 * Immersive mode also strips the layout around the viewer host. Enter takes a window snapshot only
 * on first entry, then CoverMonitor resizes the window; a later Enter with another mode only
 * reverts and reapplies chrome. HideChrome logs every property change through Set into a shared
 * list, which RestoreChrome replays backwards before Exit restores the window. A static flag makes
 * nested Enter or Exit calls return at once, and Changed is raised after a transition completes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;

namespace Cyvobex.App.Viewer;

/// <summary>
/// Fullscreen: borderless cover of the CURRENT monitor plus remembering a chrome
/// mode (<see cref="ViewerFullscreenMode"/>). Window state is reversible: WindowState is stored,
/// style/resize/topmost/bounds are saved and restored on exit (a minimized window comes back
/// as normal). In immersive mode the chrome is reduced by clearing padding, borders and margins,
/// hiding the viewer's siblings and spreading the viewer over its grid; every change is
/// recorded and undone on exit or on a mode switch.
/// </summary>
public static class ViewerFullscreen
{
    /// <summary>
    /// Mirrors the Win32 MONITORINFO layout; cbSize must hold the marshalled size before
    /// GetMonitorInfo fills it, and rcMonitor is the full monitor area in device pixels.
    /// </summary>
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public int dwFlags;
    }

    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);

    /// <summary>
    /// Non-null exactly while fullscreen; holds the pre-fullscreen window state that Exit puts
    /// back.
    /// </summary>
    private static WindowSnapshot? saved;
    /// <summary>
    /// Set while Enter or Exit runs so calls made from within them return immediately.
    /// </summary>
    private static bool transitioning;

    public static bool IsActive => saved is not null;

    public static ViewerFullscreenMode Mode { get; private set; } = ViewerFullscreenMode.Immersive;

    public static event Action? Changed;

    private static Window? Main => Application.Current?.MainWindow;

    /// <summary>
    /// The mode used by the next Toggle that enters fullscreen.
    /// </summary>
    public static ViewerFullscreenMode LastChosen { get; private set; } = ViewerFullscreenMode.Immersive;

    public static void Enter(ViewerFullscreenMode mode)
    {
        if (transitioning || Main is not MainWindow w || !AppHost.Viewer.IsOpen)
            return;
        // Recorded even when already fullscreen.
        LastChosen = mode;
        transitioning = true;
        try
        {
            // A mode switch keeps the first snapshot, so Exit returns to the pre-fullscreen window
            // rather than to fullscreen bounds.
            if (saved is null)
            {
                // For a maximized or minimized window the normal-state rectangle comes from
                // RestoreBounds, so Exit can put back that size.
                var bounds = w.WindowState == WindowState.Normal
                    ? new Rect(w.Left, w.Top, w.Width, w.Height)
                    : w.RestoreBounds;
                saved = new WindowSnapshot(w.WindowState, w.WindowStyle, w.ResizeMode, bounds, w.Topmost);
                CoverMonitor(w);
                AppLog.Write("viewer", $"fullscreen enter: {mode}");
            }
            else if (Mode == mode)
            {
                return;
            }
            else
            {
                AppLog.Write("viewer", $"fullscreen mode: {mode}");
            }

            // Undoes the previous mode's changes first, so switching away from Immersive shows the
            // chrome again and a second HideChrome never records already-zeroed values as
            // originals.
            RestoreChrome();
            Mode = mode;
            if (mode == ViewerFullscreenMode.Immersive)
                HideChrome(w);
        }
        catch (Exception ex)
        {
            // The flag is cleared before Exit because Exit returns immediately while it is set;
            // Exit then undoes whatever was applied, provided a snapshot exists.
            AppLog.Error("viewer", "fullscreen enter failed: " + ex);
            transitioning = false;
            Exit();
            return;
        }
        finally
        {
            transitioning = false;
        }
        Changed?.Invoke();
    }

    public static void Toggle()
    {
        if (IsActive)
            Exit();
        else
            Enter(LastChosen);
    }

    public static void Exit()
    {
        if (transitioning || saved is not { } s || Main is not Window w)
            return;
        transitioning = true;
        try
        {
            // Chrome is restored before style and bounds, matching the reverse of the entry order.
            RestoreChrome();
            w.WindowStyle = s.Style;
            w.ResizeMode = s.Resize;
            w.Topmost = s.Topmost;
            // An empty rectangle leaves the current position and size untouched.
            if (!s.Bounds.IsEmpty)
            {
                w.Left = s.Bounds.Left;
                w.Top = s.Bounds.Top;
                w.Width = s.Bounds.Width;
                w.Height = s.Bounds.Height;
            }
            // A minimized window comes back as Normal so leaving fullscreen does not hide it.
            w.WindowState = s.State == WindowState.Minimized ? WindowState.Normal : s.State;
            AppLog.Write("viewer", "fullscreen exit");
        }
        catch (Exception ex)
        {
            AppLog.Error("viewer", "fullscreen exit failed: " + ex);
        }
        finally
        {
            // Cleared even after a failed restore so IsActive turns false and a new Enter takes a
            // fresh snapshot.
            saved = null;
            transitioning = false;
        }
        Changed?.Invoke();
    }

    private static void CoverMonitor(Window w)
    {
        var hwnd = new WindowInteropHelper(w).Handle;
        var info = new MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<MONITORINFO>() };
        // A failure throws, which Enter's catch turns into a rollback through Exit.
        if (hwnd == IntPtr.Zero || !GetMonitorInfo(MonitorFromWindow(hwnd, 2 /*MONITOR_DEFAULTTONEAREST*/), ref info))
            throw new InvalidOperationException("monitor info unavailable");
        // Converts device pixels to device-independent units; at 150% scaling a 2560x1440 monitor
        // at the origin becomes 0,0 to 1706.67,960. Falls back to identity without a presentation
        // source.
        var from = PresentationSource.FromVisual(w)?.CompositionTarget?.TransformFromDevice
                   ?? System.Windows.Media.Matrix.Identity;
        var tl = from.Transform(new System.Windows.Point(info.rcMonitor.Left, info.rcMonitor.Top));
        var br = from.Transform(new System.Windows.Point(info.rcMonitor.Right, info.rcMonitor.Bottom));
        // Normal is set first so the bounds below apply to the visible window instead of to a
        // maximized one.
        w.WindowState = WindowState.Normal;
        w.WindowStyle = WindowStyle.None;
        w.ResizeMode = ResizeMode.NoResize;
        w.Left = tl.X;
        w.Top = tl.Y;
        w.Width = br.X - tl.X;
        w.Height = br.Y - tl.Y;
    }

    /// <summary>
    /// Ordered log of property changes made by HideChrome; RestoreChrome consumes and empties it.
    /// </summary>
    private static readonly List<Change> changes = [];

    /// <summary>
    /// Gives up all chrome (padding, border, margins) on the parents from the viewer host up to
    /// and including the window; siblings along the way are hidden and the viewer is spread over
    /// its grid's rows/columns. Every change is recorded for RestoreChrome.
    /// </summary>
    private static void HideChrome(MainWindow w)
    {
        // target is always the child on the path from ViewerHost, and d its visual parent.
        DependencyObject target = w.ViewerHost;
        for (var d = VisualTreeHelper.GetParent(target); d is not null; d = VisualTreeHelper.GetParent(d))
        {
            switch (d)
            {
                case Panel p:
                    foreach (UIElement sibling in p.Children)
                        if (!ReferenceEquals(sibling, target))
                            Set(sibling, UIElement.VisibilityProperty, Visibility.Collapsed);
                    if (p is Grid g && target is UIElement te)
                    {
                        Set(te, Grid.RowProperty, 0);
                        Set(te, Grid.ColumnProperty, 0);
                        // A grid without definitions has one implicit row and column, hence at
                        // least 1; with 3 rows the span becomes 3.
                        Set(te, Grid.RowSpanProperty, Math.Max(1, g.RowDefinitions.Count));
                        Set(te, Grid.ColumnSpanProperty, Math.Max(1, g.ColumnDefinitions.Count));
                    }
                    break;
                case Border b:
                    Set(b, Border.PaddingProperty, new Thickness(0));
                    Set(b, Border.BorderThicknessProperty, new Thickness(0));
                    Set(b, Border.CornerRadiusProperty, new CornerRadius(0));
                    break;
                // The window is a Control too, but its padding is left alone.
                case Control m when !ReferenceEquals(m, w):
                    Set(m, Control.PaddingProperty, new Thickness(0));
                    break;
            }
            // Clears the margin of the child at each level, starting with ViewerHost itself.
            if (target is FrameworkElement fe)
                Set(fe, FrameworkElement.MarginProperty, new Thickness(0));
            // The walk stops at the window, so nothing above it is touched.
            if (ReferenceEquals(d, w))
                break;
            target = d;
        }
    }

    private static void Set(DependencyObject target, DependencyProperty property, object value)
    {
        // Yields UnsetValue when no local value exists, and the binding expression when the
        // property is bound.
        var old = target.ReadLocalValue(property);
        var hadLocal = old != DependencyProperty.UnsetValue;
        // If one property is recorded twice, reverse replay ends with the older, original value.
        changes.Add(new Change(target, property, hadLocal ? old : null, hadLocal));
        target.SetValue(property, value);
    }

    private static void RestoreChrome()
    {
        for (var i = changes.Count - 1; i >= 0; i--)
        {
            var c = changes[i];
            try
            {
                // Clearing lets the style or inherited value apply again instead of pinning a
                // copied value.
                if (!c.HadLocalValue)
                {
                    c.Target.ClearValue(c.Property);
                }
                else if (c.OldValue is BindingExpressionBase bb)
                {
                    // A bound property gets its binding back rather than the snapshot of its
                    // value.
                    BindingOperations.SetBinding(c.Target, c.Property, bb.ParentBindingBase);
                }
                else
                {
                    c.Target.SetValue(c.Property, c.OldValue);
                }
            }
            catch (Exception ex)
            {
                // One failing entry is logged and skipped so the remaining changes are still
                // undone.
                AppLog.Warn("viewer", "fullscreen restore " + c.Property.Name + " failed: " + ex.Message);
            }
        }
        // Emptied so the next HideChrome starts a fresh log.
        changes.Clear();
    }

    private sealed record WindowSnapshot(
        WindowState State, WindowStyle Style, ResizeMode Resize, Rect Bounds, bool Topmost);

    private sealed record Change(DependencyObject Target, DependencyProperty Property, object? OldValue, bool HadLocalValue);
}
