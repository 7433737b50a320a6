using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Cyvobex.App.Views;
using Cyvobex.App.Views.Batch;
using Cyvobex.Core.About;
using Cyvobex.Core.Licensing;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Services;

// The app's wiring for licensing: builds the shared HttpClient, the device hash, the one
// LicenseManager, and the places that gate Pro stuff and show the prompt.
public static class LicenseService
{
    private static LicenseManager? manager;
    private static TrialStore? trialStore;
    private static MapOpenTrial? mapTrial;
    private static DispatcherTimer? trialTimer;

    // Persisted at AppPaths.TrialFile; lazily loaded, a load error is logged.
    public static TrialStore Trials
    {
        get
        {
            if (trialStore is null)
            {
                trialStore = new TrialStore(AppPaths.TrialFile);
                if (trialStore.LastError is { } loadError) AppLog.Warn("license", AppPaths.TrialFile + ": " + loadError);
            }
            return trialStore;
        }
    }

    public static MapOpenTrial MapTrial => mapTrial ??= new MapOpenTrial(Trials);

    public static LicenseManager Manager =>
        manager ?? throw new InvalidOperationException("LicenseService.Initialize not called");

    public static bool IsPro => manager?.IsPro == true;
    public static bool IsInitialized => manager is not null;

    /// <summary>Call once, at startup.</summary>
    public static void Initialize()
    {
        if (manager is not null) return;

        // Computed lazily.
        var deviceHash = new Lazy<string>(() => DeviceHash.Compute(AppPaths.DeviceIdFile));

        var client = new LicenseCheckClient(http.Value, LicenseServerUrl, null);

        manager = new LicenseManager(
            AppPaths.LicenseFile,
            (code, ct) => client.CheckAsync(code, deviceHash.Value, ct),
            log: m => AppLog.Write("license", m),
            trial: new ProTrial(Trials));

        if (manager.LastError is { } saveError) AppLog.Warn("license", AppPaths.LicenseFile + ": " + saveError);
        StartTrialMonitor();
    }

    /// <summary>Raised while a trial runs: every 30s, on app activation and on system resume.</summary>
    public static event Action? TrialTick;

    private static void StartTrialMonitor()
    {
        var app = Application.Current;
        if (app is null || trialTimer is not null) return;

        trialTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        trialTimer.Tick += (_, _) => RefreshTrial();
        trialTimer.Start();

        app.Activated += (_, _) => RefreshTrial();
        Microsoft.Win32.SystemEvents.PowerModeChanged += (_, e) =>
        { if (e.Mode == PowerModes.Resume) app.Dispatcher.BeginInvoke((Action)RefreshTrial); };
    }

    private static void RefreshTrial()
    {
        if (manager is null) return;
        try { manager.RefreshTrial(); }
        catch (Exception ex) { AppLog.Warn("license", "refresh trial failed: " + ex.Message); }
        if (manager.IsTrialActive) TrialTick?.Invoke();
    }

    public static string TrialRemainingText
    {
        get
        {
            // Whole units only, rounded up; hours once a day or less is left.
            var left = manager?.TrialRemaining ?? TimeSpan.Zero;
            return left > TimeSpan.FromHours(24)
                ? Loc.Lf("剩余 {0} 天", (int)Math.Ceiling(left.TotalDays))
                : Loc.Lf("剩余 {0} 小时", Math.Max(1, (int)Math.Ceiling(left.TotalHours)));
        }
    }

    /// <summary>The sidebar entry's text: "免费试用 Pro · 3 天" when a trial can start, then the
    /// running trial, then the activation prompt. Lives here, not in the view, so a language switch
    /// re-reads it.</summary>
    public static string SidebarEntryText => manager switch
    {
        { CanStartTrial: true } => Loc.L("免费试用 Pro · 3 天"),
        { IsTrialActive: true } => Loc.Lf("Pro 试用 · {0}", TrialRemainingText),
        _ => Loc.L("激活 Pro"),
    };

    /// <summary>Runs the license check 30s after startup when one is due.</summary>
    public static async Task ScheduleBackgroundCheckAsync()
    {
        var m = manager;
        if (m is null || !m.IsCheckDue()) return;

        await Task.Delay(CheckDelay).ConfigureAwait(false);
        try { await m.RunCheckAsync(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) { AppLog.Warn("license", "background check crashed: " + ex); }  // never surface
    }

    /// <summary>Gate for a Pro feature: true when Pro; otherwise offers the trial or shows the Pro prompt.</summary>
    public static bool RequirePro(ProFeature feature, Window? owner = null)
    {
        if (IsPro) return true;

        AppLog.Write("license", $"free version blocked Pro feature: {feature}");

        // Not activated yet and the trial is available → offer the trial, without erasing the upgrade path.
        if (manager is { CanStartTrial: true })
        {
            int choice = ChoiceDialog.Show(
                owner ?? DefaultOwner,
                ProFeatures.Title(feature),
                ProFeatures.Title(feature),
                ProFeatures.Message(feature) + "\n\n" +
                Loc.L("免费试用全部 Pro 功能 3 天，从点击开始计时，无需支付信息，不会自动扣费。"),
                [Loc.L("免费试用 3 天"), Loc.L("了解 Pro"), Loc.L("取消")]).Item1;

            if (choice == 0)
            {
                bool started = manager.StartTrial();
                AppLog.Write("license", $"trial started from {feature} prompt: {started}");
                return started;
            }

            if (choice == 1) SettingsWindow.ShowSingleton(owner);
            return false;
        }

        ShowProPrompt(feature, owner);
        return false;
    }

    private static Window? DefaultOwner =>
        Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
        ?? Application.Current?.MainWindow;

    public static void ShowProPrompt(ProFeature feature, Window? owner = null)
    {
        if (Dialogs.Ask(ProFeatures.Message(feature), ProFeatures.Title(feature),
                Loc.L("打开设置里的 Pro 一节"), owner))
            SettingsWindow.ShowSingleton(owner);
    }

    /// <summary>The product page on the website, in English or Chinese.</summary>
    public static Uri PurchaseUrl =>
        new(Loc.Code == "en" ? "https://vendor.example/en/products/cyvobex/" : "https://vendor.example/zh/products/cyvobex/");

    public static void OpenPurchasePage()
    {
        try { Process.Start(new ProcessStartInfo(PurchaseUrl.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) { AppLog.Warn("license", "open purchase page failed: " + ex.Message); }
    }

    private static readonly TimeSpan CheckDelay = TimeSpan.FromSeconds(30);

    // CYVOBEX_LICENSE_URL points a Debug build's check at this machine (stubs/licence_backend.py);
    // a Release build always asks the licence backend.
    private static string LicenseServerUrl =>
#if DEBUG
        Environment.GetEnvironmentVariable("CYVOBEX_LICENSE_URL") is { Length: > 0 } url ? url :
#endif
        LicenseCheckClient.SupabaseUrl;

    private static readonly Lazy<System.Net.Http.HttpClient> http = new(() =>
    {
        var client = CyvobexHttp.Create(null, true);
        client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        return client;
    });
}
