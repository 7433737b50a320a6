/*
 * Immutable compression options: H264, P1080 and BitrateMbps 0 by default.
 */
namespace Cyvobex.Core.Video;

public sealed record VideoCompressSettings(
    VideoCodec Codec = VideoCodec.H264,
    VideoResolution Resolution = VideoResolution.P1080,
    double BitrateMbps = 0);
