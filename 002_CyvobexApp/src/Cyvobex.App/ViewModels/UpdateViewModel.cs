/*
 * Drives the settings page's software-update section: a check asks the update client for the feed
 * and, when it reports a newer version, stores it in Available. Every derived title, tooltip and
 * visibility flag follows from Available. Install downloads the installer into UpdatesDir with
 * live progress, then asks the user to confirm. It then schedules the installer and closes the
 * main window, and cancels the schedule if the window stays open. Status messages are kept as
 * LocText so a language switch can re-render them. The constructor publishes the most recently
 * created instance through the static Instance.
 */
namespace Cyvobex.App.ViewModels;

using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cyvobex.App.Localization;
using Cyvobex.App.Services;
using Cyvobex.Core.Localization;
using Cyvobex.Core.Update;

/// <summary>
/// Checks the update feed, compares versions, downloads the installer with progress,
/// and offers "Install now" — which schedules the installer and closes the app (it
/// reopens after the install). Strings are localized.
/// </summary>
public partial class UpdateViewModel : LocalizedObservable
{
    /// <summary>
    /// Supplied by the owner and queried just before the install confirmation; when it returns true
    /// the install is refused with an error status, but a finished download is kept.
    /// </summary>
    private readonly Func<bool> workInProgress;

    /// <summary>
    /// Reassigned by each constructor call, so it refers to the most recently created view model.
    /// </summary>
    public static UpdateViewModel? Instance { get; private set; }

    /// <summary>
    /// Non-null only while a download runs, so CancelDownload's null-conditional call does nothing
    /// at any other time.
    /// </summary>
    private CancellationTokenSource? downloadCts;
    /// <summary>
    /// While null, Install must download first. InstallButtonText switches its label on this field,
    /// which is why each assignment raises that property by hand.
    /// </summary>
    private string? installerPath; // downloaded installer, kept when the user declines or the close fails

    public UpdateViewModel(Func<bool> workInProgress)
    {
        this.workInProgress = workInProgress;
        Instance = this;
    }

    public bool IsInstalledCopy { get; } = UpdateService.IsInstalledCopy;

    public string CurrentVersionText =>
        Loc.Lf("当前版本：{0}", UpdateService.CurrentVersion is { } v ? "v" + v : "--");

    public string FeedText => Loc.Lf("更新源：{0}", UpdateService.FeedUrl) ?? "";

    public bool ShowFeedText => false;

    public string? ConfigurationProblem => UpdateService.ConfigurationProblem;

    /// <summary>
    /// ConfigurationProblem raises no change notification, so CanCheck is refreshed only when
    /// IsChecking or IsDownloading changes.
    /// </summary>
    public bool CanCheck => ConfigurationProblem == null && !IsChecking && !IsDownloading;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCheck), nameof(ShowInstall))]
    private bool isChecking;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCheck), nameof(ShowInstall))]
    private bool isDownloading;
    [ObservableProperty]
    private double downloadPercent;
    [ObservableProperty]
    private string? statusText;
    [ObservableProperty]
    private bool statusIsError;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasUpdate), nameof(ShowInstall), nameof(ShowNotInstalledHint), nameof(NotesText), nameof(HasNotes), nameof(AvailableTitle), nameof(SettingsTooltip), nameof(InstallButtonText))]
    private UpdateFeed? available;
    private LocText? statusSource; // localized text to re-resolve when the language changes

    public bool HasUpdate => Available != null;
    public bool ShowNotInstalledHint => HasUpdate && !IsInstalledCopy;
    /// <summary>
    /// Hidden while a check or download is running, so a second install cannot start on top of one
    /// already in progress.
    /// </summary>
    public bool ShowInstall => HasUpdate && IsInstalledCopy && !IsDownloading && !IsChecking;

    /// <summary>
    /// A null or empty Published gives only the version title; otherwise it is appended after " ·
    /// ".
    /// </summary>
    public string AvailableTitle => Available is not { } feed
        ? ""
        : Loc.Lf("新版本 v{0}", feed.Version) + (feed.Published is { Length: > 0 } published ? " · " + published : "");

    public string NotesText => Available?.Notes ?? "";
    public bool HasNotes => NotesText.Length > 0;

    public string InstallButtonText => installerPath == null ? Loc.L("下载并安装") : Loc.L("立即安装");

    public string SettingsTooltip => Available is not { } feed
        ? Loc.L("设置（Ctrl+,）")
        : Loc.Lf("设置（Ctrl+,）· 有新版本 v{0}", feed.Version);

    public bool AutoCheck
    {
        // With no settings loaded, automatic checking counts as enabled.
        get => SettingsService.Settings?.AutoCheckUpdates ?? true;
        set
        {
            var settings = SettingsService.Settings;
            // Also skips the log entry and change notification when nothing would change.
            if (settings == null || settings.AutoCheckUpdates == value) return;
            settings.SetAutoCheckUpdates(value);
            AppLog.Write("update", $"autoCheckUpdates -> {value}");
            OnPropertyChanged(nameof(AutoCheck));
        }
    }

    /// <summary>
    /// The check time is stored in UTC and shown in local time, to the minute.
    /// </summary>
    public string LastCheckText => SettingsService.Settings?.LastUpdateCheckUtc is { } checkedAt
        ? Loc.Lf("上次检查：{0}", checkedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"))
        : Loc.L("还没有检查过。");

    [RelayCommand]
    private Task CheckAsync() => RunCheckAsync(false);

    public async Task AutoCheckOnLaunchAsync()
    {
        if (!AutoCheck || ConfigurationProblem != null) return;
        // UpdateSchedule.IsDue compares the stored last-check time with now, so launches within
        // the schedule's interval make no network call.
        if (!UpdateSchedule.IsDue(SettingsService.Settings?.LastUpdateCheckUtc, DateTimeOffset.UtcNow)) return;

        // The conditions are re-tested after the 8-second pause because the user may have turned
        // AutoCheck off or started a check meanwhile.
        await Task.Delay(TimeSpan.FromSeconds(8));
        if (!AutoCheck || IsChecking || IsDownloading) return;
        await RunCheckAsync(true);
    }

    private async Task RunCheckAsync(bool automatic)
    {
        // This guard also covers the automatic path, so a check never overlaps a running check or
        // download.
        if (!CanCheck) return;
        IsChecking = true;
        // A manual check says so; an automatic one keeps whatever is already shown
        // rather than flashing a status the user did not ask for.
        if (!automatic) SetStatus(LocText.L("正在检查更新…"), false);
        UpdateCheckResult result;
        // The finally clears IsChecking even if CheckAsync throws. The exception then propagates
        // before the check time is recorded.
        try { result = await UpdateService.CreateClient().CheckAsync(UpdateService.CurrentVersion!.Value); }
        finally { IsChecking = false; }

        // Recorded after every completed check, whatever its outcome; this is the time IsDue reads
        // on later launches.
        SettingsService.Settings?.SetLastUpdateCheckUtc(DateTimeOffset.UtcNow);
        OnPropertyChanged(nameof(LastCheckText));

        // LogDetail is the raw cause — see UpdateCheckResult; stays in the log, out of the UI.
        AppLog.Write("update", $"{(automatic ? "auto" : "manual")} check {UpdateService.FeedUrl}: {result.Kind}" + (result.Feed is { } onFeed ? $" feed=v{onFeed.Version}" : "") + (result.LogDetail is { } detail ? " (" + detail + ")" : ""));

        if (result.Kind == UpdateCheckKind.Available)
        {
            // A different version supersedes whatever was downloaded for the old one.
            if (Available?.Version != result.Feed!.Version)
                DiscardDownload();
            Available = result.Feed;
            SetStatus(result.Message, false);
            return;
        }

        // An automatic check reports errors only in the log.
        if (automatic) return;

        // Only an up-to-date answer clears a previously found update and its installer; a Problem
        // result keeps both and just shows an error.
        if (result.Kind == UpdateCheckKind.UpToDate)
        {
            DiscardDownload();
            Available = null;
        }

        SetStatus(result.Message, isError: result.Kind == UpdateCheckKind.Problem);
    }

    [RelayCommand]
    private async Task InstallAsync()
    {
        var feed = Available;
        if (feed == null || !IsInstalledCopy) return;

        // A kept installer skips the download, so a second press after declining goes straight to
        // the confirmation.
        if (installerPath == null)
        {
            downloadCts = new CancellationTokenSource();
            IsDownloading = true;
            DownloadPercent = 0;
            SetStatus(LocText.Lf("正在下载 v{0}…", feed.Version), false);
            // Progress<T> raises its callback on the synchronization context captured here, so the
            // bound properties are updated from the UI thread.
            var progress = new Progress<(long received, long total)>(p =>
            {
                // An unknown total (0) shows 0%; 5242880 of 20971520 bytes gives 25.
                DownloadPercent = p.total > 0 ? 100.0 * p.received / p.total : 0;
                // Dividing by 1048576 converts bytes to MiB, so 10485760 bytes shows as 10.0.
                SetStatus(LocText.Lf("正在下载 v{0}：{1:0}%（{2:0.0} / {3:0.0} MB）", feed.Version, DownloadPercent, p.received / 1048576.0, p.total / 1048576.0), false);
            });
            UpdateDownloadResult download;
            try
            {
                download = await UpdateService.CreateClient().DownloadAsync(feed, UpdateService.UpdatesDir, progress, downloadCts.Token);
            }
            catch (OperationCanceledException)
            {
                AppLog.Write("update", "download cancelled by user");
                SetStatus(LocText.L("已取消下载。"), false);
                return;
            }
            finally
            {
                // Runs for success, cancellation and any other exception, so the cancellation
                // source never outlives the download.
                IsDownloading = false;
                downloadCts.Dispose(); downloadCts = null;
            }

            AppLog.Write("update", $"download v{feed.Version} from {feed.Url}: {(download.Succeeded ? "ok " + download.InstallerPath : "failed (" + download.LogDetail + ")")}");
            SetStatus(download.Message, !download.Succeeded);
            if (!download.Succeeded) return;

            installerPath = download.InstallerPath;
            OnPropertyChanged(nameof(InstallButtonText));
        }

        // Checked after the download, so the installer can finish downloading while other work
        // runs and still be kept for later.
        if (workInProgress())
        {
            SetStatus(LocText.L("还有任务在处理，完成或停止后再点「立即安装」。"), isError: true);
            return;
        }

        // A user Cancel is a deliberate answer, not a problem — and the download
        // stays on disk, so changing one's mind does not mean re-downloading later.
        if (!Dialogs.Confirm(
                Loc.Lf("Cyvobex 会先关闭，安装 v{0} 后自动重新打开，大约需要半分钟。\n\n现在安装吗？", feed.Version),
                Loc.L("安装更新")))
        {
            SetStatus(LocText.Lf("v{0} 已下载，随时可以点「立即安装」。", feed.Version), false);
            return;
        }

        // The install is scheduled before closing, because the app may exit as soon as the main
        // window closes.
        UpdateService.ScheduleInstall(installerPath!, feed.Version);
        var target = Application.Current.MainWindow;
        // A Closing handler on the window can cancel Close, leaving the window loaded and visible.
        target?.Close();
        // The window refused to close, so the app stays up: the install must not run.
        if (target != null && target.IsLoaded && target.IsVisible)
        {
            UpdateService.CancelScheduledInstall();
            SetStatus(LocText.L("没有关闭 Cyvobex，更新没有安装。"), true);
        }
    }

    [RelayCommand]
    private void CancelDownload() => downloadCts?.Cancel();

    /// <summary>Reports the outcome of an install scheduled by the previous run.</summary>
    public void ReportPendingResult()
    {
        // Returns without showing anything when no install result is pending.
        if (UpdateService.TakePendingResult() is not { } result) return;
        var (pending, outcome) = result;
        if (outcome == PendingUpdateOutcome.Success)
        {
            SetStatus(LocText.Lf("已更新到 v{0}。", UpdateService.CurrentVersion!), false);
            return;
        }

        // A failed install gets both a persistent error status and a modal warning with the
        // installer's log path.
        var banner = LocText.Lf("更新没有装上，现在仍是 v{0}。\n安装日志：{1}\n可以在「设置 ▸ 软件更新」里重试。", UpdateService.CurrentVersion!, pending.LogPath);
        SetStatus(banner, true);
        Dialogs.Warn(banner.ToString(), Loc.L("软件更新"));
    }

    private void DiscardDownload()
    {
        installerPath = null;
        // Clearing the directory together with the path keeps a stale installer from being offered
        // for a different version.
        UpdateService.CleanUpdatesDir();
        OnPropertyChanged(nameof(InstallButtonText));
    }

    protected override void OnLanguageChanged()
    {
        // Only messages set through SetStatus can be re-rendered; the status is left as is when
        // none has been set.
        if (statusSource != null)
            StatusText = (string)statusSource;
    }

    private void SetStatus(LocText text, bool isError)
    {
        // The source text is stored first so that OnLanguageChanged can re-resolve it in the new
        // language.
        statusSource = text;
        StatusText = (string)text;
        StatusIsError = isError;
    }
}
