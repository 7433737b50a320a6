namespace Cyvobex.Core.Video;

/// <summary>The codec a compressed video is encoded with.</summary>
public enum VideoCodec
{
    H264,
    Hevc,
}
