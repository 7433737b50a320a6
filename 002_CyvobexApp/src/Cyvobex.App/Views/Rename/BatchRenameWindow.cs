/*
 * Edits a set of rename rules and previews the result for a fixed list of entries read once from
 * disk. Each control change builds a new RenameRules with a with-expression and passes it to Set.
 * Set calls Replan, which plans the whole batch on the thread pool and shows only the newest
 * result, using a generation counter. Photo metadata is cached per path, so later plans reuse it.
 * ExecuteAsync takes the last shown plan, asks about extension changes, renames off the UI thread,
 * records undo, announces the moves, refreshes the browser and closes the window.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Cyvobex.App.Features;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;
using Cyvobex.App.Views.Batch;
using Cyvobex.Core.Localization;
using Cyvobex.Core.Rename;

namespace Cyvobex.App.Views.Rename;

/// <summary>
/// 批量重命名：查找 / 替换（模板）、正则、大小写、范围、序号、日期来源。每改一项规则就用
/// <see cref="RenamePlanner.Plan"/> 重算整批并列出新名字与冲突；确认后经 <see cref="BatchRenamer"/> 改名，
/// 整批作为一步 <see cref="BatchRenameAction"/> 进撤销栈。
/// </summary>
public sealed class BatchRenameWindow : Window
{
    /// <summary>
    /// The entries are captured when the window opens. Later changes on disk are not re-read while
    /// the window is open.
    /// </summary>
    private readonly IReadOnlyList<RenameInput> inputs;
    /// <summary>
    /// The cache is keyed by path ignoring case. It is a concurrent dictionary because the planner
    /// fills it from the thread pool.
    /// </summary>
    private readonly ConcurrentDictionary<string, PhotoMetadata> photos = new(StringComparer.OrdinalIgnoreCase);
    private RenameRules rules = new();
    /// <summary>
    /// The plan the list is currently showing. ExecuteAsync acts on exactly this plan.
    /// </summary>
    private RenamePlan? plan;
    /// <summary>
    /// Counts Replan calls. An older background run compares against it to discard its result.
    /// </summary>
    private int generation;
    /// <summary>
    /// Keeps Execute disabled if a late Replan finishes while the rename is running.
    /// </summary>
    private bool renaming;

    /// <summary>
    /// A field rather than a local because Insert writes the counter token into it.
    /// </summary>
    private readonly TextBox replace = new() { Width = 300, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly ListBox list = new() { Height = 260 };
    private readonly TextBlock summary = BatchUi.Note("");
    private readonly Button execute;

    public BatchRenameWindow(List<(string Path, bool IsFolder)> entries)
    {
        inputs = entries.Select(e => RenameInput.FromDisk(e.Path, e.IsFolder)).ToList();

        Title = Loc.L("批量重命名");
        Width = 640;
        SizeToContent = SizeToContent.Height;
        MinWidth = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        AutomationProperties.SetAutomationId(this, "BatchRename");
        BatchUi.ApplyTheme(this);

        var find = new TextBox { Width = 300, HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetAutomationId(find, "BatchRename.Find");
        AutomationProperties.SetAutomationId(replace, "BatchRename.Replace");
        AutomationProperties.SetAutomationId(list, "BatchRename.Plan");
        // Every keystroke produces new rules and a full replan.
        find.TextChanged += (_, _) => Set(rules with { Find = find.Text });
        replace.TextChanged += (_, _) => Set(rules with { Replace = replace.Text });

        var body = new StackPanel { Margin = new Thickness(20, 12, 20, 16) };
        body.Children.Add(BatchUi.Row(Loc.L("查找"), find));
        body.Children.Add(BatchUi.Row(Loc.L("替换为"), replace));
        body.Children.Add(BatchUi.Note(Loc.L("“查找”留空时整个名字换成模板。模板可用 $YYYY $MM $DD $hh $mm $ss、$CAMERA_MAKE $CAMERA_MODEL $LENS $ISO $WIDTH $HEIGHT 和序号 ${start=1,padding=3}。")));
        body.Children.Add(BatchUi.Horizontal(
            BatchUi.Check(Loc.L("正则表达式"), false, v => Set(rules with { UseRegex = v }), "BatchRename.Regex"),
            Spacer(BatchUi.Check(Loc.L("区分大小写"), false, v => Set(rules with { CaseSensitive = v }), "BatchRename.CaseSensitive")),
            Spacer(BatchUi.Check(Loc.L("替换全部匹配"), true, v => Set(rules with { MatchAll = v }), "BatchRename.MatchAll"))));
        body.Children.Add(BatchUi.Row(Loc.L("范围"), BatchUi.Combo(
            [(RenameScope.All, Loc.L("整个名字")), (RenameScope.NameOnly, Loc.L("只改文件名")), (RenameScope.ExtensionOnly, Loc.L("只改扩展名"))],
            rules.Scope, v => Set(rules with { Scope = v }), automationId: "BatchRename.Scope")));
        body.Children.Add(BatchUi.Row(Loc.L("大小写"), BatchUi.Combo(
            [(RenameCase.None, Loc.L("不变")), (RenameCase.Lower, Loc.L("全部小写")), (RenameCase.Upper, Loc.L("全部大写")),
             (RenameCase.Sentence, Loc.L("首字母大写")), (RenameCase.TitleCase, Loc.L("每个单词首字母大写"))],
            rules.Case, v => Set(rules with { Case = v }), automationId: "BatchRename.Case")));
        body.Children.Add(BatchUi.Row(Loc.L("日期取自"), BatchUi.Combo(
            [(RenameDateSource.Taken, Loc.L("拍摄时间（没有时用修改时间）")), (RenameDateSource.Modified, Loc.L("修改时间")), (RenameDateSource.Created, Loc.L("创建时间"))],
            rules.DateSource, v => Set(rules with { DateSource = v }), automationId: "BatchRename.DateSource")));

        // 序号：按起始值和位数插入计数器标签。
        var start = 1;
        var padding = 3;
        // The start and padding values only change these locals and don't trigger a replan. They
        // are read when the insert button is pressed. With start 1 and padding 3 the inserted
        // token is ${start=1,padding=3}, because the doubled braces become literal braces.
        body.Children.Add(BatchUi.Row(Loc.L("序号"), BatchUi.Horizontal(
            new TextBlock { Text = Loc.L("起始"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) },
            BatchUi.IntBox(start, 0, 999999, v => start = v, 70, "BatchRename.Start"),
            new TextBlock { Text = Loc.L("位数"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 6, 0) },
            BatchUi.IntBox(padding, 1, 9, v => padding = v, 50, "BatchRename.Padding"),
            Spacer(BatchUi.Button(Loc.L("插入序号"), () => Insert(string.Create(CultureInfo.InvariantCulture, $"${{start={start},padding={padding}}}")), "BatchRename.InsertCounter")))));
        body.Children.Add(BatchUi.Horizontal(
            BatchUi.Check(Loc.L("包括文件"), true, v => Set(rules with { IncludeFiles = v }), "BatchRename.Files"),
            Spacer(BatchUi.Check(Loc.L("包括文件夹"), true, v => Set(rules with { IncludeFolders = v }), "BatchRename.Folders"))));

        body.Children.Add(BatchUi.SectionTitle(Loc.L("预览")));
        body.Children.Add(list);
        body.Children.Add(summary);

        // ExecuteAsync's task is discarded, so a failure inside it is not observed here.
        execute = BatchUi.Button(Loc.L("重命名"), () => _ = ExecuteAsync(), "BatchRename.Execute");
        execute.IsDefault = true;
        var buttons = BatchUi.Horizontal(execute, BatchUi.Button(Loc.L("取消"), Close, "BatchRename.Cancel"));
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        buttons.Margin = new Thickness(0, 12, 0, 0);
        body.Children.Add(buttons);
        Content = body;

        // Shows the preview for the default rules before any edit.
        Replan();
    }

    private static FrameworkElement Spacer(FrameworkElement e)
    {
        // Replaces only the left and right margins (16 and 0), keeping the control's own top and
        // bottom.
        e.Margin = new Thickness(16, e.Margin.Top, 0, e.Margin.Bottom);
        return e;
    }

    private void Insert(string token)
    {
        var at = replace.CaretIndex;
        // Setting Text raises TextChanged, so inserting the token also updates the rules and
        // replans.
        replace.Text = replace.Text.Insert(at, token);
        // Setting Text moves the caret, so it is put back just after the token. For example, caret
        // 4 with a 20-character token ends at 24.
        replace.CaretIndex = at + token.Length;
        replace.Focus();
    }

    private void Set(RenameRules next)
    {
        rules = next;
        Replan();
    }

    /// <summary>后台重算整批；只显示最后一次的结果。拍摄信息每个文件只读一次。</summary>
    private async void Replan()
    {
        // Taking a new generation makes any plan still running from an earlier edit stale.
        var gen = ++generation;
        // Copies the rules, so edits made during the background run don't mix into this plan.
        var current = rules;
        // Execute stays off while a plan is being computed, so an outdated plan can't be run.
        execute.IsEnabled = false;
        var next = await Task.Run(() => RenamePlanner.Plan(inputs, current, photo: p => photos.GetOrAdd(p, PhotoMetadataReader.Read)));
        // A newer edit started another plan, so this result is dropped.
        if (gen != generation) return;
        plan = next;
        list.Items.Clear();
        // Renamed, conflicting and invalid items show old → new plus any message. Untouched items
        // show only their old name.
        foreach (var item in next.Items)
            list.Items.Add(item.Status == RenameStatus.Rename || item.IsConflict || item.Status == RenameStatus.Invalid
                ? $"{item.OldName}  →  {item.NewName}" + (item.Message is { } m ? $"   ⚠ {m}" : "")
                : item.OldName);
        // A rule error, such as a bad pattern, replaces the counts.
        summary.Text = next.RuleError ?? Loc.Lf("将重命名 {0} 项，{1} 项冲突（冲突的不改）", next.RenameCount, next.ConflictCount);
        // A resource reference, rather than a fixed brush, follows theme changes. Warning colour
        // is used when there is an error or any conflict.
        summary.SetResourceReference(TextBlock.ForegroundProperty,
            next.RuleError is not null || next.ConflictCount > 0 ? "Cyvobex.Warning" : "Cyvobex.TextSecondary");
        // Execute is enabled only when nothing is renaming, there is no rule error and at least
        // one item would change.
        execute.IsEnabled = !renaming && next.RuleError is null && next.RenameCount > 0;
    }

    private async Task ExecuteAsync()
    {
        // Does nothing if no plan has been shown yet, the plan has a rule error, or it renames
        // nothing.
        if (plan is not { RuleError: null } ready || ready.RenameCount == 0) return;
        // Renames nothing if the user declines the extension-change question.
        if (ready.ExtensionChangeCount > 0 && !Dialogs.Confirm(
                Loc.Lf("{0} 项的扩展名会改变，文件可能无法正常打开。仍要重命名吗？", ready.ExtensionChangeCount), Title, this))
            return;

        // Only items that will actually be renamed are sent. Conflicts are left out, as the
        // summary says.
        var requests = ready.ToRename.Select(i => new RenameRequest(i.Path, i.NewName)).ToList();
        execute.IsEnabled = false;
        // Stops a Replan finishing now from re-enabling Execute.
        renaming = true;
        AppLog.Write("rename", $"batch rename {requests.Count} items");
        // The background-work marker lasts until the method returns, after the window has closed.
        using var work = BackgroundWork.Begin("batch rename");
        var result = await Task.Run(() => BatchRenamer.Execute(requests));
        // Undo, move events and refresh happen only when at least one rename succeeded. The undo
        // entry covers just the done moves.
        if (result.Done.Count > 0)
        {
            AppHost.Undo.Push(new BatchRenameAction(result.Done, FileOpsActions.Tracker));
            AppHost.FileEvents.RaiseMoved(result.Done.Select(m => new FileMove(m.From, m.To)).ToList());
            // The browser is refreshed using the new paths.
            AppHost.Browser.Refresh(result.Done.Select(m => m.To));
        }
        // The summary is shown even when every rename failed.
        AppHost.Browser.Flash(BatchRenamer.Summary(result));
        AppLog.Write("rename", $"batch rename done {result.Done.Count}, failed {result.Failed.Count}");
        if (result.Failed.Count > 0)
            Dialogs.Warn(string.Join("\n", result.Failed.Select(f => f.Message)), Title, this);
        // The window closes after a partial failure too, so there is no retry from here.
        Close();
    }
}
