/*
 * Hosts a virtualized list of BrowserItem objects and turns raw mouse, wheel, keyboard, text and
 * drag-drop input into calls on the shared browser state, replacing ListView's own selection and
 * key handling. Layout and scrolling are delegated to the attached VirtualizingTilePanel, which
 * reports realized and virtualized items back so thumbnails are attached and detached. Mouse
 * presses are first classified by HitTest into item, background or pass-through. A press on an
 * item can become a selection click, an open or a drag. A press on the background starts a
 * rubber-band selection that auto-scrolls on a timer. Most paths require the panel to have been
 * attached through OnPanelAttached before they do anything.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Cyvobex.App.Browser;
using Cyvobex.App.Shell;
using Cyvobex.Core.Browsing;

namespace Cyvobex.App.Controls;

/// <summary>
/// 文件流的 ListView 外壳：承载 <see cref="BrowserItem"/>（虚拟化），接管框选、拖拽、滚轮缩放与右键菜单。<br/>
/// 布局逻辑在 <see cref="VirtualizingTilePanel"/>；选择/排序读 <see cref="AppHost.Browser"/>。
/// </summary>
public class BrowserItemsView : ListView, ITilePanelHost
{
    /// <summary>
    /// View mode. Only Grid enables Left/Right navigation, multi-column Up/Down, Ctrl+wheel zoom
    /// and the ThumbnailSize-based decode size; any other mode uses one column and a fixed 48.
    /// </summary>
    public static readonly DependencyProperty ModeProperty =
        DependencyProperty.Register(nameof(Mode), typeof(BrowserViewMode), typeof(BrowserItemsView),
            new PropertyMetadata(BrowserViewMode.Grid));

    /// <summary>格宽，默认 NaN。</summary>
    public static readonly DependencyProperty TileWidthProperty =
        DependencyProperty.Register(nameof(TileWidth), typeof(double), typeof(BrowserItemsView),
            new PropertyMetadata(double.NaN));
    /// <summary>
    /// Row or tile height, default 32.
    /// </summary>
    public static readonly DependencyProperty TileHeightProperty =
        DependencyProperty.Register(nameof(TileHeight), typeof(double), typeof(BrowserItemsView),
            new PropertyMetadata(32.0));
    public static readonly DependencyProperty RowMinWidthProperty =
        DependencyProperty.Register(nameof(RowMinWidth), typeof(double), typeof(BrowserItemsView),
            new PropertyMetadata(0.0));
    /// <summary>
    /// 内容四边内边距，默认 0。
    /// </summary>
    public static readonly DependencyProperty PanelPaddingProperty =
        DependencyProperty.Register(nameof(PanelPadding), typeof(Thickness), typeof(BrowserItemsView),
            new PropertyMetadata(new Thickness(0)));

    public BrowserViewMode Mode
    {
        get => (BrowserViewMode)GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    public double TileWidth
    {
        get => (double)GetValue(TileWidthProperty);
        set => SetValue(TileWidthProperty, value);
    }

    public double TileHeight
    {
        get => (double)GetValue(TileHeightProperty);
        set => SetValue(TileHeightProperty, value);
    }

    public double RowMinWidth
    {
        get => (double)GetValue(RowMinWidthProperty);
        set => SetValue(RowMinWidthProperty, value);
    }

    public Thickness PanelPadding
    {
        get => (Thickness)GetValue(PanelPaddingProperty);
        set => SetValue(PanelPaddingProperty, value);
    }

    /// <summary>
    /// Accumulates typed characters with their timestamps for type-to-select in OnPreviewTextInput.
    /// </summary>
    private readonly TypeSelectBuffer typeSelect = new();

    public BrowserItemsView()
    {
        // 选择模型自己管，WPF 列表选择会和它打架
        SelectionMode = SelectionMode.Single;
        // Removes the focus rectangle drawn around the whole view when it takes keyboard focus.
        FocusVisualStyle = null;
        // Turns the input method off for this view, so typing arrives as direct text input for
        // type-to-select.
        InputMethod.SetIsInputMethodEnabled(this, false);
        // Without AllowDrop, the OnDragEnter, OnDragOver and OnDrop overrides below are never
        // raised.
        AllowDrop = true;

        // 列头点击冒泡的 Button.Click 由视图接住转调排序（OnColumnHeaderClick）。
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnColumnHeaderClick));

        // 重新可见时按当前边长刷新已实现项的缩略图。
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                RefreshRealizedThumbnails();
            }
        };
    }

    /// <summary>
    /// Every handler reads and writes this one shared browser state rather than the ListView's
    /// SelectedItems.
    /// </summary>
    private static BrowserState State => AppHost.Browser;

    /// <summary>面板入口</summary>
    public VirtualizingTilePanel? Panel => panel;

    /// <summary>
    /// Set by the panel through OnPanelAttached; until then, scrolling, rubber-band and navigation
    /// paths return early or fall back.
    /// </summary>
    private VirtualizingTilePanel? panel;
    /// <summary>
    /// Press position, in panel coordinates when a panel exists. It is the origin for the drag
    /// threshold and the rubber-band start.
    /// </summary>
    private Point mouseDownPanel;
    private BrowserItem? pressedItem;
    /// <summary>
    /// Whether the pressed item was already selected at press time. If it was, its click is applied
    /// on mouse up instead of mouse down.
    /// </summary>
    private bool pressedWasSelected;
    private bool dragStarted;

    private bool rubberBanding;
    /// <summary>
    /// Stored in content coordinates, so the band's anchor stays on the same items while the panel
    /// scrolls.
    /// </summary>
    private Point rubberStartContent;
    /// <summary>
    /// Selection kept underneath the band when Ctrl was held at press; otherwise it is empty.
    /// </summary>
    private IReadOnlyCollection<BrowserItem> rubberBase = Array.Empty<BrowserItem>();
    private System.Windows.Shapes.Rectangle? rubberRect;
    private Canvas? rubberCanvas;

    /// <summary>
    /// Created lazily on the first rubber-band move and reused afterward.
    /// </summary>
    private DispatcherTimer? autoScroll;

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The canvas may be absent from the template. In that case box selection still works, but
        // no rectangle is drawn.
        rubberCanvas = GetTemplateChild("PART_RubberBand") as Canvas;
    }

    public void OnPanelAttached(VirtualizingTilePanel p)
    {
        panel = p;
    }

    // ---------------------------------------------------------- 容器回调

    public void OnItemRealized(object item)
    {
        if (item is BrowserItem bi)
        {
            // Starts thumbnail loading for a newly realized item at the current decode size.
            // Detach in OnItemVirtualized is its counterpart.
            AppHost.Thumbnails.Attach(bi, ThumbnailPixelSize);
        }
    }

    public void OnItemVirtualized(object item)
    {
        if (item is BrowserItem bi)
        {
            AppHost.Thumbnails.Detach(bi);
        }
    }

    /// <summary>
    /// 依当前模式算缩略图解码边长。Grid 走 <see cref="BrowserState.ThumbnailSize"/>；List 固定 48。<br/>
    /// 乘 DPI 缩放，让解码边长按物理像素取档。
    /// </summary>
    private int ThumbnailPixelSize =>
        ThumbnailLoader.PixelSizeFor(
            Mode == BrowserViewMode.Grid ? State.ThumbnailSize : 48,
            VisualTreeHelper.GetDpi(this).DpiScaleX);

    /// <summary>用新边长重算已可见项的解码。</summary>
    public void RefreshRealizedThumbnails()
    {
        if (panel is null || !IsVisible)
        {
            return;
        }
        // Iterates a copy taken with ToList, so changes to the panel's realized set while Attach
        // runs do not affect the loop.
        foreach (var b in panel.RealizedItems.OfType<BrowserItem>().ToList())
        {
            AppHost.Thumbnails.Attach(b, ThumbnailPixelSize);
        }
    }

    // ---------------------------------------------------------- 视口滚动（供命令调用）

    /// <summary>滚回顶部。</summary>
    public void ScrollToTop()
    {
        panel?.ScrollToTop();
    }

    /// <summary>把指定项拉进视口。</summary>
    public void ScrollItemIntoView(BrowserItem item)
    {
        if (panel is null)
        {
            return;
        }
        // An item not in Items gives -1, and then nothing scrolls.
        var idx = State.Items.IndexOf(item);
        if (idx >= 0)
        {
            panel.ScrollIndexIntoView(idx);
        }
    }

    // ---------------------------------------------------------- 命中测试

    private enum HitKind { None, Item, Background }

    /// <summary>沿可视/逻辑树向上找命中目标。</summary>
    private (HitKind Kind, BrowserItem? Item) HitTest(DependencyObject? source)
    {
        // Climbs from the clicked element until it reaches this view. Reaching the view without a
        // match counts as no hit.
        for (var d = source; d is not null && !ReferenceEquals(d, this); d = ParentOf(d))
        {
            switch (d)
            {
                case ListViewItem lvi:
                    // The kind is Item even if DataContext is not a BrowserItem. The left-button
                    // path then treats it like background and starts a band.
                    return (HitKind.Item, lvi.DataContext as BrowserItem);
                case ScrollBar:
                case GridViewColumnHeader:
                case Thumb:
                case TextBoxBase:
                case ButtonBase:
                    return (HitKind.None, null);   // 让给滚动条 / 列头拖拽列宽 / 文本框内编辑 / 头部按钮
                // A press on the panel itself, or on the presenter around it, is empty space.
                case VirtualizingTilePanel or ScrollContentPresenter:
                    return (HitKind.Background, null);
            }
        }
        return (HitKind.None, null);
    }

    /// <summary>
    /// Content elements such as text runs are not Visuals, so their parent must be taken from the
    /// logical tree.
    /// </summary>
    private static DependencyObject? ParentOf(DependencyObject d) =>
        d is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(d)
            : LogicalTreeHelper.GetParent(d);

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // None means the press belongs to a scrollbar, header, thumb, text box or button, and
        // ListView handles it normally.
        var (kind, item) = HitTest(e.OriginalSource as DependencyObject);
        if (kind == HitKind.None)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            return;
        }

        e.Handled = true;   // 滚动条永远不到这里（HitTest 放行让它原生处理）
        Focus();

        var mods = Keyboard.Modifiers;
        var ctrl = mods.HasFlag(ModifierKeys.Control);
        var shift = mods.HasFlag(ModifierKeys.Shift);

        // Falls back to view coordinates when no panel is attached. The background path then
        // returns before starting a band.
        mouseDownPanel = panel is not null
            ? e.GetPosition(panel)
            : e.GetPosition(this);
        dragStarted = false;

        if (kind == HitKind.Item && item is not null)
        {
            // A plain double-click opens the item. No capture is taken, so the following mouse up
            // does nothing here.
            if (e.ClickCount == 2 && !ctrl && !shift)
            {
                pressedItem = null;
                State.Open(item);
                return;
            }

            pressedItem = item;
            pressedWasSelected = item.IsSelected;
            // An unselected item is selected at once. A selected one waits for mouse up, so
            // dragging a multi-selection does not collapse it first.
            if (!pressedWasSelected)
            {
                State.Selection.Click(item, ctrl, shift);
            }
            // Capture makes later move and up events arrive here even outside the view.
            CaptureMouse();
            return;
        }

        // 空白 → 框选
        pressedItem = null;
        if (panel is null)
        {
            return;
        }
        rubberBanding = true;
        rubberStartContent = panel.ToContent(mouseDownPanel);
        // With Ctrl, the current selection becomes the base passed to SetBox. With neither Ctrl
        // nor Shift, the selection is cleared. With Shift alone, the selection is neither cleared
        // nor used as a base.
        rubberBase = ctrl ? State.Selection.Snapshot() : Array.Empty<BrowserItem>();
        if (!ctrl && !shift)
        {
            State.Selection.Clear();
        }
        CaptureMouse();
    }

    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        base.OnPreviewMouseMove(e);
        // Only the drag or band that began with a captured left press is tracked.
        if (!IsMouseCaptured || e.LeftButton != MouseButtonState.Pressed || panel is null)
        {
            return;
        }
        var pos = e.GetPosition(panel);

        if (rubberBanding)
        {
            UpdateRubberBand(pos);
            EnsureAutoScroll();
            return;
        }

        // A drag starts once the pointer moves past the system drag distance on either axis, and
        // only when a drag-drop extension is registered.
        if (pressedItem is not null && !dragStarted && AppHost.Extensions.DragDrop is { } dd &&
            (Math.Abs(pos.X - mouseDownPanel.X) > SystemParameters.MinimumHorizontalDragDistance ||
             Math.Abs(pos.Y - mouseDownPanel.Y) > SystemParameters.MinimumVerticalDragDistance))
        {
            dragStarted = true;
            // Makes sure the dragged item is in the selection by selecting it alone when it is
            // not.
            if (!pressedItem.IsSelected)
            {
                State.Selection.Click(pressedItem, ctrl: false, shift: false);
            }
            // Capture is released before StartDrag. Clearing pressedItem keeps the later mouse up
            // from applying the deferred click.
            ReleaseMouseCapture();
            var sources = State.SelectedItems;
            pressedItem = null;
            dd.StartDrag(sources, this);
        }
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (IsMouseCaptured)
        {
            if (rubberBanding)
            {
                EndRubberBand();
            }
            else if (pressedItem is not null && !dragStarted && pressedWasSelected)
            {
                // 已选项上的单击推迟到松开且未拖时再处理
                var mods = Keyboard.Modifiers;
                State.Selection.Click(pressedItem, mods.HasFlag(ModifierKeys.Control), mods.HasFlag(ModifierKeys.Shift));
            }
            // ReleaseMouseCapture raises OnLostMouseCapture, but by then rubberBanding is already
            // false, so EndRubberBand runs once.
            pressedItem = null;
            ReleaseMouseCapture();
            e.Handled = true;
        }
        base.OnPreviewMouseLeftButtonUp(e);
    }

    /// <summary>
    /// Ends the band if capture is taken away mid-drag, so the band and its timer do not keep
    /// running.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        if (rubberBanding)
        {
            EndRubberBand();
        }
    }

    protected override void OnPreviewMouseRightButtonDown(MouseButtonEventArgs e)
    {
        var (kind, item) = HitTest(e.OriginalSource as DependencyObject);
        if (kind == HitKind.None)
        {
            base.OnPreviewMouseRightButtonDown(e);
            return;
        }

        Focus();
        if (kind == HitKind.Item && item is not null)
        {
            // 点在未选中项上先点选它；点在已选区内保持选择。
            if (!item.IsSelected)
            {
                State.Selection.Click(item, ctrl: false, shift: false);
            }
        }
        else if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            State.Selection.Clear();
        }
        e.Handled = true;
    }

    protected override void OnPreviewMouseRightButtonUp(MouseButtonEventArgs e)
    {
        var (kind, _) = HitTest(e.OriginalSource as DependencyObject);
        if (kind == HitKind.None)
        {
            base.OnPreviewMouseRightButtonUp(e);
            return;
        }

        e.Handled = true;
        // Any item hit, even one whose DataContext is not a BrowserItem, opens the Items menu over
        // the current selection.
        ShowContextMenu(kind == HitKind.Item ? ContextTarget.Items : ContextTarget.Background, null);
    }

    /// <param name="at">
    /// 键盘唤起锚定的目标矩形：菜单贴在该项下方。
    /// 鼠标右键一律 null —— 菜单出现在光标处。
    /// </param>
    private void ShowContextMenu(ContextTarget target, Rect? at)
    {
        // A background menu always gets an empty selection, whatever is selected.
        var selected = target == ContextTarget.Items
            ? State.SelectedItems
            : Array.Empty<BrowserItem>();
        var ctx = new MenuContext(target, selected, State.CurrentFolder);

        // BuildContextMenu may return null, in which case nothing opens.
        if (AppHost.Commands.BuildContextMenu(ctx) is not { } menu)
        {
            return;
        }
        menu.PlacementTarget = this;
        if (at is { } anchor)
        {
            menu.Placement = PlacementMode.Bottom;
            menu.PlacementRectangle = anchor;
        }
        else
        {
            menu.Placement = PlacementMode.MousePoint;
        }
        menu.IsOpen = true;
    }

    // ---------------------------------------------------------- 滚轮（列表滚动 / Ctrl+滚轮缩放）

    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
    {
        // Only Ctrl on its own counts, since Modifiers is compared with ==. Example: one notch of
        // Delta 120 adds 10, and -240 subtracts 20.
        if (Keyboard.Modifiers == ModifierKeys.Control && Mode == BrowserViewMode.Grid)
        {
            State.ThumbnailSize += e.Delta / 120.0 * 10;
            e.Handled = true;
            return;
        }
        base.OnPreviewMouseWheel(e);
    }

    // ---------------------------------------------------------- 框选

    private void UpdateRubberBand(Point panelPos)
    {
        if (panel is null)
        {
            return;
        }
        var contentPos = panel.ToContent(panelPos);
        // Rect normalizes two corners, so dragging in any direction gives a positive width and
        // height.
        var rect = new Rect(rubberStartContent, contentPos);

        var items = State.Items;
        // Indices the panel reports beyond Items.Count are dropped before mapping to items.
        var hits = panel.IndicesInRect(rect)
            .Where(i => i < items.Count)
            .Select(i => items[i])
            .ToList();
        State.Selection.SetBox(hits, rubberBase);

        if (rubberCanvas is null)
        {
            return;
        }

        // Made once and reused. Resource references let the fill and stroke follow theme resources
        // at runtime.
        if (rubberRect is null)
        {
            rubberRect = new System.Windows.Shapes.Rectangle { StrokeThickness = 1, IsHitTestVisible = false };
            rubberRect.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Cyvobex.RubberBandFill");
            rubberRect.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Cyvobex.RubberBandBorder");
            rubberCanvas.Children.Add(rubberRect);
        }

        // 面板坐标 → 画布坐标（画布按视口铺开，不随面板滚动偏移）
        var topLeftContent = new Point(rect.Left - (contentPos.X - panelPos.X),
            rect.Top - (contentPos.Y - panelPos.Y));
        var onCanvas = panel.TranslatePoint(topLeftContent, rubberCanvas);
        Canvas.SetLeft(rubberRect, onCanvas.X);
        Canvas.SetTop(rubberRect, onCanvas.Y);
        // Only the origin moves between coordinate spaces; the size is the same.
        rubberRect.Width = rect.Width;
        rubberRect.Height = rect.Height;
        rubberRect.Visibility = Visibility.Visible;
    }

    private void EndRubberBand()
    {
        // Hides the band and stops scrolling but leaves the box selection in place.
        rubberBanding = false;
        autoScroll?.Stop();
        if (rubberRect is not null)
        {
            rubberRect.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>框选拖到面板外时连续滚动。</summary>
    private void EnsureAutoScroll()
    {
        if (autoScroll is null)
        {
            autoScroll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            autoScroll.Tick += (_, _) =>
            {
                // The timer stops itself once the band has ended, or if there is no panel.
                if (!rubberBanding || panel is null)
                {
                    autoScroll.Stop();
                    return;
                }
                var pos = Mouse.GetPosition(panel);
                // Overshoot is the distance past the top (negative) or bottom edge. Example: Y -25
                // scrolls up 25, and 200 below the bottom is clamped to 60 per 30 ms tick.
                var overshoot = pos.Y < 0 ? pos.Y : pos.Y > panel.ActualHeight ? pos.Y - panel.ActualHeight : 0;
                if (overshoot == 0)
                {
                    return;
                }
                panel.SetVerticalOffset(panel.VerticalOffset + Math.Clamp(overshoot, -60, 60));
                // Re-runs the band at the same panel position, so newly scrolled-in items join the
                // selection.
                UpdateRubberBand(pos);
            };
        }
        // Called on every mouse move, so the timer is started only when it is not already running.
        if (!autoScroll.IsEnabled)
        {
            autoScroll.Start();
        }
    }

    // ---------------------------------------------------------- 选择导航键

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // 文本框内的键击不吃掉，交回 base。
        if (e.OriginalSource is TextBoxBase)
        {
            base.OnPreviewKeyDown(e);
            return;
        }

        var mods = Keyboard.Modifiers;
        var ctrl = mods.HasFlag(ModifierKeys.Control);
        var shift = mods.HasFlag(ModifierKeys.Shift);
        var alt = mods.HasFlag(ModifierKeys.Alt);

        var sel = State.Selection;
        var count = State.Items.Count;
        var key = KeyChordKey(e);
        // Grid uses the panel's column count, at least 1. Other modes move one row per Up/Down.
        var columns = Mode == BrowserViewMode.Grid ? Math.Max(1, panel?.Columns ?? 1) : 1;

        // 无 Alt 时算出导航目标 target，统一 MoveTo + ScrollIndexIntoView；Alt 组合键不在此处理。
        int? target = null;
        // With Alt held, the switch is skipped and target stays null.
        if (!alt)
        switch (key)
        {
            case Key.Left when Mode == BrowserViewMode.Grid:
                // With no focused item, navigation starts at index 0. Left from 0 gives -1, which
                // the clamp below turns back into 0.
                target = sel.IndexOf(sel.Focused) < 0 ? 0 : sel.IndexOf(sel.Focused) - 1;
                break;
            case Key.Right when Mode == BrowserViewMode.Grid:
                target = sel.IndexOf(sel.Focused) < 0 ? 0 : sel.IndexOf(sel.Focused) + 1;
                break;
            case Key.Up:
                // Example with 4 columns: focused index 2 gives -2, so focus stays on 2.
                target = sel.IndexOf(sel.Focused) < 0 ? 0 : sel.IndexOf(sel.Focused) - columns;
                if (target < 0)
                {
                    target = sel.IndexOf(sel.Focused);   // 已在第一行
                }
                break;
            case Key.Down:
                // Example: 10 items, 4 columns, focus 7 gives 11. LastInColumnOrEnd returns 9, so
                // focus lands on the last item. From 9 it stays at 9.
                target = sel.IndexOf(sel.Focused) < 0 ? 0 : sel.IndexOf(sel.Focused) + columns;
                if (target >= count)
                {
                    // 末行不齐：下方没有项时落到最后一项
                    target = Math.Max(sel.IndexOf(sel.Focused),
                        LastInColumnOrEnd(sel.IndexOf(sel.Focused), columns, count));
                }
                break;
            case Key.Home: target = 0; break;
            // With zero items this is -1, but the count guard below skips it.
            case Key.End: target = count - 1; break;
            case Key.PageUp:
                // Moves by a page of rows times columns. Example: 4 columns, 5 rows per page,
                // focus 30 goes to 10.
                target = Math.Max(0, (sel.IndexOf(sel.Focused) < 0 ? 0 : sel.IndexOf(sel.Focused))
                                     - columns * (panel?.RowsPerPage ?? 1));
                break;
            case Key.PageDown:
                target = Math.Min(count - 1, (sel.IndexOf(sel.Focused) < 0 ? 0 : sel.IndexOf(sel.Focused))
                                             + columns * (panel?.RowsPerPage ?? 1));
                break;
            case Key.Enter when !ctrl && !shift:
                if (sel.Focused is { } enter)
                {
                    State.Open(enter);
                }
                e.Handled = true;
                return;
            // The Ctrl+Space case must come before plain Space. Shift+Space matches neither and
            // falls through to base.
            case Key.Space when ctrl:
                sel.ToggleFocused();
                e.Handled = true;
                return;
            case Key.Space when !shift:
                // Space opens only items marked IsViewable; it is handled either way.
                if (sel.Focused is { IsViewable: true } sp)
                {
                    State.Open(sp);
                }
                e.Handled = true;
                return;
            case Key.Apps:
                OpenContextMenuForFocused();
                e.Handled = true;
                return;
            case Key.F10 when shift:
                OpenContextMenuForFocused();
                e.Handled = true;
                return;
        }

        // 按着 Alt 时 Shift+F10 仍唤起菜单
        if (key == Key.F10 && shift)
        {
            OpenContextMenuForFocused();
            e.Handled = true;
            return;
        }

        // Clamps every target into range, then moves focus with Shift extending and Ctrl
        // modifying, and scrolls it into view.
        if (target is { } t && count > 0)
        {
            t = Math.Clamp(t, 0, count - 1);
            sel.MoveTo(t, shift, ctrl);
            panel?.ScrollIndexIntoView(t);
            e.Handled = true;
            return;
        }

        // 其余键交给 base
        base.OnPreviewKeyDown(e);
    }

    /// <summary>经 KeyChord 取按键。</summary>
    private static Key KeyChordKey(KeyEventArgs e) => KeyChord.From(e).Key;

    /// <summary>
    /// current / cols is the row of the current index. If it is not the last row, the last item is
    /// returned; otherwise current is unchanged.
    /// </summary>
    private static int LastInColumnOrEnd(int current, int cols, int count)
    {
        var col = current / cols;
        var lastCol = (count - 1) / cols;
        return col >= lastCol ? current : count - 1;
    }

    private void OpenContextMenuForFocused()
    {
        // The menu is anchored to the focused item only when that item is selected; otherwise the
        // background menu opens at the pointer.
        if (State.Selection.Focused is not { IsSelected: true } focused)
        {
            ShowContextMenu(ContextTarget.Background, null);
            return;
        }
        // 键盘唤起没有鼠标点击位置；锚定到该项的矩形。
        Rect? anchor = null;
        if (panel is not null)
        {
            var idx = State.Items.IndexOf(focused);
            // Scrolls first so the offsets subtracted below place the item's content rectangle in
            // view coordinates, matching PlacementTarget.
            panel.ScrollIndexIntoView(idx);
            var rect = panel.GetItemRect(idx);
            var screenTopLeft = panel.TranslatePoint(
                new Point(rect.Left - panel.HorizontalOffset, rect.Top - panel.VerticalOffset), this);
            anchor = new Rect(screenTopLeft, rect.Size);
        }
        ShowContextMenu(ContextTarget.Items, anchor);
    }

    // ---------------------------------------------------------- 类型跳转

    protected override void OnPreviewTextInput(TextCompositionEventArgs e)
    {
        base.OnPreviewTextInput(e);
        // Runs after base and skips text already handled, empty text, Ctrl/Alt chords, and any
        // control or whitespace characters.
        if (e.Handled || string.IsNullOrEmpty(e.Text))
        {
            return;
        }
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            return;
        }
        if (e.Text.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)))
        {
            return;
        }

        // Append takes the text and the current UTC time, and returns the string to search for.
        var buffer = typeSelect.Append(e.Text, DateTime.UtcNow);

        var count = State.Items.Count;
        var names = Enumerable.Range(0, count)
            .Select(i => State.Items[i].Name)
            .ToList();
        // The search starts from the focused index, or -1 when there is no focus. A negative
        // result means no match.
        var hit = TypeSelect.Find(names, State.Selection.IndexOf(State.Selection.Focused), buffer);

        if (hit >= 0)
        {
            State.Selection.MoveTo(hit, false, false);
            panel?.ScrollIndexIntoView(hit);
        }
        else
        {
            // Beeps on no match. The text is marked handled whether or not a match is found.
            System.Media.SystemSounds.Beep.Play();
        }
        e.Handled = true;
    }

    // ---------------------------------------------------------- 列头排序

    /// <summary>列头点击：按表头元素的 Tag 排序。</summary>
    private void OnColumnHeaderClick(object sender, RoutedEventArgs e)
    {
        // Every bubbled button click arrives here. Only a column header whose Header is an element
        // with a string Tag that BrowseSortKeys can parse triggers sorting.
        if (e.OriginalSource is GridViewColumnHeader { Column: { Header: FrameworkElement { Tag: string s } } } &&
            BrowseSortKeys.Parse(s) is { } key) State.SortByColumn(key);
    }

    // ---------------------------------------------------------- 拖放

    private string? DropTarget(DragEventArgs e)
    {
        // Besides returning the destination, this highlights a hovered folder and clears the
        // highlight over anything else. A null current folder means no target.
        var (kind, item) = HitTest(e.OriginalSource as DependencyObject);
        SetDropHighlight(kind == HitKind.Item && item is { IsFolder: true } ? item : null);
        if (kind == HitKind.Item && item is { IsFolder: true })
        {
            return item.Path;
        }
        return State.CurrentFolder;   // 空白 / 文件 → 当前文件夹
    }

    /// <summary>
    /// The single item currently flagged IsDropTarget, if any.
    /// </summary>
    private BrowserItem? dropHighlight;

    /// <summary>拖到文件夹上时高亮该项（IsDropTarget，不经 Selection）。</summary>
    private void SetDropHighlight(BrowserItem? item)
    {
        // The same item again changes nothing, so repeated DragOver events don't toggle the flag.
        if (ReferenceEquals(dropHighlight, item))
        {
            return;
        }
        if (dropHighlight is not null)
        {
            dropHighlight.IsDropTarget = false;
        }
        dropHighlight = item;
        if (item is not null)
        {
            item.IsDropTarget = true;
        }
    }

    protected override void OnDragOver(DragEventArgs e)
    {
        base.OnDragOver(e);
        var dd = AppHost.Extensions.DragDrop;
        var target = DropTarget(e);
        // The effect is None when no drag-drop extension exists or there is no target; otherwise
        // the extension decides.
        e.Effects = dd is not null && target is not null ? dd.DragOver(target, e) : DragDropEffects.None;
        e.Handled = true;   // 不冒泡到外层
    }

    protected override void OnDragEnter(DragEventArgs e)
    {
        // Entering is handled exactly like hovering, so the highlight and effect show up
        // immediately.
        OnDragOver(e);
    }

    protected override void OnDragLeave(DragEventArgs e)
    {
        base.OnDragLeave(e);
        SetDropHighlight(null);
    }

    protected override void OnDrop(DragEventArgs e)
    {
        base.OnDrop(e);
        var target = DropTarget(e);
        // The highlight is cleared before the drop is handed to the extension.
        SetDropHighlight(null);
        if (AppHost.Extensions.DragDrop is { } dd && target is not null)
        {
            dd.Drop(target, e);
        }
        e.Handled = true;
    }

    /// <summary>
    /// Left empty so ListView's own key handling never runs. All keys go through OnPreviewKeyDown.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // 键盘已由 OnPreviewKeyDown 处理，不交给 ListView
    }

    /// <summary>
    /// Item containers are not focusable, so keyboard focus stays on the view itself, where the key
    /// and text handlers run.
    /// </summary>
    protected override DependencyObject GetContainerForItemOverride() => new ListViewItem { Focusable = false };
}
