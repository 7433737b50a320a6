namespace Cyvobex.Core.Licensing;

/// <summary>What a Pro prompt is about (<see cref="ProFeatures"/> words each).</summary>
public enum ProFeature
{
    /// <summary>
    /// ProFeatures words each member, so a new member needs its wording there.
    /// </summary>
    Crop,
    Adjust,
    Markup,
    Watermark,
    Batch,
    VideoEdit,
    FrameCapture,
    Albums,
    MapLocation,
    /// <summary>No single feature: the general Pro offer (the settings' licence section).</summary>
    Export,
}
