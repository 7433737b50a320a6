/*
 * Checks that ImageFormatProbe names an image container from its leading bytes, with the header
 * outweighing a contradicting extension. Its path overload reads the file's head. Classify turns a
 * WIC error code or an exception into an error kind. Classify's predicate says which store
 * extensions count as installed, so the missing ones can be listed.
 */
using System.Text;
using Cyvobex.Core.Imaging;

namespace Cyvobex.Tests.Imaging;

public sealed class ImageFormatProbeTests
{
    /// <summary>
    /// Builds a size-prefixed ftyp box: byte 3 holds the whole length, then come the tag, the major
    /// brand, four zero bytes and the compatible brands. Ftyp("heic", "mif1", "heic") gives 16 + 8
    /// = 24 bytes, with 24 in byte 3. The major brand must be four ASCII characters, and the box
    /// must stay under 256 bytes because the size uses one byte.
    /// </summary>
    private static byte[] Ftyp(string major, params string[] compatible)
    {
        var brands = string.Concat(compatible);
        var box = new byte[16 + brands.Length];
        box[3] = (byte)box.Length;
        Encoding.ASCII.GetBytes("ftyp" + major + "\0\0\0\0" + brands).CopyTo(box, 4);
        return box;
    }

    [Fact]
    public void SniffReadsTheContainerFromTheHeader()
    {
        Assert.Equal(ImageContainer.Jpeg, ImageFormatProbe.Sniff([0xFF, 0xD8, 0xFF, 0xE0], ".png"));
        Assert.Equal(ImageContainer.Png, ImageFormatProbe.Sniff([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A], ".jpg"));
        Assert.Equal(ImageContainer.WebP, ImageFormatProbe.Sniff(Encoding.ASCII.GetBytes("RIFF\0\0\0\0WEBPVP8 "), null));
        // The ftyp brands decide here even under a .jpg or .heic extension.
        Assert.Equal(ImageContainer.Heif, ImageFormatProbe.Sniff(Ftyp("heic", "mif1", "heic"), ".jpg"));
        Assert.Equal(ImageContainer.Avif, ImageFormatProbe.Sniff(Ftyp("avif", "mif1", "avif"), ".heic"));
        Assert.Equal(ImageContainer.Raw, ImageFormatProbe.Sniff([0x49, 0x49, 0x2A, 0x00], ".CR2")); // RAW goes by extension
        Assert.Equal(ImageContainer.Tiff, ImageFormatProbe.Sniff([0x4D, 0x4D, 0x00, 0x2A], ".tif"));
        // Unrecognised bytes give Unknown even though a .jpg extension is given.
        Assert.Equal(ImageContainer.Unknown, ImageFormatProbe.Sniff([1, 2, 3, 4], ".jpg"));
    }

    [Fact]
    public void SniffOfAFileReadsItsHead()
    {
        var path = Path.Combine(Path.GetTempPath(), $"cyvobex-probe-{Guid.NewGuid():N}.jpg");
        File.WriteAllBytes(path, Ftyp("heic", "mif1"));
        // The file is named .jpg yet holds a HEIF box, so the result comes from its content.
        try { Assert.Equal(ImageContainer.Heif, ImageFormatProbe.Sniff(path)); }
        finally { File.Delete(path); }
    }

    [Fact]
    public void MissingStoreExtensionsAreNamed()
    {
        // Only Heif is reported as installed, so the result lists Hevc alone; installed extensions
        // are left out.
        var missing = ImageFormatProbe.Classify(ImageContainer.Heif, ImageFormatProbe.WINCODEC_ERR_COMPONENTNOTFOUND, "x",
            e => e == StoreExtension.Heif);
        Assert.Equal(ImageDecodeErrorKind.MissingExtension, missing.Kind);
        Assert.Equal(new[] { StoreExtension.Hevc }, missing.RequiredExtensions);

        // When every extension is present, a bad-image code gives Corrupt rather than
        // MissingExtension.
        var installed = ImageFormatProbe.Classify(ImageContainer.Heif, ImageFormatProbe.WINCODEC_ERR_BADIMAGE, "x", _ => true);
        Assert.Equal(ImageDecodeErrorKind.Corrupt, installed.Kind);

        var unknown = ImageFormatProbe.Classify(ImageContainer.Unknown, new NotSupportedException("no decoder"), _ => true);
        Assert.Equal(ImageDecodeErrorKind.UnsupportedFormat, unknown.Kind);
        Assert.Equal(ImageDecodeErrorKind.NotFound,
            ImageFormatProbe.Classify(ImageContainer.Jpeg, new FileNotFoundException("gone")).Kind);
    }
}
