/*
 * Builds a plain-text diagnostic report and either saves it through a save dialog or starts a
 * prefilled feedback mail. BuildAsync flushes the diagnostic log, then assembles environment
 * lines, the caller's app state, the JSON settings files and the log directory into one report
 * input, built on a pool thread. ExportAsync shows the dialog before building anything, so a
 * cancel costs nothing. OpenFeedbackMail falls back to an info dialog naming the address when no
 * mail handler opens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Cyvobex.Core.Diagnostics;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Services;


public static class DiagnosticReportService
{
    public const string FeedbackEmail = "feedback@support.example";

    public static Task<string> BuildAsync(string appState)
    {
        Diag.Info("diagnostics", "export report requested");
        // Flushing before the build asks the log to write what it has buffered (waiting up to 3
        // seconds) before the report is assembled from the log directory.
        DiagnosticsService.Flush();
        // Everything in the initializer, including EnvironmentLines and SettingsFiles, runs inside
        // Task.Run on a pool thread. SystemErrors is passed as a delegate, so the report builder
        // decides when to call it.
        return Task.Run(() => DiagnosticReport.Build(new DiagnosticReportInput
        {
            GeneratedAt = DateTime.Now,
            Environment = DiagnosticsService.EnvironmentLines(),
            AppState = appState,
            SettingsFiles = SettingsFiles(),
            LogDirectory = AppPaths.LogDir,
            SystemErrors = () => Loc.L("（这一版还不收集系统事件日志。）"),
            Notes = Loc.L("日志保存在本机，只有你主动导出、发送时才会离开这台电脑。"),
        }));
    }

    /// <summary>
    /// Matched against the bare file name, ignoring case.
    /// </summary>
    private static readonly string[] ExcludedFiles = ["watermark-presets.json"];

    /// <summary>
    /// JSON files in the data directory, sorted case-insensitively, with the license file appended
    /// last. With no data directory the list holds only the license file, or nothing.
    /// </summary>
    private static IReadOnlyList<string> SettingsFiles()
    {
        var files = new List<string>();
        if (Directory.Exists(AppPaths.DataDir))
            files.AddRange(Directory.GetFiles(AppPaths.DataDir, "*.json")
                .Where(f => !ExcludedFiles.Contains(Path.GetFileName(f), StringComparer.OrdinalIgnoreCase))
                .Order(StringComparer.OrdinalIgnoreCase));
        if (File.Exists(AppPaths.LicenseFile)) files.Add(AppPaths.LicenseFile);
        return files;
    }

    public static async Task<string?> ExportAsync(Window? owner, string appState)
    {
        var dialog = new SaveFileDialog
        {
            Title = Loc.L("导出诊断信息"),
            FileName = $"Cyvobex-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.txt",
            Filter = Loc.L("文本文件") + " (*.txt)|*.txt",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            OverwritePrompt = true,
        };
        // ShowDialog returns a nullable bool, so both false and null count as a cancel and return
        // null.
        if (dialog.ShowDialog(owner) != true) return null;

        string report = await BuildAsync(appState);
        // UTF8Encoding(true) writes a byte order mark at the start of the file.
        await File.WriteAllTextAsync(dialog.FileName, report, new System.Text.UTF8Encoding(true));
        AppLog.Write("diagnostics", $"report exported: {dialog.FileName} ({report.Length} chars)");
        return dialog.FileName;
    }


    public static void OpenFeedbackMail()
    {
        // The subject and body are escaped so spaces, newlines, '&' and '?' in the localized text
        // cannot break the mailto query.
        string subject = Uri.EscapeDataString(Loc.Lf("Cyvobex 问题反馈（{0}）", DiagnosticsService.Version));
        // Take(4) keeps the first four environment lines: version, build, os and machine.
        string body = Uri.EscapeDataString(
            Loc.L("请描述遇到的问题或建议：") + "\n\n\n---\n"
            + string.Join("\n", DiagnosticsService.EnvironmentLines().Take(4)) + "\n"
            + Loc.L("如方便，请在「帮助 ▸ 导出诊断信息…」导出报告并作为附件发送。"));
        string url = $"mailto:{FeedbackEmail}?subject={subject}&body={body}";
        try
        {
            // UseShellExecute is needed so the mailto URL goes to the default mail handler instead
            // of being run as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Warn("diagnostics", "open mail client failed: " + ex.Message);
            Dialogs.Info(Loc.Lf("没能打开邮件程序。请把问题发到 {0}。", FeedbackEmail));
        }
    }
}
