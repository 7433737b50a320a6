using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyvobex.Core.Editing;

/// <summary>Non-cumulative repairs: adjustment values describe the whole picture, never an increment.</summary>
public sealed record ImageAdjustments
{
    /// <summary>
    /// All defaults: Contrast, Saturation and Gamma start at 1, so a fresh instance changes
    /// nothing.
    /// </summary>
    public static ImageAdjustments Identity { get; } = new();
    public static (double Min, double Max) BrightnessRange => (-0.5, 0.5);
    public static (double Min, double Max) ContrastRange => (0.5, 1.5);
    public static (double Min, double Max) SaturationRange => (0, 2);
    public static (double Min, double Max) HueRange => (-180, 180);
    public static (double Min, double Max) ColorBalanceRange => (-0.5, 0.5);
    public static (double Min, double Max) GammaRange => (0.4, 2.5);
    public static (double Min, double Max) SharpenRange => (0, 2);
    public static (double Min, double Max) BlurRange => (0, 1);

    /// <summary>
    /// May hold any integer, negative or above 3; readers go through NormalizedQuarterTurns or
    /// TotalRotationDegrees.
    /// </summary>
    public int RotationQuarterTurns { get; init; }
    public double RotationDegrees { get; init; }
    public RotationCanvasMode RotationCanvasMode { get; init; }
    public bool FlipHorizontal { get; init; }
    public bool FlipVertical { get; init; }
    public double Brightness { get; init; }
    public double Contrast { get; init; } = 1.0;
    public double Saturation { get; init; } = 1.0;
    public double HueDegrees { get; init; }
    public double RedBalance { get; init; }
    public double GreenBalance { get; init; }
    public double BlueBalance { get; init; }
    public double Gamma { get; init; } = 1.0;
    public double Sharpen { get; init; }
    public double Blur { get; init; }

    /// <summary>0..3 quarter turns, normalized from any integer (negative values included).</summary>
    [JsonIgnore]
    public int NormalizedQuarterTurns => ((RotationQuarterTurns % 4) + 4) % 4;

    /// <summary>Total rotation = quarter turns × 90° + fine degrees, normalized to (-360, 360).</summary>
    [JsonIgnore]
    public double TotalRotationDegrees
    {
        get
        {
            // Example: 5 quarter turns plus 10° gives 460, which % 360 turns into 100. The
            // remainder keeps the sign, so -450 gives -90.
            var total = RotationQuarterTurns * 90.0 + RotationDegrees;
            // NaN or infinite fine degrees read as no rotation.
            if (!double.IsFinite(total)) return 0;
            return total % 360.0;
        }
    }

    /// <summary>The effective total turns as 0..3 when the rotation is an exact multiple of 90°,
    /// otherwise null (a fine angle can never reduce to quarters).</summary>
    [JsonIgnore]
    public int? ExactQuarterTurns
    {
        get
        {
            var quarters = TotalRotationDegrees / 90.0;
            // Exact comparison: any leftover fraction, however small, means a fine angle. Example:
            // -270 / 90 = -3, which normalizes to 1.
            if (quarters != Math.Round(quarters)) return null;
            return (((int)Math.Round(quarters) % 4) + 4) % 4;
        }
    }

    [JsonIgnore]
    public bool HasColorBalance => RedBalance != 0 || GreenBalance != 0 || BlueBalance != 0;

    [JsonIgnore]
    public bool HasColorChange => Brightness != 0 || Contrast != 1 || Saturation != 1 || HueDegrees != 0 ||
                                  HasColorBalance || (Gamma != 1 && Gamma > 0);

    [JsonIgnore]
    public bool IsIdentity => TotalRotationDegrees == 0 && !FlipHorizontal && !FlipVertical &&
                              Brightness == 0 && Contrast == 1 && Saturation == 1 && HueDegrees == 0 &&
                              !HasColorBalance && Gamma == 1 && Sharpen == 0 && Blur == 0;

    public (int Width, int Height) OutputSize(int width, int height) =>
        RotatedSize(width, height, TotalRotationDegrees, RotationCanvasMode);

    public static bool PreservesTransparency(string sourcePath)
    {
        // The extension match ignores case; a path with no extension gives false.
        var extension = Path.GetExtension(sourcePath).TrimStart('.').ToLowerInvariant();
        return extension is "png" or "tif" or "tiff";
    }

    /// <summary>The rotated image size. FullCanvas: the bounding box of the rotated image.
    /// CropToFill: the axis-aligned rectangle of the original canvas fully covered inside the
    /// rotated image.</summary>
    public static (int Width, int Height) RotatedSize(int width, int height, double degrees, RotationCanvasMode mode)
    {
        const double eps = 1e-12;
        var radians = degrees * Math.PI / 180.0;
        var cos = Math.Abs(Math.Cos(radians));
        var sin = Math.Abs(Math.Sin(radians));

        // sin(k·90°) computes as ~1.2e-16 instead of exactly 0 — treat that float dust as zero so
        // 180° and the quarter turns keep an exact canvas (180° must produce Width x Height exactly).
        if (cos < eps) cos = 0;
        if (sin < eps) sin = 0;

        // Exact quarter turns keep an exact canvas in both modes (no rounding).
        if (cos == 0) return (height, width);
        if (sin == 0) return (width, height);

        double w = width, h = height;
        if (mode == RotationCanvasMode.FullCanvas)
        {
            // w·cos + h·sin carries a small floating point error from sin/cos; subtract 1e-9 before
            // ceiling so that error never rounds up to an extra pixel, while a genuinely larger
            // integer result is unaffected.
            return ((int)Math.Ceiling(w * cos + h * sin - 1e-9),
                    (int)Math.Ceiling(w * sin + h * cos - 1e-9));
        }

        // Candidate rectangles for CropToFill. Example: 100 x 100 at 45° gives two candidates of
        // 70.71 x 70.71 and a result of 70 x 70, where FullCanvas gives 142 x 142.
        var candidates = new List<(double W, double H)>
        {
            (w / (2 * cos), w / (2 * sin)),
            (h / (2 * sin), h / (2 * cos)),
        };
        // Zero at 45° (cos = sin), where the third candidate has no solution and is skipped.
        var denominator = cos * cos - sin * sin;
        if (Math.Abs(denominator) > eps)
            candidates.Add(((cos * w - sin * h) / denominator, (cos * h - sin * w) / denominator));

        // If no candidate fits, the area stays 0 and the result falls back to 1 x 1.
        var best = (W: 0.0, H: 0.0);
        foreach (var c in candidates)
        {
            // The third candidate can come out negative or zero for some angles and aspect ratios.
            if (!(c.W > 0 && c.H > 0)) continue;
            if (cos * c.W + sin * c.H > w + 1e-7) continue; // clipped by the left/right corners
            if (sin * c.W + cos * c.H > h + 1e-7) continue; // clipped by the top/bottom corners
            if (c.W * c.H > best.W * best.H) best = c;
        }
        // Floor keeps the rectangle inside the covered area; the 1e-9 stops 69.9999999999 from
        // dropping to 69.
        return (Math.Max(1, (int)Math.Floor(best.W + 1e-9)),
                Math.Max(1, (int)Math.Floor(best.H + 1e-9)));
    }

    public string ToJson() => JsonSerializer.Serialize(this, EditingJson.Options);

    public static ImageAdjustments? FromJson(string json)
    {
        try
        {
            // Only JsonException is turned into null; other exceptions reach the caller.
            return JsonSerializer.Deserialize<ImageAdjustments>(json, EditingJson.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Canonical export_parameters for the editor's own edits: total clockwise rotation in
    /// degrees (a fine angle included), canvas mode, effective flips and the base adjustments.</summary>
    public string ToExportParametersJson()
    {
        // Key names are fixed here and do not follow EditingJson.Options; quarter turns and the
        // fine angle are merged into one rotation value.
        var dict = new Dictionary<string, object>
        {
            ["rotationDegrees"] = TotalRotationDegrees,
            ["rotationCanvasMode"] = RotationCanvasMode == RotationCanvasMode.CropToFill ? "cropToFill" : "fullCanvas",
            ["flipHorizontal"] = FlipHorizontal,
            ["flipVertical"] = FlipVertical,
            ["brightness"] = Brightness,
            ["contrast"] = Contrast,
            ["saturation"] = Saturation,
            ["hueDegrees"] = HueDegrees,
            ["redBalance"] = RedBalance,
            ["greenBalance"] = GreenBalance,
            ["blueBalance"] = BlueBalance,
            ["gamma"] = Gamma,
            ["sharpen"] = Sharpen,
            ["blur"] = Blur,
        };
        // Uses the default serializer options, not EditingJson.Options.
        return JsonSerializer.Serialize(dict);
    }
}
