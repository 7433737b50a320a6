/*
 * Checks AppSettingsStore persistence and error handling. Values set through one store are read
 * back by a new store on the same file. A missing file gives defaults without being created.
 * Unknown or mistyped values fall back or are clamped, and the fallback is reported. A file that
 * is not JSON is left untouched. A failed write keeps the in-memory value while reporting the
 * error. Each test works in its own temporary folder.
 */
using Cyvobex.Core.Editing;
using Cyvobex.Core.FileOps;
using Cyvobex.Core.Localization;
using Cyvobex.Core.Settings;

namespace Cyvobex.Tests.Settings;

public sealed class AppSettingsStoreTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("cyvobex-settings-").FullName;
    private string FilePath => Path.Combine(dir, "settings.json");

    public void Dispose() => Directory.Delete(dir, recursive: true);

    [Fact]
    public void SettingsSurviveARestart()
    {
        // Given in UTC because LastUpdateCheckUtc is compared for exact equality.
        var checkedAt = new DateTimeOffset(2026, 3, 1, 8, 30, 0, TimeSpan.Zero);
        var store = new AppSettingsStore(FilePath);
        store.SetLanguage(AppLanguage.ZhHant);
        store.SetAppearance(AppearanceMode.Dark);
        store.SetAutoCheckUpdates(false);
        store.SetLastUpdateCheckUtc(checkedAt);
        store.SetNoRecycleMoveMode(NoRecycleMoveMode.DeleteOriginal);
        store.SetEditSaveBehavior(EditSaveBehavior.Overwrite);
        store.SetRememberedRotationCanvasMode(RotationCanvasMode.CropToFill);
        store.SetThemeKey("aurora");

        // A fresh store reads only the file, so each value checked here was persisted by its
        // setter.
        var read = new AppSettingsStore(FilePath);
        Assert.Null(read.LastError);
        // The nullable casts make the expected tuple's element types match the nullable
        // properties.
        Assert.Equal(
            (AppLanguage.ZhHant, AppearanceMode.Dark, false, checkedAt, (NoRecycleMoveMode?)NoRecycleMoveMode.DeleteOriginal, EditSaveBehavior.Overwrite, (RotationCanvasMode?)RotationCanvasMode.CropToFill, "aurora"),
            (read.Language, read.Appearance, read.AutoCheckUpdates, read.LastUpdateCheckUtc!.Value, read.NoRecycleMoveMode, read.EditSaveBehavior, read.RememberedRotationCanvasMode, read.ThemeKey));
    }

    [Fact]
    public void MissingFileGivesTheDefaults()
    {
        var store = new AppSettingsStore(FilePath);

        Assert.Equal((AppLanguage.System, AppearanceMode.System, true, 50, 3, EditSaveBehavior.Ask, true),
            (store.Language, store.Appearance, store.AutoCheckUpdates, store.BulkConfirmThreshold, store.SlideshowIntervalSeconds, store.EditSaveBehavior, store.ConfirmBeforeReplace));
        Assert.Null(store.NoRecycleMoveMode);
        Assert.Null(store.LastError);
        // Reading the defaults does not create the file.
        Assert.False(File.Exists(FilePath));
    }

    [Fact]
    public void UnknownValuesFallBackAndAreReported_WrongTypesAndRangesAreMended()
    {
        // Covers each fallback: an unknown language, a string where a boolean belongs, a threshold
        // below range, an interval above range and a lower-case appearance name.
        File.WriteAllText(FilePath, """{"language":"fr","autoCheckUpdates":"no","bulkConfirmThreshold":0,"slideshowIntervalSeconds":600,"appearance":"light"}""");

        var store = new AppSettingsStore(FilePath);

        Assert.Equal(AppLanguage.System, store.Language);
        Assert.Contains("unknown language key 'fr'", store.LastError);
        Assert.True(store.AutoCheckUpdates);
        // 0 is raised to 1 and 600 lowered to 60, while "light" matches Light regardless of case.
        Assert.Equal((1, 60, AppearanceMode.Light), (store.BulkConfirmThreshold, store.SlideshowIntervalSeconds, store.Appearance));
    }

    [Fact]
    public void AFileThatIsNotJsonIsReportedAndLeftAlone()
    {
        File.WriteAllText(FilePath, "{ not json");

        var store = new AppSettingsStore(FilePath);

        Assert.StartsWith("read:", store.LastError);
        Assert.Equal(AppLanguage.System, store.Language);
        // The damaged text stays on disk as written.
        Assert.Equal("{ not json", File.ReadAllText(FilePath));
    }

    [Fact]
    public void AFailedWriteKeepsTheValueAndReportsIt()
    {
        // A plain file named blocker sits where the settings file's folder would be, so writing
        // fails.
        File.WriteAllText(Path.Combine(dir, "blocker"), "");
        var store = new AppSettingsStore(Path.Combine(dir, "blocker", "settings.json"));

        store.SetLanguage(AppLanguage.En);

        // The value still applies in memory after the failed write.
        Assert.Equal(AppLanguage.En, store.Language);
        Assert.StartsWith("write:", store.LastError);
    }
}
