namespace Cyvobex.App.Services;

/// <summary>The theme variants (<see cref="ThemeService"/>); a change takes effect when the window reopens.</summary>
public enum ThemeKind
{
    /// <summary>经典.</summary>
    Classic,
    /// <summary>悬浮玻璃.</summary>
    Aurora,
    /// <summary>大胆品牌.</summary>
    Pop,
    /// <summary>立体黏土.</summary>
    Clay,
}
