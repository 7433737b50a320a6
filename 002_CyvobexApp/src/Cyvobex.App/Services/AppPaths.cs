namespace Cyvobex.App.Services;

/// <summary>
/// Where the program keeps its files: under the user's local app data, or under
/// <c>CYVOBEX_TEST_DATA_DIR</c> when that is set (test and debug launches).
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// This is computed once, on first use of AppPaths. Only DataDir itself is created here;
    /// subfolders such as logs are not.
    /// </summary>
    public static string DataDir { get; } = CreateDataDir();

    public static string LogDir => Path.Combine(DataDir, "logs");

    public static string SettingsFile => Path.Combine(DataDir, "settings.json");

    public static string UiStateFile => Path.Combine(DataDir, "ui-state.json");

    public static string BrowsingStateFile => Path.Combine(DataDir, "browsing-state.json");

    public static string DatabaseFile => Path.Combine(DataDir, "cyvobex.sqlite");

    public static string LicenseFile => Path.Combine(DataDir, "license.key");

    /// <summary>Always in the real data folder: a test data folder must not start a new trial.</summary>
    public static string TrialFile => Path.Combine(RealDataDir, "trial.dat");

    public static string DeviceIdFile => Path.Combine(DataDir, "device.id");

    private static string RealDataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cyvobex");

    private static string CreateDataDir()
    {
        var test = Environment.GetEnvironmentVariable("CYVOBEX_TEST_DATA_DIR");
        // An empty variable counts as unset. A relative test path is resolved against the current
        // directory at the moment of first use.
        var dir = string.IsNullOrEmpty(test) ? RealDataDir : Path.GetFullPath(test);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
