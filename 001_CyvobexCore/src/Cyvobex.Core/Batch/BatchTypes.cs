namespace Cyvobex.Core.Batch;

/// <summary>What a batch run did.</summary>
/// <param name="Results">One result per finished item, in source order.</param>
/// <param name="Cancelled">The run stopped before every item was done.</param>
/// <param name="Total">How many items the run was given.</param>
public sealed record BatchSummary(IReadOnlyList<BatchItemResult> Results, bool Cancelled, int Total);

/// <summary>Progress of a batch run: <paramref name="Done"/> of <paramref name="Total"/>, the last file finished.</summary>
public sealed record BatchProgress(int Done, int Total, string FileName);

/// <summary>How a batch resizes.</summary>
public enum BatchResizeMode
{
    None,
    LongEdge,
    Width,
    Height,
    Percent,
}

/// <summary>Where batch outputs go.</summary>
public enum BatchDestination
{
    OriginalFolder,
    CustomFolder,
}

/// <summary>What happens to the original when outputs go to its folder.</summary>
public enum BatchOriginalMode
{
    /// <summary>The output takes the original's place; the original goes to the recycle bin.</summary>
    Replace,

    /// <summary>The output is written beside the original under a free name.</summary>
    KeepBoth,
}
