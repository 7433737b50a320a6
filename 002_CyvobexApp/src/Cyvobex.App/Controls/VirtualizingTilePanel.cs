/*
 * Lays out the items of its owning ItemsControl as fixed-height tiles in rows, creates containers
 * only for rows near the viewport, and does its own scrolling through IScrollInfo. Each measure
 * recomputes columns, extent and viewport, clamps the offset, chooses an index range with one
 * spare row above and below, recycles containers outside it, and generates and measures the rest.
 * Arrange places each child at its item rect shifted by the offset. Hit-testing and scrolling
 * helpers read the same fields, so they reflect the latest measure. An owner implementing
 * ITilePanelHost is told when the panel attaches and as containers gain or lose their data items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Cyvobex.App.Controls;

/// <summary>
/// Virtualized, vertically scrolling tile panel. Two layout modes, selected by ItemWidth:
///  - ItemWidth NaN/<=0: stretch mode — a single column whose tile spans the available width
///    (at least MinRowWidth), ItemHeight tall.
///  - ItemWidth fixed: tiles of ItemWidth x ItemHeight, as many per row as fit.
/// </summary>
public sealed class VirtualizingTilePanel : VirtualizingPanel, IScrollInfo
{
    /// <summary>
    /// Defaults to NaN, so a new panel starts in stretch mode; AffectsMeasure makes every change
    /// recompute columns and realization.
    /// </summary>
    public static readonly DependencyProperty ItemWidthProperty =
        DependencyProperty.Register(nameof(ItemWidth), typeof(double), typeof(VirtualizingTilePanel),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty ItemHeightProperty =
        DependencyProperty.Register(nameof(ItemHeight), typeof(double), typeof(VirtualizingTilePanel),
            new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty MinRowWidthProperty =
        DependencyProperty.Register(nameof(MinRowWidth), typeof(double), typeof(VirtualizingTilePanel),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty PaddingProperty =
        DependencyProperty.Register(nameof(Padding), typeof(Thickness), typeof(VirtualizingTilePanel),
            new FrameworkPropertyMetadata(new Thickness(0), FrameworkPropertyMetadataOptions.AffectsMeasure));

    // Tile width. NaN => stretch mode.
    public double ItemWidth { get { return (double)GetValue(ItemWidthProperty); } set { SetValue(ItemWidthProperty, value); } }
    // Tile height; in stretch mode the tile width follows the available width.
    public double ItemHeight { get { return (double)GetValue(ItemHeightProperty); } set { SetValue(ItemHeightProperty, value); } }
    // In stretch mode: the single stretched tile is at least this wide. 0 = fill the available width.
    public double MinRowWidth { get { return (double)GetValue(MinRowWidthProperty); } set { SetValue(MinRowWidthProperty, value); } }
    public Thickness Padding { get { return (Thickness)GetValue(PaddingProperty); } set { SetValue(PaddingProperty, value); } }

    /// <summary>
    /// Zero or negative widths also select stretch mode, so ItemWidth 0 behaves like NaN.
    /// </summary>
    bool IsStretch { get { return double.IsNaN(ItemWidth) || ItemWidth <= 0; } }

    /// <summary>
    /// Captured on the first measure whose items owner implements ITilePanelHost; otherwise it
    /// stays null and every host call below is skipped through the null-conditional.
    /// </summary>
    ITilePanelHost? host;
    /// <summary>
    /// Extent, viewport and offset are all in content space; offset is the content point shown at
    /// the panel's top-left.
    /// </summary>
    Size extent;
    Size viewport;
    Point offset;
    /// <summary>
    /// Effective tile width from ComputeLayout; in stretch mode it differs from ItemWidth, and it
    /// is 0 until the first measure.
    /// </summary>
    double itemWidth;

    int columns = 1;
    /// <summary>
    /// The index range realized by the last measure, or -1/-1 when nothing was realized.
    /// </summary>
    int firstRealized = -1, lastRealized = -1;
    public int Columns { get { return columns; } }   // current column count
    /// <summary>
    /// Zero when the panel has no items owner.
    /// </summary>
    public int ItemCount => ItemsControl.GetItemsOwner(this)?.Items.Count ?? 0;
    // How many rows currently fit the viewport.
    public int RowsPerPage => Math.Max(1, (int)Math.Floor(viewport.Height / Math.Max(1, ItemHeight)));

    /// <summary>
    /// Fixed example: width 1000, padding 10 per side, ItemWidth 190 gives floor(980/190) = 5
    /// columns; 12 items then need 3 rows. Stretch example: width 600, MinRowWidth 800 gives
    /// itemWidth 780 and an 800-wide extent, enabling horizontal scrolling.
    /// </summary>
    void ComputeLayout(Size available)
    {
        var p = Padding;
        // An unbounded width (for example inside a horizontally unconstrained parent) falls back
        // to 800 so column counts stay finite.
        double vw = double.IsInfinity(available.Width) ? 800 : available.Width;
        int n = ItemCount;

        if (IsStretch)
        {
            // ONE stretched tile per row: full available width but at least MinRowWidth wide, minus padding.
            double w = Math.Max(vw, MinRowWidth);
            itemWidth = Math.Max(1, w - p.Left - p.Right);
            columns = 1;
        }
        else
        {
            itemWidth = ItemWidth;
            // At least one column even when the space is narrower than a single tile.
            columns = Math.Max(1, (int)Math.Floor((vw - p.Left - p.Right) / itemWidth));
        }

        // Ceiling division: 12 items in 5 columns gives (12 + 4) / 5 = 3 rows.
        int rows = (n + columns - 1) / columns;
        double ew = p.Left + columns * itemWidth + p.Right;
        double eh = p.Top + rows * ItemHeight + p.Bottom;
        // With unbounded height the viewport equals the extent, so there is no vertical scrolling
        // and every row falls in the realized range.
        double vh = double.IsInfinity(available.Height) ? eh : available.Height;
        // The extent is never narrower than the viewport, so the horizontal scroll range stays 0
        // unless tiles overflow the width.
        extent = new Size(Math.Max(ew, vw), eh);
        viewport = new Size(vw, vh);
    }

    /// <summary>
    /// Content-space rect: with 5 columns, index 7 sits at row 1, column 2, i.e. x = Padding.Left +
    /// 2 * itemWidth, y = Padding.Top + ItemHeight.
    /// </summary>
    public Rect GetItemRect(int index)
    {
        var p = Padding;
        int row = index / Math.Max(1, columns);
        int col = index % Math.Max(1, columns);
        return new Rect(p.Left + col * itemWidth, p.Top + row * ItemHeight, itemWidth, ItemHeight);
    }

    /// <summary>Indices of the items whose rect intersects the given content-space rect.</summary>
    public IEnumerable<int> IndicesInRect(Rect contentRect)
    {
        int n = ItemCount;
        if (n == 0 || contentRect.IsEmpty) yield break;
        var p = Padding;
        // Rows are clipped at 0 above; rowTo is not clipped, but the loop stops at the first index
        // past the last item, and a rect wholly above the content gives a negative rowTo and no
        // iterations.
        int rowFrom = Math.Max(0, (int)Math.Floor((contentRect.Top - p.Top) / ItemHeight));
        int rowTo = (int)Math.Floor((contentRect.Bottom - p.Top) / ItemHeight);
        for (int row = rowFrom; row <= rowTo; row++)
            for (int col = 0; col < columns; col++)
            {
                int i = row * columns + col;
                if (i >= n) yield break;
                // The row filter is vertical only, so each tile is still tested for horizontal
                // overlap.
                if (GetItemRect(i).IntersectsWith(contentRect)) yield return i;
            }
    }

    /// <summary>Index of the item at the given content-space point (-1 if none).</summary>
    public int IndexAt(Point contentPoint)
    {
        var p = Padding;
        // Points in the left or top padding miss; points right of the last column are caught by
        // the column check, and points below or after the last item by the count check.
        if (contentPoint.X < p.Left || contentPoint.Y < p.Top) return -1;
        // Example: Padding.Left 10, itemWidth 190, x = 395 gives column floor(385 / 190) = 2.
        int col = (int)Math.Floor((contentPoint.X - p.Left) / itemWidth);
        int row = (int)Math.Floor((contentPoint.Y - p.Top) / ItemHeight);
        if (col >= columns) return -1;
        int i = row * columns + col;
        return i >= ItemCount ? -1 : i;
    }

    /// <summary>Converts a panel-space point to content space by adding the current scroll offset.</summary>
    public Point ToContent(Point panelPoint) => new Point(panelPoint.X + offset.X, panelPoint.Y + offset.Y);

    protected override Size MeasureOverride(Size availableSize)
    {
        var children = InternalChildren;
        var generator = ItemContainerGenerator;
        // The host is attached at most once per panel instance.
        if (host == null) { if (ItemsControl.GetItemsOwner(this) is ITilePanelHost h) { host = h; h.OnPanelAttached(this); } }

        // Layout runs before clamping because the clamp needs the new extent; after items are
        // removed, the old offset can exceed the new maximum.
        ComputeLayout(availableSize);
        ClampOffset();

        int n = ItemCount;
        int first = -1, last = -1;
        if (n > 0 && generator != null)
        {
            var p = Padding;
            // Example: offset 450, Padding.Top 0, ItemHeight 100, viewport 300, 4 columns, 50
            // items gives rows 3 to 8 and indices 12 to 35, one spare row on each side.
            int firstRow = Math.Max(0, (int)Math.Floor((offset.Y - p.Top) / ItemHeight) - 1);
            int lastRow = (int)Math.Ceiling((offset.Y + viewport.Height - p.Top) / ItemHeight);
            first = Math.Min(n - 1, firstRow * columns);
            last = Math.Min(n - 1, (lastRow + 1) * columns - 1);
        }

        // Runs before generation so only in-range containers remain and child order matches item
        // order when insert positions are computed.
        CleanUp(first, last);

        if (first >= 0 && generator != null)
        {
            var pos = generator.GeneratorPositionFromIndex(first);
            // Offset 0 means item first already has a container at pos.Index; otherwise the
            // position is relative to the preceding realized item, so the new child goes right
            // after it.
            int childIndex = (pos.Offset == 0) ? pos.Index : pos.Index + 1;
            // Passing true allows generation to start on an already realized item; disposing the
            // scope ends the generation batch.
            using (generator.StartAt(pos, GeneratorDirection.Forward, true))
            {
                for (int i = first; i <= last; i++, childIndex++)
                {
                    var child = generator.GenerateNext(out bool isNew) as UIElement;
                    if (child == null) break;
                    // Recycled containers come back with isNew false yet without this panel as
                    // parent, so they must be reinserted too.
                    if (isNew || VisualTreeHelper.GetParent(child) != this)
                    {
                        // Inserting at childIndex keeps visual children in item order, which
                        // generator positions depend on.
                        if (childIndex >= children.Count) AddInternalChild(child);
                        else InsertInternalChild(childIndex, child);
                        generator.PrepareItemContainer(child);
                        // The host is notified only after the container is prepared and only if it
                        // has a DataContext.
                        if (child is FrameworkElement newly && newly.DataContext is { } newCtx) host?.OnItemRealized(newCtx);
                    }
                    // Measure every realized container, new or recycled.
                    child.Measure(new Size(itemWidth, ItemHeight));
                }
            }
        }

        firstRealized = first; lastRealized = last;
        ScrollOwner?.InvalidateScrollInfo();
        // The panel asks for its viewport size, not the extent; scroll size is reported through
        // IScrollInfo.
        return viewport;
    }

    /// <summary>
    /// Walks backwards so removing a child does not shift indices still to be visited. With first
    /// and last at -1 every child is removed.
    /// </summary>
    void CleanUp(int first, int last)
    {
        var children = InternalChildren;
        var generator = ItemContainerGenerator;
        if (generator == null) return;
        for (int i = children.Count - 1; i >= 0; i--)
        {
            var pos = new GeneratorPosition(i, 0);
            int itemIndex = generator.IndexFromGeneratorPosition(pos);
            // A negative index means the container no longer maps to any item.
            if (itemIndex < first || itemIndex > last || itemIndex < 0)
            {
                // About to recycle this container: let the host drop its reference first.
                if (children[i] is FrameworkElement fe && fe.DataContext is { } ctx) host?.OnItemVirtualized(ctx);
                // Recycling is used when the generator supports it; either way the container must
                // still be removed from the visual children.
                if (generator is IRecyclingItemContainerGenerator rig) rig.Recycle(pos, 1);
                else generator.Remove(pos, 1);
                RemoveInternalChildRange(i, 1);
            }
        }
    }

    /// <summary>
    /// Each child is mapped back to its item index; children that map to no item are left
    /// unarranged.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        var generator = ItemContainerGenerator;
        var children = InternalChildren;
        for (int i = 0; i < children.Count; i++)
        {
            int itemIndex = generator != null ? generator.IndexFromGeneratorPosition(new GeneratorPosition(i, 0)) : -1;
            if (itemIndex < 0) continue;
            var rect = GetItemRect(itemIndex);
            rect.Offset(-offset.X, -offset.Y); // shift content-space rect into panel space for arrangement
            children[i].Arrange(rect);
        }
        return finalSize;
    }

    /// <summary>
    /// Reset only releases each child's data item from the host; the other branches also remove the
    /// affected containers so visual children stay aligned with the generator.
    /// </summary>
    protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
    {
        switch (args.Action)
        {
            case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                foreach (UIElement child in InternalChildren)
                    if (child is FrameworkElement fe && fe.DataContext is { } ctx) host?.OnItemVirtualized(ctx);
                break;
            case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
            case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
            case System.Collections.Specialized.NotifyCollectionChangedAction.Move:
                // Let the host release the removed children before they are discarded.
                for (int i = 0; i < args.ItemUICount; i++)
                {
                    // Position.Index is a child index here, and ItemUICount is how many realized
                    // containers the change affects.
                    int idx = args.Position.Index + i;
                    if (idx < InternalChildren.Count && InternalChildren[idx] is FrameworkElement fe && fe.DataContext is { } ctx)
                        host?.OnItemVirtualized(ctx);
                }
                RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
                break;
        }

        base.OnItemsChanged(sender, args);
        // A remeasure realizes and places containers for the new item set.
        InvalidateMeasure();
    }

    // Expose the currently realized items.
    public IEnumerable<object> RealizedItems
    {
        // Yields DataContexts in child order, skipping children without one.
        get
        {
            foreach (UIElement child in InternalChildren)
                if (child is FrameworkElement fe && fe.DataContext is { } ctx)
                    yield return ctx;
        }
    }

    /// <summary>
    /// Linear scan over realized children; returns null when the item has no container.
    /// </summary>
    public FrameworkElement? ContainerAt(int index)
    {
        var generator = ItemContainerGenerator;
        if (generator == null) return null;
        for (int i = 0; i < InternalChildren.Count; i++)
            if (generator.IndexFromGeneratorPosition(new GeneratorPosition(i, 0)) == index)
                return InternalChildren[i] as FrameworkElement;
        return null;
    }

    /// <summary>Scrolls just enough to bring the given item fully into view. No-op if already visible.</summary>
    public void ScrollIndexIntoView(int index)
    {
        // Only the vertical offset moves. Example with padding 0: offset 450, viewport 300, item
        // spanning 900 to 1000 gives target 700; an item starting at 200 gives target 200.
        if (index < 0 || index >= ItemCount) return;
        var r = GetItemRect(index);
        double target = offset.Y;
        if (r.Top < target) target = r.Top - Padding.Top;
        else if (r.Bottom > target + viewport.Height) target = r.Bottom - viewport.Height + Padding.Bottom;
        SetVerticalOffset(target);
    }

    /// <summary>True when the given item is fully visible in the current viewport (no scrolling needed).</summary>
    public bool IsIndexVisible(int index)
    {
        if (index < 0 || index >= ItemCount) return false;
        var r = GetItemRect(index);
        // Half-pixel tolerance absorbs rounding; horizontal position is not checked.
        return r.Top >= offset.Y - 0.5 && r.Bottom <= offset.Y + viewport.Height + 0.5;
    }

    // Straight to the top (offset 0).
    public void ScrollToTop()
    {
        // Also resets the horizontal offset, and invalidates even when already at the top.
        offset = new Point(0, 0);
        InvalidateMeasure();
        ScrollOwner?.InvalidateScrollInfo();
    }

    // Called when the keyboard focuses a descendant: scroll the focused item into view.
    protected override void BringIndexIntoView(int index)
    {
        ScrollIndexIntoView(index);
    }

    // One wheel detent: how far the view moves per notch.
    double WheelStep => ItemHeight < 80 ? ItemHeight * 3 : ItemHeight * 0.8;

    // Mouse wheel scrolls the grid directly; Ctrl+wheel is left to others, Shift+wheel scrolls horizontally.
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        // Ctrl returns without marking the event handled, so it keeps bubbling to other handlers.
        if (e.Handled) return;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            SetHorizontalOffset(offset.X - e.Delta / 120.0 * 48);
        else
            SetVerticalOffset(offset.Y - e.Delta / 120.0 * WheelStep);
        e.Handled = true;
    }

    #region IScrollInfo
    public bool CanVerticallyScroll { get; set; }
    public bool CanHorizontallyScroll { get; set; }
    public double ExtentWidth => extent.Width;
    public double ExtentHeight => extent.Height;
    public double ViewportWidth => viewport.Width;
    public double ViewportHeight => viewport.Height;
    public double HorizontalOffset => offset.X;
    public double VerticalOffset => offset.Y;
    public ScrollViewer? ScrollOwner { get; set; }

    void ClampOffset()
    {
        // Both maxima are 0 when the content fits, pinning the offset at the origin.
        double maxY = Math.Max(0, extent.Height - viewport.Height);
        double maxX = Math.Max(0, extent.Width - viewport.Width);
        offset = new Point(Math.Clamp(offset.X, 0, maxX), Math.Clamp(offset.Y, 0, maxY));
    }

    /// <summary>
    /// Line steps never exceed one tile height.
    /// </summary>
    public void LineUp() => SetVerticalOffset(offset.Y - Math.Min(48, ItemHeight));
    public void LineDown() => SetVerticalOffset(offset.Y + Math.Min(48, ItemHeight));
    public void LineLeft() => SetHorizontalOffset(offset.X - 32);
    public void LineRight() => SetHorizontalOffset(offset.X + 32);
    public void PageUp() => SetVerticalOffset(offset.Y - viewport.Height);
    public void PageDown() => SetVerticalOffset(offset.Y + viewport.Height);
    public void PageLeft() => SetHorizontalOffset(offset.X - viewport.Width);
    public void PageRight() => SetHorizontalOffset(offset.X + viewport.Width);
    public void MouseWheelUp() => SetVerticalOffset(offset.Y - WheelStep);
    public void MouseWheelDown() => SetVerticalOffset(offset.Y + WheelStep);
    public void MouseWheelLeft() => SetHorizontalOffset(offset.X - 48);
    public void MouseWheelRight() => SetHorizontalOffset(offset.X + 48);

    /// <summary>
    /// A horizontal change leaves the realized rows unchanged, so rearranging suffices. Changes
    /// under 0.01 are ignored to avoid layout churn, and the clamp uses the extent from the last
    /// measure.
    /// </summary>
    public void SetHorizontalOffset(double value)
    {
        value = Math.Clamp(value, 0, Math.Max(0, extent.Width - viewport.Width));
        if (Math.Abs(value - offset.X) < 0.01) return;
        offset.X = value;
        InvalidateArrange();
        ScrollOwner?.InvalidateScrollInfo();
    }

    /// <summary>
    /// Clamped to the last measured extent; moves under 0.01 are ignored.
    /// </summary>
    public void SetVerticalOffset(double value)
    {
        value = Math.Clamp(value, 0, Math.Max(0, extent.Height - viewport.Height));
        if (Math.Abs(value - offset.Y) < 0.01) return;
        offset.Y = value;
        InvalidateMeasure(); // measure decides realization/recycling; ArrangeOverride places everything
        ScrollOwner?.InvalidateScrollInfo();
    }

    /// <summary>
    /// Finds the realized child holding the visual and scrolls its item into view; the rectangle is
    /// returned unchanged, and nothing scrolls when the visual sits in no realized child.
    /// </summary>
    public Rect MakeVisible(Visual visual, Rect rectangle)
    {
        var generator = ItemContainerGenerator;
        if (generator == null) return rectangle;
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            if (InternalChildren[i] == visual || (visual != null && IsDescendant(InternalChildren[i], visual)))
            {
                int itemIndex = generator.IndexFromGeneratorPosition(new GeneratorPosition(i, 0));
                ScrollIndexIntoView(itemIndex);
                break;
            }
        }
        return rectangle;
    }

    /// <summary>
    /// Walks visual parents upward; a node that is not a Visual ends the walk unless it is the
    /// ancestor itself.
    /// </summary>
    static bool IsDescendant(DependencyObject ancestor, DependencyObject node)
    {
        for (; node != null; node = node is Visual ? VisualTreeHelper.GetParent(node) : null)
            if (node == ancestor) return true;
        return false;
    }
    #endregion
}
