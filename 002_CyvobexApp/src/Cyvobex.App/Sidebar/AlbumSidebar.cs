/*
 * Builds the sidebar's album section. The constructor registers one group node with the host and
 * re-marks the current album on every browser location change. Rebuild replaces the group's
 * children with one node per album plus a trailing create entry, and records each album node in a
 * map that AlbumOf and MarkCurrent read. Album nodes open their album when activated, accept file
 * drops as copy or link, and add the dropped paths asynchronously. Both icons are built once from
 * path data and frozen.
 */
using System.Windows;
using System.Windows.Media;
using Cyvobex.App.Browser;
using Cyvobex.App.Features;
using Cyvobex.App.Shell;
using Cyvobex.App.Services;
using Cyvobex.Core.Data;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Sidebar;

/// <summary>侧栏的"相册"段。段标题归这里；每个相册一项，点击 = 带着相册上下文打开。
/// "新建相册…"是段里最后一项。</summary>
public sealed class AlbumSidebar
{
    public const string GroupId = "albums";

    private readonly SidebarNode group;
    /// <summary>
    /// Only album nodes are keys, so the create entry gets null from AlbumOf and is skipped by
    /// MarkCurrent.
    /// </summary>
    private readonly Dictionary<SidebarNode, Album> albumsByNode = new();
    private readonly Action<Album> open;
    private readonly Action createNew;

    public AlbumSidebar(Action<Album> open, Action createNew)
    {
        this.open = open;
        this.createNew = createNew;
        group = new SidebarNode(SidebarNodeKind.Group, () => Loc.L("相册")) { Order = 150, GroupId = GroupId };
        AppHost.Extensions.AddSidebarGroup(group);
        // Each location change re-evaluates which album node is highlighted.
        AppHost.Browser.LocationChanged += MarkCurrent;
    }

    /// <summary>子项 source → 相册（右键菜单靠它按当前选中目标定位相册）。不是相册保存的子项 → null。</summary>
    public Album? AlbumOf(object? source) => source is SidebarNode n && albumsByNode.TryGetValue(n, out var album) ? album : null;

    public void Rebuild(IReadOnlyList<Album> albums)
    {
        albumsByNode.Clear();
        group.Children.Clear();

        foreach (var album in albums)
        {
            // The node's lambdas capture a, so activating or dropping on a node always targets
            // that node's own album.
            var a = album;
            var node = new SidebarNode(SidebarNodeKind.Custom, () => a.Name) { GroupId = GroupId, Activate = () => open(a),
                IsCurrentFor = location => location is AlbumLocation albumLocation && albumLocation.Id == a.Id,
                CustomDragOver = DragOverAlbum,
                CustomDrop = e => DropOnAlbum(a, e) };
            node.Icon = AlbumIcon;
            albumsByNode[node] = a;
            group.Children.Add(node);
        }

        group.Children.Add(new SidebarNode(SidebarNodeKind.Custom, () => Loc.L("新建相册…")) { GroupId = GroupId, Activate = createNew, Icon = AddIcon, Chip = SidebarChip.Add });

        // New nodes take their highlight from the current location now, instead of waiting for the
        // next location change.
        MarkCurrent();
    }

    private void MarkCurrent()
    {
        foreach (var node in albumsByNode.Keys)
            node.IsCurrent = node.IsCurrentFor?.Invoke(AppHost.Browser.Location) ?? false;
    }

    private static DragDropEffects DragOverAlbum(System.Windows.DragEventArgs e)
    {
        // Only dropped files are accepted; any other data yields None.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return DragDropEffects.None;
        // 拖到相册是加入相册，不是移动：优先复制，其次链接。
        if (e.AllowedEffects.HasFlag(DragDropEffects.Copy)) return DragDropEffects.Copy;
        // For example, a source allowing Copy and Move gets Copy, and one allowing only Move gets
        // None.
        return e.AllowedEffects.HasFlag(DragDropEffects.Link) ? DragDropEffects.Link : DragDropEffects.None;
    }

    private static void DropOnAlbum(Album album, System.Windows.DragEventArgs e)
    {
        // Reuses the drag-over decision so hover and drop agree, and reports the chosen effect
        // back through e.Effects.
        var effect = DragOverAlbum(e);
        e.Effects = effect;
        // Stops when no effect applies, or when the data is not a non-empty string array.
        if (effect == DragDropEffects.None || e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
        // 拖放回调里不做 I/O；异步加入相册。
        Application.Current.Dispatcher.BeginInvoke(async () =>
        {
            // Errors are logged here because nothing awaits the dispatched work.
            try { await AlbumActions.AddAsync(album, paths); }
            catch (Exception ex) { AppLog.Error("album", "drop on album failed: " + ex); }
        });
    }

    // 相册图标：画框 + 群山 + 太阳，奇偶填充镂空。
    private const string AlbumGlyph = "M2,4 L14,4 L14,13 L2,13 Z M3.2,11.8 L6.4,8 L8.6,10.4 L10.2,8.8 L12.8,11.8 Z M10.6,6.9 A1.1,1.1 0 1 1 10.59,6.9 Z";

    // 添加：圆内十字。
    private const string PlusGlyph = "M8,1.8 A6.2,6.2 0 1 1 7.99,1.8 Z M7.3,4.5 L8.7,4.5 L8.7,7.3 L11.5,7.3 L11.5,8.7 L8.7,8.7 L8.7,11.5 L7.3,11.5 L7.3,8.7 L4.5,8.7 L4.5,7.3 L7.3,7.3 Z";

    // 相册图标用玫红，"新建"图标用灰色。
    private static readonly Color IconColor = Color.FromRgb(0xE0, 0x4E, 0x8A);
    private static readonly Color AddIconColor = Color.FromRgb(0x80, 0x80, 0x80);

    /// <summary>
    /// Lazily filled caches shared by every instance.
    /// </summary>
    private static ImageSource? albumIcon, addIcon;

    private static ImageSource AlbumIcon => albumIcon ??= Glyph(AlbumGlyph, IconColor);
    private static ImageSource AddIcon => addIcon ??= Glyph(PlusGlyph, AddIconColor);

    private static ImageSource Glyph(string data, Color color)
    {
        // The F0 prefix selects the even-odd fill rule in WPF path markup.
        var geometry = Geometry.Parse("F0 " + data);
        var brush = new SolidColorBrush(color);
        brush.Freeze();

        var group = new DrawingGroup();
        // 透明底撑出统一的 16dip 画布
        group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 16, 16))));
        group.Children.Add(new GeometryDrawing(brush, null, geometry));

        var image = new DrawingImage(group);
        // Frozen so that one cached image can be shared by all nodes.
        image.Freeze();
        return image;
    }
}
