/*
 * Holds one immutable set of batch export options and derives from them the fields written to the
 * batch log. OperationSummary turns the enabled steps into a comma-separated operation list.
 * ParametersJson records only the settings that actually take effect as a JSON object. SaveMode
 * and IsReplacing reduce the destination choice to the overwrite/copy flag. The format and enum
 * helpers produce stable lowercase keys, so changing interface text does not change what is
 * logged.
 */
using System.Text.Json;
using Cyvobex.Core.Editing;

namespace Cyvobex.Core.Batch;

/// <summary>
/// 批量处理的输出参数（一次写进日志的「处理参数」字段）。默认值即界面初始值。
///
/// 批量导出只是把「导出」那一步机械地套在每张图上——转格式、按长边/宽/高缩小、
/// 重命名、水印、微调都复用导出图层的同一套规则，不另起一份实现。
/// </summary>
public sealed record BatchSettings
{
    /// <summary>null = 保持原格式。</summary>
    public ImageOutputFormat? Format { get; init; }
    /// <summary>
    /// Stored as a whole number but logged divided by 100, so the default 85 is written as 0.85.
    /// </summary>
    public int Quality { get; init; } = 85;

    /// <summary>有损格式下也坚持用新编码器重压一遍（否则沿用原图字节，质量滑块对它没有意义）。</summary>
    public bool RecompressOriginal { get; init; }

    public BatchResizeMode ResizeMode { get; init; }
    /// <summary>
    /// Read only when ResizeMode is not None; otherwise it is left out of the log.
    /// </summary>
    public int ResizeValue { get; init; } = 1920;

    public bool RenameEnabled { get; init; }
    public string RenamePrefix { get; init; } = "";
    public int RenameStartNumber { get; init; } = 1;
    /// <summary>
    /// FormatNumber clamps this to 1..6 digits, so 0 behaves as 1 and 9 behaves as 6.
    /// </summary>
    public int RenameDigits { get; init; } = 3;

    public BatchDestination Destination { get; init; }
    /// <summary>
    /// Only consulted when Destination is OriginalFolder; any other destination produces a copy
    /// regardless of this value.
    /// </summary>
    public BatchOriginalMode OriginalMode { get; init; } = BatchOriginalMode.Replace;
    public string OutputFolder { get; init; } = "";

    public WatermarkSettings Watermark { get; init; } = new();

    /// <summary>微调层开关；关闭即便有旋转/亮度也不该压进文件。</summary>
    public bool AdjustmentsEnabled { get; init; }
    /// <summary>与导出图层同型的微调值（沿用原对比度/饱和度/RGB/伽马…推送链），不另起一份。</summary>
    public ImageAdjustments Adjustments { get; init; } = ImageAdjustments.Identity;

    /// <summary>微调层有实际变化才值得进入批量（开关开着但全是默认值 = 没做任何事）。</summary>
    public bool IsAdjusting => AdjustmentsEnabled && !Adjustments.IsIdentity;

    /// <summary>覆盖原图：只有「存到原位置」这一档才 true。</summary>
    public bool IsReplacing => Destination == BatchDestination.OriginalFolder && OriginalMode == BatchOriginalMode.Replace;

    /// <summary>日志 save_mode 字段的值集合：覆盖原图记 overwrite（与单张导出同名），其余记 copy。</summary>
    public string SaveMode => IsReplacing ? "overwrite" : "copy";

    /// <summary>会不会动画质有损压缩。</summary>
    public static bool IsLossy(ImageOutputFormat format) =>
        format is ImageOutputFormat.Jpeg or ImageOutputFormat.WebP or ImageOutputFormat.Avif or ImageOutputFormat.Heic;

    /// <summary>
    /// Jpeg is special-cased to the short label "JPG"; every other concrete format takes
    /// ImageExporter's display name.
    /// </summary>
    public static string FormatTitle(ImageOutputFormat? format) => format switch
    {
        null => Localization.Loc.L("保持原格式"),
        ImageOutputFormat.Jpeg => "JPG",
        var f => ImageExporter.DisplayName(f.Value),
    };

    /// <summary>
    /// Formats not listed fall back to the lowercased enum name, so Avif becomes "avif".
    /// </summary>
    private static string FormatKey(ImageOutputFormat? format) => format switch
    {
        null => "original",
        ImageOutputFormat.Jpeg => "jpeg",
        ImageOutputFormat.WebP => "webp",
        var f => f.ToString()!.ToLowerInvariant(),
    };

    // 一律走稳定的英文键，与数据库里的 enum 键同一套（改界面文字不影响日志）
    private static string Key<T>(T value) where T : Enum
    {
        var s = value.ToString();
        // Only the first character is lowered, so OriginalFolder becomes "originalFolder",
        // matching camelCase keys.
        return char.ToLowerInvariant(s[0]) + s[1..];
    }

    /// <summary>日志里的「操作类型」。只导出、不做任何处理时退回 export。</summary>
    public string OperationSummary
    {
        get
        {
            var ops = new List<string>();
            if (Format is not null) ops.Add("convert");
            if (ResizeMode != BatchResizeMode.None) ops.Add("resize");
            // Compress is recorded when recompression is forced or the target format is lossy;
            // keeping the original format without recompression adds no compress entry.
            if ((!RecompressOriginal && Format is { } f && IsLossy(f)) || RecompressOriginal) ops.Add("compress");
            if (RenameEnabled) ops.Add("rename");
            if (Watermark.IsActive) ops.Add("watermark");
            if (IsAdjusting) ops.Add("adjust");
            if (ops.Count == 0) ops.Add("export");
            // Entries keep a fixed order, e.g. JPEG plus resize gives "convert,resize,compress".
            return string.Join(",", ops);
        }
    }

    /// <summary>日志「处理参数」：格式、去向，以及实际生效的各项设置。</summary>
    public string ParametersJson
    {
        get
        {
            var p = new Dictionary<string, object>
            {
                ["format"] = FormatKey(Format),
                ["destination"] = Key(Destination),
            };
            // originalMode is meaningful only when saving beside the original, so it is omitted
            // for other destinations.
            if (Destination == BatchDestination.OriginalFolder) p["originalMode"] = Key(OriginalMode);
            // Uses the same lossy-or-forced rule as the compress entry, so quality appears exactly
            // when compress does.
            if ((Format is { } f && IsLossy(f)) || RecompressOriginal) p["quality"] = Quality / 100d;
            if (ResizeMode != BatchResizeMode.None)
            {
                p["resizeMode"] = Key(ResizeMode);
                p["resizeValue"] = ResizeValue;
            }
            if (RenameEnabled)
            {
                p["renamePrefix"] = RenamePrefix;
                p["renameStartNumber"] = RenameStartNumber;
                p["renameDigits"] = RenameDigits;
            }
            // Only the layer count is logged, not the layer contents.
            if (Watermark.IsActive) p["watermarkLayers"] = Watermark.Layers.Count;
            if (IsAdjusting)
            {
                var a = Adjustments;
                // Quarter turns become degrees, e.g. 3 turns is logged as 270.
                if (a.NormalizedQuarterTurns != 0) p["rotationDegrees"] = a.NormalizedQuarterTurns * 90;
                if (a.FlipHorizontal) p["flipHorizontal"] = true;
                if (a.FlipVertical) p["flipVertical"] = true;
                if (a.Brightness != 0) p["brightness"] = a.Brightness;
                // Each value is compared with its neutral setting (1 for contrast, saturation and
                // gamma, 0 otherwise), so unchanged sliders stay out of the JSON.
                if (a.Contrast != 1) p["contrast"] = a.Contrast;
                if (a.Saturation != 1) p["saturation"] = a.Saturation;
                if (a.HueDegrees != 0) p["hueDegrees"] = a.HueDegrees;
                if (a.HasColorBalance)
                {
                    p["redBalance"] = a.RedBalance;
                    p["greenBalance"] = a.GreenBalance;
                    p["blueBalance"] = a.BlueBalance;
                }
                if (a.Gamma != 1) p["gamma"] = a.Gamma;
                if (a.Sharpen != 0) p["sharpen"] = a.Sharpen;
                if (a.Blur != 0) p["blur"] = a.Blur;
            }
            // Values are serialized by their runtime type, so numbers and booleans stay unquoted.
            return JsonSerializer.Serialize(p);
        }
    }

    /// <summary>面板上「文件名预览」给的例子，方便看号码/位数效果。</summary>
    public string RenamePreview => $"{RenamePrefix}{FormatNumber(RenameStartNumber, RenameDigits)}.{(Format is { } f ? ImageExporter.Extension(f) : "jpg")}";

    /// <summary>
    /// Pads with zeros but never truncates: 7 with 3 digits gives "007", while 1234 stays "1234".
    /// </summary>
    internal static string FormatNumber(int number, int digits) => number.ToString($"D{Math.Clamp(digits, 1, 6)}", System.Globalization.CultureInfo.InvariantCulture);
}
