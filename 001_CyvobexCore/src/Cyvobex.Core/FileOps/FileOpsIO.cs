/*
 * Low-level file helpers for copy and delete, with FileOpsEnvironment bundling the recycle bin, a
 * staging folder and the volume check. CopyItem first runs PrepareCopy over the whole source tree,
 * which throws LinkNotSupportedException on any link. Only then does it recurse through
 * CopyRecursive, passing a running byte count by reference so progress reports totals across
 * files. CopyMatches checks a finished copy by structure and size, and UniquePath picks a free
 * destination name.
 */
using System.IO;

namespace Cyvobex.Core.FileOps;

// 复制/删除等文件操作共用的环境
public sealed class FileOpsEnvironment
{
    public required RecycleBin RecycleBin { get; init; }
    public required string LocalBackupStagingRoot { get; init; }

    // 测试可以注入别的实现；默认是真实的文件系统判断
    public Func<string, string, bool> SameVolume { get; init; } = FileOpsIO.SameVolume;

    public static FileOpsEnvironment CreateDefault() => new()
    {
        RecycleBin = new RecycleBin(),
        LocalBackupStagingRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Cyvobex", "RecycleStaging"),
    };
}
// 符号链接/挂载点不支持复制——整件失败
internal sealed class LinkNotSupportedException : IOException
{
    public LinkNotSupportedException(string path) : base(path) => LinkPath = path;
    public string LinkPath { get; }
}

// 副本校验失败，带上错在哪个副本上
internal sealed class VerifyFailedException : IOException
{
    public VerifyFailedException(string path) : base(path) => CopyPath = path;
    public string CopyPath { get; }
}

internal static class FileOpsIO
{
    // 去掉末尾反斜杠（盘符根保留），只做词法比较
    public static string Normalize(string path)
    {
        // Paths are made absolute first; the trailing backslash is dropped only when the path is
        // longer than its root, so "C:\" stays as is while "C:\work\" becomes "C:\work".
        string full = Path.GetFullPath(path);
        string? root = Path.GetPathRoot(full);
        return full.Length <= (root?.Length ?? 0) ? full : full.TrimEnd('\\');
    }

    public static bool SamePath(string a, string b) =>
        string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    // folder 等于 item，或在 item 之内——用于拦截"把文件夹拖进自己或自己的子文件夹"
    public static bool IsSameOrInside(string folder, string item)
    {
        // The separator is appended before the prefix test so that "C:\ab" is not taken as inside
        // "C:\a"; both tests ignore case.
        static bool Check(string f, string i) =>
            string.Equals(f, i, StringComparison.OrdinalIgnoreCase)
            || f.StartsWith(i.EndsWith('\\') ? i : i + "\\", StringComparison.OrdinalIgnoreCase);

        if (Check(Normalize(folder), Normalize(item))) return true;

        // If the text check fails, the same check runs again on what TryGetFinalPath returns for
        // each side; if either side yields null, the answer stays false.
        string? folderReal = Win32Files.TryGetFinalPath(folder);
        string? itemReal = Win32Files.TryGetFinalPath(item);
        return folderReal is not null && itemReal is not null
            && Check(Normalize(folderReal), Normalize(itemReal));
    }

    // 比较卷序列号；任一方拿不到就当作不同卷
    public static bool SameVolume(string a, string b)
    {
        ulong? sa = Win32Files.TryGetVolumeSerial(a);
        ulong? sb = Win32Files.TryGetVolumeSerial(b);
        return sa is { } x && sb is { } y && x == y;
    }

    public static bool IsDirectory(string path) =>
        (File.GetAttributes(path) & FileAttributes.Directory) != 0;

    /// <summary>
    /// A reparse point whose LinkTarget is null is treated as an ordinary file or folder.
    /// </summary>
    public static bool IsLink(FileSystemInfo info) =>
        (info.Attributes & FileAttributes.ReparsePoint) != 0 && info.LinkTarget is not null;

    /// <summary>
    /// File.GetAttributes throws when the path does not exist, so callers get an exception rather
    /// than a size of zero for a missing item.
    /// </summary>
    private static FileSystemInfo Info(string path) =>
        File.GetAttributes(path).HasFlag(FileAttributes.Directory)
            ? new DirectoryInfo(path)
            : new FileInfo(path);

    // 占用大小；链接算 0
    public static long ItemSize(string path)
    {
        FileSystemInfo info = Info(path);
        return info switch
        {
            FileInfo f => IsLink(f) ? 0 : f.Length,
            _ => DirectorySize((DirectoryInfo)info),
        };
    }

    /// <summary>
    /// Links inside the tree are skipped, not followed, so their targets are never counted.
    /// </summary>
    private static long DirectorySize(DirectoryInfo dir)
    {
        if (IsLink(dir)) return 0;
        long sum = 0;
        foreach (FileSystemInfo e in dir.EnumerateFileSystemInfos())
            if (!IsLink(e)) sum += e is FileInfo f ? f.Length : DirectorySize((DirectoryInfo)e);
        return sum;
    }

    // 递归复制前先摸一遍（链接抛 LinkNotSupportedException），免得复制一半才发现做不了
    public static long PrepareCopy(string source)
    {
        // Returns the total byte count of the source; unlike ItemSize, a link anywhere in the tree
        // aborts the whole scan instead of being skipped.
        FileSystemInfo info = Info(source);
        if (IsLink(info)) throw new LinkNotSupportedException(source);
        if (info is FileInfo f) return f.Length;
        return ScanDirectory((DirectoryInfo)info);
    }

    private static long ScanDirectory(DirectoryInfo dir)
    {
        long sum = 0;
        foreach (FileSystemInfo e in dir.EnumerateFileSystemInfos())
        {
            if (IsLink(e)) throw new LinkNotSupportedException(e.FullName);
            sum += e is FileInfo f ? f.Length : ScanDirectory((DirectoryInfo)e);
        }
        return sum;
    }
    // 递归复制文件或文件夹；ct 取消时尽快抛出
    public static void CopyItem(string source, string destination,
        Action<long>? bytesCopied, CancellationToken ct)
    {
        // 先整体扫一遍、把链接一次拒掉，免得干一半才发现做不了
        PrepareCopy(source);
        long done = 0;                                                 // 本次已复制完的字节数
        CopyRecursive(source, destination, bytesCopied, ref done, ct);
    }

    // 递归复制；done 累计已复制完的字节数
    private static void CopyRecursive(string source, string destination,
        Action<long>? bytesCopied, ref long done, CancellationToken ct)
    {
        // Cancellation is checked once per item, before each file copy and before each folder is
        // created; CopyFileNoReplace also receives the token for the file in progress.
        ct.ThrowIfCancellationRequested();

        if (!IsDirectory(source))
        {
            // Example: with 1,000 bytes done and the file callback reporting 200, the caller sees
            // 1,200; afterwards done advances by the destination's real length, not by the last
            // reported value.
            long before = done;
            Win32Files.CopyFileNoReplace(source, destination,
                b => bytesCopied?.Invoke(before + b), ct);     // 单文件的进度加上之前的累计
            done = before + new FileInfo(destination).Length;       // 按目的地实际大小累计
            return;
        }

        // 先建目标文件夹，再逐项复制内容
        Win32Files.CreateDirectoryNoReplace(destination);
        foreach (FileSystemInfo entry in new DirectoryInfo(source).EnumerateFileSystemInfos())
        {
            // Links are checked again while copying, so one that appears after PrepareCopy scanned
            // the tree still stops the copy, and the items already copied stay in place.
            if (IsLink(entry)) throw new LinkNotSupportedException(entry.FullName);
            CopyRecursive(entry.FullName, Path.Combine(destination, entry.Name),
                bytesCopied, ref done, ct);
        }

        // 文件夹属性放到最后才赋上：内容复制需要对它的写权限
        FileAttributes attrs = File.GetAttributes(source)
            & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System | FileAttributes.Archive);
        // Only the read-only, hidden, system and archive flags are carried over, and they are
        // OR-ed onto whatever the new folder already has.
        if (attrs != 0)
            File.SetAttributes(destination, File.GetAttributes(destination) | attrs);
    }

    /// <summary>校验副本：结构一致（已存在的项目种类与大小一致，或同为重解析点）</summary>
    public static bool CopyMatches(string original, string copy)
    {
        // Only kind, size and link status are compared, never file contents, and entries that
        // exist only in the copy are not looked at; any IO or access error counts as a mismatch.
        try
        {
            if (!Path.Exists(original) || !Path.Exists(copy)) return false;

            FileSystemInfo originalInfo = Info(original);
            FileSystemInfo copyInfo = Info(copy);
            if ((originalInfo is FileInfo) != (copyInfo is FileInfo)) return false;      // 种类不一

            // If either side is a link, they match only when both are, and nothing further about
            // the links is compared.
            if (IsLink(originalInfo) || IsLink(copyInfo))
                return IsLink(originalInfo) == IsLink(copyInfo);

            if (originalInfo is FileInfo f) return f.Length == ((FileInfo)copyInfo).Length;

            foreach (FileSystemInfo entry in ((DirectoryInfo)originalInfo).EnumerateFileSystemInfos())
                if (!CopyMatches(entry.FullName, Path.Combine(copy, entry.Name))) return false;
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>取目标文件名：保留原名不冲突；"副本"版用作复制粘贴的默认</summary>
    public static string UniquePath(string folder, string name, bool isDirectory,
        bool copySuffix = false, ISet<string>? reserved = null)
    {
        // 文件夹不按扩展名拆：带点的文件夹名不会在点上被截开
        string ext = isDirectory ? "" : Path.GetExtension(name);
        string Make(string stem) => Path.Combine(folder, stem + ext);
        // reserved marks paths as taken even though nothing exists there on disk, and is matched
        // with the set's own comparer.
        bool Taken(string p) => Path.Exists(p) || (reserved?.Contains(p) ?? false);

        string stem = isDirectory ? name : Path.GetFileNameWithoutExtension(name);
        if (stem.Length == 0) { stem = name; ext = ""; }        // 整个名字就是 .png 之类——整个当作名字
        string first = copySuffix ? Make(Cyvobex.Core.Localization.Loc.Lf("{0} - 副本", stem)) : Make(stem);
        if (!Taken(first)) return first;

        // Numbering starts at 2 and runs until a free name is found: "report.txt" becomes "report
        // (2).txt", or with copySuffix the localized "report - 副本.txt" and then "report - 副本
        // (2).txt"; a name like ".png" gives ".png (2)".
        for (int n = 2; ; n++)
        {
            string candidate = copySuffix ? Make(Cyvobex.Core.Localization.Loc.Lf("{0} - 副本 ({1})", stem, n)) : Make($"{stem} ({n})");
            if (!Taken(candidate)) return candidate;
        }
    }

}
