using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Cyvobex.Core.FileOps;

/// <summary>
/// The kernel32 calls behind moving, copying and identifying files. The *NoReplace calls never
/// overwrite and throw <see cref="Win32Exception"/> with the system's error code
/// (17 not the same drive, 80/183 already exists, 1235 cancelled); the Try* calls return null.
/// </summary>
internal static class Win32Files
{
    /// <summary>
    /// Makes CopyFileExW fail with 80 instead of overwriting.
    /// </summary>
    private const uint COPY_FILE_FAIL_IF_EXISTS = 0x1;
    private const uint PROGRESS_CONTINUE = 0, PROGRESS_CANCEL = 1;
    private const uint FILE_SHARE_ALL = 0x7;            // read | write | delete
    private const uint OPEN_EXISTING = 3;
    /// <summary>
    /// Without this flag CreateFileW cannot open a folder.
    /// </summary>
    private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;   // lets a handle open a folder
    private const int FileIdInfo = 18;                   // FILE_INFO_BY_HANDLE_CLASS
    private const int ExtendedFileIdType = 2;            // FILE_ID_TYPE

    private delegate uint CopyProgressRoutine(long totalFileSize, long totalBytesTransferred, long streamSize,
        long streamBytesTransferred, uint streamNumber, uint callbackReason, nint sourceFile, nint destinationFile, nint data);

    /// <summary>
    /// An 8-byte serial followed by the 16-byte id: 24 bytes, which is what
    /// GetFileInformationByHandleEx is told.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FILE_ID_INFO
    {
        public ulong VolumeSerialNumber;
        public Guid FileId;                              // FILE_ID_128
    }

    /// <summary>
    /// 4 + 4 bytes of header put the 16-byte id at offset 8, so dwSize is 24.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FILE_ID_DESCRIPTOR
    {
        public uint dwSize;
        public int Type;
        public Guid ExtendedFileId;                      // the union member FILE_ID_128, at offset 8
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileExW(string lpExistingFileName, string lpNewFileName, uint dwFlags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CopyFileExW(string lpExistingFileName, string lpNewFileName,
        CopyProgressRoutine? lpProgressRoutine, nint lpData, nint pbCancel, uint dwCopyFlags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateDirectoryW(string lpPathName, nint lpSecurityAttributes);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumePathNameW(string lpszFileName, char[] lpszVolumePathName, uint cchBufferLength);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
        nint lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, nint hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeFileHandle OpenFileById(SafeFileHandle hVolumeHint, ref FILE_ID_DESCRIPTOR lpFileId,
        uint dwDesiredAccess, uint dwShareMode, nint lpSecurityAttributes, uint dwFlagsAndAttributes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle hFile, int fileInformationClass,
        out FILE_ID_INFO lpFileInformation, uint dwBufferSize);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle hFile, char[] lpszFilePath, uint cchFilePath, uint dwFlags);

    private static Win32Exception LastError() => new(Marshal.GetLastPInvokeError());

    /// <summary>The root of the volume holding <paramref name="path"/>, e.g. <c>D:\</c> or a mount folder.</summary>
    public static string VolumeRoot(string path)
    {
        // Leaves room for an added trailing backslash and the terminator, with at least MAX_PATH +
        // 1.
        var buffer = new char[Math.Max(path.Length + 2, 261)];
        if (!GetVolumePathNameW(path, buffer, (uint)buffer.Length)) throw LastError();
        // The trailing backslash is kept, e.g. D:\.
        return new string(buffer, 0, Array.IndexOf(buffer, '\0'));
    }

    /// <summary>Renames or moves within one volume; never replaces and never falls back to copying.</summary>
    public static void MoveNoReplace(string source, string destination)
    {
        // Flags 0 means no replacing and no copy fallback, so a move across volumes fails with 17.
        if (!MoveFileExW(source, destination, 0)) throw LastError();
    }

    /// <summary>Copies one file, reporting the bytes copied so far; cancelling stops it with error 1235.</summary>
    public static void CopyFileNoReplace(string source, string destination, Action<long> bytesCopied, CancellationToken ct)
    {
        // transferred is cumulative for the whole file, not per chunk.
        CopyProgressRoutine progress = (_, transferred, _, _, _, _, _, _, _) =>
        {
            bytesCopied(transferred);
            return ct.IsCancellationRequested ? PROGRESS_CANCEL : PROGRESS_CONTINUE;
        };
        bool ok = CopyFileExW(source, destination, progress, 0, 0, COPY_FILE_FAIL_IF_EXISTS);
        // Keeps the delegate alive while native code may still call it during the copy.
        GC.KeepAlive(progress);
        if (!ok) throw LastError();
    }

    /// <summary>Creates one folder; fails with 183 when it already exists.</summary>
    public static void CreateDirectoryNoReplace(string path)
    {
        if (!CreateDirectoryW(path, 0)) throw LastError();
    }

    private static SafeFileHandle? Open(string path)
    {
        // Access 0 asks only for metadata, and full sharing lets files other processes hold open
        // still be opened.
        SafeFileHandle handle = CreateFileW(path, 0, FILE_SHARE_ALL, 0, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS, 0);
        if (!handle.IsInvalid) return handle;
        handle.Dispose();
        return null;
    }

    private static string? FinalPath(SafeFileHandle handle)
    {
        var buffer = new char[1024];
        uint length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, 0);
        // A larger result is the size needed, terminator included, so the call is made again with
        // that size.
        if (length > buffer.Length)
        {
            buffer = new char[length];
            length = GetFinalPathNameByHandleW(handle, buffer, length, 0);
        }
        // 0 means failure; a result still too large means the path grew between the two calls.
        if (length == 0 || length > buffer.Length) return null;
        string path = new(buffer, 0, (int)length);
        // Strips \\?\, and turns \\?\UNC\server\share into \\server\share by keeping the backslash
        // at index 7.
        return path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase) ? @"\" + path[7..]
            : path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path[4..] : path;
    }

    /// <summary>
    /// Null on file systems that return no 128-bit file id.
    /// </summary>
    private static (ulong VolumeSerialNumber, Guid FileId)? IdInfo(SafeFileHandle handle) =>
        GetFileInformationByHandleEx(handle, FileIdInfo, out FILE_ID_INFO info, (uint)Marshal.SizeOf<FILE_ID_INFO>())
            ? (info.VolumeSerialNumber, info.FileId)
            : null;

    /// <summary>The path with links, junctions and mapped drives resolved; null when it cannot be opened.</summary>
    public static string? TryGetFinalPath(string path)
    {
        using SafeFileHandle? handle = Open(path);
        return handle is null ? null : FinalPath(handle);
    }

    /// <summary>The volume's 64-bit serial number, the same one <see cref="TryGetFileIdInfo"/> reports.</summary>
    public static ulong? TryGetVolumeSerial(string path) => TryGetFileIdInfo(path)?.VolumeSerialNumber;

    /// <summary>The NTFS/ReFS identity of a file or folder; null where the file system has none.</summary>
    public static (ulong VolumeSerialNumber, Guid FileId)? TryGetFileIdInfo(string path)
    {
        using SafeFileHandle? handle = Open(path);
        return handle is null ? null : IdInfo(handle);
    }

    /// <summary>Opens a file by its id on the volume at <paramref name="volumeRoot"/>; returns its current path, or null.</summary>
    public static string? TryResolveFileId(string volumeRoot, Guid fileId,
        out (ulong VolumeSerialNumber, Guid FileId)? info)
    {
        // Stays null unless the file opens by its id.
        info = null;
        using SafeFileHandle? volume = Open(volumeRoot);
        // The root's handle only tells OpenFileById which volume to search.
        if (volume is null) return null;
        // The extended type takes the 128-bit id from TryGetFileIdInfo.
        var descriptor = new FILE_ID_DESCRIPTOR
        {
            dwSize = (uint)Marshal.SizeOf<FILE_ID_DESCRIPTOR>(), Type = ExtendedFileIdType, ExtendedFileId = fileId,
        };
        using SafeFileHandle file = OpenFileById(volume, ref descriptor, 0, FILE_SHARE_ALL, 0, FILE_FLAG_BACKUP_SEMANTICS);
        // The id may be stale, for example when the file was deleted.
        if (file.IsInvalid) return null;
        info = IdInfo(file);
        return FinalPath(file);
    }
}
