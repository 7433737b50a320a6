/*
 * Shows the current browser location as a row of clickable path segments and switches to a text
 * box for typing a path. On first Loaded it attaches to the shared AppHost.Browser state and calls
 * Rebuild on every location change. Rebuild then queues AlignCrumbs, which shifts the segment row
 * left with a negative margin and shows an ellipsis so the deepest segments stay visible. A click
 * outside any segment calls BeginEdit. Enter awaits NavigateTypedAsync, and Escape or a successful
 * navigation calls EndEdit and raises EditFinished. The committing flag stops focus loss from
 * closing the editor while a typed navigation is still pending.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Cyvobex.App.Browser;
using Cyvobex.App.Shell;
using Cyvobex.Core.Browsing;

namespace Cyvobex.App.Controls;

/// <summary>
/// 地址栏：面包屑显示当前位置；点击非按钮区域切换为路径编辑框，Enter 跳转、Esc 退出编辑。
/// </summary>
public partial class AddressBar : UserControl
{
    /// <summary>
    /// Stays null until the first Loaded, so every public entry point checks it first.
    /// </summary>
    private BrowserState state;
    /// <summary>
    /// True while Enter is awaiting a typed navigation, which blocks a second Enter and lets edit
    /// mode survive focus loss during the await.
    /// </summary>
    private bool committing;

    public AddressBar()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // Loaded can fire again after the control is re-parented, so this guard keeps the
            // handlers from being attached twice.
            if (state != null) return;
            state = AppHost.Browser;
            state.LocationChanged += Rebuild;
            state.PropertyChanged += (_, e) =>
            {
                switch (e.PropertyName)
                {
                    case "Location":
                    // An empty property name signals that all properties changed, so it is treated
                    // like a Location change.
                    case "":
                        Rebuild();
                        break;
                }
            };
            Rebuild();
        };
        CrumbHost.SizeChanged += (_, _) => AlignCrumbs();
    }

    public bool IsEditing => Input.Visibility == Visibility.Visible;

    public event Action EditFinished;

    private void Rebuild()
    {
        if (state == null) return;
        Crumbs.Children.Clear();
        var items = state.Breadcrumb;
        // When there are no segments, for example a location that is not a folder path, only the
        // location's display name is shown as plain text.
        if (items.Count == 0 && state.Location is { } loc)
        {
            // 位置不是路径，无面包屑可点，显示其名字
            Crumbs.Children.Add(new TextBlock { Text = loc.DisplayName, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) });
        }

        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            // A separator goes before every segment except the first, so n segments give 2n-1
            // children. AlignCrumbs relies on separators being the only TextBlocks in the row.
            if (i > 0)
            {
                // 层级分隔符用图标而非文字
                var sep = new TextBlock { Text = "\uE76C", FontSize = 9, Margin = new Thickness(2, 1, 2, 0), IsHitTestVisible = false };
                sep.SetResourceReference(TextBlock.StyleProperty, "Cyvobex.IconGlyph");
                sep.SetResourceReference(TextBlock.ForegroundProperty, "Cyvobex.TextSecondary");
                Crumbs.Children.Add(sep);
            }

            var button = new Button
            {
                Content = item.Name,
                Padding = new Thickness(5, 2, 5, 2),
                Cursor = Cursors.Arrow,
                Tag = item.Path,
                ToolTip = item.Path,
            };
            button.SetResourceReference(FrameworkElement.StyleProperty, "Cyvobex.ToolButton");
            button.MinHeight = 22;
            AutomationProperties.SetAutomationId(button, "AddressBar.Segment." + i);
            AutomationProperties.SetName(button, item.Name);
            // item is declared inside the loop body, so each handler captures its own segment's
            // path.
            button.Click += (_, _) => state.Navigate(item.Path, null);
            Crumbs.Children.Add(button);
        }

        // The accessible name falls back from the current folder to the location's display name,
        // then to an empty string.
        AutomationProperties.SetName(Frame, state.CurrentFolder ?? state.Location?.DisplayName ?? "");

        // 未编辑时编辑框文本 = 当前路径；编辑态由用户掌控
        if (!IsEditing) Input.Text = state.CurrentFolder ?? "";

        // 把层级列表右对齐到可视区（让最近的目录保持可见，必要时移出左边界）
        Dispatcher.BeginInvoke(new Action(AlignCrumbs), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>面包屑超出可视宽度时，从左侧整段移出并显示省略号。</summary>
    private void AlignCrumbs()
    {
        // DesiredSize includes Margin, so the previous negative margin must be cleared before
        // measuring, or total would come out too small.
        Crumbs.Margin = new Thickness(0);
        Crumbs.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        double total = Crumbs.DesiredSize.Width;
        double hostWidth = CrumbHost.ActualWidth;
        // A host width of 0 or less means layout has not run yet. The row is then left unshifted
        // with no ellipsis.
        if (total <= hostWidth || hostWidth <= 0)
        {
            CrumbEllipsis.Visibility = Visibility.Collapsed;
            return;
        }

        CrumbEllipsis.Visibility = Visibility.Visible;
        CrumbEllipsis.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        double available = hostWidth - CrumbEllipsis.DesiredSize.Width;
        double offset = 0;
        var children = Crumbs.Children;
        // Trims whole segments from the left. The first step drops segment 0, and each later step
        // drops a separator together with the segment after it. The hidden part therefore always
        // ends on a segment, and the visible part starts with a separator. Example: segments 60
        // wide, separators 13, total 206, available 130. Step one gives offset 60 (146 remain).
        // Step two gives offset 133, which leaves 73, so the loop stops.
        for (int i = 0; i < children.Count && total - offset > available; i++)
        {
            offset += children[i].DesiredSize.Width;
            if (i + 1 < children.Count && children[i + 1] is not TextBlock)
                offset += children[++i].DesiredSize.Width;
        }
        // If one segment alone is still too wide, or everything would be removed, the row is
        // right-aligned exactly and the left edge is clipped mid-segment.
        if (total - offset > available || offset >= total)
            offset = total - available;
        Crumbs.Margin = new Thickness(-offset, 0, 0, 0);
    }

    public void BeginEdit()
    {
        if (state == null) return;
        Input.Text = state.CurrentFolder ?? "";
        // Hidden rather than Collapsed, so the segment row keeps its layout space while the text
        // box is shown.
        Crumbs.Visibility = Visibility.Hidden;
        Input.Visibility = Visibility.Visible;
        Input.Focus();
        Keyboard.Focus(Input);
        Input.SelectAll();
    }

    private void EndEdit()
    {
        Input.Visibility = Visibility.Collapsed;
        Crumbs.Visibility = Visibility.Visible;
        // Discards any typed text, so the next edit starts from the current folder.
        Input.Text = state?.CurrentFolder ?? "";
    }

    private void Frame_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // 点面包屑按钮 → 交给按钮处理；点其它区域进入编辑
        if (IsEditing || e.OriginalSource is DependencyObject d && FindButton(d)) return;
        BeginEdit();
        e.Handled = true;
    }

    private bool FindButton(DependencyObject d)
    {
        // Walks up the visual parents of the clicked element and stops at Frame, so only buttons
        // inside the bar count.
        for (DependencyObject p = d; p != null && p != Frame; p = System.Windows.Media.VisualTreeHelper.GetParent(p))
            if (p is System.Windows.Controls.Button) return true;
        return false;
    }

    private async void Input_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            EndEdit();
            EditFinished?.Invoke();
        }
        else if (e.Key == Key.Enter && state != null && !committing)
        {
            e.Handled = true;
            committing = true;
            try
            {
                // On failure edit mode stays open with the text selected. Only Escape and a
                // successful navigation raise EditFinished. Losing focus does not.
                if (await state.NavigateTypedAsync(Input.Text))
                {
                    EndEdit();
                    EditFinished?.Invoke();
                    return;
                }
                // 跳转失败：留在编辑态以便修改
                Input.Focus();
                Input.SelectAll();
            }
            finally { committing = false; }
        }
    }

    private void Input_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Focus may move while the navigation is awaited. Ignoring that here lets Input_KeyDown
        // decide whether to leave edit mode.
        if (committing) return;
        if (IsEditing) EndEdit();
    }
}
