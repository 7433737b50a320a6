using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;

using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Cyvobex.App.Browser;
using Cyvobex.App.Services;
using Cyvobex.Core.Scanning;

namespace Cyvobex.App.Sidebar;

/// <summary>
/// One row in the sidebar tree: it is either a group (a heading — Cyvobex,
/// drives, pinned folders …) or a folder that lives at a concrete path and may
/// carry lazily-loaded subfolders as children. Groups and the tree itself share
/// this one shape, so selection / expansion / activation is uniform.
/// </summary>
public sealed partial class SidebarNode : ObservableObject
{
    /// <summary>Family of the node (group or section id), used in automation ids and pin handling.</summary>
    public string GroupId { get; init; } = "";
    private readonly Func<string> header;
    public ObservableCollection<SidebarNode> Children { get; } = new();

    public bool CanExpand { get; init; } = true;

    private bool childrenLoaded;

    public SidebarNode(SidebarNodeKind kind, Func<string> header, string? path = null)
    {
        Kind = kind;
        this.header = header;
        Path = path;
        if (kind == SidebarNodeKind.Group) isExpanded = true;
    }

    public SidebarNodeKind Kind { get; }
    /// <summary>Display text, resolved lazily each access so a language change re-reads it.</summary>
    public string Header => header();
    /// <summary>Target path for folders; null for groups and virtual roots.</summary>
    public string? Path { get; }
    /// <summary>Ordering value for the node.</summary>
    public int Order { get; init; }

    [ObservableProperty] private ImageSource? icon;
    [ObservableProperty] private bool isExpanded;
    [ObservableProperty] private bool isSelected;
    /// <summary>True when the browser is currently showing this folder (persists after focus moves away).</summary>
    [ObservableProperty] private bool isCurrent;

    /// <summary>0 none, -1 before, 1 after — drop placement hint for pin reordering.</summary>
    [ObservableProperty] private int dropIndicator;

    /// <summary>Custom activation; when null, a folder navigates to its path.</summary>
    public Action? Activate { get; init; }
    /// <summary>Tells whether this node represents the given browse location.</summary>
    public Func<BrowseLocation, bool>? IsCurrentFor { get; init; }
    /// <summary>Drag hooks for custom nodes (the pinned-folder reorder drag is handled by the view, not here).</summary>
    public Func<System.Windows.DragEventArgs, DragDropEffects>? CustomDragOver { get; init; }
    public Action<System.Windows.DragEventArgs>? CustomDrop { get; init; }

    /// <summary>Optional chip shown with the node.</summary>
    public SidebarChip? Chip { get; init; }

    /// <summary>Stable id for UI tests: only controls with an AutomationId expand into
    /// the UIA tree.</summary>
    public string AutomationId =>
        Kind == SidebarNodeKind.Group ? "Sidebar.Group." + GroupId : "Sidebar." + GroupId + "." + (Path ?? Header);

    /// <summary>
    /// Folders carry a single placeholder child until expanded so the tree does
    /// not enumerate the whole filesystem up front.
    /// </summary>
    public SidebarNode WithLazyChildren()
    {
        if (Kind == SidebarNodeKind.Folder && CanExpand && Children.Count == 0)
            Children.Add(Placeholder);
        return this;
    }

    private static readonly SidebarNode Placeholder = new(SidebarNodeKind.Custom, () => "");

    partial void OnIsExpandedChanged(bool value)
    {
        if (value && Kind == SidebarNodeKind.Folder && !childrenLoaded)
            _ = LoadChildrenAsync();
    }

    private async Task LoadChildrenAsync()
    {
        childrenLoaded = true;
        if (Path is not { } path) return;
        var dirs = await Task.Run(() =>
        {
            try
            {
                var options = new EnumerationOptions
                {
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
                    RecurseSubdirectories = false
                };
                // Natural name order; the enumeration itself returns whatever order the file system gives.
                var list = Directory.EnumerateDirectories(path, "*", options).ToList();
                list.Sort(NaturalNameComparer.Instance);
                return list;
            }
            catch (Exception ex)
            {
                AppLog.Warn("sidebar", "list subfolders failed: " + ex.Message);
                return [];
            }
        });

        Children.Clear();
        var icon = ShellIcons.Folder(32);
        foreach (var dir in dirs)
        {
            var name = System.IO.Path.GetFileName(dir);
            Children.Add(new SidebarNode(SidebarNodeKind.Folder, () => name, dir) { GroupId = "tree", Icon = icon }.WithLazyChildren());
        }

        // No subfolders: notify so the view can drop the expander.
        if (Children.Count == 0) OnPropertyChanged(nameof(Children));
    }

    /// <summary>
    /// Drop "I have children" so the next expansion re-reads the folder from disk —
    /// what a Reload does to a folder you've explored in the tree. No-op when the
    /// children were never loaded.
    /// </summary>
    public void ReloadChildren()
    {
        if (!childrenLoaded) return;
        childrenLoaded = false;
        if (IsExpanded) _ = LoadChildrenAsync();
    }

    public void NotifyHeaderChanged() => OnPropertyChanged(nameof(Header));

    public override string ToString() => Header;
}
