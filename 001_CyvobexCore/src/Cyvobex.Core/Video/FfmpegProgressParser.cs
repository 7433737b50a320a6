/*
 * Turns ffmpeg's key=value progress lines into VideoProgress snapshots: time keys update the
 * stored position, and each "progress" key emits a record. Fraction is processed/total, capped at
 * 0.999 until "end" so that only the final block reports 1. With a total of 0 or less it stays 0
 * until end.
 */
namespace Cyvobex.Core.Video;

public sealed record VideoProgress(double Fraction, double ProcessedSeconds, bool IsEnd);

public sealed class FfmpegProgressParser
{
    private readonly double _totalSeconds;
    private double _processed;

    public FfmpegProgressParser(double totalSeconds)
    {
        _totalSeconds = totalSeconds;
    }

    public VideoProgress? Feed(string line)
    {
        var eq = line.IndexOf('=');
        // eq <= 0 rejects lines with no '=' and lines that start with one.
        if (eq <= 0) return null;

        var key = line[..eq].Trim();
        var value = line[(eq + 1)..].Trim();

        switch (key)
        {
            // ffmpeg writes out_time_ms in microseconds as well
            case "out_time_us":
            case "out_time_ms":
                if (long.TryParse(value, out var micros) && micros >= 0)
                    _processed = micros / 1e6;
                return null;

            case "progress":
                var isEnd = value == "end";
                var fraction = _totalSeconds > 0
                    ? Math.Clamp(_processed / _totalSeconds, 0, isEnd ? 1 : 0.999)
                    : (isEnd ? 1 : 0);
                return new VideoProgress(fraction, _processed, isEnd);

            default:
                return null;
        }
    }
}
