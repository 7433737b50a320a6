using System.Buffers.Binary;
using System.Text;
using Cyvobex.Core.Imaging;
using Cyvobex.Core.Rename;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using SkiaSharp;

namespace Cyvobex.Tests.Imaging;

public sealed class ExifReadTests : IDisposable
{
    private readonly string path = Path.Combine(Path.GetTempPath(), $"cyvobex-exif-{Guid.NewGuid():N}.jpg");

    public void Dispose() => File.Delete(path);

    /// <summary>A 64 × 48 JPEG with an APP1 block: IFD0 (Make, Orientation 6) and the EXIF IFD
    /// (ISO 400, DateTimeOriginal, 35 mm focal length 28).</summary>
    private void WriteJpeg()
    {
        using var bitmap = new SKBitmap(64, 48);
        bitmap.Erase(SKColors.Teal);
        using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90);
        var jpeg = data.ToArray();

        var tiff = new byte[120];
        "II*\0"u8.CopyTo(tiff);
        BinaryPrimitives.WriteInt32LittleEndian(tiff.AsSpan(4), 8);
        void Entry(int at, ushort tag, ushort type, int count, int value)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(at), tag);
            BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(at + 2), type);
            BinaryPrimitives.WriteInt32LittleEndian(tiff.AsSpan(at + 4), count);
            BinaryPrimitives.WriteInt32LittleEndian(tiff.AsSpan(at + 8), value);
        }
        BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(8), 3);
        Entry(10, 0x010F, 2, 8, 50);     // Make -> "Cyvocam"
        Entry(22, 0x0112, 3, 1, 6);      // Orientation
        Entry(34, 0x8769, 4, 1, 58);     // EXIF IFD
        Encoding.ASCII.GetBytes("Cyvocam\0").CopyTo(tiff, 50);
        BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(58), 3);
        Entry(60, 0x8827, 3, 1, 400);    // ISO
        Entry(72, 0x9003, 2, 20, 100);   // DateTimeOriginal
        Entry(84, 0xA405, 3, 1, 28);     // FocalLengthIn35mmFilm
        Encoding.ASCII.GetBytes("2024:05:06 07:08:09\0").CopyTo(tiff, 100);

        var app1 = new byte[4 + 6 + tiff.Length];
        app1[0] = 0xFF;
        app1[1] = 0xE1;
        BinaryPrimitives.WriteUInt16BigEndian(app1.AsSpan(2), (ushort)(app1.Length - 2));
        "Exif\0\0"u8.CopyTo(app1.AsSpan(4));
        tiff.CopyTo(app1, 10);
        File.WriteAllBytes(path, [.. jpeg[..2], .. app1, .. jpeg[2..]]);
    }

    [Fact]
    public void PhotoMetadataComesFromTheExif()
    {
        WriteJpeg();

        var meta = PhotoMetadataReader.Read(path);

        Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), meta.Taken);
        Assert.Equal("Cyvocam", meta.CameraMake);
        Assert.Equal(400, meta.Iso);
        Assert.Equal((64, 48), (meta.Width, meta.Height));
    }

    [Fact]
    public void InfoPanelSummaryAndOrientationComeFromTheExif()
    {
        WriteJpeg();
        var dirs = ImageMetadataReader.ReadMetadata(path);
        var ifd0 = dirs.OfType<ExifIfd0Directory>().Single();

        var summary = ImageInfoReader.ReadExif(ifd0, dirs.OfType<ExifSubIfdDirectory>().Single());

        Assert.NotNull(summary);
        Assert.Equal((28, 400), (summary.FocalLength35mm, summary.Iso));
        Assert.True(ifd0.TryGetInt32(ExifDirectoryBase.TagOrientation, out var orientation));
        Assert.Equal((48, 64), ExifOrientation.OrientedSize(64, 48, ExifOrientation.Sanitize(orientation)));
        Assert.Equal((64, 48), ExifOrientation.OrientedSize(64, 48, ExifOrientation.Sanitize(9)));
    }
}
