using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Cyvobex.Core.Editing;

/// <summary>One EXIF tag as WIC read it: its block ("" = IFD0, "exif", "gps"), tag number and value.</summary>
public sealed record ExifEntry(string Block, ushort Tag, object Value);

/// <summary>
/// A snapshot of a source image's EXIF tags and colour profiles, taken to be written again on an edited or
/// converted copy (<see cref="ImageExporter"/>). XMP and the embedded thumbnail are left behind.
/// </summary>
public sealed partial record ExifMetadata(IReadOnlyList<ExifEntry> Entries, ReadOnlyCollection<ColorContext>? ColorContexts)
{
    private const ushort OrientationTag = 274;
    private const ushort PixelXDimensionTag = 40962;
    private const ushort PixelYDimensionTag = 40963;

    /// <summary>Tags that describe the old file's layout (sizes, strips, pointers, compression) and must not be copied.</summary>
    private static readonly HashSet<ushort> LayoutTags =
    [
        254, 256, 257, 258, 259, 262, 273, 277, 278, 279, 284, 317, 322, 323, 324, 325, 338, 339,
        513, 514, 530, 531, 34665, 34853, 40965,
    ];

    [GeneratedRegex(@"^/\{ushort=(\d+)\}$")]
    private static partial Regex TagQuery();

    /// <summary>Reads the first frame's EXIF (IFD0, EXIF and GPS blocks) and colour contexts; null when the
    /// file cannot be decoded by WIC.</summary>
    public static ExifMetadata? Read(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation,
                BitmapCacheOption.None).Frames[0];
            var entries = new List<ExifEntry>();
            if (frame.Metadata is BitmapMetadata root && Ifd(root) is { } ifd0)
            {
                Collect(ifd0, "", entries);
                foreach (var block in new[] { "exif", "gps" })
                {
                    if (SafeQuery(ifd0, "/" + block) is BitmapMetadata sub) Collect(sub, block, entries);
                }
            }
            return new ExifMetadata(entries, frame.ColorContexts);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException
                                       or ArgumentException or InvalidOperationException or FileFormatException
                                       or System.Runtime.InteropServices.COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// Metadata for a <paramref name="width"/> × <paramref name="height"/> output in <paramref name="format"/>, or
    /// null when the format carries no EXIF through WIC (PNG, GIF, BMP, HEIC, WebP). The pixels handed in are
    /// already oriented, so the orientation is written as 1 and the pixel dimensions as the new size; a tag WIC
    /// refuses is left out.
    /// </summary>
    public static BitmapMetadata? BuildFor(ImageOutputFormat format, IReadOnlyList<ExifEntry> entries, int width, int height)
    {
        var (container, prefix) = format switch
        {
            ImageOutputFormat.Jpeg => ("jpg", "/app1/ifd"),
            ImageOutputFormat.Tiff => ("tiff", "/ifd"),
            _ => (null, null),
        };
        if (container is null || entries.Count == 0) return null;
        var metadata = new BitmapMetadata(container);
        foreach (var e in entries)
        {
            if (LayoutTags.Contains(e.Tag) && e.Block != "gps") continue;
            var value = (e.Block, e.Tag) switch
            {
                ("", OrientationTag) => (ushort)1,
                ("exif", PixelXDimensionTag) => (uint)width,
                ("exif", PixelYDimensionTag) => (uint)height,
                _ => e.Value,
            };
            var query = string.Create(CultureInfo.InvariantCulture,
                $"{prefix}{(e.Block.Length > 0 ? "/" + e.Block : "")}/{{ushort={e.Tag}}}");
            try { metadata.SetQuery(query, value); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or InvalidOperationException
                                           or System.Runtime.InteropServices.COMException)
            {
                // WIC refuses this tag's value in this container: the copy goes without it.
            }
        }
        return metadata;
    }

    /// <summary>IFD0: under APP1 in a JPEG, at the root in TIFF and HEIF.</summary>
    private static BitmapMetadata? Ifd(BitmapMetadata root) =>
        (SafeQuery(root, "/app1/ifd") ?? SafeQuery(root, "/ifd")) as BitmapMetadata;

    private static void Collect(BitmapMetadata block, string name, List<ExifEntry> entries)
    {
        foreach (var query in block)
        {
            var match = TagQuery().Match(query);
            if (!match.Success || !ushort.TryParse(match.Groups[1].Value, CultureInfo.InvariantCulture, out var tag)) continue;
            if (SafeQuery(block, query) is { } value and not BitmapMetadata) entries.Add(new ExifEntry(name, tag, value));
        }
    }

    private static object? SafeQuery(BitmapMetadata metadata, string query)
    {
        try { return metadata.ContainsQuery(query) ? metadata.GetQuery(query) : null; }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or InvalidOperationException
                                       or System.Runtime.InteropServices.COMException)
        {
            return null;
        }
    }
}
