/*
 * Builds the theme and color-mode controls in two places: a settings section ranked 600 and two
 * submenus under "view". The chosen theme is saved with SetThemeKey. If ThemeService.NeedsReopen
 * is true, the new theme waits for a relaunch, which may be blocked by a reason string from
 * RelaunchBlocker. Theme choice is disabled whenever AppHost.Viewer.ActiveMode is non-null. The
 * settings panel recomputes its state in a local Refresh on combo selection changes, on viewer
 * ModeChanged and when it becomes visible.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;
using Cyvobex.Core.Localization;
using Cyvobex.Core.Settings;

namespace Cyvobex.App.Features;

/// <summary>
/// 主题。两处能改：设置窗口「外观」页，以及「视图 ▸ 主题」菜单。
/// 查看器处于编辑模式时下拉框置灰，不能切换主题。
/// </summary>
public sealed class ThemeFeature : IAppFeature
{
    public void Register()
    {
        AppHost.Extensions.AddSettingsSection(600, () => Loc.L("外观"), CreateSettingsSection);

        // Children is given the iterator method itself, so each enumeration builds new UiCommand
        // objects whose lambdas read the current saved state.
        var appearanceMenu = new UiCommand
        {
            Id = "view.appearance",
            Label = () => Loc.L("颜色模式(_C)"),
            Children = AppearanceChildren,
        };
        var themeMenu = new UiCommand
        {
            Id = "view.theme",
            Label = () => Loc.L("主题(_T)"),
            Children = ThemeChildren,
        };
        AppHost.Commands.AddMenu("view", 600, 10, themeMenu);
        AppHost.Commands.AddMenu("view", 600, 20, appearanceMenu);
    }

    private static IEnumerable<UiCommand> AppearanceChildren()
    {
        foreach (var mode in AppearanceModes.All)
        {
            // Each yielded command's lambdas capture this single mode value.
            var m = mode;
            // IsChecked calls SettingsService.Load on every query, so the check mark follows the
            // saved Appearance.
            yield return new UiCommand
            {
                Id = "view.appearance." + AppearanceModes.Key(m),
                Label = () => AppearanceModes.DisplayName(m),
                Execute = () => SetAppearance(m),
                IsChecked = () => SettingsService.Load().Appearance == m,
            };
        }
    }

    private static IEnumerable<UiCommand> ThemeChildren()
    {
        foreach (var kind in ThemeService.AllKinds)
        {
            var k = kind;
            // Label and IsChecked are lambdas, so they read ThemeService.DisplayName and
            // SelectedKind each time the menu asks.
            yield return new UiCommand
            {
                Id = "view.theme." + ThemeService.Key(k),
                Label = () => ThemeService.DisplayName(k),
                Execute = () => ChooseThemeFromMenu(k),
                // 查看器处于编辑模式时不给选
                CanExecute = () => AppHost.Viewer.ActiveMode == null,
                IsChecked = () => ThemeService.SelectedKind == k,
            };
        }
    }

    /// <summary>存下颜色模式并立即应用。</summary>
    private static void SetAppearance(AppearanceMode mode)
    {
        var settings = SettingsService.Load();
        settings.SetAppearance(mode);
        // The mode is saved before ApplyAppearance runs, so the saved setting and the applied look
        // match.
        ThemeService.ApplyAppearance();
    }

    /// <summary>存下菜单选中的主题；需要重新打开窗口时先问一声，重开被挡住时说明原因。</summary>
    private static void ChooseThemeFromMenu(ThemeKind kind)
    {
        var settings = SettingsService.Load();
        // The key is saved before any relaunch question, so even a declined or blocked relaunch
        // keeps the new theme for the next open.
        settings.SetThemeKey(ThemeService.Key(kind));
        if (!ThemeService.NeedsReopen) return; // 色库主题切换已经生效

        // A non-null blocker is a readable reason string; it is added to the info text and no
        // relaunch is offered.
        var blocker = ThemeService.RelaunchBlocker();
        if (blocker != null)
        {
            Dialogs.Info(Loc.L("新主题在重新打开窗口后生效。") + "\n\n" + blocker);
            return;
        }
        // Relaunch runs only when the user confirms; answering no leaves the saved key to take
        // effect later.
        if (Dialogs.Confirm(Loc.Lf("切换到「{0}」要重新打开窗口（会回到现在的文件夹）。现在重新打开吗？", ThemeService.DisplayName(kind))))
            ThemeService.Relaunch();
    }

    private static FrameworkElement CreateSettingsSection()
    {
        // This settings object is loaded once and captured by the combo handler below, while the
        // radio buttons reload settings through SetAppearance.
        var settings = SettingsService.Load();
        var panel = new StackPanel();

        var themeRow = new DockPanel();
        themeRow.Children.Add(new TextBlock
        {
            Text = Loc.L("主题"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        });
        var themes = new ComboBox { Width = 180, HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetAutomationId(themes, "Settings.Theme");
        AutomationProperties.SetName(themes, Loc.L("主题"));
        foreach (var kind in ThemeService.AllKinds)
            themes.Items.Add(new ComboBoxItem { Content = ThemeService.DisplayName(kind), Tag = kind });
        // IndexOf returns -1 when SelectedKind is missing from AllKinds; Math.Max turns that into
        // 0, so the first theme shows. This is set before SelectionChanged is subscribed, so it
        // neither saves nor refreshes.
        themes.SelectedIndex = Math.Max(0, ThemeService.AllKinds.ToList().IndexOf(ThemeService.SelectedKind));
        themeRow.Children.Add(themes);
        panel.Children.Add(themeRow);

        var editingNote = Note(Loc.L("正在编辑（裁剪、调整、标注或修剪视频），完成或取消后才能切换主题。"));
        panel.Children.Add(editingNote);

        var reopenRow = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        var reopen = new Button
        {
            Content = Loc.L("立即重新打开窗口"),
            Padding = new Thickness(12, 4, 12, 4),
        };
        AutomationProperties.SetAutomationId(reopen, "Settings.ThemeReopen");
        DockPanel.SetDock(reopen, Dock.Right);
        reopenRow.Children.Add(reopen);
        var reopenNote = Note(Loc.L("新主题在重新打开窗口后生效。"));
        reopenNote.Margin = new Thickness(0, 0, 12, 0);
        reopenNote.VerticalAlignment = VerticalAlignment.Center;
        reopenRow.Children.Add(reopenNote);
        panel.Children.Add(reopenRow);

        void Refresh()
        {
            var busy = AppHost.Viewer.ActiveMode != null;
            themes.IsEnabled = !busy;
            editingNote.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            // The reopen row appears only when not editing and a relaunch is still pending.
            reopenRow.Visibility = !busy && ThemeService.NeedsReopen ? Visibility.Visible : Visibility.Collapsed;
            var blocker = ThemeService.RelaunchBlocker();
            reopen.IsEnabled = blocker == null;
            // 按钮灰了一定说为什么——只「显示」不解释是最差的那种。
            reopen.ToolTip = blocker;
        }

        themes.SelectionChanged += (_, _) =>
        {
            // The pattern match skips saving when SelectedItem is null or has no ThemeKind tag,
            // but Refresh still runs.
            if (themes.SelectedItem is ComboBoxItem { Tag: ThemeKind kind })
                settings.SetThemeKey(ThemeService.Key(kind));
            Refresh();
        };
        reopen.Click += (_, _) => ThemeService.Relaunch();
        // ModeChanged only queues Refresh on the panel's dispatcher instead of running it during
        // the event.
        void OnModeChanged() => panel.Dispatcher.BeginInvoke(Refresh);
        AppHost.Viewer.ModeChanged += OnModeChanged;
        // Refresh runs whenever the panel is shown again, because the edit mode, NeedsReopen or
        // the blocker may have changed while it was hidden.
        panel.IsVisibleChanged += (_, _) => { if (panel.IsVisible) Refresh(); };
        // Unsubscribing on Unloaded stops AppHost.Viewer from holding the panel through this
        // handler.
        panel.Unloaded += (_, _) => AppHost.Viewer.ModeChanged -= OnModeChanged;
        Refresh();

        // 立体黏土、大胆品牌：预览文件夹里若干图片。网络盘上默认不读。
        var peekPanel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        // IsChecked is set before Checked and Unchecked are subscribed, so the initial value is
        // not written back.
        var peek = new CheckBox { Content = Loc.L("网络盘上显示文件夹预览"), IsChecked = ClayFolderPeek.ShowOnNetwork };
        AutomationProperties.SetAutomationId(peek, "Settings.ClayNetworkPreview");
        peek.Checked += (_, _) => SetClayNetwork(true);
        peek.Unchecked += (_, _) => SetClayNetwork(false);
        peekPanel.Children.Add(peek);
        peekPanel.Children.Add(Note(Loc.L("立体黏土、大胆品牌主题会读每个子文件夹里最新的三张图，画在文件夹上。网络盘上每读一个文件都要等网络，默认不读，文件夹显示为空。")));
        panel.Children.Add(peekPanel);
        void RefreshPeek()
        {
            var clayLike = ThemeService.SelectedKind is ThemeKind.Clay or ThemeKind.Pop;
            peekPanel.Visibility = clayLike ? Visibility.Visible : Visibility.Collapsed;
        }
        // This handler is subscribed after the saving handler, so it runs after SetThemeKey for
        // the same selection change.
        themes.SelectionChanged += (_, _) => RefreshPeek();
        RefreshPeek();

        var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        nameRow.Children.Add(new TextBlock
        {
            Text = Loc.L("颜色模式"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        });

        foreach (var mode in AppearanceModes.All)
        {
            var m = mode;
            // The shared GroupName keeps one mode checked. IsChecked is set before the Checked
            // handler exists, so building the row does not call SetAppearance.
            var radio = new RadioButton
            {
                Content = AppearanceModes.DisplayName(m),
                GroupName = "Cyvobex.Appearance",
                Margin = new Thickness(0, 0, 16, 0),
                IsChecked = settings.Appearance == m,
                VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetAutomationId(radio, "Settings.Appearance." + AppearanceModes.Key(m));
            radio.Checked += (_, _) => SetAppearance(m);
            nameRow.Children.Add(radio);
        }
        panel.Children.Add(nameRow);
        panel.Children.Add(Note(Loc.L("跟随系统：随 Windows 设置 ▸ 个性化 ▸ 颜色里的应用模式自动切换。")));

        return panel;
    }

    private static TextBlock Note(string text)
    {
        var tb = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        // A resource reference, not a fixed brush, lets the note's color follow changes to the
        // system gray-text color.
        tb.SetResourceReference(TextBlock.ForegroundProperty, SystemColors.GrayTextBrushKey);
        return tb;
    }

    internal static void SetClayNetwork(bool on)
    {
        // Saves the flag in UI state, then calls ClayFolderPeek.ResetCache so previews cached
        // under the old setting are dropped.
        AppHost.UiState.Set("theme.clayFolderPreviewOnNetwork", on);
        ClayFolderPeek.ResetCache();
    }
}
