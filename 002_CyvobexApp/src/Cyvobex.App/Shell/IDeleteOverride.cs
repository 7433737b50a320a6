using Cyvobex.App.Browser;

namespace Cyvobex.App.Shell;

/// <summary>An extension's own Delete for the locations it owns (an album asks
/// whether to remove from the album or recycle the files).</summary>
public interface IDeleteOverride
{
    bool Handles(BrowseLocation location);

    Task DeleteAsync(IReadOnlyList<BrowserItem> items);
}
