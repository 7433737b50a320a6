using System.Windows;
using Cyvobex.App.Browser;

namespace Cyvobex.App.Shell;

/// <summary>Dragging files out of the browser and dropping files onto a folder
/// (the grid, its folder tiles, the sidebar).</summary>
public interface IBrowserDragDrop
{
    void StartDrag(IReadOnlyList<BrowserItem> items, DependencyObject source);

    DragDropEffects DragOver(string targetFolder, DragEventArgs e);

    void Drop(string targetFolder, DragEventArgs e);
}
