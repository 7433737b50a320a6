/*
 * Gives the five top-level menus fixed string IDs with headers localized on demand, and defines
 * the record that carries a menu's target, selected items and folder.
 */
using Cyvobex.App.Browser;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Shell;

/// <summary>Stable identifiers for the top-level menus.</summary>
public static class MenuIds
{
    public const string File = "file";
    public const string Edit = "edit";
    public const string View = "view";
    public const string Image = "image";
    public const string Help = "help";

    /// <summary>
    /// Headers are functions, so Loc.L runs each time a header is read. The underscore marks the
    /// access-key letter.
    /// </summary>
    internal static IReadOnlyList<(string Id, Func<string> Header)> TopLevel { get; } =
    [
        (File, () => Loc.L("文件(_F)")),
        (Edit, () => Loc.L("编辑(_E)")),
        (View, () => Loc.L("查看(_V)")),
        (Image, () => Loc.L("图片(_I)")),
        (Help, () => Loc.L("帮助(_H)"))
    ];
}

/// <summary>Binding context captured when a menu is built or opened.</summary>
public sealed record MenuContext(ContextTarget Target, IReadOnlyList<BrowserItem> Items, string? FolderPath)
{
    public object? Source { get; init; }

    /// <summary>
    /// This is null when there are no items.
    /// </summary>
    public BrowserItem? First => Items.Count > 0 ? Items[0] : null;
}
