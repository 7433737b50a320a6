using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Cyvobex.App.Browser;
using Cyvobex.App.Controls;
using Cyvobex.App.Services;
using Cyvobex.App.Shell;
using Cyvobex.Core.Licensing;
using Cyvobex.Core.Localization;
using Cyvobex.Core.Video;

namespace Cyvobex.App.Viewer.Video;

/// <summary>
/// The viewer's video branch: plays with WPF's <see cref="MediaElement"/> (play/pause, speed,
/// seek bar, display rotation, full screen) and hands the edits to ffmpeg through the Core
/// (save rotated, trim through <see cref="VideoTrimMode"/>, frame capture). ffprobe reads the
/// file's facts beside the playback; the edits wait for them.
/// </summary>
public sealed class VideoPlayerView : Grid, IViewerContentView
{
    /// <summary>The speeds the speed menu offers.</summary>
    public static IReadOnlyList<double> Rates { get; } = [0.5, 0.75, 1, 1.25, 1.5, 2];

    /// <summary>"1.5×".</summary>
    public static string RateLabel(double rate) => rate.ToString("0.##", CultureInfo.InvariantCulture) + "×";

    /// <summary>
    /// Manual so only Play / Pause / Stop drive the player; Close on unload lets go of the file.
    /// </summary>
    private readonly MediaElement media = new() { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close, Stretch = Stretch.Uniform };
    private readonly TextBlock errorText = new() { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, FontSize = 15, MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
    private readonly DockPanel bar = new() { Margin = new Thickness(12, 4, 12, 8), Visibility = Visibility.Collapsed };
    private readonly TextBlock playGlyph = new();
    private readonly Slider seek = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
    private readonly TextBlock time = new() { VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Moves the seek bar and clock four times a second while a video is open.
    /// </summary>
    private readonly DispatcherTimer ticker = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private CancellationTokenSource? probing;
    private BrowserItem? item;
    private VideoInfo? info;
    private bool playing;
    private bool busy;
    /// <summary>
    /// True while code sets the seek bar, so its ValueChanged does not seek.
    /// </summary>
    private bool ticking;

    public VideoPlayerView()
    {
        Background = Brushes.Transparent;   // double clicks anywhere on the stage
        RowDefinitions.Add(new RowDefinition());
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AutomationProperties.SetAutomationId(media, "Viewer.Video");
        Children.Add(media);
        errorText.SetResourceReference(TextBlock.ForegroundProperty, "Cyvobex.ViewerText");
        AutomationProperties.SetAutomationId(errorText, "Viewer.Error");
        Children.Add(errorText);

        playGlyph.SetResourceReference(StyleProperty, "Cyvobex.IconGlyph");
        var play = new Button { Content = playGlyph, Padding = new Thickness(8, 4, 8, 4), Focusable = false };
        AutomationProperties.SetAutomationId(play, "Viewer.Video.PlayPause");
        play.Click += (_, _) => TogglePlayPause();
        time.SetResourceReference(TextBlock.ForegroundProperty, "Cyvobex.ViewerTextSecondary");
        seek.Focusable = false;
        seek.ValueChanged += (_, _) =>
        {
            // Only a user move of the bar seeks.
            if (!ticking && IsMediaLoaded)
                media.Position = TimeSpan.FromSeconds(seek.Value);
        };
        DockPanel.SetDock(play, Dock.Left);
        DockPanel.SetDock(time, Dock.Right);
        bar.Children.Add(play);
        bar.Children.Add(time);
        bar.Children.Add(seek);
        SetRow(bar, 1);
        Children.Add(bar);

        ticker.Tick += (_, _) => ShowPosition();
        media.MediaOpened += (_, _) => OnOpened();
        media.MediaFailed += (_, e) => OnFailed(e.ErrorException);
        media.MediaEnded += (_, _) =>
        {
            // Pausing leaves the position at the end, which TogglePlayPause takes as "ended" and
            // restarts from zero.
            media.Pause();
            playing = false;
            ShowPlayState();
        };
        MouseLeftButtonDown += (_, e) =>
        {
            // Trimming keeps double clicks for itself.
            if (e.ClickCount == 2 && IsMediaLoaded && !IsTrimming)
            {
                ToggleFullScreen();
                e.Handled = true;
            }
        };
    }

    /// <summary>The video shown, null when none.</summary>
    public string? CurrentPath => item?.Path;

    /// <summary>The player opened the file (duration known, frames showing).</summary>
    public bool IsMediaLoaded { get; private set; }

    /// <summary>Set by <see cref="VideoTrimMode"/> while it is mounted.</summary>
    public bool IsTrimming { get; internal set; }

    /// <summary>The edits need the playing file and ffprobe's facts, and one edit at a time.</summary>
    public bool CanEdit => IsMediaLoaded && info is not null && !busy;

    /// <summary>The display rotation, clockwise quarter turns 0..3; "save rotated" writes it.</summary>
    public int QuarterTurns { get; private set; }

    public double Rate { get; private set; } = 1;

    /// <summary>No image: the zoom commands leave the video alone.</summary>
    public ZoomImageView? ImageView => null;

    /// <summary>ffprobe's facts of the current video; null until read (or when they cannot be).</summary>
    internal VideoInfo? Info => info;

    internal double PositionSeconds => media.Position.TotalSeconds;

    /// <summary>Length of the video in seconds: ffprobe's, else the player's.</summary>
    internal double DurationSeconds => info is { DurationSeconds: > 0 } i ? i.DurationSeconds : seek.Maximum;

    public void Show(BrowserItem newItem)
    {
        // Cancels the previous probe and releases the previous file first.
        Clear();
        item = newItem;
        // The chosen speed carries over from one video to the next.
        media.SpeedRatio = Rate;
        media.Source = new Uri(newItem.Path);
        media.Play();
        playing = true;
        // The probe runs beside playback; CanEdit stays false until it sets info.
        ReadInfo(newItem.Path);
    }

    public void Clear()
    {
        // A probe of the previous file that finishes later sees its cancel and stores nothing.
        probing?.Cancel();
        ticker.Stop();
        media.Stop();
        media.Source = null;        // lets go of the file
        item = null;
        info = null;
        IsMediaLoaded = false;
        playing = false;
        // Display rotation does not carry over to another video.
        QuarterTurns = 0;
        media.LayoutTransform = Transform.Identity;
        errorText.Visibility = Visibility.Collapsed;
        bar.Visibility = Visibility.Collapsed;
    }

    /// <summary>Space plays or pauses, F toggles full screen.</summary>
    public bool HandleKey(KeyEventArgs e)
    {
        if (!IsMediaLoaded)
            return false;
        switch (KeyChord.From(e))
        {
            case { Key: Key.Space, Modifiers: ModifierKeys.None }:
                TogglePlayPause();
                return true;
            case { Key: Key.F, Modifiers: ModifierKeys.None } when !IsTrimming:
                ToggleFullScreen();
                return true;
            default:
                return false;
        }
    }

    public void TogglePlayPause()
    {
        if (!IsMediaLoaded)
            return;
        if (playing)
        {
            media.Pause();
        }
        else
        {
            // Within 0.05 s of the end counts as ended. With no known length (Maximum 0) this
            // never triggers.
            if (seek.Maximum > 0 && media.Position.TotalSeconds >= seek.Maximum - 0.05)
                media.Position = TimeSpan.Zero;     // ended: play again from the start
            media.Play();
        }
        playing = !playing;
        ShowPlayState();
    }

    public void SetRate(double rate)
    {
        Rate = rate;
        media.SpeedRatio = rate;
    }

    public void ToggleFullScreen() => ViewerFullscreen.Toggle();

    /// <summary>Turns the picture by <paramref name="delta"/> quarter turns (display only until saved).</summary>
    public void Rotate(int delta)
    {
        // Keeps the result in 0..3 for negative deltas: (0 - 1) % 4 is -1, and (-1 + 4) % 4 is 3.
        QuarterTurns = ((QuarterTurns + delta) % 4 + 4) % 4;
        media.LayoutTransform = new RotateTransform(QuarterTurns * 90);
        // Commands that depend on QuarterTurns (save rotated) re-check.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Writes the rotated video beside the source (stream copy, new display rotation). Pro.</summary>
    public async void SaveRotated()
    {
        // Zero turns means there is nothing to write.
        if (info is not { } source || QuarterTurns == 0
            || !LicenseService.RequirePro(ProFeature.VideoEdit, AppHost.MainWindow))
            return;
        await ExportAsync(new VideoEditRequest(QuarterTurns: QuarterTurns),
            VideoOutput.RotatedPath(source.Path, VideoExporter.OutputExtension(source)), null, CancellationToken.None);
    }

    /// <summary>Enters the trim mode (which asks for Pro).</summary>
    public void BeginTrimFromUi() => AppHost.Viewer.EnterMode(VideoTrimMode.ModeId);

    /// <summary>Saves the frame on screen as a PNG beside the video. Pro.</summary>
    public async Task CaptureFrameAsync()
    {
        if (item is not { } current || !LicenseService.RequirePro(ProFeature.FrameCapture, AppHost.MainWindow)
            || VideoServices.RequirePaths() is not { } paths)
            return;
        // Pausing holds the frame whose position is read next.
        if (playing)
            TogglePlayPause();
        var seconds = media.Position.TotalSeconds;
        using var work = BackgroundWork.Begin("video frame");
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(work.Token, VideoServices.ExitToken);
        try
        {
            var output = await VideoExporter.CaptureFrameAsync(paths, current.Path, seconds,
                VideoOutput.FramePath(current.Path, seconds), cancel.Token);
            Saved(output);
        }
        catch (Exception ex)
        {
            Fail(ex, Loc.L("截帧失败"));
        }
    }

    /// <summary>
    /// Writes an edit of the current video to <paramref name="output"/> (stream copy through
    /// ffmpeg), then shows it in the list. False when it did not happen.
    /// </summary>
    internal async Task<bool> ExportAsync(VideoEditRequest request, string output,
        IProgress<VideoProgress>? progress, CancellationToken ct)
    {
        if (info is not { } source || VideoServices.RequirePaths() is not { } paths)
            return false;
        // Makes CanEdit false for the whole export; finally resets it even on failure or cancel.
        busy = true;
        CommandManager.InvalidateRequerySuggested();
        using var work = BackgroundWork.Begin("video export");
        // The caller, the background work and app exit can each cancel the export.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(ct, work.Token, VideoServices.ExitToken);
        try
        {
            Saved(await VideoExporter.ExportAsync(paths, source, request, output, progress, cancel.Token, VideoServices.Track));
            return true;
        }
        catch (Exception ex)
        {
            Fail(ex, Loc.L("视频另存失败"));
            return false;
        }
        finally
        {
            busy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>"1:05" (or "1:05.3" with <paramref name="fine"/>).</summary>
    internal static string Clock(double seconds, bool fine = false) =>
        TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString((seconds >= 3600 ? @"h\:mm\:ss" : @"m\:ss") + (fine ? @"\.f" : ""), CultureInfo.InvariantCulture);

    private static void Saved(string output)
    {
        AppLog.Write("video", "saved " + output);
        AppHost.Browser.Flash(Loc.Lf("已保存为 {0}", Path.GetFileName(output)));
        AppHost.Browser.Refresh(null);
    }

    /// <summary>A cancel says nothing; a failure says the Core's message, ffmpeg's detail goes to the log.</summary>
    private static void Fail(Exception ex, string title)
    {
        if (ex is OperationCanceledException)
            return;
        // ffmpeg's detail goes to the log only; the dialog gets the short message.
        AppLog.Error("video", $"{title}: {ex.Message}\n{(ex as VideoException)?.Detail ?? ex.ToString()}");
        Dialogs.Warn(ex is VideoException ? ex.Message : Loc.Lf("出错了：{0}", ex.Message), title);
    }

    private async void ReadInfo(string path)
    {
        if (VideoServices.Paths is not { } paths)
            return;
        // Stored so Clear can cancel it, and linked so app exit cancels it too.
        var cts = probing = CancellationTokenSource.CreateLinkedTokenSource(VideoServices.ExitToken);
        try
        {
            var probed = await VideoProbe.ProbeAsync(paths, path, cts.Token);
            // Show or Clear ran meanwhile: the result belongs to a video no longer shown.
            if (cts.IsCancellationRequested)
                return;
            info = probed;
            CommandManager.InvalidateRequerySuggested();
        }
        catch (Exception ex)
        {
            // A cancelled probe is not worth a warning.
            if (!cts.IsCancellationRequested)
                AppLog.Warn("video", $"probe {path}: {ex.Message}");
        }
        finally
        {
            // Unhooks it from the exit token.
            if (probing == cts) probing = null;
            // probing is cleared only if no newer ReadInfo has replaced it.
            cts.Dispose();
        }
    }

    private void OnOpened()
    {
        IsMediaLoaded = true;
        ticking = true;             // a shorter video clamps the bar's value: that is no seek
        // 0 when the player reports no length.
        seek.Maximum = media.NaturalDuration.HasTimeSpan ? media.NaturalDuration.TimeSpan.TotalSeconds : 0;
        ticking = false;
        bar.Visibility = Visibility.Visible;
        ShowPlayState();
        ShowPosition();
        ticker.Start();
        AppHost.Viewer.ContentShown();
    }

    private void OnFailed(Exception? error)
    {
        AppLog.Warn("video", $"cannot play {item?.Path}: {error?.Message}");
        errorText.Text = Loc.L("播放不了这个视频：这台电脑缺少它的解码器，或者文件已损坏。");
        errorText.Visibility = Visibility.Visible;
        AppHost.Viewer.ContentShown();
    }

    private void ShowPlayState()
    {
        playGlyph.Text = playing ? "\uE769" : "\uE768";
        CommandManager.InvalidateRequerySuggested();
    }

    private void ShowPosition()
    {
        var position = media.Position.TotalSeconds;
        ticking = true;
        // Clamped, since the position can pass the player's reported length.
        seek.Value = Math.Min(position, seek.Maximum);
        ticking = false;
        time.Text = Clock(position) + " / " + Clock(seek.Maximum);
    }
}
