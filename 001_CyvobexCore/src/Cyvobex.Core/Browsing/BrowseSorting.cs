using Cyvobex.Core.Localization;
using Cyvobex.Core.Scanning;

namespace Cyvobex.Core.Browsing;

/// <summary>The grid's sort keys.</summary>
public enum BrowseSortKey
{
    Name,
    Modified,
    Created,
    Size,
    Format,
}

/// <summary>
/// Key falls back to "name" for any value it does not list, while Parse returns null for any string
/// it does not list.
/// </summary>
public static class BrowseSortKeys
{
    /// <summary>Stable, locale-independent key for storing the choice in config.</summary>
    public static string Key(BrowseSortKey k) => k switch
    {
        BrowseSortKey.Modified => "modified",
        BrowseSortKey.Created => "created",
        BrowseSortKey.Size => "size",
        BrowseSortKey.Format => "format",
        _ => "name",
    };

    /// <summary>Parses a stored key; <c>null</c> for values this build cannot name.</summary>
    public static BrowseSortKey? Parse(string key) => key switch
    {
        "name" => BrowseSortKey.Name,
        "modified" => BrowseSortKey.Modified,
        "created" => BrowseSortKey.Created,
        "size" => BrowseSortKey.Size,
        "format" => BrowseSortKey.Format,
        _ => null,
    };

    /// <summary>Localised display names for the sort menu.</summary>
    public static string DisplayName(BrowseSortKey k) => k switch
    {
        BrowseSortKey.Modified => Loc.L("修改日期"),
        BrowseSortKey.Created => Loc.L("创建日期"),
        BrowseSortKey.Size => Loc.L("文件大小"),
        BrowseSortKey.Format => Loc.L("格式"),
        _ => Loc.L("文件名"),
    };

    /// <summary>Menu order.</summary>
    public static IReadOnlyList<BrowseSortKey> All { get; } =
    [
        BrowseSortKey.Modified, BrowseSortKey.Created, BrowseSortKey.Name, BrowseSortKey.Size, BrowseSortKey.Format,
    ];
}

/// <summary>
/// The grid's arrangement, kept here so the rule is unit-testable rather than buried in a view model.
/// </summary>
public static class BrowseSort
{
    /// <summary>Search filter first (case-insensitive <i>current-culture</i> containment), then the key and direction; folders listed before files.</summary>
    public static List<FileEntry> Arrange(IEnumerable<FileEntry> folders, IEnumerable<FileEntry> files, BrowseSortKey key, bool ascending, string? search = null)
    {
        // A null or whitespace-only search means no filtering.
        string keyword = (search ?? "").Trim();
        // Only files are filtered; folders always appear in full.
        var filtered = keyword.Length == 0
            ? files.ToList()
            : files.Where(f => f.Name.Contains(keyword, StringComparison.CurrentCultureIgnoreCase)).ToList();
        // Built once and reused for the folders unless the key is Size or Format.
        Comparison<FileEntry> comparer = FileComparer(key, ascending);
        filtered.Sort(comparer);

        // Size and Format order files only; folders then fall back to ascending name. Other keys order folders like files.
        var sortedFolders = folders.ToList();
        sortedFolders.Sort(key is BrowseSortKey.Size or BrowseSortKey.Format
            ? FileComparer(BrowseSortKey.Name, ascending: true)
            : comparer);
        // Folders precede files in both directions; descending reverses the order within each
        // group, never the order of the groups.
        sortedFolders.AddRange(filtered);
        return sortedFolders;
    }

    /// <summary>
    /// One file's comparer under <paramref name="key"/>: the key's term, then Windows-natural name
    /// tie-breaking; descending reverses the whole comparison, name ties included.
    /// </summary>
    public static Comparison<FileEntry> FileComparer(BrowseSortKey key, bool ascending)
    {
        var names = NaturalNameComparer.Instance;
        int Compare(FileEntry a, FileEntry b)
        {
            // Format compares extensions ordinally, so case matters: ".PNG" sorts before ".jpg"
            // because 'P' is below 'j'.
            int primary = key switch
            {
                BrowseSortKey.Modified => a.ModifiedUtc.CompareTo(b.ModifiedUtc),
                BrowseSortKey.Created => a.CreatedUtc.CompareTo(b.CreatedUtc),
                BrowseSortKey.Size => a.Size.CompareTo(b.Size),
                BrowseSortKey.Format => string.CompareOrdinal(a.Extension, b.Extension),
                _ => 0, // Name sorts by the tie-breaker alone
            };
            // Equal keys fall back to natural name order, so files of equal size still come out in
            // a defined order.
            return primary != 0 ? primary : names.Compare(a.Name, b.Name);
        }

        // Swapping the arguments reverses the name tie-break as well as the key.
        return ascending ? Compare : (a, b) => Compare(b, a);
    }
}
