/*
 * Holds every batch-rename setting as an immutable record, with defaults that match Find as plain
 * text, replace all matches, use scope All and case None, include both files and folders, and date
 * templates from the Taken source.
 */
namespace Cyvobex.Core.Rename;

/// <summary>
/// 批量改名的全部规则。不可变，改规则时用 <c>with</c> 表达式派生一份新的。
/// </summary>
public sealed record RenameRules
{
    /// <summary>要找的东西。不用正则表达式时按原文匹配。</summary>
    public string Find { get; init; } = "";

    /// <summary>替换成这个串，里面的模板标签由 <see cref="RenameTemplate"/> 展开。</summary>
    public string Replace { get; init; } = "";

    /// <summary>
    /// UseRegex and CaseSensitive both default to false, unlike the switches below that default to
    /// true.
    /// </summary>
    public bool UseRegex { get; init; }
    public bool CaseSensitive { get; init; }

    /// <summary>
    /// 名字里每一处匹配都替换；关掉就只换第一处。
    /// </summary>
    public bool MatchAll { get; init; } = true;

    public RenameScope Scope { get; init; } = RenameScope.All;
    public RenameCase Case { get; init; } = RenameCase.None;

    /// <summary>文件要不要改名。</summary>
    public bool IncludeFiles { get; init; } = true;

    /// <summary>文件夹要不要改名。</summary>
    public bool IncludeFolders { get; init; } = true;

    /// <summary>模板里的日期取哪一个时间。</summary>
    public RenameDateSource DateSource { get; init; } = RenameDateSource.Taken;
}
