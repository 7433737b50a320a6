using Cyvobex.Core.Editing;

namespace Cyvobex.App.Viewer.Modes;

/// <summary>
/// What the markup mode edits: the annotations (image pixels, in drawing order), the selection and
/// the current tool and style. The overlay and the panel change it and call <see cref="NotifyChanged"/>;
/// a style change also restyles the selected annotation.
/// </summary>
public sealed class MarkupState
{
    public List<MarkupAnnotation> Annotations { get; } = [];

    public Guid? SelectedId { get; set; }

    public MarkupTool Tool { get; set; } = MarkupTool.Arrow;

    public string ColorHex { get; set; } = MarkupRenderer.DefaultColorHex;

    public double LineWidth { get; set; } = 4;

    public double FontSize { get; set; } = 28;

    public MarkupAnnotation? Selected => Annotations.FirstOrDefault(a => a.Id == SelectedId);

    /// <summary>The kind the size control applies to: the selected annotation's, else the tool's.</summary>
    public MarkupTool EffectiveKind => Selected?.Kind ?? Tool;

    public event Action? Changed;

    public void NotifyChanged()
    {
        var i = Annotations.FindIndex(a => a.Id == SelectedId);
        if (i >= 0)
        {
            var a = Annotations[i];
            Annotations[i] = a.Kind == MarkupTool.Text
                ? a with { ColorHex = ColorHex, FontSize = FontSize }
                : a with { ColorHex = ColorHex, LineWidth = LineWidth };
        }
        Changed?.Invoke();
    }

    /// <summary>Selects an annotation (or none) and takes over its style, so the panel shows it.</summary>
    public void Select(MarkupAnnotation? annotation)
    {
        SelectedId = annotation?.Id;
        if (annotation is null) return;
        ColorHex = annotation.ColorHex;
        if (annotation.Kind == MarkupTool.Text) FontSize = annotation.FontSize; else LineWidth = annotation.LineWidth;
    }
}
