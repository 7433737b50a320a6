/*
 * Runs the adjust editing mode. On entry it resets the viewer's rotation, makes a preview copy of
 * the image no larger than 2048 pixels on a side, and builds an AdjustPanel whose callbacks all go
 * through Set. Set stores a new immutable ImageAdjustments value, syncs the panel and queues one
 * background render into the Preview overlay. Saving uses a renderer that applies the adjustments
 * captured at that moment to the full bitmap. OnExit unhooks the preview and disposes its bitmap.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Cyvobex.App.Controls;
using Cyvobex.App.Features;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;
using Cyvobex.App.Views.Batch;
using Cyvobex.Core.Batch;
using Cyvobex.Core.Editing;
using Cyvobex.Core.Localization;
using SkiaSharp;

namespace Cyvobex.App.Viewer.Modes;

/// <summary>
/// Adjust editing: rotation (quarters and a fine angle on the chosen canvas), flips, the colour
/// sliders and one-click enhance, previewed live over the image. Rendering and the parameter JSON
/// are <see cref="AdjustmentRenderer"/> and <see cref="ImageAdjustments"/>.
/// </summary>
public sealed class AdjustMode : EditingModeBase
{
    public const string ModeId = "adjust";
    public override string Id => ModeId;
    protected override EditKind Kind => EditKind.Adjust;

    /// <summary>A flip asked for before the mode was entered (the flip commands outside the mode); used up on entry.</summary>
    public static (bool Horizontal, bool Vertical) PendingFlip { get; set; }

    /// <summary>
    /// The whole edit state is one record value, replaced through Set and never mutated in place,
    /// so a renderer can capture it safely.
    /// </summary>
    private ImageAdjustments adjustments = ImageAdjustments.Identity;
    /// <summary>
    /// True once a canvas treatment for fine angles is settled, either from the remembered setting
    /// or from the user's answer; while false, ChangeAngle asks.
    /// </summary>
    private bool canvasChosen;
    /// <summary>
    /// Coalesces bursts of Set calls into a single queued render.
    /// </summary>
    private bool renderQueued;
    private SKBitmap? previewSource;
    private Preview? preview;
    private AdjustPanel? panel;

    /// <summary>
    /// Saving is offered only once something differs from the identity adjustments.
    /// </summary>
    protected override bool CanSave => !adjustments.IsIdentity;

    protected override void OnEnter(ZoomImageView view)
    {
        // Undoes the viewer's own quarter turns, so the rotation comes only from the adjustments.
        if (view.QuarterTurns != 0) view.Rotate(-view.QuarterTurns);
        view.FitToWindow();
        var remembered = SettingsService.Load().RememberedRotationCanvasMode;
        canvasChosen = remembered is not null;
        adjustments = ImageAdjustments.Identity with
        {
            RotationCanvasMode = remembered ?? RotationCanvasMode.FullCanvas,
            FlipHorizontal = PendingFlip.Horizontal,
            FlipVertical = PendingFlip.Vertical,
        };
        // The pending flip is cleared so that it applies to this entry only and not to a later
        // one.
        PendingFlip = default;

        // The live preview works on a copy no larger than a screen.
        var source = EditingImages.ToSkia(view.Source!);
        // Example: a 4096 × 3072 image gives min(1, 2048/4096) = 0.5, so the preview is 2048 ×
        // 1536; a 1000 × 800 image gives 1, and the decode itself is used.
        var scale = Math.Min(1.0, 2048.0 / Math.Max(source.Width, source.Height));
        previewSource = scale < 1
            ? BatchImageLoader.Resize(source, Math.Max(1, (int)(source.Width * scale)), Math.Max(1, (int)(source.Height * scale)))
            : source;
        // The full-size decode is disposed only when a smaller copy replaced it; otherwise it is
        // the preview source and must stay alive.
        if (!ReferenceEquals(previewSource, source)) source.Dispose();

        preview = new Preview(view);
        AutomationProperties.SetAutomationId(preview, "Adjust.Preview");
        panel = new AdjustPanel(() => adjustments, Set, () => Turn(-1), () => Turn(1), ChangeAngle,
            ChangeCanvasMode, () => !canvasChosen, Enhance, Save, Cancel);
        Overlay = preview;
        Panel = panel.Root;
        Render();
    }

    protected override void OnExit()
    {
        preview?.Detach();
        preview = null;
        panel = null;
        previewSource?.Dispose();
        previewSource = null;
    }

    /// <summary>Flips the picture being adjusted (the flip commands while the mode is on).</summary>
    public void ToggleFlip(bool horizontal) => Set(horizontal
        ? adjustments with { FlipHorizontal = !adjustments.FlipHorizontal }
        : adjustments with { FlipVertical = !adjustments.FlipVertical });

    private void Set(ImageAdjustments next)
    {
        // Changes are ignored while a save is running, so the saved result matches what was shown.
        if (IsSaving) return;
        adjustments = next;
        panel?.Sync(IsSaving);
        Render();
    }

    private void Turn(int quarters) => Set(adjustments with { RotationQuarterTurns = adjustments.RotationQuarterTurns + quarters });

    /// <summary>Sets the total angle; a fine angle asks once for the canvas treatment unless one is chosen. False when cancelled.</summary>
    private bool ChangeAngle(double angle)
    {
        var mode = adjustments.RotationCanvasMode;
        // Only angles that are not multiples of 90 leave blank corners: 45 asks and 90 does not.
        // The dialog appears at most once per entry, and never when a mode is remembered.
        if (angle % 90 != 0 && !canvasChosen)
        {
            var (button, remember) = ChoiceDialog.Show(AppHost.MainWindow, Loc.L("旋转画布"),
                Loc.L("旋转后画面四角会出现空白，要怎么处理？"),
                Loc.L("保留完整画面：扩大画布，PNG / TIFF 的空白角落透明，其他格式使用白底。\n自动裁掉空白：居中裁剪边缘，保留尽可能大的画面。"),
                [Loc.L("保留完整画面"), Loc.L("自动裁掉空白"), Loc.L("取消")],
                checkboxText: Loc.L("记住此选择，下次不再询问"));
            // Button 2 is Cancel; the angle stays unchanged and the caller learns of it through
            // the false result.
            if (button == 2) return false;
            mode = button == 0 ? RotationCanvasMode.FullCanvas : RotationCanvasMode.CropToFill;
            canvasChosen = true;
            if (remember) SettingsService.Load().SetRememberedRotationCanvasMode(mode);
        }
        // Quarter turns are reset to zero because the angle given is the total rotation.
        Set(adjustments with { RotationQuarterTurns = 0, RotationDegrees = angle, RotationCanvasMode = mode });
        return true;
    }

    private void ChangeCanvasMode(RotationCanvasMode mode)
    {
        canvasChosen = true;
        Set(adjustments with { RotationCanvasMode = mode });
    }

    private void Enhance()
    {
        if (previewSource is null) return;
        var s = ImageEnhancer.Suggest(previewSource);
        Set(adjustments with { Brightness = s.Brightness, Contrast = s.Contrast, Saturation = s.Saturation });
    }

    /// <summary>Renders the preview once the current burst of changes is over.</summary>
    private void Render()
    {
        if (renderQueued) return;
        renderQueued = true;
        // Background priority lets the pending input events run first. The closure reads
        // adjustments when it runs, so it always renders the latest state.
        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            renderQueued = false;
            // Exit may happen before the queued render runs; the nulls set by OnExit make it do
            // nothing.
            if (previewSource is null || preview is null || View is not { } view) return;
            using var rendered = AdjustmentRenderer.Apply(previewSource, adjustments);
            preview.Show(EditingImages.ToWpf(rendered), adjustments.OutputSize(view.ImagePixelWidth, view.ImagePixelHeight));
        });
    }

    protected override void OnSavingChanged()
    {
        panel?.Sync(IsSaving);
        base.OnSavingChanged();
    }

    protected override Func<SKBitmap, (SKBitmap Surface, string Parameters)> CreateRenderer()
    {
        // The current value is copied now, so changes made later cannot alter the render already
        // handed to the base class.
        var a = adjustments;
        return full => (AdjustmentRenderer.Apply(full, a), a.ToExportParametersJson());
    }

    public override bool HandleKey(KeyEventArgs e)
    {
        if (!IsEnter(e)) return false;
        Save();
        return true;
    }

    /// <summary>Covers the image with the adjusted preview, at the viewer's zoom, fitted and centred.</summary>
    private sealed class Preview : FrameworkElement
    {
        private readonly ZoomImageView view;
        private BitmapSource? image;
        private (int Width, int Height) size;

        public Preview(ZoomImageView view)
        {
            this.view = view;
            view.ViewChanged += InvalidateVisual;
        }

        public void Detach() => view.ViewChanged -= InvalidateVisual;

        public void Show(BitmapSource bitmap, (int Width, int Height) outputSize)
        {
            image = bitmap;
            size = outputSize;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(TryFindResource("Cyvobex.ViewerBackground") as Brush ?? Brushes.Black, null, new Rect(RenderSize));
            if (image is null || size.Width <= 0 || size.Height <= 0) return;
            // The scale is the viewer's zoom, capped so the output fits the overlay. Example: a
            // 3000 × 2000 output in 1500 × 900 at zoom 1 gives min(1, 0.5, 0.45) = 0.45, which
            // draws 1350 × 900 at x = 75.
            var s = Math.Min(view.Scale, Math.Min(ActualWidth / size.Width, ActualHeight / size.Height));
            double w = size.Width * s, h = size.Height * s;
            dc.DrawImage(image, new Rect((ActualWidth - w) / 2, (ActualHeight - h) / 2, w, h));
        }
    }
}
