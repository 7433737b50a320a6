namespace Cyvobex.App.Browser;

/// <summary>Lists a kind of <see cref="BrowseLocation"/>. <see cref="Load"/> runs on
/// a pool thread and must not touch the UI.</summary>
public interface IBrowseSource
{
    /// <summary>
    /// Lets a caller choose a source; Load may assume it was true.
    /// </summary>
    bool CanLoad(BrowseLocation location);

    BrowseListing Load(BrowseLocation location, CancellationToken cancellationToken);
}
