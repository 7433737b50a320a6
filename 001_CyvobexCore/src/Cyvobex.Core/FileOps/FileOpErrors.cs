/*
 * Turns failed file operations into FileOpFailure values with localized messages for the user.
 * Reason maps an exception to a Win32-style error code first, then picks a message by that code.
 * IsInUse walks the InnerException chain to decide whether a failure was a sharing or lock
 * conflict, and FromException uses it to tag such failures as InUse along with the locked path.
 */
using System.ComponentModel;
using System.IO;

namespace Cyvobex.Core.FileOps;

// 把文件操作里的异常翻译成给人看的说明
internal static class FileOpErrors
{
    public static FileOpFailure Fail(string path, FileOpErrorKind kind, string message)
        => new(path, kind, message);

    /// <summary>
    /// Trailing backslashes are trimmed first, so "C:\docs\" yields "docs"; when no file name is
    /// left, as for a bare drive root, the whole path is shown instead.
    /// </summary>
    public static string Name(string path) =>
        Path.GetFileName(path.TrimEnd('\\')) is { Length: > 0 } name ? name : path;

    public static FileOpFailure NotFound(string path) =>
        Fail(path, FileOpErrorKind.NotFound, Cyvobex.Core.Localization.Loc.Lf("找不到“{0}”，可能已被移动或删除", Name(path)));

    public static FileOpFailure DestinationExists(string path) =>
        Fail(path, FileOpErrorKind.DestinationExists, Cyvobex.Core.Localization.Loc.Lf("已存在同名项目“{0}”", Name(path)));

    // 按错误码给出失败原因
    public static string Reason(Exception e)
    {
        // An IOException whose HRESULT carries the Win32 facility (high word 0x8007) matches
        // before the type-based arms, so its low 16 bits decide; anything unrecognised becomes -1
        // and gets the generic message with the exception text.
        int raw = e switch
        {
            Win32Exception w => w.NativeErrorCode,
            IOException io when (io.HResult & 0xFFFF0000) == 0x80070000 => io.HResult & 0xFFFF,
            UnauthorizedAccessException => 5,      // 当成 ERROR_ACCESS_DENIED
            FileNotFoundException or DirectoryNotFoundException => 2,
            _ => -1,
        };
        return raw switch
        {
            5 or 19 => Cyvobex.Core.Localization.Loc.Lf("目标位置拒绝写入（{0}）", e.Message),       // 访问被拒 / 写保护
            112 or 39 => Cyvobex.Core.Localization.Loc.L("目标磁盘空间不足"),                        // 空间不足
            80 or 183 => Cyvobex.Core.Localization.Loc.L("目标位置已有同名项目"),                    // 已存在
            2 or 3 => Cyvobex.Core.Localization.Loc.L("找不到要复制的项目，可能已被移动或删除"),      // 找不到路径
            1235 => Cyvobex.Core.Localization.Loc.L("已取消"),
            32 or 33 => Cyvobex.Core.Localization.Loc.L("文件正被别的程序使用"),
            _ => Cyvobex.Core.Localization.Loc.Lf("出错了（{0}）", e.Message),
        };
    }

    // 表示被占用的 HRESULT——拿不到 NativeErrorCode 的异常也走这里
    public static bool IsInUseHResult(int hr) =>
        (uint)(hr - unchecked((int)0x80070020)) <= 1 ||        // ERROR_SHARING_VIOLATION / _LOCK_VIOLATION
        (uint)(hr - unchecked((int)0x80270027)) <= 1;

    // 失败的根源是不是被别的程序占用：沿 InnerException 往下找，FileOpException 直接读 Kind
    public static bool IsInUse(Exception e)
    {
        // Depth is capped at eight levels. A FileOpException or Win32Exception settles the answer
        // at once, so exceptions nested below it are not examined; any other exception is judged
        // by its HRESULT before moving on to its InnerException.
        for (int depth = 0; e is not null && depth < 8; e = e.InnerException, depth++)
        {
            if (e is FileOpException f) return f.Failure.Kind == FileOpErrorKind.InUse;
            if (e is Win32Exception w)
            {
                int code = w.NativeErrorCode;
                return code is 32 or 33;
            }
            if (IsInUseHResult(e.HResult)) return true;
        }
        return false;
    }

    // 被占用的失败归为 InUse 并记下被占用的路径，其余归为 otherKind
    public static FileOpFailure FromException(string path, Exception e,
        FileOpErrorKind otherKind, string message, string? lockedPath = null) =>
        IsInUse(e)
            ? Fail(path, FileOpErrorKind.InUse, message) with { LockedPath = lockedPath ?? path }
            : Fail(path, otherKind, message);

    // 复制遇上的目的地已经有同名项目
    public static bool IsAlreadyExists(Exception e) =>
        e is Win32Exception { NativeErrorCode: 80 or 183 };
}
