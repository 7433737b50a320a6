/*
 * A floating toolbar for the markup mode is built entirely in code: tool buttons, colour swatches,
 * one size slider, and Undo, Cancel and Done buttons. Every click or slider move writes into the
 * shared MarkupState and calls NotifyChanged. None of these handlers restyle the toolbar
 * themselves; the visuals change only when the owner calls Sync. Sync pushes state back into the
 * controls: the checked tool, the highlighted swatch ring, the slider's range and value, and which
 * buttons are enabled. The syncing flag stops those slider writes from being fed back into state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Cyvobex.App.Features;
using Cyvobex.Core.Editing;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Viewer.Modes;

/// <summary>标注模式的浮动工具条：形状 / 颜色 / 粗细（或字号）/ 撤销 / 完成 / 取消。
/// 形状与按钮定义来自 <see cref="MarkupTools"/>，样式统一走 <see cref="EditingUi"/>。</summary>
public sealed class MarkupPanel
{
    /// <summary>
    /// Each entry becomes one swatch. The same string is stored in state.ColorHex and compared
    /// case-insensitively in Sync.
    /// </summary>
    private static readonly string[] PresetColors = { "#FF3B30", "#FF9500", "#FFCC00", "#34C759", "#007AFF", "#000000", "#FFFFFF" };

    private readonly MarkupState state;
    private readonly Dictionary<MarkupTool, Button> toolButtons = new();
    /// <summary>
    /// The ellipse is kept per swatch so Sync can restyle its ring without walking the visual tree.
    /// </summary>
    private readonly List<(string Hex, Ellipse Ring)> swatches = new();
    private readonly TextBlock sizeTitle;
    private readonly Slider sizeSlider;
    private readonly Button undo;
    private readonly Button done;
    /// <summary>
    /// This flag is true only while Sync sets the slider, so the ValueChanged handler ignores those
    /// changes.
    /// </summary>
    private bool syncing;

    public FrameworkElement Root { get; }

    public MarkupPanel(MarkupState state, Action undoLast, Action apply, Action cancel)
    {
        this.state = state;

        var shapeRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 4) };
        // foreach gives each iteration its own t, so every click lambda sets its own tool.
        foreach (var t in MarkupTools.All)
        {
            (string glyph, bool segoe) = t switch
            {
                MarkupTool.Arrow => ("↗", false),
                MarkupTool.Rectangle => ("▭", false),
                MarkupTool.Ellipse => ("◯", false),
                MarkupTool.Freehand => ("\uE76D", true),    // 画笔图标：E76D
                _ => ("A", false),                                 // 文字
            };
            var b = EditingUi.IconButton(glyph, MarkupTools.Title(t), "Markup.Tool." + t, () =>
            {
                state.Tool = t;
                state.NotifyChanged();
            }, segoe);
            // The text tool's "A" is made bold only when the button content is a TextBlock.
            if (t == MarkupTool.Text && b.Content is TextBlock tb) tb.FontWeight = FontWeights.Bold;
            b.MinWidth = 34;
            toolButtons[t] = b;
            shapeRow.Children.Add(b);
        }

        var colorRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 4) };
        foreach (var hex in PresetColors)
        {
            var c = (Color)ColorConverter.ConvertFromString(hex);
            var dot = new Ellipse { Width = 18, Height = 18, Fill = new SolidColorBrush(c), StrokeThickness = 1 };
            var swatch = new Button
            {
                Content = dot, Focusable = false, ToolTip = hex,
            };
            // A resource reference, rather than a fixed style, lets the swatch follow later theme
            // changes.
            swatch.SetResourceReference(FrameworkElement.StyleProperty, "Cyvobex.ViewerButton");
            swatch.Padding = new Thickness(3);
            swatch.MinWidth = 0;
            swatch.MinHeight = 0;
            // The leading '#' is stripped from the id, so "#FF3B30" becomes "Markup.Color.FF3B30".
            System.Windows.Automation.AutomationProperties.SetAutomationId(swatch, "Markup.Color." + hex.TrimStart('#'));
            System.Windows.Automation.AutomationProperties.SetName(swatch, hex);
            swatch.Click += (_, _) => { state.ColorHex = hex; state.NotifyChanged(); };
            swatches.Add((hex, dot));
            colorRow.Children.Add(swatch);
        }

        sizeTitle = EditingUi.Caption("");
        sizeTitle.HorizontalAlignment = HorizontalAlignment.Center;
        // The slider starts at the line-width range of 1 to 12. Sync later reconfigures it when
        // the text tool needs font sizes.
        sizeSlider = EditingUi.Slider(1, 12, state.LineWidth, "Markup.Size", 110);
        sizeSlider.ValueChanged += (_, e) =>
        {
            if (syncing) return;
            // One slider serves two properties. The value goes to FontSize when the effective kind
            // is Text, and to LineWidth otherwise.
            if (state.EffectiveKind == MarkupTool.Text) state.FontSize = e.NewValue; else state.LineWidth = e.NewValue;
            state.NotifyChanged();
        };
        var sizeRow = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 4) };
        sizeRow.Children.Add(sizeTitle);
        sizeRow.Children.Add(sizeSlider);

        // A WrapPanel lets the three groups drop onto new lines when the frame is narrow.
        var rows = new WrapPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        rows.Children.Add(Group(shapeRow));
        rows.Children.Add(Group(colorRow));
        rows.Children.Add(Group(sizeRow));

        undo = EditingUi.TextButton(Loc.L("撤销"), "Markup.Undo", undoLast);
        undo.ToolTip = Loc.L("撤销最后一个标注（Ctrl+Z）");
        done = EditingUi.TextButton(Loc.L("完成"), "Markup.Done", apply);

        // 提示文字过长时截断，完整内容放进 ToolTip。
        var hint = new TextBlock
        {
            Text = Loc.L("拖动绘制；点击已有标注可选中 / 拖动，Delete 删除选中"), FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(12, 0, 12, 0),
        };
        hint.ToolTip = hint.Text;
        hint.SetResourceReference(TextBlock.ForegroundProperty, "Cyvobex.ViewerTextSecondary");
        var doneStack = new StackPanel { Orientation = Orientation.Horizontal };
        doneStack.Children.Add(EditingUi.TextButton(Loc.L("取消"), "Markup.Cancel", cancel));
        doneStack.Children.Add(EditingUi.PrimaryButton(done));

        var bottomPanel = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(undo, Dock.Left);
        DockPanel.SetDock(doneStack, Dock.Right);
        bottomPanel.Children.Add(undo);
        bottomPanel.Children.Add(doneStack);
        // The hint is added last, so with the DockPanel's default last-child fill it takes the
        // space between Undo on the left and the Cancel/Done pair on the right.
        bottomPanel.Children.Add(hint);

        var stack = new StackPanel();
        stack.Children.Add(rows);
        stack.Children.Add(bottomPanel);
        Root = EditingUi.Frame(stack, "Markup.Panel", 640, 16);

    }

    /// <summary>
    /// The margin is set on the passed element itself, which is then returned for chaining.
    /// </summary>
    private static FrameworkElement Group(FrameworkElement content)
    {
        content.Margin = new Thickness(10, 0, 10, 4);
        return content;
    }

    /// <summary>
    /// When saving is true, Undo, Done and the slider are disabled, but the tool and colour buttons
    /// stay clickable.
    /// </summary>
    public void Sync(bool saving)
    {
        foreach (var (t, b) in toolButtons) EditingUi.SetChecked(b, state.Tool == t);

        foreach (var (hex, ring) in swatches)
        {
            bool sel = string.Equals(state.ColorHex, hex, StringComparison.OrdinalIgnoreCase);
            ring.StrokeThickness = sel ? 2 : 1;
            // 描边取主题文字色：选中时几乎不透明、未选中时很淡，深浅模式均可见且随主题变化。
            var themeBorder = (ring.TryFindResource("Cyvobex.ViewerText") as SolidColorBrush)?.Color ?? Colors.White;
            // Alpha is 230 when a swatch is selected and 60 otherwise, using the theme text
            // colour's RGB. The fallback is white when the resource is missing or is not a solid
            // brush.
            ring.Stroke = new SolidColorBrush(Color.FromArgb(sel ? (byte)230 : (byte)60, themeBorder.R, themeBorder.G, themeBorder.B));
        }

        // Raising Minimum can coerce Value and fire ValueChanged. For example, with the text tool
        // active and the value at 3, setting Minimum to 14 forces the value to 14; without this
        // guard the handler would overwrite a FontSize of 36 with 14.
        syncing = true;
        try
        {
            if (state.EffectiveKind == MarkupTool.Text)
            {
                sizeTitle.Text = Loc.L("字号");
                sizeSlider.Minimum = 14; sizeSlider.Maximum = 72; sizeSlider.Value = Math.Clamp(state.FontSize, 14, 72);
            }
            else
            {
                sizeTitle.Text = Loc.L("粗细");
                sizeSlider.Minimum = 1; sizeSlider.Maximum = 12; sizeSlider.Value = Math.Clamp(state.LineWidth, 1, 12);
            }
            // 滑块本身只见数值；屏幕阅读器靠 Slider.Name 知道它调的是粗细还是字号。
            System.Windows.Automation.AutomationProperties.SetName(sizeSlider, sizeTitle.Text);
        }
        finally { syncing = false; }

        // 空文字标注不算内容，否则"完成"会在一次空操作里点亮。
        bool hasContent = state.Annotations.Any(a => a.Kind != MarkupTool.Text || a.Text.Length > 0);
        // Undo counts every annotation, including empty text ones, whereas Done needs real
        // content.
        undo.IsEnabled = state.Annotations.Count > 0 && !saving;
        done.IsEnabled = hasContent && !saving;
        sizeSlider.IsEnabled = !saving;
    }
}
