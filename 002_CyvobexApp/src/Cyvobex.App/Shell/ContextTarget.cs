namespace Cyvobex.App.Shell;

/// <summary>What a context menu was opened on.</summary>
public enum ContextTarget
{
    /// <summary>Selected items in the browser.</summary>
    Items,
    /// <summary>Empty space in the browser.</summary>
    Background,
    /// <summary>A folder node in the sidebar.</summary>
    Folder,
    /// <summary>A node an extension added to the sidebar (albums).</summary>
    SidebarCustom,
    /// <summary>The image in the viewer.</summary>
    Viewer,
}
