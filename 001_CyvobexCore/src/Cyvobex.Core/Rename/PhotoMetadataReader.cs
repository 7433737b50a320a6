/*
 * Reads photo metadata with MetadataExtractor and maps it onto PhotoMetadata: capture time with
 * fallbacks, camera make and model, lens, ISO and pixel size. Any exception while reading the file
 * yields PhotoMetadata.Empty. Each field that is missing, blank or not positive stays null.
 */
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;

namespace Cyvobex.Core.Rename;

/// <summary>从照片文件里取拍摄时间、相机、镜头和像素尺寸。像素宽也只能从文件里拿，免得为了一个变量去解码整张图。</summary>
public static class PhotoMetadataReader
{
    public static PhotoMetadata Read(string path)
    {
        IReadOnlyList<MetadataExtractor.Directory> dirs;
        // An unreadable or unsupported file falls back to the empty result instead of throwing.
        try { dirs = ImageMetadataReader.ReadMetadata(path); }
        catch (Exception) { return PhotoMetadata.Empty; }

        // Only the first IFD0 and the first SubIFD directory are used. Either may be null, and the
        // helpers accept null.
        ExifIfd0Directory? ifd0 = dirs.OfType<ExifIfd0Directory>().FirstOrDefault();
        ExifSubIfdDirectory? sub = dirs.OfType<ExifSubIfdDirectory>().FirstOrDefault();
        (int? w, int? h) = Size(dirs, sub);

        return new PhotoMetadata
        {
            // 只有这一个是拍摄那一刻的时间，DateTimeDigitized 和 DateTime 只在没有它时顶上
            Taken = Date(sub, ExifDirectoryBase.TagDateTimeOriginal)
                ?? Date(sub, ExifDirectoryBase.TagDateTimeDigitized)
                ?? Date(ifd0, ExifDirectoryBase.TagDateTime),

            CameraMake = Text(ifd0, ExifDirectoryBase.TagMake),
            CameraModel = Text(ifd0, ExifDirectoryBase.TagModel),
            Lens = Text(sub, ExifDirectoryBase.TagLensModel),
            Iso = sub is not null && sub.TryGetInt32(ExifDirectoryBase.TagIsoEquivalent, out int iso) && iso > 0
                ? iso : null,

            Width = w, Height = h,
        };
    }

    static DateTime? Date(ExifDirectoryBase? d, int tag)
    {
        try
        {
            // A year of 1 means the tag parsed to the minimum date, which is treated as no date.
            // The kind is forced to Unspecified so no time zone is implied.
            return d is not null && d.TryGetDateTime(tag, out DateTime dt) && dt.Year > 1
                ? DateTime.SpecifyKind(dt, DateTimeKind.Unspecified) : null;
        }
        catch (Exception) { return null; }
    }

    static string? Text(MetadataExtractor.Directory? d, int tag)
    {
        // Trims whitespace, then trailing NUL padding, then whitespace again, so "Canon \0\0"
        // becomes "Canon". An empty result becomes null.
        string? s = d?.GetString(tag)?.Trim().TrimEnd('\0').Trim();
        return string.IsNullOrEmpty(s) ? null : s;
    }

    /// <summary>不同格式把像素宽放在不同目录里：先找非 EXIF 目录里的 Image Width/Height，都没有再用 EXIF 里记的尺寸。</summary>
    static (int?, int?) Size(IReadOnlyList<MetadataExtractor.Directory> dirs, ExifDirectoryBase? sub)
    {
        foreach (MetadataExtractor.Directory d in dirs)
        {
            // EXIF directories are skipped here, because their sizes are only the fallback used
            // below.
            if (d is ExifDirectoryBase) continue;
            int? w = null, h = null;
            foreach (Tag t in d.Tags)
            {
                // Tags are matched by display name, so any directory that names them Image Width
                // and Image Height qualifies.
                if (t.Name == "Image Width" && d.TryGetInt32(t.Type, out int wi)) w = wi;
                else if (t.Name == "Image Height" && d.TryGetInt32(t.Type, out int hi)) h = hi;
            }
            // With nullable values, null > 0 is false, so a directory holding only one of the two
            // sizes is skipped and the search moves on.
            if (w > 0 && h > 0) return (w, h);
        }
        // Both EXIF sizes must be positive, or no size is reported at all.
        if (sub is not null && sub.TryGetInt32(ExifDirectoryBase.TagExifImageWidth, out int a)
            && sub.TryGetInt32(ExifDirectoryBase.TagExifImageHeight, out int b) && a > 0 && b > 0)
            return (a, b);
        return (null, null);
    }
}
