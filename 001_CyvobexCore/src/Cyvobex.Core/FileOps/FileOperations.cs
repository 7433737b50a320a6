/*
 * Validates names and performs in-place renames and folder creation, turning every failure into a
 * FileOpException whose Failure carries the message shown to the user. ValidateName is the shared
 * gate: CheckNewName uses it for a non-throwing pre-check that also flags extension changes, and
 * Rename and CreateFolder run it again before touching the disk. Both mutating methods check for
 * an existing target first, then use no-replace Win32Files calls. An already-exists error from
 * those calls is mapped to the same DestinationExists failure. The Suggest methods derive
 * collision-free names through FileOpsIO.UniquePath.
 */
using Cyvobex.Core.Localization;

namespace Cyvobex.Core.FileOps;

/// <summary>
/// 文件操作失败。真正要对用户说的话在 Failure.Message 里，异常本身只供调试。
/// </summary>
public sealed partial class FileOpException : IOException
{
    public FileOpFailure Failure { get; }
}

/// <param name="Kind">结果类别，见 <see cref="NameCheckKind"/>。</param>
/// <param name="Message">不通过时显示给用户的话，通过时为空。</param>
public sealed record NameCheck(NameCheckKind Kind, string? Message = null);

public static class FileOperations
{
    static readonly char[] InvalidNameChars = { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };

    /// <summary>改名和新建文件夹共用的名字检查。</summary>
    public static string? ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return Loc.L("名称不能为空");
        // Any character below a space, meaning a control code 0–31, is rejected alongside the
        // listed punctuation.
        if (name.IndexOfAny(InvalidNameChars) >= 0 || name.Any(c => c < ' '))
            return Loc.L("名称不能包含下列字符：\\ / : * ? \" < > |");
        if (name.EndsWith(' ') || name.EndsWith('.'))
            return Loc.L("名称不能以空格或句点结尾");
        if (name.Length > 255) return Loc.L("名称太长");
        // The stem is the text before the first dot with trailing spaces removed, so "con .txt"
        // reduces to "con" and "nul.tar.gz" reduces to "nul", and both are rejected.
        var stem = name.Split('.')[0].TrimEnd();
        if (IsReservedDeviceName(stem))
            return Loc.Lf("“{0}”是系统保留的名称，不能使用", stem);
        return null;
    }

    /// <summary>
    /// 系统保留的设备名。
    /// </summary>
    private static bool IsReservedDeviceName(string stem)
    {
        var upper = stem.ToUpperInvariant();
        if (upper is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$")
            return true;
        // Matches COM or LPT followed by exactly one of 1–9 or superscript ¹ ² ³, so "COM1" and
        // "LPT²" are reserved while "COM0" and "COM10" are not.
        return upper.Length == 4 && (upper.StartsWith("COM") || upper.StartsWith("LPT"))
            && upper[3] is >= '1' and <= '9' or '\u00B2' or '\u00B3' or '\u00B9';
    }

    public static NameCheck CheckNewName(string path, string newName)
    {
        var old = FileOpErrors.Name(path);
        // The comparison is ordinal, so a case-only change such as "a.txt" to "A.txt" is not
        // Unchanged and goes on to the remaining checks.
        if (newName == old) return new NameCheck(NameCheckKind.Unchanged);
        var invalid = ValidateName(newName);
        if (invalid is not null) return new NameCheck(NameCheckKind.Invalid, invalid);
        // Existing directories skip the extension check. For files the extensions are compared
        // ignoring case, so ".txt" to ".TXT" is Ok, while ".txt" to ".md" returns ExtensionChanged
        // for the caller to confirm.
        if (!Directory.Exists(path) &&
            !string.Equals(Path.GetExtension(old), Path.GetExtension(newName), StringComparison.OrdinalIgnoreCase))
            return new NameCheck(NameCheckKind.ExtensionChanged,
                Loc.Lf("确定要把扩展名从“{0}”改成“{1}”吗？改了以后文件可能打不开。",
                       ExtensionText(old), ExtensionText(newName)));
        return new NameCheck(NameCheckKind.Ok);
    }

    private static string ExtensionText(string name)
        => Path.GetExtension(name) is { Length: > 0 } e ? e : Loc.L("（无）");

    /// <summary>
    /// 改名（同目录内）。返回新路径。
    /// 新名字已存在时直接失败。
    /// </summary>
    public static string Rename(string path, string newName)
    {
        if (ValidateName(newName) is { } invalid)
            throw new FileOpException(FileOpErrors.Fail(path, FileOpErrorKind.InvalidName, invalid));
        if (!Path.Exists(path)) throw new FileOpException(FileOpErrors.NotFound(path));

        var destination = Path.Combine(Path.GetDirectoryName(path)!, newName);
        // An exact match is a no-op. A case-only rename differs under ordinal comparison, so it
        // still goes through the move.
        if (destination == path) return path;
        // 只改变大小写的时候目标名已经存在 —— 那是指自己，不是重名。
        if (!string.Equals(destination, path, StringComparison.OrdinalIgnoreCase)
            && Path.Exists(destination))
            throw new FileOpException(FileOpErrors.DestinationExists(destination));

        try
        {
            Win32Files.MoveNoReplace(path, destination);
        }
        catch (Exception ex) when (FileOpErrors.IsAlreadyExists(ex))
        {
            // The no-replace move can still hit a target that appeared after the Path.Exists
            // check, and that case is reported exactly like the earlier check.
            throw new FileOpException(FileOpErrors.DestinationExists(destination));
        }
        catch (Exception ex)
        {
            throw new FileOpException(FileOpErrors.FromException(path, ex, FileOpErrorKind.IoError,
                Loc.Lf("“{0}”没能改名：{1}", FileOpErrors.Name(path), FileOpErrors.Reason(ex))));
        }
        return destination;
    }

    /// <summary>新建文件夹。返回新文件夹路径。</summary>
    /// <remarks>
    /// 不走 Directory.CreateDirectory —— 它对已经存在的目录是静默成功的。
    /// 目标已存在时报出已存在的情形。
    /// </remarks>
    public static string CreateFolder(string folder, string name)
    {
        if (ValidateName(name) is { } invalid)
            throw new FileOpException(FileOpErrors.Fail(Path.Combine(folder, name),
                FileOpErrorKind.InvalidName, invalid));
        var destination = Path.Combine(folder, name);
        if (Path.Exists(destination))
            throw new FileOpException(FileOpErrors.DestinationExists(destination));
        try
        {
            Win32Files.CreateDirectoryNoReplace(destination);
        }
        catch (Exception ex) when (FileOpErrors.IsAlreadyExists(ex))
        {
            throw new FileOpException(FileOpErrors.DestinationExists(destination));
        }
        catch (Exception ex)
        {
            throw new FileOpException(FileOpErrors.FromException(destination, ex, FileOpErrorKind.IoError,
                Loc.Lf("新建文件夹失败：{0}", FileOpErrors.Reason(ex))));
        }
        return destination;
    }

    /// <summary>生成一个在 folder 里不重名的默认名字。</summary>
    public static string SuggestNewFolderName(string folder)
        => Path.GetFileName(FileOpsIO.UniquePath(folder, Loc.L("新建文件夹"), isDirectory: true));

    /// <summary>
    /// 剪贴板粘贴用的目标名，在 folder 里不重名。
    /// </summary>
    public static string SuggestCopyName(string folder, string name, bool isDirectory)
        => Path.GetFileName(FileOpsIO.UniquePath(folder, name, isDirectory, copySuffix: true));
}
