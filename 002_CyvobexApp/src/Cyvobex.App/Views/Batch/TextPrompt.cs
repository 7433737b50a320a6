using System.Windows;
using Cyvobex.App.Views.FileOps;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Views.Batch;

/// <summary>Asks for one line of text, on <see cref="FileOpDialog"/>.</summary>
public static class TextPrompt
{
    /// <summary>The text entered (trimmed, never empty), or null when cancelled.</summary>
    public static string? Show(Window? owner, string title, string message, string label, string initial)
    {
        var dialog = new FileOpDialog(title, title, message,
            [
                new FileOpDialog.Button("OK", Loc.L("确定"), IsDefault: true),
                new FileOpDialog.Button("Cancel", Loc.L("取消"), IsCancel: true),
            ],
            FileOpDialog.Glyph.None).WithInput(initial, initial.Length, label);
        dialog.Validate = text => text.Trim().Length == 0 ? Loc.L("请输入名称") : null!;
        return dialog.ShowModal(owner) == "OK" ? dialog.Input.Text.Trim() : null;
    }
}
