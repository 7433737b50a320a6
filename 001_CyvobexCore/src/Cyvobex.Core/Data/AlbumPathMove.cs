namespace Cyvobex.Core.Data;

/// <summary>
/// A stored path that album loading resolved to the file's new location.
/// </summary>
public readonly record struct AlbumPathMove(string From, string To)
{
    /// <summary>Inverse moves (To → From), for undo.</summary>
    public static IReadOnlyList<AlbumPathMove> Reverse(IEnumerable<AlbumPathMove> moves) =>
        moves.Reverse().Select(m => new AlbumPathMove(m.To, m.From)).ToList();
}
