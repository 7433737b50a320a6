using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using Cyvobex.Core.Localization;
using SkiaSharp;
using WpfColorContext = System.Windows.Media.ColorContext;
using WpfPixelFormats = System.Windows.Media.PixelFormats;

namespace Cyvobex.Core.Editing;

/// <summary>
/// Encodes a working bitmap into an output format and writes it to disk: WIC encoders for the
/// common formats, SkiaSharp for WebP, and registered external encoders where present.
///
/// Both write paths share one safety rule — encode to a temp sibling
/// <c>.name.{guid}.cyvobex-tmp</c> in the destination folder, then a single same-volume move into
/// place (the temp guid keeps concurrent saves distinct).
/// </summary>
public static class ImageExporter
{
    private static readonly Guid HeifContainer = new("E1E62521-6787-405B-A339-500715B5763F");

    /// <summary>External encoders, keyed by format.</summary>
    private static readonly ConcurrentDictionary<ImageOutputFormat, IExternalImageEncoder> externalEncoders = new();

    /// <summary>
    /// Registering again for a format replaces the previous encoder.
    /// </summary>
    public static void RegisterExternalEncoder(IExternalImageEncoder encoder)
        => externalEncoders[encoder.Format] = encoder;

    public static void UnregisterExternalEncoder(ImageOutputFormat format) => externalEncoders.TryRemove(format, out _);

    /// <summary>
    /// The HEIC probe runs at most once per process, on first use.
    /// </summary>
    private static readonly Lazy<bool> heicEncoderAvailable = new(ProbeHeicEncoder);

    /// <summary>
    /// Formats the host can actually write — a registered external encoder decides for its format;
    /// otherwise HEIC only when the HEVC encoder works, AVIF never, the rest always.
    /// </summary>
    public static IReadOnlyList<ImageOutputFormat> AvailableFormats()
        => Enum.GetValues<ImageOutputFormat>().Where(IsAvailable).ToList().AsReadOnly();

    public static bool IsAvailable(ImageOutputFormat format)
    {
        // A registered encoder takes precedence for any format, including HEIC and AVIF, and
        // reports its own availability.
        if (externalEncoders.TryGetValue(format, out var external)) return external.IsAvailable;
        return format switch
        {
            ImageOutputFormat.Heic => heicEncoderAvailable.Value,
            // AVIF is only written through a registered external encoder.
            ImageOutputFormat.Avif => false,
            _ => true
        };
    }

    public static string Extension(ImageOutputFormat format) => format switch
    {
        ImageOutputFormat.Jpeg => "jpg",
        ImageOutputFormat.Png => "png",
        ImageOutputFormat.WebP => "webp",
        ImageOutputFormat.Tiff => "tiff",
        ImageOutputFormat.Gif => "gif",
        ImageOutputFormat.Bmp => "bmp",
        ImageOutputFormat.Heic => "heic",
        _ => "avif"
    };

    /// <summary>Display label for the save-format UI (JPEG and WebP have fixed spellings; the rest
    /// are the upper-cased format names).</summary>
    public static string DisplayName(ImageOutputFormat format) => format switch
    {
        ImageOutputFormat.Jpeg => "JPEG",
        ImageOutputFormat.WebP => "WebP",
        _ => format.ToString().ToUpperInvariant()
    };

    /// <summary>Output format implied by a source file — the default for Save As. Formats CyvoBex
    /// can't encode natively (RAW, SVG, …) fall back to JPEG.</summary>
    public static ImageOutputFormat FormatForSourceExtension(string extensionOrPath)
    {
        // Input with a dot is treated as a path: "a/photo.PNG" gives "png", and ".png" gives
        // "png". Input without one is taken as a bare extension. An empty or unknown extension
        // gives JPEG.
        var ext = (extensionOrPath.Contains('.') ? Path.GetExtension(extensionOrPath) : extensionOrPath)
            .TrimStart('.').ToLowerInvariant();
        return ext switch
        {
            "png" => ImageOutputFormat.Png,
            "heic" or "heif" => ImageOutputFormat.Heic,
            "webp" => ImageOutputFormat.WebP,
            "tif" or "tiff" => ImageOutputFormat.Tiff,
            "bmp" => ImageOutputFormat.Bmp,
            "gif" => ImageOutputFormat.Gif,
            "avif" => ImageOutputFormat.Avif,
            _ => ImageOutputFormat.Jpeg
        };
    }

    /// <summary>Writes <paramref name="image"/> to <paramref name="outputPath"/>. The format follows
    /// <see cref="ImageExportOptions.Format"/> (normally the extension). Re-throws platform IO
    /// failures as <see cref="EditingException"/> so the UI keeps a single catch path.</summary>
    public static void Export(SKBitmap image, string outputPath, ImageExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(options);
        if (!IsAvailable(options.Format))
            throw new EditingException(Loc.L("当前系统不支持输出此格式"));

        var fullPath = Path.GetFullPath(outputPath);
        var directory = Path.GetDirectoryName(fullPath);
        // A root path has no parent directory and fails here too.
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            throw new EditingException(Loc.L("写入文件失败"));
        if (!options.OverwriteExisting && File.Exists(fullPath))
            throw new EditingException(Loc.L("目标文件已存在"));

        var tempPath = TempPathBeside(fullPath, "cyvobex-tmp");
        try
        {
            EncodeToFile(image, tempPath, options);
            // The temp sits in the same folder, so this is a same-volume rename. When overwriting
            // is off it also fails if a file appeared after the earlier existence check.
            File.Move(tempPath, fullPath, options.OverwriteExisting);
        }
        catch (Exception ex)
        {
            TryDelete(tempPath);
            // Keep localized EditingException messages as they are; only foreign exceptions get
            // wrapped.
            if (ex is EditingException) throw;
            throw new EditingException(Loc.L("写入文件失败"), ex);
        }
    }

    /// <summary>
    /// "Save while applying rules": exports to a temp sibling, then hands it to
    /// <paramref name="replacer"/> which atomically swaps it in for the original and reports the
    /// backup. On encode failure, or when the replacer throws, the temp is deleted and the
    /// original is untouched.
    /// </summary>
    public static OriginalReplacement ExportReplacingOriginal(SKBitmap image, string originalPath, ImageExportOptions options, IOriginalFileReplacer replacer)
    {
        var fullPath = Path.GetFullPath(originalPath);
        var tempPath = TempPathBeside(fullPath, "cyvobex-new");
        // The target is a fresh guid-named path, so it must not already exist. Export makes its
        // own temp inside and moves it onto this path, so two temp files exist briefly.
        Export(image, tempPath, options with { OverwriteExisting = false });
        try
        {
            return replacer.Replace(fullPath, tempPath);
        }
        catch
        {
            TryDelete(tempPath);
            throw;
        }
    }

    /// <summary>
    /// For C:\pics\cat.png and tag "cyvobex-tmp" this gives C:\pics\.cat.{32 hex
    /// digits}.cyvobex-tmp. The original extension is dropped, and the leading dot keeps the name
    /// apart from real images.
    /// </summary>
    internal static string TempPathBeside(string fullPath, string tag) =>
        Path.Combine(Path.GetDirectoryName(fullPath)!,
            $".{Path.GetFileNameWithoutExtension(fullPath)}.{Guid.NewGuid():N}.{tag}");

    internal static void TryDelete(string path)
    {
        // Only IO and access errors are swallowed; a leftover temp is preferred to masking the
        // original failure.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* leave temp behind */ }
    }

    private static void EncodeToFile(SKBitmap image, string path, ImageExportOptions options)
    {
        // External encoders override the built-in WIC/WebP paths.
        if (externalEncoders.TryGetValue(options.Format, out var external))
        {
            external.Encode(image, path, options);
            return;
        }

        switch (options.Format)
        {
            case ImageOutputFormat.WebP:
                EncodeWebP(image, path, options);
                return;
            case ImageOutputFormat.Avif:
                throw new EditingException(Loc.L("当前系统不支持输出此格式"));
        }

        // Alpha is kept only for PNG, TIFF and GIF, and only when some pixel is actually
        // transparent. Everything else is flattened onto white.
        var keepAlpha = options.Format is (ImageOutputFormat.Png or ImageOutputFormat.Tiff or ImageOutputFormat.Gif) && SkiaBitmaps.HasTransparency(image);
        var source = ToBitmapSource(image, keepAlpha);
        var encoder = CreateWicEncoder(options);

        // Metadata / colour-context transfer: rebuild the source's EXIF and ICC
        // on the output frame. Any failure on the transfer path (WIC rejecting inline metadata
        // or tags) degrades to a plain save rather than failing the whole export.
        var sourceMetadata = options.MetadataSourcePath is null ? null : ExifMetadata.Read(options.MetadataSourcePath);
        var frameMetadata = sourceMetadata is null ? null : ExifMetadata.BuildFor(options.Format, sourceMetadata.Entries, image.Width, image.Height);
        // ICC profiles are attached only when the pixels aren't sRGB and the source actually had
        // some; sRGB output carries none.
        var colorContexts = image.ColorSpace is { IsSrgb: false } && sourceMetadata?.ColorContexts is { Count: > 0 } contexts ? contexts : null;

        // CreateNew fails rather than clobbers if the temp path somehow exists.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        try { SaveFrame(encoder, source, frameMetadata, colorContexts, stream); }
        catch (Exception) when (frameMetadata is not null || colorContexts is not null)
        {
            // Drop whatever the failed attempt wrote and retry without metadata on a fresh
            // encoder, because a WIC encoder that already holds a frame can't be saved a second
            // time. Failures on a plain save, with nothing to strip, pass straight up through the
            // filter above.
            stream.SetLength(0);
            stream.Position = 0;
            SaveFrame(CreateWicEncoder(options), source, null, null, stream);
        }
    }

    private static void SaveFrame(BitmapEncoder encoder, BitmapSource source, BitmapMetadata? metadata,
        ReadOnlyCollection<WpfColorContext>? colorContexts, Stream stream)
    {
        encoder.Frames.Add(BitmapFrame.Create(source, null, metadata, colorContexts));
        encoder.Save(stream);
    }

    private static BitmapEncoder CreateWicEncoder(ImageExportOptions options) => options.Format switch
    {
        ImageOutputFormat.Jpeg => new JpegBitmapEncoder { QualityLevel = Math.Clamp(options.Quality, 1, 100) },
        ImageOutputFormat.Png => new PngBitmapEncoder(),
        ImageOutputFormat.Tiff => new TiffBitmapEncoder(),
        ImageOutputFormat.Gif => new GifBitmapEncoder(),
        ImageOutputFormat.Bmp => new BmpBitmapEncoder(),
        ImageOutputFormat.Heic => BitmapEncoder.Create(HeifContainer),
        _ => throw new EditingException(Loc.L("当前系统不支持输出此格式"))
    };

    /// <summary>
    /// Output pixels for WIC: BGRA with straight (un-premultiplied) alpha for transparent outputs
    /// (PNG/TIFF/GIF), flattened onto white BGR for the rest.
    /// </summary>
    private static BitmapSource ToBitmapSource(SKBitmap image, bool keepAlpha)
    {
        byte[] pixels;
        if (keepAlpha)
        {
            pixels = SkiaBitmaps.ToBgraUnpremul(image);
        }
        else
        {
            // Composite onto white first so alpha-less formats see an opaque image.
            using var flattened = new SKBitmap(SkiaBitmaps.WorkingInfo(image.Width, image.Height, image.ColorSpace));
            // The working info keeps the source colour space, so flattening doesn't convert
            // colours.
            using (var canvas = new SKCanvas(flattened))
            {
                canvas.Clear(SKColors.White);
                canvas.DrawBitmap(image, 0, 0);
                canvas.Flush();
            }
            pixels = SkiaBitmaps.ToBgraUnpremul(flattened);
        }
        // The frame is written at 72 dpi; opaque outputs are converted from BGRA to BGR24.
        var bitmap = BitmapSource.Create(image.Width, image.Height, 72, 72,
            WpfPixelFormats.Bgra32, null, pixels, image.Width * 4);
        // Freezing makes the source immutable and usable from any thread. The Bgr24 conversion
        // drops the alpha channel entirely.
        var frozen = keepAlpha ? bitmap : new FormatConvertedBitmap(bitmap, WpfPixelFormats.Bgr24, null, 0);
        frozen.Freeze();
        return frozen;
    }

    private static void EncodeWebP(SKBitmap image, string path, ImageExportOptions options)
    {
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var pixmap = image.PeekPixels();
        // Quality is clamped, so 0 becomes 1 and 150 becomes 100.
        var webpOptions = new SKWebpEncoderOptions(SKWebpEncoderCompression.Lossy, Math.Clamp(options.Quality, 1, 100));
        // PeekPixels yields null when the pixels aren't directly addressable, and Encode yields
        // null on failure. Both end in the same error.
        using var lossy = pixmap?.Encode(webpOptions);
        if (lossy is null)
            throw new EditingException(Loc.L("写入文件失败"));
        lossy.SaveTo(stream);
    }

    /// <summary>One-time, process-lifetime probe: can WIC actually encode HEIC here? Do a tiny real
    /// encode to be sure.</summary>
    private static bool ProbeHeicEncoder()
    {
        try
        {
            var pixels = new byte[16 * 16 * 3];
            var source = BitmapSource.Create(16, 16, 72, 72, WpfPixelFormats.Bgr24, null, pixels, 16 * 3);
            var encoder = BitmapEncoder.Create(HeifContainer);
            encoder.Frames.Add(BitmapFrame.Create(source));
            using var sink = new MemoryStream();
            encoder.Save(sink);
            // An encode that "succeeds" with zero bytes still counts as unavailable.
            return sink.Length > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
