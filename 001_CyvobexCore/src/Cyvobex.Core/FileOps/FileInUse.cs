/*
 * Detects files locked by other processes: IsLockedAgainstReading opens the file read-only with
 * the widest sharing and returns true only when FileOpErrors classifies the failure as in-use.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace Cyvobex.Core.FileOps;

public static class FileInUse
{
    public static bool IsInUse(Exception e) => FileOpErrors.IsInUse(e);

    public static bool IsLockedAgainstReading(string path)
    {
        try
        {
            using FileStream _ = new(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            return false;
        }
        catch (Exception e) when (FileOpErrors.IsInUse(e)) { return true; }
        catch { return false; }
    }
}
