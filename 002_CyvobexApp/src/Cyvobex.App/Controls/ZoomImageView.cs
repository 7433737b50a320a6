using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Cyvobex.App.Controls;

/// <summary>
/// The viewer's image surface: draws <see cref="Source"/> fitted, zoomed, panned and turned by
/// quarter turns (display only, never saved). Image coordinates are pixels of the oriented
/// original (<see cref="ImagePixelWidth"/> x <see cref="ImagePixelHeight"/>) whatever the
/// resolution of the bitmap on show, so a full-resolution <see cref="ReplaceSource"/> moves
/// nothing. Editing overlays map through <see cref="ImageToView"/>/<see cref="ViewToImage"/>
/// and follow <see cref="ViewChanged"/>. Ctrl+wheel zooms at the pointer, the wheel asks for
/// the next/previous item, dragging pans a zoomed image.
/// </summary>
public sealed class ZoomImageView : FrameworkElement
{
    private double scale;           // DIPs per image pixel
    private Vector pan;             // offset of the image centre from the view centre, DIPs
    private bool fitting = true;
    private bool fullRequested;
    private Point? dragFrom;

    public ZoomImageView()
    {
        ClipToBounds = true;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        SizeChanged += (_, _) =>
        {
            if (fitting)
                scale = FitScale();
            Changed();
        };
    }

    /// <summary>The bitmap on show: a window-sized preview, later the full decode.</summary>
    public BitmapSource? Source { get; private set; }

    /// <summary>Oriented width of the original, in image pixels.</summary>
    public int ImagePixelWidth { get; private set; }

    /// <summary>Oriented height of the original, in image pixels.</summary>
    public int ImagePixelHeight { get; private set; }

    /// <summary>Display rotation in clockwise quarter turns (0-3).</summary>
    public int QuarterTurns { get; private set; }

    /// <summary>Set while a viewer mode owns the image: mouse zoom, pan and wheel stepping are off.</summary>
    public bool InteractionLocked { get; set; }

    /// <summary>Current zoom in DIPs per image pixel.</summary>
    public double Scale => scale;

    /// <summary>Raised once per image when the zoom shows more detail than the preview holds.</summary>
    public event Action? NeedsFullResolution;

    /// <summary>The wheel asks for the previous (-1) or next (+1) item.</summary>
    public event Action<int>? StepRequested;

    /// <summary>Zoom, pan, rotation, size or image changed: overlays re-map.</summary>
    public event Action? ViewChanged;

    /// <summary>Image pixels to view DIPs.</summary>
    public Matrix ImageTransform
    {
        get
        {
            var m = Matrix.Identity;
            m.Translate(-ImagePixelWidth / 2.0, -ImagePixelHeight / 2.0);
            m.Rotate(90 * QuarterTurns);
            m.Scale(scale, scale);
            m.Translate(ActualWidth / 2 + pan.X, ActualHeight / 2 + pan.Y);
            return m;
        }
    }

    public Point ImageToView(Point imagePoint) => ImageTransform.Transform(imagePoint);

    public Point ViewToImage(Point viewPoint)
    {
        var m = ImageTransform;
        m.Invert();
        return m.Transform(viewPoint);
    }

    /// <summary>Shows a new image fitted to the window, unrotated.</summary>
    public void SetImage(BitmapSource bitmap, int orientedWidth, int orientedHeight)
    {
        Source = bitmap;
        ImagePixelWidth = orientedWidth;
        ImagePixelHeight = orientedHeight;
        QuarterTurns = 0;
        fullRequested = false;
        FitToWindow();
    }

    /// <summary>Swaps in a sharper bitmap of the same image; zoom and pan stay.</summary>
    public void ReplaceSource(BitmapSource bitmap)
    {
        Source = bitmap;
        InvalidateVisual();
    }

    public void Clear()
    {
        Source = null;
        ImagePixelWidth = ImagePixelHeight = QuarterTurns = 0;
        scale = 0;
        pan = default;
        fitting = true;
        Changed();
    }

    public void FitToWindow()
    {
        fitting = true;
        pan = default;
        scale = FitScale();
        Changed();
    }

    /// <summary>100 %: one image pixel on one screen pixel.</summary>
    public void ActualSize()
    {
        fitting = false;
        pan = default;
        scale = 1 / Dpi;
        Changed();
    }

    public void ZoomBy(double factor) => ZoomAt(new Point(ActualWidth / 2, ActualHeight / 2), factor);

    public void Rotate(int quarterTurns)
    {
        QuarterTurns = ((QuarterTurns + quarterTurns) % 4 + 4) % 4;
        FitToWindow();
    }

    private double Dpi => VisualTreeHelper.GetDpi(this).DpiScaleX;

    private Size Turned => QuarterTurns % 2 == 0
        ? new Size(ImagePixelWidth, ImagePixelHeight)
        : new Size(ImagePixelHeight, ImagePixelWidth);

    /// <summary>The whole image in the window, never enlarged past 100 %.</summary>
    private double FitScale()
    {
        var t = Turned;
        if (t.Width <= 0 || ActualWidth <= 0 || ActualHeight <= 0)
            return 1 / Dpi;
        return Math.Min(Math.Min(ActualWidth / t.Width, ActualHeight / t.Height), 1 / Dpi);
    }

    /// <summary>Zooms keeping the image point under <paramref name="at"/> in place; no smaller than fit.</summary>
    private void ZoomAt(Point at, double factor)
    {
        if (Source is null)
            return;
        var fit = FitScale();
        var next = Math.Clamp(scale * factor, fit, 32 / Dpi);
        var middle = new Point(ActualWidth / 2, ActualHeight / 2);
        var centre = middle + pan;
        pan = at - (at - centre) * (next / scale) - middle;
        scale = next;
        fitting = next <= fit;
        Changed();
    }

    private void Changed()
    {
        var t = Turned;
        var maxX = Math.Max(0, (t.Width * scale - ActualWidth) / 2);
        var maxY = Math.Max(0, (t.Height * scale - ActualHeight) / 2);
        pan = new Vector(Math.Clamp(pan.X, -maxX, maxX), Math.Clamp(pan.Y, -maxY, maxY));
        InvalidateVisual();
        ViewChanged?.Invoke();
        if (!fullRequested && Source is { } s && s.PixelWidth < ImagePixelWidth
            && ImagePixelWidth * scale * Dpi > s.PixelWidth * 1.1)
        {
            fullRequested = true;
            NeedsFullResolution?.Invoke();
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize)); // hit-testable everywhere
        if (Source is null)
            return;
        dc.PushTransform(new MatrixTransform(ImageTransform));
        dc.DrawImage(Source, new Rect(0, 0, ImagePixelWidth, ImagePixelHeight));
        dc.Pop();
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (InteractionLocked)
            return;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            ZoomAt(e.GetPosition(this), e.Delta > 0 ? 1.25 : 0.8);
        else
            StepRequested?.Invoke(e.Delta > 0 ? -1 : 1);
        e.Handled = true;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (InteractionLocked || Source is null || fitting)
            return;
        dragFrom = e.GetPosition(this);
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (dragFrom is not { } from)
            return;
        var at = e.GetPosition(this);
        pan += at - from;
        dragFrom = at;
        Changed();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (dragFrom is not null)
            ReleaseMouseCapture();
    }

    protected override void OnLostMouseCapture(MouseEventArgs e) => dragFrom = null;
}
