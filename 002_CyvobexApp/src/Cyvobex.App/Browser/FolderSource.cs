/*
 * Lists one level of a disk folder for the browser; a scan error becomes an empty listing that
 * carries a localized message.
 */
using Cyvobex.Core.Localization;
using Cyvobex.Core.Scanning;

namespace Cyvobex.App.Browser;

/// <summary>The default source: one level of a folder on disk.</summary>
public sealed class FolderSource : IBrowseSource
{
    public bool CanLoad(BrowseLocation location) => location is FolderLocation;

    public BrowseListing Load(BrowseLocation location, CancellationToken cancellationToken)
    {
        // The cast relies on callers having checked CanLoad, which accepts only folder locations.
        FolderScanResult scan = FolderScanner.Scan(((FolderLocation)location).Path, cancellationToken: cancellationToken);
        return scan.Error is { } error
            ? BrowseListing.Failed(Loc.Lf("读取文件夹时出错：{0}", error.Message))
            : new BrowseListing(scan.Subfolders, scan.Files);
    }
}
