using System.Globalization;
using System.Threading;
using System.Resources;

namespace Cyvobex.Core.Localization;

/// <summary>
/// Strings are looked up by their source-language literal, which is also what is shown when a
/// translation is missing.
/// </summary>
public static class Loc
{
    /// <summary>The key language: the literal written in source code.</summary>
    public const string SourceCode = "zh-Hans";
    /// <summary>What automatic resolution falls back to for an unmatched system language: English.</summary>
    public const string UnmatchedFallbackCode = "en";

    /// <summary>
    /// ApplyCode and Scope refuse any code outside this list.
    /// </summary>
    public static IReadOnlyList<string> Supported { get; } = [SourceCode, "zh-Hant", UnmatchedFallbackCode];

    private static readonly ResourceManager resources =
        new ResourceManager("Cyvobex.Core.Localization.Strings", typeof(Loc).Assembly);

    // Scoped override, for values that must not follow the UI language (exports).
    private static readonly AsyncLocal<string?> scoped = new();

    // Boot value — from Apply at startup, replaced by ApplyCode afterwards.
    private static volatile string current = SourceCode;

    /// <summary>The effective code: a scoped override, else the boot value.</summary>
    public static string Code => scoped.Value ?? current;

    /// <summary>Culture for the effective code.</summary>
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(Code);

    /// <summary>
    /// Raised only by ApplyCode when the boot value actually changes, never by Scope.
    /// </summary>
    public static event Action? Changed;

    /// <summary>Resolve a preference to a language code. Never mutates anything.</summary>
    public static string Resolve(AppLanguage language, IEnumerable<string> preferredUiLanguages)
        => AppLanguages.Code(language) ?? ResolveSystem(preferredUiLanguages);

    /// <summary>
    /// Pick a supported language from an ordered preference list (Windows preferred
    /// UI languages): the first entry whose language subtag is zh or en wins;
    /// any other language falls back to English.
    /// </summary>
    /// <remarks>
    /// Matching is on the language subtag because Windows language preferences often
    /// name a plain language ("zh" or "en") with no script subtag. Traditional Chinese
    /// requires an explicit script subtag (Hant) or a region of Taiwan/Hong Kong/Macau
    /// (tw/hk/mo). Singapore (sg), an explicit Hans/cn, a plain "zh" and unknown
    /// scripts under zh all resolve to Simplified Chinese.
    /// </remarks>
    public static string ResolveSystem(IEnumerable<string> preferredUiLanguages)
    {
        foreach (var tag in preferredUiLanguages)
            if (Match(tag) is { } code) return code;
        return UnmatchedFallbackCode; // Japanese/Korean and everything else: English in the app
    }

    private static string? Match(string tag)
    {
        if (string.IsNullOrWhiteSpace(tag)) return null;
        // Underscores are normalised, so "zh_TW" splits into "zh" and "TW" and resolves to
        // zh-Hant.
        var parts = tag.Trim().Replace('_', '-').Split('-', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return null;
        var language = parts[0].ToLowerInvariant();
        if (language == "en") return UnmatchedFallbackCode;
        if (language != "zh") return null;

        // The first recognised subtag wins: "zh-Hans-HK" gives Simplified Chinese, while "zh-HK"
        // gives zh-Hant.
        foreach (var part in parts.Skip(1))
        {
            switch (part.ToLowerInvariant())
            {
                case "hant":
                case "tw":
                case "hk":
                case "mo":
                    return "zh-Hant";
                case "hans":
                case "cn":
                case "sg":
                    return SourceCode;
            }
        }
        return SourceCode;
    }

    /// <summary>Called once at startup; language changes at runtime go through ApplyCode/Scope.</summary>
    public static void Apply(AppLanguage language, IEnumerable<string> preferredUiLanguages)
        => ApplyCode(Resolve(language, preferredUiLanguages));

    /// <summary>
    /// Switch the effective language and notify subscribers when it actually changes.
    /// </summary>
    public static void ApplyCode(string code)
    {
        if (!Supported.Contains(code))
            throw new ArgumentException($"unsupported language: {code}", nameof(code));
        // Setting the current value again raises no Changed event.
        if (current == code) return;
        current = code;
        Changed?.Invoke();
    }

    /// <summary>Override the effective language for the current async flow until disposed (exports).</summary>
    public static IDisposable Scope(string code)
    {
        if (!Supported.Contains(code))
            throw new ArgumentException($"unsupported language: {code}", nameof(code));
        // The outer value is kept so that a nested scope restores it on dispose rather than
        // clearing the override.
        var previous = scoped.Value;
        scoped.Value = code;
        return new Restore(previous);
    }

    public static string L(string key)
    {
        var code = Code;
        // In the source language the key is the text itself; an empty key skips the lookup.
        if (code == SourceCode || string.IsNullOrEmpty(key)) return key;
        try
        {
            return resources.GetString(key, CultureInfo.GetCultureInfo(code)) ?? key;
        }
        catch (MissingManifestResourceException) { return key; }   // resx not published — show the key, never crash
        catch (MissingSatelliteAssemblyException) { return key; }
    }

    /// <summary>
    /// Localized, formatted string. A placeholder of the form {idx|one|many} selects
    /// the first branch when argument idx is exactly 1 (or when only one branch is
    /// given), else the second; two branches at most. A format without such a
    /// placeholder goes through untouched.
    /// </summary>
    public static string Lf(string key, params object[] args)
    {
        var format = L(key);
        try
        {
            // The fallback applies only when a translation was found. A FormatException raised by
            // the source key itself propagates.
            return string.Format(CultureInfo.CurrentCulture, ChoosePlurals(format, args), args);
        }
        // A translation's placeholders no longer line up with its arguments:
        // format the source key instead of crashing.
        catch (FormatException) when (!ReferenceEquals(format, key)) { return string.Format(CultureInfo.CurrentCulture, ChoosePlurals(key, args), args); }
    }

    /// <summary>
    /// Replaces every {idx|one|many} placeholder with its selected branch; escaped
    /// braces and ordinary placeholders are kept as they are.
    /// </summary>
    internal static string ChoosePlurals(string format, object[] args)
    {
        // With no '|' there can be no plural placeholder, so the format is returned as it is.
        if (!format.Contains('|')) return format;
        var output = new System.Text.StringBuilder(format.Length);
        var cursor = 0;
        while (cursor < format.Length)
        {
            var c = format[cursor];
            // An escaped "{{" or "}}" is copied as a pair, so string.Format still unescapes it
            // later and it is never read as a placeholder start.
            if (c is '{' or '}' && cursor + 1 < format.Length && format[cursor + 1] == c)
            { output.Append(c).Append(c); cursor += 2; continue; }
            if (c == '{' && TryReadPlural(format, cursor, out var index, out var branches, out var end))
            {
                // For "{0|file|files}", an argument of 1 gives "file" and 3 gives "files". An
                // index past the arguments gives the second branch. "{0|files}" always gives its
                // only branch.
                var selected = (index < args.Length && IsOne(args[index])) || branches.Count == 1
                    ? branches[0]
                    : branches[1];
                // The chosen branch is processed again, so plural placeholders nested inside it
                // are resolved too.
                output.Append(ChoosePlurals(selected, args));
                cursor = end;
            }
            else { output.Append(c); cursor++; }
        }
        return output.ToString();
    }

    private static bool TryReadPlural(string format, int start, out int index, out List<string> branches, out int end)
    {
        // Inside a branch only | and the closing } are markers; inner placeholders
        // {0}/{1} and nested escaped braces must stay opaque, and a nested {1|a|b}
        // is skipped intact before the outer sees its own }.
        index = 0;
        branches = new List<string>();
        end = start;
        var digits = start + 1;
        while (digits < format.Length && char.IsAsciiDigit(format[digits])) digits++;
        // At least one digit, immediately followed by '|', is required. "{0}" and "{x|a|b}" stay
        // ordinary text.
        if (digits == start + 1 || digits >= format.Length || format[digits] != '|') return false;
        index = int.Parse(format.AsSpan(start + 1, digits - start - 1), CultureInfo.InvariantCulture);
        var depth = 0;
        var branchStart = digits + 1;
        for (var i = digits + 1; i < format.Length; i++)
        {
            var c = format[i];
            if (c is '{' or '}' && i + 1 < format.Length && format[i + 1] == c) { i++; continue; }
            if (c == '{') { depth++; continue; }
            if (c == '}' && depth > 0) { depth--; continue; }
            // More than two branches rejects the placeholder; the caller then copies its '{'
            // literally and scans on.
            if (c == '}') { branches.Add(format.Substring(branchStart, i - branchStart)); end = i + 1; return branches.Count <= 2; }
            if (c == '|' && depth == 0) { branches.Add(format.Substring(branchStart, i - branchStart)); branchStart = i + 1; }
        }
        // With no closing brace, the text is not a plural placeholder.
        return false;
    }

    /// <summary>
    /// Only integer types can select the singular; 1.0, a decimal 1 and "1" all select the second
    /// branch.
    /// </summary>
    private static bool IsOne(object arg) => arg switch
    {
        int n => n == 1,
        long n => n == 1L,
        short n => n == 1,
        byte n => n == 1,
        uint n => n == 1u,
        ulong n => n == 1ul,
        ushort n => n == 1,
        sbyte n => n == 1,
        _ => false,
    };

    /// <summary>Runtime join for composed list strings, using the localized list separator.</summary>
    public static string LList(IEnumerable<string> items) => string.Join(L("、"), items);

    /// <summary>Restores the previous scoped override when disposed.</summary>
    private sealed class Restore : IDisposable
    {
        private readonly string? previous;
        public Restore(string? previous) => this.previous = previous;
        public void Dispose() => scoped.Value = previous;
    }
}
