using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Cyvobex.App.Browser;
using Cyvobex.App.Controls;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Viewer;

/// <summary>
/// Read-only facts about the item the viewer currently presents, handed to the
/// keyboard dispatcher's context. ImageView is present only while the
/// content renders an image.
/// </summary>
public sealed class ViewerModeContext
{
    /// <summary>
    /// Supplied by the container; Exit only forwards to it.
    /// </summary>
    private readonly Action exit;

    internal ViewerModeContext(BrowserItem item, IViewerContentView content, Action exit)
    {
        Item = item;
        Content = content;
        this.exit = exit;
    }

    public BrowserItem Item { get; }
    public IViewerContentView Content { get; }
    /// <summary>
    /// Null for content without an image, such as video.
    /// </summary>
    public ZoomImageView? ImageView => Content.ImageView;

    /// <summary>Container exit.</summary>
    public void Exit() => exit();
}
