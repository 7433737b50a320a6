using System.Buffers.Binary;
using Cyvobex.Core.Data;
using Cyvobex.Core.Imaging;
using Cyvobex.Core.Licensing;
using SkiaSharp;

namespace Cyvobex.Tests.Browsing;

public sealed class InfoAndAlbumRulesTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("cyvobex-info-").FullName;

    public void Dispose() => Directory.Delete(dir, recursive: true);

    /// <summary>A 40 × 30 JPEG whose EXIF carries a GPS IFD at 31°14′N 121°28′E.</summary>
    private string WriteGeotaggedJpeg()
    {
        using var bitmap = new SKBitmap(40, 30);
        bitmap.Erase(SKColors.Orange);
        using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90);
        byte[] jpeg = data.ToArray();

        var tiff = new byte[128];
        "II*\0"u8.CopyTo(tiff);
        BinaryPrimitives.WriteInt32LittleEndian(tiff.AsSpan(4), 8);
        void Entry(int at, ushort tag, ushort type, int count, int value)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(at), tag);
            BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(at + 2), type);
            BinaryPrimitives.WriteInt32LittleEndian(tiff.AsSpan(at + 4), count);
            BinaryPrimitives.WriteInt32LittleEndian(tiff.AsSpan(at + 8), value);
        }
        void Degrees(int at, int d, int m)
        {
            int[] parts = [d, 1, m, 1, 0, 1];
            for (int i = 0; i < parts.Length; i++) BinaryPrimitives.WriteInt32LittleEndian(tiff.AsSpan(at + i * 4), parts[i]);
        }
        BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(8), 1);
        Entry(10, 0x8825, 4, 1, 26);                 // GPS IFD
        BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(26), 4);
        Entry(28, 0x0001, 2, 2, 'N');
        Entry(40, 0x0002, 5, 3, 80);
        Entry(52, 0x0003, 2, 2, 'E');
        Entry(64, 0x0004, 5, 3, 104);
        Degrees(80, 31, 14);
        Degrees(104, 121, 28);

        var app1 = new byte[10 + tiff.Length];
        app1[0] = 0xFF;
        app1[1] = 0xE1;
        BinaryPrimitives.WriteUInt16BigEndian(app1.AsSpan(2), (ushort)(app1.Length - 2));
        "Exif\0\0"u8.CopyTo(app1.AsSpan(4));
        tiff.CopyTo(app1, 10);
        string path = Path.Combine(dir, "geo.jpg");
        File.WriteAllBytes(path, [.. jpeg[..2], .. app1, .. jpeg[2..]]);
        return path;
    }

    // ImageInfoReader.Read decodes a file's header with WIC (Windows only); here it reads what it reads
    // without decoding, and the GPS tags through the same parsing it uses.
    [Fact]
    public void TheInfoPanelsCoordinateComesFromTheGpsTags()
    {
        string path = WriteGeotaggedJpeg();

        PhotoCoordinate? at = PhotoCoordinate.FromDirectories(MetadataExtractor.ImageMetadataReader.ReadMetadata(path));

        Assert.NotNull(at);
        Assert.Equal(31.2333, at.Latitude, 3);
        Assert.Equal(121.4667, at.Longitude, 3);
        Assert.StartsWith("https://www.openstreetmap.org/?mlat=31.23", MapLinks.OpenStreetMap(at).AbsoluteUri);
    }

    [Fact]
    public void AFolderGetsItsFactsWithoutADecodeAndAMissingPathThrows()
    {
        ImageInfo info = ImageInfoReader.Read(dir);

        Assert.Equal((Path.GetFileName(dir), Directory.GetLastWriteTimeUtc(dir)), (info.Name, info.ModifiedUtc));
        Assert.Null(info.PixelWidth);
        Assert.Null(info.DecodeError);
        Assert.Throws<FileNotFoundException>(() => ImageInfoReader.Read(Path.Combine(dir, "gone.jpg")));
    }

    [Fact]
    public void TheMapOpensFreeFifteenTimesThenAsksForPro()
    {
        var trial = new MapOpenTrial(new TrialStore(Path.Combine(dir, "trial.dat")));
        int opened = 0;

        for (int i = 0; i < MapOpenTrial.FreeLimit; i++)
            Assert.Equal(MapOpenResult.Opened, trial.Open(isPro: false, () => ++opened > 0));
        Assert.Equal(MapOpenResult.RequiresPro, trial.Open(isPro: false, () => ++opened > 0));
        Assert.Equal(MapOpenTrial.FreeLimit, opened);

        // Pro opens without counting; the count survives a restart.
        Assert.Equal(MapOpenResult.Opened, trial.Open(isPro: true, () => true));
        Assert.Equal(0, new MapOpenTrial(new TrialStore(Path.Combine(dir, "trial.dat"))).RemainingCount);
    }

    [Fact]
    public void AMapThatFailsToOpenCostsNoFreeOpen()
    {
        var trial = new MapOpenTrial(new TrialStore(Path.Combine(dir, "trial.dat")));

        Assert.Equal(MapOpenResult.Failed, trial.Open(isPro: false, () => false));
        Assert.Equal(MapOpenTrial.FreeLimit, trial.RemainingCount);
    }

    [Fact]
    public void TheFreeEditionKeepsOneAlbum()
    {
        Assert.True(AlbumPolicy.CanCreateAlbum(0, isPro: false));
        Assert.False(AlbumPolicy.CanCreateAlbum(AlbumPolicy.FreeAlbumLimit, isPro: false));
        Assert.True(AlbumPolicy.CanCreateAlbum(5, isPro: true));
    }
}
