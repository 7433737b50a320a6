using System.Buffers.Binary;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace Cyvobex.Core.ClipboardImages;

public static partial class ClipboardImage
{
    /// <summary>
    /// Clipboard DIB bytes (<c>CF_DIB</c> or <c>CF_DIBV5</c>) → a bitmap, or <c>null</c> when they hold no usable image.
    /// </summary>
    /// <remarks>
    /// 32-bit BGRA pixels are read directly and declared with the alpha type <see cref="ClassifyAlpha"/> finds:
    /// a plain <c>CF_DIB</c> leaves alpha at 0 (opaque), a screenshot's DIBV5 is premultiplied, and a BMP decoder
    /// would guess either wrong. Every other layout (palettes, 16/24-bit, odd masks) is framed as a BMP file.
    /// </remarks>
    public static SKBitmap? DecodeDib(byte[] dib)
    {
        // Shorter than a 40-byte info header: there is nothing to read directly, but if the 4-byte
        // size field is present the BMP path still gets a try.
        if (dib.Length < 40)
        {
            return dib.Length >= 4 ? DecodeAsBmpFile(dib, BinaryPrimitives.ReadInt32LittleEndian(dib)) : null;
        }

        int headerSize = BinaryPrimitives.ReadInt32LittleEndian(dib);
        int width = BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(4));
        int height = BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(8));
        int bpp = BinaryPrimitives.ReadInt16LittleEndian(dib.AsSpan(14));
        int compression = BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(16));
        int colorsUsed = BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(32));
        // Only BI_RGB, or bitfields with masks in the usual BGRA order, can be copied directly.
        // The masks at bytes 40..51 are read only when the buffer holds them.
        bool standardMasks = compression == BI_RGB
            || (compression is BI_BITFIELDS or BI_ALPHABITFIELDS && dib.Length >= 52
                && BinaryPrimitives.ReadUInt32LittleEndian(dib.AsSpan(40)) == 0x00FF0000
                && BinaryPrimitives.ReadUInt32LittleEndian(dib.AsSpan(44)) == 0x0000FF00
                && BinaryPrimitives.ReadUInt32LittleEndian(dib.AsSpan(48)) == 0x000000FF);
        if (headerSize < 40 || headerSize > dib.Length || bpp != 32 || !standardMasks)
        {
            return DecodeAsBmpFile(dib, headerSize);
        }

        // Colour table entries are 4 bytes each. A 40-byte header is followed by three masks for
        // BITFIELDS or four for ALPHABITFIELDS, e.g. 40 + 0 + 12 = pixels at 52. Larger headers
        // carry the masks inside.
        int pixelOffset = headerSize + 4 * Math.Max(colorsUsed, 0)
            + (headerSize == 40 ? compression == BI_BITFIELDS ? 12 : compression == BI_ALPHABITFIELDS ? 16 : 0 : 0);
        int rows = Math.Abs(height);
        // Kept as long so 4 × width × rows can't overflow int in the bounds check below.
        long stride = 4L * width;
        if (width <= 0 || rows == 0 || pixelOffset + stride * rows > dib.Length)
        {
            return null; // torn payload: fewer pixels than the header promises
        }

        var bgra = new byte[stride * rows];
        for (int y = 0; y < rows; y++)
        {
            int from = height > 0 ? rows - 1 - y : y; // positive height = bottom-up rows
            Buffer.BlockCopy(dib, (int)(pixelOffset + from * stride), bgra, (int)(y * stride), (int)stride);
        }

        SKAlphaType alpha = ClassifyAlpha(bgra);
        // A plain CF_DIB leaves alpha bytes at 0; forcing 255 keeps them from reading as fully
        // transparent.
        if (alpha == SKAlphaType.Opaque)
        {
            for (int i = 3; i < bgra.Length; i += 4)
            {
                bgra[i] = 255;
            }
        }

        var bitmap = new SKBitmap(new SKImageInfo(width, rows, SKColorType.Bgra8888, alpha));
        for (int y = 0; y < rows; y++)
        {
            // RowBytes may be larger than 4 × width, so rows are copied one by one instead of in a
            // single block.
            Marshal.Copy(bgra, (int)(y * stride), bitmap.GetPixels() + y * bitmap.RowBytes, (int)stride);
        }

        return bitmap;
    }
}
