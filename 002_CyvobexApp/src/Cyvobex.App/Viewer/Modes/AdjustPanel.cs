/*
 * Builds a WPF control panel for image adjustments that live outside it: every read goes through
 * the get delegate, and every edit hands a new `with`-copied record to set. Slider handlers push
 * values out, while Sync pulls the current record back into the sliders, value labels, angle box
 * and buttons. The syncing flag stops Sync's own slider moves from being written back as edits.
 * The angle text box holds a draft that only reaches changeAngle when CommitAngle parses it, on
 * Enter or Apply. Sync(saving: true) disables the controls until a later Sync call clears it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Cyvobex.App.Features;
using Cyvobex.Core.Editing;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Viewer.Modes;

/// <summary>Adjust 编辑模式的控件面板：三档旋转 + 滑条式参数 + 一键增强 + 重置 /（取消 · 应用）。
/// <para><see cref="Sync"/> 会在参数变化后重同步滑块与数值标签。</para></summary>
public sealed class AdjustPanel
{
    /// <summary>
    /// The panel caches no adjustments; each handler calls get for the current record, so changes
    /// made by the owner are seen on the next read.
    /// </summary>
    private readonly Func<ImageAdjustments> get;
    private readonly Action<ImageAdjustments> set;
    private readonly List<SliderParts> sliders = [];
    private readonly Button flipH, flipV, reset, apply;
    private readonly Button fullCanvas, cropToFill;
    private readonly Slider angleSlider;
    private readonly TextBox angleBox;
    /// <summary>
    /// Returns whether the angle was taken; CommitAngle passes this result on, so Apply runs only
    /// when it is true.
    /// </summary>
    private readonly Func<double, bool> changeAngle;
    private readonly Func<bool> needsCanvasChoice;
    /// <summary>
    /// syncing is true only inside Sync's try block, and the ValueChanged handlers return early
    /// while it is set. saving keeps the last flag given to Sync so later resyncs keep the same
    /// lock.
    /// </summary>
    private bool syncing, saving;

    public FrameworkElement Root { get; }

    public AdjustPanel(Func<ImageAdjustments> get, Action<ImageAdjustments> set,
                       Action rotateLeft, Action rotateRight, Func<double, bool> changeAngle,
                       Action<RotationCanvasMode> changeCanvasMode, Func<bool> needsCanvasChoice,
                       Action enhance, Action applyAction, Action cancel)
    {
        this.get = get;
        this.set = set;
        this.changeAngle = changeAngle;
        this.needsCanvasChoice = needsCanvasChoice;

        // 第一行：任意角度 + 旋转画布选项 + 三档旋转。
        var rotateRow = Row();
        rotateRow.ToolTip = Loc.L("正角度顺时针，范围 −180° 至 +180°，可输入小数。回车仅确认角度。");
        var angleCaption = EditingUi.Caption(Loc.L("旋转角度"));
        angleCaption.Margin = new Thickness(0, 0, 8, 0);
        rotateRow.Children.Add(angleCaption);
        // Snapping to 1° ticks means dragging yields whole degrees only; fractional angles come
        // from the text box.
        angleSlider = EditingUi.Slider(-180, 180, 0, "Adjust.Slider.angle", 180);
        angleSlider.IsSnapToTickEnabled = true;
        angleSlider.TickFrequency = 1;
        angleSlider.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetName(angleSlider, Loc.L("旋转角度"));
        angleSlider.ValueChanged += (_, e) =>
        {
            if (syncing) return;
            var angle = e.NewValue;
            // When a canvas choice is needed, Sync first puts the slider back on the stored angle,
            // and the change is queued through the dispatcher so it runs after this event handler
            // returns; it is then followed by another Sync.
            if (needsCanvasChoice())
            {
                Sync(saving);
                angleSlider.Dispatcher.BeginInvoke(new Action(() => { changeAngle(angle); Sync(saving); }));
            }
            else
            {
                changeAngle(angle);
                Sync(saving);
            }
        };
        rotateRow.Children.Add(angleSlider);
        angleBox = new TextBox { Width = 68, Margin = new Thickness(8, 0, 2, 0),
                                 TextAlignment = TextAlignment.Right,
                                 VerticalAlignment = VerticalAlignment.Center,
                                 VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(angleBox, "Adjust.AngleInput");
        AutomationProperties.SetName(angleBox, Loc.L("旋转角度"));
        // Enter commits the draft. Escape throws it away by rewriting the box from the stored
        // angle and recomputing the buttons. Handled stops the key from going any further.
        angleBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { CommitAngle(); e.Handled = true; }
            else if (e.Key == Key.Escape) { SyncAngleText(); UpdateDraftButtons(); e.Handled = true; }
        };
        // Typing only re-evaluates Reset and Apply; nothing is applied until a commit, and
        // rewrites made by Sync are skipped.
        angleBox.TextChanged += (_, _) => { if (!syncing) UpdateDraftButtons(); };
        rotateRow.Children.Add(angleBox);
        var degreeCaption = EditingUi.Caption("°");
        degreeCaption.Margin = new Thickness(0, 0, 10, 0);
        rotateRow.Children.Add(degreeCaption);
        // Neither button keeps its own selection; Sync marks whichever one matches the record's
        // RotationCanvasMode.
        fullCanvas = EditingUi.TextButton(Loc.L("保留完整画面"), "Adjust.CanvasMode.fullCanvas",
            () => changeCanvasMode(RotationCanvasMode.FullCanvas));
        cropToFill = EditingUi.TextButton(Loc.L("自动裁掉空白"), "Adjust.CanvasMode.cropToFill",
            () => changeCanvasMode(RotationCanvasMode.CropToFill));
        fullCanvas.ToolTip = Loc.L("扩大画布，PNG / TIFF 的空白角落透明，其他格式使用白底");
        cropToFill.ToolTip = Loc.L("居中裁剪边缘，保留尽可能大的画面");
        rotateRow.Children.Add(fullCanvas);
        rotateRow.Children.Add(cropToFill);
        var rotate = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        rotate.Children.Add(EditingUi.IconButton("\uE80C", Loc.L("向左旋转 90°"), "Adjust.RotateLeft", rotateLeft, iconFont: true));
        rotate.Children.Add(EditingUi.IconButton("\uE80D", Loc.L("向右旋转 90°"), "Adjust.RotateRight", rotateRight, iconFont: true));
        // Each flip reads the current record and writes a copy with just that flag inverted, so a
        // second click restores it.
        flipH = EditingUi.IconButton("⇋", Loc.L("水平翻转（左右镜像）"), "Adjust.FlipHorizontal",
            () => set(get() with { FlipHorizontal = !get().FlipHorizontal }), iconFont: false);
        flipV = EditingUi.IconButton("⇅", Loc.L("垂直翻转（上下镜像）"), "Adjust.FlipVertical",
            () => set(get() with { FlipVertical = !get().FlipVertical }), iconFont: false);
        rotate.Children.Add(flipH);
        rotate.Children.Add(flipV);

        // 一键增强：自动估算一组参数，其余参数仍可继续手动微调。
        var auto = EditingUi.TextButton(Loc.L("一键增强"), "Adjust.Enhance", enhance);
        auto.ToolTip = Loc.L("根据画面整体亮度自动估算一组参数，仍可继续手动微调");
        auto.VerticalAlignment = VerticalAlignment.Center;

        // 三组参数按色彩阶段分行（基础色彩 / 色彩平衡 / 细节），每行一组滑块；
        // 一键增强在第一行右侧。
        var tuneRow = Row();
        tuneRow.Children.Add(rotate);
        tuneRow.Children.Add(EditingUi.Divider(28));
        // Each spec supplies the key used in automation IDs, a title, the range, the default, a
        // unit suffix and a get/set pair for one field of the record.
        AddSlider(tuneRow, new SliderSpec("brightness", () => Loc.L("亮度"), -0.5, 0.5, 0, "", a => a.Brightness, (a, v) => a with { Brightness = v }));
        AddSlider(tuneRow, new SliderSpec("contrast", () => Loc.L("对比度"), 0.5, 1.5, 1, "", a => a.Contrast, (a, v) => a with { Contrast = v }));
        AddSlider(tuneRow, new SliderSpec("saturation", () => Loc.L("饱和度"), 0.0, 2.0, 1, "", a => a.Saturation, (a, v) => a with { Saturation = v }));
        tuneRow.Children.Add(EditingUi.Divider(28));
        tuneRow.Children.Add(auto);

        var balanceRow = Row();
        AddSlider(balanceRow, new SliderSpec("hue", () => Loc.L("色相"), -180, 180, 0, "°", a => a.HueDegrees, (a, v) => a with { HueDegrees = v }));
        AddSlider(balanceRow, new SliderSpec("red", () => Loc.L("红"), -0.5, 0.5, 0, "", a => a.RedBalance, (a, v) => a with { RedBalance = v }));
        AddSlider(balanceRow, new SliderSpec("green", () => Loc.L("绿"), -0.5, 0.5, 0, "", a => a.GreenBalance, (a, v) => a with { GreenBalance = v }));
        AddSlider(balanceRow, new SliderSpec("blue", () => Loc.L("蓝"), -0.5, 0.5, 0, "", a => a.BlueBalance, (a, v) => a with { BlueBalance = v }));
        AddSlider(balanceRow, new SliderSpec("gamma", () => "Gamma", 0.4, 2.5, 1, "", a => a.Gamma, (a, v) => a with { Gamma = v }));

        var effectsRow = Row();
        AddSlider(effectsRow, new SliderSpec("sharpen", () => Loc.L("锐化"), 0.0, 2.0, 0, "", a => a.Sharpen, (a, v) => a with { Sharpen = v }));
        AddSlider(effectsRow, new SliderSpec("blur", () => Loc.L("模糊"), 0.0, 1.0, 0, "", a => a.Blur, (a, v) => a with { Blur = v }));
        // Reset goes back to the identity adjustments but keeps the chosen canvas mode.
        reset = EditingUi.TextButton(Loc.L("重置"), "Adjust.Reset", () =>
            set(ImageAdjustments.Identity with { RotationCanvasMode = get().RotationCanvasMode }));
        // Apply commits the typed angle first; applyAction is skipped when the text does not parse
        // or changeAngle returns false.
        apply = EditingUi.TextButton(Loc.L("应用"), "Adjust.Apply", () =>
        {
            if (CommitAngle()) applyAction(); // 确认时角度残缺就不提交——不留「应用成功但角度丢了」的假象
        });

        // Reset 靠左；Cancel/Apply 是本工具自己的一组确认，靠右。
        var footer = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 4, 0, 0) };
        DockPanel.SetDock(reset, Dock.Left);
        footer.Children.Add(reset);
        var confirm = new StackPanel { Orientation = Orientation.Horizontal };
        confirm.Children.Add(EditingUi.TextButton(Loc.L("取消"), "Adjust.Cancel", cancel));
        confirm.Children.Add(EditingUi.PrimaryButton(apply));
        DockPanel.SetDock(confirm, Dock.Right);
        footer.Children.Add(confirm);

        var content = new StackPanel();
        content.Children.Add(rotateRow);
        content.Children.Add(tuneRow);
        content.Children.Add(balanceRow);
        content.Children.Add(effectsRow);
        content.Children.Add(footer);
        // The initial Sync loads the current record into every control, since the sliders were
        // built with their defaults.
        Root = EditingUi.Frame(content, "Adjust.Panel", 780, 16);
        Sync();
    }

    private static WrapPanel Row() => new()
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 0, 0, 6),
    };

    /// <summary>
    /// Builds one header-and-slider cell and registers it in sliders, which is the only way Sync
    /// finds it to update.
    /// </summary>
    private void AddSlider(Panel row, SliderSpec spec)
    {
        var label = EditingUi.Caption(spec.Title());
        var value = EditingUi.Caption("0");
        // 数值标签的 AutomationId = 对应滑块的 key，便于自动化读取滑块取值。
        AutomationProperties.SetAutomationId(value, "Adjust.Value." + spec.Key);
        var header = new DockPanel
        {
            Width = 110,
            Margin = new Thickness(0, 0, 0, 3),
            Background = Brushes.Transparent,   // 透明底才能接收双击（没命中的像素收不到事件）
            ToolTip = Loc.L("双击恢复默认值"),
        };
        AutomationProperties.SetAutomationId(header, "Adjust.Header." + spec.Key);
        DockPanel.SetDock(value, Dock.Right);
        header.Children.Add(value);
        header.Children.Add(label);
        // 双击参数名重置为默认值；滑条本身仍负责拖动
        header.MouseLeftButtonDown += (_, e) =>
        {
            // Only a double click resets, and it writes just this field's default over the current
            // record.
            if (e.ClickCount != 2) return;
            set(spec.Set(get(), spec.Default));
            e.Handled = true;
        };
        var slider = EditingUi.Slider(spec.Min, spec.Max, spec.Default, "Adjust.Slider." + spec.Key, 110);
        AutomationProperties.SetName(slider, spec.Title());
        slider.ValueChanged += (_, e) =>
        {
            // Sync moves sliders programmatically; without this guard each of those moves would be
            // written back through set.
            if (syncing) return;
            // 始终写入新值。
            set(spec.Set(get(), e.NewValue));
        };
        var cell = new StackPanel { Margin = new Thickness(10, 0, 10, 0) };
        cell.Children.Add(header);
        cell.Children.Add(slider);
        row.Children.Add(cell);
        sliders.Add(new SliderParts(spec, slider, value));
    }

    /// <summary>
    /// Reads the record once and pushes it into every registered slider and the angle controls. It
    /// also records the saving flag, which decides whether controls are enabled.
    /// </summary>
    public void Sync(bool saving = false)
    {
        this.saving = saving;
        var a = get();
        syncing = true;
        try
        {
            foreach (var (spec, slider, valueText) in sliders)
            {
                var v = spec.Get(a);
                // The value is assigned only when it differs by more than 1e-9, so unchanged
                // sliders raise no ValueChanged.
                if (Math.Abs(slider.Value - v) > 1e-9) slider.Value = v;
                // The label shows the offset from the default. For example, contrast 1.25 with
                // default 1 shows "+0.25", and hue 30 with unit "°" shows "+30°".
                valueText.Text = OffsetText(v - spec.Default, spec.Unit);
                // 离开初始状态就把数值标签升为主前景
                valueText.SetResourceReference(TextBlock.ForegroundProperty,
                    Math.Abs(v - spec.Default) < 0.0005 ? "Cyvobex.ViewerTextSecondary" : "Cyvobex.ViewerText");
                // 保存中锁参数：否则落盘期间上的参数会在结果切回编辑画布的瞬间丢失
                slider.IsEnabled = !saving;
            }

            // The stored total rotation is folded into ±180 so it fits the slider; for example,
            // 270 becomes -90.
            var angle = SignedAngle(a.TotalRotationDegrees);
            if (Math.Abs(angleSlider.Value - angle) > 1e-9) angleSlider.Value = angle;
            angleSlider.IsEnabled = !saving;
            angleBox.IsEnabled = !saving;
            SyncAngleText();
        }
        finally
        {
            // Cleared in finally so that, even if an update throws, later user edits are not
            // silently ignored.
            syncing = false;
        }

        // 旋转画布选项按当前模式显示选中状态
        EditingUi.SetChecked(fullCanvas, a.RotationCanvasMode == RotationCanvasMode.FullCanvas);
        EditingUi.SetChecked(cropToFill, a.RotationCanvasMode == RotationCanvasMode.CropToFill);
        // The canvas mode buttons follow the same save lock as the sliders.
        fullCanvas.IsEnabled = cropToFill.IsEnabled = !saving;

        EditingUi.SetChecked(flipH, a.FlipHorizontal);
        EditingUi.SetChecked(flipV, a.FlipVertical);
        // 有参数才可重置/应用（空操作也不进撤销栈）；保存期间一律禁用
        reset.IsEnabled = !a.IsIdentity && !saving;
        apply.IsEnabled = !a.IsIdentity && !saving;
    }

    /// <summary>
    /// Like Sync's button rules, but it also counts uncommitted text in the angle box. With an
    /// identity record and the box at "+15", both buttons are enabled: the text differs from "+0"
    /// and parses to 15. With "abc", Reset is enabled but Apply is not, because the text does not
    /// parse.
    /// </summary>
    private void UpdateDraftButtons()
    {
        var a = get();
        var hasAngleDraft = angleBox.Text != FormatAngle(a.TotalRotationDegrees);
        reset.IsEnabled = !saving && (!a.IsIdentity || hasAngleDraft);
        apply.IsEnabled = !saving && (!a.IsIdentity
                                      || ParseAngle(angleBox.Text) is { } angle && angle != 0);
    }

    /// <summary>
    /// Discards any draft by rewriting the stored angle in FormatAngle's form, the same form
    /// UpdateDraftButtons compares against.
    /// </summary>
    private void SyncAngleText() => angleBox.Text = FormatAngle(get().TotalRotationDegrees);

    /// <summary>
    /// On text that does not parse or is out of range, it restores the box, beeps and returns false
    /// without calling changeAngle. Otherwise it hands the angle over, resyncs and returns
    /// changeAngle's answer.
    /// </summary>
    private bool CommitAngle()
    {
        if (ParseAngle(angleBox.Text) is not { } angle)
        {
            SyncAngleText();
            UpdateDraftButtons();
            System.Media.SystemSounds.Beep.Play();
            return false;
        }
        var applied = changeAngle(angle);
        Sync(saving);
        return applied;
    }

    /// <summary>
    /// Applies a single ±360 step, so only inputs from -540 to 540 land in [-180, 180]; for
    /// example, 190 → -170 and -200 → 160.
    /// </summary>
    internal static double SignedAngle(double angle) =>
        angle > 180 ? angle - 360 : angle < -180 ? angle + 360 : angle;

    /// <summary>
    /// Whole angles are written without decimals and fractional ones with up to ten, and
    /// non-negative values get a leading "+". For example, 90 → "+90" and -12.5 → "-12.5".
    /// </summary>
    internal static string FormatAngle(double angle)
    {
        var signed = SignedAngle(angle);
        var number = signed == Math.Round(signed)
            ? signed.ToString("0", CultureInfo.InvariantCulture)
            : signed.ToString("0.##########", CultureInfo.InvariantCulture);
        return signed >= 0 ? "+" + number : number;
    }

    /// <summary>
    /// It trims the text, turns the Unicode minus into '-' and a comma into '.', then parses with
    /// the invariant culture. For example, " −12,5 " gives -12.5. NaN, infinities and anything
    /// outside ±180 return null, so "200" is rejected.
    /// </summary>
    internal static double? ParseAngle(string text)
    {
        var normalized = text.Trim().Replace('−', '-').Replace(',', '.');
        if (!double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture,
                out var angle)) return null;
        return double.IsFinite(angle) && angle is >= -180 and <= 180 ? angle : null;
    }

    /// <summary>数值标签：与默认值相同时显示「0」，否则显示相对默认值的带符号偏移（+0.08 / -2° / +0.50）。</summary>
    internal static string OffsetText(double offset, string unit) =>
        Math.Abs(offset) < 0.0005 ? "0" + unit
        : unit.Length > 0 ? offset.ToString("+0;-0;0", CultureInfo.InvariantCulture) + unit
        : offset.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Get and Set act as a lens on one field: Set returns a new record with that field replaced,
    /// and Title is a delegate that is called when the cell is built.
    /// </summary>
    private sealed record SliderSpec(string Key, Func<string> Title, double Min, double Max, double Default,
                                     string Unit, Func<ImageAdjustments, double> Get,
                                     Func<ImageAdjustments, double, ImageAdjustments> Set);
    /// <summary>
    /// Pairs a spec with its slider and value label; Sync deconstructs these in registration order.
    /// </summary>
    private sealed record SliderParts(SliderSpec Spec, Slider Slider, TextBlock Value);
}
