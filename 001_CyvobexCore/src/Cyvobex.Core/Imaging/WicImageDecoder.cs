/*
 * Decodes image files through WPF's imaging codecs to produce headers, full or size-capped
 * bitmaps, and embedded thumbnails. Each path opens a shared-access stream, sniffs its first bytes
 * for the container type, rewinds, and then builds a decoder over frame 0 with delayed creation
 * and no caching. ReadHeader and Decode first reject cloud-only placeholders without opening the
 * file. Decode errors become classified results rather than exceptions, while cancellation is let
 * through. FitScale computes one uniform downscale ratio that both full decodes and thumbnails
 * use.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Cyvobex.Core.Scanning;

namespace Cyvobex.Core.Imaging;

/// <summary>
/// 图片加载器。一次打开流解码，返回表头 + 解码后的位图：
/// 取首帧，按目标尺寸等比缩放。
/// 解码失败不抛（见 <see cref="ImageDecodeResult.Fail"/>）；取消用 OperationCanceledException。
/// </summary>
public static class WicImageDecoder
{
    /// <summary>FileStream 读缓冲。</summary>
    private const int StreamBuffer = 65536;

    /// <summary>
    /// 读表头：仅解码帧 0 的几何/探针信息（<see cref="BitmapCacheOption.None"/>），不拿整幅像素、不常驻文件。
    /// 失败时返回原因，不吞掉。
    /// </summary>
    public static ImageHeaderResult ReadHeader(string path)
    {
        // The attribute check runs before Open, so a placeholder file is never opened.
        var cloud = CheckCloudOnly(path);
        if (cloud != null) return new ImageHeaderResult(null, cloud);

        // Declared outside the try so the catch can classify with the sniffed container when the
        // decoder fails after sniffing.
        var container = ImageContainer.Unknown;
        try
        {
            using var fs = Open(path);
            container = SniffAndRewind(fs, path);
            var decoder = BitmapDecoder.Create(fs,
                BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.DelayCreation,
                BitmapCacheOption.None);
            // Only the first frame is read; other frames of a multi-frame image are ignored.
            var frame = decoder.Frames[0];
            return new ImageHeaderResult(HeaderOf(frame, container, decoder), null);
        }
        catch (Exception ex)
        {
            // 嗅探前抛的 IO 错按 Unknown 容器归类。
            return new ImageHeaderResult(null, ImageFormatProbe.Classify(container, ex));
        }
    }

    /// <summary>
    /// 完整解码：先按 EXIF 方向换算尺寸求缩放比，缩放后再应用方向。
    /// <see cref="DecodeOptions.Full"/> 即无上限全分辨率解码。
    /// </summary>
    public static ImageDecodeResult Decode(string path, DecodeOptions? options = null, CancellationToken cancellationToken = default)
    {
        var cloud = CheckCloudOnly(path);
        if (cloud != null) return ImageDecodeResult.Fail(cloud);
        return DecodeUnchecked(path, options, cancellationToken);
    }

    /// <summary>
    /// 解码但跳过云占位检查——供已经自己探过属性的调用方用，避免每张每次重探。
    /// </summary>
    internal static ImageDecodeResult DecodeUnchecked(string path, DecodeOptions? options, CancellationToken cancellationToken)
    {
        options ??= DecodeOptions.Full;
        var container = ImageContainer.Unknown;
        try
        {
            using var fs = Open(path);
            container = SniffAndRewind(fs, path);
            var decoder = BitmapDecoder.Create(fs,
                BitmapCreateOptions.DelayCreation,
                BitmapCacheOption.None);
            var frame = decoder.Frames[0];
            var header = HeaderOf(frame, container, decoder);
            // This is the only cancellation checkpoint in this method: after the header is read
            // and before scaling and pixel loading.
            cancellationToken.ThrowIfCancellationRequested();

            // With orientation off, the value 1 (EXIF "normal") is used, so sizing and Apply leave
            // the image unrotated.
            var orientation = options.ApplyOrientation ? header.Orientation : 1;
            var (orientedWidth, orientedHeight) = ExifOrientation.OrientedSize(header.PixelWidth, header.PixelHeight, orientation);
            // Example: 4000×3000 capped at 1000×1000 gives width ratio 0.25 and height ratio
            // 0.333; the minimum, 0.25, yields 1000×750.
            var ratio = FitScale(orientedWidth, orientedHeight, options.MaxWidth, options.MaxHeight);
            BitmapSource source = frame;
            // The ratio is never above 1, so small images are never enlarged.
            if (ratio < 1)
            {
                source = new TransformedBitmap(frame, new ScaleTransform(ratio, ratio));
            }
            // 流关闭前由 ExifOrientation.Apply 把像素载入内存并冻结（BitmapCacheOption.None 只管到这里）。
            return new ImageDecodeResult(ExifOrientation.Apply(source, orientation), header, null);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Container stays Unknown if Open or the sniff threw.
            return ImageDecodeResult.Fail(ImageFormatProbe.Classify(container, ex));
        }
    }

    /// <summary>
    /// 嵌入式缩略图快速读取（<see cref="BitmapDecoder.Thumbnail"/> / <see cref="BitmapFrame.Thumbnail"/>）+ 顺带返回表头。
    /// 不触发全分辨率解码；取不到返回 null。
    /// </summary>
    public static BitmapSource? ReadEmbeddedThumbnail(string path, int maxPixelSize, out ImageHeader? header)
    {
        header = null;
        try
        {
            // 16KB 缓冲：这条路只走表头 + 嵌入缩略图区段，顺序读 64KB 默认值就读过头了。
            using var fs = Open(path, bufferSize: 16 * 1024);
            var container = SniffAndRewind(fs, path);
            var decoder = BitmapDecoder.Create(fs,
                BitmapCreateOptions.DelayCreation,
                BitmapCacheOption.None);
            var frame = decoder.Frames[0];
            header = HeaderOf(frame, container, decoder);

            // The frame's own thumbnail is preferred over the container-level one.
            var thumbnail = frame.Thumbnail ?? decoder.Thumbnail;
            if (thumbnail is null || thumbnail.PixelWidth <= 0) return null;
            // 嵌入缩略图本身已是小图：仅在超出 maxPixelSize 时缩放，再应用 EXIF 方向。

            var ratio = FitScale(thumbnail.PixelWidth, thumbnail.PixelHeight, maxPixelSize, maxPixelSize);
            BitmapSource result = thumbnail;
            if (ratio < 1)
            {
                result = new TransformedBitmap(thumbnail, new ScaleTransform(ratio, ratio));
            }
            // 同上：返回前已载入内存并冻结，不再读已关闭的流。
            return ExifOrientation.Apply(result, header.Orientation);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure gives null; header may already be set if the failure happened after
            // HeaderOf.
            return null;
        }
    }

    /// <summary>缩放比例裁剪：maxWidth/maxHeight &lt;= 0（或 null）= 不限；已经够小就 1.0。</summary>
    internal static double FitScale(int width, int height, int? maxWidth, int? maxHeight)
    {
        double ratio = 1;
        // A null or non-positive maximum leaves that axis unconstrained; a side already within its
        // limit keeps the ratio at 1.
        if (maxWidth is > 0 && width > maxWidth.Value) ratio = Math.Min(ratio, (double)maxWidth.Value / width);
        if (maxHeight is > 0 && height > maxHeight.Value) ratio = Math.Min(ratio, (double)maxHeight.Value / height);
        return ratio;
    }

    private static ImageHeader HeaderOf(BitmapFrame frame, ImageContainer container, BitmapDecoder? dec) =>
        new(frame.PixelWidth, frame.PixelHeight, ExifOrientation.Read(frame), container, SafeCodecName(dec));

    private static string? SafeCodecName(BitmapDecoder? dec)
    {
        // CodecInfo access can throw for some decoders; the name then becomes null instead of
        // failing the header.
        try { return dec?.CodecInfo?.FriendlyName; }
        catch { return null; }
    }

    // 共享读写 + 删除：避免外部程序写了一半的文件把扫描卡死。
    // 缓冲可调：默认 64KB，嵌入缩略图路径用 16KB。
    private static FileStream Open(string path, int bufferSize = StreamBuffer) => new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, bufferSize);

    /// <summary>嗅探容器后把流位置复位到 0，后续 <see cref="BitmapDecoder.Create(Stream, BitmapCreateOptions, BitmapCacheOption)"/> 照常从头读。</summary>
    private static ImageContainer SniffAndRewind(FileStream fs, string path)
    {
        // 64 bytes on the stack; a shorter file reads fewer, and only the bytes actually read are
        // passed to Sniff.
        Span<byte> buffer = stackalloc byte[64];
        // throwOnEndOfStream false lets files shorter than 64 bytes through without an exception.
        var read = fs.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
        // Without this rewind the decoder would start reading at byte 64 and miss the file
        // signature.
        fs.Position = 0;
        return ImageFormatProbe.Sniff(buffer[..read], Path.GetExtension(path));
    }

    /// <summary>
    /// OneDrive/iCloud 仅在线占位：直接打开会触发下载（扫描线程卡死 + 突然联网），必须短路。
    /// 仅存云端还意味着离线不可读——另起一类（<see cref="ImageDecodeErrorKind.CloudOnly"/>），不算"坏图"。
    /// </summary>
    private static ImageDecodeError? CheckCloudOnly(string path)
    {
        // If reading attributes fails, the result is None, the file is not treated as cloud-only,
        // and decoding proceeds.
        if (!CloudFiles.IsCloudOnly(SafeAttributes(path))) return null;
        return ImageDecodeError.Simple(ImageDecodeErrorKind.CloudOnly, ImageContainer.Unknown, "cloud-only placeholder");
    }

    // 取属性失败按无属性处理。
    private static FileAttributes SafeAttributes(string path)
    {
        try { return File.GetAttributes(path); }
        catch { return FileAttributes.None; }
    }
}
