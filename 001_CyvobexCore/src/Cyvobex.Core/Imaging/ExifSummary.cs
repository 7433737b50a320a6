using System.Globalization;

namespace Cyvobex.Core.Imaging;

/// <summary>
/// 预览页右栏「EXIF 常用几项」结果：机型 / 镜头 / ISO / 光圈 / 快门 / 焦距。
/// 纯数据 record（无平台依赖），缺失字段为 null ——
/// 全缺时右栏隐藏 EXIF 区块，禁止凭空造数。
/// 字段语义：值均取原始数值，格式化由本类的静态方法提供。
/// </summary>
public sealed record ExifSummary
{
    /// <summary>机型厂商品牌（如 Nikon / Apple）。</summary>
    public string? CameraMake { get; init; }

    /// <summary>机型型号（如 NIKON Z 8 / iPhone 15 Pro）；有厂商前缀时由 <see cref="Camera"/> 去重合并。</summary>
    public string? CameraModel { get; init; }

    /// <summary>镜头型号（如 NIKKOR Z 24-70mm f/2.8）。</summary>
    public string? LensModel { get; init; }

    /// <summary>感光度 ISO（正整数档位）。</summary>
    public int? Iso { get; init; }

    /// <summary>光圈 f/n 数值（如 2.8）。格式化 = <c>f/{v:0.#}</c>。</summary>
    public double? FNumber { get; init; }

    /// <summary>
    /// 快门速度（秒）。&lt;1s 且 1/t 接近整数（相对误差 &lt;5%）或 1/t ≥ 3 时显示为 <c>1/n</c>
    /// （n = <c>Math.Round(1/t)</c>）；其余显示为一位小数秒（<c>0.#</c>）。
    /// </summary>
    public double? ExposureTimeSeconds { get; init; }

    /// <summary>镜头焦距（mm）。</summary>
    public double? FocalLengthMm { get; init; }

    /// <summary>35mm 全画幅等效焦距（mm），对应 EXIF 0xA405。</summary>
    public int? FocalLength35mm { get; init; }

    /// <summary>机型展示合成：无重复时 <c>Make + Model</c>；已有品牌前缀则返回 Model；只有一项时返回该项。全缺返回 null。</summary>
    public string? Camera
    {
        // Only the first word of the make is matched, ignoring case, so "NIKON CORPORATION" with
        // "NIKON Z 8" yields just the model.
        get
        {
            string? make = CameraMake;
            string? model = CameraModel;
            if (make is null)
                return model;
            if (model is null)
                return make;
            // 已含品牌前缀去重（许多 Model 已含品牌），避免 "Nikon Nikon Z 8" 重复。
            return model.StartsWith(make.Split(' ')[0], StringComparison.OrdinalIgnoreCase)
                ? model
                : make + " " + model;
        }
    }

    /// <summary>全字段均缺（非拍摄照片 / 非 EXIF 容器如 BMP）时右栏 EXIF 区块整体隐藏。</summary>
    public bool IsEmpty => CameraMake is null && CameraModel is null && LensModel is null
        && Iso is null && FNumber is null && ExposureTimeSeconds is null && FocalLengthMm is null && FocalLength35mm is null;

    /// <summary>快门数值格式化（&lt;1s → 1/n、其余 → 小数秒）。展示层复用，收口在模型里。</summary>
    public static string FormatExposure(double seconds)
    {
        // Zero or negative times return "0" instead of dividing by zero below.
        if (seconds <= 0)
        {
            return "0";
        }

        if (seconds < 1)
        {
            double inv = 1.0 / seconds;
            // Rounding to 1/n applies when 1/t is within 5% of a whole number, or when 1/t is at
            // least 3. So 0.004 s gives 1/250, while 0.4 s (1/t = 2.5) falls through and shows
            // "0.4".
            if (Math.Abs(inv - Math.Round(inv)) < 0.05 * inv || inv >= 3)
            {
                return "1/" + Math.Round(inv).ToString(CultureInfo.InvariantCulture);
            }
        }

        // Times of one second or more, and fractions not shown as 1/n, get one decimal with any
        // trailing zero dropped: 2.0 becomes "2".
        return Math.Round(seconds, 1).ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>光圈数值格式化（<c>f/N</c>）。展示层复用，收口在模型里。</summary>
    public static string FormatFNumber(double f) =>
        "f/" + Math.Round(f, 1).ToString("0.#", CultureInfo.InvariantCulture);
}
