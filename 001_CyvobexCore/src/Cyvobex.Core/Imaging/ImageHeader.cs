namespace Cyvobex.Core.Imaging;

/// <summary>What the pixel data says about itself, with no conclusion drawn. <see cref="Orientation"/>
/// is the raw EXIF value and is <i>not</i> applied; see <see cref="ExifOrientation"/>.</summary>
public sealed record ImageHeader(int PixelWidth, int PixelHeight, int Orientation, ImageContainer Container, string? CodecName)
{
    /// <summary>The size the image will have once oriented. Does not decode anything.</summary>
    public int OrientedWidth => ExifOrientation.OrientedSize(PixelWidth, PixelHeight, Orientation).Width;
    /// <inheritdoc cref="OrientedWidth"/>
    public int OrientedHeight => ExifOrientation.OrientedSize(PixelWidth, PixelHeight, Orientation).Height;
}

/// <summary>How to bring an image into memory.</summary>
public sealed record DecodeOptions
{
    /// <summary>Cap the decoded width. Null and null mean full size.</summary>
    public int? MaxWidth { get; init; }

    /// <summary>Cap the decoded height.</summary>
    public int? MaxHeight { get; init; }

    /// <summary>Bake the EXIF orientation into the pixels.</summary>
    public bool ApplyOrientation { get; init; } = true;

    /// <summary>The full image.</summary>
    public static DecodeOptions Full { get; } = new();

    /// <summary>Fit within a preview budget.</summary>
    public static DecodeOptions Fit(int maxWidth, int maxHeight) => new() { MaxWidth = maxWidth, MaxHeight = maxHeight };

    /// <summary>A square bound on the longest side, the thumbnail case.</summary>
    public static DecodeOptions LongEdge(int maxPixelSize) => new() { MaxWidth = maxPixelSize, MaxHeight = maxPixelSize };
}

/// <summary>A decoded image, or the error that stopped it.</summary>
public sealed record ImageDecodeResult(
    System.Windows.Media.Imaging.BitmapSource? Image,
    ImageHeader? Header,
    ImageDecodeError? Error)
{
    public bool Succeeded => Image is not null;

    internal static ImageDecodeResult Fail(ImageDecodeError e) => new(null, null, e);
}

/// <summary>A header read, or the error that stopped it.</summary>
public sealed record ImageHeaderResult(ImageHeader? Header, ImageDecodeError? Error);
