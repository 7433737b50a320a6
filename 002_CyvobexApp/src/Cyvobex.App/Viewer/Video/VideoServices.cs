using System.Diagnostics;
using Cyvobex.App.Services;
using Cyvobex.Core.Localization;
using Cyvobex.Core.Video;
using Microsoft.Win32;

namespace Cyvobex.App.Viewer.Video;

/// <summary>
/// The program's ffmpeg: where it is (the <c>ffmpeg</c> folder beside the program), the
/// remembered encoder probe, and the ffmpeg processes still running, which
/// <see cref="CancelAll"/> ends when the program exits.
/// </summary>
public static class VideoServices
{
    private static readonly CancellationTokenSource exiting = new();
    private static readonly HashSet<Process> running = [];
    private static Task<EncoderProbeResult?>? encoders;

    /// <summary>The bundled ffmpeg; null when the program's ffmpeg folder is missing.</summary>
    public static FfmpegPaths? Paths { get; } = FfmpegPaths.Locate(AppContext.BaseDirectory);

    /// <summary>The encoder probe, remembered per ffmpeg build and display driver.</summary>
    public static EncoderProbeCache ProbeCache { get; } = new(Path.Combine(AppPaths.DataDir, "encoder-probe.json"));

    /// <summary>Cancelled by <see cref="CancelAll"/>; every video job links its token to it.</summary>
    public static CancellationToken ExitToken => exiting.Token;

    /// <summary>Starts the encoder probe in the background (once); the cache answers when it can.</summary>
    public static void StartEncoderProbe() => encoders ??= Task.Run(ProbeEncodersAsync);

    /// <summary>The probe's result; null when ffmpeg is missing or the probe failed.</summary>
    public static Task<EncoderProbeResult?> EncodersAsync()
    {
        StartEncoderProbe();
        return encoders!;
    }

    /// <summary>The ffmpeg paths, or null after telling the user that the ffmpeg folder is missing.</summary>
    public static FfmpegPaths? RequirePaths()
    {
        if (Paths is null)
            Dialogs.Warn(Loc.L("找不到程序自带的 ffmpeg，视频的另存、截帧和压缩都用不了。请重新安装 Cyvobex。"));
        return Paths;
    }

    /// <summary>Keeps a started ffmpeg (the Core's <c>onStarted</c>) until it exits, so CancelAll can end it.</summary>
    public static void Track(Process process)
    {
        lock (running) running.Add(process);
        process.Exited += (_, _) => { lock (running) running.Remove(process); };
    }

    /// <summary>At exit: cancels every video job and ends the ffmpeg processes still running.</summary>
    public static void CancelAll()
    {
        exiting.Cancel();
        Process[] left;
        lock (running) left = [.. running];
        foreach (var process in left)
        {
            try { process.Kill(entireProcessTree: true); }
            catch (Exception) { }       // already gone
        }
        if (left.Length > 0) AppLog.Write("video", $"exit: ended {left.Length} ffmpeg process(es)");
    }

    private static async Task<EncoderProbeResult?> ProbeEncodersAsync()
    {
        if (Paths is not { } paths)
        {
            AppLog.Warn("video", "ffmpeg not found beside " + AppContext.BaseDirectory);
            return null;
        }
        try
        {
            var key = VideoEncoders.BuildEnvironmentKey(await VideoEncoders.FfmpegVersionAsync(paths, ExitToken), DisplayDrivers());
            var (result, fromCache) = await ProbeCache.GetOrProbeAsync(paths, key, ct: ExitToken);
            AppLog.Write("video", $"encoders{(fromCache ? " (cached)" : "")}: "
                + string.Join(", ", result.Entries.Where(e => e.Works).Select(e => e.FfmpegName)));
            return result;
        }
        catch (Exception ex)
        {
            AppLog.Warn("video", "encoder probe failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>The display adapters and their driver versions: a driver change can add or take away a hardware encoder.</summary>
    private static string DisplayDrivers()
    {
        using var adapters = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
        if (adapters is null) return "";
        return string.Join(";", adapters.GetSubKeyNames().Where(n => n.All(char.IsDigit)).Select(n =>
        {
            using var adapter = adapters.OpenSubKey(n);
            return $"{adapter?.GetValue("DriverDesc")} {adapter?.GetValue("DriverVersion")}";
        }));
    }
}
