using System.Windows;
using System.Windows.Input;
using Cyvobex.App.Browser;

namespace Cyvobex.App.Viewer;

/// <summary>
/// A mode mounted over the viewer's content (crop, adjust, markup, video trim). ViewerState
/// enters and leaves it; ViewerView lays its overlay over the content, shows its panel under
/// the content and hands it the keys first.
/// </summary>
public interface IViewerMode
{
    /// <summary>Stable id ("crop", "adjust", "markup", ...).</summary>
    string Id { get; }

    /// <summary>Whether the mode can start on this item and its content view.</summary>
    bool CanEnter(BrowserItem item, IViewerContentView content);

    /// <summary>Starts the mode; false leaves the viewer as it was.</summary>
    bool Enter(ViewerModeContext context);

    /// <summary>Asked before leaving; false keeps the mode (and aborts a close).</summary>
    bool TryExit();

    /// <summary>Mode keys; returns true when the key was consumed.</summary>
    bool HandleKey(KeyEventArgs e);

    /// <summary>Laid over the content in the image view's coordinates; null for none.</summary>
    FrameworkElement? Overlay { get; }

    /// <summary>The mode's tool panel under the content; null for none.</summary>
    FrameworkElement? Panel { get; }
}
