using System.Windows.Input;

namespace Cyvobex.App.Shell;

/// <summary>Where a command's keys work.</summary>
public enum KeyScope
{
    /// <summary>In the browser (the viewer is closed).</summary>
    Browser,
    /// <summary>While the viewer is open.</summary>
    Viewer,
    /// <summary>Everywhere in the main window.</summary>
    Window,
}

/// <summary>A key with its modifiers.</summary>
public readonly record struct KeyChord(Key Key, ModifierKeys Modifiers = ModifierKeys.None)
{
    /// <summary>The chord of a key event. Alt chords arrive as <see cref="Key.System"/>: the real key is <c>SystemKey</c>.</summary>
    public static KeyChord From(KeyEventArgs e)
        => new(e.Key == Key.System ? e.SystemKey : e.Key, Keyboard.Modifiers);

    /// <summary>"Ctrl+Shift+2", as menus show it.</summary>
    public string DisplayText
    {
        get
        {
            var text = "";
            if (Modifiers.HasFlag(ModifierKeys.Control)) text += "Ctrl+";
            if (Modifiers.HasFlag(ModifierKeys.Shift)) text += "Shift+";
            if (Modifiers.HasFlag(ModifierKeys.Alt)) text += "Alt+";
            if (Modifiers.HasFlag(ModifierKeys.Windows)) text += "Win+";
            return text + Key switch
            {
                >= Key.D0 and <= Key.D9 => (Key - Key.D0).ToString(),
                Key.OemPlus => "+",
                Key.OemMinus => "-",
                Key.Add => "Num +",
                Key.Subtract => "Num -",
                Key.Back => "Backspace",
                Key.Escape => "Esc",
                Key.Enter => "Enter",
                Key.PageUp => "PageUp",
                Key.PageDown => "PageDown",
                Key.Delete => "Del",
                Key.OemComma => ",",
                _ => Key.ToString(),
            };
        }
    }
}
