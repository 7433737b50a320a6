using System.Text.Json;

namespace Cyvobex.Core.Video;

/// <summary>
/// The <c>-encoders</c> list plus one real test encode per entry, remembered.
/// <para>
/// Both results are a fixed property of the FFmpeg binary, so the encoder look-up
/// runs once per binary build, not once per export.
/// </para>
/// <para>
/// Keyed by <see cref="EncoderProbeResult.EnvironmentKey"/>: a different environment
/// key invalidates the entry and the next caller probes again. Unreadable or
/// unwritable caches behave as a miss and never fail an export.
/// </para>
/// </summary>
public sealed class EncoderProbeCache
{
    private readonly string _filePath;

    public EncoderProbeCache(string filePath)
    {
        _filePath = filePath;
    }

    /// <summary>The cached result for <paramref name="environmentKey"/>, or <c>null</c>.</summary>
    public EncoderProbeResult? Load(string environmentKey)
    {
        try
        {
            if (!File.Exists(_filePath)) return null;
            var cached = JsonSerializer.Deserialize<EncoderProbeResult>(File.ReadAllText(_filePath));
            return cached is not null && cached.EnvironmentKey == environmentKey ? cached : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Remember <paramref name="result"/>. A failed write is not an error.</summary>
    public void Save(EncoderProbeResult result)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(result, Json));
        }
        catch (Exception) { }
    }

    /// <summary>
    /// The cached result when its key matches, otherwise a fresh probe that is
    /// remembered before it is returned.
    /// </summary>
    public async Task<(EncoderProbeResult Result, bool FromCache)> GetOrProbeAsync(
        FfmpegPaths paths, string environmentKey, bool forceReprobe = false, CancellationToken ct = default)
    {
        if (!forceReprobe && Load(environmentKey) is { } cached) return (cached, true);
        var fresh = await VideoEncoders.ProbeAllAsync(paths, environmentKey, ct);
        Save(fresh);
        return (fresh, false);
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
