using System.Diagnostics;
using System.Globalization;
using Cyvobex.Core.Localization;

namespace Cyvobex.Core.Video;

/// <summary>
/// The video editing operations: trim, frame capture and stream-copy rotation.
/// Every one of them goes through the same plumbing — write to
/// <c>name.ext.cyvobex-partial</c>, ask FFmpeg for progress, then commit with a
/// no-overwrite move only if the process exited cleanly.
/// <para>
/// Edits are stream copies (<c>-c copy</c>), so they never re-encode: the source
/// codec, bit depth and audio survive unchanged.
/// </para>
/// </summary>
public static class VideoExporter
{
    /// <summary>Containers a stream copy keeps as they are.</summary>
    private static readonly HashSet<string> KeepContainers =
        new(StringComparer.OrdinalIgnoreCase) { "mp4", "m4v", "mov", "3gp", "3g2", "mkv", "webm" };

    /// <summary>Codecs ffmpeg can stream-copy into a MOV without transcoding.</summary>
    private static readonly HashSet<string> MovSafeCodecs = new(StringComparer.OrdinalIgnoreCase)
    {
        "h264", "hevc", "mpeg4", "mpeg2video", "mpeg1video", "mjpeg", "prores", "dvvideo",
        "h263", "av1", "vp9",
        "aac", "mp3", "mp2", "ac3", "eac3", "alac", "pcm_s16le", "pcm_s16be", "pcm_s24le",
        "pcm_s24be", "pcm_u8", "opus", "flac"
    };

    /// <summary>
    /// The container a trim keeps. A file whose container is not kept goes to MOV when
    /// all its codecs fit there, otherwise to MKV, which takes everything.
    /// </summary>
    public static string OutputExtension(VideoInfo info)
    {
        var ext = Path.GetExtension(info.Path).TrimStart('.').ToLowerInvariant();
        if (KeepContainers.Contains(ext)) return ext;
        return info.VideoCodec is null || !MovSafeCodecs.Contains(info.VideoCodec)
            || !info.AudioCodecs.All(MovSafeCodecs.Contains)
            ? "mkv"
            : "mov";
    }

    /// <summary>The ffmpeg muxer for an output <paramref name="extension"/>.</summary>
    public static string MuxerFor(string extension) => extension.TrimStart('.').ToLowerInvariant() switch
    {
        "mp4" or "m4v" => "mp4",
        "mov" => "mov",
        "3gp" => "3gp",
        "3g2" => "3g2",
        "mkv" => "matroska",
        "webm" => "webm",
        "png" => "image2",
        var e => throw new ArgumentException("unsupported output extension: " + e, nameof(extension))
    };

    private static bool IsMovFamily(string extension)
    {
        var m = MuxerFor(extension);
        return m is "mp4" or "mov" or "3gp" or "3g2";
    }

    /// <summary>
    /// The <c>-display_rotation</c> argument that turns the playback orientation
    /// another <paramref name="quarterTurns"/> clockwise, starting from where the
    /// file stands.
    /// </summary>
    public static int DisplayRotationArgument(int currentClockwise, int quarterTurns)
    {
        var resulting = RotationAfter(currentClockwise, quarterTurns);
        return resulting switch { 0 => 0, 90 => -90, 180 => 180, _ => 90 };
    }

    /// <summary>The display rotation a clip has after <paramref name="quarterTurns"/>, 0/90/180/270.</summary>
    public static int RotationAfter(int currentClockwise, int quarterTurns)
        => ((currentClockwise / 90 + quarterTurns) % 4 + 4) % 4 * 90;

    /// <summary>The start and duration after clamping to the file.</summary>
    public static (double Start, double Duration)? ResolveTrim(VideoInfo info, VideoEditRequest req)
    {
        if (!req.HasTrim) return null;
        var start = req.TrimStart ?? 0;
        if (!double.IsFinite(start) || start < 0)
            throw new VideoException(Loc.L("修剪起点不对。"));
        if (info.DurationSeconds > 0 && start >= info.DurationSeconds)
            throw new VideoException(Loc.L("修剪起点超过了视频长度。"));
        var remaining = info.DurationSeconds > 0 ? info.DurationSeconds - start : double.PositiveInfinity;
        var duration = req.TrimDuration ?? remaining;
        if (!double.IsFinite(duration) && !double.IsPositiveInfinity(duration) || duration <= 0)
            throw new VideoException(Loc.L("修剪长度不对。"));
        return (start, Math.Min(duration, remaining));
    }

    /// <summary>
    /// The FFmpeg argument list for an edit, with progress on stdout. Exposed so the
    /// argument construction can be tested without running the process.
    /// </summary>
    public static List<string> EditArguments(
        VideoInfo info, VideoEditRequest req, string outputExtension, string outputPath)
    {
        var trim = ResolveTrim(info, req);
        var args = new List<string> { "-hide_banner", "-y" };

        if (trim is var (start, _) && start > 0)
            args.AddRange(["-ss", FfmpegProcess.FormatSeek(start)]);

        if (req.NormalizedTurns != 0)
            args.AddRange(["-display_rotation",
                DisplayRotationArgument(info.RotationClockwise, req.QuarterTurns).ToString(CultureInfo.InvariantCulture)]);

        // Explicit maps: the first real video stream and every audio track.
        args.AddRange(["-i", info.Path, "-progress", "pipe:1", "-nostats",
            "-map", "0:V:0", "-map", "0:a?", "-c", "copy"]);

        if (trim is var (_, duration) && !double.IsPositiveInfinity(duration))
            args.AddRange(["-t", FfmpegProcess.FormatSeconds(duration)]);

        // hvc1 lets Apple players recognise HEVC inside MP4/MOV.
        if (info.VideoCodec == "hevc" && IsMovFamily(outputExtension))
            args.AddRange(["-tag:v", "hvc1"]);

        args.AddRange(["-f", MuxerFor(outputExtension), outputPath]);
        return args;
    }

    /// <summary>
    /// Writes the edited video to <paramref name="outputPath"/> and returns it.
    /// Throws <see cref="VideoException"/> if there is nothing to export, the
    /// destination is taken or missing, or FFmpeg fails.
    /// </summary>
    public static async Task<string> ExportAsync(FfmpegPaths paths, VideoInfo info,
        VideoEditRequest req, string outputPath,
        IProgress<VideoProgress>? progress = null, CancellationToken ct = default,
        Action<Process>? onStarted = null)
    {
        if (!req.HasTrim && req.NormalizedTurns == 0)
            throw new VideoException(Loc.L("没有要导出的修改。"));
        VideoOutput.EnsureWritable(outputPath);

        var extension = Path.GetExtension(outputPath);
        var trim = ResolveTrim(info, req);
        var totalSeconds = trim is { } t && !double.IsPositiveInfinity(t.Duration)
            ? t.Duration : info.DurationSeconds;
        var partial = VideoOutput.PartialPathFor(outputPath);
        var args = EditArguments(info, req, extension, partial);
        await RunToFileAsync(paths, args, partial, outputPath, totalSeconds,
            Loc.L("视频另存失败。"), progress, ct, onStarted);
        return outputPath;
    }

    /// <summary>The FFmpeg arguments that grab one frame as a PNG.</summary>
    public static List<string> FrameArguments(string source, double seconds, string outputPath)
        => ["-hide_banner", "-y",
            "-ss", FfmpegProcess.FormatSeconds(Math.Max(0, seconds)),
            "-i", source, "-map", "0:V:0", "-frames:v", "1",
            "-c:v", "png", "-update", "1",
            "-f", "image2", outputPath];

    /// <summary>
    /// Grabs the single frame at <paramref name="seconds"/> as a PNG at
    /// <paramref name="outputPath"/>. There is no progress stream to watch; the
    /// run is limited to a minute.
    /// </summary>
    public static async Task<string> CaptureFrameAsync(FfmpegPaths paths, string source, double seconds,
        string outputPath, CancellationToken ct = default)
    {
        if (!double.IsFinite(seconds) || seconds < 0)
            throw new VideoException(Loc.L("截帧时间不对。"));
        VideoOutput.EnsureWritable(outputPath);
        var partial = VideoOutput.PartialPathFor(outputPath);
        var result = await FfmpegProcess.RunAsync(paths.FfmpegExe,
            FrameArguments(source, seconds, partial), null, ct,
            TimeSpan.FromSeconds(60), null, false);
        if (result.WasCancelled) { VideoOutput.TryDelete(partial); throw new OperationCanceledException(ct); }
        if (result.ExitCode != 0 || result.TimedOut)
        {
            VideoOutput.TryDelete(partial);
            throw new VideoException(Loc.L("截帧失败。"), result.StdErrTail(20));
        }
        // A time past the decodable end yields exit 0 and no frame.
        if (!File.Exists(partial) || new FileInfo(partial).Length == 0)
        {
            VideoOutput.TryDelete(partial);
            throw new VideoException(Loc.L("这个时间点没有画面。"), result.StdErrTail(20));
        }
        VideoOutput.Commit(partial, outputPath);
        return outputPath;
    }

    internal static async Task RunToFileAsync(FfmpegPaths paths, IReadOnlyList<string> args,
        string partial, string outputPath, double totalSeconds, string failureMessage,
        IProgress<VideoProgress>? progress, CancellationToken ct, Action<Process>? onStarted)
    {
        var parser = new FfmpegProgressParser(totalSeconds);
        ProcessResult result;
        try
        {
            result = await FfmpegProcess.RunAsync(paths.FfmpegExe, args,
                line => { if (parser.Feed(line) is { } p) progress?.Report(p); },
                ct, null, onStarted, false);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            VideoOutput.TryDelete(partial);
            throw;
        }

        if (result.WasCancelled) { VideoOutput.TryDelete(partial); throw new OperationCanceledException(ct); }
        if (result.ExitCode != 0 || !File.Exists(partial))
        {
            VideoOutput.TryDelete(partial);
            throw new VideoException(failureMessage, result.StdErrTail(20));
        }
        VideoOutput.Commit(partial, outputPath);
    }
}
