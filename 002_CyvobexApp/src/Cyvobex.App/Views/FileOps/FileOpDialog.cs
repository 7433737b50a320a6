/*
 * Builds a themed modal window in code, with a heading, an optional body and icon, and a footer
 * row of buttons defined by the caller. Callers construct it with the button list, chain
 * WithCheckBox, WithInput or WithList to add sections, then call ShowModal. ShowModal picks an
 * owner, blocks in ShowDialog and returns the Id of the button that ended the dialog. Escape and
 * button clicks end it through Finish, which records the Id and sets DialogResult, and that closes
 * the window. When an input is present, the default button first passes the text to Validate and
 * stays open to show any message it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Cyvobex.App.Shell;

namespace Cyvobex.App.Views.FileOps;

// Cyvobex's own modal, styled from the theme resources, with optional
// check box, text input and list sections.
public sealed class FileOpDialog : Window
{
    /// <summary>
    /// None leaves out the icon column entirely; Question and any other value share the fallback
    /// icon character.
    /// </summary>
    public enum Glyph { Warning, Question, Info, None }
    /// <summary>
    /// IsDefault maps to WPF's IsDefault, so Enter activates the button, and it is the only button
    /// that runs Validate. IsCancel is not passed to WPF; it only records this Id as the cancel
    /// answer.
    /// </summary>
    public sealed record Button(string Id, string Label, bool IsDefault = false, bool IsCancel = false);

    /// <summary>
    /// Holds the sections added by the With methods, in call order, between the body text and the
    /// error line.
    /// </summary>
    private readonly StackPanel extras = new();
    private readonly StackPanel buttonRow = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
    /// <summary>
    /// Stays collapsed until Validate rejects the input, and collapses again on the next edit.
    /// </summary>
    private readonly TextBlock error = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
    /// <summary>
    /// Id of the last button marked IsCancel, or null when none is marked; Escape and ShowModal
    /// fall back to it.
    /// </summary>
    private string cancelId;

    public string Result { get; private set; }          // Id of the button that closed the dialog
    /// <summary>
    /// Null unless WithCheckBox was called; callers read IsChecked from it after the dialog closes.
    /// </summary>
    public CheckBox CheckBox { get; private set; }
    /// <summary>
    /// Null unless WithInput was called; when it is set, it receives focus on open and turns on
    /// validation for the default button.
    /// </summary>
    public TextBox Input { get; private set; }
    public Func<string, string> Validate { get; set; }  // message shown when confirm is blocked; null = ok

    public FileOpDialog(string title, string heading, string body,
        IReadOnlyList<Button> buttons, Glyph glyph = Glyph.Question)
    {
        Title = title;
        // Height follows the content, while the width stays between the minimum and maximum set
        // below.
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        MinWidth = 400; MaxWidth = 600;
        UseLayoutRounding = true;
        AutomationProperties.SetAutomationId(this, "FileOpDialog");
        // Resource references rather than fixed brushes, so a theme change repaints the open
        // dialog.
        SetResourceReference(BackgroundProperty, "Cyvobex.WindowBackground");
        SetResourceReference(ForegroundProperty, "Cyvobex.Text");

        var heading_text = new TextBlock
        {
            Text = heading, TextWrapping = TextWrapping.Wrap,
            FontSize = 15, FontWeight = FontWeights.SemiBold,
        };
        AutomationProperties.SetAutomationId(heading_text, "FileOpDialog.Heading");
        var heading_panel = new StackPanel();
        heading_panel.Children.Add(heading_text);
        if (!string.IsNullOrWhiteSpace(body))
        {
            var body_text = new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            AutomationProperties.SetAutomationId(body_text, "FileOpDialog.Body");
            heading_panel.Children.Add(body_text);
        }
        // The same extras panel is filled later by the With methods, so those sections still
        // appear below the body text.
        heading_panel.Children.Add(extras);
        error.SetResourceReference(TextBlock.ForegroundProperty, "Cyvobex.Warning");
        AutomationProperties.SetAutomationId(error, "FileOpDialog.Error");
        heading_panel.Children.Add(error);

        // LastChildFill lets the heading column take all the width to the right of the docked
        // icon.
        var body_panel = new DockPanel { Margin = new Thickness(20, 18, 24, 18), LastChildFill = true };
        if (glyph != Glyph.None)
        {
            var icon = new TextBlock
            {
                Text = glyph switch { Glyph.Warning => "\uE7BA", Glyph.Info => "\uE946", _ => "\uE9CE" },
                FontSize = 30, Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Top,
            };
            icon.SetResourceReference(TextBlock.FontFamilyProperty, "Cyvobex.IconFont");
            icon.SetResourceReference(TextBlock.ForegroundProperty, glyph == Glyph.Warning ? "Cyvobex.Warning" : "Cyvobex.Accent");
            DockPanel.SetDock(icon, Dock.Left);
            body_panel.Children.Add(icon);
        }
        body_panel.Children.Add(heading_panel);

        // Buttons are added left to right in list order, and the row is right-aligned.
        foreach (var b in buttons) AddButton(b);
        var footer = new Border { Padding = new Thickness(20, 12, 20, 12), BorderThickness = new Thickness(0, 1, 0, 0), Child = buttonRow };
        footer.SetResourceReference(Border.BackgroundProperty, "Cyvobex.HeaderBackground");
        footer.SetResourceReference(Border.BorderBrushProperty, "Cyvobex.Border");

        var root = new DockPanel();
        // The footer is docked and added before the body, so the body fills whatever height
        // remains above it.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(body_panel);
        Content = root;

        // PreviewKeyDown on the window sees Escape even while the text box has focus.
        PreviewKeyDown += (_, e) =>
        {
            // Escape closes the dialog with the cancel answer.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Finish(cancelId);
                e.Handled = true;
            }
        };
        // Focus the input, or else the default button, on open.
        Loaded += (_, _) =>
        {
            // The input takes focus over the default button, so typing can start at once.
            if (Input is not null) { Input.Focus(); return; }
            foreach (var child in buttonRow.Children)
                if (child is System.Windows.Controls.Button { IsDefault: true } b) { b.Focus(); break; }
        };
    }

    private void AddButton(Button b)
    {
        var wpf = new System.Windows.Controls.Button
        {
            Content = b.Label, IsDefault = b.IsDefault, MinWidth = 88, Padding = new Thickness(14, 4, 14, 4),
            Margin = new Thickness(8, 0, 0, 0),
        };
        AutomationProperties.SetAutomationId(wpf, "FileOpDialog." + b.Id);
        // If several buttons are marked IsCancel, the last one added wins.
        if (b.IsCancel) cancelId = b.Id;
        wpf.Click += (_, _) =>
        {
            // Only the default button (typed text is the answer) runs the
            // caller's validation; secondary buttons always close.
            if (b.IsDefault && Input is not null && Validate?.Invoke(Input.Text) is { } msg)
            {
                // For example, if Validate returns a message, that text is shown and the dialog
                // stays open. The next keystroke in the input hides it again.
                error.Text = msg;
                error.Visibility = Visibility.Visible;
                Input.Focus();
                return;
            }
            Finish(b.Id);
        };
        buttonRow.Children.Add(wpf);
    }

    private void Finish(string id)
    {
        Result = id;
        // Setting DialogResult closes a window shown with ShowDialog. With OK and a Cancel marked
        // IsCancel, OK gives true, while Cancel or Escape gives false. A null Id also gives false.
        DialogResult = id is not null && id != cancelId;
    }

    public FileOpDialog WithCheckBox(string label, bool isChecked = false)
    {
        CheckBox = new CheckBox { Content = label, IsChecked = isChecked, Margin = new Thickness(0, 12, 0, 0) };
        AutomationProperties.SetAutomationId(CheckBox, "FileOpDialog.Check");
        extras.Children.Add(CheckBox);
        return this;
    }

    public FileOpDialog WithInput(string text, int selectLength, string label = null)
    {
        // With a label, the label's bottom margin supplies the spacing, so the box itself gets no
        // top margin.
        if (label is not null)
            extras.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 10, 0, 4) });
        Input = new TextBox
        {
            Text = text, MinWidth = 340, Padding = new Thickness(4, 3, 4, 3),
            Margin = new Thickness(0, label is null ? 10 : 0, 0, 0),
        };
        AutomationProperties.SetAutomationId(Input, "FileOpDialog.Input");
        // Screen readers announce the label, or the window title when there is none.
        AutomationProperties.SetName(Input, label ?? Title);
        // Select the leading part of the text once the box is shown.
        Input.Loaded += (_, _) => Input.Select(0, Math.Clamp(selectLength, 0, Input.Text.Length));
        Input.TextChanged += (_, _) => error.Visibility = Visibility.Collapsed;
        extras.Children.Add(Input);
        return this;
    }

    public FileOpDialog WithList(string label, IEnumerable<string> lines)
    {
        if (label is not null)
            extras.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 4) });
        // All lines go into one wrapped text block; the scroll viewer caps it at 180 units tall,
        // so long lists scroll instead of growing the window.
        var list = new TextBlock { Text = string.Join("\n", lines), TextWrapping = TextWrapping.Wrap };
        var box = new Border
        {
            Child = new ScrollViewer { Content = list, MaxHeight = 180, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(8, 6, 8, 6) },
            BorderThickness = new Thickness(1), Margin = new Thickness(0, label is null ? 10 : 0, 0, 0),
        };
        box.SetResourceReference(Border.BorderBrushProperty, "Cyvobex.Border");
        box.SetResourceReference(Border.BackgroundProperty, "Cyvobex.ContentBackground");
        AutomationProperties.SetAutomationId(list, "FileOpDialog.List");
        extras.Children.Add(box);
        return this;
    }

    // Returns the clicked button's Id, or the cancel button's id when the
    // dialog is closed by other means.
    public string ShowModal(Window? owner = null)
    {
        // Owned by the given window, else the active window when there is one; otherwise by the
        // main window, or centred on screen when neither is loaded.
        var active = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w is not FileOpDialog);
        if ((owner ?? active ?? AppHost.MainWindow) is { IsLoaded: true } parent && parent != this) Owner = parent;
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // ShowDialog blocks until Finish sets DialogResult or the window is closed another way.
        ShowDialog();
        // Closing from the title bar leaves Result null, so the cancel Id is returned. That Id is
        // itself null when no button is marked IsCancel.
        return Result ?? cancelId;
    }
}
