namespace Cyvobex.Core.FileOpsUi;

/// <summary>An item that now lives at <paramref name="To"/> instead of <paramref name="From"/>.</summary>
public sealed record PathMove(string From, string To);

/// <summary>What a file operation changed on disk, so the UI can patch its view without rereading it.</summary>
public sealed record FileChanges
{
    /// <summary>Paths that left their folder (recycled or deleted).</summary>
    public IReadOnlyList<string> Removed { get; init; } = [];
    public IReadOnlyList<PathMove> Moved { get; init; } = [];
    public IReadOnlyList<string> Created { get; init; } = [];
    /// <summary>Paths put back where they were.</summary>
    public IReadOnlyList<string> Restored { get; init; } = [];

    public static FileChanges Empty { get; } = new();

    /// <summary>Every path that appeared: created, moved to and restored.</summary>
    public IReadOnlyList<string> Appeared => [.. Created, .. Moved.Select(m => m.To), .. Restored];
}
