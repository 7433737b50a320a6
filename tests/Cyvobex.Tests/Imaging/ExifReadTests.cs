/*
 * Writes a JPEG with a small hand-built EXIF block to a unique temp path, which Dispose deletes,
 * and checks what PhotoMetadataReader, ImageInfoReader and ExifOrientation read back. The
 * orientation value 6 swaps width and height. The out-of-range 9, once sanitized, leaves the size
 * as it is.
 */
using System.Buffers.Binary;
using System.Text;
using Cyvobex.Core.Imaging;
using Cyvobex.Core.Rename;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using SkiaSharp;
using static Cyvobex.Tests.Imaging.TestImages;

namespace Cyvobex.Tests.Imaging;

public sealed class ExifReadTests : IDisposable
{
    private readonly string path = Path.Combine(Path.GetTempPath(), $"cyvobex-exif-{Guid.NewGuid():N}.jpg");

    public void Dispose() => File.Delete(path);

    /// <summary>A 64 × 48 JPEG with an APP1 block: IFD0 (Make, Orientation 6) and the EXIF IFD
    /// (ISO 400, DateTimeOriginal, 35 mm focal length 28).</summary>
    private void WriteJpeg()
    {
        // IFD0 holds three 12-byte entries at offsets 10, 22 and 34 after its count at 8. The Make
        // string sits at 50, and its count of 8 covers the terminator. The EXIF IFD begins at 58
        // with its own count of 3.
        var tiff = Tiff(120);
        BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(8), 3);
        Entry(tiff, 10, 0x010F, 2, 8, 50);     // Make -> "Cyvocam"
        Entry(tiff, 22, 0x0112, 3, 1, 6);      // Orientation
        Entry(tiff, 34, 0x8769, 4, 1, 58);     // EXIF IFD
        Encoding.ASCII.GetBytes("Cyvocam\0").CopyTo(tiff, 50);
        BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(58), 3);
        Entry(tiff, 60, 0x8827, 3, 1, 400);    // ISO
        // The date takes 20 bytes with its terminator, which is too long to fit inside an entry,
        // so the entry points to offset 100.
        Entry(tiff, 72, 0x9003, 2, 20, 100);   // DateTimeOriginal
        Entry(tiff, 84, 0xA405, 3, 1, 28);     // FocalLengthIn35mmFilm
        Encoding.ASCII.GetBytes("2024:05:06 07:08:09\0").CopyTo(tiff, 100);
        TestImages.WriteJpeg(path, 64, 48, SKColors.Teal, tiff);
    }

    [Fact]
    public void PhotoMetadataComesFromTheExif()
    {
        WriteJpeg();

        var meta = PhotoMetadataReader.Read(path);

        Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), meta.Taken);
        Assert.Equal("Cyvocam", meta.CameraMake);
        Assert.Equal(400, meta.Iso);
        // Width and height are the stored 64 x 48, not the size after orientation.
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
