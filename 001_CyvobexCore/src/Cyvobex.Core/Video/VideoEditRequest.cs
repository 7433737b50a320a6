namespace Cyvobex.Core.Video;

/// <summary>
/// What the user asked for. Every member is optional and the default value
/// describes a whole-file stream copy.
/// </summary>
public sealed record VideoEditRequest(
    double? TrimStart = null,
    double? TrimDuration = null,
    int QuarterTurns = 0)
{
    /// <summary>Either one asks for a trim. A missing duration means "to the end".</summary>
    public bool HasTrim => TrimStart is not null || TrimDuration is not null;

    /// <summary><see cref="QuarterTurns"/> reduced to 0..3.</summary>
    public int NormalizedTurns => ((QuarterTurns % 4) + 4) % 4;
}
