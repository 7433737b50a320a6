namespace Cyvobex.Core.Localization;

/// <summary>
/// Source text that translates at display: composed texts ("模型：" + value,
/// "diag=" + diagnostic) and evidence appended onto an enum status. Each part is
/// rendered only when the text is turned into a string.
/// </summary>
public sealed class LocText
{
    private readonly Func<string> render;
    /// <summary>
    /// Nothing is rendered here; each ToString call runs the delegate again.
    /// </summary>
    private LocText(Func<string> render) => this.render = render;

    /// <summary>Arbitrary rendering for cases the combinators below do not cover.</summary>
    public static LocText Of(Func<string> render) => new(render);

    /// <summary>A single source key, translated each time the text is rendered.</summary>
    public static LocText L(string key) => new(() => Loc.L(key));
    /// <summary>
    /// The arguments are captured now, but formatting and translation happen on every render.
    /// </summary>
    public static LocText Lf(string key, params object[] args) => new(() => Loc.Lf(key, args));

    // Concatenation reads like the strings it replaces; operands resolve at display time.
    public static LocText operator +(LocText? a, LocText? b) => new(() => a?.ToString() + b?.ToString());
    /// <summary>
    /// A null operand renders as an empty string, not as the word "null".
    /// </summary>
    public static LocText operator +(LocText? a, string? b) => new(() => a?.ToString() + b);
    public static LocText operator +(string? a, LocText? b) => new(() => a + b?.ToString());

    /// <summary>Text with no source form worth translating — separators, punctuation, raw identifiers.</summary>
    public static LocText Fixed(string text) => new(() => text);

    /// <summary>Null passes through, so a record that sometimes carries no message keeps one field.</summary>
    public static LocText? FixedOrNull(string? text) => text is null ? null : Fixed(text);

    /// <summary>
    /// Renders with the language in effect at the time of the call, so callers
    /// inside a language scope get that scope's language.
    /// </summary>
    public override string ToString() => render();

    /// <summary>
    /// A null LocText converts to a null string rather than an empty one.
    /// </summary>
    public static implicit operator string?(LocText? text) => text?.ToString();
}
