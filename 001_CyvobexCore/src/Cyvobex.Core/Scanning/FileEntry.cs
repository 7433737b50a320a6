using System.IO;

namespace Cyvobex.Core.Scanning;

public sealed record FileEntry
{
    public required string Path { get; init; }
    public required string Name { get; init; }
    public required bool IsDirectory { get; init; }
    public required long Size { get; init; }
    public required DateTime ModifiedUtc { get; init; }
    public required DateTime CreatedUtc { get; init; }
    public required FileAttributes Attributes { get; init; }

    /// <summary>Normalized extension without dot ("jpg"), or "" for folders/none.</summary>
    public string Extension => IsDirectory ? "" : MediaTypes.Normalize(System.IO.Path.GetExtension(Name));

    public MediaKind Kind => IsDirectory ? MediaKind.Other : MediaTypes.KindOf(Extension);

    /// <summary>Cloud provider placeholder not materialized on disk (OneDrive/Dropbox "cloud-only").</summary>
    public bool IsCloudOnly => CloudFiles.IsCloudOnly(Attributes);
}
