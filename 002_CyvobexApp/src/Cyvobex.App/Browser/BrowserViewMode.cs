namespace Cyvobex.App.Browser;

/// <summary>How the browser lays out its items.</summary>
public enum BrowserViewMode
{
    /// <summary>
    /// Grid comes first, so it is the value of a BrowserViewMode that was never set.
    /// </summary>
    Grid,
    List,
    Details,
}
