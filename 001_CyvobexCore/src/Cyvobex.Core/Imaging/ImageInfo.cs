using System.Collections.Generic;
using System.IO;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using Cyvobex.Core.Scanning;

namespace Cyvobex.Core.Imaging;

/// <summary>
/// Everything Cyvobex can learn about one file, combining the on-disk stats with the decoded
/// header: category, container format, pixel dimensions and orientation, camera summary,
/// location and decode error. A missing field means unknown, not blank.
/// </summary>
public sealed record ImageInfo
{
    /// <summary>Absolute path on disk.</summary>
    public required string Path { get; init; }

    /// <summary>File name without its directory.</summary>
    public required string Name { get; init; }

    public required long Size { get; init; }

    public required DateTime ModifiedUtc { get; init; }

    public required DateTime CreatedUtc { get; init; }

    /// <summary>Which container format the file is. <see cref="ImageInfoReader.Read(FileEntry)"/> takes it
    /// from the decoded header, from the decode error, or from a content sniff as a last resort.</summary>
    public ImageContainer Container { get; init; }

    /// <summary>The name of the codec the header was decoded with. Null when no header was decoded.</summary>
    public string? CodecName { get; init; }

    /// <summary>Stored pixel width, from the decoded header or, failing that, from the metadata.
    /// Null when neither gave one.</summary>
    public int? PixelWidth { get; init; }

    /// <summary><see cref="PixelWidth"/>'s counterpart. Same null semantics.</summary>
    public int? PixelHeight { get; init; }

    /// <summary>
    /// EXIF orientation (1–8); <c>1</c> (identity) when the file carries none.
    /// </summary>
    public int Orientation { get; init; } = 1;

    /// <summary>
    /// The width as displayed, with <see cref="Orientation"/> applied. Null when either pixel dimension is.
    /// </summary>
    public int? OrientedWidth
    {
        get
        {
            // Both dimensions are needed because an orientation of 5 to 8 swaps width and height.
            if (PixelWidth is not int w || PixelHeight is not int h)
            {
                return null;
            }

            return ExifOrientation.OrientedSize(w, h, Orientation).Width;
        }
    }

    /// <summary><see cref="OrientedWidth"/>'s height counterpart.</summary>
    public int? OrientedHeight
    {
        get
        {
            if (PixelWidth is not int w || PixelHeight is not int h)
            {
                return null;
            }

            return ExifOrientation.OrientedSize(w, h, Orientation).Height;
        }
    }

    /// <summary>
    /// The camera/shot summary of the file, read by <see cref="ImageInfoReader.ReadExif"/>. Null when the
    /// metadata carries no camera fields.
    /// </summary>
    public ExifSummary? Exif { get; init; }

    /// <summary>
    /// The photo's GPS coordinate. Null when the metadata carries no well-formed lat/lon pair.
    /// </summary>
    public PhotoCoordinate? Location { get; init; }

    /// <summary>
    /// Why the file could not be decoded, or null on success.
    /// </summary>
    public ImageDecodeError? DecodeError { get; init; }
}

/// <summary>Static factory for <see cref="ImageInfo"/>, built from a <see cref="FileEntry"/>
/// and <see cref="WicImageDecoder.ReadHeader"/>.</summary>
public static class ImageInfoReader
{
    /// <summary>Convenience for a caller that has a path but no <see cref="FileEntry"/>.</summary>
    public static ImageInfo Read(string path)
        => Read(FolderScanner.Entry(path) ?? throw new FileNotFoundException(path, path));

    /// <summary>
    /// Builds the record from the entry's file stats, the decoded header and the file's metadata
    /// (size fallback, orientation fallback, camera summary and GPS coordinate). Directories get the stats
    /// only; cloud-only placeholders are not decoded.
    /// </summary>
    public static ImageInfo Read(FileEntry entry)
    {
        // The file stats are filled in first, so the early returns for directories and
        // placeholders still carry path, size and times.
        ImageInfo result = new()
        {
            Path = entry.Path,
            Name = entry.Name,
            Size = entry.Size,
            ModifiedUtc = entry.ModifiedUtc,
            CreatedUtc = entry.CreatedUtc,
        };
        // A directory keeps the default Container, no codec, no dimensions and a null DecodeError.
        if (entry.IsDirectory)
        {
            return result;
        }
        // A placeholder is never opened for decoding or metadata; its DecodeError records why
        // nothing was decoded.
        if (entry.IsCloudOnly)
        {
            return result with
            {
                DecodeError = ImageDecodeError.Simple(
                    ImageDecodeErrorKind.CloudOnly, ImageContainer.Unknown, "cloud-only placeholder"),
            };
        }
        ImageHeaderResult decoded = WicImageDecoder.ReadHeader(entry.Path);
        // Starts empty so that a metadata failure leaves every metadata-derived field at its
        // fallback: no size, orientation 1, no camera summary, no location.
        IReadOnlyList<MetadataExtractor.Directory> directories = [];
        try
        {
            directories = MetadataExtractor.ImageMetadataReader.ReadMetadata(entry.Path);
        }
        catch (Exception ex) when (ex is ImageProcessingException or IOException or UnauthorizedAccessException or MetadataException)
        {
            // Unreadable metadata leaves the directory list empty; the header decode result stands.
        }
        // Only the first IFD0 and the first Exif sub-IFD are consulted; any later ones are
        // ignored.
        ExifIfd0Directory? ifd0 = directories.OfType<ExifIfd0Directory>().FirstOrDefault();
        ExifSubIfdDirectory? subIfd = directories.OfType<ExifSubIfdDirectory>().FirstOrDefault();
        // The decoded header's dimensions first; the metadata's size tags only when the header gave none.
        int? width = decoded.Header?.PixelWidth;
        int? height = decoded.Header?.PixelHeight;
        // Width alone decides the fallback, so width and height always come from the same source.
        if (width is null)
        {
            (width, height) = SizeFromMetadata(directories, subIfd);
        }
        // The header's orientation when there is a header; otherwise the sanitised EXIF tag, or 1.
        int orientation = decoded.Header is { } fmt
            ? fmt.Orientation
            : (ifd0 is not null && ifd0.TryGetInt32(ExifIfd0Directory.TagOrientation, out int exifOrientation)
                ? ExifOrientation.Sanitize(exifOrientation)
                : 1);
        // Container precedence is header, then decode error, then a sniff. The sniff opens the
        // file only when neither of the first two named a container.
        return result with
        {
            Container = decoded.Header?.Container
                ?? decoded.Error?.Container
                ?? SafeSniff(entry.Path),
            CodecName = decoded.Header?.CodecName,
            PixelWidth = width,
            PixelHeight = height,
            Orientation = orientation,
            Exif = ReadExif(ifd0, subIfd),
            Location = SafeLocation(directories),
            DecodeError = decoded.Error,
        };
    }

    /// <summary>
    /// GPS coordinate from the already-parsed metadata directories via
    /// <see cref="PhotoCoordinate.FromDirectories"/>. Null when the metadata is malformed rather than throwing.
    /// </summary>
    private static PhotoCoordinate? SafeLocation(IReadOnlyList<MetadataExtractor.Directory> dirs)
    {
        try
        {
            return PhotoCoordinate.FromDirectories(dirs);
        }
        catch (Exception ex) when (ex is MetadataException or InvalidCastException or FormatException or OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// The camera/shot summary from the already-parsed metadata directories — Make/Model from IFD0,
    /// ISO/FNumber/ExposureTime/FocalLength/LensModel/FocalLength35 from the Exif sub-IFD. Only non-empty text
    /// and positive numbers are kept. Null when the summary is empty (see <see cref="ExifSummary.IsEmpty"/>).
    /// </summary>
    internal static ExifSummary? ReadExif(ExifDirectoryBase? ifd0, ExifDirectoryBase? sub)
    {
        ExifSummary summary = new()
        {
            CameraMake = Text(ifd0, ExifIfd0Directory.TagMake),
            CameraModel = Text(ifd0, ExifIfd0Directory.TagModel),
            LensModel = Text(sub, ExifSubIfdDirectory.TagLensModel),
            Iso = sub is not null && sub.TryGetInt32(ExifSubIfdDirectory.TagIsoEquivalent, out int iso) && iso > 0
                ? iso
                : null,
            FNumber = Positive(sub, ExifSubIfdDirectory.TagFNumber),
            ExposureTimeSeconds = Positive(sub, ExifSubIfdDirectory.TagExposureTime),
            FocalLengthMm = Positive(sub, ExifSubIfdDirectory.TagFocalLength),
            FocalLength35mm = sub is not null
                && sub.TryGetInt32(ExifSubIfdDirectory.Tag35MMFilmEquivFocalLength, out int f35) && f35 > 0
                    ? f35
                    : null,
        };
        return summary.IsEmpty ? null : summary;
    }

    /// <summary>The tag's text with surrounding whitespace and trailing NULs removed, or null when that
    /// leaves nothing (or the tag is missing).</summary>
    private static string? Text(MetadataExtractor.Directory? d, int tag)
    {
        // Trimming again after removing the NULs catches padding that sat before them: "Canon
        // \0\0" becomes "Canon".
        string? v = d?.GetString(tag)?.Trim().TrimEnd('\0').Trim();
        return string.IsNullOrEmpty(v) ? null : v;
    }

    /// <summary>The tag's rational value as a double, or null when the tag is missing, has a zero
    /// denominator, or is not a positive finite number.</summary>
    private static double? Positive(MetadataExtractor.Directory? d, int tag)
    {
        // The denominator is checked before converting so that 1/0 never becomes infinity or NaN.
        if (d is not null && d.TryGetRational(tag, out Rational r) && r.Denominator != 0)
        {
            double v = r.ToDouble();
            if (v > 0 && double.IsFinite(v))
            {
                return v;
            }
        }
        return null;
    }

    /// <summary>
    /// Pixel size from the metadata when the decoder gave none: the first non-Exif directory carrying
    /// positive "Image Width" and "Image Height" tags, otherwise the Exif sub-IFD's Exif image size.
    /// </summary>
    private static (int? Width, int? Height) SizeFromMetadata(
        IReadOnlyList<MetadataExtractor.Directory> dirs, ExifDirectoryBase? sub)
    {
        foreach (MetadataExtractor.Directory dir in dirs)
        {
            // Exif directories are skipped here; the sub-IFD's Exif image size is only the final
            // fallback.
            if (dir is ExifDirectoryBase)
            {
                continue;
            }
            int? w = null;
            int? h = null;
            foreach (var tag in dir.Tags)
            {
                // Tags are matched by name rather than by tag id, so any non-Exif directory naming
                // its size tags this way qualifies.
                if (tag.Name == "Image Width" && dir.TryGetInt32(tag.Type, out int wv))
                {
                    w = wv;
                }
                else if (tag.Name == "Image Height" && dir.TryGetInt32(tag.Type, out int hv))
                {
                    h = hv;
                }
            }
            // Both values must be positive and come from the same directory; a directory with only
            // a width is passed over.
            if (w is > 0 and var wp && h is > 0 and var hp)
            {
                return (wp, hp);
            }
        }
        if (sub is not null
            && sub.TryGetInt32(ExifDirectoryBase.TagExifImageWidth, out int exifWidth)
            && sub.TryGetInt32(ExifDirectoryBase.TagExifImageHeight, out int exifHeight)
            && exifWidth > 0 && exifHeight > 0)
        {
            return (exifWidth, exifHeight);
        }
        return (null, null);
    }

    /// <summary>
    /// Content sniff of the file as a last resort; <see cref="ImageContainer.Unknown"/> when it cannot be read.
    /// </summary>
    private static ImageContainer SafeSniff(string path)
    {
        // Any exception from the sniff counts as unreadable.
        try
        {
            return ImageFormatProbe.Sniff(path);
        }
        catch
        {
            return ImageContainer.Unknown;
        }
    }
}
