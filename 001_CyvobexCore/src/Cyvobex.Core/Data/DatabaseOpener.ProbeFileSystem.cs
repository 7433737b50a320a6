namespace Cyvobex.Core.Data;

internal static partial class DatabaseOpener
{
    // SQLite's permission and I/O codes do not say why: touch the file (or, when it does
    // not exist yet, its folder) the way the open does and classify what the file system says.
    private static DatabaseOpenErrorKind ProbeFileSystem(string fullPath)
    {
        try
        {
            if (File.Exists(fullPath))
            {
                if (File.GetAttributes(fullPath).HasFlag(FileAttributes.ReadOnly))
                {
                    return DatabaseOpenErrorKind.ReadOnly;
                }
                using (new FileStream(fullPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete)) { }
            }
            else
            {
                var probe = Path.Combine(Path.GetDirectoryName(fullPath)!, ".cyvobex-probe-" + Guid.NewGuid().ToString("N")[..8]);
                using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
            }
            return DatabaseOpenErrorKind.Unknown;
        }
        catch (UnauthorizedAccessException)
        {
            return DatabaseOpenErrorKind.AccessDenied;
        }
        catch (IOException io)
        {
            return KindOf(io) ?? DatabaseOpenErrorKind.Unknown;
        }
    }
}
