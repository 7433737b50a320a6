namespace Cyvobex.Core.Imaging;

/// <summary>The real container of an image file, sniffed from its header (RAW by extension).</summary>
public enum ImageContainer
{
    Unknown = 0,
    Jpeg,
    Png,
    Gif,
    Bmp,
    Tiff,
    WebP,
    Heif,
    Avif,
    Raw,
}

/// <summary>Why an image could not be opened; <see cref="ImageDecodeError.Describe"/> words it.</summary>
public enum ImageDecodeErrorKind
{
    Unknown = 0,
    NotFound,
    AccessDenied,
    CloudOnly,
    MissingExtension,
    UnsupportedFormat,
    Corrupt,
    IoError,
}

/// <summary>A codec extension the Microsoft Store offers for a container Windows cannot read by itself.</summary>
public enum StoreExtension
{
    Heif,
    Hevc,
    Av1,
    Webp,
    Raw,
}
