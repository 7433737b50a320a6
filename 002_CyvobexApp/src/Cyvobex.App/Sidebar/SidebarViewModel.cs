using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media;
using Cyvobex.App.Browser;
using Cyvobex.App.Shell;
using Cyvobex.App.Services;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Cyvobex.App.Sidebar;

// Inside the namespace: Cyvobex.App.Localization would hide an alias declared outside it.
using Localization = Cyvobex.Core.Localization;

/// <summary>
/// Sidebar groups: quick access, cloud roots, this PC's drives and recently opened folders.
/// </summary>
public sealed class SidebarViewModel
{
    public static SidebarViewModel? Current { get; private set; }

    private readonly BrowserState browser = AppHost.Browser;
    public ObservableCollection<SidebarNode> Groups { get; } = [];

    // Fixed, persistent groups; their headers are localized through Loc.L.
    private readonly SidebarNode quick;
    private readonly SidebarNode cloud;
    private readonly SidebarNode pc;
    private readonly SidebarNode recent;
    private readonly System.Windows.Threading.DispatcherTimer drivePoll;
    private uint lastDriveMask;

    [DllImport("kernel32.dll")] private static extern uint GetLogicalDrives();
    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, nint hToken, out nint pszPath);
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetGetConnection(string localName, System.Text.StringBuilder remoteName, ref int length);

    public SidebarViewModel()
    {
        Current = this;
        quick = new SidebarNode(SidebarNodeKind.Group, () => Localization.Loc.L("快速访问"))
        { Order = 100, GroupId = "quick" };
        cloud = new SidebarNode(SidebarNodeKind.Group, () => Localization.Loc.L("云盘"))
        { Order = 200, GroupId = "cloud" };
        pc = new SidebarNode(SidebarNodeKind.Group, () => Localization.Loc.L("此电脑"))
        { Order = 300, GroupId = "pc" };
        recent = new SidebarNode(SidebarNodeKind.Group, () => Localization.Loc.L("最近打开"))
        { Order = 500, GroupId = "recent" };
        // Only the permanent groups here — the Cloud section shows up (at its order
        // slot) only once roots are detected, which LoadCloudAsync syncs.
        foreach (SidebarNode fixedGroup in new[] { quick, pc, recent })
            AppHost.Extensions.AddSidebarGroup(fixedGroup);
        AppHost.Extensions.SidebarGroups.CollectionChanged += (_, _) => SyncGroups();
        SyncGroups();

        BuildQuickAccess();
        BuildRecent();
        LoadDrivesAsync();
        LoadCloudAsync();
        browser.LocationChanged += () => { BuildRecent(); MarkCurrent(); };
        // Re-raise header changes for every node on a language switch.
        Localization.Loc.Changed += () => { foreach (SidebarNode group in Groups) RefreshHeaders(group); };
        lastDriveMask = GetLogicalDrives();
        drivePoll = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        drivePoll.Tick += (_, _) =>
        {
            uint mask = GetLogicalDrives();
            if (mask == lastDriveMask)
            {
                return;
            }

            lastDriveMask = mask;
            LoadDrivesAsync();
        };
        drivePoll.Start();
    }

    // Keep Groups in the same order as AppHost.Extensions.SidebarGroups.
    private void SyncGroups()
    {
        Groups.Clear();
        foreach (SidebarNode group in AppHost.Extensions.SidebarGroups)
            Groups.Add(group);
    }

    /// <summary>Recursively re-raise HeaderChanged for a group's subtree.</summary>
    private static void RefreshHeaders(SidebarNode node)
    {
        node.NotifyHeaderChanged();
        foreach (SidebarNode child in node.Children)
            RefreshHeaders(child);
    }

    public void BuildQuickAccess()
    {
        quick.Children.Clear();
        foreach (var (path, label, chip) in KnownFolders())
        {
            var node = new SidebarNode(SidebarNodeKind.Folder, label, path)
            {
                GroupId = "quick",
                Chip = chip
            }.WithLazyChildren();
            SetIconAsync(node, path);
            quick.Children.Add(node);
        }

        // Pinned folders (user-pinned via the card context menu).
        var pinnedIcon = ShellIcons.Folder(32);
        foreach (var pin in AppHost.BrowsingState.PinnedFolders)
        {
            string path = pin.Path;
            // The leaf name; a drive root falls back to the full path.
            string leaf = Path.GetFileName(path.TrimEnd('\\'));
            if (string.IsNullOrEmpty(leaf))
            {
                leaf = path;
            }

            var node = new SidebarNode(SidebarNodeKind.Folder, () => leaf, path)
            {
                GroupId = "pinned", Icon = pinnedIcon
            }.WithLazyChildren();
            quick.Children.Add(node);
        }
        MarkCurrent();
    }

    private static IEnumerable<(string path, Func<string> label, SidebarChip chip)> KnownFolders()
    {
        var list = new List<(string, Func<string>, SidebarChip)>();
        void Add(string? path, Func<string> name, SidebarChip chip)
        {
            if (!string.IsNullOrEmpty(path))
                list.Add((path, name, chip));
        }

        Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            () => Localization.Loc.L("桌面"), SidebarChip.Desktop);
        Add(DownloadsFolder(), () => Localization.Loc.L("下载"), SidebarChip.Downloads);
        Add(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            () => Localization.Loc.L("文档"), SidebarChip.Documents);
        Add(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            () => Localization.Loc.L("图片"), SidebarChip.Pictures);
        Add(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
            () => Localization.Loc.L("视频"), SidebarChip.Videos);
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string user = Path.GetFileName(home); // host-specific, not translated
        Add(home, () => user, SidebarChip.Home);
        return list;
    }

    private static string? DownloadsFolder()
    {
        Guid downloads = new("374DE290-123F-4565-9164-39C4925E467B");
        if (SHGetKnownFolderPath(downloads, 0, nint.Zero, out nint buffer) != 0)
            return null;
        try { return Marshal.PtrToStringUni(buffer); }
        finally { Marshal.FreeCoTaskMem(buffer); }
    }

    private static async Task SetIconAsync(SidebarNode node, string path)
    {
        node.Icon = ShellIcons.Folder(32); // instant fallback; replaced once the real icon resolves
        if (await ShellIcons.ForPathAsync(path, 32) is { } icon)
        {
            node.Icon = icon;
        }
    }

    private void BuildRecent()
    {
        IReadOnlyList<string> folders = AppHost.BrowsingState.RecentFolders;
        if (recent.Children.Select(child => child.Path).ToList().SequenceEqual(folders, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        recent.Children.Clear();
        ImageSource icon = ShellIcons.Folder(32);
        foreach (string folder in folders)
        {
            string leaf = Path.GetFileName(folder.TrimEnd('\\'));
            if (string.IsNullOrEmpty(leaf))
            {
                leaf = folder;
            }

            recent.Children.Add(new SidebarNode(SidebarNodeKind.Folder, () => leaf, folder)
            {
                GroupId = "recent", Icon = icon, CanExpand = false
            });
        }
        MarkCurrent();
    }

    private async Task LoadDrivesAsync()
    {
        // Enumerate off the UI thread: DriveInfo.GetDrives, DriveType and VolumeLabel can
        // each block on a slow drive. Stock icons show at once; real icons attach as each
        // shell query returns.
        List<DriveRow> drives = await Task.Run(EnumerateDrives);
        pc.Children.Clear();
        // Rows already carry their final label and type.
        foreach (DriveRow row in drives)
        {
            string label = row.Label; // loop-capture for the node's Func<string>
            var node = new SidebarNode(SidebarNodeKind.Folder, () => label, row.Root)
            {
                GroupId = "pc",
                Chip = row.Type switch
                {
                    DriveType.Network => SidebarChip.NetworkDrive,
                    DriveType.Removable => SidebarChip.RemovableDrive,
                    DriveType.CDRom => SidebarChip.CdDrive,
                    _ => SidebarChip.Drive
                }
            }.WithLazyChildren();
            node.Icon = row.Type switch
            {
                DriveType.Network => ShellIcons.Stock(ShellIcons.StockIcon.DriveNet),
                DriveType.Removable => ShellIcons.Stock(ShellIcons.StockIcon.DriveRemovable),
                DriveType.CDRom => ShellIcons.Stock(ShellIcons.StockIcon.DriveCd),
                _ => ShellIcons.Stock(ShellIcons.StockIcon.DriveFixed)
            };
            if (row.QueryIcon)
                _ = SetDriveIconAsync(node, row.Root);
            pc.Children.Add(node);
        }
        MarkCurrent();
    }

    private static async Task SetDriveIconAsync(SidebarNode node, string root)
    {
        if (await ShellIcons.ForPathAsync(root, 32) is { } icon)
            node.Icon = icon;
    }

    /// <summary>
    /// Drives to leave out of the listing, from the <c>CYVOBEX_TEST_SKIP_DRIVES</c>
    /// environment variable (a comma/semicolon/space separated list of drive letters,
    /// e.g. <c>D,E,G,Z</c>). Empty in real use.
    /// </summary>
    private static HashSet<char> SkippedDrives() =>
        (Environment.GetEnvironmentVariable("CYVOBEX_TEST_SKIP_DRIVES") ?? "")
        .Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries)
        .Select(s => char.ToUpperInvariant(s[0]))
        .ToHashSet();

    /// <summary>
    /// A drive with its label and type fully derived off the UI thread, and whether
    /// its shell icon should be queried.
    /// </summary>
    private sealed record DriveRow(string Root, string Label, DriveType Type, bool QueryIcon);

    private static List<DriveRow> EnumerateDrives()
    {
        var skipped = SkippedDrives();
        var rows = new List<DriveRow>();
        DriveInfo[] drives;
        try
        {
            drives = DriveInfo.GetDrives();
        }
        catch (Exception ex)
        {
            AppLog.Warn("sidebar", $"drives: {ex.Message}");
            return rows;
        }
        // DriveType/VolumeLabel can block on a dead drive. Query them on worker tasks
        // with a bounded wait so one drive can't stall the whole listing.
        Task<DriveRow>[] tasks = drives.Select(d => Task.Run(() => DescribeDrive(d, skipped))).ToArray();
        for (int i = 0; i < drives.Length; i++)
        {
            DriveInfo d = drives[i];
            string root = d.Name.TrimEnd('\\');
            DriveRow row;
            if (!tasks[i].Wait(TimeSpan.FromSeconds(2)))
            {
                // Hung drive: keep it listed with a type-based label.
                row = new DriveRow(d.Name, $"{DefaultDriveName(SafeType(d))} ({root})", SafeType(d), QueryIcon: false);
            }
            else
            {
                row = tasks[i].Result;
            }

            rows.Add(row);
        }
        return rows;
    }

    /// <summary>DriveType without the exception an unreadable drive may throw.</summary>
    private static DriveType SafeType(DriveInfo d)
    {
        try { return d.DriveType; } catch { return DriveType.Unknown; }
    }

    private static DriveRow DescribeDrive(DriveInfo d, HashSet<char> skipped)
    {
        string root = d.Name.TrimEnd('\\');
        DriveType type = SafeType(d);
        bool skip = skipped.Contains(char.ToUpperInvariant(root[0]));
        string label = DefaultDriveName(type);
        if (type == DriveType.Network)
        {
            // Prefer the share's leaf folder name (e.g. Z: → \\203.0.113.5\rar
            // shows as "rar (\\203.0.113.5) (Z:)") over the generic type fallback.
            string? unc = NetworkRemoteName(root);
            if (unc is not null)
            {
                string[] parts = unc.TrimStart('\\').Split('\\');
                label = parts.Length >= 2 ? $"{parts[^1]} (\\\\{parts[0]})" : unc;
            }

            return new DriveRow(d.Name, $"{label} ({root})", type, false);
        }
        // Only non-skipped fixed and removable drives get a volume label; the others
        // keep their type fallback.
        bool isReadableType = !skip && type is DriveType.Fixed or DriveType.Removable;
        if (isReadableType)
        {
            try { if (d.IsReady && !string.IsNullOrWhiteSpace(d.VolumeLabel)) label = d.VolumeLabel; }
            catch (Exception ex) { AppLog.Warn("sidebar", $"volume label {root}: {ex.Message}"); }
        }
        return new DriveRow(d.Name, $"{label} ({root})", type, !skip && type == DriveType.Fixed);
    }

    private static string DefaultDriveName(DriveType type) => type switch
    {
        DriveType.Removable => Localization.Loc.L("U 盘"),
        DriveType.Network => Localization.Loc.L("网络驱动器"),
        DriveType.CDRom => Localization.Loc.L("光驱"),
        _ => Localization.Loc.L("本地磁盘")
    };

    /// <summary>UNC path behind a mapped drive letter (e.g. "Z:" → "\\\\203.0.113.5\\rar"), or null.</summary>
    private static string? NetworkRemoteName(string localName)
    {
        var sb = new System.Text.StringBuilder(512);
        int len = sb.Capacity;
        return WNetGetConnection(localName, sb, ref len) == 0 ? sb.ToString() : null;
    }

    private async Task LoadCloudAsync()
    {
        // OneDrive roots come from the sync-root registry (stable, non-localised) and
        // are only shown when the client is actually set up — no generic empty row.
        List<(string path, string label)> roots = await Task.Run(CloudRoots.Read);
        cloud.Children.Clear();
        foreach (var (path, name) in roots)
        {
            var node = new SidebarNode(SidebarNodeKind.Folder, () => name, path)
            {
                GroupId = "cloud",
                Chip = SidebarChip.Cloud
            }.WithLazyChildren();
            SetIconAsync(node, path);
            cloud.Children.Add(node);
        }
        // The section exists only while there's something in it, and lives at its
        // order slot (200, between quick access and this PC).
        bool present = AppHost.Extensions.SidebarGroups.Contains(cloud);
        if (cloud.Children.Count > 0 && !present)
            AppHost.Extensions.AddSidebarGroup(cloud);
        else if (cloud.Children.Count == 0 && present)
            AppHost.Extensions.SidebarGroups.Remove(cloud);
        MarkCurrent();
    }

    /// <summary>Highlight the first node whose Path is the current folder.</summary>
    private void MarkCurrent()
    {
        string? current = browser.CurrentFolder;
        bool found = false;
        foreach (SidebarNode group in Groups)
            foreach (SidebarNode node in group.Children)
            {
                if (node.Kind == SidebarNodeKind.Custom)
                {
                    // Custom nodes (Gallery…) own their "current" status via a predicate
                    // over the whole BrowseLocation — never the null-path folder match below.
                    if (node.IsCurrentFor is { } isCurrentFor)
                        node.IsCurrent = isCurrentFor(browser.Location);
                }
                else
                {
                    bool match = !found && current is not null && node.Path is not null
                                 && string.Equals(node.Path.TrimEnd('\\'), current.TrimEnd('\\'),
                                     StringComparison.OrdinalIgnoreCase);
                    node.IsCurrent = match;
                    found |= match;
                }
            }
    }
}

/// <summary>OneDrive sync roots for the current user, from the shell's own registry.</summary>
public static class CloudRoots
{
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int SHLoadIndirectString(string pszSource, System.Text.StringBuilder pszOutBuf, int cchOutBuf, nint ppvReserved);

    public static List<(string path, string label)> Read()
    {
        var found = new List<(string path, string label)>();
        try
        {
            string? sid = WindowsIdentity.GetCurrent().User?.Value;
            using RegistryKey? root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager");
            if (root is null || sid is null)
            {
                return found;
            }

            foreach (string key in root.GetSubKeyNames())
            {
                // Skip roots whose key name embeds another user's SID.
                using RegistryKey? sub = root.OpenSubKey(key);
                using RegistryKey? map = sub?.OpenSubKey("UserSyncRoots");
                if (map?.GetValue(sid) is not string path || path.Length == 0)
                {
                    continue;
                }

                if (!key.Contains(sid, StringComparison.OrdinalIgnoreCase) && key.Contains("!S-1-", StringComparison.Ordinal))
                {
                    continue;
                }

                string label = Resolve(sub?.GetValue("DisplayNameResource") as string) ?? Path.GetFileName(path.TrimEnd('\\'));
                if (found.Any(r => string.Equals(r.path, path, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // A dead mount (network-hosted roots, unplugged drives) can block the
                // probe; bound it and drop roots that don't resolve quickly.
                if (!ExistsWithin(path, TimeSpan.FromSeconds(2)))
                {
                    continue;
                }

                found.Add((path, label));
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("sidebar", $"sync roots: {ex.Message}");
        }
        found.Sort((a, b) => string.Compare(a.label, b.label, StringComparison.CurrentCultureIgnoreCase));
        return found;
    }

    private static string? Resolve(string? resource)
    {
        if (string.IsNullOrWhiteSpace(resource))
        {
            return null;
        }

        if (!resource.StartsWith('@'))
        {
            // Already a plain string (e.g. "OneDrive - Personal").
            return resource;
        }

        // An "@file,-id" indirect string is resolved through the shell.
        var sb = new System.Text.StringBuilder(512);
        return SHLoadIndirectString(resource, sb, sb.Capacity, nint.Zero) == 0 && sb.Length > 0 ? sb.ToString() : null;
    }

    private static bool ExistsWithin(string path, TimeSpan timeout)
    {
        Task<bool> probe = Task.Run(() => Directory.Exists(path));
        return probe.Wait(timeout) && probe.Result;
    }
}
