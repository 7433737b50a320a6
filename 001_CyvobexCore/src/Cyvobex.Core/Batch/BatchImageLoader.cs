/*
 * Decodes batch source images into premultiplied BGRA SkiaSharp bitmaps that carry the source's
 * embedded ICC color space, and rescales them to absolute sizes. Load decodes through
 * WicImageDecoder, either in full or bounded by a long edge, and throws EditingException when the
 * decoder returns no image. It then reads the ICC profile separately from the file's metadata and
 * passes it to ToSkia, which copies the pixels in one block. OrientedSize reads only the header,
 * and Resize converts a bitmap to the working format before resampling it.
 */
namespace Cyvobex.Core.Batch;

/// <summary>
/// 批量源图的 skia 解码：经 WicImageDecoder 解码，统一转成 Pbgra32 后整体
/// CopyPixels 进 Bgra8888 / Premul 的 SKBitmap，并附上源图嵌入的 ICC 色彩空间。
/// </summary>
public static class BatchImageLoader
{
    /// <summary>
    /// 解码源图到 Bgra8888 / Premul 的离屏 SKBitmap；色彩空间取源图嵌入的 ICC（无则 sRGB）。
    /// maxLongEdge 非空时按长边限制解码，null 时全解码。
    /// </summary>
    public static SkiaSharp.SKBitmap Load(string path, int? maxLongEdge = null, System.Threading.CancellationToken ct = default)
    {
        // A value such as 2048 selects DecodeOptions.LongEdge(2048); null selects
        // DecodeOptions.Full.
        Cyvobex.Core.Imaging.ImageDecodeResult result = maxLongEdge is { } m
            ? Cyvobex.Core.Imaging.WicImageDecoder.Decode(path, Cyvobex.Core.Imaging.DecodeOptions.LongEdge(m), ct)
            : Cyvobex.Core.Imaging.WicImageDecoder.Decode(path, Cyvobex.Core.Imaging.DecodeOptions.Full, ct);

        if (result.Image is not { } image)
        {
            // The decoder's own error description is preferred; the localized generic message is
            // used only when no error object came back.
            throw new Cyvobex.Core.Editing.EditingException(result.Error?.Describe() ?? Cyvobex.Core.Localization.Loc.L("解码失败"), null);
        }

        // Cancellation is checked once more after decoding, before the color profile is read and
        // the pixels are copied.
        ct.ThrowIfCancellationRequested();

        // ReadColorSpace returns null when there is no usable profile, and ToSkia then substitutes
        // sRGB.
        return ToSkia(image, ReadColorSpace(path));
    }

    /// <summary>
    /// 源图的【方向校正后】像素尺寸。读头失败返回 null。
    /// </summary>
    public static (int Width, int Height)? OrientedSize(string path)
    {
        Cyvobex.Core.Imaging.ImageHeader? header = Cyvobex.Core.Imaging.WicImageDecoder.ReadHeader(path).Header;

        // A null header means the header read failed, so the caller gets null instead of a size.
        return header == null ? null : (header.OrientedWidth, header.OrientedHeight);
    }

    /// <summary>
    /// WPF BitmapSource → SKBitmap：非 Pbgra32 时包一层 FormatConvertedBitmap 转成 Pbgra32，
    /// 再整体 CopyPixels 进 Bgra8888 / Premul 位图。
    /// </summary>
    public static SkiaSharp.SKBitmap ToSkia(System.Windows.Media.Imaging.BitmapSource image, SkiaSharp.SKColorSpace? colorSpace = null)
    {
        // Pbgra32 is premultiplied 32-bit BGRA, the same byte layout as Bgra8888/Premul, so the
        // copy below needs no per-pixel conversion.
        System.Windows.Media.Imaging.BitmapSource bitmap = image.Format == System.Windows.Media.PixelFormats.Pbgra32
            ? image
            : new System.Windows.Media.Imaging.FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Pbgra32, null, 0);

        int width = bitmap.PixelWidth;
        int height = bitmap.PixelHeight;
        // Skia derives the stride and buffer size from this info; for 100×50 that gives RowBytes
        // 400 and BytesSize 20000, which are passed straight to CopyPixels.
        var info = new SkiaSharp.SKImageInfo(width, height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul, colorSpace ?? SkiaSharp.SKColorSpace.CreateSrgb());
        var skia = new SkiaSharp.SKBitmap(info);

        try
        {
            bitmap.CopyPixels(new System.Windows.Int32Rect(0, 0, width, height), skia.GetPixels(), info.BytesSize, info.RowBytes);
        }
        catch
        {
            // The caller owns the bitmap only on success, so a failed copy releases the native
            // pixel memory before rethrowing.
            skia.Dispose();
            throw;
        }

        return skia;
    }

    private static SkiaSharp.SKColorSpace? ReadColorSpace(string path)
    {
        try
        {
            var contexts = Cyvobex.Core.Editing.ExifMetadata.Read(path)?.ColorContexts;

            // No profile means null, which becomes sRGB in ToSkia.
            if (contexts is not { Count: > 0 })
            {
                return null;
            }

            using var stream = contexts[0].OpenProfileStream();
            using var copy = new System.IO.MemoryStream();
            // The profile stream is copied into memory because CreateIcc takes a byte array.
            stream.CopyTo(copy);

            return SkiaSharp.SKColorSpace.CreateIcc(copy.ToArray());
        }
        catch (System.Exception)
        {
            // Any failure while reading metadata or the profile falls back to sRGB and does not
            // fail the load.
            return null;
        }
    }

    /// <summary>
    /// 按绝对宽高缩放（非比例独立 W×H）：任一边大于原图时用 Mitchell，
    /// 其余 Linear+Mipmap。源图先转成工作格式；尺寸不变时直接返回转换结果。
    /// </summary>
    public static SkiaSharp.SKBitmap Resize(SkiaSharp.SKBitmap source, int width, int height)
    {
        var info = Cyvobex.Core.Editing.SkiaBitmaps.WorkingInfo(width, height, source.ColorSpace);
        // Enlarging either axis selects Mitchell cubic sampling; for example, 800×600 to 1000×500
        // enlarges the width and uses cubic. Any size that is not larger on either axis uses
        // linear filtering with linear mipmaps.
        var quality = width > source.Width || height > source.Height
            ? new SkiaSharp.SKSamplingOptions(SkiaSharp.SKCubicResampler.Mitchell)
            : new SkiaSharp.SKSamplingOptions(SkiaSharp.SKFilterMode.Linear, SkiaSharp.SKMipmapMode.Linear);

        // This bitmap is owned here: it is returned when the size is unchanged, and otherwise
        // disposed after a successful resize or on any failure.
        var managedSource = Cyvobex.Core.Editing.SkiaBitmaps.ToWorkingFormat(source);

        try
        {
            if (width == source.Width && height == source.Height)
            {
                // Same dimensions: the converted bitmap is returned without resampling.
                return managedSource;
            }

            var resized = managedSource.Resize(info, quality);

            if (resized == null)
            {
                // A null from Resize becomes an EditingException; the catch below disposes the
                // converted source.
                throw new Cyvobex.Core.Editing.EditingException(Cyvobex.Core.Localization.Loc.L("渲染失败"), null);
            }

            // Resize produced a separate bitmap, so the converted source is no longer needed.
            managedSource.Dispose();

            return resized;
        }
        catch
        {
            managedSource.Dispose();
            throw;
        }
    }

}
