using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Cyvobex.App.Services;
using Cyvobex.Core.FileOps;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Views.FileOps;

/// <summary>
/// Answers "是谁占着这些文件" without making the user leave the dialog. The answer is usually a
/// program they forgot is open, so the point is to name that program.
///
/// It only looks, it never stops anything: what is holding a file is not ours to end, and killing
/// the wrong process is worse than the lock itself. Closing the program (ours included) is what
/// releases the files.
/// </summary>
public sealed class FileLocksWindow : Window
{
    private const int MaxFiles = 100;

    private readonly StackPanel list = new StackPanel();
    private readonly TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
    private readonly Button refresh;
    private IReadOnlyList<string> paths = Array.Empty<string>();
    private CancellationTokenSource? running;

    public FileLocksWindow()
    {
        Title = Loc.L("谁在使用这些文件");
        Width = 560;
        SizeToContent = SizeToContent.Height;
        MaxHeight = 640;
        MinWidth = 420;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        ShowInTaskbar = false;
        UseLayoutRounding = true;
        AutomationProperties.SetAutomationId(this, "FileLocks");

        SetResourceReference(BackgroundProperty, "Cyvobex.WindowBackground");
        SetResourceReference(ForegroundProperty, "Cyvobex.Text");

        // The honest thing is said at the top: this tool can show you, it cannot stop anything.
        var note = new TextBlock
        {
            Text = Loc.L("下面是正在使用这些文件的程序。关掉程序后点「刷新」再看。Cyvobex 只查看，不会结束任何程序。"),
            TextWrapping = TextWrapping.Wrap
        };
        AutomationProperties.SetAutomationId(status, "FileLocks.Status");

        var scroll = new ScrollViewer
        {
            Content = list,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(10, 8, 10, 8)
        };
        // The border is what marks the result area off from the rest — otherwise the names sit
        // directly on the background and read as part of the sentences around them.
        var box = new Border
        {
            Child = scroll,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 10, 0, 0),
            MaxHeight = 420
        };
        box.SetResourceReference(Border.BorderBrushProperty, "Cyvobex.Border");
        box.SetResourceReference(Border.BackgroundProperty, "Cyvobex.ContentBackground");

        var body = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
        body.Children.Add(note);
        body.Children.Add(box);
        body.Children.Add(status);

        refresh = MakeButton(Loc.L("刷新"), "FileLocks.Refresh", () => _ = QueryAsync());
        Button close = MakeButton(Loc.L("关闭"), "FileLocks.Close", Close);
        close.IsCancel = true;

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        buttons.Children.Add(refresh);
        buttons.Children.Add(close);
        var footer = new Border { Child = buttons, Padding = new Thickness(20, 12, 20, 12), BorderThickness = new Thickness(0, 1, 0, 0) };
        footer.SetResourceReference(Border.BackgroundProperty, "Cyvobex.HeaderBackground");
        footer.SetResourceReference(Border.BorderBrushProperty, "Cyvobex.Border");

        var root = new DockPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(body);
        Content = root;

        Closed += (_, _) => running?.Cancel();
    }

    private static Button MakeButton(string label, string id, Action click)
    {
        var button = new Button { Content = label, MinWidth = 88, Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(8, 0, 0, 0) };
        // An explicit id rather than the label, so the test can drive it in any language.
        AutomationProperties.SetAutomationId(button, id);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Sets the files to check and queries them. Supersedes whatever was still running.</summary>
    public void Load(IReadOnlyList<string> newPaths)
    {
        paths = newPaths;
        _ = QueryAsync();
    }

    private async Task QueryAsync()
    {
        running?.Cancel();
        var cts = running = new CancellationTokenSource();

        // A caller handing us thousands of files must not buy just as many answers — and the cap
        // has to be visible, or 100 rows look like "the rest are fine".
        var targets = paths.Take(MaxFiles).ToList();
        refresh.IsEnabled = false;
        status.Text = Loc.L("正在查询…");
        IReadOnlyDictionary<string, FileLockQueryResult> results;
        try
        {
            var budget = RestartManager.DefaultTimeout + TimeSpan.FromMilliseconds(200 * targets.Count);
            results = await RestartManager.QueryEachAsync(targets, budget, cts.Token);
        }
        catch (Exception ex)
        {
            AppLog.Error("fileops", $"file locks query failed: {ex}");
            results = targets.ToDictionary(p => p, _ => FileLockQueryResult.Of(FileLockQueryStatus.Failed, ex.Message));
        }

        // Superseded by a newer refresh — its own answer will arrive shortly.
        if (cts.IsCancellationRequested) return;

        refresh.IsEnabled = true;
        list.Children.Clear();
        var blocked = 0;
        for (var i = 0; i < targets.Count; i++)
        {
            FileLockQueryResult result = results[targets[i]];
            if (result.Status == FileLockQueryStatus.Found) blocked++;
            AppLog.Write("fileops",
                $"file locks: {targets[i]} -> {result.Status} {string.Join(", ", result.Holders.Select(h => $"{h.ProcessName}/{h.AppName}#{h.ProcessId}"))} {result.Error}");

            var name = new TextBlock
            {
                Text = System.IO.Path.GetFileName(targets[i].TrimEnd('\\')) is { Length: > 0 } leaf ? leaf : targets[i],
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = targets[i],
                Margin = new Thickness(0, i == 0 ? 0 : 10, 0, 2)
            };
            AutomationProperties.SetAutomationId(name, $"FileLocks.File.{i}");

            var answer = new TextBlock
            {
                Text = Describe(result),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(14, 0, 0, 0)
            };
            if (result.Status != FileLockQueryStatus.Found)
            {
                answer.SetResourceReference(TextBlock.ForegroundProperty, "Cyvobex.TextSecondary");
            }
            AutomationProperties.SetAutomationId(answer, $"FileLocks.Result.{i}");

            list.Children.Add(name);
            list.Children.Add(answer);
        }

        var summary = blocked == 0 ? Loc.L("没有发现正在使用这些文件的程序。") : Loc.Lf("{0} 个文件正被程序使用。", blocked);
        if (paths.Count > MaxFiles) summary += " " + Loc.Lf("只查了前 {0} 个。", MaxFiles);
        status.Text = summary;
    }

    private static string Describe(FileLockQueryResult r) => r.Status switch
    {
        FileLockQueryStatus.Found => string.Join("\n", r.Holders.Select(Holder)),
        FileLockQueryStatus.NoneFound => Loc.L("没有程序在使用"),
        FileLockQueryStatus.Folder => Loc.L("文件夹无法查询（只能查文件）"),
        FileLockQueryStatus.TimedOut => Loc.L("查询超时，可以点「刷新」再试"),
        FileLockQueryStatus.Cancelled => Loc.L("已取消"),
        _ => Loc.Lf("查不到：{0}", r.Error ?? "")
    };

    private static string Holder(FileLockHolder h)
    {
        var name = h.ProcessId == Environment.ProcessId ? Loc.L("Cyvobex（本程序）") : h.DisplayName;
        // The executable name is what the Task Manager shows, and it's what someone would look up.
        var exe = h.ProcessName.Length > 0 ? h.ProcessName + ".exe" : null;
        return h switch
        {
            { IsService: true } when exe != null => Loc.Lf("{0} 服务（{1}，进程号 {2}）", name, exe, h.ProcessId),
            { IsService: true } => Loc.Lf("{0} 服务（进程号 {1}）", name, h.ProcessId),
            _ when exe != null => Loc.Lf("{0}（{1}，进程号 {2}）", name, exe, h.ProcessId),
            _ => Loc.Lf("{0}（进程号 {1}）", name, h.ProcessId)
        };
    }
}
