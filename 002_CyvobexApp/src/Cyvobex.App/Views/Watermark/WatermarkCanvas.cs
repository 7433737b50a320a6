using System.Text;
using System.Windows;
using System.Windows.Media;
using Cyvobex.App.Services;
using Cyvobex.App.Views.Batch;
using Cyvobex.Core.Batch;
using Cyvobex.Core.Editing;
using Cyvobex.Core.Localization;
using SkiaSharp;

namespace Cyvobex.App.Views.Watermark;

/// <summary>
/// Canvas over the batch-imported image (FrameworkElement.OnRender draws a WPF
/// snapshot): the image is composed at (at most) the working size and uploaded
/// as a WPF bitmap; layer outlines are drawn in WPF geometry above it.
/// Hit-testing, selection outlines and drag geometry are computed in the
/// *actual* composed pixel space (image.Width → ComposeSize.Item1), not the
/// original image size, so selection and drags stay consistent whenever the
/// composed image had to be downscaled to fit the view.
/// </summary>
internal sealed class WatermarkCanvas : FrameworkElement
{
    private const double HandleRadius = 6;
    private const double RotateHandleDistance = 24;

    private SKBitmap? baseImage;
    private SKBitmap? scaledBase; // baseImage resized to the compose size; reused across recomposes
    private readonly Dictionary<string, SKBitmap?> logos = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Guid, (string Key, double W, double H)> textSizes = new(); // measurement cache
    private System.Windows.Media.Imaging.BitmapSource? composed;
    private bool composePending;

    private List<WatermarkLayer> layers = [];
    private readonly HashSet<Guid> selected = [];

    private DragKind drag;
    private System.Windows.Point dragStart;
    private Dictionary<Guid, (double X, double Y)> dragOrigins = [];
    private Guid dragLayer;
    private System.Windows.Point? marqueeEnd;
    // Set once the mouse has moved at least 2 px since the button went down; a tiny
    // jiggle neither draws the marquee nor triggers a recompose.
    private bool dragMoved;

    /// <summary>True = selection/geometry changed (members re-render).</summary>
    public event Action<bool>? Changed;

    public WatermarkCanvas()
    {
        ClipToBounds = true;
        Focusable = true;
        SizeChanged += (_, _) =>
        {
            // The compose size follows the view size, so the cached resized base is dropped.
            scaledBase?.Dispose();
            scaledBase = null;
            RequestCompose();
        };
    }

    // -------- document access ----------------------------------------------
    public IReadOnlyList<WatermarkLayer> Layers => layers;
    public IReadOnlyCollection<Guid> Selected => selected;
    public bool HasImage => baseImage != null;
    public (int W, int H) ImageSize => baseImage is { } a ? (a.Width, a.Height) : (0, 0);

    public void SetImage(SKBitmap image)
    {
        baseImage?.Dispose();
        scaledBase?.Dispose();
        scaledBase = null;
        baseImage = image;
        RequestCompose();
    }

    /// <summary>Replaces the layer list (from the editor).</summary>
    public void SetLayers(IEnumerable<WatermarkLayer> newLayers, IEnumerable<Guid>? select = null, bool notify = true)
    {
        layers = [.. newLayers];
        if (select != null) { selected.Clear(); selected.UnionWith(select); }
        selected.RemoveWhere(id => layers.All(l => l.Id != id));
        RequestCompose();
        if (notify) Changed?.Invoke(true);
    }

    public void UpdateLayer(WatermarkLayer layer)
    {
        var i = layers.FindIndex(l => l.Id == layer.Id);
        if (i < 0) return;
        layers[i] = layer;
        RequestCompose();
        Changed?.Invoke(true);
    }

    public void Select(IEnumerable<Guid> ids)
    {
        selected.Clear(); selected.UnionWith(ids);
        InvalidateVisual();
        Changed?.Invoke(false);
    }

    /// <summary>Decoded logo (longest side capped at 800 px), cached per path; falls
    /// back to the renderer's default loader when decoding fails.</summary>
    public SKBitmap? Logo(string path)
    {
        if (logos.TryGetValue(path, out var cached)) return cached;
        SKBitmap? bitmap = null;
        try { bitmap = BatchImageLoader.Load(path, 800); }
        catch (Exception) { bitmap = WatermarkRenderer.DefaultLogoLoader(path); }
        logos[path] = bitmap;
        return bitmap;
    }

    private void RequestCompose()
    {
        if (composePending) return;
        composePending = true;
        Dispatcher.BeginInvoke(() => { composePending = false; Compose(); },
            System.Windows.Threading.DispatcherPriority.Render);
    }

    private double Dpi => System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX;

    /// <summary>Image rect inside the view (letterboxed), in WPF device-independent units.</summary>
    private Rect ImageRect
    {
        get
        {
            if (baseImage is not { } image || ActualWidth <= 0 || ActualHeight <= 0) return Rect.Empty;
            var scale = Math.Min(ActualWidth / image.Width, ActualHeight / image.Height);
            var width = image.Width * scale;
            var height = image.Height * scale;
            return new Rect((ActualWidth - width) / 2, (ActualHeight - height) / 2, width, height);
        }
    }

    /// <summary>Composed (working) pixel size: both the original size and the physical
    /// pixel resolution the view shows the image at cap the work size; the smaller
    /// of the two wins.</summary>
    private (int W, int H) ComposeSize
    {
        get
        {
            var rect = ImageRect;
            if (rect.IsEmpty || baseImage is not { } image) return (0, 0);
            var viewCap = Math.Min(1.0, (rect.Width * Dpi) / image.Width);
            return (Math.Max(1, (int)Math.Round(image.Width * viewCap)),
                    Math.Max(1, (int)Math.Round(image.Height * viewCap)));
        }
    }

    private void Compose()
    {
        var (w, h) = ComposeSize;
        if (baseImage == null || w <= 0)
        {
            composed = null;
            InvalidateVisual();
            return;
        }

        try
        {
            // The resized base only changes on SetImage or when the compose size
            // changes (view resize); layer edits reuse it instead of re-resizing.
            if (scaledBase == null || scaledBase.Width != w || scaledBase.Height != h)
            {
                scaledBase?.Dispose();
                scaledBase = BatchImageLoader.Resize(baseImage, w, h);
            }
            using var work = SkiaBitmaps.ToWorkingFormat(scaledBase);
            using (var canvas = new SKCanvas(work))
                WatermarkRenderer.Draw(canvas, w, h, layers, path => Logo(path)?.Copy());
            composed = BatchUi.ToWpf(work);
        }
        catch (Exception ex) { AppLog.Warn("watermark", "compose failed: " + ex.Message); }
        InvalidateVisual();
    }

    // Composed-pixel-space helpers: hit-testing/geometry/selection use the image as
    // it's actually composed (ComposeSize), which may be smaller than the original.
    private double PixelToView => ComposeSize.W > 0 ? ImageRect.Width / ComposeSize.W : 1;

    private Point ToView(double px, double py)
    {
        var rect = ImageRect;
        var scale = PixelToView;
        return new Point(rect.X + px * scale, rect.Y + py * scale);
    }

    private Point ToPixel(Point v)
    {
        var rect = ImageRect;
        var scale = PixelToView;
        return new Point((v.X - rect.X) / scale, (v.Y - rect.Y) / scale);
    }

    private (double W, double H) LayerSize(WatermarkLayer layer, int cw, int ch)
    {
        if (layer.Kind == WatermarkLayerKind.Image)
        {
            var width = Math.Max(cw * layer.SizePercent / 100.0, 1);
            var logo = Logo(layer.ImagePath);
            double ratio = logo is { Width: > 0 } l ? (double)l.Height / l.Width : 1;
            return (width, width * ratio);
        }
        // Text is measured again only when the text/font/size/compose height changed.
        var key = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{layer.Text}|{layer.FontName}|{layer.SizePercent}|{ch}");
        if (textSizes.TryGetValue(layer.Id, out var cached) && cached.Key == key) return (cached.W, cached.H);
        using var blobText = WatermarkRenderer.MeasureText(layer.Text.Length == 0 ? layer with { Text = " " } : layer, ch);
        var size = blobText == null
            ? (W: Math.Max(ch * layer.SizePercent / 100.0 * 0.5, 1), H: Math.Max(ch * layer.SizePercent / 100.0, 1))
            : (W: blobText.Bounds.Width, H: blobText.Bounds.Height);
        textSizes[layer.Id] = (key, size.W, size.H);
        return size;
    }

    /// <summary>Rect + pivot + rotation of a layer in composed pixel coordinates.</summary>
    private (Rect Rect, Point Center, double Rotation) Geometry(WatermarkLayer layer)
    {
        var (cw, ch) = ComposeSize;
        var (w, h) = LayerSize(layer, cw, ch);
        var r = WatermarkRenderer.LayerRect(layer, w, h, cw, ch);
        var rect = new Rect(r.Left, r.Top, r.Width, r.Height);
        return (rect, new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2), layer.Rotation);
    }

    private static Vector Rotate(Vector v, double degrees)
    {
        var radians = degrees * Math.PI / 180.0;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        return new Vector(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos);
    }

    private Point[] Corners(WatermarkLayer layer)
    {
        var (rect, center, rot) = Geometry(layer);
        return new[]
        {
            new Vector(-rect.Width / 2, -rect.Height / 2), new Vector(rect.Width / 2, -rect.Height / 2),
            new Vector(rect.Width / 2, rect.Height / 2), new Vector(-rect.Width / 2, rect.Height / 2),
        }.Select(v => { var p = center + Rotate(v, rot); return ToView(p.X, p.Y); }).ToArray();
    }

    private (Point Resize, Point Rotate, Point Center) Handles(WatermarkLayer layer)
    {
        var c = Corners(layer);
        var topMid = new Point((c[0].X + c[1].X) / 2, (c[0].Y + c[1].Y) / 2);
        var rotateHandle = topMid + Rotate(new Vector(0, -RotateHandleDistance), layer.Rotation);
        return (c[2], rotateHandle, topMid);
    }

    private bool Contains(WatermarkLayer layer, Point view)
    {
        var (rect, center, rot) = Geometry(layer);
        var local = Rotate(ToPixel(view) - center, -rot);
        // Small tolerance so slivers (all-space text, thin lines) stay pickable.
        var tolerance = 3 / PixelToView;
        return Math.Abs(local.X) <= rect.Width / 2 + tolerance && Math.Abs(local.Y) <= rect.Height / 2 + tolerance;
    }

    // Strict corner bounds, no hit padding: used to decide marquee membership;
    // the padded Contains stays click-only.
    private Rect BoundingBox(WatermarkLayer layer)
    {
        var corners = Corners(layer);
        var minX = corners.Min(p => p.X);
        var minY = corners.Min(p => p.Y);
        var maxX = corners.Max(p => p.X);
        var maxY = corners.Max(p => p.Y);
        return new Rect(minX, minY, maxX - minX, maxY - minY);
    }

    // -------- rendering ------------------------------------------------------
    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        var rect = ImageRect;
        if (rect.IsEmpty) return;
        if (composed != null)
        {
            RenderOptions.SetBitmapScalingMode(this, System.Windows.Media.BitmapScalingMode.HighQuality);
            dc.DrawImage(composed, rect);
        }
        var accent = TryFindResource("Cyvobex.Accent") as System.Windows.Media.Brush ?? Brushes.DodgerBlue;
        var outline = new Pen(new SolidColorBrush(Color.FromArgb(128, 255, 255, 255)), 1.0);
        var selectionPen = new Pen(accent, 2.0);
        foreach (var layer in layers)
        {
            var sel = selected.Contains(layer.Id);
            var corners = Corners(layer);
            var figure = new StreamGeometry();
            using (var context = figure.Open())
            {
                context.BeginFigure(corners[0], false, true);
                context.PolyLineTo(corners[1..], true, false);
            }
            dc.DrawGeometry(null, sel ? selectionPen : outline, figure);
            if (sel)
            {
                var (resize, rotateHandle, topMid) = Handles(layer);
                dc.DrawLine(new Pen(accent, 1.0), topMid, rotateHandle);
                dc.DrawEllipse(accent, null, rotateHandle, HandleRadius, HandleRadius);
                dc.DrawEllipse(accent, null, resize, HandleRadius, HandleRadius);
            }
        }
        if (drag == DragKind.Marquee && marqueeEnd != null)
        {
            var box = new Rect(dragStart, marqueeEnd.Value);
            var fill = accent.Clone();
            fill.Opacity = 0.15;
            dc.DrawRectangle(fill, new Pen(accent, 1.0), box);
        }
    }

    // -------- input ---------------------------------------------------------
    // Ctrl or Shift both extend/toggle the selection (additive).
    private static bool AddModifier
        => (System.Windows.Input.Keyboard.Modifiers & (System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Shift)) != 0;

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        Focus();
        if (ImageRect.IsEmpty) return;
        var p = e.GetPosition(this);
        dragStart = p;
        dragMoved = false;
        e.Handled = true;
        // Handles of the current selection may protrude past the layer's own
        // bounding box, so they take priority over the layer hit test.
        foreach (var layer in layers.Reverse<WatermarkLayer>().Where(l => selected.Contains(l.Id)))
        {
            var (resize, rotateHandle, _) = Handles(layer);
            if ((p - rotateHandle).Length <= HandleRadius * 1.5)
            {
                Begin(DragKind.Rotate, layer.Id);
                return;
            }
            if ((p - resize).Length <= HandleRadius * 1.5)
            {
                Begin(DragKind.Resize, layer.Id);
                return;
            }
        }
        if (layers.Reverse<WatermarkLayer>().FirstOrDefault(l => Contains(l, p)) is { } hit)
        {
            if (AddModifier)
            {
                if (!selected.Remove(hit.Id)) selected.Add(hit.Id);
                InvalidateVisual();
                Changed?.Invoke(false);
            }
            else
            {
                if (!selected.Contains(hit.Id)) { selected.Clear(); selected.Add(hit.Id); Changed?.Invoke(false); }
                // Move drags the whole selection, not just the hit layer.
                dragOrigins = layers.Where(l => selected.Contains(l.Id)).ToDictionary(l => l.Id, l => (l.OffsetXPercent, l.OffsetYPercent));
                Begin(DragKind.Move, hit.Id);
            }
        }
        else
        {
            Begin(DragKind.Marquee, Guid.Empty);
        }
    }

    private void Begin(DragKind kind, Guid layer)
    {
        drag = kind;
        dragLayer = layer;
        marqueeEnd = null;
        if (kind is DragKind.Resize or DragKind.Rotate && (selected.Count != 1 || !selected.Contains(layer)))
        {
            selected.Clear();
            selected.Add(layer);
            Changed?.Invoke(false);
        }
        CaptureMouse();
        InvalidateVisual();
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var p = e.GetPosition(this);
        if (drag == DragKind.None || !IsMouseCaptured)
        {
            // Hovering: SizeAll cursor over a hittable layer.
            Cursor = layers.Any(l => Contains(l, p)) ? System.Windows.Input.Cursors.SizeAll : null;
            return;
        }
        // Movements under 2 px are ignored until the drag has actually started.
        if (!dragMoved && (p - dragStart).Length < 2) return;
        dragMoved = true;
        var (cw, ch) = ComposeSize;
        if (cw <= 0) return;
        switch (drag)
        {
            case DragKind.Move:
                {
                    var scale = PixelToView;
                    var dx = (p.X - dragStart.X) / scale / cw * 100;
                    var dy = (p.Y - dragStart.Y) / scale / ch * 100;
                    for (int i = 0; i < layers.Count; i++)
                        if (dragOrigins.TryGetValue(layers[i].Id, out var origin))
                            layers[i] = layers[i] with { OffsetXPercent = Math.Clamp(origin.X + dx, 0, 100), OffsetYPercent = Math.Clamp(origin.Y + dy, 0, 100) };
                    break;
                }
            case DragKind.Resize:
                ResizeLayer(p, cw);
                break;
            case DragKind.Rotate:
                RotateLayer(p);
                break;
            case DragKind.Marquee:
                marqueeEnd = p;
                InvalidateVisual();
                return; // no layer state change — skip the recompose below
        }
        RequestCompose();
        Changed?.Invoke(true);
    }

    private void ResizeLayer(Point view, int cw)
    {
        var i = layers.FindIndex(l => l.Id == dragLayer);
        if (i < 0) return;
        var layer = layers[i];
        var (rect, center, rot) = Geometry(layer);
        if (rect.Width <= 0) return;
        var anchor = center + Rotate(new Vector(-rect.Width / 2, -rect.Height / 2), rot);
        var local = Rotate(ToPixel(view) - anchor, -rot); // corner→mouse vector in layer-local space
        var currentW = Math.Max(local.X, cw * 0.005);
        var max = layer.Kind == WatermarkLayerKind.Image ? 100.0 : 50;
        layers[i] = layer with { SizePercent = Math.Clamp(layer.SizePercent * currentW / rect.Width, 1, max) };
    }

    private void RotateLayer(Point view)
    {
        var i = layers.FindIndex(l => l.Id == dragLayer);
        if (i < 0) return;
        var (_, center, _) = Geometry(layers[i]);
        var local = ToPixel(view) - center;
        // The rotate handle sits straight above the center at rotation 0, so the
        // angle is measured clockwise from the upward direction.
        var angle = Math.Atan2(local.X, -local.Y) * 180 / Math.PI;
        if (angle < 0) angle += 360;
        layers[i] = layers[i] with { Rotation = angle };
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonUp(e);
        if (drag == DragKind.None) return;
        var kind = drag;
        drag = DragKind.None;
        ReleaseMouseCapture();
        if (kind == DragKind.Marquee)
        {
            var p = e.GetPosition(this);
            var rect = new Rect(dragStart, p);
            // No real mouse movement = a plain click on empty canvas (deselect); in additive
            // mode such a click leaves the existing selection untouched.
            if (dragMoved && (rect.Width > 2 || rect.Height > 2))
            {
                var hit = layers.Where(l => rect.IntersectsWith(BoundingBox(l))).Select(l => l.Id).ToList();
                if (!AddModifier) selected.Clear();
                selected.UnionWith(hit);
            }
            else if (!AddModifier)
            {
                selected.Clear();
            }
            marqueeEnd = null;
            InvalidateVisual();
            Changed?.Invoke(false);
        }
    }

    protected override void OnLostMouseCapture(System.Windows.Input.MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        if (drag == DragKind.Marquee) { marqueeEnd = null; InvalidateVisual(); }
        drag = DragKind.None;
    }

    // -------- automation ----------------------------------------------------
    // Layer metrics in InvariantCulture, exposed as the item status so UI
    // automation tooling can read the canvas state as text.
    internal string AutomationStatus
    {
        get
        {
            var builder = new StringBuilder();
            builder.Append(System.Globalization.CultureInfo.InvariantCulture, $"image={ImageSize.W}x{ImageSize.H};layers={layers.Count};selected={selected.Count}");
            foreach (var layer in layers)
            {
                var rect = BoundingBox(layer);
                builder.Append(System.Globalization.CultureInfo.InvariantCulture, $"|{layer.Kind},{layer.OffsetXPercent:0.##},{layer.OffsetYPercent:0.##},{layer.SizePercent:0.##},{layer.Rotation:0.#},{rect.X:0},{rect.Y:0},{rect.Width:0},{rect.Height:0}");
            }
            return builder.ToString();
        }
    }

    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new CanvasPeer(this);

    private sealed class CanvasPeer(WatermarkCanvas owner) : System.Windows.Automation.Peers.FrameworkElementAutomationPeer(owner)
    {
        protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore() => System.Windows.Automation.Peers.AutomationControlType.Image;
        protected override string GetClassNameCore() => "WatermarkCanvas";
        protected override string GetItemStatusCore() => owner.AutomationStatus;
        protected override string GetNameCore() => Loc.L("水印画布");
        protected override string GetAutomationIdCore() => "Watermark.Canvas";
    }

    /// <summary>Releases the image and logo caches.</summary>
    public void ReleaseImages()
    {
        baseImage?.Dispose();
        scaledBase?.Dispose();
        baseImage = scaledBase = null;
        foreach (var logo in logos.Values) logo?.Dispose();
        logos.Clear();
    }

    private enum DragKind { None, Move, Resize, Rotate, Marquee }
}
