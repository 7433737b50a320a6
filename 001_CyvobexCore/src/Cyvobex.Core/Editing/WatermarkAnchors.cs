using System.Text.Json;
using System.Text.Json.Serialization;
using Cyvobex.Core.Localization;

namespace Cyvobex.Core.Editing;

/// <summary>
/// Watermark parameter model (shared by live preview and export): 9 anchor positions + percent offset/size/opacity/rotation.
/// Anchors are laid out in rows of 3, matching UnitPoint and OffsetSign.
/// </summary>
public static class WatermarkAnchors
{
    /// <summary>
    /// The default arm covers BottomRight and any value outside the named ones.
    /// </summary>
    public static string Title(WatermarkAnchor a) => a switch
    {
        WatermarkAnchor.TopLeft => Loc.L("左上"),
        WatermarkAnchor.TopCenter => Loc.L("上中"),
        WatermarkAnchor.TopRight => Loc.L("右上"),
        WatermarkAnchor.CenterLeft => Loc.L("左中"),
        WatermarkAnchor.Center => Loc.L("居中"),
        WatermarkAnchor.CenterRight => Loc.L("右中"),
        WatermarkAnchor.BottomLeft => Loc.L("左下"),
        WatermarkAnchor.BottomCenter => Loc.L("下中"),
        _ => Loc.L("右下")
    };

    /// <summary>Normalized anchor position (0..1, 0..1).</summary>
    public static (double X, double Y) UnitPoint(WatermarkAnchor a)
    {
        var i = (int)a;
        // Maps value i to column i % 3 and row i / 3, so the enum must number anchors 0..8 row by
        // row. Value 5 gives (1.0, 0.5).
        return (i % 3 * 0.5, i / 3 * 0.5);
    }

    /// <summary>Offset direction sign near each anchor: positive axis toward the center, negative toward the edge (so the offset direction is intuitive).</summary>
    public static (double X, double Y) OffsetSign(WatermarkAnchor a)
    {
        var (ux, uy) = UnitPoint(a);
        // Center axes get sign 0, so offset on that axis has no effect. BottomRight gives (-1,
        // -1), so positive offsets move up and left.
        var sx = ux == 0 ? 1 : ux == 1 ? -1 : 0;
        var sy = uy == 0 ? 1 : uy == 1 ? -1 : 0;
        return (sx, sy);
    }

    /// <summary>
    /// Order follows the enum declaration.
    /// </summary>
    public static IReadOnlyList<WatermarkAnchor> All { get; } = Enum.GetValues<WatermarkAnchor>();
}

/// <summary>One watermark layer: percent unit (size and offset are percentages).</summary>
public sealed record WatermarkLayer
{
    /// <summary>
    /// A fresh Id per new layer. Copies made with `with` keep the same Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public WatermarkLayerKind Kind { get; init; }

    /// <summary>Image file path (Image layer).</summary>
    public string ImagePath { get; init; } = "";

    /// <summary>Watermark text (Text layer).</summary>
    public string Text { get; init; } = "";

    /// <summary>Font family (default Microsoft YaHei).</summary>
    public string FontName { get; init; } = WatermarkRenderer.FontFamily;

    public string ColorHex { get; init; } = WatermarkRenderer.DefaultColorHex;
    public WatermarkAnchor Anchor { get; init; } = WatermarkAnchor.BottomRight;

    /// <summary>Offset percent: positive numbers pull toward the center along each anchor's inward direction.</summary>
    public double OffsetXPercent { get; init; } = 5;
    public double OffsetYPercent { get; init; } = 5;

    /// <summary>Size percent.</summary>
    public double SizePercent { get; init; } = 20;

    /// <summary>Opacity (0..100).</summary>
    public double Opacity { get; init; } = WatermarkRenderer.DefaultOpacity;

    /// <summary>Rotation angle in degrees.</summary>
    public double Rotation { get; init; }

    /// <summary>Display label: image layer = file name, text layer = text (empty → "Text watermark").</summary>
    [JsonIgnore]
    public string DisplayName => Kind == WatermarkLayerKind.Image
        ? Path.GetFileName(ImagePath)
        : Text.Length == 0 ? Loc.L("文字水印") : Text;
}

/// <summary>
/// Full watermark setup = multi-layer stack (ordered, drawn bottom-up) + enable switch.
/// </summary>
public sealed record WatermarkSettings
{
    public bool Enabled { get; init; }

    /// <summary>Layer stack: earlier entries (lower index) are drawn first (bottom).</summary>
    public IReadOnlyList<WatermarkLayer> Layers { get; init; } = Array.Empty<WatermarkLayer>();

    /// <summary>Enabled and has at least one layer.</summary>
    [JsonIgnore]
    public bool IsActive => Enabled && Layers.Count > 0;
}

/// <summary>Watermark preset: a name + a layer stack (one-click settings).</summary>
public sealed record WatermarkPreset
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "";
    public WatermarkSettings Settings { get; init; } = new();
}
