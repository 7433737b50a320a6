/*
 * VideoClip is built once and shared by every VideoTests test. It makes a temporary folder with an
 * ffmpeg subfolder laid out as FfmpegPaths.Locate expects, with links to the system binaries, and
 * renders a test clip into it with ffmpeg. The probe, trim, frame capture and encoder tests then
 * run real ffmpeg on that clip. The progress parser and argument builder tests run without it on
 * hand-built inputs. Files that one test writes into the shared folder stay there for later tests.
 */
using System.Buffers.Binary;
using Cyvobex.Core.Video;
using Cyvobex.Tests.Update;

namespace Cyvobex.Tests.Video;

/// <summary>
/// A 4 s, 320×240 testsrc clip (H.264 with a key frame every second, AAC) beside an
/// <c>ffmpeg</c> folder laid out as the program ships it, with links to Debian's ffmpeg.
/// </summary>
public sealed class VideoClip : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("cyvobex-video-").FullName;
    public FfmpegPaths Paths { get; }
    public string Clip => Path.Combine(Dir, "clip.mp4");

    public VideoClip()
    {
        var bin = Directory.CreateDirectory(Path.Combine(Dir, "ffmpeg")).FullName;
        // The links carry the .exe names of the shipped layout, and Linux runs a link to an
        // executable whatever its name.
        File.CreateSymbolicLink(Path.Combine(bin, "ffmpeg.exe"), "/usr/bin/ffmpeg");
        File.CreateSymbolicLink(Path.Combine(bin, "ffprobe.exe"), "/usr/bin/ffprobe");
        Paths = FfmpegPaths.Locate(Dir)!;
        // The constructor cannot await, so it waits on the task. With 25 frames per second and -g
        // 25, there is a key frame at every whole second, which the stream-copy trim below relies
        // on.
        var made = FfmpegProcess.RunAsync(Paths.FfmpegExe,
        [
            "-v", "error", "-f", "lavfi", "-i", "testsrc=size=320x240:rate=25:duration=4",
            "-f", "lavfi", "-i", "sine=frequency=440:duration=4",
            "-c:v", "libx264", "-g", "25", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", Clip,
        ]).GetAwaiter().GetResult();
        // If ffmpeg fails, the fixture throws and every test in the class fails with it.
        Assert.Equal(0, made.ExitCode);
    }

    public void Dispose() => Directory.Delete(Dir, recursive: true);
}

/// <summary>
/// IClassFixture builds one VideoClip for the whole class and disposes it after the last test.
/// </summary>
public sealed class VideoTests(VideoClip clip) : IClassFixture<VideoClip>
{
    [Fact]
    public async Task ProbeReadsTheClip()
    {
        var info = await VideoProbe.ProbeAsync(clip.Paths, clip.Clip);
        Assert.Equal((320, 240, "h264"), (info.DisplayWidth, info.DisplayHeight, info.VideoCodec));
        Assert.Equal(4, info.DurationSeconds, 1);
        Assert.Equal(25, info.FrameRate, 3);
        Assert.Equal(["aac"], info.AudioCodecs);
    }

    [Fact]
    public async Task TrimWritesTheSpanBesideTheSource()
    {
        var info = await VideoProbe.ProbeAsync(clip.Paths, clip.Clip);
        // The output name sits beside the source, and its extension is chosen from the probe
        // result.
        var output = VideoOutput.TrimmedPath(clip.Clip, VideoExporter.OutputExtension(info));
        var reports = new List<VideoProgress>();
        // As EditArguments shows below, the request's first two values are the start and the
        // length, so this keeps seconds 1 to 3.
        await VideoExporter.ExportAsync(clip.Paths, info, new VideoEditRequest(1, 2), output, new SyncProgress<VideoProgress>(reports.Add));

        var trimmed = await VideoProbe.ProbeAsync(clip.Paths, output);
        Assert.Equal(2, trimmed.DurationSeconds, 0.3);           // a stream copy: audio frames overhang a little
        Assert.Equal(".mp4", Path.GetExtension(output));
        Assert.True(reports[^1].IsEnd);
        Assert.Empty(Directory.GetFiles(clip.Dir, "*" + VideoOutput.PartialExtension));
        // the name is taken now: the next trim gets its own, and a commit onto it is refused
        Assert.NotEqual(output, VideoOutput.TrimmedPath(clip.Clip, "mp4"));
        // The first export now occupies output, so a second export aimed at the same path must
        // throw.
        await Assert.ThrowsAsync<VideoException>(() =>
            VideoExporter.ExportAsync(clip.Paths, info, new VideoEditRequest(0, 1), output));
    }

    [Fact]
    public async Task CaptureFrameWritesAPngOfTheVideoSize()
    {
        var output = await VideoExporter.CaptureFrameAsync(clip.Paths, clip.Clip, 2, VideoOutput.FramePath(clip.Clip, 2));
        var header = File.ReadAllBytes(output).AsSpan(0, 24);
        // A PNG starts with byte 0x89 followed by the ASCII letters PNG, so bytes 1 to 3 spell
        // PNG.
        Assert.True(header[1..4].SequenceEqual("PNG"u8));
        // After the 8-byte signature come the IHDR chunk's 4-byte length and 4-byte type, so the
        // big-endian width and height sit at offsets 16 and 20.
        Assert.Equal((320, 240), (BinaryPrimitives.ReadInt32BigEndian(header[16..]), BinaryPrimitives.ReadInt32BigEndian(header[20..])));

        // past the end ffmpeg exits 0 without a frame: refused, nothing left behind
        var late = VideoOutput.FramePath(clip.Clip, 60);
        // Second 60 lies well past the clip's 4 seconds.
        await Assert.ThrowsAsync<VideoException>(() => VideoExporter.CaptureFrameAsync(clip.Paths, clip.Clip, 60, late));
        Assert.False(File.Exists(late));
    }

    [Fact]
    public void ProgressParserFollowsOutTimeAndHoldsBelowOneUntilTheEnd()
    {
        // The parser is given the probed length of 4 seconds.
        var parser = new FfmpegProgressParser(4);
        // Each key only updates state, and nothing is reported until a progress line closes the
        // block.
        Assert.Null(parser.Feed("out_time_us=1000000"));
        // One second out of four gives 0.25.
        Assert.Equal(0.25, parser.Feed("progress=continue")!.Fraction);
        // The end report below gives 5 seconds, so this key is read in the same unit as
        // out_time_us.
        parser.Feed("out_time_ms=5000000");                       // past the probed length
        // Five out of four would be 1.25, which is held at 0.999 so that only progress=end reports
        // completion.
        Assert.Equal(0.999, parser.Feed("progress=continue")!.Fraction);
        // The end report gives a fraction of 1, the last time seen (5 seconds), and the end flag.
        Assert.Equal(new VideoProgress(1, 5, true), parser.Feed("progress=end"));
        // With a length of 0 the fraction stays 0 rather than being divided out.
        Assert.Equal(0, new FfmpegProgressParser(0).Feed("progress=continue")!.Fraction);   // unknown length
    }

    [Fact]
    public void CompressArgumentsScaleTheDisplaySizeAndTagHevc()
    {
        // a portrait phone clip: stored 1920×1080 turned 90°, shown 1080×1920
        var info = new VideoInfo("in.mov", 10, 1920, 1080, 90, "h264", 50_000_000, 1, 30, 1, ["aac"], "mov");
        var settings = new VideoCompressSettings(VideoCodec.Hevc, VideoResolution.P720);
        // The target size is computed from the display size of 1080×1920, so the 720p limit gives
        // a portrait 720×1280.
        var bitrate = VideoCompressor.PlanBitrate(info, settings, VideoCompressor.OutputSize(1080, 1920, settings.Resolution));
        var args = VideoCompressor.Arguments(info, settings, "libkvazaar", bitrate, "out.mp4");

        Assert.Equal(2_400_000, bitrate);                          // 4 Mbps for 720p, ×0.6 for HEVC
        Assert.Equal("scale=720:1280,setsar=1," + VideoCompressor.KvazaarCropFilter, args[args.IndexOf("-vf") + 1]);
        // The maxrate is 1.5 times the target rate: 2400k × 1.5 = 3600k.
        Assert.Equal(["-b:v", "2400k", "-maxrate", "3600k"], args.Skip(args.IndexOf("-b:v")).Take(4));
        Assert.Equal("60", args[args.IndexOf("-g") + 1]);
        // hvc1 is the MP4 sample entry tag for HEVC.
        Assert.Equal("hvc1", args[args.IndexOf("-tag:v") + 1]);
        Assert.Equal("out.mp4", args[^1]);
    }

    [Fact]
    public void EditArgumentsSeekTurnAndCopy()
    {
        var info = new VideoInfo("in.mp4", 10, 640, 480, 90, "hevc", 0, 1, 30, 0, [], "mov");
        // The request is a start of 2.5 seconds, a length of 3 seconds and a turn of 1; with the
        // clip's 90 this is expected to give an input rotation of 180.
        var args = VideoExporter.EditArguments(info, new VideoEditRequest(2.5, 3, 1), "mp4", "out.mp4");
        // -ss and -display_rotation come before -i, so ffmpeg applies them to the input: it seeks
        // there and overrides the rotation without re-encoding.
        Assert.Equal(["-hide_banner", "-y", "-ss", "2.500000", "-display_rotation", "180", "-i", "in.mp4"], args.Take(8));
        // Even in a stream copy, the HEVC source gets the hvc1 tag, and the container is named
        // explicitly.
        Assert.Equal(["-c", "copy", "-t", "3.000", "-tag:v", "hvc1", "-f", "mp4", "out.mp4"], args.Skip(args.IndexOf("-c")));
        // A start of 12 seconds lies past the clip's 10 seconds, so building the arguments throws.
        Assert.Throws<VideoException>(() => VideoExporter.EditArguments(info, new VideoEditRequest(12), "mp4", "out.mp4"));
    }

    [Fact]
    public async Task EncoderProbeHereFindsNoEncoderAndIsRemembered()
    {
        var cache = new EncoderProbeCache(Path.Combine(clip.Dir, "cache", "encoders.json"));
        // The key combines the ffmpeg version with a label, and the cache answers only for that
        // exact key.
        var key = VideoEncoders.BuildEnvironmentKey(await VideoEncoders.FfmpegVersionAsync(clip.Paths), "test");
        var (result, fromCache) = await cache.GetOrProbeAsync(clip.Paths, key);

        // Debian's ffmpeg has no libopenh264/libkvazaar, no Windows encoders, and no GPU here
        Assert.False(fromCache);
        // There is one entry for each candidate, in the candidates' order, even though none works.
        Assert.Equal(VideoEncoders.AllCandidates.Select(c => c.FfmpegName), result.Entries.Select(e => e.FfmpegName));
        Assert.All(result.Entries, e => Assert.False(e.Works));
        // The second call with the same key is answered from the file written by the first.
        Assert.True((await cache.GetOrProbeAsync(clip.Paths, key)).FromCache);
        Assert.Null(cache.Load(key + "x"));

        var output = Path.Combine(clip.Dir, "compressed.mp4");
        // With no working encoder in the probe result, compression throws and leaves no output
        // file.
        await Assert.ThrowsAsync<VideoException>(() =>
            VideoCompressor.CompressAsync(clip.Paths, clip.Clip, new VideoCompressSettings(), result, output));
        Assert.False(File.Exists(output));
    }
}
