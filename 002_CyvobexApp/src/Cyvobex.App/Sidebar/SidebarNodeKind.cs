namespace Cyvobex.App.Sidebar;

/// <summary>What a <see cref="SidebarNode"/> is.</summary>
public enum SidebarNodeKind
{
    /// <summary>A heading (quick access, this PC …).</summary>
    Group,
    /// <summary>A folder at a path.</summary>
    Folder,
    /// <summary>An extension's own entry (an album) with its own activation.</summary>
    Custom,
}
