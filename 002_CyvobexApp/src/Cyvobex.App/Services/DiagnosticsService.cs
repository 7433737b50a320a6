/*
 * Sets up the process-wide diagnostic log and crash hooks, marks run sessions, runs a
 * UI-responsiveness watchdog, and produces the environment summary used by launch logging, reports
 * and feedback mail. The state shared across calls is the log, the watchdog and a flag saying a
 * session marker was written. Start must succeed for anything to be logged: if the log cannot be
 * created it returns before hooking any crash handler, and Flush then does nothing. Exit undoes
 * the other steps, ending the session marker only if BeginSession ran.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Cyvobex.Core.About;
using Cyvobex.Core.Diagnostics;
using Cyvobex.Core.Licensing;
using Cyvobex.Core.Localization;
using Cyvobex.Core.Settings;

namespace Cyvobex.App.Services;

public static class DiagnosticsService
{
    /// <summary>
    /// Null until Start succeeds; Flush is a no-op while it is null.
    /// </summary>
    private static DiagnosticLog? log;
    private static UiWatchdog? watchdog;
    /// <summary>
    /// Set by BeginSession so Exit only ends a marker that was actually begun.
    /// </summary>
    private static bool sessionStarted;

    /// <summary>
    /// Captured during type initialization, not read from the OS, so uptime is measured from that
    /// moment.
    /// </summary>
    public static readonly DateTime ProcessStartedAt = DateTime.Now;

    public static string Version
    {
        get
        {
            // Prefers the informational version parsed by AppVersionText, then the assembly
            // version, then "?".
            string? informational = Assembly.GetEntryAssembly()
                ?.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            return AppVersionText.FromInformational(informational)
                ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "?";
        }
    }

    public static void Start(string[] args)
    {
        // Any failure creating the log ends Start here: Diag.Log stays unset and no crash handlers
        // are attached.
        try
        {
            log = new DiagnosticLog(AppPaths.LogDir);
            Diag.Log = log;
        }
        catch (Exception)
        {
            return;
        }

        // The process may terminate right after this handler, so it flushes immediately after
        // logging.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Diag.Error("crash", $"unhandled exception (terminating={e.IsTerminating}): {Describe(e.ExceptionObject as Exception)}");
            Flush();
        };
        // Unobserved task exceptions are only logged, without a flush.
        TaskScheduler.UnobservedTaskException += (_, e) => Diag.Error("crash", "unobserved task exception: " + Describe(e.Exception));

        // Only the number of arguments is logged, not their text.
        Diag.Info("app", $"launch args={args.Length}: " + string.Join(" | ", EnvironmentLines()));
    }

    public static void BeginSession()
    {
        // A non-null result describes an earlier run whose marker was never ended by Exit, which
        // is logged as an abnormal exit.
        var previous = SessionMarker.Begin(AppPaths.LogDir, Environment.ProcessId, Version, ProcessStartedAt);
        sessionStarted = true;
        if (previous is not null)
            Diag.Warn("app", $"the previous run did not exit normally: pid={previous.Pid} version={previous.Version} started={previous.StartedAt:yyyy-MM-dd HH:mm:ss}");
    }

    public static void AttachDispatcher(Application app)
    {
        // The handler does not set e.Handled, so WPF's own handling of the exception still
        // proceeds.
        app.DispatcherUnhandledException += (_, e) =>
        {
            Diag.Error("crash", "UI thread unhandled exception: " + Describe(e.Exception));
            Flush();
        };
    }

    public static void StartWatchdog(Dispatcher dispatcher)
    {
        // Repeat calls return here, so the watchdog and the power handler are each set up once.
        if (watchdog is not null) return;
        // The watchdog posts its probes at Send, the highest dispatcher priority, so they are not
        // queued behind ordinary work; the callback reports false when BeginInvoke throws.
        watchdog = new UiWatchdog(action =>
        {
            try
            {
                dispatcher.BeginInvoke(DispatcherPriority.Send, action);
                return true;
            }
            catch (Exception) { return false; }
        }, (level, message) => Diag.Write(level, "watchdog", message));

        // The watchdog is paused on system suspend and resumed on resume.
        SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode == PowerModes.Suspend)
            { watchdog.Suspend(); Diag.Info("app", "system suspending"); }
            else if (e.Mode == PowerModes.Resume)
            { watchdog.Resume(); Diag.Info("app", "system resumed"); }
        };
        watchdog.Start();
    }

    public static void Exit(int exitCode)
    {
        // Uptime in minutes with one decimal; for example, 90 seconds prints "1.5 min".
        Diag.Info("app", $"exit code={exitCode} uptime={(DateTime.Now - ProcessStartedAt).TotalMinutes:0.0} min");
        watchdog?.Dispose();
        if (sessionStarted) SessionMarker.End(AppPaths.LogDir);
        // The flush comes last so the exit line and the watchdog's final messages are included.
        Flush();
    }

    /// <summary>
    /// Waits at most 3 seconds.
    /// </summary>
    public static void Flush() => log?.Flush(TimeSpan.FromSeconds(3));

    private static string Describe(Exception? ex) =>
        ex is null ? "(no exception object)" : $"{ex.GetType().FullName}: {ex.Message}\n{ex}";

    /// <summary>
    /// Fourteen labelled lines in a fixed order. Each value is computed inside Add, so one failing
    /// probe becomes "unavailable: message" while the rest still appear, and a null value prints as
    /// "-".
    /// </summary>
    public static IReadOnlyList<string> EnvironmentLines()
    {
        var lines = new List<string>();
        // Falls back to the expected exe path in the base directory when ProcessPath is null.
        string exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Cyvobex.exe");
        void Add(string name, Func<string> value)
        {
            string text;
            try { text = value() ?? "-"; } catch (Exception ex) { text = "unavailable: " + ex.Message; }
            lines.Add($"{name}: {text}");
        }
        Add("version", () => Version);
        Add("build", () => $"{Assembly.GetEntryAssembly()?.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion} (exe built {File.GetLastWriteTime(exe):yyyy-MM-dd HH:mm:ss})");
        Add("os", () => $"{RuntimeInformation.OSDescription} {Reg("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "DisplayVersion")} build {Reg("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentBuild")}.{Reg("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "UBR")}");
        Add("machine", () => $"{Reg("HARDWARE\\DESCRIPTION\\System\\BIOS", "SystemManufacturer")} {Reg("HARDWARE\\DESCRIPTION\\System\\BIOS", "SystemProductName")}");
        Add("cpu", () => $"{Reg("HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0", "ProcessorNameString")?.Trim()} · {RuntimeInformation.OSArchitecture} os / {RuntimeInformation.ProcessArchitecture} process · {Environment.ProcessorCount} logical");
        // Integer division by 1024*1024, so 17179869184 bytes prints as 16384 MB.
        Add("memory", () => $"{GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024)} MB available to the process");
        Add("runtime", () => RuntimeInformation.FrameworkDescription);
        Add("language", () => "ui=" + Loc.Code + " culture=" + System.Globalization.CultureInfo.CurrentCulture.Name);
        // Three paths are reduced to drive roots, and duplicates are dropped ignoring case; data
        // and temp on C: and the app on D: give "C:\; D:\". 1073741824 is 1024³, bytes per GB.
        Add("disk free", () => string.Join("; ", new[] { AppPaths.DataDir, Path.GetTempPath(), AppContext.BaseDirectory }
            .Select(p => Path.GetPathRoot(Path.GetFullPath(p)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(root =>
            {
                var drive = new System.IO.DriveInfo(root!);
                return $"{root} {drive.AvailableFreeSpace / 1073741824.0:0.0} GB free of {drive.TotalSize / 1073741824.0:0.0} GB ({drive.DriveFormat})";
            })));
        Add("exe", () => exe);
        Add("data dir", () => AppPaths.DataDir);
        Add("log dir", () => AppPaths.LogDir);
        Add("temp", Path.GetTempPath);
        Add("pid", () => Environment.ProcessId.ToString());
        return lines;
    }

    /// <summary>
    /// Reads from HKEY_LOCAL_MACHINE; a missing key or value gives null, which interpolates as
    /// empty text.
    /// </summary>
    private static string? Reg(string key, string name)
    {
        using var k = Registry.LocalMachine.OpenSubKey(key);
        return k?.GetValue(name)?.ToString();
    }
}
