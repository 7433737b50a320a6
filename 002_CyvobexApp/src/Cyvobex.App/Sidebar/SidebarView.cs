using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Cyvobex.App.Browser;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;
using Cyvobex.App.Views;
using Cyvobex.Core.Data;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Sidebar;

public partial class SidebarView : UserControl
{
    private readonly System.Windows.Threading.DispatcherTimer keyboardNavigate;

    public SidebarViewModel ViewModel { get; }

    public SidebarView()
    {
        InitializeComponent();
        // Sidebar's own DataTemplate reuses the shared row look.
        Resources["SidebarItemRef"] = Resources["SidebarItem"];
        ViewModel = new SidebarViewModel();
        DataContext = ViewModel;

        // Opening a folder: left-click on mouse up, not on selection.
        Tree.PreviewMouseLeftButtonUp += Tree_MouseUp;
        // Context menu on right-click (select on press, menu on release), item or folder.
        Tree.PreviewMouseRightButtonDown += Tree_RightDown;
        Tree.PreviewMouseRightButtonUp += Tree_RightUp;
        Tree.KeyDown += Tree_KeyDown;
        // Keyboard arrow-navigation opens the new node once movement settles,
        // so a debounced selection change drives it; mouse opens on mouse-up.
        Tree.SelectedItemChanged += Tree_SelectedItemChanged;
        // Drops go to a custom node's own hooks, otherwise to the browser's
        // drag-drop handler for folders.
        Tree.AllowDrop = true;
        Tree.DragOver += Tree_DragOver;
        // DragEnter shares the handler so effects and indicator are set as soon as the pointer
        // enters.
        Tree.DragEnter += Tree_DragOver;
        Tree.Drop += Tree_Drop;
        Tree.DragLeave += (_, _) => ShowDropIndicator(null, 0);
        // Pinned folders remain draggable to reorder.
        Tree.PreviewMouseLeftButtonDown += Tree_PreviewDown;
        Tree.PreviewMouseMove += Tree_PreviewMove;
        keyboardNavigate = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        // The timer stops itself so each settled selection opens at most once.
        keyboardNavigate.Tick += (_, _) =>
        {
            // Only open while the tree still has keyboard focus.
            keyboardNavigate.Stop();
            if (Tree.SelectedItem is SidebarNode node && Tree.IsKeyboardFocusWithin) Activate(node);
        };

        // The activate-Pro link hides once Pro is licensed.
        Loaded += (_, _) =>
        {
            UpdateActivatePro();
            if (LicenseService.IsInitialized) LicenseService.Manager.Changed += OnLicenseChanged;
            LicenseService.TrialTick += OnLicenseChanged;
            Loc.Changed += OnLicenseChanged; // the link's text follows the language
        };
        Unloaded += (_, _) =>
        {
            // Mirrors the Loaded subscriptions so a view that is loaded and unloaded repeatedly
            // does not pile up handlers.
            if (LicenseService.IsInitialized) LicenseService.Manager.Changed -= OnLicenseChanged;
            LicenseService.TrialTick -= OnLicenseChanged;
            Loc.Changed -= OnLicenseChanged;
        };
    }

    /// <summary>
    /// BeginInvoke queues the update on this view's dispatcher, so it runs on the UI thread
    /// whichever thread raised the event.
    /// </summary>
    private void OnLicenseChanged() => Dispatcher.BeginInvoke(UpdateActivatePro);

    private void UpdateActivatePro()
    {
        var hide = LicenseService.IsInitialized && LicenseService.Manager.IsLicensedPro;
        ActivatePro.Visibility = hide ? Visibility.Collapsed : Visibility.Visible;
        // Refresh the link text while it is shown.
        if (!hide) ActivatePro.Content = LicenseService.SidebarEntryText;
    }

    private void ActivatePro_Click(object sender, RoutedEventArgs e)
    {
        AppLog.Write("license", "sidebar: activate Pro clicked");
        SettingsWindow.ShowSingleton(Window.GetWindow(this));
    }

    /// <summary>Sidebar node at a visual position, regardless of which descendant got it.</summary>
    private static SidebarNode? NodeFrom(object? source)
    {
        // Content elements such as a Run are not Visuals, and VisualTreeHelper.GetParent throws
        // for those, so the walk follows logical parents for them.
        for (var visual = source as DependencyObject; visual is not null;
             visual = visual is Visual ? VisualTreeHelper.GetParent(visual)
                 : LogicalTreeHelper.GetParent(visual))
        {
            if (visual is ToggleButton) return null;  // the expander chevron toggles instead
            if (visual is TreeViewItem { DataContext: SidebarNode node }) return node;
        }
        return null;
    }

    private static void Activate(SidebarNode node)
    {
        if (node.Activate is { } activate) activate();
        else if (node.Kind == SidebarNodeKind.Folder && node.Path is { } path)
            AppHost.Browser.Navigate(node.GroupId == "pinned" ? LocatePinned(path) : path);
    }

    /// <summary>A pinned folder moved outside Cyvobex is found again by its file reference.</summary>
    private static string LocatePinned(string path)
    {
        var found = AppHost.BrowsingState.LocatePinned(path, AppHost.FileReferences);
        // A moved folder rebuilds quick access so the sidebar shows it at its new place. The
        // returned path is used whatever the status.
        if (found.Status == PinnedLookupStatus.Moved) SidebarViewModel.Current?.BuildQuickAccess();
        return found.Path;
    }

    private void Tree_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var node = NodeFrom(e.OriginalSource);
        if (node is null) return;
        if (node.Kind == SidebarNodeKind.Group) node.IsExpanded = !node.IsExpanded;
        else
        {
            // A pending keyboard open is cancelled so the click does not navigate a second time.
            keyboardNavigate.Stop();
            Activate(node);
        }
    }

    private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object?> e)
    {
        if (!Tree.IsKeyboardFocusWithin || Mouse.LeftButton == MouseButtonState.Pressed) return;  // the mouse path handles those
        // Restarting the timer makes it a debounce: fast arrow presses open only the node where
        // movement stops.
        keyboardNavigate.Stop();
        keyboardNavigate.Start();
    }

    private void Tree_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Tree.SelectedItem is SidebarNode selected)
        {
            keyboardNavigate.Stop();
            Activate(selected);
            e.Handled = true;
            return;
        }
        // && binds tighter than ||, so this is Apps alone or Shift+F10. F10 comes through as
        // SystemKey, not Key.
        if ((e.Key == Key.Apps || e.SystemKey == Key.F10 && Keyboard.Modifiers == ModifierKeys.Shift) && Tree.SelectedItem is SidebarNode node)
        {
            ShowMenu(node, PlacementMode.Bottom);
            e.Handled = true;
        }
    }

    private void Tree_RightDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Select on press: the menu path needs a selected target immediately.
        var node = NodeFrom(e.OriginalSource);
        if (node is not null && node.Kind != SidebarNodeKind.Group) node.IsSelected = true;
    }

    private void Tree_RightUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var node = NodeFrom(e.OriginalSource);
        if (node is null || node.Kind == SidebarNodeKind.Group) return;
        // Marked handled so no other right-button-up handling runs after this menu opens.
        e.Handled = true;
        ShowMenu(node, PlacementMode.MousePoint);
    }

    private void ShowMenu(SidebarNode node, PlacementMode placement)
    {
        var target = node.Kind == SidebarNodeKind.Custom ? ContextTarget.SidebarCustom : ContextTarget.Folder;
        // Custom nodes carry no path. The selection list is empty because the target is the node
        // itself.
        var menu = AppHost.Commands.BuildContextMenu(new MenuContext(target, [], node.Kind == SidebarNodeKind.Custom ? null : node.Path) { Source = node });
        // A null menu means this target offers no commands.
        if (menu is null) return;
        menu.PlacementTarget = Tree;
        menu.Placement = placement;
        menu.IsOpen = true;
    }

    // ---- pinned-folder reorder drag (pinned group only) ---------------------
    // Dragging a pinned folder carries its path; hovering another pinned folder
    // shows where it would land.

    /// <summary>Drag carrier for a pinned-folder reorder — also the DataFormat the preview filter checks.</summary>
    public const string PinnedFolderFormat = "Cyvobex.PinnedFolder";
    private const string PinnedGroupId = "pinned";
    private SidebarNode? pressedPinned;
    private Point pressedAt;
    private SidebarNode? indicatorNode;

    private void Tree_PreviewDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Any press that is not on a pinned folder with a path clears the candidate.
        pressedPinned = NodeFrom(e.OriginalSource) is { GroupId: PinnedGroupId, Path: not null } node ? node : null;
        pressedAt = e.GetPosition(Tree);
    }

    private void Tree_PreviewMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (pressedPinned is not { Path: { } path }) return;   // a press on anything that isn't a pinned folder must not consume later moves
        if (e.LeftButton != MouseButtonState.Pressed) { pressedPinned = null; return; }
        var p = e.GetPosition(Tree);
        // The drag starts only once the pointer passes the system drag distance on either axis.
        if (Math.Abs(p.X - pressedAt.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(p.Y - pressedAt.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        pressedPinned = null;   // only the initiating press may start this drag
        // DoDragDrop returns only when the drag ends, so the finally clears any indicator left by
        // the last DragOver.
        try { DragDrop.DoDragDrop(Tree, new DataObject(PinnedFolderFormat, path), DragDropEffects.Move); }
        catch (Exception ex) { AppLog.Warn("sidebar", "pinned drag failed: " + ex.Message); }
        finally { ShowDropIndicator(null, 0); }
    }

    private void Tree_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        var node = NodeFrom(e.OriginalSource);
        // A custom node's own hook wins. Folders accept drops only when a drag-drop extension is
        // registered.
        if (node is { Kind: SidebarNodeKind.Custom } && node.CustomDragOver is { } over) e.Effects = over(e);
        else e.Effects = AppHost.Extensions.DragDrop is { } dragDrop && node is { Kind: SidebarNodeKind.Folder, Path: { } path }
            ? dragDrop.DragOver(path, e)
            : DragDropEffects.None;
        if (e.Effects == DragDropEffects.None) ShowDropIndicator(null, 0);   // never guide a drop that won't happen
        else UpdateReorderIndicator(node, e);
        e.Handled = true;
    }

    private void Tree_Drop(object sender, System.Windows.DragEventArgs e)
    {
        // The indicator is cleared before the drop runs, so it is gone even if the handler opens
        // UI.
        ShowDropIndicator(null, 0);
        var node = NodeFrom(e.OriginalSource);
        if (node is { Kind: SidebarNodeKind.Custom } && node.CustomDrop is { } drop) drop(e);
        else if (AppHost.Extensions.DragDrop is { } dragDrop && node is { Kind: SidebarNodeKind.Folder, Path: { } path })
            dragDrop.Drop(path, e);
        e.Handled = true;
    }

    private void UpdateReorderIndicator(SidebarNode? target, System.Windows.DragEventArgs e)
    {
        if (target is not { GroupId: PinnedGroupId } || e.Effects == DragDropEffects.None
            || !e.Data.GetDataPresent(PinnedFolderFormat) || e.Data.GetData(PinnedFolderFormat) is not string source)
        { ShowDropIndicator(null, 0); return; }
        // Pinned rows from every group, in display order, so the indices match the order the user
        // sees.
        var all = ViewModel.Groups.SelectMany(g => g.Children).Where(n => n.GroupId == PinnedGroupId).ToList();
        var from = all.FindIndex(n => string.Equals(n.Path, source, StringComparison.OrdinalIgnoreCase));
        var to = all.IndexOf(target);
        // 1 marks the drop below the target and -1 above it, by drag direction. For example,
        // dragging index 0 over index 2 gives 1, and index 3 over index 1 gives -1. An unknown
        // source, a target not in the list, or the node itself gives 0, which clears the
        // indicator.
        ShowDropIndicator(target, from < 0 || to < 0 || from == to ? 0 : (from < to ? 1 : -1));
    }

    private void ShowDropIndicator(SidebarNode? node, int where)
    {
        // At most one node shows a drop indicator. The previous node is cleared only when the
        // indicator moves to a different node.
        if (indicatorNode is not null && !ReferenceEquals(indicatorNode, node)) indicatorNode.DropIndicator = 0;
        // With where 0, nothing stays tracked, and the node's own indicator is reset below.
        indicatorNode = where == 0 ? null : node;
        if (node is not null) node.DropIndicator = where;
    }
}

/// <summary>
/// Resolves each row's indentation from its depth in the tree.
/// </summary>
public sealed class IndentConverter : System.Windows.Data.IValueConverter
{
public static readonly IndentConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Counts TreeViewItem ancestors up to the TreeView. For example, depth 3 gives 18 and
        // depth 4 gives 32.
        var depth = 0;
        for (DependencyObject? visual = value as DependencyObject; visual is not null;
             visual = VisualTreeHelper.GetParent(visual))
        {
            if (visual is TreeView) break;
            if (visual is TreeViewItem) depth++;
        }
        // Depths 0 and 1 get no indent; depth 2 starts at 4, then +14 per level.
        return new Thickness(depth <= 1 ? 0 : 4 + (depth - 2) * 14, 0, 0, 0);
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => Binding.DoNothing;
}
