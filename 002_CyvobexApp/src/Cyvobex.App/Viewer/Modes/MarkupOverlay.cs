using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Cyvobex.App.Controls;
using Cyvobex.App.Features;
using Cyvobex.Core.Editing;
using SkiaSharp;

namespace Cyvobex.App.Viewer.Modes;

/// <summary>
/// The markup mode's drawing surface over the image view: draws the annotations through
/// <see cref="MarkupRenderer"/> (the same drawing the save burns in), and turns the mouse into new
/// annotations, selection, moving, handle dragging and text editing. Coordinates are image pixels.
/// </summary>
public sealed class MarkupOverlay : Canvas
{
    /// <summary>
    /// What the left button started, kept from button down to button up; Handle means one of the
    /// selected annotation's handles is being dragged.
    /// </summary>
    private enum Drag { None, Draw, Move, Handle }

    private readonly ZoomImageView view;
    private readonly MarkupState state;
    private Drag drag;
    private Guid dragId;
    private int handle;
    private SKPoint last;
    private SKPoint anchor;   // the corner that stays while a rectangle / ellipse corner is dragged
    private TextBox? editor;
    private Guid? editingId;

    public MarkupOverlay(ZoomImageView view, MarkupState state)
    {
        this.view = view;
        this.state = state;
        Background = Brushes.Transparent;
        Cursor = Cursors.Cross;
        // Both subscriptions are undone in Detach.
        view.ViewChanged += OnViewChanged;
        state.Changed += InvalidateVisual;
    }

    /// <summary>Input is ignored while the mode saves.</summary>
    public bool IsLocked { get; set; }

    public void Detach()
    {
        // Pending text is written before the overlay lets go of the view and the state.
        CommitEditing();
        view.ViewChanged -= OnViewChanged;
        state.Changed -= InvalidateVisual;
    }

    /// <summary>Ends a drag and the text being typed, writing the text into its annotation.</summary>
    public void CommitEditing()
    {
        if (drag != Drag.None) EndDrag();
        if (editor is not { } box || editingId is not { } id) return;
        // The fields are cleared before the box is removed, so a re-entrant call (the editor's
        // LostKeyboardFocus also calls this) finds nothing to commit.
        editor = null;
        editingId = null;
        Children.Remove(box);
        // Text left empty draws nothing: the annotation goes.
        if (box.Text.Trim() is { Length: > 0 } text) Update(id, a => a with { Text = text });
        else state.Annotations.RemoveAll(a => a.Id == id);
        state.NotifyChanged();
    }

    private void OnViewChanged()
    {
        InvalidateVisual();
        PlaceEditor();
    }

    private SKPoint ImagePoint(MouseEventArgs e)
    {
        var p = view.ViewToImage(e.GetPosition(this));
        return new SKPoint((float)p.X, (float)p.Y);
    }

    /// <summary>
    /// Six screen pixels in image pixels: at Scale 2 that is 3 image pixels, at 0.5 it is 12. The
    /// floor keeps a zero scale from dividing by zero.
    /// </summary>
    private float Tolerance => (float)(6 / Math.Max(view.Scale, 1e-6));

    private void Update(Guid id, Func<MarkupAnnotation, MarkupAnnotation> change)
    {
        var i = state.Annotations.FindIndex(a => a.Id == id);
        if (i >= 0) state.Annotations[i] = change(state.Annotations[i]);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (IsLocked) return;
        CommitEditing();
        var p = ImagePoint(e);
        last = p;
        var selected = state.Selected;
        var handles = selected?.HandlePositions() ?? [];
        // -1 when no handle of the selection is within reach.
        handle = Enumerable.Range(0, handles.Count).FirstOrDefault(i => SKPoint.Distance(handles[i], p) <= Tolerance, -1);
        if (selected is not null && handle >= 0)
        {
            drag = Drag.Handle;
            dragId = selected.Id;
            // The mirrored index is taken as the opposite handle, which stays put while this one
            // moves. With four handles, handle 0 anchors on handle 3.
            anchor = handles[handles.Count - 1 - handle];
        }
        else if (state.Annotations.LastOrDefault(a => a.BodyContains(p, Tolerance)) is { } hit)
        {
            // LastOrDefault picks the annotation drawn last, i.e. the one on top.
            state.Select(hit);
            // A double click on text edits it instead of moving it. No drag starts, so the mouse
            // is not captured.
            if (hit.Kind == MarkupTool.Text && e.ClickCount == 2)
            {
                BeginEdit(hit);
                state.NotifyChanged();
                return;
            }
            drag = Drag.Move;
            dragId = hit.Id;
        }
        else
        {
            state.Select(null);
            var text = state.Tool == MarkupTool.Text;
            var added = new MarkupAnnotation
            {
                Kind = state.Tool, StartPoint = p, EndPoint = p, ColorHex = state.ColorHex,
                LineWidth = state.LineWidth, FontSize = state.FontSize,
                Points = state.Tool == MarkupTool.Freehand ? [p] : [],
            };
            // Added before the drag so Update finds it by id. EndDrag removes it again if the
            // button comes up without a real drag.
            state.Annotations.Add(added);
            // Text starts typing at once. Committing it empty removes the annotation.
            if (text)
            {
                state.Select(added);
                BeginEdit(added);
                state.NotifyChanged();
                return;
            }
            drag = Drag.Draw;
            dragId = added.Id;
        }
        CaptureMouse();
        state.NotifyChanged();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (drag == Drag.None) return;
        var p = ImagePoint(e);
        var d = new SKPoint(p.X - last.X, p.Y - last.Y);
        last = p;
        // Move shifts every point by the step since the last event. An arrow handle moves only its
        // own end, and other shapes keep the anchor as the start.
        Update(dragId, a => drag switch
        {
            Drag.Draw when a.Kind == MarkupTool.Freehand => a with { Points = [.. a.Points, p] },
            Drag.Draw => a with { EndPoint = p },
            Drag.Move => a with { StartPoint = a.StartPoint + d, EndPoint = a.EndPoint + d, Points = a.Points.Select(q => q + d).ToList() },
            _ when a.Kind == MarkupTool.Arrow => handle == 0 ? a with { StartPoint = p } : a with { EndPoint = p },
            _ => a with { StartPoint = anchor, EndPoint = p },
        });
        // Only a redraw while dragging; listeners hear of the change on button up.
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (drag == Drag.None) return;
        EndDrag();
        state.NotifyChanged();
    }

    private void EndDrag()
    {
        // A click without a drag draws nothing.
        if (drag == Drag.Draw && state.Annotations.FirstOrDefault(a => a.Id == dragId) is { } drawn
            && (drawn.Kind == MarkupTool.Freehand ? drawn.Points.Count < 2 : SKPoint.Distance(drawn.StartPoint, drawn.EndPoint) < 2))
            state.Annotations.Remove(drawn);
        drag = Drag.None;
        ReleaseMouseCapture();
    }

    private void BeginEdit(MarkupAnnotation a)
    {
        editingId = a.Id;
        editor = new TextBox { Text = a.Text, MinWidth = 60, BorderThickness = new Thickness(1), Padding = new Thickness(4, 2, 4, 2) };
        editor.KeyDown += (_, e) =>
        {
            // Escape commits as well; it keeps the typed text.
            if (e.Key is Key.Enter or Key.Escape) { CommitEditing(); e.Handled = true; }
        };
        editor.LostKeyboardFocus += (_, _) => CommitEditing();
        Children.Add(editor);
        PlaceEditor();
        editor.Focus();
        editor.SelectAll();
    }

    private void PlaceEditor()
    {
        if (editor is null || state.Annotations.FirstOrDefault(a => a.Id == editingId) is not { } a) return;
        var at = view.ImageToView(new Point(a.StartPoint.X, a.StartPoint.Y));
        // Matches the on-screen size of the drawn text: 20 at Scale 0.5 shows as 10, never below
        // 8.
        editor.FontSize = Math.Max(8, a.FontSize * view.Scale);
        // A colour that does not parse shows red.
        editor.Foreground = new SolidColorBrush(SkiaBitmaps.ParseHex(a.ColorHex) is { } c ? Color.FromRgb(c.Red, c.Green, c.Blue) : Colors.Red);
        SetLeft(editor, at.X);
        SetTop(editor, at.Y);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // The layer is in device pixels: 800 units wide at a DPI scale of 1.5 gives 1200 pixels.
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        int w = (int)Math.Ceiling(ActualWidth * dpi), h = (int)Math.Ceiling(ActualHeight * dpi);
        // The annotation being typed is left out; its text box stands in for it.
        var shown = state.Annotations.Where(a => a.Id != editingId).ToList();
        if (w > 0 && h > 0 && shown.Count > 0)
        {
            var m = view.ImageTransform;
            using var layer = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(layer))
            {
                canvas.Clear(SKColors.Transparent);
                // The image-to-view transform scaled by the DPI, so annotations are drawn in image
                // coordinates straight onto device pixels.
                canvas.SetMatrix(new SKMatrix((float)(m.M11 * dpi), (float)(m.M21 * dpi), (float)(m.OffsetX * dpi),
                    (float)(m.M12 * dpi), (float)(m.M22 * dpi), (float)(m.OffsetY * dpi), 0, 0, 1));
                MarkupRenderer.Draw(canvas, shown);
            }
            dc.DrawImage(EditingImages.ToWpf(layer), new Rect(0, 0, ActualWidth, ActualHeight));
        }

        // Selection: a dashed box and the drag handles.
        if (state.Selected is not { } selected || selected.Id == editingId) return;
        var r = selected.BoundingRect;
        var box = new Rect(view.ImageToView(new Point(r.Left, r.Top)), view.ImageToView(new Point(r.Right, r.Bottom)));
        // Four view pixels of air, so the dashed box does not sit on the stroke.
        box.Inflate(4, 4);
        dc.DrawRectangle(null, new Pen(Brushes.White, 1) { DashStyle = DashStyles.Dash }, box);
        foreach (var hp in selected.HandlePositions())
        {
            var v = view.ImageToView(new Point(hp.X, hp.Y));
            dc.DrawRectangle(Brushes.White, new Pen(Brushes.Black, 1), new Rect(v.X - 4, v.Y - 4, 8, 8));
        }
    }
}
