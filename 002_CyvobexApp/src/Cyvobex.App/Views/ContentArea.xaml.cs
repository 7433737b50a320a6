/*
 * Drives the browser's content pane. It binds to the shared browser state and shows one of three
 * item views (grid, list or details), picked by view mode. It lays an empty-state panel over them
 * when there is nothing to list. State events drive the rest: a new item set resets scrolling and
 * re-checks the empty panel, and property changes resize tiles, move the sort arrow or refocus the
 * active view after a mode switch. Details column widths are read from the state, written back on
 * every change, and summed into the row width. Extensions can replace the empty-folder message and
 * button.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Cyvobex.App.Browser;
using Cyvobex.App.Controls;
using Cyvobex.App.Features;
using Cyvobex.App.Shell;
using Cyvobex.Core.Browsing;
using Loc = Cyvobex.Core.Localization.Loc;

namespace Cyvobex.App.Views;

public partial class ContentArea : UserControl
{
    private readonly BrowserState state;
    private EmptyKind emptyKind;
    /// <summary>
    /// Action run by EmptyButton. It is rebuilt on each UpdateEmptyState pass so it matches the
    /// current empty kind, and while it is null a click does nothing.
    /// </summary>
    private System.Action? emptyButtonClick;

    public ContentArea()
    {
        InitializeComponent();
        state = AppHost.Browser;
        DataContext = state;
        state.ItemsReplaced += OnItemsReplaced;
        // The view is resolved when the event fires, so each request goes to whichever view is
        // active at that moment.
        state.ScrollIntoViewRequested += item => ActiveView.ScrollItemIntoView(item);
        state.PropertyChanged += OnStateChanged;
        SetupColumns();
        UpdateTileSize();
        UpdateEmptyState();
        UpdateSortIndicator();
        // 扩展的空状态变化时刷新
        AppHost.Extensions.EmptyStateChanged += () =>
            Dispatcher.BeginInvoke(UpdateEmptyState);
    }

    /// <summary>
    /// Any mode other than List or Details falls back to the grid view.
    /// </summary>
    public BrowserItemsView ActiveView => state.ViewMode switch
    {
        BrowserViewMode.List => ListItems,
        BrowserViewMode.Details => DetailsItems,
        _ => GridItems,
    };

    /// <summary>把键盘焦点交给当前视图。</summary>
    public void FocusActiveView()
    {
        BrowserItemsView view = ActiveView;
        if (view.IsVisible)
            view.Focus();
        else // 刚切换模式 / 位置：XAML 显隐在下一遍布局才生效，挂到布局渲染后再聚焦
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => ActiveView.Focus());
    }

    private void OnItemsReplaced(bool newLocation)
    {
        // All three views are reset, not only the active one, so a later mode switch also starts
        // at the top.
        if (newLocation)
        {
            GridItems.ScrollToTop();
            ListItems.ScrollToTop();
            DetailsItems.ScrollToTop();
        }
        UpdateEmptyState();
    }

    private void OnStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(BrowserState.ViewMode):
                // 容器换后刷新
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
                {
                    if (state.FocusedItem is { } f) ActiveView.ScrollItemIntoView(f);
                    // 只在焦点已经在视图区域内（或无焦点）时才搬回，避免抢走其他输入区的焦点。
                    if (IsKeyboardFocusWithin || Keyboard.FocusedElement is null)
                        ActiveView.Focus();
                });
                break;
            case nameof(BrowserState.ThumbnailSize):
                UpdateTileSize();
                // After the tile size changes, thumbnails that are already realized are refreshed
                // to the new size.
                GridItems.RefreshRealizedThumbnails();
                break;
            // An empty property name is the PropertyChanged convention for "everything changed",
            // so it also re-evaluates the empty state.
            case nameof(BrowserState.Location) or nameof(BrowserState.IsLoading) or nameof(BrowserState.LoadError)
                or nameof(BrowserState.SearchText) or "":
                UpdateEmptyState();
                break;
            case nameof(BrowserState.SortKey) or nameof(BrowserState.SortAscending):
                UpdateSortIndicator();
                break;
        }
    }

    private void UpdateEmptyState()
    {
        // The first matching case wins. If Loading is set but 3 items are already present, it is
        // skipped and the error, empty and search checks decide. An error also takes precedence
        // over an empty-folder message.
        emptyKind = state.Location is null ? EmptyKind.NoLocation
            : state.IsLoading && state.Items.Count == 0 ? EmptyKind.Loading
            : state.LoadError is not null ? EmptyKind.Error
            : state.IsEmpty ? EmptyKind.EmptyFolder
            : state.IsSearchEmpty ? EmptyKind.NoSearchResult
            : EmptyKind.None;

        EmptyPanel.Visibility = emptyKind == EmptyKind.None ? Visibility.Collapsed : Visibility.Visible;
        EmptyButton.Visibility = emptyKind == EmptyKind.NoLocation ? Visibility.Visible : Visibility.Collapsed;
        (EmptyGlyph.Text, EmptyText.Text) = emptyKind switch
        {
            EmptyKind.NoLocation => ("\uEB9F", Loc.L("从左侧选择一个文件夹开始浏览图片")),
            EmptyKind.Loading => ("", Loc.L("正在读取…")),
            EmptyKind.Error => ("\uE7BA", state.LoadError ?? ""),
            EmptyKind.EmptyFolder => ("\uE8B7", Loc.L("此文件夹是空的")),
            EmptyKind.NoSearchResult => ("\uE721", Loc.Lf("没有找到匹配“{0}”的文件", state.SearchText.Trim())),
            _ => ("", ""),
        };
        // The default text and handler are restored on every pass because an earlier extension
        // override may have replaced them.
        EmptyButton.Content = Loc.L("打开文件夹…");
        emptyButtonClick = emptyKind == EmptyKind.NoLocation ? FileDialogs.PickAndOpenFolder : null;
        EmptyDetail.Text = "";
        // 扩展专属空状态覆盖 —— 只在「空文件夹」时生效，其他通用文案不动
        if (emptyKind == EmptyKind.EmptyFolder && state.Location is { } loc && AppHost.Extensions.EmptyStateFor(loc) is { } custom)
        {
            (EmptyGlyph.Text, EmptyText.Text, EmptyDetail.Text) = (custom.Glyph, custom.Text, custom.Detail ?? "");
            EmptyButton.Content = custom.ButtonText;
            // The button shows only when the extension supplies both text and a click action. Text
            // with a null action still leaves it hidden.
            emptyButtonClick = custom.ButtonText is null ? null : custom.ButtonClick;
            EmptyButton.Visibility = emptyButtonClick is null ? Visibility.Collapsed : Visibility.Visible;
        }
        // A blank glyph, as in the Loading and None cases, collapses the glyph element instead of
        // leaving an empty gap.
        EmptyGlyph.Visibility = EmptyGlyph.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyDetail.Visibility = EmptyDetail.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void EmptyButton_Click(object sender, RoutedEventArgs e) => emptyButtonClick?.Invoke();

    /// <summary>详情列及其列宽键。</summary>
    private (GridViewColumn Column, string Key)[] Columns =>
        [(NameColumn, "name"), (ModifiedColumn, "modified"), (TypeColumn, "type"), (SizeColumn, "size")];

    private void SetupColumns()
    {
        // This descriptor lets the code observe Width changes on each column. Each change saves
        // the width under the column's key and recomputes the row width.
        var widthDescriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
            GridViewColumn.WidthProperty, typeof(GridViewColumn));
        foreach (var (column, key) in Columns)
        {
            column.Width = state.GetColumnWidth(key);
            widthDescriptor.AddValueChanged(column, (_, _) =>
            {
                state.SetColumnWidth(key, column.Width);
                UpdateRowWidth();
            });
        }
        UpdateRowWidth();
    }

    /// <summary>网格格子随缩略图边长：图在上、两行名字在下。</summary>
    private void UpdateTileSize()
    {
        // With ThumbnailSize 128, each tile is 144 wide and 176 tall.
        GridItems.TileWidth = state.ThumbnailSize + 16;
        GridItems.TileHeight = state.ThumbnailSize + 48;
    }

    private void UpdateRowWidth()
    {
        // Auto-sized columns report Width as NaN, so their ActualWidth is used instead. For widths
        // 200, NaN (actual 120), 80 and 60, the result is 460 + 8 = 468.
        DetailsItems.RowMinWidth = Columns.Sum(c => double.IsNaN(c.Column.Width) ? c.Column.ActualWidth : c.Column.Width) + 8;
    }

    private void UpdateSortIndicator()
    {
        // The arrow is matched against each header's Tag, not the Columns key. That is why Format
        // maps to "format" here. A null tag clears every arrow.
        string? sortTag = state.SortKey switch
        {
            BrowseSortKey.Name => "name",
            BrowseSortKey.Modified => "modified",
            BrowseSortKey.Format => "format",
            BrowseSortKey.Size => "size",
            _ => null,
        };
        foreach (var (column, _) in Columns)
        {
            // Headers that are not a StackPanel with a string Tag and a TextBlock as their second
            // child are skipped. Every other arrow is cleared unless its tag is the sorted one.
            if (column.Header is StackPanel header && header.Tag is string tag && header.Children.Count >= 2
                && header.Children[1] is TextBlock arrow)
                arrow.Text = tag == sortTag ? (state.SortAscending ? "▲" : "▼") : "";
        }
    }

    private enum EmptyKind
    {
        None,
        NoLocation,
        Loading,
        Error,
        EmptyFolder,
        NoSearchResult,
    }
}
