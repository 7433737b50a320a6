using System.Windows;
using Cyvobex.App.Browser;
using Cyvobex.App.Services;
using Cyvobex.App.Viewer;
using Cyvobex.App.Views.FileOps;
using Cyvobex.Core.Data;
using Cyvobex.Core.FileOps;
using Cyvobex.Core.Imaging;

namespace Cyvobex.App.Shell;

/// <summary>
/// The program's one set of shared parts: stores, browser, viewer, registries, file
/// operations and database. <see cref="Initialize"/> builds them before the main window's
/// parts exist; <see cref="LoadFeatures"/> then lets every feature register itself.
/// </summary>
public static class AppHost
{
    private static bool featuresLoaded;

    public static bool IsInitialized { get; private set; }

    public static Window? MainWindow { get; private set; }

    public static UiStateStore UiState { get; private set; } = null!;

    public static BrowsingStateStore BrowsingState { get; private set; } = null!;

    public static BrowserState Browser { get; private set; } = null!;

    public static ViewerState Viewer { get; private set; } = null!;

    public static CommandRegistry Commands { get; private set; } = null!;

    public static ExtensionRegistry Extensions { get; private set; } = null!;

    public static FileEventHub FileEvents { get; private set; } = null!;

    public static WindowService Windows { get; private set; } = null!;

    public static ThumbnailLoader Thumbnails { get; private set; } = null!;

    /// <summary>The undo history; the same stack the file-operation service undoes through.</summary>
    public static UndoStack Undo { get; private set; } = null!;

    public static FileOperationService FileOps { get; private set; } = null!;

    public static CyvobexDatabase Database { get; private set; } = null!;

    public static IFileReferenceResolver FileReferences { get; private set; } = null!;

    /// <summary>Builds the shared parts. Runs before the main window's <c>InitializeComponent</c>.</summary>
    public static void Initialize(Window mainWindow)
    {
        if (IsInitialized) return;
        MainWindow = mainWindow;
        UiState = UiStateStore.Load(AppPaths.UiStateFile);
        BrowsingState = new BrowsingStateStore(AppPaths.BrowsingStateFile);
        if (BrowsingState.LastError is { } browsingError) AppLog.Warn("browsing-state", AppPaths.BrowsingStateFile + ": " + browsingError);
        Browser = new BrowserState(UiState);
        Viewer = new ViewerState(Browser);
        Commands = new CommandRegistry();
        Extensions = new ExtensionRegistry { DragDrop = new BrowserDragDrop() };
        FileEvents = new FileEventHub();
        Windows = new WindowService();
        Thumbnails = new ThumbnailLoader(new ThumbnailService(new ThumbnailServiceOptions
        {
            CacheDirectory = Path.Combine(AppPaths.DataDir, "thumbnails"),
        }));
        Undo = new UndoStack();
        FileOps = new FileOperationService(new FileOpPrompts(), null, Undo);
        FileOps.SettingsChanged += SaveFileOpSettings;
        ApplyFileOpSettings();
        Database = new CyvobexDatabase(AppPaths.DatabaseFile);
        if (Database.OpenError is { } dbError) AppLog.Warn("database", AppPaths.DatabaseFile + ": " + dbError);
        FileReferences = FileIdReferenceResolver.Instance;
        IsInitialized = true;
        AppLog.Write("shell", "initialized; data dir " + AppPaths.DataDir);
    }

    /// <summary>
    /// Finds every <see cref="IAppFeature"/> in the program, creates it and registers it once,
    /// in <see cref="IAppFeature.Order"/> (ties by type name, so the order never depends on chance).
    /// </summary>
    public static void LoadFeatures()
    {
        if (featuresLoaded) return;
        featuresLoaded = true;
        var features = typeof(AppHost).Assembly.GetTypes()
            .Where(t => typeof(IAppFeature).IsAssignableFrom(t) && t is { IsClass: true, IsAbstract: false })
            .Select(t => (IAppFeature)Activator.CreateInstance(t)!)
            .OrderBy(f => f.Order)
            .ThenBy(f => f.GetType().FullName, StringComparer.Ordinal)
            .ToList();
        foreach (var feature in features)
        {
            feature.Register();
        }
        AppLog.Write("shell", $"features: {string.Join(", ", features.Select(f => f.GetType().Name))}");
    }

    /// <summary>Hands the file-operation settings from the settings file to the service.</summary>
    public static void ApplyFileOpSettings()
    {
        var settings = SettingsService.Load();
        FileOps.Settings = new FileOpSettings(settings.BulkConfirmThreshold, settings.NoRecycleMoveMode);
    }

    /// <summary>The service's own change (the "remember this choice" of the no-recycle-bin prompt) is written back.</summary>
    private static void SaveFileOpSettings(FileOpSettings changed)
    {
        var settings = SettingsService.Load();
        settings.SetBulkConfirmThreshold(changed.ConfirmAboveCount);
        settings.SetNoRecycleMoveMode(changed.NoRecycleMoveMode);
    }

    /// <summary>Closes down the shared parts when the main window closes.</summary>
    public static void Shutdown()
    {
        if (!IsInitialized) return;
        IsInitialized = false;
        Browser.Dispose(); // flushes UiState too
        Thumbnails.Dispose();
        Database.Dispose();
        AppLog.Write("shell", "shut down");
    }
}
