/*
 * Builds the file-operations settings panel from one loaded settings object, which every handler
 * below shares. Each change is written straight to that object, and then
 * Shell.AppHost.ApplyFileOpSettings is called so the running app picks it up. A digits-only text
 * box sets the bulk copy/move confirmation threshold and commits on Enter or when it loses focus.
 * A combo box picks how moves from drives without a recycle bin are handled.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Cyvobex.Core.FileOps;
using Cyvobex.Core.Localization;
using Cyvobex.Core.Settings;

namespace Cyvobex.App.Views.FileOps;

public static class FileOpsSettingsSection
{
    public static FrameworkElement Create()
    {
        var settings = Services.SettingsService.Load();
        var stack = new StackPanel();

        var thresholdRow = new StackPanel { Orientation = Orientation.Horizontal };
        thresholdRow.Children.Add(new TextBlock { Text = Loc.L("一次超过"), VerticalAlignment = VerticalAlignment.Center });
        var count = new TextBox
        {
            Text = settings.BulkConfirmThreshold.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Width = 64,
            Margin = new Thickness(8, 0, 8, 0),
            TextAlignment = TextAlignment.Right,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetAutomationId(count, "Settings.FileOps.BulkThreshold");
        AutomationProperties.SetName(count, Loc.L("一次超过多少项时先确认"));
        thresholdRow.Children.Add(count);
        thresholdRow.Children.Add(new TextBlock { Text = Loc.L("项时先确认"), VerticalAlignment = VerticalAlignment.Center });
        stack.Children.Add(thresholdRow);
        stack.Children.Add(Note(Loc.Lf("复制、移动（含粘贴和拖放）的项目数超过这个数量时，开始前先确认。范围 1–10000，默认 {0}。",
            AppSettingsStore.DefaultBulkConfirmThreshold)));
        // Saves only text that parses as an int: an empty box, or "99999999999", which overflows,
        // is skipped. The last line then rewrites the box from the stored value either way, so the
        // box shows what the settings object holds after the set.
        void Save()
        {
            if (int.TryParse(count.Text.Trim(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var n))
            {
                settings.SetBulkConfirmThreshold(n);
                Shell.AppHost.ApplyFileOpSettings();
            }
            count.Text = settings.BulkConfirmThreshold.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        count.LostKeyboardFocus += (_, _) => Save();
        count.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                Save();
                // Selecting all after Enter lets the next typed number replace the old one.
                count.SelectAll();
                e.Handled = true;
            }
        };
        // Numeric only: typed text and pasted text are both limited to digits.
        count.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsAsciiDigit);
        DataObject.AddPastingHandler(count, (_, e) =>
        {
            // Pasted text is checked after trimming, and the paste is cancelled when it holds a
            // non-digit or no Unicode text is present.
            if (e.DataObject.GetData(DataFormats.UnicodeText) is not string pasted || !pasted.Trim().All(char.IsAsciiDigit))
            {
                e.CancelCommand();
            }
        });

        stack.Children.Add(new TextBlock { Text = Loc.L("从网盘等没有回收站的磁盘移动时"), Margin = new Thickness(0, 14, 0, 4) });
        // The null entry stands for asking on the next move; each Value rides in its item's Tag
        // and is cast back on selection.
        var options = new (NoRecycleMoveMode? Value, string Label)[]
        {
            (null, Loc.L("下次移动时询问")),
            (NoRecycleMoveMode.DeleteOriginal, Loc.L("复制核对无误后，直接从原磁盘删除")),
            (NoRecycleMoveMode.BackupToLocalRecycleBin, Loc.L("原件先备份到本机回收站，再从原磁盘删除"))
        };
        var combo = new ComboBox { HorizontalAlignment = System.Windows.HorizontalAlignment.Left, MinWidth = 320 };
        AutomationProperties.SetAutomationId(combo, "Settings.FileOps.NoRecycleMove");
        AutomationProperties.SetName(combo, Loc.L("从网盘等没有回收站的磁盘移动时"));
        foreach (var (value, label) in options)
        {
            combo.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        }
        // This is set before SelectionChanged is attached, so showing the stored value does not
        // save it again; if no option matches, FindIndex gives -1 and nothing is selected.
        combo.SelectedIndex = Array.FindIndex(options, o => o.Value == settings.NoRecycleMoveMode);
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedItem is ComboBoxItem item)
            {
                settings.SetNoRecycleMoveMode((NoRecycleMoveMode?)item.Tag);
                Shell.AppHost.ApplyFileOpSettings();
            }
        };
        stack.Children.Add(combo);
        stack.Children.Add(Note(Loc.L("网盘（NAS 等）和部分 U 盘没有回收站，移动后原件进不了回收站。直接删除：和资源管理器一致，复制完成并核对大小一致后才删。备份到本机回收站：多一份可找回的备份，但大文件要多传一遍、占本机空间。两种方式都可以按 Ctrl+Z 撤销。")));
        return stack;
    }

    private static TextBlock Note(string text)
    {
        var n = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        // The style comes from the "Note" resource by reference, so it follows later changes to
        // that resource.
        n.SetResourceReference(FrameworkElement.StyleProperty, "Note");
        return n;
    }
}
