using System.Text.RegularExpressions;
using System.Windows.Input;

namespace Cyvobex.App.Shell;

/// <summary>
/// One user command. Menus, context menus, the command bar, the viewer toolbar and the
/// keyboard are all projections of it (<see cref="CommandRegistry"/>).
/// </summary>
public sealed class UiCommand
{
    private ICommand? wpfCommand;

    public string Id { get; init; } = "";

    /// <summary>Menu text, with the menu bar's access key (<c>(_F)</c>).</summary>
    public Func<string> Label { get; init; } = () => "";

    /// <summary>Segoe Fluent Icons glyph for buttons; null shows the label.</summary>
    public string? Icon { get; init; }

    public Func<string>? ToolTip { get; init; }

    public IReadOnlyList<KeyChord> Keys { get; init; } = [];

    /// <summary>Where the keys work; commands that set none are browser commands.</summary>
    public KeyScope Scope { get; init; }

    public Action? Execute { get; init; }

    public Func<bool>? CanExecute { get; init; }

    /// <summary>False leaves the command out of menus and bars (and its keys do nothing).</summary>
    public Func<bool>? IsVisible { get; init; }

    /// <summary>Checkmark state; null for a command that is not a toggle.</summary>
    public Func<bool>? IsChecked { get; init; }

    /// <summary>A submenu, built when it opens; null entries are separators.</summary>
    public Func<IEnumerable<UiCommand?>>? Children { get; init; }

    /// <summary>The keys also work while a text box has the focus.</summary>
    public bool AllowInTextInput { get; init; }

    public bool IsShown => IsVisible?.Invoke() ?? true;

    public bool IsEnabled => IsShown && (CanExecute?.Invoke() ?? true);

    /// <summary>The label without its access key: "后退(_B)" → "后退".</summary>
    public string PlainLabel => Regex.Replace(Label(), @"\s*\(_.\)", "").Replace("_", "");

    public string ToolTipText => ToolTip?.Invoke()
        ?? (Keys.Count > 0 ? $"{PlainLabel} ({Keys[0].DisplayText})" : PlainLabel);

    /// <summary>Runs the command when it is enabled; returns whether it ran.</summary>
    public bool TryExecute()
    {
        if (!IsEnabled) return false;
        Execute?.Invoke();
        return true;
    }

    /// <summary>The command as a WPF <see cref="ICommand"/> for buttons; re-queried with the command manager.</summary>
    public ICommand AsWpfCommand() => wpfCommand ??= new WpfCommand(this);

    private sealed class WpfCommand(UiCommand command) : ICommand
    {
        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter) => command.IsEnabled;

        public void Execute(object? parameter) => command.TryExecute();
    }
}
