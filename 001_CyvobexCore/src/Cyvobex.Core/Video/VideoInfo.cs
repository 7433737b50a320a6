using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Cyvobex.Core.Localization;

namespace Cyvobex.Core.Video;

/// <summary>Metadata for a video — taken with bundled FFmpeg's <c>ffprobe</c>.</summary>
/// <remarks>
///   <para><see cref="RotationClockwise"/> uses the same convention as <see cref="Cyvobex.Core.Imaging.ExifOrientation"/> — on disk the picture sits rotated by this many degrees *clockwise*. The player uses it to physically rotate the frame, the renderer passes it on as the <c>rotate</c> video filter, so video and photo rotation agree.</para>
///   <para><see cref="AudioCodecs"/> is the list of audio streams (one entry per stream) — used only for notifications: AVFoundation on macOS can't open formats like WMV, and we tell the user about it instead of doing nothing silently.</para>
/// </remarks>
public sealed record VideoInfo(
	string Path,
	double DurationSeconds,        // 0 means unknown
	int Width,                     // pixels per the codec header — not the same as displayed after rotation
	int Height,
	int RotationClockwise,         // 0/90/180/270, clockwise
	string VideoCodec,             // "h264" / "hevc" / "av1" ...
	long VideoBitRate,             // 0 means unknown
	double SampleAspectRatio,      // 1.0 = square pixels; DVDs use 8/9 etc
	double FrameRate,              // frames per second
	int AudioStreamCount,
	IReadOnlyList<string> AudioCodecs,  // per audio stream: "aac" / "wmav2" ...
	string FormatName)             // container, e.g. "mov,mp4,m4a,3gp,3g2,mj2"
{
	/// <summary>Rotation swaps width and height.</summary>
	private bool QuarterTurned => RotationClockwise is 90 or 270;

	/// <summary>Width in pixels multiplied by SampleAspectRatio — when ≠ 1 the video's actual screen width differs from Width (DVD's <c>720×480</c> with 8/9 SAR is effectively 640 wide). Exposed as <see cref="DisplayWidth"/>.</summary>
	private int SquareWidth => SampleAspectRatio > 0 && Math.Abs(SampleAspectRatio - 1.0) > 0.001
		? (int)Math.Round(Width * SampleAspectRatio)
		: Width;

	/// <summary>The size the user sees — rotation and SAR applied.</summary>
	public int DisplayWidth => QuarterTurned ? Height : SquareWidth;
	/// <summary>
	/// A quarter turn moves the SAR-corrected width onto the vertical axis. For example, 720×480
	/// with SAR 8/9 rotated 90 displays as 480×640.
	/// </summary>
	public int DisplayHeight => QuarterTurned ? SquareWidth : Height;
}

/// <summary>Reads video metadata by running the bundled <c>ffprobe</c>. The central failure point of the entire video support chain — a file that reads fine here is almost guaranteed to open with AVFoundation/MediaFoundation/FFmpeg; conversely, if this fails, trying anything else is pointless.</summary>
public static class VideoProbe
{
	/// <summary>ffprobe arguments: only errors on stderr, and the container (format) plus every stream printed as JSON.</summary>
	public static IReadOnlyList<string> Arguments(string file) =>
	[
		"-v", "error",
		"-print_format", "json",
		"-show_format",
		"-show_streams",
		file,
	];

	/// <summary>Reading metadata on a normal video takes tens of ms; 30 s is already well into "stuck".</summary>
	public static readonly System.TimeSpan Timeout = System.TimeSpan.FromSeconds(30);

	public static async Task<VideoInfo> ProbeAsync(FfmpegPaths paths, string file, CancellationToken ct = default)
	{
		if (!File.Exists(file))
			throw new VideoException(Loc.L("找不到这个视频文件。"), file);

		var result = await FfmpegProcess
			.RunAsync(paths.FfprobeExe, Arguments(file), cancellationToken: ct, timeout: Timeout);
		// Cancellation is checked before timeout so a cancelled run surfaces as
		// OperationCanceledException, never as a VideoException.
		if (result.WasCancelled) throw new OperationCanceledException(ct);
		if (result.TimedOut)
			throw new VideoException(Loc.L("读取视频信息超时。"), file);

		// Because of "-v error", the stderr tail holds only ffprobe's error lines.
		if (result.ExitCode != 0)
			throw new VideoException(
				Loc.L("读不出这个视频的信息（编码不支持，或扩展名和实际格式不符、文件已损坏）。"),
				result.StdErrTail());

		return Parse(file, result.StdOut)
		       ?? throw new VideoException(Loc.L("文件里没有视频轨道。"), file);
	}

	/// <summary>Pure parsing — split out, makes the tests cheap.</summary>
	public static VideoInfo? Parse(string file, string json)
	{
		// Every value is copied out as a string or number before return, so nothing in the result
		// depends on the disposed document.
		using var doc = JsonDocument.Parse(json);

		// When "format" is missing this stays a default element (Undefined), and Str and Dbl then
		// give null and 0.
		var format = doc.RootElement.TryGetProperty("format", out var fmt) && fmt.ValueKind == JsonValueKind.Object
			? fmt
			: default;
		var streams = doc.RootElement.TryGetProperty("streams", out var arr) && arr.ValueKind == JsonValueKind.Array
			? arr.EnumerateArray().ToList()
			: new List<JsonElement>();

		JsonElement? video = null;
		var audioCodecs = new List<string>();
		foreach (var st in streams)
		{
			var type = Str(st, "codec_type");
			if (type == "audio")
				audioCodecs.Add(Str(st, "codec_name") ?? "");
			else if (type == "video" && video is null && !IsAttachedPic(st))
				video = st;
		}
		// This happens for audio-only files or ones whose only video is cover art; ProbeAsync
		// reports it as having no video track.
		if (video is not { } v) return null;

		double duration = Dbl(format, "duration");
		if (duration <= 0) duration = Dbl(v, "duration");          // Some MKVs put it on the stream.
		long bitRate = (long)Dbl(v, "bit_rate");
		// Stream and format values of 0 or below both mean unknown, and the fallback keeps that
		// meaning.
		if (bitRate <= 0) bitRate = (long)Dbl(format, "bit_rate");  // MKV/AV1 often leaves the stream level unpopulated.

		return new VideoInfo(
			Path: file,
			DurationSeconds: Math.Max(0, duration),
			Width: (int)Dbl(v, "width"),
			Height: (int)Dbl(v, "height"),
			RotationClockwise: ClockwiseFromFfprobe(Rotation(v)),
			VideoCodec: Str(v, "codec_name") ?? "",
			VideoBitRate: Math.Max(0, bitRate),
			SampleAspectRatio: Ratio(Str(v, "sample_aspect_ratio")),
			FrameRate: Ratio(Str(v, "avg_frame_rate")),
			AudioStreamCount: audioCodecs.Count,
			AudioCodecs: audioCodecs,
			FormatName: format.ValueKind == JsonValueKind.Object ? Str(format, "format_name") ?? "" : ""
		);
	}

	/// <summary>Convert ffprobe's counter clockwise rotation into this app's clockwise convention.</summary>
	public static int ClockwiseFromFfprobe(double ccwDegrees)
	{
		// NaN or infinity counts as no rotation.
		if (!double.IsFinite(ccwDegrees)) return 0;
		// Dividing by -90 turns ccw degrees into clockwise quarter turns, and the "+ 4) % 4" folds
		// C#'s negative remainder back into 0..3. So -90 ccw gives 90, 90 ccw gives -1 and then
		// 270, and odd angles snap to the nearest quarter turn.
		return (((int)Math.Round(ccwDegrees / -90.0) % 4) + 4) % 4 * 90;
	}

	/// <summary>Newer ffprobe reports rotation in the stream's side data (counter clockwise), older ones as <c>tags.rotate</c> (clockwise); both are returned counter clockwise.</summary>
	private static double Rotation(JsonElement stream)
	{
		// Side data wins over tags whenever both are present, and the first entry holding a
		// numeric rotation is the one used.
		if (stream.TryGetProperty("side_data_list", out var sides) && sides.ValueKind == JsonValueKind.Array)
			foreach (var sd in sides.EnumerateArray())
				if (sd.TryGetProperty("rotation", out var r) && r.ValueKind == JsonValueKind.Number)
					return r.GetDouble();
		if (stream.TryGetProperty("tags", out var tags) && tags.ValueKind == JsonValueKind.Object
		                                                && tags.TryGetProperty("rotate", out var rot)
		                                                && rot.ValueKind == JsonValueKind.String
		                                                && double.TryParse(rot.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var deg))
			return -deg;
		return 0;
	}

	/// <summary>This is the "one image per cover-art video" kind — it reports itself as video but decoding produces one still frame. If we accepted it, the player would treat it as a very short, un-playable video.</summary>
	private static bool IsAttachedPic(JsonElement st)
	{
		return st.TryGetProperty("disposition", out var d) && d.ValueKind == JsonValueKind.Object
		       && d.TryGetProperty("attached_pic", out var ap) && ap.ValueKind == JsonValueKind.Number
		       && ap.GetInt32() == 1;
	}

	private static string? Str(JsonElement e, string name) =>
		e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
			? p.GetString() : null;

	/// <summary>ffprobe prints many numbers as JSON strings, and "N/A" where a value is unknown — accept both numbers and strings; anything unparsable counts as 0.</summary>
	private static double Dbl(JsonElement e, string name)
	{
		if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var p)) return 0;
		if (p.ValueKind == JsonValueKind.Number) return p.GetDouble();
		return p.ValueKind == JsonValueKind.String
		       && double.TryParse(p.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v)
			? v : 0;
	}

	/// <summary>ffprobe prints rational numbers as "num/den" (e.g. "30000/1001", or "8:9" for SAR) — parse them ourselves, since float.TryParse doesn't accept that format.</summary>
	private static double Ratio(string? text)
	{
		if (string.IsNullOrEmpty(text)) return 0;
		var parts = text.Split('/', ':');
		if (parts.Length != 2) return 0;
		if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var a)) return 0;
		// A zero denominator gives 0 instead of infinity or NaN, so an avg_frame_rate of "0/0"
		// reads as unknown.
		if (!double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var b) || b == 0) return 0;
		return a / b;
	}
}
