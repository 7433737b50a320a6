using System.Buffers.Binary;
using Cyvobex.Core.Editing;
using SkiaSharp;

namespace Cyvobex.Tests.Imaging;

/// <summary>The pictures the imaging, editing and info tests draw on or read.</summary>
public static class TestImages
{
    /// <summary>A bitmap in the editors' working format, filled with <paramref name="color"/>.</summary>
    public static SKBitmap Filled(int width, int height, SKColor color)
    {
        var bitmap = new SKBitmap(SkiaBitmaps.WorkingInfo(width, height, SKColorSpace.CreateSrgb()));
        bitmap.Erase(color);
        return bitmap;
    }

    /// <summary>A little-endian TIFF block of <paramref name="length"/> bytes whose first IFD starts at 8.</summary>
    public static byte[] Tiff(int length)
    {
        var tiff = new byte[length];
        "II*\0"u8.CopyTo(tiff);
        // Offset 8 points just past the 8-byte header. The IFD's 2-byte entry count goes there, so
        // entries start at 10. The length must be at least 8.
        BinaryPrimitives.WriteInt32LittleEndian(tiff.AsSpan(4), 8);
        return tiff;
    }

    /// <summary>Writes one 12-byte IFD entry at <paramref name="at"/>.</summary>
    public static void Entry(byte[] tiff, int at, ushort tag, ushort type, int count, int value)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(at), tag);
        BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(at + 2), type);
        BinaryPrimitives.WriteInt32LittleEndian(tiff.AsSpan(at + 4), count);
        // The last four bytes hold the value itself or, for data over four bytes, its offset; the
        // caller decides which.
        BinaryPrimitives.WriteInt32LittleEndian(tiff.AsSpan(at + 8), value);
    }

    /// <summary>Writes a <paramref name="width"/> × <paramref name="height"/> JPEG whose APP1 block carries <paramref name="tiff"/> as its EXIF.</summary>
    public static void WriteJpeg(string path, int width, int height, SKColor color, byte[] tiff)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(color);
        using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90);
        byte[] jpeg = data.ToArray();

        // The block is marker (2) + length (2) + "Exif\0\0" (6) + the TIFF. The length counts
        // itself but not the marker, so a 100-byte TIFF gives 110 bytes with a length of 108, and
        // it must stay under 65536.
        var app1 = new byte[4 + 6 + tiff.Length];
        app1[0] = 0xFF;
        app1[1] = 0xE1;
        BinaryPrimitives.WriteUInt16BigEndian(app1.AsSpan(2), (ushort)(app1.Length - 2));
        "Exif\0\0"u8.CopyTo(app1.AsSpan(4));
        tiff.CopyTo(app1, 10);
        // The APP1 block goes straight after the 2-byte start marker, ahead of the segments Skia
        // wrote.
        File.WriteAllBytes(path, [.. jpeg[..2], .. app1, .. jpeg[2..]]);
    }
}
