/*
 * Builds and runs a modal-style editor for stamping text and image watermark layers onto one image
 * file. The constructor lays out the toolbar, preview canvas, side panel and action bar, then
 * loads a preview of the image after the window appears. The canvas holds the layer list and the
 * current selection. Every edit goes through canvas.SetLayers or canvas.UpdateLayer, and the
 * canvas Changed event drives RefreshSide to keep the list, the properties and the Save button in
 * step. Presets are read from and written to the shared WatermarkPresets store. Saving renders the
 * watermark onto the full image on a worker thread and writes either a new copy or a replacement
 * of the original.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;
using Cyvobex.App.Views.Batch;
using Cyvobex.Core.Batch;
using Cyvobex.Core.Editing;
using Cyvobex.Core.FileOps;
using Cyvobex.Core.Licensing;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Views.Watermark;

/// <summary>
/// 添加水印窗口。
/// 布局：左侧是占面板绝大部分的预览画布，右侧是图层列表、属性面板与预设；顶部是添加按钮，
/// 底部是取消与保存。
/// </summary>
public sealed class WatermarkEditorWindow : Window
{
    private readonly string path;

    private readonly WatermarkCanvas canvas;
    private readonly ListBox layerList;
    private readonly StackPanel properties;
    private readonly StackPanel selectionButtons;
    private readonly TextBlock emptyHint;
    private readonly TextBlock status;
    private readonly ComboBox presetCombo;
    private readonly Button saveButton;
    private readonly ContentControl body = new();
    /// <summary>
    /// Layers held for in-window copy and paste; this list is private to the window and is not the
    /// system clipboard.
    /// </summary>
    private List<WatermarkLayer> clipboard = [];
    /// <summary>
    /// True while RefreshSide writes the list items, so the list's SelectionChanged handler does
    /// not feed that change back into the canvas.
    /// </summary>
    private bool syncingList;
    private bool saving;
    /// <summary>
    /// Id of the layer whose property controls are shown, or null when the panel is empty; it
    /// decides whether RefreshSide rebuilds the controls or only updates their values.
    /// </summary>
    private Guid? propertiesFor;
    /// <summary>
    /// Set by BuildProperties to push a layer's size, opacity and rotation into the current sliders
    /// without recreating them.
    /// </summary>
    private Action<WatermarkLayer>? UpdatePropertyValues;

    public WatermarkEditorWindow(string path)
    {
        this.path = path;
        Title = Loc.Lf("添加水印 - {0}", Path.GetFileName(path));
        Width = 1040;
        Height = 720;
        MinWidth = 760;
        MinHeight = 560;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        BatchUi.ApplyTheme(this);
        AutomationProperties.SetAutomationId(this, "WatermarkEditor");

        // 顶部工具栏：右侧添加按钮，其余位置显示文件名
        var toolbar = new DockPanel { Margin = new Thickness(12, 10, 12, 10) };
        // The buttons are docked right before the file name is added, so the name is the last
        // child and fills the remaining width of the DockPanel.
        var addButtons = BatchUi.Horizontal(
            BatchUi.Button(Loc.L("添加文字…"), AddText, "Watermark.AddText"),
            BatchUi.Button(Loc.L("添加图片…"), AddLogo, "Watermark.AddImage"));
        DockPanel.SetDock(addButtons, Dock.Right);
        toolbar.Children.Add(addButtons);
        toolbar.Children.Add(new TextBlock
        {
            Text = Path.GetFileName(path),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        // 右侧面板：图层列表、属性、图层操作按钮与预设
        canvas = new WatermarkCanvas();

        emptyHint = BatchUi.Note(Loc.L("还没有添加内容，点击右上角“添加图片…”或“添加文字…”。图片建议使用透明背景的 PNG。"));

        layerList = new ListBox
        {
            SelectionMode = SelectionMode.Extended,
            MaxHeight = 170,
            MinHeight = 60,
        };
        AutomationProperties.SetAutomationId(layerList, "Watermark.Layers");
        AutomationProperties.SetName(layerList, Loc.L("水印图层"));
        layerList.SelectionChanged += (_, _) =>
        {
            // Ignores selection changes made by RefreshSide itself, which would otherwise select
            // on the canvas again and loop.
            if (syncingList) return;
            // Each item's Tag holds the layer Guid set in RefreshSide, so the list selection maps
            // straight to canvas layer ids.
            canvas.Select(layerList.SelectedItems.OfType<ListBoxItem>().Select(i => (Guid)i.Tag));
        };

        properties = new StackPanel();

        selectionButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        selectionButtons.Children.Add(BatchUi.Button(Loc.L("复制图层"), Duplicate, "Watermark.Duplicate"));
        selectionButtons.Children.Add(BatchUi.Button(Loc.L("删除图层"), DeleteSelection, "Watermark.Delete"));

        status = new TextBlock { VerticalAlignment = VerticalAlignment.Center };

        var sidePanel = new StackPanel { Margin = new Thickness(12) };
        sidePanel.Children.Add(new TextBlock
        {
            Text = Loc.L("水印图层"),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 6),
        });
        sidePanel.Children.Add(emptyHint);
        sidePanel.Children.Add(layerList);
        sidePanel.Children.Add(properties);
        sidePanel.Children.Add(selectionButtons);
        sidePanel.Children.Add(BatchUi.SectionTitle(Loc.L("预设")));
        // 预设下拉框与「保存为预设…」按钮一起出现在预设分区
        presetCombo = new ComboBox { Width = 150, Margin = new Thickness(0, 0, 6, 0) };
        AutomationProperties.SetAutomationId(presetCombo, "Watermark.Preset");
        AutomationProperties.SetName(presetCombo, Loc.L("预设"));
        sidePanel.Children.Add(presetCombo);

        var presetApply = BatchUi.Button(Loc.L("应用"), ApplyPreset, "Watermark.Preset.Apply");
        var presetDelete = BatchUi.Button(Loc.L("删除"), DeletePreset, "Watermark.Preset.Delete");
        var presetSave = BatchUi.Button(Loc.L("保存为预设…"), SavePreset, "Watermark.Preset.Save");
        var presetButtons = BatchUi.Horizontal(presetApply, presetDelete);
        presetButtons.Margin = new Thickness(0, 6, 0, 0);
        sidePanel.Children.Add(presetButtons);
        presetSave.Margin = new Thickness(0, 6, 0, 0);
        presetSave.HorizontalAlignment = HorizontalAlignment.Left;
        sidePanel.Children.Add(presetSave);

        // Index 0 is the "no preset" placeholder added by ReloadPresets, so Apply and Delete stay
        // enabled only for a real preset.
        presetCombo.SelectionChanged += (_, _) =>
            presetApply.IsEnabled = presetDelete.IsEnabled = presetCombo.SelectedIndex > 0;
        canvas.Changed += _ => presetSave.IsEnabled = canvas.Layers.Count > 0;
        presetSave.IsEnabled = false;
        // The SelectionChanged handler is attached first, so setting index 0 here also disables
        // Apply and Delete on open.
        ReloadPresets();
        sidePanel.Children.Add(BatchUi.Note(Loc.L("拖动移动位置；拖右下角圆点缩放，拖顶部圆点旋转。\n可在空白处拖动框选多个图层，或按住 Ctrl / Shift 点选；Ctrl+C / Ctrl+V 复制粘贴，Delete 删除。")));

        var side = new ScrollViewer { Content = sidePanel, Width = 280, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var sideBorder = new Border { Child = side, BorderThickness = new Thickness(1, 0, 0, 0) };
        sideBorder.SetResourceReference(Border.BorderBrushProperty, "Cyvobex.Border");

        var previewHost = new Border { Child = canvas, Padding = new Thickness(12) };
        previewHost.SetResourceReference(Border.BackgroundProperty, "Cyvobex.ContentBackground");
        AutomationProperties.SetAutomationId(canvas, "Watermark.Canvas");

        // 预览画布铺满剩余空间，右侧是图层与属性面板
        var middle = new DockPanel();
        DockPanel.SetDock(sideBorder, Dock.Right);
        middle.Children.Add(sideBorder);
        middle.Children.Add(previewHost);

        // The body shows this message until LoadAsync swaps in the preview and side panel.
        body.Content = Loading(Loc.L("正在载入…"));

        saveButton = BatchUi.Button(Loc.L("保存"), () => _ = SaveAsync(), "Watermark.Save");
        // Not a default button, so pressing Enter does not start a save; it stays disabled until a
        // layer exists.
        saveButton.IsDefault = false;
        saveButton.IsEnabled = false;
        var cancelButton = BatchUi.Button(Loc.L("取消"), () => Close(), "Watermark.Cancel");

        // 底部操作栏：取消 | 保存（状态文字在左侧）
        var actions = new DockPanel { Margin = new Thickness(12, 8, 4, 10), LastChildFill = true };
        var buttons = BatchUi.Horizontal(cancelButton, saveButton);
        DockPanel.SetDock(buttons, Dock.Right);
        actions.Children.Add(buttons);
        AutomationProperties.SetAutomationId(status, "Watermark.Status");
        actions.Children.Add(status);

        var actionsBorder = new Border { Child = actions, BorderThickness = new Thickness(0, 1, 0, 0) };
        actionsBorder.SetResourceReference(Border.BorderBrushProperty, "Cyvobex.Border");
        var toolbarBorder = new Border { Child = toolbar, BorderThickness = new Thickness(0, 0, 0, 1) };
        toolbarBorder.SetResourceReference(Border.BorderBrushProperty, "Cyvobex.Border");

        var root = new DockPanel();
        DockPanel.SetDock(toolbarBorder, Dock.Top);
        DockPanel.SetDock(actionsBorder, Dock.Bottom);
        root.Children.Add(toolbarBorder);
        root.Children.Add(actionsBorder);
        root.Children.Add(body);
        Content = root;

        canvas.Changed += OnCanvasChanged;
        WatermarkPresets.Changed += ReloadPresets;
        PreviewKeyDown += OnPreviewKeyDown;
        // WatermarkPresets.Changed is a static event, so the handler is removed on close so that a
        // closed window no longer reloads presets. The canvas images are released at the same
        // time.
        Closed += (_, _) =>
        {
            WatermarkPresets.Changed -= ReloadPresets;
            canvas.ReleaseImages();
        };

        // The finished layout is passed in and only replaces the loading text once the image has
        // loaded.
        Loaded += async (_, _) => await LoadAsync(middle);
        // Runs once with an empty canvas, which shows the empty hint and hides the list, the
        // selection buttons and the properties.
        RefreshSide();
    }

    public static bool CanWatermark(string path) => ImageCrop.CanEdit(path);

    private static FrameworkElement Loading(string text)
    {
        var label = new TextBlock
        {
            Text = text,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "Cyvobex.TextSecondary");
        AutomationProperties.SetAutomationId(label, "Watermark.Message");
        return label;
    }

    /// <summary>
    /// Decodes the image on the thread pool. The await resumes on the UI thread, so the canvas and
    /// body are only touched there.
    /// </summary>
    private async Task LoadAsync(FrameworkElement ready)
    {
        try
        {
            var source = await Task.Run(() => BatchImageLoader.Load(path, 1600));
            canvas.SetImage(source);
            body.Content = ready;
        }
        catch (Exception ex)
        {
            // On failure the message takes the place of the editor. AddText and AddLogo check
            // canvas.HasImage before adding anything.
            AppLog.Warn("watermark", $"load failed {path}: {ex.Message}");
            body.Content = Loading(Loc.L("无法加载图片") + "\n" + ex.Message);
        }
    }

    private void AddText()
    {
        if (!canvas.HasImage) return;
        // A new text layer starts white and fully opaque at 35% / 35% from the top-left, with size
        // 8.
        var layer = new WatermarkLayer
        {
            Kind = WatermarkLayerKind.Text,
            Text = Loc.L("水印文字"),
            Anchor = WatermarkAnchor.TopLeft,
            OffsetXPercent = 35,
            OffsetYPercent = 35,
            SizePercent = 8,
            Opacity = 100,
            ColorHex = "#FFFFFF",
        };
        // Appends the layer and passes only its id as the selection, so it becomes the single
        // selected layer.
        canvas.SetLayers([.. canvas.Layers, layer], [layer.Id]);
    }

    private void AddLogo()
    {
        if (!canvas.HasImage) return;
        var picked = BatchUi.PickImage(this, Loc.L("选择要作为水印的图片（建议透明背景 PNG）"));
        if (picked is null) return;
        AddImageLayer(picked);
    }

    /// <summary>以指定文件作为图片水印层加入画布，并选中它。</summary>
    internal void AddImageLayer(string file)
    {
        // Image layers start at size 20; Opacity is left at whatever WatermarkLayer sets by
        // default.
        var layer = new WatermarkLayer
        {
            Kind = WatermarkLayerKind.Image,
            ImagePath = file,
            Anchor = WatermarkAnchor.TopLeft,
            OffsetXPercent = 35,
            OffsetYPercent = 35,
            SizePercent = 20,
        };
        canvas.SetLayers([.. canvas.Layers, layer], [layer.Id]);
    }

    private static double Clamp100(double v) => Math.Clamp(v, 0, 100);

    /// <summary>
    /// Filters in canvas.Layers order, so the copies keep the stacking order of the originals
    /// rather than the order they were clicked.
    /// </summary>
    private void Duplicate() => PasteLayers(canvas.Layers.Where(l => canvas.Selected.Contains(l.Id)).ToList());

    /// <summary>把图层带着新 Id、略微偏移一点地加进画布，并选中粘贴出来的那些图层。</summary>
    private void PasteLayers(IReadOnlyList<WatermarkLayer> source)
    {
        if (source.Count == 0) return;
        // The record copy gets a fresh Id and moves 5 points right and down, clamped to 0–100. For
        // example, an offset of 35 becomes 40, and 97 becomes 100.
        var copies = source.Select(l => l with
        {
            Id = Guid.NewGuid(),
            OffsetXPercent = Clamp100(l.OffsetXPercent + 5),
            OffsetYPercent = Clamp100(l.OffsetYPercent + 5),
        }).ToList();
        // The copies go to the end of the layer list and become the whole selection.
        canvas.SetLayers([.. canvas.Layers, .. copies], copies.Select(c => c.Id));
    }

    private void DeleteSelection()
    {
        if (canvas.Selected.Count == 0) return;
        var kept = canvas.Layers.Where(l => !canvas.Selected.Contains(l.Id)).ToList();
        // The remaining layers are set with an empty selection, so the properties and selection
        // buttons disappear.
        canvas.SetLayers(kept, []);
    }

    // 输入框获得焦点时不处理快捷键；Ctrl+C / Ctrl+V 复制与粘贴当前选中的图层，
    // Delete / Backspace 删除选中的图层
    private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (System.Windows.Input.Keyboard.FocusedElement is TextBox) return;
        // When Alt is involved WPF reports Key.System with the real key in SystemKey, so both
        // forms are read the same way.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        var ctrl = System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control);
        if (ctrl && key == System.Windows.Input.Key.C)
        {
            var copies = canvas.Layers.Where(l => canvas.Selected.Contains(l.Id)).ToList();
            // Ctrl+C with nothing selected keeps the previous clipboard instead of emptying it.
            if (copies.Count > 0) clipboard = copies;
            e.Handled = true;
            return;
        }
        if (ctrl && key == System.Windows.Input.Key.V)
        {
            // Each paste offsets from the stored positions, not from the last paste. A clipboard
            // layer at 35 lands at 40 on every paste.
            PasteLayers(clipboard);
            e.Handled = true;
            return;
        }
        // With nothing selected the key is not marked handled and passes through.
        if ((key == System.Windows.Input.Key.Delete || key == System.Windows.Input.Key.Back) && canvas.Selected.Count > 0)
        {
            DeleteSelection();
            e.Handled = true;
        }
    }

    private void OnCanvasChanged(bool layersChanged)
    {
        RefreshSide(layersChanged);
        // The Save button also stays off while a save is running, even if the canvas changes.
        saveButton.IsEnabled = canvas.Layers.Count > 0 && !saving;
    }

    private void RefreshSide(bool layersChanged = true)
    {
        syncingList = true;
        try
        {
            // 仅当图层增删时才重建列表项（重建会丢弃键盘焦点）；纯选中变化时只调整 IsSelected，
            // 这样输入框里按住方向键移动光标时，选中状态的同步就不会干扰输入
            if (layersChanged || layerList.Items.Count != canvas.Layers.Count)
            {
                layerList.Items.Clear();
                foreach (var listed in canvas.Layers)
                {
                    var item = new ListBoxItem
                    {
                        Content = (listed.Kind == WatermarkLayerKind.Text ? "T  " : "▣  ") + listed.DisplayName,
                        Tag = listed.Id,
                    };
                    AutomationProperties.SetName(item, listed.DisplayName);
                    layerList.Items.Add(item);
                }
            }
            // Selection is copied onto every item on each refresh, whether or not the items were
            // rebuilt.
            foreach (ListBoxItem item in layerList.Items)
                item.IsSelected = canvas.Selected.Contains((Guid)item.Tag);
        }
        finally
        {
            syncingList = false;
        }
        emptyHint.Visibility = canvas.Layers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        layerList.Visibility = canvas.Layers.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        selectionButtons.Visibility = canvas.Selected.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Properties are shown only when exactly one layer is selected. Several selected layers,
        // or none, clear the panel.
        var layer = canvas.Selected.Count == 1 ? canvas.Layers.FirstOrDefault(l => l.Id == canvas.Selected.First()) : null;
        if (layer is null)
        {
            properties.Children.Clear();
            propertiesFor = null;
            return;
        }
        // Rebuilding only when the selected layer changes keeps the focused text box alive while
        // its own edits flow back through the canvas.
        if (propertiesFor != layer.Id)
            BuildProperties(layer);
        else
            UpdatePropertyValues?.Invoke(layer);
    }

    /// <summary>
    /// The closures capture the layer id, not the layer object. Each change re-reads the current
    /// layer from the canvas, so edits build on its latest state.
    /// </summary>
    private void BuildProperties(WatermarkLayer layer)
    {
        properties.Children.Clear();
        propertiesFor = layer.Id;
        var id = layer.Id;
        properties.Children.Add(new Separator { Margin = new Thickness(0, 8, 0, 4) });

        Slider? size = null, opacity = null, rotation = null;
        // Per-build flag raised by UpdatePropertyValues, so slider moves caused by the code do not
        // write back into the layer.
        var updating = false;

        void Update(Func<WatermarkLayer, WatermarkLayer> change)
        {
            // If the layer was removed in the meantime, the change is dropped.
            if (canvas.Layers.Any(l => l.Id == id))
                canvas.UpdateLayer(change(canvas.Layers.First(l => l.Id == id)));
        }

        if (layer.Kind == WatermarkLayerKind.Text)
        {
            var text = new TextBox { Text = layer.Text };
            AutomationProperties.SetAutomationId(text, "Watermark.Text");
            text.TextChanged += (_, _) =>
            {
                if (updating) return;
                Update(l => l with { Text = text.Text });
            };
            properties.Children.Add(BatchUi.Row(Loc.L("文字内容"), text, 64));

            properties.Children.Add(BatchUi.Row(Loc.L("字体"),
                FontCombo(layer.FontName, f => Update(l => l with { FontName = f }))));

            properties.Children.Add(BatchUi.Row(Loc.L("颜色"),
                ColorPicker(layer.ColorHex, c => Update(l => l with { ColorHex = c }))));

            // The text size slider covers 1–50. A layer at 60 opens at 50; when
            // UpdatePropertyValues later writes 60, WPF's RangeBase coerces it to the maximum.
            var fontSize = BatchUi.SliderRow(Loc.L("字号"), 1, 50, Math.Clamp(layer.SizePercent, 1, 50), 8, BatchUi.Percent,
                v =>
                {
                    if (!updating) Update(l => l with { SizePercent = v });
                }, "Watermark.Size");
            properties.Children.Add(fontSize.row);
            size = fontSize.slider;
        }
        else
        {
            // Image size uses a 2–100 range, and the starting value is clamped the same way.
            var logoSize = BatchUi.SliderRow(Loc.L("大小"), 2, 100, Math.Clamp(layer.SizePercent, 2, 100), 20, BatchUi.Percent,
                v =>
                {
                    if (!updating) Update(l => l with { SizePercent = v });
                }, "Watermark.Size");
            properties.Children.Add(logoSize.row);
            size = logoSize.slider;
        }

        var op = BatchUi.SliderRow(Loc.L("透明度"), 0, 100, layer.Opacity, 100, BatchUi.Percent,
            v =>
            {
                if (!updating) Update(l => l with { Opacity = v });
            }, "Watermark.Opacity");
        properties.Children.Add(op.row);
        opacity = op.slider;

        // Rotation runs from 0 to 360, and its label is rounded to whole degrees.
        var rot = BatchUi.SliderRow(Loc.L("旋转"), 0, 360, layer.Rotation, 0, v => $"{Math.Round(v):0}°",
            v =>
            {
                if (!updating) Update(l => l with { Rotation = v });
            }, "Watermark.Rotation");
        properties.Children.Add(rot.row);
        rotation = rot.slider;

        // Replaced on every build, so it always targets the sliders of the layer currently shown.
        // Only size, opacity and rotation are refreshed; the text, font and color controls keep
        // their own values.
        UpdatePropertyValues = l =>
        {
            updating = true;
            try
            {
                size.Value = l.SizePercent;
                opacity.Value = l.Opacity;
                rotation.Value = l.Rotation;
            }
            finally
            {
                updating = false;
            }
        };
    }

    /// <summary>按当前界面语言排序的系统字体下拉框；当前字体若不在系统里也会加进去以免丢失。</summary>
    private static ComboBox FontCombo(string current, Action<string> changed)
    {
        // Maps the UI language to the XmlLanguage used for localized family names: "en" to en-us,
        // "zh-Hant" to zh-tw, and anything else to zh-cn.
        var lang = System.Windows.Markup.XmlLanguage.GetLanguage(Loc.Code == "en" ? "en-us" : Loc.Code == "zh-Hant" ? "zh-tw" : "zh-cn");
        // The key is the family Source that gets stored on the layer. The shown name is the
        // localized name when one exists, the list is de-duplicated by key, and it is sorted by
        // shown name in the current culture.
        var families = Fonts.SystemFontFamilies
            .Select(f => (key: f.Source, name: f.FamilyNames.TryGetValue(lang, out var n) ? n : f.Source))
            .DistinctBy(f => f.key)
            .OrderBy(f => f.name, StringComparer.CurrentCulture)
            .ToList();
        // A font that the system lacks, compared case-insensitively, is put first, so a preset's
        // font is still shown and kept.
        if (!families.Any(f => string.Equals(f.key, current, StringComparison.OrdinalIgnoreCase)))
            families.Insert(0, (current, current));
        // Uses the list's own spelling of the key, so a current value of "arial" selects the entry
        // stored as "Arial".
        var workingKey = families.First(f => string.Equals(f.key, current, StringComparison.OrdinalIgnoreCase)).key;
        return BatchUi.Combo(families, workingKey, changed, 170, "Watermark.Font");
    }

    private static FrameworkElement ColorPicker(string current, Action<string> changed)
    {
        var box = new TextBox { Text = current, Width = 74, VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(box, "Watermark.Color");
        box.TextChanged += (_, _) =>
        {
            // Only text that ParseHex accepts reaches the layer, so partial input leaves the color
            // unchanged. Valid input is normalized, so " ff3b30" is sent as "#FF3B30".
            if (SkiaBitmaps.ParseHex(box.Text) is null) return;
            changed("#" + box.Text.Trim().TrimStart('#').ToUpperInvariant());
        };
        var panel = new WrapPanel();
        string[] swatches = ["#FFFFFF", "#000000", "#FF3B30", "#FFCC00", "#34C759", "#007AFF", "#8E8E93"];
        foreach (var hex in swatches)
        {
            var swatch = new Button
            {
                Width = 18,
                Height = 18,
                Margin = new Thickness(0, 0, 4, 4),
                ToolTip = hex,
                Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)),
            };
            AutomationProperties.SetName(swatch, hex);
            // Clicking a swatch only sets the text, which then flows through the same TextChanged
            // path as typing.
            swatch.Click += (_, _) => box.Text = hex;
            panel.Children.Add(swatch);
        }
        panel.Children.Add(box);
        return panel;
    }

    private void ReloadPresets()
    {
        // Also runs on WatermarkPresets.Changed, so a save or delete in any window rebuilds the
        // list and resets the choice to the placeholder.
        presetCombo.Items.Clear();
        presetCombo.Items.Add(new ComboBoxItem { Content = Loc.L("不使用预设") });
        foreach (var preset in WatermarkPresets.Store.Presets)
            presetCombo.Items.Add(new ComboBoxItem { Content = preset.Name, Tag = preset.Id });
        presetCombo.SelectedIndex = 0;
    }

    /// <summary>用所选预设的图层替换当前画布上的图层，并选中它们。</summary>
    private void ApplyPreset()
    {
        // The placeholder item has no Guid Tag, so it is skipped here.
        if (presetCombo.SelectedItem is not ComboBoxItem { Tag: Guid id }) return;
        var preset = WatermarkPresets.Store.Presets.FirstOrDefault(p => p.Id == id);
        if (preset is null) return;
        var (w, h) = canvas.ImageSize;
        // Without a loaded image there is no size to convert anchors against, so nothing is
        // applied.
        if (w <= 0) return;

        // 预设里的图层按各自的悬挂方式换算成左上角悬挂
        var layers = preset.Settings.Layers.Select(l => ToTopLeft(l, w, h) with { Id = Guid.NewGuid() }).ToList();
        canvas.SetLayers(layers, layers.Select(l => l.Id));
    }

    /// <summary>把任意悬挂方式的水印图层换算成左上角悬挂的等效图层：排版位置、旋转与视觉效果都保持不变。</summary>
    private WatermarkLayer ToTopLeft(WatermarkLayer layer, int w, int h)
    {
        if (layer.Anchor == WatermarkAnchor.TopLeft) return layer;
        double width, height;
        if (layer.Kind == WatermarkLayerKind.Image)
        {
            // If the logo is not available, the layer is treated as a square SizePercent of the
            // image width. With w 2000 and size 20 that is 400 × 400.
            var logo = canvas.Logo(layer.ImagePath);
            (width, height) = logo == null
                ? (w * layer.SizePercent / 100.0, w * layer.SizePercent / 100.0)
                : WatermarkRenderer.ImageLayerSize(layer, logo.Width, logo.Height, w);
        }
        else
        {
            // Text is measured against the image height, and a null measurement gives a 0 × 0 box.
            using var measured = WatermarkRenderer.MeasureText(layer, h);
            (width, height) = measured is null ? (0, 0) : (measured.Bounds.Width, measured.Bounds.Height);
        }
        // The laid-out rectangle's top-left corner becomes the new offsets. For example, Left 300
        // on a 1500-wide image gives 20%.
        var rect = WatermarkRenderer.LayerRect(layer, width, height, w, h);
        return layer with
        {
            Anchor = WatermarkAnchor.TopLeft,
            OffsetXPercent = Clamp100(rect.Left / w * 100),
            OffsetYPercent = Clamp100(rect.Top / h * 100),
        };
    }

    private void DeletePreset()
    {
        if (presetCombo.SelectedItem is not ComboBoxItem { Tag: Guid id } item)
            return;
        // Nothing is removed unless the user confirms.
        if (!Dialogs.Confirm(Loc.Lf("要删除预设“{0}”吗？", item.Content), Loc.L("删除"), this))
            return;
        WatermarkPresets.Store.Remove(id);
        // Raising Changed reloads the combo in every open editor, which drops the deleted entry.
        WatermarkPresets.RaiseChanged();
    }

    /// <summary>把当前水印图层保存成预设；保存新预设需要 Pro 专业版。</summary>
    private void SavePreset()
    {
        if (canvas.Layers.Count == 0) return;
        // Free users are offered the Pro section of the settings. The method returns whether or
        // not they open it.
        if (!LicenseService.IsPro)
        {
            if (Dialogs.Ask(Loc.L("免费版可以使用已有的预设。升级 Pro 后可以保存新的预设。"),
                Loc.L("保存水印预设是 Pro 功能"), Loc.L("打开设置里的 Pro 一节"), this))
                SettingsWindow.ShowSingleton(this);
            return;
        }

        var name = TextPrompt.Show(this, Loc.L("保存为预设"), Loc.L("保存当前的水印图层、位置、大小和透明度设置，方便下次复用。"),
            Loc.L("方案名称"), "");
        // Null means the prompt was dismissed.
        if (name is null) return;
        // The preset stores a copy of the current layer list, enabled, with their current anchors
        // and offsets.
        WatermarkPresets.Store.Add(name, new WatermarkSettings { Enabled = true, Layers = [.. canvas.Layers] });
        if (WatermarkPresets.Store.LastError is { } saveError)
            AppLog.Warn("watermark", "save preset: " + saveError);
        WatermarkPresets.RaiseChanged();
        // The status line reports success or failure by name; the error itself only goes to the
        // log.
        status.Text = WatermarkPresets.Store.LastError is null ? Loc.Lf("已保存预设“{0}”", name) : Loc.Lf("保存失败：{0}", name);
    }

    private enum SaveMode { Copy, Overwrite }

    /// <summary>另存副本 / 覆盖原图的选择；用户设了「记住我的选择」时直接按设置执行，弹窗里再选时可顺手记住。</summary>
    private SaveMode? ChooseSaveMode()
    {
        // A remembered SaveCopy or Overwrite choice skips the dialog; any other setting asks.
        var settings = SettingsService.Load();
        switch (settings.EditSaveBehavior)
        {
            case Core.Settings.EditSaveBehavior.SaveCopy:
                return SaveMode.Copy;
            case Core.Settings.EditSaveBehavior.Overwrite:
                return SaveMode.Overwrite;
        }
        var (button, remember) = ChoiceDialog.Show(this,
            Loc.L("添加水印"),
            Loc.L("如何保存加了水印的图片？"),
            Loc.L("另存副本：在原图旁边生成新文件。\n覆盖原图：原图先移到回收站（可放回），再写入加了水印的图片。"),
            [Loc.L("另存副本"), Loc.L("覆盖原图"), Loc.L("取消")],
            defaultIndex: 0, cancelIndex: 2,
            checkboxText: Loc.L("记住此选择，下次不再询问"));
        // Button 0 means copy and 1 means overwrite. Cancel, or any other result such as closing
        // the dialog, gives null and aborts the save.
        var mode = button switch { 0 => (SaveMode?)SaveMode.Copy, 1 => SaveMode.Overwrite, _ => null };
        // The choice is remembered only when a mode was actually picked and the box was ticked.
        if (mode is { } && remember)
            settings.SetEditSaveBehavior(mode == SaveMode.Copy
                ? Core.Settings.EditSaveBehavior.SaveCopy : Core.Settings.EditSaveBehavior.Overwrite);
        return mode;
    }

    private async Task SaveAsync()
    {
        // The saving flag blocks a second save from starting while one is running.
        if (saving || canvas.Layers.Count == 0) return;
        if (!LicenseService.RequirePro(ProFeature.Watermark, this)) return;
        var mode = ChooseSaveMode();
        if (mode is not { } saveMode) return;

        var settings = SettingsService.Load();
        // The overwrite warning is shown until it is confirmed once. After that the persisted flag
        // suppresses it.
        if (saveMode == SaveMode.Overwrite && !settings.OverwriteWarningShown)
        {
            if (!Dialogs.Confirm(
                    Loc.L("覆盖原图会用加了水印的图片替换原文件。原图会先移到回收站，可以在主窗口按 Ctrl+Z 撤销放回。\n\n要继续吗？"),
                    Loc.L("覆盖原图"), this))
                return;
            settings.SetOverwriteWarningShown(true);
        }
        saving = true;
        var work = BackgroundWork.Begin("watermark save");
        try
        {
            saveButton.IsEnabled = false;
            status.Text = Loc.L("正在保存…");
            // The layers, environment and path are captured on the UI thread, so the worker never
            // touches the canvas or the window.
            var layers = canvas.Layers.ToList();
            var env = AppHost.FileOps.Environment;
            var source = path;
            AppLog.Write("watermark", $"save {saveMode}: {source}, {layers.Count} layers");
            ReplaceResult result;
            try
            {
                // Exceptions from the export become a failed result, so both failure kinds take
                // the same path below.
                result = await Task.Run(() => Export(source, layers, saveMode, env));
            }
            catch (Exception ex)
            {
                result = ReplaceResult.Fail(ex.Message);
            }
            // State is restored before the outcome is checked, so after a failure the window stays
            // open and Save can be tried again.
            saving = false;
            saveButton.IsEnabled = true;
            status.Text = "";
            // A null OutputPath marks failure, and Error then holds the message.
            if (result.OutputPath is not { } saved)
            {
                AppLog.Warn("watermark", "save failed: " + result.Error);
                Dialogs.Warn(result.Error ?? Loc.L("未知错误"), Loc.L("水印保存失败"), this);
                return;
            }
            EditOutputs.LogExports([(source, saved)], "watermark", saveMode == SaveMode.Copy ? "copy" : "overwrite",
                System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, int> { ["watermarkLayers"] = layers.Count }));

            string notice;
            // Only an overwrite that reports where the original was recycled gets move notices and
            // an undo swap. Every other success shows the copy notice.
            if (saveMode == SaveMode.Overwrite && result.Recycled is { } recycled)
            {
                EditOutputs.RaiseMoves([(source, saved)]);
                EditOutputs.PushReplaceUndo([new Core.Batch.FileSwap(saved, source, recycled)], () => Loc.L("添加水印"));
                notice = Loc.L("已覆盖原图（原图在回收站中可放回），Ctrl+Z 撤销");
            }
            else
            {
                notice = Loc.Lf("已另存副本：{0}", Path.GetFileName(saved));
            }

            AppLog.Write("watermark", "saved: " + saved);
            EditOutputs.Refresh([saved]);
            AppHost.Browser.Flash(notice);
            // The editor closes only after a successful save.
            Close();
        }
        finally
        {
            // The finally block ends the background-work marker on every path, including the early
            // return after a failure.
            work?.Dispose();
        }
    }

    /// <summary>
    /// A static method running on a worker thread: it works only from its arguments and returns
    /// failures as results instead of throwing them.
    /// </summary>
    private static ReplaceResult Export(string source, IReadOnlyList<WatermarkLayer> layers, SaveMode mode, FileOpsEnvironment env)
    {
        void Encode(string temp)
        {
            // Loads the source without the second argument that LoadAsync passes, then renders the
            // layers onto it.
            using var original = BatchImageLoader.Load(source);
            using var watermarked = WatermarkRenderer.Apply(original, layers);
            // The output format follows the source file's extension, and the source path is passed
            // as the metadata source.
            var options = new ImageExportOptions { Format = ImageExporter.FormatForSourceExtension(source), MetadataSourcePath = source };
            ImageExporter.Export(watermarked, temp, options);
        }
        if (mode == SaveMode.Overwrite)
            return OriginalReplacer.Replace(source, Path.GetFileName(source), Encode, env);

        var dir = Path.GetDirectoryName(source)!;
        // The copy is named from the original's base name plus a localized "-水印" suffix. For
        // photo.jpg, the base is "photo-水印" and the extension "jpg", and AvailableName picks the
        // final name in that folder.
        var baseName = Path.GetFileNameWithoutExtension(source) + Loc.L("-水印");
        var ext = Path.GetExtension(source).TrimStart('.');
        var name = OriginalReplacer.AvailableName(baseName, ext, dir, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        var target = Path.Combine(dir, name);
        try
        {
            OriginalReplacer.WriteNew(target, Encode);
            // A copy carries no recycled path, so SaveAsync reports it as a saved copy.
            return new ReplaceResult(target, null, null);
        }
        catch (Exception ex)
        {
            return ReplaceResult.Fail(ex.Message);
        }
    }
}
