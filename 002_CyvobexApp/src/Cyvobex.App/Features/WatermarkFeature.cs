/*
 * Opens the watermark editor for a single image from the Image menu, the browser item context menu
 * and the viewer context menu. The menu command picks its target with Target: the viewer's current
 * image if the viewer is open, otherwise a sole selected image. Context entries use the items
 * passed to them. Every path goes through CanOpen before the entry is offered, and through Open,
 * which requires a Pro licence for watermarking before logging and showing the editor window.
 */
using Cyvobex.App.Browser;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;
using Cyvobex.App.Views;
using Cyvobex.App.Views.Batch;
using Cyvobex.App.Views.Watermark;
using Cyvobex.Core.Licensing;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Features;

/// <summary> 添加水印入口：图像菜单、查看器与浏览区右键 → 添加水印…</summary>
public sealed class WatermarkFeature : IAppFeature
{
    private static BrowserItem? Target()
    {
        // While the viewer is open the browser selection is ignored, so a non-image in the viewer
        // yields null even if an image is selected.
        if (AppHost.Viewer.IsOpen)
        {
            var cur = AppHost.Viewer.Current;
            return cur is { IsImage: true } ? cur : null;
        }
        var st = AppHost.Browser;
        return st.SelectedItems.Count == 1 && st.SelectedItems[0].IsImage ? st.SelectedItems[0] : null;
    }

    private static bool CanOpen(BrowserItem? item) =>
        item is { IsImage: true } && WatermarkEditorWindow.CanWatermark(item.Path);

    private static void Open(BrowserItem item)
    {
        // Stops silently when the licence check returns false.
        if (!LicenseService.RequirePro(ProFeature.Watermark, AppHost.MainWindow)) return;
        AppLog.Write("watermark", "open editor: " + item.Path);
        AppHost.Windows.Show(new WatermarkEditorWindow(item.Path));
    }

    public void Register()
    {
        var cmds = AppHost.Commands;
        var cmd = new UiCommand
        {
            Id = "watermark.editor", Label = () => Loc.L("添加水印(_W)…"),
            Execute = () => { if (Target() is { } t) Open(t); },
            CanExecute = () => CanOpen(Target()),
        };
        cmds.AddMenu("image", 600, 10, cmd);
        cmds.AddContext(ContextTarget.Items, 650, 20, ctx =>
        {
            // Returning null leaves the entry out of the context menu unless exactly one image
            // that CanOpen accepts is targeted.
            if (ctx.Items is not { Count: 1 } || ctx.Items[0] is not { IsImage: true } one || !CanOpen(one)) return null;
            return new UiCommand { Id = "watermark.editor.context", Label = () => Loc.L("添加水印…"), Execute = () => Open(one) };
        });
        cmds.AddContext(ContextTarget.Viewer, 650, 20, ctx =>
        {
            var c = ctx.First;
            // Uses only the first context item; a null or unsupported item hides the entry.
            if (c is null || !CanOpen(c)) return null;
            return new UiCommand { Id = "watermark.editor.viewer", Label = () => Loc.L("添加水印…"), Execute = () => Open(c) };
        });
    }
}
