/*
 * Fans file removals, restores and moves out to any subscribers through plain events, passing the
 * caller's list unchanged.
 */
namespace Cyvobex.App.Shell;

/// <summary>移动:<c>From→To</c>。</summary>
public sealed record FileMove(string From, string To);

/// <summary>文件删除/恢复/移动事件的薄扇出;空列表不广播。</summary>
public sealed class FileEventHub
{
    public event Action<IReadOnlyList<string>>? Removed;
    public event Action<IReadOnlyList<string>>? Restored;
    public event Action<IReadOnlyList<FileMove>>? Moved;

    /// <summary>
    /// Subscribers run synchronously on the raising thread.
    /// </summary>
    public void RaiseRemoved(IReadOnlyList<string> paths) { if (paths.Count > 0) Removed?.Invoke(paths); }
    public void RaiseRestored(IReadOnlyList<string> paths) { if (paths.Count > 0) Restored?.Invoke(paths); }
    public void RaiseMoved(IReadOnlyList<FileMove> moves) { if (moves.Count > 0) Moved?.Invoke(moves); }
}
