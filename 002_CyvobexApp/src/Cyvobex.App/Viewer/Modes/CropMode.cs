/*
 * Runs the crop editing mode. On entry it resets the viewer's rotation, fits the image and lays a
 * CropOverlay over it, with a panel of reset, cancel and apply buttons and a size caption. Each
 * overlay change calls Sync, which refreshes the caption and enables the buttons. On save, the
 * frame is captured in the view's pixels and mapped onto the full decode.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Cyvobex.App.Controls;
using Cyvobex.App.Features;
using Cyvobex.Core.Editing;
using Cyvobex.Core.Localization;
using SkiaSharp;

namespace Cyvobex.App.Viewer.Modes;

/// <summary>Crop editing: the crop frame over the image, its size and the apply / cancel panel.
/// The cut itself and its parameter JSON are <see cref="ImageCrop"/>'s.</summary>
public sealed class CropMode : EditingModeBase
{
    public const string ModeId = "crop";
    public override string Id => ModeId;
    protected override EditKind Kind => EditKind.Crop;

    private CropOverlay? overlay;
    private TextBlock? size;
    private Button? apply, reset;

    /// <summary>
    /// A crop must be at least 1 × 1 and smaller than the image on at least one side. Example: a
    /// 4000 × 3000 frame on a 4000 × 3000 image cannot be saved, while 4000 × 2999 can.
    /// </summary>
    protected override bool CanSave => overlay is { Crop: var c } && View is { } v
        && c.Width >= 1 && c.Height >= 1 && (c.Width < v.ImagePixelWidth || c.Height < v.ImagePixelHeight);

    protected override void OnEnter(ZoomImageView view)
    {
        // Undoes the viewer's quarter turns, so the frame is drawn over the unrotated pixels it
        // will cut.
        if (view.QuarterTurns != 0) view.Rotate(-view.QuarterTurns);
        view.FitToWindow();
        overlay = new CropOverlay(view);
        AutomationProperties.SetAutomationId(overlay, "Crop.Overlay");
        overlay.Changed += Sync;

        size = EditingUi.Caption("");
        AutomationProperties.SetAutomationId(size, "Crop.Size");
        reset = EditingUi.TextButton(Loc.L("重置"), "Crop.Reset", overlay.Reset);
        apply = EditingUi.TextButton(Loc.L("应用"), "Crop.Apply", Save);
        var confirm = new StackPanel { Orientation = Orientation.Horizontal };
        confirm.Children.Add(EditingUi.TextButton(Loc.L("取消"), "Crop.Cancel", Cancel));
        confirm.Children.Add(EditingUi.PrimaryButton(apply));
        var row = new DockPanel { LastChildFill = false };
        DockPanel.SetDock(reset, Dock.Left);
        DockPanel.SetDock(confirm, Dock.Right);
        row.Children.Add(reset);
        row.Children.Add(confirm);
        size.Margin = new Thickness(12, 0, 12, 0);
        row.Children.Add(size);
        Overlay = overlay;
        Panel = EditingUi.Frame(row, "Crop.Panel", 560, 16);
        Sync();
    }

    protected override void OnExit()
    {
        overlay?.Detach();
        overlay = null;
        size = null;
        apply = reset = null;
    }

    private void Sync()
    {
        // Sync can be raised after OnExit has cleared the fields; apply and reset are set together
        // with size, so they are not null past this check.
        if (overlay is null || size is null) return;
        var c = overlay.Crop;
        // Shows the frame size rounded to whole pixels, so 1234.6 displays as 1235.
        size.Text = $"{Math.Round(c.Width):0} × {Math.Round(c.Height):0}";
        apply!.IsEnabled = CanSave && !IsSaving;
        // Reset is useful only when the frame is smaller than the image, and it is disabled during
        // a save.
        reset!.IsEnabled = View is { } v && (c.Width < v.ImagePixelWidth || c.Height < v.ImagePixelHeight) && !IsSaving;
    }

    protected override void OnSavingChanged()
    {
        // Locks the frame while saving, so the shown crop cannot change under the running save.
        if (overlay is not null) overlay.IsLocked = IsSaving;
        Sync();
        base.OnSavingChanged();
    }

    /// <summary>The frame is taken now in the view's image pixels and mapped onto the full-resolution decode.</summary>
    protected override Func<SKBitmap, (SKBitmap Surface, string Parameters)> CreateRenderer()
    {
        // The frame and the shown size are read now, so later overlay changes cannot affect this
        // render.
        var c = overlay!.Crop;
        var frame = new SKRect((float)c.Left, (float)c.Top, (float)c.Right, (float)c.Bottom);
        var shown = new SKSize(View!.ImagePixelWidth, View.ImagePixelHeight);
        return full =>
        {
            // The frame is scaled from the shown size to the decode's size, then resolved to a
            // pixel rectangle within the decode's bounds. The same rectangle is used for the cut
            // and for the exported parameters.
            var rect = ImageCrop.ResolvePixelRect(ImageCrop.ScaleFromDisplay(frame, shown, new SKSizeI(full.Width, full.Height)), full.Width, full.Height);
            return (ImageCrop.Crop(full, rect), ImageCrop.ToExportParametersJson(rect));
        };
    }

    public override bool HandleKey(KeyEventArgs e)
    {
        if (!IsEnter(e)) return false;
        Save();
        return true;
    }
}
