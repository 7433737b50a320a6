namespace Cyvobex.Core.Video;

/// <summary>The resolution cap of a compressed video; the value is the short side in pixels.</summary>
public enum VideoResolution
{
    /// <summary>Keep the source's size.</summary>
    Original = 0,
    P480 = 480,
    P720 = 720,
    P1080 = 1080,
    P1440 = 1440,
}
