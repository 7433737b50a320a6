/*
 * Holds the empty-view content record and a window service that opens windows with the main window
 * as owner. Singleton windows are tracked per type in a dictionary: a repeat request restores and
 * activates the live window instead of building another. Every show path runs Attach before
 * showing, so the owner and centering are set before the window appears.
 */
using System.Windows;

namespace Cyvobex.App.Shell;

/// <summary>空视图文案(图标+正文+可选说明与按钮)。扩展用 AddEmptyState 提供。</summary>
public sealed record EmptyStateContent(string Glyph, string Text, string? Detail = null,
    string? ButtonText = null, Action? ButtonClick = null);

/// <summary>窗口服务——单例窗口 + 模态/非模态窗口共用的 Owner 挂接逻辑。</summary>
public sealed class WindowService
{
    /// <summary>单例复用——再开就把前一个顶起来(最小化的先还原)。</summary>
    public T ShowSingleton<T>(Func<T> create) where T : Window
    {
        // When a window of type T is open, create is not invoked at all.
        if (singletons.TryGetValue(typeof(T), out var existing))
        {
            if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
            existing.Activate();
            return (T)existing;
        }
        var w = create();
        // Attach must precede Show; setting an owner after a window is shown is too late to center
        // it.
        Attach(w);
        singletons[typeof(T)] = w;
        // Removing the entry on Closed lets the next call build a fresh window instead of
        // returning a closed one.
        w.Closed += (_, _) => singletons.Remove(typeof(T));
        w.Show();
        return w;
    }

    /// <summary>模态对话框:挂好 Owner 后弹出。</summary>
    public bool? ShowDialog(Window dialog)
    {
        Attach(dialog);
        return dialog.ShowDialog();
    }

    /// <summary>非模态窗口:挂好 Owner 后显示。</summary>
    public void Show(Window window)
    {
        Attach(window);
        window.Show();
    }

    /// <summary>只在主窗已加载且窗口尚无 Owner 时挂 Owner;手动定位的窗口改为居中于 Owner。</summary>
    private static void Attach(Window w)
    {
        var main = AppHost.MainWindow;
        // Before the main window loads, windows open with no owner, and an owner the caller
        // already set is left alone.
        if (main is { IsLoaded: true } && w.Owner is null)
        {
            w.Owner = main;
            if (w.WindowStartupLocation == WindowStartupLocation.Manual)
                w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
    }

    private readonly Dictionary<Type, Window> singletons = [];
}
