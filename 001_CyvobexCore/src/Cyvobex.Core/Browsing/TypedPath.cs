/*
 * Turns address-bar text into a normalized absolute directory path. Clean strips stray lines and
 * quotes, then Parse expands %VAR% and a leading ~ and converts slashes to backslashes. It
 * requires a drive or UNC root before calling GetFullPath and TrimTrailingSeparator. Failures
 * return an Error string instead of throwing, except for exceptions outside the three caught
 * types.
 */
namespace Cyvobex.Core.Browsing;

/// <summary>
/// 地址栏输入解析为绝对目录（地址栏 / 跳转目录对话框）：
/// 粘贴/输入带引号、尾分隔符、环境变量或 ~ 的路径 → 规范化的绝对目录。
/// 纯解析：是否存在、是否指向文件都由调用方判定（不同入口对错误的呈现不同）。
/// </summary>
public sealed record TypedPathResult(string? FullPath, string? Error)
{
    /// <summary>解析成功（FullPath 可用）；文件/目录存在性由调用方再判。</summary>
    public bool Succeeded => FullPath != null;
}

public static class TypedPath
{
    /// <summary>
    /// 把用户键入/粘贴的路径文本解析为绝对目录。
    /// 只接受绝对路径（盘符或 UNC）：无声明相对路径的工作目录，解析出来必然违背预期。
    /// </summary>
    public static TypedPathResult Parse(string typed, string? userProfile = null, System.Func<string, string>? expandVariables = null)
    {
        string s = Clean(typed);

        if (s.Length == 0)
        {
            // Input that is only whitespace or quotes also ends up empty after Clean.
            return new TypedPathResult(null, "empty");
        }

        expandVariables ??= System.Environment.ExpandEnvironmentVariables;

        if (s.Contains('%'))
        {
            s = expandVariables(s);
        }

        if (s == "~" || s.StartsWith("~/", System.StringComparison.Ordinal) || s.StartsWith("~\\", System.StringComparison.Ordinal))
        {
            // "~/docs" becomes the profile path plus "/docs", and the slash replacement below
            // turns that into a backslash; "~foo" is left unchanged.
            s = (userProfile ?? System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile))
              + s[1..];
        }

        // 正斜杠统一成 Windows 分隔符再判根（粘贴路径常带 /；Path.GetFullPath 本也接受）。
        s = s.Replace('/', '\\');

        // "C:" 经 GetFullPath 得到的是该盘当前目录而非盘根——补成 "C:\" 再解析。
        if (s.Length == 2 && s[1] == ':' && char.IsAsciiLetter(s[0]))
        {
            // For example, "D:" becomes "D:\" and resolves to the drive root.
            s += "\\";
        }

        // 用户显式给了锚点却被静默补上当前目录，得到的路径必然不是用户想要的目标。
        if (!IsRooted(s))
        {
            return new TypedPathResult(null, "not rooted");
        }

        try
        {
            // GetFullPath collapses "." and ".." segments; for example, "C:\a\..\b\" becomes
            // "C:\b\", which is then trimmed to "C:\b".
            return new TypedPathResult(TrimTrailingSeparator(System.IO.Path.GetFullPath(s)), null);
        }
        catch (System.Exception e) when (e is System.ArgumentException or System.NotSupportedException or System.IO.PathTooLongException)
        {
            return new TypedPathResult(null, e.Message);
        }
    }

    /// <summary>
    /// 清洗输入：Trim → 首个换行截断（粘贴多行取首行）→ 英文/中文双引号剥离再 Trim
    /// （引号内的空格保留；引号外的边角空格也剔除）。
    /// </summary>
    public static string Clean(string? typed)
    {
        string s = (typed ?? "").Trim();

        int nl = s.IndexOfAny(new[] { '\r', '\n' });

        if (nl >= 0)
        {
            s = s[..nl].Trim();
        }

        // Any number of straight or curly quotes are trimmed from both ends, paired or not, so
        // "“C:\x" becomes "C:\x".
        s = s.Trim('"', '“', '”').Trim();

        return s;
    }

    /// <summary>盘符根（"C:\"）或 UNC 共享根（"\\host\share\"）。盘符相对（"C:foo"）及 "/" 均为假根。</summary>
    private static bool IsRooted(string s) =>
        (s.Length >= 3 && char.IsAsciiLetter(s[0]) && s[1] == ':' && s[2] == '\\')
        || (s.Length > 2 && s.StartsWith("\\\\", System.StringComparison.Ordinal) && s[2] != '\\');

    /// <summary>
    /// 去尾随分隔符；最短根（"C:\"）原样返回。
    /// </summary>
    public static string TrimTrailingSeparator(string path) =>
        path.Length <= 3 ? path : path.TrimEnd('\\');
}
