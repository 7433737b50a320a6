/*
 * Checks how Loc chooses a language and formats text. A system language list resolves to its first
 * supported entry, with English as the fallback. A chosen language overrides that list. Scope
 * applies a language until disposed. Lf resolves plural placeholders of the form {n|one|many}.
 */
using Cyvobex.Core.Localization;

namespace Cyvobex.Tests.Localization;

public sealed class LocTests
{
    [Fact]
    public void TheSystemLanguagesPickTheFirstSupportedOne()
    {
        // ja-JP is unsupported, so zh_TW, written with an underscore, decides.
        Assert.Equal("zh-Hant", Loc.ResolveSystem(["ja-JP", "zh_TW", "en-US"]));
        // The blank entry is skipped, and en-GB wins because it comes before zh-CN.
        Assert.Equal("en", Loc.ResolveSystem(["ko-KR", "", "en-GB", "zh-CN"]));
    }

    [Fact]
    public void ChineseNeedsAScriptOrRegionForTraditional()
    {
        // An explicit Hant script outranks the CN region, and HK selects Traditional. Bare zh, SG
        // and the Latn script all fall to Simplified.
        Assert.Equal(
            ["zh-Hant", "zh-Hant", "zh-Hans", "zh-Hans", "zh-Hans"],
            new[] { "zh-Hant-CN", "zh-HK", "zh", "zh-SG", "zh-Latn" }.Select(tag => Loc.ResolveSystem([tag])));
        Assert.Equal("en", Loc.ResolveSystem(["ja", "ko"]));
        Assert.Equal("en", Loc.ResolveSystem([]));
    }

    [Fact]
    public void AChosenLanguageOverridesTheSystem()
    {
        Assert.Equal("zh-Hant", Loc.Resolve(AppLanguage.ZhHant, ["en-US"]));
        Assert.Equal("en", Loc.Resolve(AppLanguage.System, ["en-US"]));
    }

    [Fact]
    public void AScopeChangesTheLanguageOnlyInsideIt()
    {
        var before = Loc.Code;
        using (Loc.Scope("en")) Assert.Equal("en", Loc.Code);
        Assert.Equal(before, Loc.Code);
        // Unsupported codes throw rather than falling back.
        Assert.Throws<ArgumentException>(() => Loc.Scope("fr"));
        Assert.Throws<ArgumentException>(() => Loc.ApplyCode("fr"));
    }

    [Fact]
    public void PluralPlaceholdersPickOneOrMany()
    {
        using var _ = Loc.Scope(Loc.SourceCode);
        Assert.Equal("1 file", Loc.Lf("{0} {0|file|files}", 1));
        Assert.Equal("3 files", Loc.Lf("{0} {0|file|files}", 3));
        // Only an integral 1 picks the singular; the double 1.0 takes the plural.
        Assert.Equal("1 files", Loc.Lf("{0} {0|file|files}", 1.0));
        Assert.Equal("1 file", Loc.Lf("{0} {0|file|files}", 1L));
    }

    [Fact]
    public void PluralBranchesKeepInnerPlaceholdersAndEscapes()
    {
        using var _ = Loc.Scope(Loc.SourceCode);
        // The doubled braces print as one, and the chosen branch still formats its own {0}.
        Assert.Equal("{x} 2 items in Trip", Loc.Lf("{{x}} {0|one item|{0} items} in {1}", 2, "Trip"));
        // A lone branch serves every count.
        Assert.Equal("only", Loc.Lf("{0|only}", 5));
        // The outer 1 picks the first branch, whose inner {1|a|b} then sees 2 and picks b.
        Assert.Equal("one: b", Loc.Lf("{0|one: {1|a|b}|many}", 1, 2));
        // Escaped braces are literal, so no plural is chosen.
        Assert.Equal("{0|x|y}", Loc.Lf("{{0|x|y}}", 1));
    }
}
