using System.Globalization;
using Cyvobex.Core.Localization;
using SkiaSharp;

namespace Cyvobex.Core.Editing;

/// <summary>
/// Conventions for direct SkiaSharp pixel work (watermark export / live preview / markup):
/// working format RGBA/Premul in the source's color space; encoders take unpremultiplied BGRA bytes.
/// </summary>
public static class SkiaBitmaps
{
    /// <summary>Watermark default font (Microsoft YaHei).</summary>
    public const string DefaultFontFamily = "Microsoft YaHei";

    /// <summary>Working pixel format: RGBA_8888 / Premul with the given color space.</summary>
    public static SKImageInfo WorkingInfo(int width, int height, SKColorSpace colorSpace)
    {
        return new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul, colorSpace);
    }

    /// <summary>
    /// Normalize into a drawable working bitmap: always build a new bitmap in the working format and read the source pixels into it
    /// (handles color type and alpha type conversion).
    /// The result does not share the source's pixels, so the caller may safely dispose the source.
    /// </summary>
    public static SKBitmap ToWorkingFormat(SKBitmap source)
    {
        // Keeps the source color space. Only color type and alpha type are converted by
        // ReadPixels.
        var info = WorkingInfo(source.Width, source.Height, source.ColorSpace);
        var working = new SKBitmap(info);
        using var sourcePixmap = source.PeekPixels();
        using var workingPixmap = working.PeekPixels();
        // PeekPixels returns null when pixels are not directly addressable. The new bitmap is
        // disposed before throwing so it is not leaked.
        if (sourcePixmap == null || workingPixmap == null || !sourcePixmap.ReadPixels(workingPixmap))
        {
            working.Dispose();
            throw new EditingException(Loc.L("渲染失败"));
        }

        return working;
    }

    /// <summary>Copy the working pixels out to unpremultiplied BGRA bytes (top-to-bottom, no row stride) for encoding into the file.</summary>
    public static byte[] ToBgraUnpremul(SKBitmap source)
    {
        var outputInfo = new SKImageInfo(source.Width, source.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul,
            source.ColorSpace);
        // RowBytes is width × 4 with no padding, so 100×50 gives 20000 bytes.
        var bytes = new byte[outputInfo.BytesSize];
        // Pinned so the GC cannot move the array while native ReadPixels writes to its address. It
        // is freed in finally even when reading fails.
        var pinned = System.Runtime.InteropServices.GCHandle.Alloc(bytes, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            using var sourcePixmap = source.PeekPixels();
            if (sourcePixmap == null || !sourcePixmap.ReadPixels(outputInfo, pinned.AddrOfPinnedObject(), outputInfo.RowBytes))
            {
                throw new EditingException(Loc.L("渲染失败"));
            }
        }
        finally
        {
            pinned.Free();
        }

        return bytes;
    }

    /// <summary>Whether any pixel is transparent (decides whether target-format selection falls back to opaque JPEG/BMP).</summary>
    public static bool HasTransparency(SKBitmap source)
    {
        // Opaque alpha type guarantees no transparency and skips the per-pixel scan.
        if (source.AlphaType == SKAlphaType.Opaque)
        {
            return false;
        }

        using var pixmap = source.PeekPixels();
        if (pixmap == null)
        {
            // Pixels that cannot be inspected are treated as transparent, so transparency is never
            // wrongly ruled out.
            return true;
        }

        for (var y = 0; y < source.Height; y++)
        {
            for (var x = 0; x < source.Width; x++)
            {
                // Returns at the first non-255 alpha. A fully opaque image still costs a full
                // scan.
                if (pixmap.GetPixelColor(x, y).Alpha != 255)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>"#FF3B30" / "FF3B30" → RGB (with default alpha 255); returns null when unparsable.</summary>
    public static SKColor? ParseHex(string hex)
    {
        // Null becomes empty, and every '#' is removed, not just a leading one. Only exactly 6
        // digits pass, so 3-digit and 8-digit forms are rejected.
        var value = (hex ?? "").Trim().Replace("#", "");
        if (value.Length != 6 || !uint.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
        {
            return null;
        }

        // Each byte cast keeps the low 8 bits, so FF3B30 gives (255, 59, 48).
        return new SKColor((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    /// <summary>
    /// Resolve the effective typeface shared by measurement and rendering.
    /// The requested family is used only when the resolved typeface really has that family name; otherwise the default font is used.
    /// When the typeface cannot cover the text, the first missing non-whitespace codepoint selects a fallback typeface.
    /// The caller owns the returned typeface.
    /// </summary>
    public static SKTypeface ResolveTypeface(string? familyName, string text, SKFontStyle style)
    {
        SKTypeface? typeface = null;
        if (!string.IsNullOrWhiteSpace(familyName))
        {
            typeface = SKTypeface.FromFamilyName(familyName, style);
            // FromFamilyName can return a substitute family. Only an exact, case-insensitive name
            // match is accepted, and a substitute is disposed.
            if (typeface != null && !string.Equals(
                    typeface.FamilyName, familyName, StringComparison.OrdinalIgnoreCase))
            {
                typeface.Dispose();
                typeface = null;
            }
        }

        typeface ??= SKTypeface.FromFamilyName(DefaultFontFamily, style) ?? SKTypeface.Default;
        if (!string.IsNullOrEmpty(text) && !typeface.ContainsGlyphs(text))
        {
            var missing = FirstMissingCodepoint(typeface, text);
            if (missing >= 0)
            {
                // Only the first missing codepoint chooses the fallback. Other characters the
                // fallback lacks stay unrendered. The replaced typeface is disposed so the caller
                // owns exactly one.
                var fallback = SKFontManager.Default.MatchCharacter(typeface.FamilyName, style, null, missing);
                if (fallback != null)
                {
                    typeface.Dispose();
                    typeface = fallback;
                }
            }
        }

        return typeface;
    }

    /// <summary>Return the first non-whitespace codepoint that has no glyph in the typeface, or -1.</summary>
    private static int FirstMissingCodepoint(SKTypeface face, string text)
    {
        var index = 0;
        while (index < text.Length)
        {
            var codepoint = char.ConvertToUtf32(text, index);
            // Glyph id 0 means the typeface has no glyph for this codepoint.
            if (!char.IsWhiteSpace(text, index) && face.GetGlyph(codepoint) == 0)
            {
                return codepoint;
            }

            // Steps over both halves of a surrogate pair so the low half is never read as its own
            // codepoint.
            index += char.IsSurrogatePair(text, index) ? 2 : 1;
        }

        return -1;
    }
}
