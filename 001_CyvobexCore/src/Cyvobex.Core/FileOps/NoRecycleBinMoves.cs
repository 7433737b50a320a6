/*
 * Removes items whose volume has no recycle bin, and restores recycled items across volumes. The
 * removal paths are permanent deletion, or a backup copied into a local staging folder and sent to
 * the local recycle bin. Every delete of an original is preceded by a comparison with its copy.
 * Each fallback starts with RecycleBin.RecycleOne and acts only when the failure kind is one of
 * the two no-recycle-bin kinds. Reason turns the exceptions these paths throw into user text.
 */
using System.IO;
using Cyvobex.Core.Diagnostics;
using Cyvobex.Core.Localization;

namespace Cyvobex.Core.FileOps;

/// <summary>
/// 没有回收站时的删除与备份，以及从回收站跨卷放回。
/// </summary>
public static class NoRecycleBinMoves
{
    /// <summary>一次失败是否因为所在卷没有回收站（只判断失败种类，不按原因文字匹配）。</summary>
    internal static bool IsNoRecycleBin(FileOpErrorKind kind) =>
        kind is FileOpErrorKind.RecycleBinUnavailable or FileOpErrorKind.NoRecycleBinSpace;

    /// <summary>一次失败是否因为所在卷没有回收站。</summary>
    public static bool IsNoRecycleBinFailure(FileOpFailure failure) => IsNoRecycleBin(failure.Kind);

    /// <summary>
    /// 没有回收站时按用户的选择处理一项。<br/>
    /// 选了备份：能进回收站的照常进，不能的先备份到本机回收站再删。
    /// 否则能进回收站的照常进，进不了的彻底删除（撤销不了）。
    /// </summary>
    public static (RecycledItem? recycled, FileOpFailure? failure) DeleteWithoutRecycleBin(string path, NoRecycleDeleteChoice choice, FileOpsEnvironment env)
    {
        // The backup choice hands over entirely, including its own first recycle attempt.
        if (choice == NoRecycleDeleteChoice.BackupToLocalRecycle) return RecycleOrBackupToLocal(path, env);
        var (recycled, failure) = env.RecycleBin.RecycleOne(path);
        // Success, or a failure that is not about a missing recycle bin, is returned unchanged.
        // Only the no-recycle-bin kinds lead to a permanent delete.
        if (recycled is not null || failure is null || !IsNoRecycleBin(failure.Kind))
            return (recycled, failure);

        try
        {
            Diag.Info("FileOps", "用户选择彻底删除（所在卷没有回收站）: " + path);
            if (FileOpsIO.IsDirectory(path)) Directory.Delete(path, recursive: true);
            else File.Delete(path);
            // (null, null) means the item is gone with nothing to restore, which differs from both
            // a recycled item and a failure.
            return (null, null);
        }
        catch (Exception e)
        {
            return (null, FileOpErrors.Fail(path, FileOpErrorKind.RecycleFailed, Loc.Lf("“{0}”没能删除：{1}", FileOpErrors.Name(path), Reason(e))));
        }
    }

    /// <summary>副本是否与原件一致。</summary>
    public static bool CopyMatches(string original, string copy) => FileOpsIO.CopyMatches(original, copy);

    /// <summary>
    /// 删除原件前再核对一次副本：复制到删除之间，别的程序可能改了副本，
    /// 副本不一致时抛出异常、留下原件。
    /// </summary>
    internal static void RemoveVerifiedOriginal(string original, string verifiedCopy)
    {
        // A mismatch throws before anything is deleted, which leaves the original in place.
        if (!FileOpsIO.CopyMatches(original, verifiedCopy)) throw new VerifyFailedException(verifiedCopy);
        Diag.Info("FileOps", "核对一致后删除原件（源卷没有回收站）: " + original);
        if (FileOpsIO.IsDirectory(original)) Directory.Delete(original, recursive: true);
        else File.Delete(original);
    }

    /// <summary>清理本机中转文件夹里的副本：只删中转根目录下面的文件夹，删不掉只记日志。</summary>
    internal static void DiscardStagingCopy(string stagingDir, FileOpsEnvironment env)
    {
        var root = FileOpsIO.Normalize(env.LocalBackupStagingRoot);
        var staging = FileOpsIO.Normalize(stagingDir);
        // Only a folder below the staging root is deleted, and the root itself never is. Appending
        // the separator stops a sibling such as root2 from matching the prefix.
        if (!staging.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase) || !Directory.Exists(staging)) return;
        try
        {
            Directory.Delete(staging, recursive: true);
        }
        catch (Exception e)
        {
            Diag.Warn("FileOps", "清理中转副本失败 " + staging + ": " + e.Message);
        }
    }

    /// <summary>
    /// 核对副本后，把原件复制进本机的中转文件夹、核对，再送进本机回收站，最后删掉原件。
    /// 返回备份在回收站里的路径。
    /// </summary>
    internal static string BackupToLocalRecycleThenRemove(string original, string verifiedCopy, FileOpsEnvironment env)
    {
        if (!FileOpsIO.CopyMatches(original, verifiedCopy)) throw new VerifyFailedException(verifiedCopy);
        // A fresh GUID folder per backup keeps two backups with the same file name apart.
        var staging = Path.Combine(env.LocalBackupStagingRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(env.LocalBackupStagingRoot);
        Win32Files.CreateDirectoryNoReplace(staging);
        var localCopy = Path.Combine(staging, FileOpErrors.Name(original));
        string recyclePath;
        try
        {
            // The backup copy has no progress and no cancellation, so once started it runs to the
            // end.
            FileOpsIO.CopyItem(original, localCopy, null, CancellationToken.None);
            if (!FileOpsIO.CopyMatches(original, localCopy)) throw new VerifyFailedException(localCopy);
            var (item, failure) = env.RecycleBin.RecycleOne(localCopy);
            // A failed recycle throws, so the catch below discards the staging copy while the
            // original stays put.
            if (item is null) throw new IOException(failure?.Message ?? Loc.L("备份没能移到本机回收站"));
            recyclePath = item.RecycledPath;
        }
        catch
        {
            // Any failure in this block removes the staging folder and rethrows. The original has
            // not been touched at this point.
            DiscardStagingCopy(staging, env);
            throw;
        }
        try { Directory.Delete(staging); } catch (IOException) { }   // 回收站已经拿到了副本，空壳子留着也无所谓
        // 删除前再核对一次：原件与回收站里的备份一致才删
        RemoveVerifiedOriginal(original, recyclePath);
        return recyclePath;
    }

    /// <summary>把副本复制回原处并核对；原处已有项目时不覆盖。</summary>
    internal static void RestoreDeletedOriginal(string copy, string original)
    {
        // Refuses when something already sits at the original path.
        if (Path.Exists(original)) throw new IOException(FileOpErrors.DestinationExists(original).Message);
        FileOpsIO.CopyItem(copy, original, null, CancellationToken.None);
        if (!FileOpsIO.CopyMatches(copy, original)) throw new VerifyFailedException(original);
    }

    /// <summary>
    /// 把一个项目送进回收站；所在卷没有回收站时先备份到本机回收站，再删原件。
    /// </summary>
    public static (RecycledItem? recycled, FileOpFailure? failure) RecycleOrBackupToLocal(string path, FileOpsEnvironment env)
    {
        var (item, failure) = env.RecycleBin.RecycleOne(path);
        if (item is not null || failure is null || !IsNoRecycleBin(failure.Kind))
            return (item, failure);
        try
        {
            // path is passed as its own verified copy, so the first comparison inside matches the
            // item with itself. The checks that matter are against the staging copy and the
            // recycled backup.
            var recycled = BackupToLocalRecycleThenRemove(path, path, env);
            return (new RecycledItem(path, recycled), null);
        }
        catch (Exception e)
        {
            return (null, FileOpErrors.Fail(path, FileOpErrorKind.OriginalNotRemoved, Loc.Lf("“{0}”没能备份到本机回收站，保持原样：{1}", FileOpErrors.Name(path), Reason(e))));
        }
    }

    /// <summary>
    /// 把已经进了回收站的项目放回原处。原来的文件夹不在、或它与回收站里的项目在同一卷上时，
    /// 交给 <see cref="RecycleBin.PutBackOne"/>；否则把回收站里的项目复制回原处并核对。
    /// 原处已有同名项目时不放回。
    /// </summary>
    public static FileOpFailure? RestoreFromRecycle(RecycledItem item, FileOpsEnvironment env)
    {
        // 回收站里已经没有这一项
        if (!Path.Exists(item.RecycledPath)) return FileOpErrors.Fail(item.OriginalPath, FileOpErrorKind.MissingInRecycleBin,
            Loc.Lf("回收站里找不到“{0}”，可能已被清空或手动移走", FileOpErrors.Name(item.OriginalPath)));
        var originalFolder = Path.GetDirectoryName(item.OriginalPath);
        // A missing original folder, or a same-volume pair, goes to PutBackOne, which recreates
        // the folder and renames. Only a surviving folder on another volume takes the copy-back
        // path.
        if (originalFolder is null || !Directory.Exists(originalFolder) || env.SameVolume(item.RecycledPath, originalFolder))
            return RecycleBin.PutBackOne(item);
        // Checked here so this case returns the standard destination-exists failure instead of
        // being wrapped as an IoError below.
        if (Path.Exists(item.OriginalPath)) return FileOpErrors.DestinationExists(item.OriginalPath);
        try
        {
            // After copying back, the recycled item stays in the recycle bin. Only the copy at the
            // original path is verified.
            RestoreDeletedOriginal(item.RecycledPath, item.OriginalPath);
            return null;
        }
        catch (Exception e)
        {
            return FileOpErrors.Fail(item.OriginalPath, FileOpErrorKind.IoError, Loc.Lf("“{0}”没能放回原处：{1}", FileOpErrors.Name(item.OriginalPath), Reason(e)));
        }
    }

    /// <summary>失败原因的用户可读文字。</summary>
    internal static string Reason(Exception e) => e switch
    {
        VerifyFailedException v => Loc.Lf("复制出的“{0}”和原件核对不一致（大小不同或缺少项目）", FileOpErrors.Name(v.CopyPath)),
        LinkNotSupportedException l => Loc.Lf("“{0}”是链接（快捷方式式的联接 / 符号链接），Cyvobex 不复制链接", FileOpErrors.Name(l.LinkPath)),
        // 只有普通 IOException 直接用它自己的文字；它的子类交给 FileOpErrors.Reason
        IOException io when io.GetType() == typeof(IOException) => io.Message,
        _ => FileOpErrors.Reason(e),
    };
}
