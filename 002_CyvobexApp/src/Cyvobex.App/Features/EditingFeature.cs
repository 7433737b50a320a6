/*
 * Connects the crop, adjust and markup editors to the viewer. Register adds the three viewer modes
 * and builds commands for them and for horizontal and vertical flips. It places those commands on
 * the viewer toolbar, the image menu and the item and viewer context menus, then adds a settings
 * section. Every command works on Target: the viewer's current item while the viewer is open,
 * otherwise the single selected browser item. Run either switches an open viewer into a mode or,
 * after a Pro license check, opens the viewer directly in that mode. Flip stages a pending flip in
 * AdjustMode.PendingFlip before calling Run. EditKinds maps edit kinds to text and ids, and
 * EditingImages converts bitmaps between WPF and SkiaSharp.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Cyvobex.App.Browser;
using Cyvobex.App.Controls;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;
using Cyvobex.App.Viewer;
using Cyvobex.App.Viewer.Modes;
using Cyvobex.Core.Editing;
using Cyvobex.Core.Localization;
using Cyvobex.Core.Licensing;
using Cyvobex.Core.Settings;
using SkiaSharp;

namespace Cyvobex.App.Features;

/// <summary>
/// 编辑功能胶水 —— 只负责把「裁剪 / 调整 / 标注」接到影院里去：
/// 命令（工具栏按钮 + 菜单 + 右键 + 快捷键）、进入编辑模式、
/// 以及「保存方式」「旋转画布」设置。
///
/// 每种编辑都做成独立的影院模式（CropMode / AdjustMode / MarkupMode），
/// 影院只保留「宿主」这一个角色。
/// </summary>
public sealed class EditingFeature : IAppFeature
{
    /// <summary>
    /// Read from AppHost on every access rather than cached in a field.
    /// </summary>
    private static ViewerState V => AppHost.Viewer;

    public void Register()
    {
        // Each mode is registered once at startup. The commands below reach them only through the
        // id strings they pass to Run.
        V.RegisterMode(new CropMode());
        V.RegisterMode(new AdjustMode());
        V.RegisterMode(new MarkupMode());

        // 关闭影院时清掉尚未用掉的翻转。
        V.Closed += _ => AdjustMode.PendingFlip = default;

        var commands = AppHost.Commands;

        // Crop and markup have no shortcut. Adjust is bound to A, scoped to the viewer. All three
        // are hidden for video items through ViewerFeature.NotVideo.
        var crop = new UiCommand
        {
            Id = "editing.crop",
            Label = () => Loc.L("裁剪…"),
            Icon = "\uE7A8",                                // Crop
            ToolTip = () => Loc.L("裁剪"),
            Execute = () => Run("crop"),
            CanExecute = () => CanRun(),
            IsVisible = ViewerFeature.NotVideo,
        };
        var adjust = new UiCommand
        {
            Id = "editing.adjust",
            Label = () => Loc.L("调整…"),
            Icon = "\uE9E9",                                // Adjust
            ToolTip = () => Loc.L("旋转 / 亮度 / 对比度 / 饱和度（A）"),
            Keys = [new KeyChord(Key.A)],
            Scope = KeyScope.Viewer,
            Execute = () => Run("adjust"),
            CanExecute = () => CanRun(),
            IsVisible = ViewerFeature.NotVideo,
        };
        var markup = new UiCommand
        {
            Id = "editing.markup",
            Label = () => Loc.L("标注…"),
            Icon = "\uE70F",                                // Edit（铅笔）
            ToolTip = () => Loc.L("标注（箭头 / 矩形 / 椭圆 / 画笔 / 文字）"),
            Execute = () => Run("markup"),
            CanExecute = () => CanRun(),
            IsVisible = ViewerFeature.NotVideo,
        };

        // The flips pass allowInAdjust, so they stay enabled while AdjustMode is active. They are
        // added only to the image menu, not to the toolbar or the context menus.
        var flipH = new UiCommand
        {
            Id = "editing.flipHorizontal",
            Label = () => Loc.L("水平翻转"),
            Execute = () => Flip(horizontal: true),
            CanExecute = () => CanRun(allowInAdjust: true),
        };
        var flipV = new UiCommand
        {
            Id = "editing.flipVertical",
            Label = () => Loc.L("垂直翻转"),
            Execute = () => Flip(horizontal: false),
            CanExecute = () => CanRun(allowInAdjust: true),
        };

        // 影院顶部工具栏（图标）
        commands.AddViewerToolbar(order: 410, crop);
        commands.AddViewerToolbar(order: 420, adjust);
        commands.AddViewerToolbar(order: 430, markup);

        // 主菜单「图片」分组 —— 在浏览页或打开图片时可用
        commands.AddMenu("image", group: 500, order: 10, crop);
        commands.AddMenu("image", group: 500, order: 20, adjust);
        commands.AddMenu("image", group: 500, order: 30, markup);
        commands.AddMenu("image", group: 500, order: 40, flipH);
        commands.AddMenu("image", group: 500, order: 50, flipV);

        // 右键菜单（浏览页 / 影院的选中图片）
        foreach (var target in new[] { ContextTarget.Items, ContextTarget.Viewer })
        {
            // For anything other than exactly one image, the factory returns null instead of a
            // command. For example, two selected images give Count 2 and no crop entry.
            commands.AddContext(target, 600, 10, ctx => IsSingleImage(ctx) ? crop : null);
            commands.AddContext(target, 600, 20, ctx => IsSingleImage(ctx) ? adjust : null);
            commands.AddContext(target, 600, 30, ctx => IsSingleImage(ctx) ? markup : null);
        }

        // 设置界面 —— 保存方式
        AppHost.Extensions.AddSettingsSection(200, () => Loc.L("编辑（裁剪等）"), BuildSettingsSection);
    }

    private static bool IsSingleImage(MenuContext ctx) => ctx.Items.Count == 1 && ctx.Items[0].IsImage;

    /// <summary>
    /// An open viewer wins even when the browser has a selection. With the viewer closed, zero or
    /// two or more selected items give null.
    /// </summary>
    private static BrowserItem? Target()
    {
        if (V.IsOpen) return V.Current;
        var sel = AppHost.Browser.SelectedItems;
        return sel.Count == 1 ? sel[0] : null;
    }

    /// <summary>调整模式中水平镜像、垂直翻转是实时预览，因此允许在该模式中执行。</summary>
    private static bool CanRun(bool allowInAdjust = false)
    {
        // Example: with CropMode active, CanRun() and CanRun(true) are both false. With AdjustMode
        // active, only CanRun(true), as used by the flips, is true. With the viewer closed, only
        // editability matters, because Run will open the viewer.
        if (!EditingImages.CanEdit(Target())) return false;
        if (!V.IsOpen) return true;                          // 可以先打开影院

        // 其他影院模式（裁剪、标注等）会占用内容区域，因此编辑命令不可用。
        if (V.ActiveMode is not null) return allowInAdjust && V.ActiveMode is AdjustMode;

        ZoomImageView? view = V.ImageView;
        // With the viewer open and no mode active, the command is enabled only once an image
        // source is actually displayed.
        return view?.Source is not null;                     // 已显示图片
    }

    private static void Run(string modeId)
    {
        var item = Target();
        if (!EditingImages.CanEdit(item)) return;

        if (V.IsOpen)
        {
            // When a mode is already active, Run does nothing. It never switches from one mode to
            // another.
            if (V.ActiveMode is null) V.EnterMode(modeId);
            return;
        }

        // Any id other than "crop" or "adjust" maps to Markup. This kind is used only for the
        // license check on the path that opens the viewer.
        var kind = modeId switch
        {
            "crop" => EditKind.Crop,
            "adjust" => EditKind.Adjust,
            _ => EditKind.Markup,
        };

        // 顶部工具栏 / 快捷键可能从浏览页触发编辑模式；入口也须把控，而不止菜单项。
        if (!LicenseService.RequirePro(EditKinds.Feature(kind), AppHost.MainWindow)) return;
        // The ! relies on CanEdit having returned true, and CanEdit needs a non-null image item.
        V.Open(item!, modeId);
    }

    private static void Flip(bool horizontal)
    {
        // 调整模式中直接即时预览并累计到保存结果里 —— 翻转不能静悄悄地丢掉
        if (V.ActiveMode is AdjustMode adjust)
        {
            // The flip is toggled on the running adjust session and applied to its preview and
            // result.
            adjust.ToggleFlip(horizontal);
            return;
        }

        // 其他情况先记下翻转再进入调整模式。影院原本就开着，或没能打开影院时，
        // 清掉记下的翻转，免得留到下一次。
        var wasOpen = V.IsOpen;
        // The tuple is (horizontal, vertical). Flip(true) stages (true, false), and Flip(false)
        // stages (false, true).
        AdjustMode.PendingFlip = (horizontal, !horizontal);
        Run("adjust");
        // The staged flip is kept only when this call opened the viewer. It is cleared if the
        // viewer was already open, in which case Run only entered the mode or did nothing. It is
        // also cleared if the viewer stayed closed, for example when the license check declined.
        if (wasOpen || !V.IsOpen) AdjustMode.PendingFlip = default;
    }

    // ---- 设置界面 --------------------------------------------------------------

    private static FrameworkElement BuildSettingsSection()
    {
        // The settings are loaded once when the section is built. Every radio handler below writes
        // through this same instance.
        var settings = SettingsService.Load();
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };

        panel.Children.Add(new TextBlock { Text = Loc.L("保存方式"), Margin = new Thickness(0, 0, 0, 4) });

        var note = new TextBlock
        {
            Text = Loc.L("覆盖时原图会先移到回收站（可放回），再写入编辑结果。"),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Margin = new Thickness(20, 2, 0, 0),
        };
        note.SetResourceReference(TextBlock.ForegroundProperty, "Cyvobex.TextSecondary");

        // One radio button per save behavior. The shared GroupName keeps them mutually exclusive.
        foreach (var behavior in EditSaveBehaviors.All)
        {
            var choice = behavior;
            var rb = new RadioButton
            {
                Content = EditSaveBehaviors.DisplayName(behavior),
                GroupName = "Cyvobex.EditSaveBehavior",
                IsChecked = settings.EditSaveBehavior == behavior,
                Margin = new Thickness(0, 2, 0, 2),
            };
            AutomationProperties.SetAutomationId(rb, "Settings.EditSave." + EditSaveBehaviors.Key(behavior));
            // Checked fires only when a button becomes checked, and the note is shown only for
            // Overwrite.
            rb.Checked += (_, _) =>
            {
                settings.SetEditSaveBehavior(choice);
                note.Visibility = choice == EditSaveBehavior.Overwrite ? Visibility.Visible : Visibility.Collapsed;
            };
            panel.Children.Add(rb);
        }

        // IsChecked is set in the initializer before the Checked handler is attached, so the
        // initial visibility has to be set here by hand.
        note.Visibility = settings.EditSaveBehavior == EditSaveBehavior.Overwrite
            ? Visibility.Visible : Visibility.Collapsed;
        panel.Children.Add(note);

        // 旋转时画布的处理方式
        panel.Children.Add(new TextBlock { Text = Loc.L("旋转画布"), Margin = new Thickness(0, 10, 0, 4) });

        (RotationCanvasMode? Mode, string Key, string Label)[] options =
        {
            (null, "ask", Loc.L("每次询问")),
            (RotationCanvasMode.FullCanvas, "fullCanvas", Loc.L("保留完整画面")),
            (RotationCanvasMode.CropToFill, "cropToFill", Loc.L("自动裁掉空白")),
        };

        // A null mode stands for asking every time. A remembered value of null therefore checks
        // the "ask" button, and choosing it stores null.
        foreach (var (mode, key, label) in options)
        {
            var choice = mode;
            var rb = new RadioButton
            {
                Content = label,
                GroupName = "Cyvobex.RotationCanvasMode",
                IsChecked = settings.RememberedRotationCanvasMode == mode,
                Margin = new Thickness(0, 2, 0, 2),
            };
            AutomationProperties.SetAutomationId(rb, "Settings.RotationCanvas." + key);
            rb.Checked += (_, _) => settings.SetRememberedRotationCanvasMode(choice);
            panel.Children.Add(rb);
        }

        return panel;
    }
}

/// <summary>编辑类型的共用文本 / 默认值。</summary>
public static class EditKinds
{
    /// <summary>
    /// The four mappers each treat any kind other than Crop and Adjust as Markup.
    /// </summary>
    public static string Name(EditKind k) => k switch
    {
        EditKind.Crop => Loc.L("裁剪"),
        EditKind.Adjust => Loc.L("调整"),
        _ => Loc.L("标注"),
    };

    /// <summary>另存为新文件时附加在文件名末尾的后缀。</summary>
    public static string Suffix(EditKind k) => k switch
    {
        EditKind.Crop => Loc.L("-裁剪"),
        EditKind.Adjust => Loc.L("-调整"),
        _ => Loc.L("-标注"),
    };

    /// <summary>这类编辑对应的付费功能。</summary>
    public static ProFeature Feature(EditKind k) => k switch
    {
        EditKind.Crop => ProFeature.Crop,
        EditKind.Adjust => ProFeature.Adjust,
        _ => ProFeature.Markup,
    };

    /// <summary>这类编辑的操作标识。</summary>
    public static string Operation(EditKind k) => k switch
    {
        EditKind.Crop => "crop",
        EditKind.Adjust => "adjust",
        _ => "markup",
    };
}

/// <summary>
/// 编辑流程的图片处理胶水 —— WPF 位图 ↔ SkiaSharp 位图。
/// </summary>
public static class EditingImages
{
    /// <summary>目标能否编辑：须是图片，且格式支持编辑。</summary>
    public static bool CanEdit(BrowserItem? item) => item is { IsImage: true } && Cyvobex.Core.Editing.ImageCrop.CanEdit(item.Path);

    /// <summary>
    /// 按原始尺寸完整解码；读不出时抛 <see cref="Cyvobex.Core.Editing.EditingException"/>。
    /// </summary>
    public static SKBitmap DecodeFull(string path, CancellationToken ct = default)
    {
        // Decodes at full size and honors cancellation. A missing image becomes an
        // EditingException with the decoder's error description, or with generic text when there
        // is none.
        var decoded = Cyvobex.Core.Imaging.WicImageDecoder.Decode(path, Cyvobex.Core.Imaging.DecodeOptions.Full, ct);
        if (decoded.Image is not { } source)
            throw new Cyvobex.Core.Editing.EditingException(decoded.Error?.Describe() ?? Loc.L("无法读取图片"));
        return ToSkia(source);
    }

    /// <summary>WPF 位图 → 非预乘 BGRA 的 SkiaSharp 位图 (编辑的统一工作格式)。</summary>
    public static SKBitmap ToSkia(System.Windows.Media.Imaging.BitmapSource source)
    {
        // Converts only when the source is not already Bgra32. WPF's Bgra32 is non-premultiplied,
        // which matches the Unpremul SKBitmap below.
        var bgra = source.Format == System.Windows.Media.PixelFormats.Bgra32
            ? source
            : new System.Windows.Media.Imaging.FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);

        int w = bgra.PixelWidth, h = bgra.PixelHeight;
        var dst = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        try
        {
            // 用 IntPtr 重载直接写进 SKBitmap 的像素缓冲区; 格式转换已由 FormatConvertedBitmap 完成。
            bgra.CopyPixels(System.Windows.Int32Rect.Empty, dst.GetPixels(), dst.ByteCount, dst.RowBytes);
            return dst;
        }
        catch
        {
            // On failure, the new SKBitmap is disposed before rethrowing. On success, the caller
            // owns it.
            dst.Dispose();
            throw;
        }
    }

    /// <summary>SkiaSharp 位图 → 冻结的 WPF 位图 (用于预览)。</summary>
    public static System.Windows.Media.Imaging.BitmapSource ToWpf(SKBitmap bitmap)
    {
        var pixels = Cyvobex.Core.Editing.SkiaBitmaps.ToBgraUnpremul(bitmap);
        // The stride is Width × 4, one BGRA pixel per 4 bytes with rows packed back to back, at 96
        // DPI.
        var src = System.Windows.Media.Imaging.BitmapSource.Create(
            bitmap.Width, bitmap.Height, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, pixels, bitmap.Width * 4);
        // Freezing makes the bitmap read-only and usable from threads other than the one that
        // created it.
        src.Freeze();
        return src;
    }
}
