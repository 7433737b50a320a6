using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvobex.Core.Localization;

/// <summary>
/// The UI languages Cyvobex supports. <see cref="AppLanguage.System"/> follows the OS culture.
/// </summary>
public enum AppLanguage
{
    System,
    ZhHans,
    ZhHant,
    En,
}

public static class AppLanguages
{
    /// <summary>
    /// Stored setting: <c>system</c>, <c>zh-Hans</c>, <c>zh-Hant</c>, <c>en</c>.
    /// </summary>
    public static string Key(AppLanguage language) => language switch
    {
        AppLanguage.System => "system",
        AppLanguage.ZhHans => "zh-Hans",
        AppLanguage.ZhHant => "zh-Hant",
        AppLanguage.En => "en",
        _ => throw new ArgumentOutOfRangeException(nameof(language)),
    };

    /// <summary>
    /// Casting to nullable makes an unknown or null key return null. Without the cast,
    /// FirstOrDefault would yield System, the enum's zero value. Matching is exact and
    /// case-sensitive, so "EN" gives null.
    /// </summary>
    public static AppLanguage? Parse(string? key)
        => All.Cast<AppLanguage?>().FirstOrDefault(l => Key(l!.Value) == key);

    /// <summary>
    /// Explicit culture for a .NET thread; <c>null</c> for <see cref="AppLanguage.System"/>
    /// (the OS culture applies).
    /// </summary>
    public static string? Code(AppLanguage language) => language switch
    {
        AppLanguage.System => null,
        _ => Key(language),
    };

    /// <summary>
    /// The language's own name, as shown in the switcher itself.
    /// </summary>
    public static string DisplayName(AppLanguage language) => language switch
    {
        AppLanguage.System => Loc.L("跟随系统"),
        AppLanguage.ZhHans => "简体中文",
        AppLanguage.ZhHant => "繁體中文",
        AppLanguage.En => "English",
        _ => language.ToString(),
    };

    /// <summary>
    /// Parse searches only this list, so a new enum member needs an entry here as well as in Key.
    /// </summary>
    public static IReadOnlyList<AppLanguage> All { get; } =
        [AppLanguage.System, AppLanguage.ZhHans, AppLanguage.ZhHant, AppLanguage.En];

    public const AppLanguage Fallback = AppLanguage.System;
}
