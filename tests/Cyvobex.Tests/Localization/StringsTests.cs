/*
 * Checks the en and zh-Hant string resources with sample lookups and formats through Loc. It then
 * scans the Core and App sources for every literal key passed to L or Lf. Each key must exist in
 * both languages with the same placeholder indexes, still format, and keep its access key. Keys
 * come from regex matching of the source text after whole-line comments are dropped.
 */
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Cyvobex.Core.Localization;

namespace Cyvobex.Tests.Localization;

/// <summary>
/// The Strings resources Loc reads for en and zh-Hant. Switches Loc's global language, so it runs
/// in the non-parallel language collection. list_keys.py beside this file lists the same keys and
/// adds missing entries.
/// </summary>
[Collection(nameof(LanguageSwitchTests))]
public sealed partial class StringsTests
{
    [Fact]
    public void EnglishShowsTheMenuLabelAndFormatsTheMessage()
    {
        Loc.ApplyCode("en");
        try
        {
            Assert.Equal("_File", Loc.L("文件(_F)"));
            Assert.Equal("Copied 1 item. Ctrl+Z to undo", Loc.Lf("已复制 {0} 项，Ctrl+Z 撤销", 1));
            Assert.Equal("Moved 3 items, 1 failed. Ctrl+Z to undo", Loc.Lf("已移动 {0} 项，{1} 项失败，Ctrl+Z 撤销", 3, 1));
            Assert.Equal("a, b", Loc.LList(["a", "b"]));
            // The same key under zh-Hant checks the second resource set. The finally block
            // restores the source language for the rest of the collection.
            Loc.ApplyCode("zh-Hant");
            Assert.Equal("檔案(_F)", Loc.L("文件(_F)"));
        }
        finally { Loc.ApplyCode(Loc.SourceCode); }
    }

    [Fact]
    public void EveryKeyTheSourcesUseHasAnEntryThatKeepsItsPlaceholders()
    {
        var keys = SourceKeys();
        // A low count means the root search or the call regex found too little, which would let
        // the checks below pass without testing anything.
        Assert.True(keys.Count > 500, $"only {keys.Count} keys found");
        var resources = new ResourceManager("Cyvobex.Core.Localization.Strings", typeof(Loc).Assembly);
        foreach (var code in new[] { "en", "zh-Hant" })
        {
            // tryParents is false, so only entries in that culture's own set count, not ones
            // inherited from the neutral resources.
            var set = resources.GetResourceSet(CultureInfo.GetCultureInfo(code), true, false)!;
            var missing = keys.Where(k => set.GetString(k) is null).ToList();
            Assert.True(missing.Count == 0, $"{code} lacks {missing.Count} keys (run list_keys.py --missing): {string.Join(" | ", missing.Take(10))}");
            foreach (var key in keys)
            {
                var text = set.GetString(key)!;
                Assert.True(Indexes(key).SetEquals(Indexes(text)), $"{code} placeholders differ: {key} -> {text}");
                // Eight arguments, 1 at even indexes and 2 at odd ones, so each index up to {7}
                // has a value and both counts occur.
                var args = Enumerable.Range(0, 8).Select(i => (object)(i % 2 + 1)).ToArray();
                // A translation must format wherever its key does.
                if (TryFormat(key, args)) Assert.True(TryFormat(text, args), $"{code} does not format: {text}");
                // English must keep exactly one underscore; other languages must keep the key's
                // "(_X)" marker as written.
                if (AccessKey().Match(key) is { Success: true } access)
                    Assert.True(code == "en" ? text.Count(c => c == '_') == 1 : text.Contains(access.Value), $"{code} access key: {key} -> {text}");
            }
        }
    }

    /// <summary>
    /// Collects the digits after each opening brace, ignoring any format specifier or plural branch
    /// that follows.
    /// </summary>
    private static HashSet<string> Indexes(string text) => Placeholder().Matches(text).Select(m => m.Groups[1].Value).ToHashSet();

    private static bool TryFormat(string format, object[] args)
    {
        // ChoosePlurals first reduces plural placeholders so string.Format sees plain ones. A
        // FormatException means the text does not format.
        try { string.Format(CultureInfo.InvariantCulture, Loc.ChoosePlurals(format, args), args); return true; }
        catch (FormatException) { return false; }
    }

    /// <summary>The literal first argument of every Loc/LocText L, Lf call (and the LList separator) in the Core and App sources.</summary>
    private static HashSet<string> SourceKeys([CallerFilePath] string here = "")
    {
        // Walks up from the test output folder and from this file's compile-time path to the first
        // folder holding Cyvobex.sln. First throws if neither walk finds one.
        var root = new[] { AppContext.BaseDirectory, here }
            .Select(start => new DirectoryInfo(start))
            .Select(d => { while (d is not null && !File.Exists(Path.Combine(d.FullName, "Cyvobex.sln"))) d = d.Parent; return d; })
            .First(d => d is not null)!.FullName;
        // Seeded by hand, as the scan below finds only L and Lf arguments.
        var keys = new HashSet<string> { "、" };
        foreach (var project in new[] { "001_CyvobexCore", "002_CyvobexApp" })
            foreach (var file in Directory.EnumerateFiles(Path.Combine(root, project), "*.cs", SearchOption.AllDirectories))
            {
                // Lines starting with // are dropped so commented-out calls add no keys. Rejoining
                // with \n keeps a regular literal from spanning lines, which the regex refuses.
                var code = string.Join('\n', File.ReadLines(file).Where(line => !line.TrimStart().StartsWith("//")));
                // Joins the parts of a "+"-concatenated literal. Verbatim parts lose @" and the
                // closing quote and turn "" into ". Regular parts lose their quotes and are
                // unescaped.
                foreach (Match call in Call().Matches(code))
                    keys.Add(string.Concat(call.Groups["part"].Captures.Select(part => part.Value.StartsWith('@')
                        ? part.Value[2..^1].Replace("\"\"", "\"")
                        : Regex.Unescape(part.Value[1..^1]))));
            }
        return keys;
    }

    /// <summary>
    /// Matches L( or Lf( that follows Loc. or LocText., or has no word character or dot before it.
    /// Then come one or more string literals joined by +, followed by a comma or closing
    /// parenthesis. A non-literal first argument does not match.
    /// </summary>
    [GeneratedRegex("""(?:(?<=\bLoc\.|\bLocText\.)|(?<![\w.]))Lf?\(\s*(?<part>@"(?:[^"]|"")*"|"(?:[^"\\\n]|\\.)*")(?:\s*\+\s*(?<part>@"(?:[^"]|"")*"|"(?:[^"\\\n]|\\.)*"))*\s*[,)]""")]
    private static partial Regex Call();

    [GeneratedRegex(@"\{(\d+)")]
    private static partial Regex Placeholder();

    /// <summary>
    /// An underscore and one word character in parentheses, such as (_F).
    /// </summary>
    [GeneratedRegex(@"\(_\w\)")]
    private static partial Regex AccessKey();
}
