/*
 * Identifies a file by its volume serial number plus file ID, so it can be found again after a
 * move or rename. TryGetIdentity captures the pair. Locate prefers the saved path and only falls
 * back to TryResolve, which looks the ID up on the hinted path's volume and rejects both
 * mismatches and recycle-bin results. CreateReference and ResolveReference pack the identity into
 * 24 bytes; because no path comes with a reference, ResolveReference probes each ready fixed or
 * removable drive whose serial matches. Lookup failures come back as null rather than exceptions.
 */
using System;
using System.IO;

namespace Cyvobex.Core.FileOps;

/// <summary>
/// NTFS 文件身份：卷序列号 + 文件 ID。
/// 用于在文件被移动/重命名后按 <see cref="FileIdentity"/> 找回当前路径。
/// 解析（<see cref="TryResolve"/>）同时比对身份，且最终路径不得落在回收站。
/// </summary>
public static class FileIdTracker
{
    /// <summary>单个文件的身份；解析失败（不在 NTFS / 权限不足 / 文件不存在）返回 null，调用方必须回退。</summary>
    public static FileIdentity? TryGetIdentity(string path)
    {
        try
        {
            var info = Win32Files.TryGetFileIdInfo(path);
            return info is { } i ? new FileIdentity(i.VolumeSerialNumber, i.FileId) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 用已知身份在提示路径所在卷寻回文件，再比对卷序列号与文件 ID。
    /// </summary>
    /// <returns>找到时返回最终路径；未找到返回 null，调用方不得猜测路径。</returns>
    public static string? TryResolve(FileIdentity identity, string volumeHintPath)
    {
        try
        {
            var resolved = Win32Files.TryResolveFileId(Win32Files.VolumeRoot(volumeHintPath), identity.FileId, out var info);
            if (resolved is null || info is not { } meta) return null;
            // Both parts must match, so a file with the same ID on a volume with a different
            // serial is rejected.
            if (meta.VolumeSerialNumber != identity.VolumeSerialNumber || meta.FileId != identity.FileId) return null;
            // 回收站里的文件不算找回。
            return IsInRecycleBin(resolved) ? null : resolved;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>把保存的（<c>lastKnownPath</c>，<c>identity</c>）一对转成当前路径：原路径仍在则直接用，否则按身份寻回。</summary>
    public static string? Locate(string lastKnownPath, FileIdentity? identity)
    {
        // Path.Exists is true for a directory as well as a file, so no identity lookup happens
        // while the old path still exists.
        if (Path.Exists(lastKnownPath)) return lastKnownPath;
        // With no saved identity, a missing path simply gives null.
        return identity is { } id ? TryResolve(id, lastKnownPath) : null;
    }

    // ---------- Clipboard HDROP 不带身份；应用自带的紧凑引用格式。 ----------

    /// <summary>路径 → 24 字节紧凑引用：<c>VolumeSerialNumber(8) + FileId(16)</c>。取不到身份时返回 null。</summary>
    public static byte[]? CreateReference(string path)
    {
        if (TryGetIdentity(path) is not { } id) return null;
        var bytes = new byte[24];
        // Layout: bytes 0–7 hold the serial in machine byte order and bytes 8–23 hold the Guid
        // bytes; ResolveReference reads the same offsets back.
        BitConverter.TryWriteBytes(bytes.AsSpan(0, 8), id.VolumeSerialNumber);
        id.FileId.TryWriteBytes(bytes.AsSpan(8, 16));
        return bytes;
    }

    /// <summary>紧凑引用 → 当前路径。逐卷查找后仍未找到 → null。</summary>
    public static string? ResolveReference(byte[]? reference)
    {
        // A null reference, or one of any length other than 24, is rejected before parsing.
        if (reference is not { Length: 24 }) return null;
        var id = new FileIdentity(BitConverter.ToUInt64(reference, 0), new Guid(reference.AsSpan(8, 16)));
        // 只看就绪的固定/可移动卷：卷序列号相符才在该卷内解析。
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // Network, optical and other drive types are skipped, as are drives that are not
                // ready. Exceptions are swallowed per drive, so one failing drive does not end the
                // scan.
                if (drive.DriveType is not (DriveType.Fixed or DriveType.Removable) || !drive.IsReady) continue;
                if (Win32Files.TryGetVolumeSerial(drive.RootDirectory.FullName) != id.VolumeSerialNumber) continue;
                if (TryResolve(id, drive.RootDirectory.FullName) is { } path) return path;
            }
            catch (Exception)
            {
            }
        }
        return null;
    }

    /// <summary>
    /// Case-insensitive: "D:\$Recycle.Bin\x\a.txt" matches through the inner segment, and
    /// "D:\$Recycle.Bin" itself matches through the suffix.
    /// </summary>
    public static bool IsInRecycleBin(string path) =>
        path.Contains("\\$Recycle.Bin\\", StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith("\\$Recycle.Bin", StringComparison.OrdinalIgnoreCase);
}
