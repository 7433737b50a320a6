/*
 * Starts the desktop app by setting up diagnostics, a named running mutex, language and theme,
 * then using a named single-instance channel to decide whether this process is the primary. A
 * secondary launch sends its serialized request to the primary with a ten-second limit, warns if
 * delivery failed, and exits. The primary listens for forwarded requests, parses each one and
 * hands it to the main window on the UI thread, then creates and shows that window. Two converters
 * map null or empty strings, and booleans, to Visibility for bindings.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Cyvobex.App.Services;
using Cyvobex.Core.Integration;
using Cyvobex.Core.Localization;

namespace Cyvobex.App;

public partial class App : Application
{
    public const string RunningMutexName = "Cyvobex.Desktop.Running";

    /// <summary>
    /// Created without taking ownership and never acquired or released here; the static reference
    /// keeps the named handle open for the life of the process.
    /// </summary>
    private static Mutex? runningMutex;
    /// <summary>
    /// Non-null only in the primary instance, and disposed in OnExit.
    /// </summary>
    private SingleInstanceChannel? singleInstance;

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    protected override void OnStartup(StartupEventArgs e)
    {
        DiagnosticsService.Start(e.Args);
        if (Environment.GetEnvironmentVariable("CYVOBEX_TEST_SOFTWARE_RENDER") == "1") RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        DiagnosticsService.AttachDispatcher(this);
        // If creating the mutex fails, the error is logged and startup continues without it.
        try { runningMutex = new Mutex(false, RunningMutexName); }
        catch (Exception ex) { AppLog.Write("app", "running mutex unavailable: " + ex.Message); }

        LanguageService.Initialize();
        ThemeService.WaitForPreviousInstance(e.Args);

        // Single instance: a later launch forwards its request to the
        // window that is already running.
        var request = ExternalRequest.FromArgs(e.Args, Environment.CurrentDirectory);
        var files = request.Paths;
        var channelName = SingleInstanceChannel.TestScopedBaseName(SingleInstanceChannel.DefaultBaseName(), TestInstanceKey());
        AppLog.Write("app", "single instance: " + channelName);
        // Returns null when another process already owns the channel name, which makes this
        // process a forwarder.
        singleInstance = SingleInstanceChannel.TryBecomePrimary(channelName);
        if (singleInstance == null)
        {
            var result = SingleInstanceChannel.TryForward(channelName, request.Serialize(), TimeSpan.FromSeconds(10),
                // Lets the primary's process bring its window to the foreground.
                pid => { if (pid > 0) AllowSetForegroundWindow(pid); });
            AppLog.Write("app", $"second instance: forwarded mode={request.Mode} paths={files.Count} delivered={result.Delivered} serverPid={result.ServerProcessId} error={result.Error ?? "-"}");
            // A primary that owns the channel must answer; silence usually means it
            // set the channel up but stopped pumping (e.g. a dialog is blocking it).
            if (!result.Delivered)
            {
                // No window is open yet, so this keeps the warning dialog from ending the app
                // before Shutdown(1) sets the exit code.
                ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                Dialogs.Warn(Loc.L("Cyvobex 已经在运行，但没有响应。\n可以关掉正在运行的 Cyvobex（必要时在任务管理器里结束它）再试一次。"));
            }
            // The exit code is 0 when the primary accepted the request and 1 otherwise.
            Shutdown(result.Delivered ? 0 : 1);
            return;
        }
        // Listening starts before the main window is created; the handler queues its work onto the
        // dispatcher rather than touching the window directly.
        singleInstance.StartListening(ReceiveFromSecondInstance,
            error => AppLog.Write("external", error));

        DiagnosticsService.BeginSession();
        LicenseService.Initialize();
        base.OnStartup(e);
        ThemeService.Initialize();

        if (files.Count > 0) AppLog.Write("external", $"launch args: mode={request.Mode} paths={files.Count}");
        var main = new MainWindow();
        MainWindow = main;
        main.Show();
        DiagnosticsService.StartWatchdog(Dispatcher);
        // A batch request gives AfterShown an empty list and sends its paths to OpenExternal, so
        // each path is handled only once.
        main.AfterShown(request.IsBatch ? Array.Empty<string>() : files);
        if (request.IsBatch)
            main.OpenExternal(request);
    }

    // Test/debug launches get a single-instance channel of their own, keyed by
    // CYVOBEX_TEST_DATA_DIR; an unset or empty value keeps the real one.
    private static string? TestInstanceKey()
    {
        var key = Environment.GetEnvironmentVariable("CYVOBEX_TEST_DATA_DIR");
        if (string.IsNullOrEmpty(key)) return null;
        // The variable can be relative (`.\.cyvobex-gui-smoke`), so it is made
        // absolute when possible.
        return TryFullPath(key) ?? key;
    }

    /// <summary>
    /// Returns null for any path that GetFullPath rejects, so the caller falls back to the raw
    /// value.
    /// </summary>
    private static string? TryFullPath(string arg)
    {
        try { return System.IO.Path.GetFullPath(arg); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or System.IO.PathTooLongException) { return null; }
    }

    private void ReceiveFromSecondInstance(string message)
    {
        // An unparsable message becomes an Open request with no paths instead of being dropped.
        var request = ExternalRequest.TryParse(message) ?? new ExternalRequest(ExternalMode.Open, Array.Empty<string>());
        AppLog.Write("external", $"received from second instance: mode={request.Mode} paths={request.Paths.Count}");
        // The window is reached through the Dispatcher because the listener's callback may not run
        // on the UI thread; if MainWindow is not a MainWindow, the request is silently ignored.
        Dispatcher.BeginInvoke(() => (MainWindow as MainWindow)?.OpenExternal(request));
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Null in an instance that forwarded its request, hence the null-conditional.
        singleInstance?.Dispose();
        UpdateService.LaunchPendingInstaller();
        DiagnosticsService.Exit(e.ApplicationExitCode);
        base.OnExit(e);
    }
}

/// <summary>Collapses its visual for null or an empty string.</summary>
public sealed class NotNullToVisibilityConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is null || (value is string s && s.Length == 0) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}

/// <summary>Hide a subtree while a bool is true.</summary>
public sealed class InverseBoolToVisibilityConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is bool b && b ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}
