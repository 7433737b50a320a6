namespace Cyvobex.App.Viewer;

using System.Windows;
using Cyvobex.App.Browser;

/// <summary>Supplies the image viewer content for image items.</summary>
internal sealed class ImageContentProvider : IViewerContentProvider
{
    public int Priority => 0;

    public bool CanShow(BrowserItem item) => item.IsImage;

    /// <summary>
    /// Each call builds a new ImageViewerContent, so views are never shared.
    /// </summary>
    public FrameworkElement CreateView() => new ImageViewerContent();
}
