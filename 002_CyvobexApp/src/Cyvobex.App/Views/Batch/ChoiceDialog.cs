using System.Globalization;
using System.Windows;
using Cyvobex.App.Views.FileOps;

namespace Cyvobex.App.Views.Batch;

/// <summary>A question with a row of answers and an optional check box, on <see cref="FileOpDialog"/>.</summary>
public static class ChoiceDialog
{
    /// <summary>
    /// Ask, and return the index of the button chosen (the cancel button's when the dialog is closed
    /// otherwise) and whether the check box was ticked. <paramref name="cancelIndex"/> -1 is the last button.
    /// </summary>
    public static (int Button, bool Checked) Show(Window? owner, string title, string heading, string message,
        IReadOnlyList<string> buttons, int defaultIndex = 0, int cancelIndex = -1, string? checkboxText = null)
    {
        if (cancelIndex < 0) cancelIndex = buttons.Count - 1;
        var dialog = new FileOpDialog(title, heading, message,
            buttons.Select((label, i) => new FileOpDialog.Button(i.ToString(CultureInfo.InvariantCulture), label,
                IsDefault: i == defaultIndex, IsCancel: i == cancelIndex)).ToList());
        if (checkboxText is not null) dialog.WithCheckBox(checkboxText);
        var id = dialog.ShowModal(owner);
        return (int.Parse(id, CultureInfo.InvariantCulture), dialog.CheckBox?.IsChecked == true);
    }
}
