/*
 * Handles drag-over and drop on sidebar rows so that a pinned folder can be dragged onto another
 * pinned folder to move it there. The drag data carries the source folder path under the Format
 * key. TryDragOver returns null when that key is absent, leaving the drag to other handlers, and
 * otherwise returns Move or None. TryDrop claims every drop carrying the key, even a rejected one,
 * and rebuilds the quick access list only when the browsing state reports a successful move. Both
 * share IsReorderTarget.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Cyvobex.App.Sidebar;
using Cyvobex.App.Shell;

namespace Cyvobex.App.Views.FileOps;

/// <summary>Drag-to-move for pinned folders: dropping a pinned row onto another pinned row moves it there.</summary>
public static class PinnedReorder
{
    public const string Format = "Cyvobex.PinnedFolder";

    public static DragDropEffects? TryDragOver(string targetFolder, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(Format))
        {
            return null;
        }
        return e.Data.GetData(Format) is string source && IsReorderTarget(source, targetFolder, e)
            ? DragDropEffects.Move
            : DragDropEffects.None;
    }

    public static bool TryDrop(string targetFolder, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(Format))
        {
            return false;
        }
        // Effects are cleared first, so a drop that fails any check reports no effect.
        e.Effects = DragDropEffects.None;
        if (e.Data.GetData(Format) is string source && IsReorderTarget(source, targetFolder, e)
            && AppHost.BrowsingState.MovePinnedOnto(source, targetFolder))
        {
            SidebarViewModel.Current?.BuildQuickAccess();
        }
        return true;
    }

    private static bool IsReorderTarget(string source, string target, DragEventArgs e)
    {
        if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // The event's original source must sit inside a sidebar tree item of the "pinned" group.
        // Otherwise the drop is refused.
        var origin = NodeFrom(e.OriginalSource);
        return origin is not null && origin.GroupId == "pinned" &&
               AppHost.BrowsingState.IsPinned(target);
    }

    /// <summary>
    /// Walks up from the element, taking the visual parent of Visuals and the logical parent of
    /// anything else, to the nearest TreeViewItem bound to a SidebarNode. Hitting a ToggleButton on
    /// the way gives null, so pointing at that button never counts as a row.
    /// </summary>
    private static SidebarNode? NodeFrom(object? source)
    {
        for (DependencyObject? o = source as DependencyObject; o is not null; o = o is Visual
                 ? VisualTreeHelper.GetParent(o)
                 : LogicalTreeHelper.GetParent(o))
        {
            if (o is ToggleButton)
            {
                return null;
            }
            if (o is TreeViewItem { DataContext: SidebarNode node })
            {
                return node;
            }
        }
        return null;
    }
}
