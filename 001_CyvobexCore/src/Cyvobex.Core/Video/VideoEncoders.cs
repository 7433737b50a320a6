/*
 * Lists the ffmpeg encoders to try for H.264 and HEVC, hardware ones first and a software encoder
 * last, and finds which ones work by running a short test encode with each. ProbeAllAsync tests
 * every candidate of both codecs one after another and stamps the entries with an environment key
 * and the time. Usable then filters one codec's candidates against that result, keeping the listed
 * order, which is the order CompressAsync tries them in.
 */
namespace Cyvobex.Core.Video;

using Cyvobex.Core.Localization;

public sealed record EncoderCandidate(string FfmpegName, string DisplayName, bool IsHardware);

public sealed record EncoderProbeEntry(string FfmpegName, bool Works, string? FailureSummary);

public sealed record EncoderProbeResult(string EnvironmentKey, DateTime ProbedAtUtc, List<EncoderProbeEntry> Entries)
{
    /// <summary>
    /// Returns true if any entry for that name succeeded, so a name with no entry counts as not
    /// working.
    /// </summary>
    public bool Works(string ffmpegName) => Entries.Any(e => e.FfmpegName == ffmpegName && e.Works);
}

/// <summary>
/// FFmpeg builds ship hardware encoders whether or not the matching GPU exists, so listing is
/// meaningless — only an actual test encode tells us what works. OpenH264/libkvazaar are the universal
/// software fallback for whichever codec the hardware ladder misses.
/// </summary>
public static class VideoEncoders
{
    public static IReadOnlyList<EncoderCandidate> Candidates(VideoCodec codec) => codec switch
    {
        VideoCodec.H264 =>
        [
            new("h264_nvenc", Loc.L("NVIDIA 硬件编码"), true),
            new("h264_qsv", Loc.L("Intel 硬件编码"), true),
            new("h264_amf", Loc.L("AMD 硬件编码"), true),
            new("h264_mf", Loc.L("Windows 系统编码器"), true),
            new("libopenh264", Loc.L("软件编码 (OpenH264)"), false),
        ],
        VideoCodec.Hevc =>
        [
            new("hevc_nvenc", Loc.L("NVIDIA 硬件编码"), true),
            new("hevc_qsv", Loc.L("Intel 硬件编码"), true),
            new("hevc_amf", Loc.L("AMD 硬件编码"), true),
            new("hevc_mf", Loc.L("Windows 系统编码器"), true),
            new("libkvazaar", Loc.L("软件编码 (Kvazaar)"), false),
        ],
        _ => throw new ArgumentOutOfRangeException(nameof(codec)),
    };

    public static IEnumerable<EncoderCandidate> AllCandidates =>
        Candidates(VideoCodec.H264).Concat(Candidates(VideoCodec.Hevc));

    /// <summary>Probe reports, bug reports and cached entries keep the ffmpeg encoder name;
    /// the UI asks for a friendly name.</summary>
    public static string DisplayName(string ffmpegName) =>
        AllCandidates.FirstOrDefault(c => c.FfmpegName == ffmpegName)?.DisplayName ?? ffmpegName;

    public static IReadOnlyList<EncoderCandidate> Usable(VideoCodec codec, EncoderProbeResult result) =>
        Candidates(codec).Where(c => result.Works(c.FfmpegName)).ToList();

    /// <summary>
    /// Encodes 15 frames of a synthetic 640x360 test pattern and sends them to the null muxer, so
    /// no file is written.
    /// </summary>
    public static IReadOnlyList<string> TestArguments(string encoder) =>
    [
        "-hide_banner", "-v", "error", "-nostdin",
        "-f", "lavfi", "-i", "testsrc2=size=640x360:rate=30:duration=1",
        "-frames:v", "15", "-pix_fmt", "yuv420p",
        "-c:v", encoder, "-b:v", "1000k",
        "-f", "null", "-",
    ];

    public static async Task<EncoderProbeEntry> TestAsync(FfmpegPaths paths, string encoder, CancellationToken ct = default)
    {
        var r = await FfmpegProcess.RunAsync(paths.FfmpegExe, TestArguments(encoder),
            null, ct, TimeSpan.FromSeconds(20), null, true);
        // Cancellation is rethrown rather than recorded, so a cancelled probe never marks an
        // encoder as broken.
        if (r.WasCancelled) throw new OperationCanceledException(ct);
        // Success needs exit code 0 within the 20-second limit.
        if (r.ExitCode == 0 && !r.TimedOut) return new(encoder, true, null);
        // The failure summary is a timeout message, otherwise the first non-blank stderr line,
        // otherwise the exit code.
        string summary = r.TimedOut ? Loc.L("探测超时") :
            r.StdErrLines.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l)) ?? Loc.Lf("退出码 {0}", r.ExitCode);
        return new(encoder, false, summary);
    }

    public static async Task<EncoderProbeResult> ProbeAllAsync(FfmpegPaths paths, string environmentKey,
        CancellationToken ct = default)
    {
        var entries = new List<EncoderProbeEntry>();
        // Runs one test at a time over all ten candidates, so if every test times out a full probe
        // takes roughly 200 seconds.
        foreach (var c in AllCandidates)
            entries.Add(await TestAsync(paths, c.FfmpegName, ct));
        return new(environmentKey, DateTime.UtcNow, entries);
    }

    /// <summary>First line of ffmpeg -version, e.g. "ffmpeg version 7.1.1".</summary>
    public static async Task<string> FfmpegVersionAsync(FfmpegPaths paths, CancellationToken ct = default)
    {
        var r = await FfmpegProcess.RunAsync(paths.FfmpegExe, ["-hide_banner", "-version"],
            null, ct, TimeSpan.FromSeconds(10), null, false);
        // Keeps only the first stdout line, and Trim also strips a trailing carriage return left
        // by Windows line endings.
        return r.StdOut.Split('\n').FirstOrDefault()?.Trim() ?? "unknown";
    }

    /// <summary>
    /// Joins the two parts with "||", e.g. version A and fingerprint B give "A||B".
    /// </summary>
    public static string BuildEnvironmentKey(string ffmpegVersion, string gpuDriverFingerprint) =>
        ffmpegVersion + "||" + gpuDriverFingerprint;
}
