/*
 * Holds one directory level's subfolders and files, or an error; Failed pairs the error with empty
 * lists.
 */
namespace Cyvobex.Core.Scanning;

public sealed record FolderScanResult(
    string Folder,
    IReadOnlyList<FileEntry> Subfolders,
    IReadOnlyList<FileEntry> Files,
    FolderScanError? Error)
{
    public static FolderScanResult Failed(string folder, FolderScanError error) =>
        new(folder, Array.Empty<FileEntry>(), Array.Empty<FileEntry>(), error);
}
