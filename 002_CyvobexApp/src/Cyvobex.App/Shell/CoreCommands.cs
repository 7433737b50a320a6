/*
 * Declares the navigation commands as static UiCommand instances that read AppHost.Browser only
 * when invoked. Each command pairs its key chords with an execute action and an enabled test
 * against the browser's current state.
 */
using System.Windows.Input;
using Cyvobex.App.Browser;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Shell;

/// <summary>导航命令。标签带菜单栏(<c>_</c>)助记键;刷新键为窗口级范围,在文本输入框里也生效。</summary>
public static class CoreCommands
{
    /// <summary>
    /// Execute and CanExecute are lambdas, so AppHost.Browser is looked up at each call rather than
    /// when this static field initializes.
    /// </summary>
    public static readonly UiCommand Back = new()
    {
        Id = "nav.back", Label = () => Loc.L("后退(_B)"), Icon = "\uE72B",
        Keys = [new KeyChord(Key.Left, ModifierKeys.Alt)],
        Execute = () => AppHost.Browser.GoBack(),
        CanExecute = () => AppHost.Browser.CanGoBack,
    };

    public static readonly UiCommand Forward = new()
    {
        Id = "nav.forward", Label = () => Loc.L("前进(_F)"), Icon = "\uE72A",
        Keys = [new KeyChord(Key.Right, ModifierKeys.Alt)],
        Execute = () => AppHost.Browser.GoForward(),
        CanExecute = () => AppHost.Browser.CanGoForward,
    };

    /// <summary>
    /// The two chords are independent: Backspace needs no modifier, Alt+Up needs Alt.
    /// </summary>
    public static readonly UiCommand Up = new()
    {
        Id = "nav.up", Label = () => Loc.L("上一级(_U)"), Icon = "\uE74A",
        // Alt+↑ 与 Backspace 双绑:资源管理器本来就认
        Keys = [new KeyChord(Key.Up, ModifierKeys.Alt), new KeyChord(Key.Back, ModifierKeys.None)],
        Execute = () => AppHost.Browser.GoUp(),
        CanExecute = () => AppHost.Browser.CanGoUp,
    };

    /// <summary>
    /// CanExecute only requires a current location, so refresh stays enabled wherever something is
    /// open.
    /// </summary>
    public static readonly UiCommand Refresh = new()
    {
        Id = "nav.refresh", Label = () => Loc.L("刷新(_R)"), Icon = "\uE72C",
        Keys = [new KeyChord(Key.F5, ModifierKeys.None)],
        Scope = KeyScope.Window, AllowInTextInput = true,
        Execute = () => AppHost.Browser.Refresh(),
        CanExecute = () => AppHost.Browser.Location is not null,
    };
}
