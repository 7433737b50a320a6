using Cyvobex.Core.Scanning;

namespace Cyvobex.App.Browser;

/// <summary>What a source lists for a location: its folders and files, or the
/// message that says why it could not be read.</summary>
public sealed record BrowseListing(IReadOnlyList<FileEntry> Folders, IReadOnlyList<FileEntry> Files, string? Error = null)
{
    /// <summary>
    /// The folder and file lists are empty so nothing is shown alongside the error text.
    /// </summary>
    public static BrowseListing Failed(string error) => new([], [], error);
}
