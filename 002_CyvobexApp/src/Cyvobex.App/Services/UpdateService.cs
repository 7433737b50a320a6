using System.Diagnostics;
using System.Reflection;
using Cyvobex.Core.About;
using Cyvobex.Core.Localization;
using Cyvobex.Core.Update;

namespace Cyvobex.App.Services;

/// <summary>
/// The app's wiring for updates: the feed and the update public key, where downloads go, and the
/// installer that runs when the program exits. The feed address and the key are settings of the build
/// (MSBuild properties <c>CyvobexUpdateFeedUrl</c> / <c>CyvobexUpdatePublicKey</c>, kept as assembly
/// metadata) or of the run (environment variables <c>CYVOBEX_UPDATE_FEED_URL</c> /
/// <c>CYVOBEX_UPDATE_PUBLIC_KEY</c>, which win); none is built in.
/// </summary>
public static class UpdateService
{
    // Only an install this process scheduled runs at its exit.
    private static PendingUpdate? scheduled;

    /// <summary>Installed by the setup program (its uninstaller sits beside the exe), so an installer can replace it.</summary>
    public static bool IsInstalledCopy { get; } = File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe"));

    public static AppVersion? CurrentVersion { get; } = AppVersion.Parse(DiagnosticsService.Version);

    public static string? FeedUrl { get; } = Setting("CYVOBEX_UPDATE_FEED_URL", "UpdateFeedUrl");

    private static readonly byte[]? publicKey = UpdateSignature.DecodeBase64(
        Setting("CYVOBEX_UPDATE_PUBLIC_KEY", "UpdatePublicKey"), UpdateSignature.PublicKeyLength);

    /// <summary>Why this copy cannot check for updates; null when it can.</summary>
    public static string? ConfigurationProblem =>
        !Uri.TryCreate(FeedUrl, UriKind.Absolute, out _) ? Loc.L("没有设置更新源地址（CYVOBEX_UPDATE_FEED_URL）。")
        : publicKey is null ? Loc.L("没有设置更新公钥（CYVOBEX_UPDATE_PUBLIC_KEY）。")
        : CurrentVersion is null ? Loc.Lf("无法识别当前版本号：{0}", DiagnosticsService.Version)
        : null;

    public static string UpdatesDir => Path.Combine(AppPaths.DataDir, "updates");

    private static string PendingFile => Path.Combine(AppPaths.DataDir, "pending-update.json");

    public static UpdateClient CreateClient() => new(http.Value, new Uri(FeedUrl!), publicKey!);

    /// <summary>Runs <paramref name="installerPath"/> when the program exits; written down for the next start's report.</summary>
    public static void ScheduleInstall(string installerPath, AppVersion version)
    {
        scheduled = new PendingUpdate(version, installerPath, Path.Combine(AppPaths.LogDir, $"update-install-{version}.log"));
        try { scheduled.Save(PendingFile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { AppLog.Warn("update", "save pending install failed: " + ex.Message); }
        AppLog.Write("update", $"install v{version} at exit: {installerPath}");
    }

    public static void CancelScheduledInstall()
    {
        scheduled = null;
        File.Delete(PendingFile);
        AppLog.Write("update", "scheduled install cancelled");
    }

    /// <summary>The install the previous run started, with how it went; null when there was none. Reported once.</summary>
    public static (PendingUpdate Pending, PendingUpdateOutcome Outcome)? TakePendingResult()
    {
        if (PendingUpdate.Take(PendingFile) is not { } pending) return null;
        var outcome = pending.OutcomeFor(CurrentVersion);
        AppLog.Write("update", $"install of v{pending.Version} by the previous run: {outcome} (log {pending.LogPath})");
        CleanUpdatesDir();
        return (pending, outcome);
    }

    public static void CleanUpdatesDir()
    {
        try { if (Directory.Exists(UpdatesDir)) Directory.Delete(UpdatesDir, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { AppLog.Warn("update", "clean updates folder failed: " + ex.Message); }
    }

    /// <summary>Called at exit: starts the installer this process scheduled (Inno Setup switches: silent, logged).</summary>
    public static void LaunchPendingInstaller()
    {
        if (scheduled is not { } pending) return;
        try
        {
            Process.Start(new ProcessStartInfo(pending.InstallerPath)
            {
                Arguments = $"/SILENT /SUPPRESSMSGBOXES /NORESTART /LOG=\"{pending.LogPath}\"",
                UseShellExecute = true,
            });
            AppLog.Write("update", "installer started: " + pending.InstallerPath);
        }
        catch (Exception ex)
        {
            // The record stays: the next start reports the install as failed.
            AppLog.Error("update", "start installer failed: " + ex.Message);
        }
    }

    private static string? Setting(string variable, string metadata) =>
        Environment.GetEnvironmentVariable(variable) is { Length: > 0 } value ? value
            : typeof(UpdateService).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == metadata)?.Value;

    private static readonly Lazy<HttpClient> http = new(() => CyvobexHttp.Create(null, true));
}
