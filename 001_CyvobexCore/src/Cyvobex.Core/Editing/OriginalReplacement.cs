namespace Cyvobex.Core.Editing;

/// <summary>The result of replacing an original with an edited image.</summary>
/// <param name="OutputPath">The newly written edited image.</param>
/// <param name="TrashedOriginalPath">Where the original was moved, or null when it was not moved.</param>
public sealed record OriginalReplacement(string OutputPath, string? TrashedOriginalPath);
