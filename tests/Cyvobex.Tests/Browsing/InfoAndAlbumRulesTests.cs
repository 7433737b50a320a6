/*
 * Checks three browsing features: reading a photo's GPS coordinate and turning it into a map link,
 * reading folder facts with ImageInfoReader, and MapOpenTrial, which lets free users open the map
 * a limited number of times. The GPS test builds a TIFF block by hand, embeds it in a small JPEG
 * through TestImages, and reads it back with MetadataExtractor. The trial tests keep their count
 * in a TrialStore file, so a new instance sees the same count.
 */
using System.Buffers.Binary;
using Cyvobex.Core.Imaging;
using Cyvobex.Core.Licensing;
using SkiaSharp;
using static Cyvobex.Tests.Imaging.TestImages;

namespace Cyvobex.Tests.Browsing;

public sealed class InfoAndAlbumRulesTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("cyvobex-info-").FullName;

    public void Dispose() => Directory.Delete(dir, recursive: true);

    /// <summary>A 40 × 30 JPEG whose EXIF carries a GPS IFD at 31°14′N 121°28′E.</summary>
    private string WriteGeotaggedJpeg()
    {
        var tiff = Tiff(128);
        // Writes degrees, minutes and seconds as three rationals, d/1, m/1 and 0/1. That is six
        // little-endian 32-bit integers filling 24 bytes from at.
        void Degrees(int at, int d, int m)
        {
            int[] parts = [d, 1, m, 1, 0, 1];
            for (int i = 0; i < parts.Length; i++) BinaryPrimitives.WriteInt32LittleEndian(tiff.AsSpan(at + i * 4), parts[i]);
        }
        BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(8), 1);
        Entry(tiff, 10, 0x8825, 4, 1, 26);           // GPS IFD
        BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(26), 4);
        Entry(tiff, 28, 0x0001, 2, 2, 'N');
        // The 80 here and the 104 below are the offsets Degrees fills. The second block starts
        // right after the first one's 24 bytes.
        Entry(tiff, 40, 0x0002, 5, 3, 80);
        Entry(tiff, 52, 0x0003, 2, 2, 'E');
        Entry(tiff, 64, 0x0004, 5, 3, 104);
        Degrees(80, 31, 14);
        Degrees(104, 121, 28);

        string path = Path.Combine(dir, "geo.jpg");
        WriteJpeg(path, 40, 30, SKColors.Orange, tiff);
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
        // 31°14′ is 31 + 14/60 ≈ 31.2333, and 121°28′ is 121 + 28/60 ≈ 121.4667. Both are compared
        // to three decimals.
        Assert.Equal(31.2333, at.Latitude, 3);
        Assert.Equal(121.4667, at.Longitude, 3);
        Assert.StartsWith("https://www.openstreetmap.org/?mlat=31.23", MapLinks.OpenStreetMap(at).AbsoluteUri);
    }

    [Fact]
    public void AFolderGetsItsFactsWithoutADecodeAndAMissingPathThrows()
    {
        // A directory yields a name and a modified time but no pixel size and no decode error.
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
        // The denied open never ran the callback, so opened equals FreeLimit.
        Assert.Equal(MapOpenTrial.FreeLimit, opened);

        // Pro opens without counting; the count survives a restart.
        Assert.Equal(MapOpenResult.Opened, trial.Open(isPro: true, () => true));
        // A new instance reading zero remaining shows the used count was saved in trial.dat.
        Assert.Equal(0, new MapOpenTrial(new TrialStore(Path.Combine(dir, "trial.dat"))).RemainingCount);
    }

    [Fact]
    public void AMapThatFailsToOpenCostsNoFreeOpen()
    {
        var trial = new MapOpenTrial(new TrialStore(Path.Combine(dir, "trial.dat")));

        // A callback returning false gives Failed and leaves every free open available.
        Assert.Equal(MapOpenResult.Failed, trial.Open(isPro: false, () => false));
        Assert.Equal(MapOpenTrial.FreeLimit, trial.RemainingCount);
    }
}
