/*
 * Runs the viewer mode that cuts a span out of a playing video. Enter accepts only a
 * VideoPlayerView that passes the Pro check. It resets the range to the whole video, flags the
 * player as trimming, builds the panel and subscribes to the viewer's ModeChanged; OnModeChanged
 * undoes all of this once another mode, or none, is active. The two Set buttons read the player
 * position and clamp it so that start never passes end. Export, started from the button or plain
 * Enter, hands an edit request to the player's ExportAsync. While it runs, the exporting token
 * makes TryExit refuse to leave and turns Cancel into a stop.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Cyvobex.App.Browser;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;
using Cyvobex.App.Viewer.Modes;
using Cyvobex.Core.Licensing;
using Cyvobex.Core.Localization;
using Cyvobex.Core.Video;

namespace Cyvobex.App.Viewer.Video;

/// <summary>
/// Trim (Pro): the start and end are taken from the playing position, and the part between
/// them is written beside the source as a stream copy (<see cref="VideoExporter"/>), with
/// the display rotation the player shows. Enter exports, Esc leaves.
/// </summary>
public sealed class VideoTrimMode : IViewerMode
{
    public const string ModeId = "video.trim";

    /// <summary>
    /// Starts as a detached TextBlock so ShowRange always has a target; BuildPanel replaces it with
    /// the one placed in the panel.
    /// </summary>
    private TextBlock range = new();
    private Button? export;
    private VideoPlayerView? view;
    private ViewerModeContext? context;
    /// <summary>
    /// Non-null exactly while an export runs. Export, TryExit and the Cancel button all test it.
    /// </summary>
    private CancellationTokenSource? exporting;
    /// <summary>
    /// Both are in seconds of the video, and the panel buttons keep start at or below end.
    /// </summary>
    private double start;
    private double end;

    public string Id => ModeId;

    public FrameworkElement? Overlay => null;

    public FrameworkElement? Panel { get; private set; }

    public bool CanEnter(BrowserItem item, IViewerContentView content)
        => item.IsVideo && content is VideoPlayerView { CanEdit: true };

    public bool Enter(ViewerModeContext ctx)
    {
        // On a failed check nothing has been changed yet, so the viewer stays in its previous
        // mode.
        if (ctx.Content is not VideoPlayerView player
            || !LicenseService.RequirePro(ProFeature.VideoEdit, AppHost.MainWindow))
            return false;
        view = player;
        context = ctx;
        start = 0;
        // Starting at the full duration matters: Export reads end at or beyond the duration as "to
        // the end".
        end = player.DurationSeconds;
        player.IsTrimming = true;
        Panel = BuildPanel();
        ShowRange();
        // OnModeChanged removes this subscription itself when the mode ends, so each Enter adds
        // exactly one.
        AppHost.Viewer.ModeChanged += OnModeChanged;
        AppLog.Write("video", "enter trim: " + ctx.Item.Path);
        return true;
    }

    /// <summary>Leaving waits for a running export (its Cancel stops it first).</summary>
    public bool TryExit() => exporting is null;

    public bool HandleKey(KeyEventArgs e)
    {
        // Only Enter with no modifiers is taken. Anything else returns false so the viewer can
        // handle it, including Esc to leave.
        if (KeyChord.From(e) is not { Key: Key.Enter, Modifiers: ModifierKeys.None })
            return false;
        Export();
        return true;
    }

    private void OnModeChanged()
    {
        // ModeChanged also fires when this mode becomes active, so the handler does nothing while
        // this mode is still the active one.
        if (ReferenceEquals(AppHost.Viewer.ActiveMode, this))
            return;
        AppHost.Viewer.ModeChanged -= OnModeChanged;
        if (view is not null)
            view.IsTrimming = false;
        view = null;
        context = null;
        Panel = null;
    }

    private Border BuildPanel()
    {
        // Clamping at end: with end at 10 s and the position at 12 s, start becomes 10. Export
        // then refuses that zero-length range.
        var setStart = EditingUi.TextButton(Loc.L("设为起点"), "VideoTrim.Start", () => { start = Math.Min(view!.PositionSeconds, end); ShowRange(); });
        var setEnd = EditingUi.TextButton(Loc.L("设为终点"), "VideoTrim.End", () => { end = Math.Max(view!.PositionSeconds, start); ShowRange(); });
        export = EditingUi.TextButton(Loc.L("导出"), "VideoTrim.Export", Export);
        var cancel = EditingUi.TextButton(Loc.L("取消"), "VideoTrim.Cancel", () =>
        {
            // During an export, Cancel only stops it. The mode can be left afterwards, once
            // exporting is null again.
            if (exporting is not null) exporting.Cancel();
            else context?.Exit();
        });
        range = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) };
        var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(8) };
        panel.Children.Add(setStart);
        panel.Children.Add(setEnd);
        panel.Children.Add(range);
        panel.Children.Add(export);
        panel.Children.Add(cancel);
        range.SetResourceReference(TextBlock.ForegroundProperty, "Cyvobex.ViewerText");
        AutomationProperties.SetAutomationId(range, "VideoTrim.Range");
        var box = new Border { Child = panel };
        box.SetResourceReference(Border.BackgroundProperty, "Cyvobex.HeaderBackground");
        return box;
    }

    private async void Export()
    {
        // Needs loaded video info and no export already running; a second Enter during an export
        // is ignored.
        if (view is not { Info: { } info } player || exporting is not null)
            return;
        // A span shorter than 0.1 s is refused, which also covers start equal to end.
        if (end - start < 0.1)
        {
            Dialogs.Warn(Loc.L("起点要在终点之前。"), Loc.L("修剪视频"));
            return;
        }
        var cts = exporting = new CancellationTokenSource();
        export!.IsEnabled = false;
        // The fraction is scaled and truncated: 0.456 shows as 45%. The Progress object is created
        // here, so its callback runs back on this thread.
        var progress = new Progress<VideoProgress>(p => range.Text = Loc.Lf("正在导出… {0}%", (int)(p.Fraction * 100)));
        // the player's own end means "to the end": no -t, nothing cut off by a rounded duration
        var request = new VideoEditRequest(start, end >= player.DurationSeconds ? null : end - start, player.QuarterTurns);
        // The output file sits beside the source, with the extension the exporter chooses for this
        // video.
        var done = await player.ExportAsync(request,
            VideoOutput.TrimmedPath(info.Path, VideoExporter.OutputExtension(info)), progress, cts.Token);
        // Clearing the token lets TryExit allow leaving again.
        exporting = null;
        export.IsEnabled = true;
        // Success leaves the mode. A failed or cancelled export stays in it and puts the range
        // back in place of the progress text.
        if (done)
            context?.Exit();
        else
            ShowRange();
    }

    /// <summary>
    /// Shows start, end and their difference: start 5 s and end 20 s show a length of 15 s.
    /// </summary>
    private void ShowRange() =>
        range.Text = Loc.Lf("{0} – {1}（{2}）", VideoPlayerView.Clock(start, true), VideoPlayerView.Clock(end, true),
            VideoPlayerView.Clock(end - start, true));
}
