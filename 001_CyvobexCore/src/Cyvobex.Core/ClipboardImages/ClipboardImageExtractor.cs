using System.Buffers.Binary;
using System.Windows;
using System.Windows.Media.Imaging;
using Cyvobex.Core.Localization;
using SkiaSharp;

namespace Cyvobex.Core.ClipboardImages;

/// <summary>One clipboard image flavour, with its raw bytes in the clipboard's own encoding.</summary>
/// <param name="Source">Which flavour these bytes are.</param>
/// <param name="Bytes">The raw payload: PNG data for <see cref="ClipboardImageSource.Png"/>, a
/// headerless <c>BITMAPINFOHEADER</c> DIB for the DIB flavours.</param>
public sealed record ClipboardImageData(ClipboardImageSource Source, byte[] Bytes);

/// <summary>
/// Pulls an image out of the Windows clipboard, robustly enough that a screenshot which any Windows
/// app reads back is one Cyvobex reads back too.
/// </summary>
/// <remarks>
/// Why this exists: WPF's <c>Clipboard.GetImage()</c> only handles the classic <c>CF_DIB</c> flavour.
/// Screenshot tools — Snipaste among them — put a premultiplied <c>DIBV5</c> (or a PNG) on the clipboard
/// and <i>no</i> plain <c>CF_DIB</c>, so the whole image came back null even though the grid's file-drop
/// path (which doesn't decode anything) saw it fine.
/// <para>
/// Every flavour present is extracted, in the order PNG, DIBV5, CF_DIB, then WPF's synthesised Bitmap:
/// PNG is the only flavour that round-trips without the transcoding decisions a raw DIB forces, and a
/// flavour that fails to decode falls through to the next one.
/// </para>
/// </remarks>
public static partial class ClipboardImage
{
    /// <summary>The registered (case-sensitive!) name of the PNG clipboard format.</summary>
    public const string PngFormat = "PNG";
    /// <summary>The MIME-type name some clients publish instead of <see cref="PngFormat"/>.</summary>
    public const string MimePngFormat = "image/png";
    /// <summary>The registered (case-sensitive!) name of the V5 bitmap clipboard format.</summary>
    public const string DibV5Format = "Format17";

    private const int BI_RGB = 0;
    /// <summary>
    /// Compression codes from a 40-byte header; they decide how many mask bytes sit between the
    /// header and the pixels.
    /// </summary>
    private const int BI_BITFIELDS = 3;
    private const int BI_ALPHABITFIELDS = 6;

    /// <summary>
    /// Picks the flavour to read given which clipboard formats are present, or
    /// <see cref="ClipboardImageSource.None"/>.
    /// </summary>
    /// <remarks>
    /// <c>FileDrop</c> wins outright: a shell <c>CF_HDROP</c> copy carries PNG/DIB preview formats for the
    /// OS file copy to consume, and decoding those would turn "moving a file" into "inventing its
    /// contents".
    /// </remarks>
    public static ClipboardImageSource Choose(IEnumerable<string> formats) => Candidates(formats).FirstOrDefault();

    /// <summary>
    /// Every image flavour present, in the order they should be tried — the same choice as
    /// <see cref="Choose"/> plus whatever lower-fidelity fallbacks exist underneath.
    /// <para>
    /// Returns an empty list when <c>FileDrop</c> is also present (a file copy, not a pasted image).
    /// </para>
    /// </summary>
    public static IReadOnlyList<ClipboardImageSource> Candidates(IEnumerable<string> formats)
    {
        var names = new HashSet<string>(formats, StringComparer.OrdinalIgnoreCase);
        // Checked before any image flavour, so a shell file copy yields no candidates even when
        // previews are attached.
        if (names.Contains(DataFormats.FileDrop))
        {
            return Array.Empty<ClipboardImageSource>();
        }

        var ordered = new List<ClipboardImageSource>();
        // PNG first because it is the one flavour that round-trips with no metadata to lose.
        if (names.Contains(PngFormat) || names.Contains(MimePngFormat))
        {
            // Either PNG name gives one Png candidate; Extract reads "PNG" first and "image/png"
            // only when that yields nothing.
            ordered.Add(ClipboardImageSource.Png);
        }

        if (names.Contains(DibV5Format))
        {
            ordered.Add(ClipboardImageSource.DibV5);
        }

        if (names.Contains(DataFormats.Dib))
        {
            ordered.Add(ClipboardImageSource.Dib);
        }

        // Last: WPF synthesised this from one of the formats above, so it holds its own
        // re-encoding rather than the bytes anyone copied.
        if (names.Contains(DataFormats.Bitmap))
        {
            ordered.Add(ClipboardImageSource.Bitmap);
        }

        return ordered;
    }

    /// <summary>
    /// Reads every candidate flavour off <paramref name="data"/> as raw bytes (clipboard on the STA
    /// thread, decoding later on any worker).
    /// <para>
    /// All of them, because a flavour that is present and yet unusable must be able to fall through
    /// to the next one rather than ending the attempt.
    /// </para>
    /// </summary>
    public static IReadOnlyList<ClipboardImageData> Extract(IDataObject data)
    {
        var results = new List<ClipboardImageData>();
        // With autoConvert false, only the formats the source placed are listed, not the ones WPF
        // could convert to.
        foreach (ClipboardImageSource source in Candidates(data.GetFormats(false)))
        {
            try
            {
                // The Bitmap flavour is re-serialised as a DIB so that Decode treats it like
                // CF_DIB.
                byte[]? bytes = source switch
                {
                    ClipboardImageSource.Png => ReadBytes(data, PngFormat) ?? ReadBytes(data, MimePngFormat),
                    ClipboardImageSource.DibV5 => ReadBytes(data, DibV5Format),
                    ClipboardImageSource.Dib => ReadBytes(data, DataFormats.Dib),
                    ClipboardImageSource.Bitmap => data.GetData(DataFormats.Bitmap) is BitmapSource bitmap
                        ? DibFromBitmapSource(bitmap)
                        : null,
                    _ => null,
                };
                if (bytes is { Length: > 0 })
                {
                    results.Add(new ClipboardImageData(source, bytes));
                }
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
                or System.Runtime.InteropServices.ExternalException
                or InvalidOperationException
                or OutOfMemoryException)
            {
                // this flavour couldn't be read or serialized — the next candidate may still be good
            }
        }
        return results;
    }

    /// <summary>
    /// Materialises a clipboard payload as bytes. WPF can return it as a managed stream, raw bytes, or —
    /// for a <c>TYMED_HGLOBAL</c> format — a <c>MemoryStream</c>.
    /// </summary>
    private static byte[]? ReadBytes(IDataObject data, string format)
    {
        if (!data.GetDataPresent(format, autoConvert: false))
        {
            return null;
        }
        var value = data.GetData(format, autoConvert: false);
        return value switch
        {
            MemoryStream ms => ms.ToArray(),
            Stream stream => ReadAll(stream),
            byte[] bytes => bytes,
            _ => null,
        };
    }

    private static byte[] ReadAll(Stream s)
    {
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Decodes the first candidate that yields a usable image, skipping flavours that are present
    /// but break (a PNG stream that won't decode, a torn DIB header) rather than giving up while
    /// another good flavour remains.
    /// </summary>
    public static SKBitmap? Decode(IEnumerable<ClipboardImageData> candidates)
    {
        foreach (ClipboardImageData candidate in candidates)
        {
            // Only the Png source goes through the image-file decoder; every other source is
            // treated as DIB bytes.
            SKBitmap? bitmap = candidate.Source == ClipboardImageSource.Png
                ? DecodePng(candidate.Bytes)
                : DecodeDib(candidate.Bytes);
            if (bitmap is not null)
            {
                return bitmap;
            }
        }
        return null;
    }

    /// <summary>PNG bytes → a bitmap, or <c>null</c> when they're not a decodable image file.</summary>
    public static SKBitmap? DecodePng(byte[] png)
    {
        try
        {
            // Decode reports unrecognised data as null; the catch covers inputs that throw
            // instead.
            return SKBitmap.Decode(png);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The alpha type a decoded candidate must be declared with — opaque when every pixel's alpha is 0
    /// or every pixel's alpha is 255, unpremultiplied when any colour outruns its alpha, otherwise
    /// premultiplied.
    /// </summary>
    internal static SKAlphaType ClassifyAlpha(byte[] bgra)
    {
        bool allZero = true;
        bool allMax = true;
        bool colourOutrunsAlpha = false;
        // Trailing bytes short of a whole pixel are ignored. An empty array leaves both flags true
        // and classifies as Opaque.
        for (int i = 0; i + 3 < bgra.Length; i += 4)
        {
            byte a = bgra[i + 3];
            if (a != 0)
            {
                allZero = false;
            }

            if (a != 255)
            {
                allMax = false;
            }

            // Premultiplied data never has a colour channel above its alpha, so B=200 with A=100
            // proves straight alpha.
            if (bgra[i] > a || bgra[i + 1] > a || bgra[i + 2] > a)
            {
                colourOutrunsAlpha = true;
            }
        }

        // An all-zero alpha channel is read as having no alpha at all, rather than as a fully
        // transparent image.
        return allZero || allMax ? SKAlphaType.Opaque
            : colourOutrunsAlpha ? SKAlphaType.Unpremul
            : SKAlphaType.Premul;
    }

    /// <summary>
    /// Turns clipboard DIB bytes (a headerless <c>BITMAPINFOHEADER</c> block) into a bitmap: frame the
    /// block as an in-memory BMP file and let SkiaSharp decode that.
    /// </summary>
    private static SKBitmap? DecodeAsBmpFile(byte[] dib, int headerSize)
    {
        // 12 is the size of the smallest header, BITMAPCOREHEADER. The header must also lie inside
        // the payload for the field reads below.
        if (headerSize < 12 || headerSize > dib.Length)
        {
            return null; // clipboard payload smaller than its declared header
        }

        int pixelOffset = headerSize;
        if (headerSize >= 40) // new-style BITMAPINFOHEADER possibly followed by channel masks
        {
            // biBitCount, biCompression and biClrUsed sit at offsets 14, 16 and 32 of a
            // BITMAPINFOHEADER.
            int bpp = BinaryPrimitives.ReadInt16LittleEndian(dib.AsSpan(14));
            int compression = BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(16));
            int colorsUsed = BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(32));
            if (headerSize == 40)
            {
                // Only the bare 40-byte header is followed by separate masks: three for
                // BI_BITFIELDS (12 bytes) and four for BI_ALPHABITFIELDS (16). Larger headers hold
                // the masks inside.
                pixelOffset += compression == BI_BITFIELDS ? 12 : compression == BI_ALPHABITFIELDS ? 16 : 0;
            }

            // The palette holds biClrUsed RGBQUADs, or else 2^bpp entries at 8 bpp or less. For
            // example, 8 bpp with biClrUsed 0 gives 256 × 4 = 1024 bytes, with pixels at 1064.
            pixelOffset += 4 * (colorsUsed > 0 ? colorsUsed : bpp <= 8 ? 1 << bpp : 0);
        }
        else // BITMAPCOREHEADER
        {
            int bpp = BinaryPrimitives.ReadInt16LittleEndian(dib.AsSpan(10));
            pixelOffset += 3 * (bpp <= 8 ? 1 << bpp : 0); // implicit RGBTRIPLE palette
        }

        byte[] file = new byte[14 + dib.Length];
        file[0] = (byte)'B';
        file[1] = (byte)'M';
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(2), file.Length);
        // bfOffBits counts from the start of the file: a 40-byte BI_BITFIELDS header gives 14 + 40
        // + 12 = 66.
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(10), 14 + pixelOffset);
        Buffer.BlockCopy(dib, 0, file, 14, dib.Length);
        try
        {
            return SKBitmap.Decode(file);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Converts a WPF image to a self-contained top-down <c>BITMAPINFOHEADER</c> + 32-bit BGRA pixel DIB — the
    /// layout <c>CF_DIB</c> consumers expect.
    /// </summary>
    internal static byte[] DibFromBitmapSource(BitmapSource source)
    {
        // Converted to Bgra32 so that CopyPixels delivers exactly 4 bytes per pixel.
        var bgra = source.Format == System.Windows.Media.PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        int width = bgra.PixelWidth;
        int height = bgra.PixelHeight;
        // Width × 4 is always a multiple of 4, so rows need none of the DIB's row padding.
        int stride = width * 4;

        // A 40-byte header plus the pixels: a 100 × 50 image takes 40 + 20000 = 20040 bytes.
        byte[] dib = new byte[40 + (stride * height)];
        BinaryPrimitives.WriteInt32LittleEndian(dib, 40);
        BinaryPrimitives.WriteInt32LittleEndian(dib.AsSpan(4), width);
        BinaryPrimitives.WriteInt32LittleEndian(dib.AsSpan(8), -height); // negative = top-down
        BinaryPrimitives.WriteInt16LittleEndian(dib.AsSpan(12), 1);
        BinaryPrimitives.WriteInt16LittleEndian(dib.AsSpan(14), 32);
        // compression / imageSize / resolutions / colorsUsed / colorsImportant stay zero: BI_RGB
        var pixels = new byte[stride * height];
        bgra.CopyPixels(pixels, stride, 0);
        Buffer.BlockCopy(pixels, 0, dib, 40, pixels.Length);
        return dib;
    }

    /// <summary>
    /// The file name stem for a freshly pasted image: a localised label with a timestamp to the second,
    /// which sorts chronologically.
    /// </summary>
    public static string FileStem(DateTime now) =>
        Loc.Lf("粘贴的图片 {0}", now.ToString("yyyy-MM-dd HHmmss", System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// <paramref name="folder"/>'s PNG target for a pasted image, uniquified the same way every
    /// other new file is.
    /// </summary>
    public static string TargetPath(string folder, DateTime now) =>
        FileOps.FileOpsIO.UniquePath(folder, FileStem(now) + ".png", isDirectory: false);

    /// <summary>
    /// Writes <paramref name="image"/> as a PNG into <paramref name="folder"/>.
    /// <para>
    /// The target is chosen next to source files, where any program could claim the same name a moment
    /// later; when <see cref="Editing.ImageExporter.Export"/> fails and the file now exists, the
    /// collision is retried under the next suffix rather than overwriting the program's file.
    /// </para>
    /// </summary>
    public static string SaveAsPng(SKBitmap image, string folder, DateTime now)
    {
        // Four tries in all. On the last try the filter is false and the export error propagates,
        // as it also does whenever the file does not exist after a failure.
        const int attempts = 4;
        for (var attempt = 0; ; attempt++)
        {
            // Recomputed on every attempt, so the file that now exists can push the name on to the
            // next suffix.
            var path = TargetPath(folder, now);
            try
            {
                Editing.ImageExporter.Export(image, path, new Editing.ImageExportOptions { Format = Editing.ImageOutputFormat.Png });
                return path;
            }
            catch (Editing.EditingException) when (attempt < attempts - 1 && File.Exists(path))
            {
                // Lost the race for this name to some other program; take the next free one.
            }
        }
    }
}
