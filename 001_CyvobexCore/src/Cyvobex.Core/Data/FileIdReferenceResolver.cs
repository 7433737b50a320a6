/*
 * Exposes FileIdTracker's static reference creation and path resolution through
 * IFileReferenceResolver as one shared instance.
 */
using Cyvobex.Core.FileOps;

namespace Cyvobex.Core.Data;

public sealed class FileIdReferenceResolver : IFileReferenceResolver {
    public static readonly FileIdReferenceResolver Instance = new();

    public byte[]? CreateReference(string path) => FileIdTracker.CreateReference(path);

    public string? Resolve(byte[] reference) => FileIdTracker.ResolveReference(reference);
}
