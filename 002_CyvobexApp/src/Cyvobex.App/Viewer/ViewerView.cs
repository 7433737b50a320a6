/*
 * Builds the viewer surface: a top bar (command toolbar plus a position text bound to
 * ViewerState.PositionText), a bottom host for the active mode's panel, and a clipped stage that
 * fills the rest. The stage holds the content view beneath an overlay layer. The control listens
 * to ViewerState. A change of Current swaps in the matching provider's view, ModeChanged mounts
 * the mode's overlay and panel, and ReloadRequested and Closed are passed on to the content view.
 * The toolbar is rebuilt from the command registry when the bars change. Button visibility is
 * refreshed on command requery, on item changes and on mode changes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Cyvobex.App.Shell;

namespace Cyvobex.App.Viewer;

/// <summary>
/// The viewer's host (MainWindow's ViewerHost): mounts the view that the provider for
/// <see cref="ViewerState.Current"/> makes (one view per provider, kept), the active mode's
/// overlay over it and panel under it, the viewer toolbar and the right-click menu. Keys reach
/// the mode first, then Esc leaves the mode, then the content view; the rest go to the command keys.
/// </summary>
public sealed class ViewerView : UserControl
{
    private readonly StackPanel toolbar = new() { Orientation = Orientation.Horizontal };
    private readonly Grid stage = new() { ClipToBounds = true };
    private readonly Grid overlayLayer = new();
    private readonly ContentControl panelHost = new() { Focusable = false };
    /// <summary>
    /// One view per provider, created on first use and reused afterwards, so returning to the same
    /// kind of item does not build a new view.
    /// </summary>
    private readonly Dictionary<IViewerContentProvider, FrameworkElement> views = [];
    /// <summary>
    /// Mirrors the toolbar's children in order, each paired with its command; a null command marks
    /// a divider. RefreshToolbar walks this list.
    /// </summary>
    private readonly List<(UiCommand? Command, FrameworkElement Element)> bar = [];
    private readonly EventHandler requery; // CommandManager holds its handlers weakly: keep this one

    /// <summary>
    /// Every use goes through the shared viewer state, which outlives this control.
    /// </summary>
    private static ViewerState V => AppHost.Viewer;

    public ViewerView()
    {
        SetResourceReference(BackgroundProperty, "Cyvobex.ViewerBackground");
        var position = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) };
        position.SetResourceReference(TextBlock.ForegroundProperty, "Cyvobex.TextSecondary");
        position.SetBinding(TextBlock.TextProperty, new Binding(nameof(ViewerState.PositionText)) { Source = V });
        AutomationProperties.SetAutomationId(position, "Viewer.Position");
        AutomationProperties.SetAutomationId(toolbar, "Viewer.Toolbar");
        var top = new DockPanel();
        top.SetResourceReference(Panel.BackgroundProperty, "Cyvobex.HeaderBackground");
        DockPanel.SetDock(position, Dock.Right);
        top.Children.Add(position);
        top.Children.Add(toolbar);
        // In a DockPanel the last child fills the remaining space, so the stage, added after top
        // and panelHost, takes the middle.
        var root = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(panelHost, Dock.Bottom);
        root.Children.Add(top);
        root.Children.Add(panelHost);
        root.Children.Add(stage);
        // The overlay layer is added first; content views are later inserted at index 0, which
        // keeps them underneath it.
        stage.Children.Add(overlayLayer);
        Content = root;

        V.PropertyChanged += OnViewerChanged;
        // A reload reuses the mounted view and only asks it to load the same item again.
        V.ReloadRequested += () =>
        {
            if (V.Current is { } item)
                V.ContentView?.Reload(item);
        };
        V.Closed += _ => V.ContentView?.Clear();
        V.ModeChanged += MountMode;
        stage.MouseRightButtonUp += ShowContextMenu;
        requery = (_, _) => RefreshToolbar();
        CommandManager.RequerySuggested += requery;
        AppHost.Commands.BarsChanged += BuildToolbar;
        BuildToolbar();
    }

    /// <summary>Keys of the open viewer; true when consumed.</summary>
    public bool HandleKey(KeyEventArgs e)
    {
        // With no active mode, Esc goes straight to the content view like any other key.
        if (V.ActiveMode is { } mode)
        {
            if (mode.HandleKey(e))
                return true;
            if (KeyChord.From(e) is { Key: Key.Escape, Modifiers: ModifierKeys.None })
            {
                V.ExitMode();
                return true;
            }
        }
        // With no content view, or one that does not consume the key, this returns false.
        return V.ContentView?.HandleKey(e) == true;
    }

    /// <summary>Shows the new current item in its provider's view; a Reload rebinding Current is left to ReloadRequested.</summary>
    private void OnViewerChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a new, non-null Current is handled. When Current becomes null, the mounted view
        // stays until another item arrives.
        if (e.PropertyName != nameof(ViewerState.Current) || V.Reloading || V.Current is not { } item)
            return;
        var provider = V.ProviderFor(item);
        // No provider means no view: the old one is cleared and removed, and the stage holds only
        // the overlay layer.
        var view = provider is null ? null
            : views.TryGetValue(provider, out var kept) ? kept : (views[provider] = provider.CreateView());
        // When the provider is the same, the view stays mounted and just shows the new item.
        if (!ReferenceEquals(view, V.ContentView))
        {
            V.ContentView?.Clear();
            if (V.ContentView is UIElement old)
                stage.Children.Remove(old);
            if (view is not null)
                stage.Children.Insert(0, view);
            // A view that does not implement IViewerContentView is still mounted, but ContentView
            // becomes null.
            V.ContentView = view as IViewerContentView;
        }
        V.ContentView?.Show(item);
        RefreshToolbar();
    }

    private void MountMode()
    {
        // The previous mode's overlay and panel are always removed first, so leaving a mode leaves
        // nothing behind.
        overlayLayer.Children.Clear();
        panelHost.Content = null;
        if (V.ActiveMode is { } mode)
        {
            if (mode.Overlay is { } overlay)
                overlayLayer.Children.Add(overlay);
            panelHost.Content = mode.Panel;
        }
        RefreshToolbar();
    }

    private void ShowContextMenu(object sender, MouseButtonEventArgs e)
    {
        // No menu opens when there is no item or the registry builds none; the event is then left
        // unhandled.
        if (V.Current is not { } item
            || AppHost.Commands.BuildContextMenu(new MenuContext(ContextTarget.Viewer, [item], AppHost.Browser.CurrentFolder)) is not { } menu)
            return;
        menu.PlacementTarget = stage;
        menu.Placement = PlacementMode.MousePoint;
        menu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>Buttons of <see cref="CommandRegistry.ViewerToolbarCommands"/>, a divider between hundreds.</summary>
    private void BuildToolbar()
    {
        toolbar.Children.Clear();
        bar.Clear();
        int? group = null;
        foreach (var (order, command) in AppHost.Commands.ViewerToolbarCommands)
        {
            // Commands are grouped by order divided by 100: orders 100, 120 and 300 give button,
            // button, divider, button.
            if (group is { } g && g != order / 100)
            {
                var divider = new Border { Width = 1, Margin = new Thickness(6) };
                divider.SetResourceReference(Border.BackgroundProperty, "Cyvobex.Border");
                Add(null, divider);
            }
            group = order / 100;
            Add(command, CommandRegistry.CreateButton(command));
        }
        RefreshToolbar();

        void Add(UiCommand? command, FrameworkElement element)
        {
            bar.Add((command, element));
            toolbar.Children.Add(element);
        }
    }

    /// <summary>Hides the commands that are not shown (IsVisible) and the dividers left without buttons on both sides.</summary>
    private void RefreshToolbar()
    {
        // A divider only becomes pending after some button has been shown, and is shown only when
        // a later button is shown too. So there are never leading, trailing or doubled dividers.
        // Example: hidden A, D1, visible B, D2, hidden C shows only B.
        FrameworkElement? divider = null;
        var any = false;
        foreach (var (command, element) in bar)
        {
            element.Visibility = Visibility.Collapsed;
            if (command is null)
            {
                // Before any visible button, a divider is skipped; after one, the latest divider
                // replaces any earlier pending one.
                divider = any ? element : divider;
                continue;
            }
            if (!command.IsShown)
                continue;
            element.Visibility = Visibility.Visible;
            if (divider is not null)
                divider.Visibility = Visibility.Visible;
            divider = null;
            any = true;
        }
    }
}
