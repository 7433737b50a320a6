/*
 * Draws markup annotations (arrows, rectangles, ellipses, freehand strokes and text labels) in
 * image-pixel coordinates, and supplies the geometry that hit tests and text-box sizing rely on.
 * Apply copies the base image into a new working-format bitmap, then draws every annotation in
 * list order, so later entries paint over earlier ones. The per-annotation Draw resolves the
 * color, falling back when it cannot be parsed, and dispatches on the tool kind. TextBoxSize and
 * DrawText use the same font, style and padding, so the measured box matches the drawn pill.
 */
using System.Text.Json;
using Cyvobex.Core.Localization;
using SkiaSharp;

namespace Cyvobex.Core.Editing;

/// <summary>
/// Vector markup overlay drawing: called by the markup canvas and by export, coordinates in image pixels.
/// Color works everywhere via SKColor (no System.Drawing).
/// </summary>
public static class MarkupRenderer
{
    public const string DefaultColorHex = "#FF3B30";
    public const float TextPaddingX = 8f;
    public const float TextPaddingY = 5f;
    /// <summary>
    /// Same RGB values as DefaultColorHex, used when an annotation's ColorHex fails to parse.
    /// </summary>
    private static SKColor FallbackColor => new(0xFF, 0x3B, 0x30);

    public static SKBitmap Apply(SKBitmap baseImage, IReadOnlyList<MarkupAnnotation> annotations)
    {
        // The returned bitmap is a fresh copy that the caller owns, and the base image is left
        // untouched.
        var bmp = SkiaBitmaps.ToWorkingFormat(baseImage);
        using var canvas = new SKCanvas(bmp);
        Draw(canvas, annotations);
        canvas.Flush();
        return bmp;
    }

    public static void Draw(SKCanvas canvas, IReadOnlyList<MarkupAnnotation> annotations)
    {
        foreach (var annotation in annotations)
        {
            Draw(canvas, annotation);
        }
    }

    public static void Draw(SKCanvas canvas, MarkupAnnotation a)
    {
        // ParseHex accepts only six hex digits, so a value like "#FFF" gets the fallback color.
        var color = SkiaBitmaps.ParseHex(a.ColorHex) ?? FallbackColor;
        var width = (float)a.LineWidth;
        switch (a.Kind)
        {
            case MarkupTool.Arrow:
                DrawArrow(canvas, a.StartPoint, a.EndPoint, width, color);
                break;
            case MarkupTool.Rectangle:
            case MarkupTool.Ellipse:
                var rect = a.BoundingRect;
                // A zero-width or zero-height box draws nothing and returns early.
                if (rect.Width <= 0 || rect.Height <= 0) return;
                using (var paint = StrokePaint(color, width))
                {
                    // Replaces the round caps and joins from StrokePaint so rectangle corners stay
                    // sharp.
                    paint.StrokeCap = SKStrokeCap.Butt;
                    paint.StrokeJoin = SKStrokeJoin.Miter;
                    if (a.Kind == MarkupTool.Rectangle)
                    {
                        canvas.DrawRect(rect, paint);
                    }
                    else
                    {
                        canvas.DrawOval(rect, paint);
                    }
                }

                break;
            case MarkupTool.Freehand:
                // The empty-point check sits here because SmoothedFreehandPath would return an
                // empty path.
                if (a.Points.Count == 0) return;
                using (var paint = StrokePaint(color, width))
                using (var path = SmoothedFreehandPath(a.Points))
                {
                    canvas.DrawPath(path, paint);
                }

                break;
            case MarkupTool.Text:
                DrawText(canvas, a, color);
                break;
        }
    }

    private static SKPaint StrokePaint(SKColor color, float lineWidth)
    {
        return new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            Color = color,
            StrokeWidth = lineWidth,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round
        };
    }

    private static void DrawArrow(SKCanvas canvas, SKPoint start, SKPoint end, float lineWidth, SKColor color)
    {
        // Skips arrows of one pixel or less, where the angle would be meaningless.
        if (SKPoint.Distance(start, end) <= 1) return;
        var angle = Math.Atan2(end.Y - start.Y, end.X - start.X);
        // The head grows with the stroke but never falls below 14 px: a width of 2 gives 14, and a
        // width of 6 gives 21.
        var headLength = Math.Max(lineWidth * 3.5, 14.0);
        // Each barb sits π/7 (about 25.7°) off the shaft axis.
        const double spread = Math.PI / 7.0;
        using var paint = StrokePaint(color, lineWidth);
        // The shaft stops 0.6 head-lengths short of the tip, so its round cap ends inside the
        // filled head and does not blunt the point.
        var shaftEnd = new SKPoint(
            (float)(end.X - Math.Cos(angle) * headLength * 0.6),
            (float)(end.Y - Math.Sin(angle) * headLength * 0.6));
        canvas.DrawLine(start, shaftEnd, paint);
        var p1 = new SKPoint(
            (float)(end.X - headLength * Math.Cos(angle - spread)),
            (float)(end.Y - headLength * Math.Sin(angle - spread)));
        var p2 = new SKPoint(
            (float)(end.X - headLength * Math.Cos(angle + spread)),
            (float)(end.Y - headLength * Math.Sin(angle + spread)));
        using var path = new SKPath();
        path.MoveTo(end);
        path.LineTo(p1);
        path.LineTo(p2);
        path.Close();
        using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = color };
        canvas.DrawPath(path, fill);
    }

    /// <summary>
    /// Freehand (pen/marker/highlighter): with ≥3 points, smooth with mid-point quadratic Beziers (original points unchanged);
    /// preview and saved markup both render via this method to keep them in sync.
    /// </summary>
    public static SKPath SmoothedFreehandPath(IReadOnlyList<SKPoint> points)
    {
        var path = new SKPath();
        if (points.Count == 0) return path;
        path.MoveTo(points[0]);
        if (points.Count == 1)
        {
            // A single point becomes a zero-length segment, so the round cap can render it as a
            // dot.
            path.LineTo(points[0]);
            return path;
        }

        // Points A, B, C give a line to mid(A,B), then a quad with control B to mid(B,C), then the
        // line at the end reaches C.
        for (var i = 1; i < points.Count; i++)
        {
            var control = points[i - 1];
            var mid = new SKPoint((control.X + points[i].X) / 2f, (control.Y + points[i].Y) / 2f);
            if (i == 1)
            {
                path.LineTo(mid);
            }
            else
            {
                path.QuadTo(control, mid);
            }
        }

        path.LineTo(points[^1]);
        return path;
    }

    /// <summary>Bounding size of the text box (including padding) for the given text and font size (used by the UI caret and hit test).</summary>
    public static SKSize TextBoxSize(string text, double fontSize)
    {
        // Empty text is measured as the localized placeholder, so the caret box never collapses to
        // zero size.
        var value = string.IsNullOrEmpty(text) ? Loc.L("文字") : text;
        using var measured = MeasuredText.Create("Microsoft YaHei", value, (float)fontSize, WatermarkRenderer.TextStyle);
        // Padding is added on both sides: 100×20 ink becomes a 116×30 box.
        return new SKSize(measured.Bounds.Width + 2 * TextPaddingX, measured.Bounds.Height + 2 * TextPaddingY);
    }

    private static void DrawText(SKCanvas canvas, MarkupAnnotation a, SKColor color)
    {
        // Empty text draws nothing here, although TextBoxSize still reports a placeholder-sized
        // box.
        if (string.IsNullOrEmpty(a.Text)) return;
        using var measured = MeasuredText.Create(
            "Microsoft YaHei", a.Text, (float)a.FontSize, WatermarkRenderer.TextStyle);
        var ink = measured.Bounds;
        // StartPoint is the box's top-left corner, not the text baseline.
        var box = SKRect.Create(
            a.StartPoint.X, a.StartPoint.Y,
            ink.Width + 2 * TextPaddingX, ink.Height + 2 * TextPaddingY);
        // Alpha 217 of 255 gives a white backing pill about 85% opaque.
        using var pill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = SKColors.White.WithAlpha(217) };
        canvas.DrawRoundRect(box, 4, 4, pill);
        using var paint = new SKPaint { IsAntialias = true, Color = color };
        // Subtracting the ink bounds' left and top offsets shifts the drawing origin so the
        // measured ink starts right at the padding inset.
        canvas.DrawText(a.Text, box.Left + TextPaddingX - ink.Left, box.Top + TextPaddingY - ink.Top,
            SKTextAlign.Left, measured.Font, paint);
    }

    /// <summary>Distance from a point to a segment (used for arrow selection hit test).</summary>
    public static double DistanceToSegment(SKPoint p, SKPoint a, SKPoint b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        var lengthSquared = dx * dx + dy * dy;
        // A zero-length segment reduces to the distance from point a.
        if (lengthSquared == 0)
        {
            return SKPoint.Distance(p, a);
        }

        // Projects p onto the segment and clamps the result to the endpoints: for a=(0,0),
        // b=(10,0) and p=(15,3), t is 1.5 and clamps to 1, giving a distance of √34 ≈ 5.83.
        var t = Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared, 0.0, 1.0);
        var cx = a.X + t * dx;
        var cy = a.Y + t * dy;
        return Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy));
    }

    /// <summary>JSON with stable English keys written to the history params of markup export.</summary>
    public static string ToExportParametersJson(int count)
    {
        // A count of 3 serializes to {"annotationCount":3}.
        return JsonSerializer.Serialize(new Dictionary<string, int> { ["annotationCount"] = count });
    }
}
