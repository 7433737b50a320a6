using Cyvobex.App.Browser;
using Cyvobex.App.Controls;

namespace Cyvobex.App.Viewer;

/// <summary>
/// The content-source contract of the viewer container.
/// The container works through this contract and never inspects the concrete
/// type of the content it mounts.
/// </summary>
public interface IViewerContentView
{
    /// <summary>Show an item. ALWAYS async: a previous item's content or
    /// its playing media must never remain visible while the new one loads.</summary>
    void Show(BrowserItem item);

    /// <summary>Drop all content; used on delete/abort — the
    /// "not this item" state, no stale image. Stops any running decode.</summary>
    void Clear();

    /// <summary>
    /// Re-show the CURRENT item after a destructive edit rewrote its file in
    /// place: decoded pixels are dropped and the file is decoded fresh, staying
    /// on the same item. By default this simply maps to Show.
    /// </summary>
    void Reload(BrowserItem item) => Show(item);

    /// <summary>
    /// Content-local key handling. Returns true when the key was consumed.
    /// </summary>
    bool HandleKey(System.Windows.Input.KeyEventArgs e);

    /// <summary>
    /// Hit-test surface for the toolbar's zoom buttons. Non-null only when the
    /// content presents an image that is not in error; otherwise null.
    /// </summary>
    ZoomImageView? ImageView { get; }
}
