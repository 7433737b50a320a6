namespace Cyvobex.Core.FileOps;

/// <summary>
/// Items sent to the recycle bin, split by what happened.
/// </summary>
public sealed class RecycleResult
{
    /// <summary>Items the recycle bin now holds.</summary>
    public List<RecycledItem> Recycled { get; } = new();
    /// <summary>
    /// Items that could not be recycled, each with its path, kind of error and message.
    /// </summary>
    public List<FileOpFailure> Failed { get; } = new();

    /// <summary>Items the call did not get to.</summary>
    public List<string> NotStarted { get; } = new();
}

/// <summary>
/// Items put back out of the recycle bin, split the same way.
/// </summary>
public sealed class PutBackResult
{
    /// <summary>
    /// Paths now back at their original location.
    /// </summary>
    public List<string> Restored { get; } = new();
    public List<FileOpFailure> Failed { get; } = new();
}
