using System.Text;

namespace Cyvobex.Core.Diagnostics;

/// <summary>A process's command line as one line of text for the log, quoted the way Windows parses it.</summary>
public static class CommandLineText
{
    public static string Format(string exe, IEnumerable<string> args) =>
        string.Join(" ", args.Prepend(exe).Select(Quote));

    // CommandLineToArgvW rules: backslashes are literal unless a quote follows them.
    private static string Quote(string arg)
    {
        if (arg.Length > 0 && !arg.Any(c => char.IsWhiteSpace(c) || c == '"')) return arg;
        var text = new StringBuilder("\"");
        var slashes = 0;
        foreach (var c in arg)
        {
            if (c == '\\') { slashes++; continue; }
            text.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
            slashes = 0;
        }
        return text.Append('\\', slashes * 2).Append('"').ToString();
    }
}
