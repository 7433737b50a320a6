namespace Cyvobex.Core.Data;

/// <summary>Turns a path into a reference that still finds the file after it moves, and back.</summary>
public interface IFileReferenceResolver
{
    /// <summary>A reference to the file at <paramref name="path"/>; null when the file system gives none.</summary>
    byte[]? CreateReference(string path);

    /// <summary>The file's current path; null when it can no longer be found.</summary>
    string? Resolve(byte[] reference);
}
