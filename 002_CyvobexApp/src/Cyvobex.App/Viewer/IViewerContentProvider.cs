using System.Windows;
using Cyvobex.App.Browser;

namespace Cyvobex.App.Viewer;

/// <summary>
/// A content source of the viewer: of the providers that can show an item, the one with the
/// highest <see cref="Priority"/> supplies the view (<see cref="ViewerState.ProviderFor"/>).
/// </summary>
public interface IViewerContentProvider
{
    int Priority { get; }

    bool CanShow(BrowserItem item);

    /// <summary>A new view for the viewer's stage; the element is an <see cref="IViewerContentView"/>.</summary>
    FrameworkElement CreateView();
}
