/*
 * Runs the viewer's markup editing mode. On entry it clears any rotation, fits the image, and
 * connects one shared annotation state to a drawing overlay and a control panel. Undo and delete
 * change the annotation list and then notify, which resyncs the panel. At save time,
 * CreateRenderer takes a snapshot of the annotations and the view's pixel size, then scales them
 * onto the full-resolution bitmap.
 */
using Cyvobex.App.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using Cyvobex.App.Features;
using Cyvobex.App.Shell;
using Cyvobex.Core.Editing;
using SkiaSharp;

namespace Cyvobex.App.Viewer.Modes;

/// <summary>Markup editing presentation: the annotation overlay, the tool panel and the
/// shortcut map. Rendering and the markup parameter JSON are in the core. Undo, delete and
/// overlay input are locked while saving.</summary>
public sealed class MarkupMode : EditingModeBase
{
    public const string ModeId = "markup";
    public override string Id => ModeId;
    protected override EditKind Kind => EditKind.Markup;

    private MarkupState? state;
    private MarkupOverlay? overlay;
    private MarkupPanel? panel;

    /// <summary>
    /// Saving needs at least one annotation that would draw something: any non-text annotation, or
    /// text with at least one character.
    /// </summary>
    protected override bool CanSave => state?.Annotations is { Count: > 0 } a
                                       && a.Any(x => x.Kind != MarkupTool.Text || x.Text.Length > 0);

    protected override void OnEnter(ZoomImageView view)
    {
        // Rotating back by the current quarter turns puts the view at zero rotation, which the
        // width/height-only scaling at export relies on.
        if (view.QuarterTurns != 0) view.Rotate(-view.QuarterTurns);
        view.FitToWindow();
        state = new MarkupState();
        overlay = new MarkupOverlay(view, state);
        AutomationProperties.SetAutomationId(overlay, "Markup.Overlay");
        panel = new MarkupPanel(state, UndoLast, Save, Cancel);
        // The panel is resynced after every state change, using the current saving flag.
        state.Changed += () => panel?.Sync(IsSaving);
        Overlay = overlay;
        Panel = panel.Root;
        panel.Sync(false);
    }

    protected override void OnExit()
    {
        overlay?.Detach();
        overlay = null;
        panel = null;
        state = null;
    }

    private void UndoLast()
    {
        if (state is null || IsSaving) return;
        // Any edit still open in the overlay is committed first, so it counts as the last
        // annotation.
        overlay?.CommitEditing();
        if (state.Annotations.Count == 0) return;
        var last = state.Annotations[^1];
        state.Annotations.RemoveAt(state.Annotations.Count - 1);
        // Clears the selection when the removed annotation was the selected one, so the selection
        // never points at a missing annotation.
        if (state.SelectedId == last.Id) state.SelectedId = null;
        state.NotifyChanged();
    }

    private void DeleteSelected()
    {
        if (state?.SelectedId is not { } id || IsSaving) return;
        // If no annotation matches the id, nothing is removed, but the selection is still cleared
        // and listeners are notified.
        state.Annotations.RemoveAll(a => a.Id == id);
        state.SelectedId = null;
        state.NotifyChanged();
    }

    protected override void OnSavingChanged()
    {
        if (overlay is not null) overlay.IsLocked = IsSaving;
        panel?.Sync(IsSaving);
        base.OnSavingChanged();
    }

    /// <summary>Export-time burn-in: annotations are captured now in view pixel dimensions
    /// and burned into the full-resolution pixels, with the parameter JSON.</summary>
    protected override Func<SKBitmap, (SKBitmap Surface, string Parameters)> CreateRenderer()
    {
        overlay?.CommitEditing();
        // Empty text boxes are dropped, and the list is copied now, so later edits to the state do
        // not reach the renderer.
        var annotations = state!.Annotations
            .Where(a => a.Kind != MarkupTool.Text || a.Text.Length > 0).ToList();
        var w = View!.ImagePixelWidth; var h = View.ImagePixelHeight;
        return Render; // full-res may differ from the view's pixel size — scale the annotations then
        (SKBitmap Surface, string Parameters) Render(SKBitmap full)
        {
            // Example: view 1000×500 and full 4000×2000 give sx = sy = 4, so a line width of 3
            // becomes 12.
            var scaled = full.Width == w && full.Height == h ? annotations
                : annotations.Select(a => Scale(a, (float)full.Width / w, (float)full.Height / h)).ToList();
            return (MarkupRenderer.Apply(full, scaled), MarkupRenderer.ToExportParametersJson(scaled.Count));
        }
    }

    private static MarkupAnnotation Scale(MarkupAnnotation a, float sx, float sy)
    {
        // Line width and font size scale with the average factor.
        var zoom = (sx + sy) / 2f;
        return a with
        {
            StartPoint = new SKPoint(a.StartPoint.X * sx, a.StartPoint.Y * sy),
            EndPoint = new SKPoint(a.EndPoint.X * sx, a.EndPoint.Y * sy),
            Points = a.Points.Select(p => new SKPoint(p.X * sx, p.Y * sy)).ToList(),
            LineWidth = a.LineWidth * zoom, FontSize = a.FontSize * zoom,
        };
    }

    public override bool HandleKey(KeyEventArgs e)
    {
        var chord = KeyChord.From(e);
        if (chord.Key == Key.Z && chord.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // Ctrl+Shift+Z is consumed but does nothing.
            if (!chord.Modifiers.HasFlag(ModifierKeys.Shift)) UndoLast();
            return true;
        }
        if (IsEnter(e)) { Save(); return true; }
        // Delete or Backspace with no modifiers is consumed even when nothing is selected.
        if (chord.Key is Key.Delete or Key.Back && chord.Modifiers is ModifierKeys.None)
        { DeleteSelected(); return true; }
        return false;
    }
}
