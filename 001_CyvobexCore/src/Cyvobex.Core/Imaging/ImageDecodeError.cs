using Cyvobex.Core.Localization;

namespace Cyvobex.Core.Imaging;

/// <summary>
/// 图片打不开的归类结果：原因类别、真实容器、需从商店安装的扩展、原始 HRESULT 与诊断详情。
/// <see cref="Describe"/> 给出面向用户的原因文案。
/// </summary>
public sealed record ImageDecodeError(
    ImageDecodeErrorKind Kind,
    ImageContainer Container,
    IReadOnlyList<StoreExtension> RequiredExtensions,
    int HResult,
    string Detail)
{
    /// <summary>不需要扩展清单的归类结果。</summary>
    public static ImageDecodeError Simple(ImageDecodeErrorKind kind, ImageContainer container, string detail,
        int hresult = 0) =>
        new(kind, container, Array.Empty<StoreExtension>(), hresult, detail);

    /// <summary>面向用户的打不开原因文案。</summary>
    public string Describe() => Kind switch
    {
        ImageDecodeErrorKind.NotFound => Loc.L("文件不存在或已被移走"),
        ImageDecodeErrorKind.AccessDenied => Loc.L("没有读取这个文件的权限"),
        ImageDecodeErrorKind.CloudOnly => Loc.L("文件只在云端，下载到本机后才能预览"),
        ImageDecodeErrorKind.MissingExtension => Loc.Lf("打开这种格式需要先从微软商店安装：{0}",
            string.Join(Loc.L("、"), RequiredExtensions.Select(ExtensionName))),
        ImageDecodeErrorKind.UnsupportedFormat => Loc.L("系统不支持这种图片格式"),
        ImageDecodeErrorKind.Corrupt => Loc.L("图片文件已损坏或不完整"),
        _ => Loc.L("读取文件时出错"),
    };

    /// <summary>商店扩展的展示名。</summary>
    public static string ExtensionName(StoreExtension e) => e switch
    {
        StoreExtension.Heif => Loc.L("HEIF 图像扩展"),
        StoreExtension.Hevc => Loc.L("HEVC 视频扩展"),
        StoreExtension.Av1 => Loc.L("AV1 视频扩展"),
        StoreExtension.Webp => Loc.L("WebP 图像扩展"),
        _ => Loc.L("Raw 图像扩展"),
    };
}
