/*
 * Backs the settings view. It holds its own LicenseViewModel, exposes the update singleton, builds
 * the language choices, and maps the selected choice to and from LanguageService.
 */
using System.Collections.Generic;
using System.Linq;
using Cyvobex.App.Localization;
using Cyvobex.App.Services;
using Cyvobex.Core.Localization;
using static Cyvobex.Core.Localization.Loc;

namespace Cyvobex.App.ViewModels;

/// <summary>
/// 设置视图的数据：激活（<see cref="License"/>）、语言、更新与版本信息。
/// </summary>
public sealed class SettingsViewModel : LocalizedObservable
{
    public LicenseViewModel License { get; } = new();

    // 单例；暴露给 XAML 做绑定源。
    public UpdateViewModel Update => UpdateViewModel.Instance!;

    // ---- 语言 ----

    public IReadOnlyList<Choice<AppLanguage>> Languages { get; } = new List<Choice<AppLanguage>>(
        AppLanguages.All.Select(l => new Choice<AppLanguage>(l,
            () => AppLanguages.DisplayName(l))));

    /// <summary>下拉里当前选中的语言。setter 同时生效，让 ComboBox 的绑定直接可用。</summary>
    public Choice<AppLanguage> SelectedLanguage
    {
        // The selection is read from LanguageService on every access rather than stored. First
        // throws if the current language has no matching choice.
        get => Languages.First(c => c.Value == LanguageService.Selected);
        set
        {
            // Null or unchanged picks return early, so rebinding the same item does not apply the
            // language again.
            if (value == null || value.Value == LanguageService.Selected) return;
            LanguageService.Apply(value.Value);
            // 自己的绑定就地切换。
            OnPropertyChanged(nameof(SelectedLanguage));
        }
    }

    public string VersionText => Lf("版本 {0}", "v" + DiagnosticsService.Version);
}
