using Cyvobex.Core.Localization;
using Cyvobex.Core.Settings;

namespace Cyvobex.Tests.Localization;

/// <summary>
/// Loc's language is global, so this collection runs alone; StringsTests joins it too.
/// </summary>
[CollectionDefinition(nameof(LanguageSwitchTests), DisableParallelization = true)]
public sealed class LanguageSwitchCollection;

/// <summary>LanguageService.Apply's Core side: the choice is stored, Loc resolves it and says so. Changes Loc's global language, so runs alone.</summary>
[Collection(nameof(LanguageSwitchTests))]
public sealed class LanguageSwitchTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("cyvobex-language-").FullName;

    public void Dispose()
    {
        // Restores the source language so later tests do not inherit the switch.
        Loc.ApplyCode(Loc.SourceCode);
        Directory.Delete(dir, recursive: true);
    }

    [Fact]
    public void AChosenLanguageIsStoredAppliedAndAnnounced()
    {
        var file = Path.Combine(dir, "settings.json");
        var changes = 0;
        Action changed = () => changes++;
        // Reset before subscribing so the setup change is not counted.
        Loc.ApplyCode(Loc.SourceCode);
        Loc.Changed += changed;
        try
        {
            // A separate store reads the choice back from the file, not from memory.
            new AppSettingsStore(file).SetLanguage(AppLanguage.En);
            // The stored En wins over the zh-CN system list.
            Loc.Apply(new AppSettingsStore(file).Language, ["zh-CN"]);
            Assert.Equal("en", Loc.Code);
            // Changed fires once per applied language.
            Assert.Equal(1, changes);

            // Back to following the system: the Windows list decides.
            Loc.Apply(AppLanguage.System, ["zh-TW"]);
            Assert.Equal("zh-Hant", Loc.Code);
            Assert.Equal(2, changes);
        }
        finally
        {
            Loc.Changed -= changed;
        }
    }
}
