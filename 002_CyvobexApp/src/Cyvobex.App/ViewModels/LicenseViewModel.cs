/*
 * Presents license and trial state for the activation entry, and runs the activate, remove, trial
 * and purchase actions against the shared LicenseManager. Every state property reads the manager
 * directly instead of storing a copy. When the manager's Changed event or the trial tick fires,
 * OnLicenseChanged raises one change notification for all properties on the UI dispatcher. Action
 * results go through SetMessage, which keeps the LocText source so OnLanguageChanged can translate
 * the message again.
 */
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cyvobex.App.Localization;
using Cyvobex.App.Services;
using Cyvobex.Core.Localization;
using Cyvobex.Core.Licensing;
using static Cyvobex.Core.Localization.Loc;

namespace Cyvobex.App.ViewModels;

/// <summary>
/// 设置 -> 关于 中"激活"一项的数据：显示状态 + 输入激活码。
/// 直接包住应用里唯一的 LicenseManager 单例。
/// </summary>
public partial class LicenseViewModel : LocalizedObservable
{
    /// <summary>
    /// The manager is fetched from LicenseService on each access, so every getter sees whatever
    /// instance the service currently returns.
    /// </summary>
    private static LicenseManager Manager => LicenseService.Manager;

    /// <summary>有消息且不是错误时显示成功提示。</summary>
    public bool MessageIsSuccessVisible => Message != null && !MessageIsError;

    public LicenseViewModel()
    {
        Manager.Changed += OnLicenseChanged;
        // The trial tick uses the same handler, so the remaining-time text in TrialTitle refreshes
        // the same way a license change does.
        LicenseService.TrialTick += OnLicenseChanged;
    }

    private void OnLicenseChanged()
    {
        var d = System.Windows.Application.Current?.Dispatcher;
        // The events may fire off the UI thread. In that case the handler reposts itself with
        // BeginInvoke and returns, so the notification is only raised on the dispatcher thread.
        // With no current application, d is null and it notifies directly.
        if (d != null && !d.CheckAccess()) { d.BeginInvoke(OnLicenseChanged); return; }
        // An empty property name tells bindings that every property changed, so all the computed
        // getters are read again.
        OnPropertyChanged(string.Empty);
    }

    // ---- 状态项 ----

    public bool IsPro => Manager.IsPro;
    public bool HasLicense => Manager.License != null;
    // 正式 Pro 或试用中都不再需要输入激活码（停用后仍可输）。
    public bool ShowInput => !Manager.IsLicensedPro;
    public bool CanStartTrial => Manager.CanStartTrial;
    /// <summary>"免费版"分组头右侧的小标签。</summary>
    public string? TrialTitle => Manager.IsLicensedPro ? null : Manager.CanStartTrial
        ? L("免费体验全部功能，持续 3 天")
        : Manager.IsTrialActive
            ? L("Pro 试用中") + " · " + LicenseService.TrialRemainingText
            : (Manager.IsTrialRestricted ? L("试用不可用") : L("3 天试用已结束"));
    /// <summary>
    /// This follows the same case order as TrialTitle: licensed Pro gives null, then a startable
    /// trial, then an active trial with a known end time shown in local short date-time, then
    /// restricted, and otherwise expired.
    /// </summary>
    public string? TrialDetail => Manager.IsLicensedPro
        ? null
        : Manager.CanStartTrial
            ? L("从点击开始连续计时 72 小时，到期自动恢复免费版。")
            : Manager.IsTrialActive && Manager.TrialEndsAt is { } endsAt
            ? Lf("到期时间：{0}", endsAt.ToLocalTime().ToString("g", Cyvobex.App.Browser.Formats.Culture))
            : (Manager.IsTrialRestricted
                ? L("本机有已停用的激活码记录。如需恢复授权，请凭订单号联系我们。")
                : L("浏览、播放与文件管理仍可免费使用，已有文件和相册会保留。"));

    public string StatusText
    {
        get
        {
            var license = Manager.License;
            if (license == null)
                return Manager.IsTrialActive
                    ? L("正在试用 Cyvobex Pro。")
                    : L("当前是免费版。");
            // Revocation is checked only after the null test, so a revoked license still shows its
            // serial.
            if (Manager.IsRevoked)
                return Lf("激活码（序号 {0}）已被停用，当前是免费版。", license.SerialText);
            var serial = license.SerialText;
            return Lf("已激活 Cyvobex Pro（序号 {0}）。", serial);
        }
    }

    public string FeatureText => ProFeatures.Message(ProFeature.Export);

    // ---- 输入激活码 ----

    /// <summary>激活码输入框文本。</summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
    private string codeInput = "";

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(MessageIsSuccessVisible))]
    private string? message;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(MessageIsSuccessVisible))]
    private bool messageIsError;
    // 动作留下的消息靠这份说明在语言切换后重译。
    private LocText? messageSource;

    /// <summary>
    /// Whitespace-only input keeps Activate disabled, and this check runs again on every CodeInput
    /// edit.
    /// </summary>
    private bool CanActivate() => !string.IsNullOrWhiteSpace(CodeInput);

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private void Activate()
    {
        var error = Manager.Activate(CodeInput);
        // A null result means success. An error is wrapped in a deferred LocText so its
        // description is rebuilt in whatever language is active later.
        if (error is { } e)
            SetMessage(LocText.Of(() => ActivationErrors.Describe(e)), isError: true);
        else
        {
            // Clearing the input also disables the command again through CanActivate.
            CodeInput = "";
            SetMessage(LocText.L("激活成功，感谢支持！"), isError: false);
        }
    }

    [RelayCommand]
    private void Remove()
    {
        // 移除激活码会立刻回到免费版，先确认，免得误点。
        if (!Dialogs.Confirm(L("移除这台电脑上的激活码，回到免费版？\n以后可以再次输入同一个激活码。"), L("移除激活码"))) return;
        Manager.Remove();
        SetMessage(LocText.L("已移除激活码。"), isError: false);
    }

    /// <summary>购买激活码——打开购买页。</summary>
    [RelayCommand]
    private static void Buy() => LicenseService.OpenPurchasePage();

    [RelayCommand]
    private void StartTrial()
    {
        // When StartTrial returns false, no message is set and any earlier message stays visible.
        if (Manager.StartTrial())
            SetMessage(LocText.L("已开始 3 天 Pro 试用。"), isError: false);
    }

    protected override void OnLanguageChanged()
    {
        // Only messages set through SetMessage are translated again. The stored LocText goes
        // through its implicit conversion to string.
        if (messageSource != null) Message = messageSource;
    }

    private void SetMessage(LocText text, bool isError)
    {
        // Keeping the source lets a later language change produce this latest message in the new
        // language.
        messageSource = text;
        Message = text;
        MessageIsError = isError;
    }
}
