namespace Cyvobex.App.Shell;

/// <summary>
/// Фактура окна по теме — цельный набор, а не поодиночке взятые отличия.
/// </summary>
sealed record ShellLook(Services.ThemeKind Kind)
{
    /// <summary>
    /// Высота заголовка. 40 — по умолчанию; 54 --- под строку тулбара, зашитую в заголовок для
    /// <see cref="Services.ThemeKind.Clay"/> (<see cref="ToolbarInCaption"/> ниже): один ряд, а не два.
    /// </summary>
    public double CaptionHeight { get; init; } = 40;

    /// <summary>Все темы, кроме <see cref="Services.ThemeKind.Pop"/> и <see cref="Services.ThemeKind.Clay"/>: окно парит.</summary>
    public bool Floating { get; init; }

    /// <summary><see cref="Services.ThemeKind.Pop"/>: полоса с цветом темы.</summary>
    public bool Band { get; init; }

    /// <summary>
    /// <see cref="Services.ThemeKind.Clay"/>: тулбар --- в полосе заголовка, а не отдельным рядом под ней.
    /// </summary>
    public bool ToolbarInCaption { get; init; }

    /// <summary>Фактура окна для темы.</summary>
    public static ShellLook For(Services.ThemeKind kind) => kind switch
    {
        Services.ThemeKind.Pop => new(kind)
        {
            Band = true
        },
        Services.ThemeKind.Clay => new(kind)
        {
            ToolbarInCaption = true,
            CaptionHeight = 54
        },
        _ => new(kind) { Floating = true }
    };
}
