/*
 * Builds the small WPF controls that batch dialogs are assembled from: labelled rows, buttons,
 * check boxes, combo boxes, slider rows and integer boxes, plus value formatters, a
 * SkiaSharp-to-WPF bitmap conversion and an image file picker. Each factory creates a fresh
 * control, sets its initial value before subscribing its events, and then forwards user changes to
 * a caller-supplied callback, so setting up a control never raises that callback. Colours come
 * from Cyvobex.* resource keys through SetResourceReference, so they follow later resource swaps.
 * The only state is what each control's closures capture.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using SkiaSharp;

namespace Cyvobex.App.Views.Batch;

/// <summary>
/// 批量对话框共用的控件工厂。都是纯 WPF 小助手，Theme 刷新 / 静态主题都通过 DynamicResource
/// 链（TextBox/Button/ComboBox 的基础样式都绑了 Cyvobex.* token），这里再显式 SetResourceReference
/// 一次，保证换主题 / 换语言时不会回退到 WPF 默认外观。
/// </summary>
internal static class BatchUi
{
    /// <summary>窗口级主题应用：Window.Background + Foreground 显式绑定 Cyvobex token（窗口自创建后不会自动订阅），并统一字号。</summary>
    public static void ApplyTheme(Window w)
    {
        // SetResourceReference keeps a live lookup, so replacing the Cyvobex.* resources later
        // recolours an already open window, which a one-time brush assignment would not.
        w.SetResourceReference(Control.BackgroundProperty, "Cyvobex.WindowBackground");
        w.SetResourceReference(Control.ForegroundProperty, "Cyvobex.Text");
        // The font family is assigned directly, not as a resource reference, so it does not change
        // after the window is set up.
        w.FontFamily = SystemFonts.MessageFontFamily;
    }

    public static TextBlock SectionTitle(string text) => new()
    {
        Text = text,
        FontSize = 14,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 16, 0, 6)
    };

    public static TextBlock Note(string text, bool warning = false)
    {
        var tb = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), FontSize = 12 };
        // The key is chosen once at creation; the brush behind that key can still change later.
        tb.SetResourceReference(TextBlock.ForegroundProperty, warning ? "Cyvobex.Warning" : "Cyvobex.TextSecondary");
        return tb;
    }

    /// <summary>标签 + 右侧控件。若控件是 FrameworkElement 且未自带自动化名称，就用标签文字作为读屏/测试名。</summary>
    public static DockPanel Row(string label, UIElement control, double labelWidth = 96)
    {
        // With LastChildFill, the control added last takes all width left after the fixed-width
        // label.
        var panel = new DockPanel { Margin = new Thickness(0, 3, 0, 3), LastChildFill = true };
        var lab = new TextBlock { Text = label, Width = labelWidth, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(lab, Dock.Left);
        panel.Children.Add(lab);
        panel.Children.Add(control);
        // An automation name the caller has already set is kept; only an empty one is replaced by
        // the label.
        if (control is FrameworkElement fe && string.IsNullOrEmpty(AutomationProperties.GetName(fe)))
            AutomationProperties.SetName(fe, label);
        return panel;
    }

    public static StackPanel Horizontal(params UIElement[] children)
    {
        var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (var c in children) sp.Children.Add(c);
        return sp;
    }

    public static Button Button(string text, Action onClick, string? automationId = null)
    {
        var b = new Button { Content = text, Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(0, 0, 8, 0), MinWidth = 72 };
        b.Click += (_, _) => onClick();
        if (automationId is not null) AutomationProperties.SetAutomationId(b, automationId);
        return b;
    }

    public static CheckBox Check(string text, bool value, Action<bool> changed, string? automationId = null)
    {
        var cb = new CheckBox { Content = text, IsChecked = value, Margin = new Thickness(0, 4, 0, 4) };
        cb.Checked += (_, _) => changed(true);
        cb.Unchecked += (_, _) => changed(false);
        if (automationId is not null) AutomationProperties.SetAutomationId(cb, automationId);
        return cb;
    }

    /// <summary>下拉框：options 是 (值, 显示文本) 列表。</summary>
    public static ComboBox Combo<T>(IEnumerable<(T Value, string Text)> options, T selected, Action<T> changed,
                                    double width = 200, string? automationId = null)
    {
        var list = options.ToList();
        var combo = new ComboBox { Width = width, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        foreach (var (_, text) in list) combo.Items.Add(new ComboBoxItem { Content = text });
        // If the selected value is not among the options, FindIndex returns -1 and the clamp below
        // selects the first option instead.
        var idx = list.FindIndex(o => EqualityComparer<T>.Default.Equals(o.Value, selected));
        // The selection is set before SelectionChanged is subscribed, so the initial choice does
        // not invoke changed.
        combo.SelectedIndex = Math.Max(0, idx);
        combo.SelectionChanged += (_, _) =>
        {
            // A negative index (no selection) is ignored rather than used to index the list.
            if (combo.SelectedIndex >= 0) changed(list[combo.SelectedIndex].Value);
        };
        if (automationId is not null) AutomationProperties.SetAutomationId(combo, automationId);
        return combo;
    }

    /// <summary>一行：标签 + Slider（双击数值恢复默认）+ 数值显示。返回整行 Panel 和 Slider 本身。</summary>
    public static (DockPanel row, Slider slider) SliderRow(string label, double min, double max, double value, double defaultValue,
                                                Func<double, string> format, Action<double> changed,
                                                string? automationId = null, double labelWidth = 72)
    {
        var slider = new Slider
        {
            Minimum = min,
            Maximum = max,
            Value = value,
            VerticalAlignment = VerticalAlignment.Center,
            IsMoveToPointEnabled = true
        };
        var text = new TextBlock
        {
            Width = 56,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = Cyvobex.Core.Localization.Loc.L("双击恢复默认值"),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        void Refresh()
        {
            text.Text = format(slider.Value);
            // The readout is dimmed to 0.55 opacity when the value equals the default within 1e-6,
            // e.g. a default of 0 and a value of 0 show dimmed, 0.1 shows at full opacity.
            text.Opacity = Math.Abs(slider.Value - defaultValue) < 1e-6 ? 0.55 : 1.0;
        }
        slider.ValueChanged += (_, _) => { Refresh(); changed(slider.Value); };
        // Setting Value raises ValueChanged, which refreshes the readout and calls changed; if the
        // slider already sits at the default, no event fires and nothing is reported.
        text.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) slider.Value = defaultValue; };

        // Called once by hand because the initial Value was set before ValueChanged was
        // subscribed.
        Refresh();
        AutomationProperties.SetName(slider, label);
        if (automationId is not null) AutomationProperties.SetAutomationId(slider, automationId);

        var panel = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        var lab = new TextBlock { Text = label, Width = labelWidth, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(lab, Dock.Left);
        // Docking order matters: label left, readout right, and the slider, added last, fills the
        // middle.
        DockPanel.SetDock(text, Dock.Right);
        panel.Children.Add(lab);
        panel.Children.Add(text);
        panel.Children.Add(slider);
        return (panel, slider);
    }

    /// <summary>纯数字整数框：回车 / 失焦 / 打字（合法且在范围内即时生效）三种提交时机，非法输入回退到 <paramref name="value"/>。
    /// 过滤非数字输入字符。</summary>
    public static TextBox IntBox(int value, int min, int max, Action<int> changed,
                                 double width = 80, string? automationId = null)
    {
        var box = new TextBox { Text = value.ToString(CultureInfo.InvariantCulture), Width = width, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalContentAlignment = VerticalAlignment.Center };

        void Commit()
        {
            // Empty or unparsable text falls back to value, which tracks the last accepted number
            // rather than the original argument.
            if (!int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                parsed = value;
            // Out-of-range input is clamped and written back, e.g. with range 1..100, "500"
            // becomes 100 and "0" becomes 1.
            parsed = Math.Clamp(parsed, min, max);
            value = parsed;
            box.Text = parsed.ToString(CultureInfo.InvariantCulture);
            changed(parsed);
        }
        // Only ASCII digit input is accepted, so a minus sign cannot be typed.
        box.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsAsciiDigit);
        box.LostKeyboardFocus += (_, _) => Commit();
        box.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Commit(); };
        // Live updates happen only for in-range numbers: with range 10..100, typing "5" then "50"
        // reports nothing for "5" and 50 for "50"; the blur or Enter commit clamps whatever
        // remains.
        box.TextChanged += (_, _) =>
        {
            if (int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                && parsed >= min && parsed <= max)
            {
                value = parsed;
                changed(parsed);
            }
        };

        if (automationId is not null) AutomationProperties.SetAutomationId(box, automationId);
        return box;
    }

    /// <summary>
    /// Math.Round uses banker's rounding by default, so 12.5 prints as "12%" and 13.5 as "14%".
    /// </summary>
    public static string Percent(double v) => string.Create(CultureInfo.InvariantCulture, $"{Math.Round(v):0}%");

    /// <summary>
    /// Values within 0.0005 of zero print as "0"; otherwise two decimals with an explicit sign,
    /// e.g. 1.234 gives "+1.23" and -0.5 gives "-0.50".
    /// </summary>
    public static string Signed(double v) => Math.Abs(v) < 0.0005 ? "0" : v.ToString("+0.00;-0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Values under half a degree print as "0°"; otherwise whole degrees with a sign, e.g. 12.6
    /// gives "+13°" and -3.2 gives "-3°".
    /// </summary>
    public static string Degrees(double v) => Math.Abs(v) < 0.5 ? "0°" : v.ToString("+0;-0", CultureInfo.InvariantCulture) + "°";

    /// <summary>SKBitmap → WPF BitmapSource（Bgra8888/Pbgra32：SkiaSharp 的 Bgra8888 与 WPF 的 Bgra32 字节序一致，但带透明通道，所以用 Pbgra32 避免透明区域被当成白底）。冻结，跨线程可用。</summary>
    public static BitmapSource ToWpf(SKBitmap bitmap)
    {
        // The target format is fixed as Bgra8888 premultiplied, so ReadPixels converts from
        // whatever colour type the source bitmap uses.
        var info = new SKImageInfo(bitmap.Width, bitmap.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        var buffer = new byte[info.BytesSize];
        // The buffer is pinned so its address stays fixed while ReadPixels writes through the raw
        // pointer; the handle is released in finally even if reading throws.
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(buffer, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            using var pix = bitmap.PeekPixels();
            // If PeekPixels returns null, the buffer stays all zero and the result is a fully
            // transparent image of the same size.
            if (pix is not null)
                pix.ReadPixels(info, handle.AddrOfPinnedObject(), info.RowBytes);
        }
        finally
        {
            handle.Free();
        }
        // The row stride passed here must match the one used for ReadPixels, otherwise rows would
        // be misaligned.
        var src = BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null, buffer, info.RowBytes);
        src.Freeze();
        return src;
    }

    /// <summary>弹一个图片文件选择框。返回选中的路径；取消返回 null。<paramref name="title"/> 用于对话框标题。</summary>
    public static string? PickImage(Window owner, string title)
    {
        // The filter string alternates description and pattern entries separated by "|", giving an
        // image filter and an all-files filter.
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = Cyvobex.Core.Localization.Loc.L("图片") + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.tif;*.tiff;*.heic;*.heif|" + Cyvobex.Core.Localization.Loc.L("所有文件") + "|*.*",
            CheckFileExists = true
        };
        // ShowDialog returns a nullable bool; only an explicit true yields the path, and both
        // false and null yield null.
        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    }

    /// <summary>只读、可选中文本的 TextBox，用作「打开输出文件夹」对话框里展示路径——不用 WPF 自带消息框
    /// 因为路径没法选中/复制。</summary>
    public static TextBox SelectableText(string text)
    {
        // No wrapping plus an automatic horizontal scroll bar keeps a long path on one line, and
        // the tooltip shows it in full.
        var tb = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            TextWrapping = TextWrapping.NoWrap,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            ToolTip = text
        };
        // The foreground follows the theme text colour because this control is not part of a
        // window whose foreground was bound through ApplyTheme.
        tb.SetResourceReference(Control.ForegroundProperty, "Cyvobex.Text");
        return tb;
    }
}
