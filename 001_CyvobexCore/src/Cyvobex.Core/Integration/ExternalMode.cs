namespace Cyvobex.Core.Integration;

/// <summary>What an external request asks for: open the paths, or start batch processing on them.</summary>
public enum ExternalMode
{
    Open,
    Batch,
    Resize,
    Convert,
}
