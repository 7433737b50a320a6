/*
 * Identifies an image file's real container from its leading bytes, using the extension only for
 * RAW, and turns decode failures into ImageDecodeError values. The path-based Sniff reads up to 64
 * header bytes and passes them with the extension to the span-based Sniff. Classify takes a
 * container, such as one Sniff returned, together with a failure. The exception overload handles
 * file-system errors itself, then pulls an imaging or Media Foundation HRESULT out of the
 * exception chain and forwards it to the HRESULT overload. That overload asks an injectable
 * ExtensionCheck whether the Store extensions the container needs are present.
 */
namespace Cyvobex.Core.Imaging;

/// <summary>
/// 从文件头魔数嗅真实容器 + 把 WIC HRESULT 归类成可读的
/// <see cref="ImageDecodeError"/>（缺扩展口径按头探测的容器判，RAW 凭扩展名）。
/// HRESULT 侧从 HResult 高两字节读 facility，免引 Windows SDK。
/// </summary>
public static class ImageFormatProbe
{
    /// <summary>WINCODEC_ERR_COMPONENTNOTFOUND —— 容器未被任何已装解码器认领 = 缺扩展。</summary>
    internal const int WINCODEC_ERR_COMPONENTNOTFOUND = unchecked((int)0x88982F50);

    /// <summary>WINCODEC_ERR_BADIMAGE —— 容器认领了但数据坏。</summary>
    internal const int WINCODEC_ERR_BADIMAGE = unchecked((int)0x88982F60);

    internal const int WINCODEC_ERR_BADHEADER = unchecked((int)0x88982F61);
    internal const int WINCODEC_ERR_FRAMEMISSING = unchecked((int)0x88982F62);
    internal const int WINCODEC_ERR_BADMETADATAHEADER = unchecked((int)0x88982F63);
    internal const int WINCODEC_ERR_BADSTREAMDATA = unchecked((int)0x88982F70);
    internal const int WINCODEC_ERR_STREAMREAD = unchecked((int)0x88982F72);

    /// <summary>WINCODEC_ERR_UNKNOWNIMAGEFORMAT —— 无解码器识别。</summary>
    internal const int WINCODEC_ERR_UNKNOWNIMAGEFORMAT = unchecked((int)0x88982F07);

    /// <summary>文件头魔数 + 扩展名后缀 → 真实容器（ftyp 品牌串逐一查表）。</summary>
    public static ImageContainer Sniff(ReadOnlySpan<byte> head, string? extension)
    {
        // Raw 凭后缀表（拍摄 RAW 无统一魔数；TIFF 族魔数不能嗅 RAW）。
        if (Cyvobex.Core.Scanning.MediaTypes.IsRaw(extension ?? ""))
        {
            return ImageContainer.Raw;
        }

        // Each magic-number test checks the span length first, so a short or empty head falls
        // through to Unknown instead of indexing past the end.
        if (head.Length >= 3 && head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF)
        {
            return ImageContainer.Jpeg;
        }

        if (head.Length >= 8 && head[0] == 0x89 && head[1] == 0x50 && head[2] == 0x4E && head[3] == 0x47)
        {
            return ImageContainer.Png;
        }

        if (head.Length >= 4 && head[0] == 'G' && head[1] == 'I' && head[2] == 'F' && head[3] == '8')
        {
            return ImageContainer.Gif;
        }

        if (head.Length >= 2 && head[0] == 'B' && head[1] == 'M')
        {
            return ImageContainer.Bmp;
        }

        if (head.Length >= 4
            && ((head[0] == 'I' && head[1] == 'I' && head[2] == 0x2A && head[3] == 0x00)
                || (head[0] == 'M' && head[1] == 'M' && head[2] == 0x00 && head[3] == 0x2A)))
        {
            return ImageContainer.Tiff;
        }

        // WebP needs both markers: "RIFF" at offset 0 and "WEBP" at offset 8.
        if (head.Length >= 12 && Ascii(head, 0, "RIFF") && Ascii(head, 8, "WEBP"))
        {
            return ImageContainer.WebP;
        }

        if (head.Length >= 12 && Ascii(head, 4, "ftyp"))
        {
            // The big-endian box size is clamped to the bytes actually read, so the brand loop
            // never slices beyond the span even when the declared box is larger.
            int size = (int)Math.Min((uint)(head[0] << 24 | head[1] << 16 | head[2] << 8 | head[3]),
                (uint)head.Length);
            bool av1 = false;
            bool heif = false;
            // Major brand sits at offset 8 and compatible brands start at 16. With a declared size
            // of 32, offsets 8, 16, 20, 24 and 28 are read. A size below 12 still reads the major
            // brand, because the bound is at least 12.
            for (int at = 8; at + 4 <= Math.Max(12, size); at += 4)
            {
                if (at == 12)
                {
                    continue; // minor_version，非品牌
                }

                string brand = System.Text.Encoding.ASCII.GetString(head.Slice(at, 4));
                if (brand is "avif" or "avis")
                {
                    av1 = true;
                }
                else if (brand is "heic" or "heix" or "hevc" or "hevx" or "heim" or "heis" or "mif1" or "msf1")
                {
                    heif = true;
                }
                else if (brand == "crx ")
                {
                    return ImageContainer.Raw; // Canon CR3
                }
            }

            // AVIF takes precedence over HEIF, so a file listing both "avif" and "mif1" is routed
            // as Avif. A "crx " brand has already returned Raw inside the loop.
            if (av1)
            {
                return ImageContainer.Avif; // AVIF 路由 AV1 扩展
            }

            if (heif)
            {
                return ImageContainer.Heif;
            }
        }

        return ImageContainer.Unknown;
    }

    /// <summary>读头 64 字节嗅容器（按 后缀+头 双判）。</summary>
    public static ImageContainer Sniff(string path)
    {
        // With fewer than 64 bytes in the file, ReadAtLeast returns the shorter count instead of
        // throwing, and only head[..read] is sniffed.
        Span<byte> head = stackalloc byte[64];
        using FileStream fs = new(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, bufferSize: 1);
        int read = fs.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        return Sniff(head[..read], Path.GetExtension(path));
    }

    /// <summary>
    /// 扩展可用性判定口（按容器查商店扩展家族装没装）。生产默认 <see cref="CodecAvailability.IsInstalled"/>；
    /// 归类测试注入恒真/恒假以脱离真机扩展清单。
    /// </summary>
    public delegate bool ExtensionCheck(StoreExtension extension);

    public static ImageDecodeError Classify(ImageContainer container, int hresult, string detail,
        ExtensionCheck? isInstalled = null)
    {
        // Tests can pass a fake check; a null argument uses the real installation query.
        isInstalled ??= CodecAvailability.IsInstalled;
        // Heif and Avif each depend on two extensions, and each one is checked separately.
        StoreExtension[] needed = container switch
        {
            ImageContainer.Heif => [StoreExtension.Heif, StoreExtension.Hevc],
            ImageContainer.Avif => [StoreExtension.Heif, StoreExtension.Av1],
            ImageContainer.WebP => [StoreExtension.Webp],
            ImageContainer.Raw => [StoreExtension.Raw],
            _ => [],
        };
        // For containers that need extensions, the HRESULT does not affect the kind. Any missing
        // extension gives MissingExtension listing only the missing ones, for example Heif with
        // only Hevc absent gives [Hevc]. If all are installed, Raw becomes UnsupportedFormat and
        // the others become Corrupt.
        if (needed.Length > 0)
        {
            StoreExtension[] missing = [.. System.Linq.Enumerable.Where(needed, e => !isInstalled.Invoke(e))];
            return missing.Length > 0
                ? new ImageDecodeError(ImageDecodeErrorKind.MissingExtension, container, missing, hresult,
                    detail)
                : ImageDecodeError.Simple(
                    container == ImageContainer.Raw ? ImageDecodeErrorKind.UnsupportedFormat
                        : ImageDecodeErrorKind.Corrupt,
                    container, detail, hresult);
        }

        // Without required extensions, an unknown container or a no-decoder code means
        // UnsupportedFormat. Any other code, including BADIMAGE, is treated as Corrupt.
        bool noDecoder = hresult is WINCODEC_ERR_UNKNOWNIMAGEFORMAT or WINCODEC_ERR_COMPONENTNOTFOUND
            || container == ImageContainer.Unknown;
        return ImageDecodeError.Simple(
            noDecoder ? ImageDecodeErrorKind.UnsupportedFormat : ImageDecodeErrorKind.Corrupt,
            container, detail, hresult);
    }

    /// <summary>
    /// 按容器归类异常。IO 异常直判文件态；解码异常沿 InnerException 找 imaging / Media Foundation
    /// COM 码后判 WIC 码。无此类码的兜底：NotSupportedException 视作「组件未找到」判
    /// MissingExtension（与码判口同口径）。详情文案 = <c>异常类型名 0xHR msg</c>，msg 取首行。
    /// </summary>
    public static ImageDecodeError Classify(ImageContainer container, Exception e,
        ExtensionCheck? isInstalled = null)
    {
        // Only the first line of the message is kept, so multi-line messages produce a one-line
        // detail.
        string detail = $"{e.GetType().Name} 0x{e.HResult:X8} "
            + e.Message.Split('\n')[0];
        // Missing-file and access errors are decided before the HRESULT search, so their kinds win
        // over any imaging code in the chain.
        if (e is FileNotFoundException or DirectoryNotFoundException)
        {
            return ImageDecodeError.Simple(ImageDecodeErrorKind.NotFound, container, detail, e.HResult);
        }

        if (e is UnauthorizedAccessException)
        {
            return ImageDecodeError.Simple(ImageDecodeErrorKind.AccessDenied, container, detail, e.HResult);
        }

        // The imaging code is checked before the IOException test, so an IOException carrying a
        // WIC or Media Foundation code is classified by that code.
        int inner = InnermostImagingHResult(e);
        if (inner != 0)
        {
            return Classify(container, inner, detail, isInstalled);
        }

        if (e is IOException)
        {
            return ImageDecodeError.Simple(ImageDecodeErrorKind.IoError, container, detail, e.HResult);
        }

        // NotSupportedException is treated as COMPONENTNOTFOUND. It becomes MissingExtension only
        // when a required extension is absent, and UnsupportedFormat for containers without
        // extension requirements.
        if (e is NotSupportedException)
        {
            return Classify(container, WINCODEC_ERR_COMPONENTNOTFOUND, detail, isInstalled);
        }

        return Classify(container, e.HResult, detail, isInstalled);
    }

    /// <summary>沿 InnerException 链找首个 imaging（0x8898*）或 Media Foundation（0xC00D*）COM 码。</summary>
    private static int InnermostImagingHResult(Exception e)
    {
        for (Exception? cur = e; cur is not null; cur = cur.InnerException)
        {
            int h = cur.HResult;
            // The high 16 bits are compared as an unsigned mask, e.g. 0x88982F50 masks to
            // 0x88980000. Despite the method name, the first match walking inward from the outer
            // exception is returned.
            if ((h & 0xFFFF0000L) is 0x88980000L or 0xC00D0000L)
            {
                return h;
            }
        }

        // Zero means no match. This is safe because every code that matches has nonzero high bits.
        return 0;
    }

    /// <summary>
    /// Callers must ensure at + text.Length does not exceed s.Length, since no bounds check is done
    /// here.
    /// </summary>
    private static bool Ascii(ReadOnlySpan<byte> s, int at, string text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            if (s[at + i] != (byte)text[i])
            {
                return false;
            }
        }

        return true;
    }
}
