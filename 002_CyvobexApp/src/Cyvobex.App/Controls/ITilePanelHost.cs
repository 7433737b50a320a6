namespace Cyvobex.App.Controls;

/// <summary>The items control a <see cref="VirtualizingTilePanel"/> reports to: the
/// panel attaching itself, and each item's container being realized or recycled.</summary>
public interface ITilePanelHost
{
    void OnPanelAttached(VirtualizingTilePanel panel);

    void OnItemRealized(object item);

    void OnItemVirtualized(object item);
}
