/*
 * Exposes display text for the version and licence edition, plus an update view model that checks
 * background-work state when asked.
 */
using Cyvobex.App.Browser;
using Cyvobex.App.Localization;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;
using Cyvobex.App.ViewModels;
using Cyvobex.Core.Localization;
using Cyvobex.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Cyvobex.App;

public sealed class MainViewModel : LocalizedObservable
{
    public string VersionText => "v" + DiagnosticsService.Version;
    /// <summary>
    /// Trial Pro and free labels go through Loc.L, while full Pro shows a fixed, unlocalized name.
    /// </summary>
    public string EditionText => LicenseService.IsPro ? (LicenseService.Manager.IsTrialActive ? Loc.L("Pro 试用") : "Cyvobex Pro") : Loc.L("免费版");

    /// <summary>
    /// The lambda reads BackgroundWork.IsBusy on every call rather than capturing it once.
    /// </summary>
    public UpdateViewModel Update { get; } = new(() => BackgroundWork.IsBusy);
}
