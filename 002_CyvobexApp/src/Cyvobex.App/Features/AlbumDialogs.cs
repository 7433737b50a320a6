/*
 * Builds small modal WPF windows for album prompts in code, so that every element can carry a UI
 * Automation id. PromptName and Choose both hand their content and buttons to Build and show the
 * window through AppHost.Windows.ShowDialog. Only after that call returns do they invoke the
 * result function that Build gave back. That function reads the index which the button clicks
 * stored in a local shared with their handlers. Closing the window without clicking a non-cancel
 * button leaves that index at the cancel value.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Cyvobex.App.Shell;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Features;

/// <summary>相册对话框。普通 MessageBox 带不了自动化 Id，所以这里自己摆。</summary>
public static class AlbumDialogs
{
    /// <summary>收一个相册名：没填或取消都返回 null。</summary>
    public static string? PromptName(string title, string message, string defaultName,
        string confirmLabel)
    {
        var input = new TextBox { Text = defaultName, MinWidth = 300, Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(3, 2, 3, 2) };
        AutomationProperties.SetAutomationId(input, "AlbumName.Input");
        // The box goes to Build as the extra element and is read again after the dialog closes.
        // Its automation name reuses the prompt message.
        AutomationProperties.SetName(input, message);
        // OK is index 0 and is the default button, so pressing Enter in the box confirms. Cancel
        // is index 1, which is also what closing the window yields.
        var window = Build(title, message, null, input, new[]
        {
            new Choice(confirmLabel, "AlbumName.OK"),
            new Choice(Loc.L("取消"), "AlbumName.Cancel"),
        }, 0, 1, out var result);
        // Build skips focusing the default button when an extra element is present. This handler
        // therefore puts focus in the box and selects the default name so typing replaces it.
        window.Loaded += (_, _) =>
        {
            input.Focus();
            input.SelectAll();
        };
        AppHost.Windows.ShowDialog(window);
        // Only OK with a non-blank name returns text, and the text is trimmed: "  Trip " gives
        // "Trip". All spaces, Cancel or closing the window give null.
        return result() == 0 ? input.Text.Trim() is { Length: > 0 } name ? name : null : null;
    }

    public sealed record Choice(string Label, string AutomationId);

    /// <summary>返回按下的按钮下标；点右上角关闭等同于选了 <paramref name="cancelIndex"/>。</summary>
    public static int Choose(string title, string message, string detail,
        IReadOnlyList<Choice> buttons, int defaultIndex, int cancelIndex)
    {
        // ShowDialog blocks, so result() is read only after the dialog has closed and the clicked
        // index is final.
        var window = Build(title, message, detail, null, buttons, defaultIndex, cancelIndex, out var result);
        AppHost.Windows.ShowDialog(window);
        return result();
    }

    /// <summary>带一段额外内容（比如相册名的输入框）的版本；按钮区固定在底部。</summary>
    private static Window Build(string title, string message, string? detail, FrameworkElement? extra,
        IReadOnlyList<Choice> buttons, int defaultIndex, int cancelIndex, out Func<int> result)
    {
        // Starts at cancelIndex, so the title-bar close button, which records no index, reports
        // cancel.
        var chosen = cancelIndex;
        var window = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            MaxWidth = 520,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // Resource references rather than fixed brushes, so the colors follow the resource
        // dictionary if it changes while the dialog is open.
        window.SetResourceReference(Control.BackgroundProperty, "Cyvobex.WindowBackground");
        window.SetResourceReference(Control.ForegroundProperty, "Cyvobex.Text");
        AutomationProperties.SetAutomationId(window, "AlbumDialog");

        var panel = new StackPanel { Margin = new Thickness(20, 16, 20, 14) };
        var text = new TextBlock
        {
            Text = message, TextWrapping = TextWrapping.Wrap,
            FontSize = 14, MaxWidth = 460,
        };
        AutomationProperties.SetAutomationId(text, "AlbumDialog.Message");
        panel.Children.Add(text);
        if (!string.IsNullOrEmpty(detail))
        {
            var note = new TextBlock
            {
                Text = detail, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0),
                MaxWidth = 460,
            };
            note.SetResourceReference(TextBlock.ForegroundProperty, "Cyvobex.TextSecondary");
            AutomationProperties.SetAutomationId(note, "AlbumDialog.Detail");
            panel.Children.Add(note);
        }
        if (extra is not null)
            panel.Children.Add(extra);
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        for (var i = 0; i < buttons.Count; i++)
        {
            // A copy of the loop counter. A for loop shares one i, so without the copy every click
            // handler would see buttons.Count.
            var index = i;
            var button = new Button
            {
                Content = buttons[i].Label,
                MinWidth = 88,
                Padding = new Thickness(12, 3, 12, 3),
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = i == defaultIndex,
                IsCancel = i == cancelIndex,
            };
            AutomationProperties.SetAutomationId(button, buttons[i].AutomationId);
            // A non-cancel click sets DialogResult, which closes the modal window. The cancel
            // button only records its index and relies on IsCancel for closing.
            button.Click += (_, _) =>
            {
                chosen = index;
                if (index != cancelIndex)
                    window.DialogResult = true;
            };
            if (i == defaultIndex)
                window.Loaded += (_, _) =>
                {
                    // When an extra element exists, the caller focuses that element instead of the
                    // default button.
                    if (extra is null)
                        button.Focus();
                };
            row.Children.Add(button);
        }
        panel.Children.Add(row);
        window.Content = panel;
        // The out function lets callers read chosen after the dialog has closed. Read earlier, it
        // returns cancelIndex or the latest click.
        result = () => chosen;
        return window;
    }
}
