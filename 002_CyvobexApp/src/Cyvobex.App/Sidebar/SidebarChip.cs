namespace Cyvobex.App.Sidebar;

/// <summary>The icon family of a sidebar row (<see cref="SidebarChips"/>).</summary>
public enum SidebarChip
{
    Folder,
    Home,
    Desktop,
    Downloads,
    Documents,
    Pictures,
    Videos,
    Drive,
    NetworkDrive,
    RemovableDrive,
    CdDrive,
    Cloud,
    Album,
    Add,
}
