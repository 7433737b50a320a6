/*
 * Turns a rename template into a file name body by expanding dollar tokens against a per-photo
 * TemplateContext and an optional regex Match. Three token tables (date, date-taken and photo
 * metadata) are sorted longest first once, and Expand walks the template left to right. At each
 * '$' it tries "$$", then a "${...}" brace (capture group or counter), then "$digit", then taken,
 * photo and date tokens, in that order. Anything unmatched is copied literally. NeedsPhotoMetadata
 * scans the same tables so a caller can tell whether metadata must be loaded before expanding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Cyvobex.Core.Rename;

/// <summary>
/// A per-photo snapshot for template and counter expansion.
/// </summary>
internal sealed record TemplateContext(
    DateTime Date, bool DateIsFallback,
    DateTime Taken, bool TakenIsFallback,
    PhotoMetadata Photo, long CounterIndex);

/// <summary>
/// Renamer file name templates: token expansion and the <c>{start=N,increment=M}</c> counter.
/// </summary>
public static class RenameTemplate
{
    /// <summary>
    /// Month and weekday names use the current culture, so they are localized; all numeric parts
    /// are invariant. "$f" formats with "%f" because a lone "f" would be read as a standard format
    /// string rather than a custom one.
    /// </summary>
    private static readonly (string Token, Func<DateTime, string> Format)[] DateTokens = SortByLength(new (string Token, Func<DateTime, string> Format)[]
    {
        ("$YYYY", d => d.ToString("yyyy", CultureInfo.InvariantCulture)),
        ("$YY", d => d.ToString("yy", CultureInfo.InvariantCulture)),
        ("$Y", d => (d.Year % 10).ToString(CultureInfo.InvariantCulture)),
        ("$MMMM", d => d.ToString("MMMM", CultureInfo.CurrentCulture)),
        ("$MMM", d => d.ToString("MMM", CultureInfo.CurrentCulture)),
        ("$MM", d => d.ToString("MM", CultureInfo.InvariantCulture)),
        ("$M", d => d.Month.ToString(CultureInfo.InvariantCulture)),
        ("$DDDD", d => d.ToString("dddd", CultureInfo.CurrentCulture)),
        ("$DDD", d => d.ToString("ddd", CultureInfo.CurrentCulture)),
        ("$DD", d => d.ToString("dd", CultureInfo.InvariantCulture)),
        ("$D", d => d.Day.ToString(CultureInfo.InvariantCulture)),
        ("$hh", d => d.ToString("HH", CultureInfo.InvariantCulture)),
        ("$h", d => d.Hour.ToString(CultureInfo.InvariantCulture)),
        ("$mm", d => d.ToString("mm", CultureInfo.InvariantCulture)),
        ("$m", d => d.Minute.ToString(CultureInfo.InvariantCulture)),
        ("$ss", d => d.ToString("ss", CultureInfo.InvariantCulture)),
        ("$s", d => d.Second.ToString(CultureInfo.InvariantCulture)),
        ("$fff", d => d.ToString("fff", CultureInfo.InvariantCulture)),
        ("$ff", d => d.ToString("ff", CultureInfo.InvariantCulture)),
        ("$f", d => d.ToString("%f", CultureInfo.InvariantCulture)),
        ("$TT", d => d.Hour < 12 ? "AM" : "PM"),
        ("$tt", d => d.Hour < 12 ? "am" : "pm"),
    });

    /// <summary>
    /// These always read ctx.Taken, whatever the date source. Matching is ordinal, so
    /// "$DATE_TAKEN_mm" (minutes) and "$DATE_TAKEN_MM" (month) stay distinct.
    /// </summary>
    private static readonly (string Token, Func<DateTime, string> Format)[] TakenTokens = SortByLength(new (string Token, Func<DateTime, string> Format)[]
    {
        ("$DATE_TAKEN_YYYY", d => d.ToString("yyyy", CultureInfo.InvariantCulture)),
        ("$DATE_TAKEN_YY", d => d.ToString("yy", CultureInfo.InvariantCulture)),
        ("$DATE_TAKEN_MM", d => d.ToString("MM", CultureInfo.InvariantCulture)),
        ("$DATE_TAKEN_DD", d => d.ToString("dd", CultureInfo.InvariantCulture)),
        ("$DATE_TAKEN_HH", d => d.ToString("HH", CultureInfo.InvariantCulture)),
        ("$DATE_TAKEN_mm", d => d.ToString("mm", CultureInfo.InvariantCulture)),
        ("$DATE_TAKEN_SS", d => d.ToString("ss", CultureInfo.InvariantCulture)),
    });

    /// <summary>
    /// Getters may return null when a field is absent; Expand routes every result through SafeText.
    /// </summary>
    private static readonly (string Token, Func<PhotoMetadata, string?> Get)[] PhotoTokens = SortByLength(new (string Token, Func<PhotoMetadata, string?> Get)[]
    {
        ("$CAMERA_MAKE", p => p.CameraMake),
        ("$CAMERA_MODEL", p => p.CameraModel),
        ("$LENS", p => p.Lens),
        ("$ISO", p => p.Iso?.ToString(CultureInfo.InvariantCulture)),
        ("$WIDTH", p => p.Width?.ToString(CultureInfo.InvariantCulture)),
        ("$HEIGHT", p => p.Height?.ToString(CultureInfo.InvariantCulture)),
    });

    /// <summary>
    /// Tokens sorted longest first, so the longest match wins when expanding.
    /// </summary>
    private static (string Token, T Value)[] SortByLength<T>((string, T)[] tokens)
    {
        // OrderByDescending is stable, so tokens of equal length keep their declared order;
        // "$YYYY" is tried before "$YY" and "$Y".
        return tokens.OrderByDescending(t => t.Item1.Length).ToArray();
    }

    /// <summary>
    /// True if the template can't be evaluated without <see cref="PhotoMetadata"/>.
    /// </summary>
    public static bool NeedsPhotoMetadata(RenameRules rules)
    {
        var template = rules.Replace;
        // Plain date tokens need metadata only when the rename date comes from the taken date.
        if (rules.DateSource == RenameDateSource.Taken &&
            DateTokens.Any(d => template.Contains(d.Token, StringComparison.Ordinal)))
            return true;
        if (TakenTokens.Any(d => template.Contains(d.Token, StringComparison.Ordinal)))
            return true;
        // This is a plain substring test, not the parse Expand does, so an escaped "$$ISO" still
        // reports true.
        return PhotoTokens.Any(p => template.Contains(p.Token, StringComparison.Ordinal));
    }

    /// <summary>
    /// Expands the template into the file name body (no extension). Unknown or invalid
    /// tokens are kept literally. When the date or <c>$DATE_TAKEN_*</c> values are
    /// fallbacks, <paramref name="usedTakenFallback"/> is set.
    /// </summary>
    internal static string Expand(string template, TemplateContext ctx, Match? match, ref bool usedTakenFallback)
    {
        // With no '$' there is nothing to expand, and the template is returned as is.
        if (template.IndexOf('$') < 0)
            return template;
        var sb = new StringBuilder(template.Length + 16);
        var i = 0;
        while (i < template.Length)
        {
            var c = template[i];
            // A trailing lone '$' has no token after it and is copied.
            if (c != '$' || i + 1 >= template.Length)
            {
                sb.Append(c);
                i++;
                continue;
            }

            var next = template[i + 1];
            if (next == '$') // "$$" is a literal dollar sign
            {
                sb.Append('$');
                i += 2;
                continue;
            }
            // If the brace is unclosed or its body is invalid, control falls through; '{' matches
            // nothing below, so "$" and the brace text come out literally.
            if (next == '{' && TryBrace(template, i, ctx, match, sb, out var consumed))
            {
                i += consumed;
                continue;
            }
            // Only one digit is read, so "$12" is group 1 followed by "2"; use "${12}" for
            // multi-digit groups. A group number the regex lacks yields an empty value.
            if (match != null && char.IsAsciiDigit(next)) // capture group
            {
                sb.Append(match.Groups[next - '0'].Value);
                i += 2;
                continue;
            }
            // Taken tokens must be tried before date tokens, or "$DATE_TAKEN_YYYY" would be
            // consumed as "$D" followed by literal text.
            if (TryToken(template, i, TakenTokens, out var taken))
            {
                sb.Append(taken.Value(ctx.Taken));
                usedTakenFallback |= ctx.TakenIsFallback;
                i += taken.Token.Length;
                continue;
            }
            if (TryToken(template, i, PhotoTokens, out var photo))
            {
                // Metadata text can hold separators or other invalid characters, so only these
                // substitutions are sanitized.
                sb.Append(SafeText(photo.Value(ctx.Photo)));
                i += photo.Token.Length;
                continue;
            }
            if (TryToken(template, i, DateTokens, out var date))
            {
                sb.Append(date.Value(ctx.Date));
                usedTakenFallback |= ctx.DateIsFallback;
                i += date.Token.Length;
                continue;
            }

            // An unknown token emits just the '$' and advances one character, leaving the rest to
            // be copied literally.
            sb.Append('$');
            i++;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns the first token in table order that matches at position at; because the tables are
    /// sorted longest first, the longest match wins.
    /// </summary>
    private static bool TryToken<T>(string s, int at, (string Token, T Value)[] tokens, out (string Token, T Value) found)
    {
        foreach (var t in tokens)
            if (string.CompareOrdinal(s, at, t.Token, 0, t.Token.Length) == 0)
            {
                found = t;
                return true;
            }
        found = default!;
        return false;
    }

    private static bool TryBrace(string s, int at, TemplateContext ctx, Match? match, StringBuilder sb, out int length)
    {
        length = 0;
        // The first '}' closes the brace, so braces don't nest. For "${start=5}" at 0, close is 9,
        // body is "start=5" and length is 10.
        var close = s.IndexOf('}', at + 2);
        if (close < 0)
            return false;
        var body = s.Substring(at + 2, close - at - 2).Trim();
        length = close - at + 1;

        // With a match, an all-digit body is a capture group number. Too large a number fails
        // int.TryParse and the brace stays literal. Without a match, the body goes to
        // TryParseCounter, which rejects it for lacking '='.
        if (match != null && body.Length > 0 && body.All(char.IsAsciiDigit))
        {
            if (!int.TryParse(body, NumberStyles.None, CultureInfo.InvariantCulture, out var group))
                return false;
            sb.Append(match.Groups[group].Value);
            return true;
        }
        // An empty body "${}" parses as the default counter: 0, 1, 2, and so on.
        if (!TryParseCounter(body, out var counter))
            return false;
        sb.Append(counter.Format(ctx.CounterIndex));
        return true;
    }

    /// <summary>
    /// Parses the counter body <c>start=N,increment=M,padding=K</c>; all keys are optional,
    /// unknown keys reject the whole counter.
    /// </summary>
    internal static bool TryParseCounter(string body, out Counter counter)
    {
        long start = 0, increment = 1;
        var padding = 0;
        counter = default;
        if (body.Length > 0)
            foreach (var part in body.Split(','))
            {
                var kv = part.Split('=');
                // Each part must be exactly one key=value pair; "start" alone or "a=b=c" rejects
                // the whole counter.
                if (kv.Length != 2)
                    return false;
                var key = kv[0].Trim().ToLowerInvariant();
                // Only a signed integer is accepted, so "-1" works but "1.5" or "0x10" fails. If a
                // key repeats, the last value wins.
                if (!long.TryParse(kv[1].Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value))
                    return false;
                switch (key)
                {
                    case "start": start = value; break;
                    case "increment": increment = value; break;
                    // Padding outside 0..32 fails the guard and falls to default, rejecting the
                    // counter.
                    case "padding" when value is >= 0 and <= 32: padding = (int)value; break;
                    default: return false;
                }
            }
        counter = new Counter(start, increment, padding);
        return true;
    }

    /// <summary>
    /// Replaces path separators and invalid file name characters in value substitutions
    /// with underscores.
    /// </summary>
    private static string SafeText(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return "";
        // The invalid-character set comes from the running platform, so results can differ between
        // operating systems. Spaces at the ends are trimmed after replacement.
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(value.Length);
        foreach (var ch in value)
            sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Holds a parsed counter; ctx.CounterIndex picks which value of the sequence a photo receives.
    /// </summary>
    internal readonly record struct Counter(long Start, long Increment, int Padding)
    {
        public string Format(long index)
        {
            // Example: start 5, increment 2, padding 3, index 4 gives 5 + 8 = 13, formatted as
            // "013". Padding applies to the digits only, so -7 with padding 3 becomes "-007".
            var value = Start + index * Increment;
            var digits = Math.Abs(value).ToString(CultureInfo.InvariantCulture).PadLeft(Padding, '0');
            return value < 0 ? "-" + digits : digits;
        }
    }
}
