/*
 * Lists one directory level as FileEntry records, split into subfolders and files, each sorted
 * with NaturalNameComparer. Scan turns FolderScanOptions into EnumerationOptions and projects
 * every enumerated entry through ToEntry. It maps not-found, access-denied, I/O and argument
 * failures to an error result. Entry builds the same record for a single path without enumerating.
 */
using System.IO.Enumeration;

namespace Cyvobex.Core.Scanning;

public static class FolderScanner
{
    /// <summary>
    /// Scans one directory level (no recursion) and returns its subfolders and files,
    /// each sorted in natural name order.
    /// </summary>
    public static FolderScanResult Scan(string folder, FolderScanOptions? options = null, CancellationToken cancellationToken = default)
    {
        options ??= FolderScanOptions.Default;

        var attributesToSkip = FileAttributes.None;
        // With default options, AttributesToSkip becomes Hidden | System.
        if (!options.IncludeHidden)
            attributesToSkip |= FileAttributes.Hidden;
        if (!options.IncludeSystem)
            attributesToSkip |= FileAttributes.System;

        // IgnoreInaccessible drops unreadable entries instead of failing the scan, and the special
        // directories "." and ".." are excluded.
        var enumOptions = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = true,
            AttributesToSkip = attributesToSkip,
            ReturnSpecialDirectories = false
        };

        var folders = new List<FileEntry>();
        var files = new List<FileEntry>();

        try
        {
            // The resolved full path goes in the success result, while failure results keep the
            // caller's original string.
            var normalized = Path.GetFullPath(folder);
            foreach (var entry in new FileSystemEnumerable<FileEntry>(normalized, ToEntry, enumOptions))
            {
                // Cancellation is checked for each entry, so a large folder can be abandoned
                // mid-enumeration.
                cancellationToken.ThrowIfCancellationRequested();
                (entry.IsDirectory ? folders : files).Add(entry);
            }

            folders.Sort(NaturalNameComparer.Instance);
            files.Sort(NaturalNameComparer.Instance);

            return new FolderScanResult(normalized, folders, files, null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (ex is DirectoryNotFoundException or FileNotFoundException)
        {
            return FolderScanResult.Failed(folder, new FolderScanError(FolderScanErrorKind.NotFound, ex.Message));
        }
        catch (UnauthorizedAccessException ex)
        {
            return FolderScanResult.Failed(folder, new FolderScanError(FolderScanErrorKind.AccessDenied, ex.Message));
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or NotSupportedException)
        {
            // The remaining listed types, such as an ArgumentException from GetFullPath on an
            // empty path, become IoError; other exceptions propagate.
            return FolderScanResult.Failed(folder, new FolderScanError(FolderScanErrorKind.IoError, ex.Message));
        }
    }

    /// <summary>Metadata snapshot of a single path: a file, a folder, or null if missing.</summary>
    public static FileEntry? Entry(string path)
    {
        var file = new FileInfo(path);
        // FileInfo.Exists is false for a directory, so directory paths fall through to
        // DirectoryInfo and are reported with Size 0.
        if (!file.Exists)
        {
            var dir = new DirectoryInfo(path);
            if (!dir.Exists)
                return null;
            return new FileEntry
            {
                Path = dir.FullName,
                Name = dir.Name,
                IsDirectory = true,
                Size = 0,
                ModifiedUtc = dir.LastWriteTimeUtc,
                CreatedUtc = dir.CreationTimeUtc,
                Attributes = dir.Attributes
            };
        }
        return new FileEntry
        {
            Path = file.FullName,
            Name = file.Name,
            IsDirectory = false,
            Size = file.Length,
            ModifiedUtc = file.LastWriteTimeUtc,
            CreatedUtc = file.CreationTimeUtc,
            Attributes = file.Attributes
        };
    }

    /// <summary>
    /// The enumerator calls this for each entry; folders get Size 0, and DateTimeOffset times
    /// become UTC DateTime.
    /// </summary>
    private static FileEntry ToEntry(ref FileSystemEntry e) => new()
    {
        Path = e.ToFullPath(),
        Name = e.FileName.ToString(),
        IsDirectory = e.IsDirectory,
        Size = e.IsDirectory ? 0 : e.Length,
        ModifiedUtc = e.LastWriteTimeUtc.UtcDateTime,
        CreatedUtc = e.CreationTimeUtc.UtcDateTime,
        Attributes = e.Attributes
    };
}
