/*
 * Wires albums into the app as their own data source. Register creates the AlbumSource and hands
 * it to the browser, builds the sidebar and keeps it rebuilt from AlbumActions.Albums. It also
 * adds context-menu and main-menu commands, routes file removal, restore and move events and
 * delete handling to album code, and adds a status-bar line and an empty-state panel. Most
 * commands and callbacks read AlbumActions or AppHost.Browser when they run rather than when they
 * are registered. That way the menus reflect the open album, its missing-item count and the
 * current selection.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Cyvobex.App.Browser;
using Cyvobex.App.Sidebar;
using Cyvobex.App.Shell;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Features;

/// <summary>相册：一个相册有自己的导航入口。
/// <para>相册是和文件夹并列的数据源，不是文件夹视图里的一个选项。这里把
/// <see cref="AlbumSource"/> 和它的侧栏、右键菜单、状态行、空状态都接起来：
/// 入口、内容、按钮都住在这里，Shell 不知道任何一个。</para></summary>
public sealed class AlbumFeature : IAppFeature
{
    /// <summary>
    /// Null until Register runs; while it is null, the sidebar menu factories return no commands.
    /// </summary>
    private AlbumSidebar? sidebar;

    public void Register()
    {
        // Database and file references are passed as getters, so the source reads whatever AppHost
        // holds when it uses them.
        var source = new AlbumSource(() => AppHost.Database, () => AppHost.FileReferences);
        // The load info is posted to the UI dispatcher before it reaches the browser. When there
        // is no current Application, it is dropped.
        source.Loaded += info => Application.Current?.Dispatcher.BeginInvoke(
            () => AppHost.Browser.SetAlbumLoadInfo(info));
        AppHost.Browser.RegisterSource(source);

        // The sidebar's new-album action passes null as the targets, whereas the menu commands
        // pass the selected paths.
        sidebar = new AlbumSidebar(AlbumActions.Open,
            () => AlbumActions.PromptNew(null));
        // The handler is attached before ReloadAlbums, so an AlbumsChanged raised by that first
        // load already rebuilds the sidebar.
        AlbumActions.AlbumsChanged += () => sidebar.Rebuild(AlbumActions.Albums);
        AlbumActions.ReloadAlbums();

        RegisterMenus();

        // 文件事件：照片要能回相册，相册里的文件删了要跟着摘掉。
        AppHost.Extensions.DeleteOverride = new AlbumDeleteOverride();
        AppHost.FileEvents.Removed += AlbumActions.OnRemoved;
        AppHost.FileEvents.Restored += AlbumActions.OnRestored;
        AppHost.FileEvents.Moved += AlbumActions.OnMoved;

        AddStatusItem();
        // Any navigation clears the album status line.
        AppHost.Browser.LocationChanged += () => AppHost.Browser.ClearAlbumStatus(false);
        // Only album locations get this panel. Its cleanup action label appears only while
        // AlbumMissingItems is non-empty: 3 missing items show a count of 3, while 0 shows no
        // action.
        AppHost.Extensions.AddEmptyState(location => location is not AlbumLocation ? null
            : new EmptyStateContent("\uE8B9", Loc.L("这个相册里还没有照片"),
                Loc.L("在文件夹里右键照片，选“添加到相册”，或者把照片拖到侧栏的相册上。照片不会被移动或复制。"),
                AppHost.Browser.AlbumMissingItems.Count > 0 ? Loc.Lf("清理找不到的照片（{0} 项）", AppHost.Browser.AlbumMissingItems.Count) : null,
                AlbumActions.CleanMissing));
        // The empty-state factory reads the missing count when it runs, so it is rerun whenever
        // the album status changes.
        AppHost.Browser.AlbumStatusChanged += AppHost.Extensions.RefreshEmptyState;
    }

    private void RegisterMenus()
    {
        var reg = AppHost.Commands;

        // Add-to-album is offered when at least one selected item is not a folder. The path list
        // is built from all selected items only when an album command runs.
        reg.AddContext(ContextTarget.Items, 700,
            10, ctx =>
            ctx.Items.Any(i => !i.IsFolder) ? AddToAlbumMenu(() => ctx.Items.Select(i => i.Path).ToList())
                                            : null);
        reg.AddContext(ContextTarget.Items, 700,
            20, ctx => RemoveCommand(ctx.Items));

        // In the viewer, only the first item is targeted.
        reg.AddContext(ContextTarget.Viewer, 700,
            10, ctx =>
            ctx.First is { } one ? AddToAlbumMenu(() => [one.Path]) : null);
        reg.AddContext(ContextTarget.Viewer, 700,
            20, ctx => RemoveCommand(ctx.Items));

        // The background menu offers cleanup only while an album is open.
        reg.AddContext(ContextTarget.Background, 700,
            10, _ =>
            AppHost.Browser.CurrentAlbum is not null ? CleanCommand() : null);

        // The enablement and children of this main-menu entry use AlbumActions.Targets at the time
        // the menu is queried or run.
        reg.AddMenu("image", 800, 10, new UiCommand
        {
            Id = "album.addMenu",
            Label = () => Loc.L("添加到相册"),
            CanExecute = () => AlbumActions.Targets().Count > 0,
            Children = () => AlbumChildren(AlbumActions.Targets),
        });

        // 侧栏右键：相册不是文件夹，只能改名、删、清理。
        reg.AddContext(ContextTarget.SidebarCustom, 700,
            10, ctx =>
            sidebar?.AlbumOf(ctx.Source) is { } album
                ? new UiCommand
                {
                    Id = "album.rename",
                    Label = () => Loc.L("重命名相册…"),
                    Execute = () => AlbumActions.PromptRename(album),
                } : null);
        // Cleanup works on the missing list of the open album. It is therefore offered only when
        // the right-clicked album is that open album and the list is non-empty.
        reg.AddContext(ContextTarget.SidebarCustom, 700,
            20, ctx =>
            sidebar?.AlbumOf(ctx.Source) is { } album
                && AppHost.Browser.CurrentAlbum?.Id == album.Id
                && AppHost.Browser.AlbumMissingItems.Count > 0 ? CleanCommand() : null);
        reg.AddContext(ContextTarget.SidebarCustom, 710,
            10, ctx =>
            sidebar?.AlbumOf(ctx.Source) is { } album
                ? new UiCommand
                {
                    Id = "album.delete",
                    Label = () => Loc.L("删除相册…"),
                    Execute = () => AlbumActions.ConfirmDelete(album),
                } : null);
    }

    /// <summary>
    /// Children is a function, so the album list is enumerated afresh each time the submenu is
    /// built.
    /// </summary>
    private static UiCommand AddToAlbumMenu(Func<IReadOnlyList<string>> targets) => new()
    {
        Id = "album.add",
        Label = () => Loc.L("添加到相册"),
        Children = () => AlbumChildren(targets),
    };

    /// <summary>
    /// Yields one command per album, then a null entry only when at least one album exists, then
    /// the new-album command.
    /// </summary>
    private static IEnumerable<UiCommand?> AlbumChildren(Func<IReadOnlyList<string>> targets)
    {
        foreach (var album in AlbumActions.Albums)
        {
            var current = album;
            // Underscores are doubled because WPF menu headers treat a single underscore as an
            // access-key marker; an album named "a_b" would otherwise show as "ab" with b
            // underlined. targets() runs at click time, and AddAsync is not awaited.
            yield return new UiCommand
            {
                Id = "album.add." + current.Id,
                Label = () => current.Name.Replace("_", "__"),
                Execute = () => _ = AlbumActions.AddAsync(current, targets()),
            };
        }
        if (AlbumActions.Albums.Count > 0)
            yield return null;
        yield return new UiCommand
        {
            Id = "album.new",
            Label = () => Loc.L("新建相册…"),
            Execute = () => AlbumActions.PromptNew(targets()),
        };
    }

    private static UiCommand? RemoveCommand(IReadOnlyList<BrowserItem> items)
    {
        // Nothing is offered outside an album or for an empty selection.
        if (AppHost.Browser.CurrentAlbum is null || items.Count == 0)
            return null;
        // ToList copies the selection, so the command removes what was selected when the menu was
        // built. The label also fixes the count at that point: 3 items give the "（3 项）" form, and
        // 1 item gives the plain one.
        var targets = items.ToList();
        return new UiCommand
        {
            Id = "album.remove",
            Label = targets.Count > 1
                ? () => Loc.Lf("从相册移除（{0} 项）", targets.Count)
                : () => Loc.L("从相册移除"),
            Execute = () => AlbumActions.RemoveFromCurrent(targets),
        };
    }

    /// <summary>
    /// Label and enablement read the missing count each time the command is queried, not when it is
    /// created.
    /// </summary>
    private static UiCommand CleanCommand() => new()
    {
        Id = "album.clean",
        Label = () => Loc.Lf("清理找不到的照片（{0} 项）", AppHost.Browser.AlbumMissingItems.Count),
        CanExecute = () => AppHost.Browser.AlbumMissingItems.Count > 0,
        Execute = AlbumActions.CleanMissing,
    };

    private static void AddStatusItem()
    {
        // Starts collapsed. Only Refresh shows it, on the first AlbumStatusChanged or Loc.Changed.
        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        text.SetResourceReference(TextBlock.ForegroundProperty, "Cyvobex.StatusBarText");
        AutomationProperties.SetAutomationId(text, "Album.Status");

        void Refresh()
        {
            var state = AppHost.Browser;
            var missing = state.AlbumMissingItems.Count;
            var offline = state.AlbumOfflineCount;
            text.Inlines.Clear();
            // && binds tighter than ||, so the line hides when no album is open or when both
            // counts are zero.
            if (state.CurrentAlbum is null || missing == 0 && offline == 0)
            {
                text.Visibility = Visibility.Collapsed;
                AutomationProperties.SetName(text, "");
                return;
            }
            // With 2 missing and 1 offline, the two parts are joined with " · ". Offline items
            // alone get no clean link, because cleanup targets only missing files.
            var parts = new List<string>();
            if (missing > 0)
                parts.Add(Loc.Lf("{0} 项找不到原文件", missing));
            if (offline > 0)
                parts.Add(Loc.Lf("{0} 项所在磁盘未连接", offline));
            var message = string.Join(" · ", parts);
            text.Inlines.Add(new System.Windows.Documents.Run(message));
            if (missing > 0)
            {
                var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(Loc.L("清理")))
                {
                    // Not focusable, so clicking it leaves keyboard focus where it was.
                    Focusable = false,
                };
                AutomationProperties.SetAutomationId(link, "Album.Clean");
                link.Click += (_, _) => AlbumActions.CleanMissing();
                text.Inlines.Add(new System.Windows.Documents.Run("  "));
                text.Inlines.Add(link);
            }
            // The automation name carries the message only, without the link text.
            AutomationProperties.SetName(text, message);
            text.Visibility = Visibility.Visible;
        }

        AppHost.Browser.AlbumStatusChanged += Refresh;
        // Also rebuilt on a language change, because the parts are localized when they are built.
        Loc.Changed += Refresh;
        AppHost.Extensions.StatusItems.Add(text);
    }
}
