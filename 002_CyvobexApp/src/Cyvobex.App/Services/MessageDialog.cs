/*
 * Builds and shows a modal WPF window that stands in for MessageBox.Show and returns a
 * MessageBoxResult. Show creates the dialog, and its constructor builds a DockPanel with a bottom
 * button strip and a body holding an optional icon glyph and the wrapped message. The constructor
 * also adds the buttons for the requested set and presets the result that closing without a button
 * yields. A button click overwrites that preset and closes the window, after which Show returns
 * the stored value. Colors and fonts are bound to theme resources by key rather than copied.
 */
namespace Cyvobex.App.Services;

using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Cyvobex.Core.Imaging;
using Cyvobex.Core.Localization;
using Cyvobex.Core.Settings;

// A themed replacement for the system MessageBox: message body with an optional icon glyph,
// and a bottom strip carrying the action buttons.
internal sealed class MessageDialog : System.Windows.Window
{
    /// <summary>
    /// The value Show returns. The constructor presets it, and a button click may overwrite it
    /// before the window closes.
    /// </summary>
    private MessageBoxResult result;

    // Icon glyph and its fill (null = let the accent resource apply). No icon at all when the
    // caller asked for none.
    private static (string Glyph, Brush? Fill)? Glyph(MessageBoxImage image) => image switch
    {
        MessageBoxImage.Warning => ("\uE7BA", Frozen(Color.FromRgb(0xF7, 0xA8, 0x00))),
        MessageBoxImage.Error => ("\uEA39", Frozen(Color.FromRgb(0xE8, 0x48, 0x3B))),
        MessageBoxImage.Question => ("\uE9CE", null),
        MessageBoxImage.Information => ("\uE946", null),
        _ => null,
    };

    /// <summary>
    /// Freezing makes the brush immutable, so it can be shared and read from any thread.
    /// </summary>
    private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    /// <summary>
    /// Private, so Show is the only entry point and always runs the owner and placement logic.
    /// </summary>
    private MessageDialog(string message, string title, MessageBoxButton buttons, MessageBoxImage image)
    {
        this.Title = title;
        this.SizeToContent = SizeToContent.WidthAndHeight;
        this.ResizeMode = ResizeMode.NoResize;
        this.ShowInTaskbar = false;
        this.MinWidth = 340;
        this.MaxWidth = 560;
        this.SetResourceReference(Control.BackgroundProperty, "Cyvobex.WindowBackground");
        this.SetResourceReference(Control.ForegroundProperty, "Cyvobex.Text");
        AutomationProperties.SetAutomationId(this, "MessageDialog");
        this.UseLayoutRounding = true;
        var root = new DockPanel();

        // The action strip.
        var dock = new Border { Padding = new Thickness(16, 12, 16, 12), BorderThickness = new Thickness(0, 1, 0, 0) };
        dock.SetResourceReference(Border.BackgroundProperty, "Cyvobex.HeaderBackground");
        dock.SetResourceReference(Border.BorderBrushProperty, "Cyvobex.Border");
        // The strip is added to the DockPanel before the body, because a DockPanel's last child
        // fills the remaining space; the body therefore takes everything above the strip.
        DockPanel.SetDock(dock, Dock.Bottom);
        var buttonRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        dock.Child = buttonRow;
        root.Children.Add(dock);

        // Body.
        var body = new DockPanel { Margin = new Thickness(20, 20, 24, 20) };
        if (Glyph(image) is { } spec)
        {
            var icon = new TextBlock { Text = spec.Glyph, FontSize = 30, Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Top, Foreground = spec.Fill! };
            icon.SetResourceReference(TextBlock.FontFamilyProperty, "Cyvobex.IconFont");
            // With no fixed fill, the glyph takes the accent resource, and the reference keeps it
            // in step if that resource changes.
            if (spec.Fill is null) icon.SetResourceReference(TextBlock.ForegroundProperty, "Cyvobex.Accent");
            DockPanel.SetDock(icon, Dock.Left);
            body.Children.Add(icon);
        }

        // The text is added last inside the body, so it fills the space to the right of a
        // left-docked icon, or the whole body when there is no icon.
        var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 440, VerticalAlignment = VerticalAlignment.Center, LineHeight = 20 };
        AutomationProperties.SetAutomationId(text, "MessageDialog.Text");
        body.Children.Add(text);
        root.Children.Add(body);
        this.Content = root;

        // The button set MessageBox offered; the preset result is what closing the window
        // without a button yields.
        switch (buttons)
        {
            // The single button is both default and cancel, so Enter and Esc both press it and
            // every way out yields OK.
            case MessageBoxButton.OK:
                AddButton(buttonRow, Loc.L("确定"), MessageBoxResult.OK, isDefault: true, isCancel: true, id: "OK");
                this.result = MessageBoxResult.OK;
                break;
            case MessageBoxButton.OKCancel:
                AddButton(buttonRow, Loc.L("确定"), MessageBoxResult.OK, isDefault: true, isCancel: false, id: "OK");
                AddButton(buttonRow, Loc.L("取消"), MessageBoxResult.Cancel, isDefault: false, isCancel: true, id: "Cancel");
                this.result = MessageBoxResult.Cancel;
                break;
            // Example: when the user presses Esc here, the Cancel button's click runs, so the
            // result is Cancel, the same as closing the window.
            case MessageBoxButton.YesNoCancel:
                AddButton(buttonRow, Loc.L("是"), MessageBoxResult.Yes, isDefault: true, isCancel: false, id: "Yes");
                AddButton(buttonRow, Loc.L("否"), MessageBoxResult.No, isDefault: false, isCancel: false, id: "No");
                AddButton(buttonRow, Loc.L("取消"), MessageBoxResult.Cancel, isDefault: false, isCancel: true, id: "Cancel");
                this.result = MessageBoxResult.Cancel;
                break;
            // Any value not matched above gets the Yes/No pair, with No as both the cancel button
            // and the close result.
            default: // YesNo
                AddButton(buttonRow, Loc.L("是"), MessageBoxResult.Yes, isDefault: true, isCancel: false, id: "Yes");
                AddButton(buttonRow, Loc.L("否"), MessageBoxResult.No, isDefault: false, isCancel: true, id: "No");
                this.result = MessageBoxResult.No;
                break;
        }

        // Ctrl+C copies title CRLF CRLF body.
        this.PreviewKeyDown += (_, e) =>
        {
            // Modifiers must equal Control exactly, so Ctrl+Shift+C does not copy.
            if (e.Key == System.Windows.Input.Key.C && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
            {
                // A clipboard failure is logged instead of thrown, and the key is still marked
                // handled.
                try { System.Windows.Clipboard.SetText(title + System.Environment.NewLine + System.Environment.NewLine + message); }
                catch (System.Exception ex) { AppLog.Warn("dialog", "copy failed: " + ex.Message); }
                e.Handled = true;
            }
        };

        // Plays the system sound matching the MessageBoxImage and focuses the default button.
        this.Loaded += (_, _) =>
        {
            var sound = image switch
            {
                MessageBoxImage.Warning => System.Media.SystemSounds.Exclamation,
                MessageBoxImage.Error => System.Media.SystemSounds.Hand,
                MessageBoxImage.Question => System.Media.SystemSounds.Question,
                MessageBoxImage.Information => System.Media.SystemSounds.Asterisk,
                _ => (System.Media.SystemSound?)null,
            };
            sound?.Play();
            // Every branch of the button switch makes its first button the default, so this always
            // finds one.
            var def = buttonRow.Children.OfType<Button>().FirstOrDefault(b => b.IsDefault);
            def?.Focus();
        };
    }

    private void AddButton(System.Windows.Controls.Panel row, string label, MessageBoxResult value, bool isDefault, bool isCancel, string id)
    {
        var b = new Button { Content = label, MinWidth = 88, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0), IsDefault = isDefault, IsCancel = isCancel };
        AutomationProperties.SetAutomationId(b, "MessageDialog." + id);
        // The result is set before DialogResult, because setting DialogResult closes the modal
        // window and ends ShowDialog.
        b.Click += (_, _) => { this.result = value; this.DialogResult = true; };
        row.Children.Add(b);
    }

    // When there is no visible owner window to parent to, the dialog centres on screen and
    // shows in the taskbar so it stays reachable.
    public static MessageBoxResult Show(Window? owner, string message, string title, MessageBoxButton buttons, MessageBoxImage image)
    {
        var dlg = new MessageDialog(message, title, buttons, image);
        // The owner is used only when it is loaded and visible; otherwise there is nothing
        // sensible to centre on.
        if (owner is not null && owner.IsLoaded && owner.IsVisible)
        {
            dlg.Owner = owner;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dlg.ShowInTaskbar = true;
        }
        dlg.ShowDialog();
        // ShowDialog's bool is ignored; the field already holds either the clicked button's value
        // or the preset close value.
        return dlg.result;
    }
}
