using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace Cyvobex.Core.Editing;

/// <summary>
/// One drawn / placed annotation, in image pixels so it scales with the image. Arrows and
/// rectangles / ellipses use <see cref="StartPoint"/>–<see cref="EndPoint"/>; freehand uses the
/// point list; text anchors at <see cref="StartPoint"/>.
/// </summary>
public sealed record MarkupAnnotation
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public MarkupTool Kind { get; init; }
    public SKPoint StartPoint { get; init; }
    public SKPoint EndPoint { get; init; }
    public string ColorHex { get; init; } = "#FF3B30";
    public double LineWidth { get; init; } = 4;
    public string Text { get; init; } = "";
    public double FontSize { get; init; } = 28;
    public IReadOnlyList<SKPoint> Points { get; init; } = Array.Empty<SKPoint>();

    [System.Text.Json.Serialization.JsonIgnore]
    public SKRect BoundingRect => Kind switch
    {
        MarkupTool.Arrow or MarkupTool.Rectangle or MarkupTool.Ellipse
            => new SKRect(Math.Min(StartPoint.X, EndPoint.X), Math.Min(StartPoint.Y, EndPoint.Y),
                Math.Max(StartPoint.X, EndPoint.X), Math.Max(StartPoint.Y, EndPoint.Y)),
        MarkupTool.Freehand when Points.Count > 0
            => new SKRect(Points.Min(p => p.X), Points.Min(p => p.Y), Points.Max(p => p.X), Points.Max(p => p.Y)),
        MarkupTool.Text => SKRect.Create(StartPoint.X, StartPoint.Y,
            MarkupRenderer.TextBoxSize(Text, FontSize).Width, MarkupRenderer.TextBoxSize(Text, FontSize).Height),
        _ => SKRect.Empty
    };

    /// <summary>Hit test for selection, in image pixels: filled-shape interior counts for
    /// rectangle/ellipse; strokes use distance-to-segment.</summary>
    public bool BodyContains(SKPoint point, float tolerance) => Kind switch
    {
        MarkupTool.Arrow => MarkupRenderer.DistanceToSegment(point, StartPoint, EndPoint) <= tolerance + LineWidth / 2,
        MarkupTool.Freehand => Points.Count == 1
            ? SKPoint.Distance(point, Points[0]) <= tolerance + LineWidth / 2
            : Enumerable.Range(1, Math.Max(Points.Count - 1, 0))
                .Any(i => MarkupRenderer.DistanceToSegment(point, Points[i - 1], Points[i]) <= tolerance + LineWidth / 2),
        _ => SKRect.Inflate(BoundingRect, tolerance, tolerance).Contains(point)
    };

    /// <summary>Points the move tool shows a draggable handle for: arrows their two ends,
    /// rectangle/ellipse their bounding corners; freehand/text report none.</summary>
    public IReadOnlyList<SKPoint> HandlePositions()
    {
        switch (Kind)
        {
            case MarkupTool.Arrow:
                return [StartPoint, EndPoint];
            case MarkupTool.Rectangle or MarkupTool.Ellipse:
                var r = BoundingRect;
                return [new SKPoint(r.Left, r.Top), new SKPoint(r.Right, r.Top), new SKPoint(r.Left, r.Bottom), new SKPoint(r.Right, r.Bottom)];
            default:
                return Array.Empty<SKPoint>();
        }
    }
}
