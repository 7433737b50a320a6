/*
 * Holds a single AppSettingsStore for the settings file, created on the first call to Load and
 * logged if it reports an error.
 */
namespace Cyvobex.App.Services;

using Cyvobex.Core.Imaging;
using Cyvobex.Core.Settings;

public static class SettingsService
{
    private static AppSettingsStore? settings;

    /// <summary>
    /// Null until Load has run, so Load must be called first.
    /// </summary>
    public static AppSettingsStore Settings => settings!;

    public static AppSettingsStore Load()
    {
        if (settings is not null) return settings;
        settings = new AppSettingsStore(AppPaths.SettingsFile);
        var warning = settings.LastError;
        if (warning is not null) AppLog.Warn("settings", AppPaths.SettingsFile + ": " + warning);
        return settings;
    }
}
