using System.Linq;
using System.Windows;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Services;

public static class Dialogs
{
    /// <summary>
    /// Prefer the active window, then the main window. This is null when there is no running
    /// Application.
    /// </summary>
    private static Window? DefaultOwner =>
        Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
        ?? Application.Current?.MainWindow;

    private static MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage image, Window? owner)
    {
        owner ??= DefaultOwner;
        // The themed dialog gets the owner even if it is null or not loaded. The loaded check
        // below applies only to the stock MessageBox.
        if (ThemeService.UsesThemedControls)
            return MessageDialog.Show(owner, message, title, buttons, image);

        // Only a loaded window can own the message box; otherwise use the
        // owner-less overload.
        return owner is { IsLoaded: true }
            ? MessageBox.Show(owner, message, title, buttons, image)
            : MessageBox.Show(message, title, buttons, image);
    }

    /// <summary>
    /// A null title falls back to the product name. The same holds for Warn and Confirm.
    /// </summary>
    public static void Info(string message, string? title = null, Window? owner = null)
        => Show(message, title ?? "Cyvobex", MessageBoxButton.OK, MessageBoxImage.Information, owner);

    public static void Warn(string message, string? title = null, Window? owner = null)
        => Show(message, title ?? "Cyvobex", MessageBoxButton.OK, MessageBoxImage.Warning, owner);

    /// <summary>
    /// Only Yes counts, so closing the box means no.
    /// </summary>
    public static bool Confirm(string message, string? title = null, Window? owner = null)
        => Show(message, title ?? "Cyvobex", MessageBoxButton.YesNo, MessageBoxImage.Question, owner) == MessageBoxResult.Yes;

    /// <summary>OK/Cancel prompt with a stated consequence: the action word is folded into the text,
    /// so the Chinese and English messages need no different button aliases.</summary>
    public static bool Ask(string message, string title, string actionHint, Window? owner = null)
        => Show(message + "\n\n" + Loc.Lf("点「确定」{0}。", actionHint),
                title, MessageBoxButton.OKCancel, MessageBoxImage.Information, owner) == MessageBoxResult.OK;
}
