/*
 * Compresses a video into an MP4 by probing the source, sizing the output from its display
 * dimensions and a short-side cap, choosing one target bitrate, then running ffmpeg with each
 * working encoder for the chosen codec in turn. CompressAsync chains OutputSize, PlanBitrate and
 * Arguments in that order, and Arguments recomputes the size from the same inputs, so both agree.
 * The first encoder that finishes produces the result, which also lists the encoders that failed
 * before it.
 */
namespace Cyvobex.Core.Video;

using System.Diagnostics;
using System.Globalization;
using Cyvobex.Core.Diagnostics;
using Cyvobex.Core.Localization;

/// <summary>
/// Shrink a video: size it to the display dimensions with a resolution cap, then encode the first video
/// stream plus the audio streams into a fresh MP4.
/// </summary>
public static class VideoCompressor
{
    public const int AudioBitrateKbps = 128;
    /// <summary>
    /// Kvazaar gets frame sizes cut down to multiples of 8, e.g. 854x480 becomes 848x480.
    /// </summary>
    public const string KvazaarCropFilter = "crop=trunc(iw/8)*8:trunc(ih/8)*8";

    public static IReadOnlyList<double> BitrateChoices { get; } = [0, 1, 2, 4, 6, 8, 12, 20];

    public static long RecommendedBitrate(int shortSide, VideoCodec codec)
    {
        // Tiers by the output's short side: 1080 gives 8 Mbps, 720 gives 4 and 480 gives 2. HEVC
        // then takes 60%, so 1080 HEVC is 4_800_000 bps.
        double mbps = shortSide >= 1440 ? 20 : shortSide >= 1000 ? 8 : shortSide >= 700 ? 4 : 2;
        if (codec == VideoCodec.Hevc) mbps *= 0.6;
        return (long)(mbps * 1_000_000);
    }

    public static (int Width, int Height) OutputSize(int displayWidth, int displayHeight, VideoResolution resolution)
    {
        // Rounds to the nearest even value, at least 2, because yuv420p needs even sizes: 853.3
        // gives 854.
        static int Even(double v) => Math.Max(2, (int)Math.Round(v / 2, MidpointRounding.AwayFromZero) * 2);
        double w = Math.Abs(displayWidth), h = Math.Abs(displayHeight);
        double shortSide = Math.Min(w, h);
        double scale = 1;
        // Only downscales. A 1920x1080 source with a 720 cap gets scale 720/1080 and becomes
        // 1280x720, while Original or a source at or below the cap keeps scale 1.
        if (resolution != VideoResolution.Original && shortSide > (int)resolution)
            scale = (int)resolution / shortSide;
        return (Even(w * scale), Even(h * scale));
    }

    public static long PlanBitrate(VideoInfo info, VideoCompressSettings settings, (int W, int H) size)
    {
        long target = settings.BitrateMbps > 0
            ? (long)(settings.BitrateMbps * 1_000_000)
            : RecommendedBitrate(Math.Min(size.W, size.H), settings.Codec);
        // The target never exceeds a known source bitrate, and the result is floored at 1000 bps.
        if (info.VideoBitRate > 0) target = Math.Min(target, info.VideoBitRate);
        return Math.Max(1000, target);
    }

    public static List<string> Arguments(VideoInfo info, VideoCompressSettings settings,
        string encoder, long bitrate, string outputPath)
    {
        var (w, h) = OutputSize(info.DisplayWidth, info.DisplayHeight, settings.Resolution);
        // Rates are passed in kilobits, with maxrate at 1.5x and bufsize at 2x the target, so
        // 4_800_000 bps gives 4800k, 7200k and 9600k.
        long kbps = Math.Max(1, bitrate / 1000);
        string filter = $"scale={w}:{h},setsar=1";
        if (encoder == "libkvazaar") filter += "," + KvazaarCropFilter;
        // 0:V:0 takes the first video stream that is not an attached picture, and 0:a? maps all
        // audio without failing when there is none.
        var a = new List<string> { "-hide_banner", "-y", "-i", info.Path, "-progress", "pipe:1", "-nostats",
            "-map", "0:V:0", "-map", "0:a?",
            "-vf", filter,
            "-c:v", encoder, "-b:v", $"{kbps}k", "-maxrate", $"{kbps * 3 / 2}k", "-bufsize", $"{kbps * 2}k",
            "-pix_fmt", "yuv420p" };
        // Sets a keyframe interval of about two seconds, e.g. 29.97 fps gives 60. It is skipped
        // when the frame rate is unknown.
        if (info.FrameRate > 0)
            a.AddRange(["-g", Math.Max(1, (int)Math.Round(info.FrameRate * 2)).ToString(CultureInfo.InvariantCulture)]);
        if (settings.Codec == VideoCodec.Hevc) a.AddRange(["-tag:v", "hvc1"]);
        a.AddRange(["-c:a", "aac", "-ac", "2", "-ar", "44100", "-b:a", $"{AudioBitrateKbps}k"]);
        a.AddRange(["-movflags", "+faststart", "-f", "mp4", outputPath]);
        return a;
    }

    /// <summary>Run the plan with the encoder ladder. A per-encoder failure falls through to the next;
    /// the job as a whole fails only when every usable encoder has been tried.</summary>
    public static async Task<VideoCompressResult> CompressAsync(
        FfmpegPaths paths, string source, VideoCompressSettings settings, EncoderProbeResult encoders,
        string outputPath, IProgress<VideoProgress>? progress = null, CancellationToken ct = default,
        Action<Process>? onStarted = null)
    {
        var usable = VideoEncoders.Usable(settings.Codec, encoders);
        if (usable.Count == 0)
            throw new VideoException(settings.Codec == VideoCodec.Hevc
                ? Loc.L("这台电脑上没有可用的 HEVC 编码器。")
                : Loc.L("这台电脑上没有可用的 H.264 编码器。"));
        // Writability is checked and the source probed once, before any encoder runs, so every
        // attempt uses the same size and bitrate.
        VideoOutput.EnsureWritable(outputPath);

        var info = await VideoProbe.ProbeAsync(paths, source, ct);
        var size = OutputSize(info.DisplayWidth, info.DisplayHeight, settings.Resolution);
        long bitrate = PlanBitrate(info, settings, size);

        var failed = new List<string>();
        VideoException? last = null;
        foreach (var candidate in usable)
        {
            ct.ThrowIfCancellationRequested();
            var partial = VideoOutput.PartialPathFor(outputPath);
            var args = Arguments(info, settings, candidate.FfmpegName, bitrate, partial);
            try
            {
                await VideoExporter.RunToFileAsync(paths, args, partial, outputPath, info.DurationSeconds,
                    Loc.L("视频压缩失败。"), progress, ct, onStarted);
                long outBytes = new FileInfo(outputPath).Length;
                // Reports the size actually encoded, so with the Kvazaar crop 854x480 is reported
                // as 848x480.
                var actual = candidate.FfmpegName == "libkvazaar" ? (size.Width / 8 * 8, size.Height / 8 * 8) : size;
                return new VideoCompressResult(outputPath, new FileInfo(source).Length, outBytes,
                    candidate.FfmpegName, bitrate, actual.Item1, actual.Item2, failed);
            }
            catch (VideoException ex) when (!File.Exists(outputPath))
            {
                // A failure is swallowed only while no output file exists; otherwise the exception
                // propagates. Recording the name lets the result list the encoders that failed
                // before the one that finished.
                Diag.Warn("video", $"compress: encoder {candidate.FfmpegName} failed on {source}, trying next");
                failed.Add(candidate.FfmpegName);
                last = ex;
            }
        }
        // Every usable encoder failed, so the last encoder's exception is rethrown, with a generic
        // localized message as fallback.
        throw last ?? new VideoException(Loc.L("视频压缩失败。"));
    }
}

public sealed record VideoCompressResult(string Output, long InputBytes, long OutputBytes, string Encoder,
    long VideoBitRate, int Width, int Height, IReadOnlyList<string> FailedEncoders);
