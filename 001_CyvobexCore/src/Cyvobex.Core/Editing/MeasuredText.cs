using SkiaSharp;

namespace Cyvobex.Core.Editing;

/// <summary>
/// A line of text measured with the typeface it will be drawn with (<see cref="SkiaBitmaps.ResolveTypeface"/>),
/// so measurement and drawing agree. Owns its font and typeface.
/// </summary>
public sealed class MeasuredText : IDisposable
{
    private readonly SKTypeface typeface;

    private MeasuredText(SKTypeface typeface, SKFont font, SKRect bounds)
    {
        this.typeface = typeface;
        Font = font;
        Bounds = bounds;
    }

    /// <summary>The font to draw the text with.</summary>
    public SKFont Font { get; }

    /// <summary>The text's box relative to its baseline origin: from 0 to the advance width, from the
    /// font's ascent (negative) to its descent. Draw at (left - Bounds.Left, top - Bounds.Top).</summary>
    public SKRect Bounds { get; }

    public static MeasuredText Create(string? familyName, string text, float size, SKFontStyle style)
    {
        var typeface = SkiaBitmaps.ResolveTypeface(familyName, text, style);
        var font = new SKFont(typeface, size) { Subpixel = true, Edging = SKFontEdging.Antialias };
        var advance = font.MeasureText(text);
        font.GetFontMetrics(out var metrics);
        return new MeasuredText(typeface, font, new SKRect(0, metrics.Ascent, advance, metrics.Descent));
    }

    public void Dispose()
    {
        Font.Dispose();
        typeface.Dispose();
    }
}
