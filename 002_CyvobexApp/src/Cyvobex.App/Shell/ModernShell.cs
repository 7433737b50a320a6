using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Shell;
using Cyvobex.App.Services;

namespace Cyvobex.App.Shell;

/// <summary>
/// The Modern themes' window: the system caption is replaced by one of ours, drawn to the
/// theme's <see cref="ShellLook"/> (height, the Pop band, Clay's toolbar in the caption).
/// </summary>
public static class ModernShell
{
    /// <summary>Applied once, after <c>InitializeComponent</c> and before the window shows.</summary>
    public static void Apply(Window window, ThemeKind kind)
    {
        var look = ShellLook.For(kind);
        WindowChrome.SetWindowChrome(window, new WindowChrome
        {
            CaptionHeight = look.CaptionHeight,
            ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness,
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(look.Floating ? 8 : 0),
            UseAeroCaptionButtons = false,
        });

        var body = (UIElement)window.Content;
        window.Content = null;
        var caption = new DockPanel { Height = look.CaptionHeight };
        caption.SetResourceReference(Panel.BackgroundProperty, look.Band ? "Cyvobex.Accent" : "Cyvobex.HeaderBackground");

        var close = CaptionButton("\uE8BB", () => window.Close());
        var maximize = CaptionButton("\uE922", () => window.WindowState =
            window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized);
        var minimize = CaptionButton("\uE921", () => window.WindowState = WindowState.Minimized);
        foreach (var button in new[] { close, maximize, minimize })
        {
            DockPanel.SetDock(button, Dock.Right);
            caption.Children.Add(button);
        }

        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) };
        title.SetBinding(TextBlock.TextProperty, new Binding(nameof(Window.Title)) { Source = window });
        if (look.Band) title.Foreground = System.Windows.Media.Brushes.White;
        DockPanel.SetDock(title, Dock.Left);
        caption.Children.Add(title);

        // Clay: the command bar row moves up into the caption, one row instead of two.
        if (look.ToolbarInCaption && window.FindName("CommandBarLeft") is FrameworkElement { Parent: DockPanel toolbar }
            && toolbar.Parent is Panel host)
        {
            host.Children.Remove(toolbar);
            WindowChrome.SetIsHitTestVisibleInChrome(toolbar, true);
            caption.Children.Add(toolbar);
        }

        var root = new DockPanel();
        DockPanel.SetDock(caption, Dock.Top);
        root.Children.Add(caption);
        root.Children.Add(body);
        window.Content = root;

        // A maximized chrome window reaches past the screen by its resize border.
        window.StateChanged += (_, _) =>
        {
            var maximized = window.WindowState == WindowState.Maximized;
            root.Margin = maximized ? new Thickness(8) : new Thickness(0);
            maximize.Content = maximized ? "\uE923" : "\uE922";
        };
        AppLog.Write("theme", $"modern shell: {ThemeService.Key(kind)} caption={look.CaptionHeight}");
    }

    private static Button CaptionButton(string glyph, Action click)
    {
        var button = new Button { Content = glyph, Focusable = false };
        button.SetResourceReference(FrameworkElement.StyleProperty, "Cyvobex.CaptionButton");
        WindowChrome.SetIsHitTestVisibleInChrome(button, true);
        button.Click += (_, _) => click();
        return button;
    }
}
