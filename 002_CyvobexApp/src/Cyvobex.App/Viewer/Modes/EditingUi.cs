/*
 * Builds the small WPF controls that the viewer's editing panels share, so every panel gets the
 * same sizes, spacing and theme colours. Colours are bound with SetResourceReference to named
 * theme resources, so they follow a theme change after the control exists. Most factories also set
 * an automation id, and the buttons set an automation name. TextButton and IconButton both go
 * through the private ViewerButton, which applies the viewer button style, keeps the button out of
 * keyboard focus and wires the click action. PrimaryButton and SetChecked restyle a button that
 * has already been made.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Cyvobex.App.Viewer.Modes;

/// <summary>Shared look of the editing panels under the viewer (adjust, crop, markup, video trim): captions, sliders, buttons, the frame.</summary>
public static class EditingUi
{
    /// <summary>
    /// The foreground is a resource reference rather than a fixed brush, so the caption recolours
    /// when the viewer text resource changes.
    /// </summary>
    public static TextBlock Caption(string text)
    {
        var caption = new TextBlock { Text = text, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        caption.SetResourceReference(TextBlock.ForegroundProperty, "Cyvobex.ViewerText");
        return caption;
    }

    /// <summary>
    /// IsMoveToPointEnabled makes a click on the track jump the thumb straight to that spot instead
    /// of paging. Focusable false keeps the slider from taking keyboard focus when it is clicked.
    /// </summary>
    public static Slider Slider(double min, double max, double value, string automationId, double width)
    {
        var slider = new Slider { Minimum = min, Maximum = max, Value = value, Width = width, IsMoveToPointEnabled = true, Focusable = false };
        AutomationProperties.SetAutomationId(slider, automationId);
        return slider;
    }

    /// <summary>
    /// The automation name is the same text the button shows, so assistive tools read the visible
    /// label.
    /// </summary>
    public static Button TextButton(string text, string automationId, Action click)
    {
        var button = ViewerButton(automationId, click);
        button.Content = text;
        AutomationProperties.SetName(button, text);
        return button;
    }

    /// <summary>A glyph button; <paramref name="iconFont"/> draws the glyph with the icon font (Segoe Fluent / MDL2).</summary>
    public static Button IconButton(string glyph, string toolTip, string automationId, Action click, bool iconFont = false)
    {
        // The glyph text is centred both ways in the button at 16 points; the icon style is
        // applied only when iconFont is set.
        var text = new TextBlock { Text = glyph, FontSize = 16, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        if (iconFont) text.SetResourceReference(FrameworkElement.StyleProperty, "Cyvobex.IconGlyph");
        var button = ViewerButton(automationId, click);
        button.Content = text;
        button.ToolTip = toolTip;
        // A glyph has no readable label, so the tooltip doubles as the automation name.
        AutomationProperties.SetName(button, toolTip);
        return button;
    }

    /// <summary>A thin vertical line between groups of a row.</summary>
    public static FrameworkElement Divider(double height)
    {
        // The line is 1 pixel wide with 8 on each side, so it takes 17 pixels of the row's width.
        var line = new Border { Width = 1, Height = height, Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        line.SetResourceReference(Border.BackgroundProperty, "Cyvobex.Border");
        return line;
    }

    /// <summary>Marks the confirming button of a panel (accent background).</summary>
    public static Button PrimaryButton(Button button)
    {
        // Only the background follows the theme; the foreground stays white in every theme. This
        // margin and padding replace whatever the button had before.
        button.SetResourceReference(Control.BackgroundProperty, "Cyvobex.Accent");
        button.Foreground = Brushes.White;
        button.Margin = new Thickness(6, 2, 0, 2);
        button.Padding = new Thickness(16, 4, 16, 4);
        return button;
    }

    /// <summary>The panel's rounded box, centred under the content, at most <paramref name="maxWidth"/> wide.</summary>
    public static FrameworkElement Frame(UIElement content, string automationId, double maxWidth, double padding)
    {
        // The padding argument sets only the left and right insets; top and bottom are always 10.
        // Centring keeps the box in the middle once MaxWidth limits it.
        var frame = new Border
        {
            Child = content,
            MaxWidth = maxWidth,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(padding, 10, padding, 10),
            Margin = new Thickness(12, 6, 12, 12),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        frame.SetResourceReference(Border.BackgroundProperty, "Cyvobex.ViewerBackground");
        // TextElement.Foreground is inherited, so text inside the frame that sets no colour of its
        // own takes the viewer text colour.
        frame.SetResourceReference(TextElement.ForegroundProperty, "Cyvobex.ViewerText");
        AutomationProperties.SetAutomationId(frame, automationId);
        return frame;
    }

    /// <summary>Shows a toggle's state (the tool buttons' accent underline).</summary>
    public static void SetChecked(Button button, bool isChecked)
    {
        // The state is kept only in Tag (the string "checked" or null) and in the automation item
        // status; nothing else on the button changes.
        button.Tag = isChecked ? "checked" : null;
        AutomationProperties.SetItemStatus(button, isChecked ? "checked" : "");
    }

    private static Button ViewerButton(string automationId, Action click)
    {
        var button = new Button { Focusable = false };
        button.SetResourceReference(FrameworkElement.StyleProperty, "Cyvobex.ViewerButton");
        // The click handler drops the sender and event args and just runs the given action.
        button.Click += (_, _) => click();
        AutomationProperties.SetAutomationId(button, automationId);
        return button;
    }
}
