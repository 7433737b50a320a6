/*
 * Adds a settings section that reports which program opens .jpg images and sends the user to the
 * system's default-apps page, and also adds two Help menu commands, one for settings and one for
 * exporting diagnostics. CreateSettingsSection builds the panel and recomputes its status text
 * each time the window that holds it is activated. StatusText first reads the per-user UserChoice
 * ProgId from the registry and compares it with this app's ProgIds. Only when that does not match
 * does it ask shlwapi's AssocQueryString for the friendly name of the current handler.
 * OpenDefaultAppsSettings chooses the page URI by whether the app's name has a value under
 * RegisteredApplications.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;
using Cyvobex.App.ViewModels;
using Cyvobex.App.Views;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Features;

/// <summary>
/// "设为默认看图软件" 设置分区。
///
/// Windows 从 Windows 8 起禁止应用以编程方式把自己注册为某种文件类型的
/// 默认程序 —— 用户必须自己在「设置 -&gt; 默认应用」里选 (见
/// https://learn.microsoft.com/windows/win32/shell/default-programs)。所以这里
/// 给一个按钮直接跳到那个界面;界面能带我们的注册名 (registeredAppUser),
/// 在 Windows 11 的应用列表里就是 "Cyvobex"。
/// </summary>
public sealed class DefaultViewerFeature : IAppFeature
{
    /// <summary>注册进「默认应用」界面的名字 —— 须与安装包写入 Capabilities.ApplicationName 的一致。</summary>
    private const string RegisteredAppName = "Cyvobex";

    // 算作本程序的 .jpg ProgId。
    private static readonly string[] CyvobexProgIds = { "Cyvobex.Image", "Cyvobex.Video", @"Applications\Cyvobex.exe" };

    public void Register()
    {
        // Order 50 places this section among the other settings sections. The title is passed as a
        // delegate, and the panel is built by the host through CreateSettingsSection rather than
        // here.
        AppHost.Extensions.AddSettingsSection(50, () => Loc.L("默认看图软件"), CreateSettingsSection);

        // 帮助菜单里的「设置」：语言、更新、版本和激活码都在设置窗口里（不只从 Pro 提示进）。
        var settings = new UiCommand
        {
            Id = "app.settings", Label = () => Loc.L("设置(_S)…"), Icon = "\uE713",
            ToolTip = () => UpdateViewModel.Instance!.SettingsTooltip, // 启动时查到的新版本在这里提示
            Keys = [new KeyChord(Key.OemComma, ModifierKeys.Control)], Scope = KeyScope.Window,
            Execute = () => SettingsWindow.ShowSingleton(AppHost.MainWindow),
        };
        // The same command object goes into the Help menu and onto the command bar, so both share
        // its Ctrl+comma shortcut and its tooltip.
        AppHost.Commands.AddMenu(MenuIds.Help, 100, 10, settings);
        AppHost.Commands.AddCommandBar(1400, settings);
        AppHost.Commands.AddMenu(MenuIds.Help, 100, 20, new UiCommand
        {
            Id = "app.exportDiagnostics", Label = () => Loc.L("导出诊断信息(_D)…"),
            Execute = () => SettingsWindow.ExportDiagnostics(AppHost.MainWindow),
        });
    }

    private static FrameworkElement CreateSettingsSection()
    {
        var panel = new StackPanel();

        // 第一行:客户端当前状态 +「打开系统设置」按钮
        var row = new DockPanel();
        var openButton = new Button
        {
            Content = Loc.L("打开系统默认应用设置"),
            Padding = new Thickness(12, 4, 12, 4),
        };
        AutomationProperties.SetAutomationId(openButton, "Settings.DefaultViewer.Open");
        DockPanel.SetDock(openButton, Dock.Right);
        // The button is docked right and added before the status text, so the status, as the
        // DockPanel's last child, fills the remaining width.
        row.Children.Add(openButton);

        var status = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 12, 0),
        };
        AutomationProperties.SetAutomationId(status, "Settings.DefaultViewer.Status");
        row.Children.Add(status);
        panel.Children.Add(row);

        panel.Children.Add(Note(Loc.L("Windows 不允许软件自己把自己设成默认程序。点上面的按钮打开系统设置，在里面把 .jpg、.png 等图片的默认程序选成 Cyvobex；也可以在资源管理器里右键图片 ▸ 打开方式 ▸ 选择其他应用，选 Cyvobex 并勾选「始终使用此应用」。")));

        // 不是安装包装的副本时提示:系统设置和"打开方式"里还找不到本程序。
        var devNote = Note(Loc.L("当前运行的不是安装包装的 Cyvobex：装好安装包后，系统设置和「打开方式」里才会有 Cyvobex。"));
        panel.Children.Add(devNote);

        // Each click rechecks registration, so the link goes to the per-app page as soon as the
        // app is registered.
        openButton.Click += (_, _) => OpenDefaultAppsSettings();

        // Re-reads the registry on every call, and shows the install note only when UpdateService
        // says this is not an installed copy.
        void refresh()
        {
            status.Text = StatusText();
            devNote.Visibility = UpdateService.IsInstalledCopy ? Visibility.Collapsed : Visibility.Visible;
        }

        // 从「系统设置」切回来的时候带状态刷新 —— 否则用户改完默认程序,这里看着还停在旧状态。
        Window? owner = null;
        void onActivated(object? s, EventArgs e) => refresh();
        // The Activated handler is attached only once the panel is in a window. The window found
        // here is stored so that Unloaded detaches from that same window and it stops calling
        // refresh for a panel that is gone.
        panel.Loaded += (_, _) =>
        {
            owner = Window.GetWindow(panel);
            if (owner is not null) owner.Activated += onActivated;
        };
        panel.Unloaded += (_, _) =>
        {
            if (owner is not null) owner.Activated -= onActivated;
        };

        // The first refresh runs at build time, so the status is filled in before the first window
        // activation.
        refresh();
        return panel;
    }

    /// <summary>
    /// Three outcomes. If the ProgId is, say, "cyvobex.image", it matches ignoring case and the
    /// text says the app is already the default. Otherwise, if AssocQueryString gives a name, that
    /// name is shown. An empty or null name gives the "not yet default" text.
    /// </summary>
    private static string StatusText()
    {
        var progId = JpegUserChoiceProgId();
        if (progId is not null && CyvobexProgIds.Contains(progId, StringComparer.OrdinalIgnoreCase))
            return Loc.L("已是 .jpg 图片的默认程序");

        var other = JpegDefaultAppName();
        return string.IsNullOrEmpty(other) ? Loc.L("还不是默认看图软件") : Loc.Lf(".jpg 图片当前用「{0}」打开", other);
    }

    // Windows 10/11 的"选择默认应用"界面写的是 UserChoice,所以先看它;
    // 不是我们时再用 AssocQueryString 取当前默认程序的名称。
    private static string? JpegUserChoiceProgId()
    {
        // Any registry error is logged and yields null, so StatusText falls back to
        // AssocQueryString.
        try
        {
            // UserChoiceLatest 优先于 UserChoice。
            foreach (var sub in new[] { @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.jpg\UserChoiceLatest",
                                          @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.jpg\UserChoice" })
            {
                // OpenSubKey returns null for a missing key, and the ?. then lets the loop try the
                // next path. An empty ProgId string is also skipped.
                using var key = Registry.CurrentUser.OpenSubKey(sub);
                if (key?.GetValue("ProgId") is string v && v.Length > 0) return v;
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("default-viewer", "read UserChoice failed: " + ex.Message);
        }

        return null;
    }

    private static string? JpegDefaultAppName()
    {
        try
        {
            // The first call passes no buffer and only fills len with the required character
            // count. A zero count means there is no handler name, so the method returns null.
            uint len = 0;
            AssocQueryString(AssocF.NoTruncate, AssocStr.FriendlyAppName, ".jpg", null, null, ref len);
            if (len == 0) return null;

            var buffer = new StringBuilder((int)len);
            // An hr of 0 is S_OK. Any other HRESULT returns null, which StatusText treats as "not
            // yet default".
            var hr = AssocQueryString(AssocF.NoTruncate, AssocStr.FriendlyAppName, ".jpg", null, buffer, ref len);
            return hr == 0 ? buffer.ToString() : null;
        }
        catch (Exception ex)
        {
            AppLog.Write("default-viewer", "AssocQueryString failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// If the app is not registered, the URI leaves out registeredAppUser and opens the generic
    /// default-apps page. The app name is escaped before it goes into the query string.
    /// </summary>
    private static void OpenDefaultAppsSettings()
    {
        // 带 registeredAppUser 参数打开的是「按应用」默认程序页面 —— 能直接选 Cyvobex 并管理它所有的
        // 文件关联。只有注册过(装好安装包)才带注册名;否则退回通用的默认应用页。
        var uri = IsRegistered()
            ? $"ms-settings:defaultapps?registeredAppUser={Uri.EscapeDataString(RegisteredAppName)}"
            : "ms-settings:defaultapps";

        AppLog.Write("default-viewer", $"open {uri}");
        try
        {
            // UseShellExecute must be true so that the ms-settings: URI is handed to the shell. In
            // .NET (Core) it defaults to false, and the URI would then be treated as an executable
            // path.
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Write("default-viewer", "open settings failed: " + ex.Message);
            // Besides the log entry, the user gets the manual path through Settings so they can
            // reach the page anyway.
            Dialogs.Warn(Loc.L("没能打开系统设置。可以手动打开：设置 ▸ 应用 ▸ 默认应用。"));
        }
    }

    /// <summary>本机「已注册应用」里有没有我们（装好了的）。</summary>
    private static bool IsRegistered()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications");
            // Only a non-empty string value counts as registered. A missing key, a missing value
            // or a non-string value all give false.
            return key?.GetValue(RegisteredAppName) is string v && v.Length > 0;
        }
        catch (Exception ex)
        {
            AppLog.Write("default-viewer", "read RegisteredApplications failed: " + ex.Message);
            return false;
        }
    }

    private static TextBlock Note(string text)
    {
        var l = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        // A resource reference, not a fixed brush, so the gray text follows changes to the system
        // colors.
        l.SetResourceReference(TextBlock.ForegroundProperty, SystemColors.GrayTextBrushKey);
        return l;
    }

    // ---- 确认默认程序真的绑上了没 ------------------------------------------------------------
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int AssocQueryString(int flags, int str, string pszAssoc, string? pszExtra, StringBuilder? pszOut, ref uint pcchOut);

    /// <summary>
    /// Named constants for the raw int arguments of the AssocQueryString P/Invoke.
    /// </summary>
    private static class AssocF
    {
        public const int NoTruncate = 0x20;
    }

    private static class AssocStr
    {
        public const int FriendlyAppName = 4;
    }
}
