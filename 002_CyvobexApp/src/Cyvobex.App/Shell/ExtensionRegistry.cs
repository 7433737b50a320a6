/*
 * Collects what extensions register: sidebar groups, status items, info-section factories,
 * empty-state providers, settings sections and optional drag/delete hooks. Sidebar and status
 * lists are observable, while info sections and empty states raise internal change events so the
 * shell re-reads them. Info sections and settings sections are stored unsorted and ordered by
 * their order value on each read.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Cyvobex.App.Browser;
using Cyvobex.App.Sidebar;

namespace Cyvobex.App.Shell;

/// <summary>扩展向 shell 声明需求的唯一入口。</summary>
public sealed class ExtensionRegistry
{
    /// <summary>左侧边栏顶层分组,按 SidebarNode.Order 稳定插入。</summary>
    public ObservableCollection<SidebarNode> SidebarGroups { get; } = [];

    /// <summary>状态栏左侧槽。</summary>
    public ObservableCollection<FrameworkElement> StatusItems { get; } = [];

    private readonly List<InfoSection> infoSections = [];
    private readonly List<Func<BrowseLocation, EmptyStateContent?>> emptyStates = [];

    /// <summary>
    /// Each group is inserted after every existing group with an order less than or equal to its
    /// own, e.g. orders 10,20,20,30 plus a new 20 stops at index 3 and lands after both 20s.
    /// </summary>
    public void AddSidebarGroup(SidebarNode group)
    {
        // 同序按注册顺序稳定(第一个登记的在上面)
        var i = 0;
        while (i < SidebarGroups.Count && SidebarGroups[i].Order <= group.Order) i++;
        SidebarGroups.Insert(i, group);
    }

    /// <summary>右栏信息块,按 order 排序。</summary>
    public void AddInfoSection(int order, Func<InfoSectionContext, FrameworkElement> factory)
    {
        infoSections.Add(new InfoSection(order, factory));
        InfoSectionsChanged?.Invoke();
    }

    /// <summary>
    /// OrderBy is stable, so equal orders keep registration order; the sort reruns on every
    /// enumeration.
    /// </summary>
    internal IEnumerable<Func<InfoSectionContext, FrameworkElement>> InfoSectionFactories =>
        infoSections.OrderBy(s => s.Order).Select(s => s.Factory);

    internal event Action? InfoSectionsChanged;

    /// <summary>拖出宿主。</summary>
    public IBrowserDragDrop? DragDrop { get; set; }

    /// <summary>空视图文案提供者,按注册顺序取第一个非空。</summary>
    public void AddEmptyState(Func<BrowseLocation, EmptyStateContent?> provider)
    {
        emptyStates.Add(provider);
        EmptyStateChanged?.Invoke();
    }

    /// <summary>通知空视图文案重算。</summary>
    public void RefreshEmptyState() => EmptyStateChanged?.Invoke();

    /// <summary>
    /// Providers run in registration order on each call; with none registered, or all returning
    /// null, the result is null.
    /// </summary>
    internal EmptyStateContent? EmptyStateFor(BrowseLocation location)
    {
        foreach (var p in emptyStates)
        {
            var c = p(location);
            if (c is not null) return c;
        }
        return null;
    }

    internal event Action? EmptyStateChanged;

    /// <summary>删除否决权,由扩展安装器设置。</summary>
    public IDeleteOverride? DeleteOverride { get; set; }

    /// <summary>
    /// Adding a settings section raises no change event, unlike info sections and empty states.
    /// </summary>
    private readonly List<SettingsSection> settingsSections = [];

    /// <summary>设置页的扩展分组,按 order 排序;同序再按注册顺序排。</summary>
    public void AddSettingsSection(int order, Func<string> title, Func<FrameworkElement> create)
        => settingsSections.Add(new SettingsSection(order, title, create));

    internal IEnumerable<(Func<string> title, Func<FrameworkElement> create)> SettingsSections =>
        settingsSections.OrderBy(s => s.Order).Select(s => (s.Title, s.Create));

    private sealed record InfoSection(int Order, Func<InfoSectionContext, FrameworkElement> Factory);

    private sealed record SettingsSection(int Order, Func<string> Title, Func<FrameworkElement> Create);
}
