/*
 * Picks the theme variant once at startup from settings and keeps the application's merged
 * resource dictionaries and native title bars in step with the light or dark choice. Initialize
 * fixes ActiveKind, hooks SizeChanged for every window so each gets its title bar set once,
 * subscribes to system preference changes and runs ApplyAppearance. ApplyAppearance rewrites
 * dictionary slots 0, 2 and 3 and notifies listeners only when darkness actually changes. A
 * different variant needs a restart: Relaunch checks RelaunchBlocker, saves viewer and selection
 * state and starts a new process on application exit, and WaitForPreviousInstance in that process
 * waits for the old pid.
 */
using Cyvobex.App.Browser;
using Cyvobex.App.Shell;
using Cyvobex.App.Views;
using System.Collections;
using System.Collections.ObjectModel;
using Cyvobex.Core.Localization;
using Cyvobex.Core.Settings;
using System.Diagnostics;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Interop;

namespace Cyvobex.App.Services;

/// <summary>
/// 启动时把选中的主题(颜色/字体/圆角令牌 + 紧凑控件部件)合并进应用。
/// 主题与控件部件成对换,所以按键引用的结构不变。
/// 另管标题栏暗色(DWM)与原生控件的明暗跟随。
/// </summary>
public static class ThemeService
{
    /// <summary>
    /// SelectedKind falls back to this when the saved key is missing or unknown; it is in AllKinds,
    /// so the Classic branch there is not reached while that holds.
    /// </summary>
    public const ThemeKind DefaultKind = ThemeKind.Aurora;

    /// <summary>重开时传给新实例的参数前缀,后接旧实例 pid。</summary>
    public const string RelaunchArgPrefix = "--relaunch-after=";
    /// <summary>
    /// UiState keys under which Relaunch stores the open viewer path (empty if none) and the
    /// newline-joined grid selection before closing.
    /// </summary>
    public const string RelaunchViewerKey = "shell.relaunch.viewer";
    public const string RelaunchSelectionKey = "shell.relaunch.selection";

    /// <summary>
    /// initialized makes Initialize a one-time call; applied forces the first ApplyAppearance to
    /// merge dictionaries even though IsDark starts as false.
    /// </summary>
    static bool initialized;
    static bool applied;

    /// <summary>当前生效的主题变体(启动时读一次;改设置靠重开生效)。</summary>
    public static ThemeKind ActiveKind { get; private set; } = ThemeKind.Classic;

    /// <summary>
    /// SelectedKind rejects any parsed kind not listed here, so removing an entry makes saved
    /// values for it fall back to the default.
    /// </summary>
    public static IReadOnlyList<ThemeKind> AllKinds { get; } = [
        ThemeKind.Classic, ThemeKind.Aurora, ThemeKind.Pop, ThemeKind.Clay];

    /// <summary>当前是否暗色(系统模式下跟随 Windows「应用用深色模式」)。</summary>
    public static bool IsDark { get; private set; }

    /// <summary>明暗真正改变时触发(已在拥有窗口创建前注册)。</summary>
    public static event Action? AppearanceChanged;

    /// <summary>主题 → 设置里保存的键。</summary>
    public static string Key(ThemeKind kind) => kind switch
    {
        ThemeKind.Aurora => "aurora",
        ThemeKind.Pop => "pop",
        ThemeKind.Clay => "clay",
        _ => "classic",
    };

    /// <summary>设置键 → 主题;未知键返回 null。</summary>
    public static ThemeKind? Parse(string? key) => key switch
    {
        "classic" => ThemeKind.Classic,
        "aurora" => ThemeKind.Aurora,
        "pop" => ThemeKind.Pop,
        "clay" => ThemeKind.Clay,
        _ => null,
    };

    /// <summary>主题 → 本地化展示名(构造处切换,无 ICU)。</summary>
    public static string DisplayName(ThemeKind kind) => kind switch
    {
        ThemeKind.Aurora => Loc.L("悬浮玻璃"),
        ThemeKind.Pop => Loc.L("大胆品牌"),
        ThemeKind.Clay => Loc.L("立体黏土"),
        _ => Loc.L("经典"),
    };

    /// <summary>设置里选中的主题;未知或不可用时回落到默认主题。</summary>
    public static ThemeKind SelectedKind =>
        Parse(SettingsService.Load().ThemeKey) is { } kind && AllKinds.Contains(kind)
            ? kind
            : AllKinds.Contains(DefaultKind) ? DefaultKind : ThemeKind.Classic;

    /// <summary>启动时一次性注册:再创建的窗口自动套用当前明暗的标题栏。</summary>
    public static void Initialize()
    {
        if (initialized) return;
        initialized = true;
        // Captured once; later settings changes leave ActiveKind alone, and NeedsReopen compares
        // the two.
        ActiveKind = SelectedKind;
        // A class handler on Window covers every window including dialogs, and SizeChanged arrives
        // once the window has a handle, so windows created later still get their title bar.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler((s, _) =>
            {
                var w = (Window)s;
                // Only key presence matters; later resizes skip, and ApplyAppearance reapplies to
                // open windows itself when darkness changes.
                if (titleBarSet.TryGetValue(w, out var _)) return;  // 每窗口一次(弹窗也覆盖)
                titleBarSet.Add(w, new object());               // 弱键:窗口死亡即摘
                ApplyTitleBar(w);
            }));
        // Windows 明暗切换:系统模式下热切换(外部事件)
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        // The first call always merges, because applied is still false.
        ApplyAppearance();
        AppLog.Write("theme", $"active={Key(ActiveKind)} appearance={AppearanceModes.Key(SettingsService.Load().Appearance)} dark={IsDark}");
    }

    /// <summary>按设置与系统状态合并明暗字典;明暗真正变化才重挂资源并刷新拥有窗口。</summary>
    public static void ApplyAppearance()
    {
        // Settings are reloaded on every call, so a mode change takes effect on the next call
        // without restart.
        var mode = SettingsService.Load().Appearance;
        var dark = mode switch
        {
            AppearanceMode.Light => false,
            AppearanceMode.Dark => true,
            _ => SystemUsesDarkApps()
        };
        // Example: already applied and light, Windows sends a preference change but still reports
        // light, so dark == IsDark and nothing is reloaded or raised.
        if (dark == IsDark && applied) return;
        IsDark = dark;
        applied = true;
        var merged = Application.Current.Resources.MergedDictionaries;
        // Slot 0 holds the colours, e.g. Aurora dark gives "Themes/Aurora.Dark.xaml" and Classic
        // light "Themes/Classic.xaml".
        Replace(merged, 0, ColorsUri(ActiveKind, dark));
        // 自绘控件插在主题色之后:经典亮色维持平台回归不挂载;
        // 暗色叠经典明暗收口样式;主题种子由 ThemedControls 内共享 DynamicResource 复用。
        var themedControls = dark || ActiveKind != ThemeKind.Classic;
        // Classic light gets an empty dictionary here, keeping slot 3 at its index; slot 1 is not
        // touched by this method.
        Replace(merged, 2, themedControls ? new Uri("Themes/ThemedControls.xaml", UriKind.Relative) : null);
        // Classic has no shell styles, so slot 3 becomes an empty placeholder.
        Replace(merged, 3, ShellStylesUri(ActiveKind));
        // Needed because the SizeChanged hook fires only once per window and would not repaint
        // windows already open.
        foreach (Window w in Application.Current.Windows) ApplyTitleBar(w);
        AppLog.Write("theme", $"appearance {(dark ? "dark" : "light")}");
        AppearanceChanged?.Invoke();
    }

    /// <summary>
    /// Values are throwaway objects; only whether a window is present as a key is checked.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, object> titleBarSet = new();

    /// <summary>经典默认主题亮色模式:不挂载自绘控件,界面回到平台外观。</summary>
    public static bool UsesThemedControls => IsDark || ActiveKind != ThemeKind.Classic;

    /// <summary>
    /// File stem from Name plus ".Dark" in dark mode, relative to the application.
    /// </summary>
    static Uri ColorsUri(ThemeKind kind, bool dark)
        => new("Themes/" + Name(kind) + (dark ? ".Dark" : "") + ".xaml", UriKind.Relative);

    /// <summary>经典不挂列表样式;主题系构造级结构样式。</summary>
    static Uri? ShellStylesUri(ThemeKind kind)
        => kind == ThemeKind.Classic ? null : new Uri("Themes/" + Name(kind) + ".Shell.xaml", UriKind.Relative);

    /// <summary>
    /// Unknown kinds map to "Classic", matching the defaults of Key and DisplayName.
    /// </summary>
    static string Name(ThemeKind kind) => kind switch
    {
        ThemeKind.Aurora => "Aurora",
        ThemeKind.Pop => "Pop",
        ThemeKind.Clay => "Clay",
        _ => "Classic",
    };

    /// <summary>槽位级替换:空位占位后写入(挂载/卸载均返回/先清无关段再插新段),
    /// 避免先插后移造成交叉顺序错乱;重挂每次拿新实例,DynamicResource 重绑。</summary>
    static void Replace(Collection<ResourceDictionary> merged, int index, Uri? source)
    {
        // A null source becomes an empty dictionary that holds the slot, so later indices stay
        // fixed.
        var next = source is null ? new ResourceDictionary() : new ResourceDictionary { Source = source };
        while (merged.Count <= index) merged.Add(new ResourceDictionary());
        // An identical non-null source already in the slot is left in place to avoid reloading it;
        // empty placeholders are always replaced.
        if (merged[index].Source == source && source is not null) return;
        merged[index] = next;
    }

    /// <summary>热切换时挂载对应主题字典(运行时层)。</summary>
    public static void Apply(Uri colors, Uri? controls = null)
    {
        // Unlike Replace this does not pad, so slot 0 (and slot 1 when controls is given) must
        // already exist or the indexer throws.
        var merged = Application.Current.Resources.MergedDictionaries;
        merged[0] = new ResourceDictionary { Source = colors };
        if (controls is not null) merged[1] = new ResourceDictionary { Source = controls };
        AppLog.Write("theme", $"applied {colors}");
    }

    /// <summary>系统「应用用深色模式」(HKCU …\Themes\Personalize\AppsUseLightTheme)。</summary>
    public static bool SystemUsesDarkApps()
    {
        try
        {
            // OpenSubKey yields null when the key is absent, which the null-conditional turns into
            // light.
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Only an integer 0 means dark; a missing or non-integer value counts as light.
            return key?.GetValue("AppsUseLightTheme") is int v && v == 0;
        }
        catch (Exception e)  // 注册表不可读即亮色
        {
            AppLog.Warn("theme", "read system theme failed: " + e.Message);
            return false;
        }
    }

    /// <summary>系统切换明暗时的刷新(系统模式下才响应)。</summary>
    static void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // Other preference categories are ignored, so unrelated system changes trigger no reload.
        if (e.Category is not (UserPreferenceCategory.General or UserPreferenceCategory.Color
            or UserPreferenceCategory.VisualStyle)) return;
        // SystemEvents may raise this off the UI thread, so work is queued to the dispatcher;
        // during shutdown Application.Current may be null and nothing runs.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // The mode is read again at dispatch time, so a switch to Light or Dark in between
            // stops the system from overriding it.
            if (SettingsService.Load().Appearance == AppearanceMode.System) ApplyAppearance();
        });
    }

    /// <summary>标题栏暗色(DWM 属性 20/19;旧版 Windows 静默降级)。</summary>
    public static void ApplyTitleBar(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // Without a handle there is nothing to set yet.
        if (hwnd == nint.Zero) return;  // 未显示:交给尺寸变化补挂
        var hr = SetDarkAttribute(hwnd, true);
        // hr is null only when the DWM call was unavailable, which SetDarkAttribute already
        // logged; any HRESULT, zero included, is logged.
        if (hr is int code)
            AppLog.Write("theme", $"title bar {window.GetType().Name} dark={IsDark} hr=0x{code:X}");
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>DWM 暗色标题栏属性 ID:文档属性 DWMWA_USE_IMMERSIVE_DARK_MODE 为 20;19 为旧版并尝试的兼容标识
    /// (不确定是否为旧版 SDK 值,下一行即降级尝试)。</summary>
    const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19;

    const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004,
        SWP_NOACTIVATE = 0x0010, SWP_FRAMECHANGED = 0x0020;

    /// <summary>设暗色标题栏(新版 20;旧版 19)。redraw 为否时不触发 SWP_FRAMECHANGED 重绘。</summary>
    private static int? SetDarkAttribute(nint hwnd, bool redraw = true)
    {
        // Sends 0 when light, so the same call also switches a dark title bar back to light.
        var value = IsDark ? 1 : 0;
        try
        {
            var hr = DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, sizeof(int));
            // Retries with the alternative attribute when the first is rejected; the returned code
            // is the retry's.
            if (hr != 0)
                hr = DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, ref value, sizeof(int));
            // SetWindowPos with only FRAMECHANGED effective (no size, move, z-order or activation
            // change) makes the frame repaint so the new colour shows at once.
            if (redraw)
                SetWindowPos(hwnd, nint.Zero, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
            return hr;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            AppLog.Warn("theme", "dark title bar unavailable: " + e.Message);  // 旧版 Windows 静默降级
            return null;
        }
    }

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

    /// <summary>切换主题:有未保存修改或任务在跑则拒绝。</summary>
    public static string? RelaunchBlocker()
    {
        // Checks run in order and the first reason wins; a null result means a relaunch may
        // proceed.
        if (AppHost.IsInitialized && AppHost.Viewer.ActiveMode is not null)
            return Loc.L("正在编辑（裁剪、调整、标注或修剪视频），完成或取消后才能切换主题。");
        if (BackgroundWork.IsBusy)
            return Loc.L("还有任务在处理（保存、批处理、视频导出或文件操作），完成后才能重新打开窗口。");
        // Any visible window other than the main window and the settings window blocks the
        // restart.
        var others = Application.Current.Windows.OfType<Window>().Where(w =>
            w != Application.Current.MainWindow && w is not SettingsWindow && w.IsVisible).ToList();
        if (others.Count > 0)
            return Loc.L("先关闭批处理、水印、对比、压缩等其他窗口，再重新打开。");
        return null;
    }

    /// <summary>是否需要重开(设置的主题变体与当前不同)。</summary>
    public static bool NeedsReopen => SelectedKind != ActiveKind;

    /// <summary>启动新实例后关闭当前;新实例由应用级入口等待本进程退出。</summary>
    public static bool Relaunch()
    {
        var blocker = RelaunchBlocker();
        if (blocker is not null)
        {
            Dialogs.Info(blocker);
            return false;
        }
        // Without a path to the executable there is nothing to start, so the current instance
        // stays.
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return false;
        if (AppHost.IsInitialized)  // 新实例原样恢复(位置/尺寸由窗口自己)
        {
            var ui = AppHost.UiState;
            ui.Set(RelaunchViewerKey, AppHost.Viewer.Current?.Path ?? "");
            ui.Set(RelaunchSelectionKey, string.Join("\n", AppHost.Browser.SelectedPaths));  // 也恢复网格的多选(批处理需要)
        }
        var pid = Environment.ProcessId;  // 新实例带旧实例的 pid
        // The new process is started from Exit, so it launches only once this application actually
        // shuts down.
        ExitEventHandler onExit = (_, _) =>
        {
            try
            {
                Process.Start(new ProcessStartInfo(exe, RelaunchArgPrefix + pid)
                { UseShellExecute = false });
                AppLog.Write("theme", "relaunch started");
            }
            catch (Exception e) { AppLog.Error("theme", "relaunch failed: " + e); }
        };
        Application.Current.Exit += onExit;
        AppLog.Write("theme", $"relaunch requested: {Key(ActiveKind)} -> {Key(SelectedKind)}");
        // Closing handlers can cancel; a still-visible main window means the close was refused, so
        // the Exit hook is removed and nothing restarts.
        Application.Current.MainWindow?.Close();
        if (Application.Current.MainWindow is { IsVisible: true })  // 取消则留在原地
        {
            Application.Current.Exit -= onExit;
            return false;
        }
        return true;
    }

    /// <summary>新实例启动壳:旧实例退出前不负责单实例转发与首屏。</summary>
    public static void WaitForPreviousInstance(IEnumerable<string> args)
    {
        foreach (var arg in args)
        {
            if (!arg.StartsWith(RelaunchArgPrefix, StringComparison.Ordinal)) continue;
            // Example: "--relaunch-after=4242" yields pid 4242; a non-numeric suffix is skipped.
            if (!int.TryParse(arg.AsSpan(RelaunchArgPrefix.Length), out var pid)) continue;
            try
            {
                // GetProcessById throws ArgumentException when no such process exists, treated as
                // already exited.
                using var old = Process.GetProcessById(pid);
                // Waits at most 15 s, then continues starting anyway with only a warning.
                if (!old.WaitForExit(15000))
                    AppLog.Warn("theme", "previous instance still running after 15s");
            }
            catch (ArgumentException) { }  // 已退出
            catch (Exception e) { AppLog.Warn("theme", "wait previous instance failed: " + e.Message); }
        }
    }
}
