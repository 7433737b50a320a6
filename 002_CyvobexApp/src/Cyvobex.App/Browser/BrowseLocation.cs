namespace Cyvobex.App.Browser;

/// <summary>Somewhere the browser can show: a folder, an album, or what a
/// registered <see cref="IBrowseSource"/> understands. History and "is this
/// current" compare <see cref="Key"/>.</summary>
public abstract record BrowseLocation
{
    /// <summary>Identity of the place (not of its name).</summary>
    public abstract string Key { get; }

    /// <summary>What the address bar shows when the place is not a path.</summary>
    public abstract string DisplayName { get; }
}

/// <summary>A folder on disk.</summary>
public sealed record FolderLocation(string Path) : BrowseLocation
{
    /// <summary>Case-insensitive, with the trailing separator collapsed, so <c>F:\</c>
    /// and <c>F:</c> or <c>C:\A\</c> and <c>c:\a</c> are one place.</summary>
    public override string Key => "folder:" + Path.TrimEnd('\\', '/').ToUpperInvariant();

    /// <summary>
    /// Trimming first keeps the leaf visible: "C:\Photos\" shows "Photos". A drive root like "F:\"
    /// trims to "F:", which has no leaf, so the whole path is shown.
    /// </summary>
    public override string DisplayName => System.IO.Path.GetFileName(Path.TrimEnd('\\', '/')) is { Length: > 0 } leaf ? leaf : Path;
}

/// <summary>An album. The key comes from the id, so renaming keeps the location.</summary>
public sealed record AlbumLocation(long Id, string Name) : BrowseLocation
{
    /// <summary>
    /// Only the id makes up the key, so two locations for the same album with different names are
    /// one place to history.
    /// </summary>
    public override string Key => "album:" + Id;

    public override string DisplayName => Name;
}
