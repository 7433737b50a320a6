/*
 * Builds a preview of a batch rename without renaming anything. Each input is either skipped, left
 * unchanged, or given a new name by find/replace or a whole-name template on the chosen part of
 * the name, then case conversion and name validation. Plan compiles the search once and calls
 * PlanOne for each item, passing a shared counter that advances only when an item's template
 * context is built. After that, MarkConflicts reclassifies duplicate targets and targets already
 * taken on disk. The disk is reached only through the exists and photo delegates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Cyvobex.Core.FileOps;

namespace Cyvobex.Core.Rename;

/// <summary>
/// 一次批量改名的完整计划。算出来和真的改名是分开的，这样我们能告诉用户
/// "会把 800 个文件改成什么样"，让他看完再点确认。
/// </summary>
public sealed record RenamePlan(
    IReadOnlyList<RenamePlanItem> Items,
    /// <summary>
    /// 整批用不了的原因，例如正则表达式写错了。一有这个就整批不让改名：批量改名的后果没法撤销，
    /// 每一行都显示原名，用户不会意识到是表达式本身出了问题。
    /// </summary>
    string? RuleError)
{
    /// <summary>实际要改名的那几项。</summary>
    public IReadOnlyList<RenamePlanItem> ToRename =>
        [.. Items.Where(i => i.Status == RenameStatus.Rename)];

    /// <summary>
    /// Gives the same number as ToRename.Count without building a list.
    /// </summary>
    public int RenameCount => Items.Count(i => i.Status == RenameStatus.Rename);
    public int ConflictCount => Items.Count(i => i.IsConflict);
    /// <summary>
    /// Only items still set to Rename are counted, so an invalid or conflicting item whose
    /// extension would change is left out.
    /// </summary>
    public int ExtensionChangeCount => Items.Count(i => i.Status == RenameStatus.Rename && i.ExtensionChanged);
}

/// <summary>
/// 算一批项目该改成什么名字。
/// </summary>
public static class RenamePlanner
{
    /// <summary>
    /// 计算一整批的改名方案。一整批一次算，这样才能把"和另一个已有的文件同名"、
    /// "这一批里几项改成同一个名字"扫出来。
    ///
    /// <paramref name="exists"/> 问文件系统里这个名字是不是已经有文件了。它是个委托是因为
    /// 这个方法不应该直接摸磁盘（单元测试需要不碰硬盘就能跑）；不传的话默认是 <see cref="Path.Exists"/>。
    ///
    /// <paramref name="photo"/> 按路径给出这个文件的 EXIF 元数据，只有模板里用到了拍摄信息时才会被调用，
    /// 文件夹从不调用。每一项的 <c>IsFolder</c> 由调用方填好再传进来，方法本身不再读磁盘。
    /// </summary>
    public static RenamePlan Plan(
        IReadOnlyList<RenameInput> inputs,
        RenameRules rules,
        Func<string, bool>? exists = null,
        Func<string, PhotoMetadata>? photo = null)
    {
        exists ??= Path.Exists;

        // 正则表达式只编译一次，不是每一项各编译一遍：800 个文件就是 800 倍开销。
        // 写错了的正则表达式算进这一批，而不是让这个方法自己抛 ArgumentException：
        // ViewModel 等计划好之后读 RuleError，给整批算成"取消"，而不是让用户对着一个空界面干瞪眼。
        Regex? regex = null;
        string? badRegex = null;
        // With an empty Find there is no regex; the item then gets either a whole-name template
        // (when Replace is non-empty) or only case conversion.
        if (rules.Find.Length > 0)
        {
            try
            {
                // Without UseRegex the text is escaped, so "a.b" matches only a literal dot; with
                // CaseSensitive false, IgnoreCase is added.
                string pattern = rules.UseRegex ? rules.Find : Regex.Escape(rules.Find);
                RegexOptions options = RegexOptions.CultureInvariant |
                                       (rules.CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
                // The timeout applies to each IsMatch and Replace call on this instance; exceeding
                // it throws RegexMatchTimeoutException, which the loop catches per item.
                regex = new Regex(pattern, options, RegexTimeout);
            }
            catch (ArgumentException ex)
            {
                badRegex = Localization.Loc.Lf("正则表达式有误：{0}", ex.Message);
            }
        }

        // 这批里是否用到了需要 EXIF 的标签，只算一次；不用就别白跑一遍元数据解析。
        bool needsPhoto = RenameTemplate.NeedsPhotoMetadata(rules);

        RenamePlanItem[] items = new RenamePlanItem[inputs.Count];
        // Passed by ref through PlanOne into Context, so numbering counts only items whose context
        // is built. For three files where the second does not match, the first gets 0 and the
        // third gets 1.
        long counter = 0;

        for (int i = 0; i < inputs.Count; i++)
        {
            RenameInput input = inputs[i];
            string oldName = FileOpErrors.Name(input.Path);
            bool include = input.Checked &&
                           (input.IsFolder ? rules.IncludeFolders : rules.IncludeFiles);

            // An unchecked item, or one whose kind is excluded, becomes Skipped; an included item
            // under a bad pattern becomes Unchanged, with its new name equal to its old name.
            if (!include || badRegex is not null)
            {
                items[i] = new RenamePlanItem(input.Path, oldName, oldName,
                    include ? RenameStatus.Unchanged : RenameStatus.Skipped, null);
                continue;
            }

            try
            {
                // Passing null when no tag needs EXIF means Context never calls the photo
                // delegate.
                items[i] = PlanOne(input, oldName, rules, regex, needsPhoto ? photo : null, ref counter);
            }
            catch (RegexMatchTimeoutException)
            {
                // 正则表达式太复杂的话，改出来的名字算不动就算"出错"，不让它把整批弄断。
                items[i] = new RenamePlanItem(input.Path, oldName, oldName,
                    RenameStatus.Error, Localization.Loc.L("正则表达式太复杂，算不出新名字"));
            }
        }

        // 同名检查必须放在每一项算完之后一次算，不能在 PlanOne 里边算边查：
        // 一个项目改成的名字可能正好是另一个项目原来的名字，边算边查会把先后顺序搞乱，
        // 结果取决于排序，而不是每一项自己改成什么。
        MarkConflicts(items, exists);

        return new RenamePlan(items, badRegex);
    }

    private static RenamePlanItem PlanOne(RenameInput input, string oldName, RenameRules rules,
        Regex? regex, Func<string, PhotoMetadata>? photo, ref long counter)
    {
        // 文件夹没有扩展名，不能按最后一个 "." 拆（名字里有点的文件夹不少）。
        string nameOnly = input.IsFolder ? oldName : Path.GetFileNameWithoutExtension(oldName);
        // GetExtension keeps the leading dot and takes only the last segment: "a.tar.gz" gives
        // name "a.tar" and extension ".gz".
        string ext = input.IsFolder ? "" : Path.GetExtension(oldName);

        // 没有主文件名的东西（例如 ".gitignore"，整个文件名就是扩展名）不拆，
        // 否则"只改名"改出来会是 ".gitignore.gitignore" 这种怪东西。
        if (nameOnly.Length == 0)
        {
            nameOnly = oldName;
            ext = "";
        }

        // 只改扩展名却没有扩展名，就没什么可改的。
        if (rules.Scope == RenameScope.ExtensionOnly && ext.Length == 0)
        {
            return new RenamePlanItem(input.Path, oldName, oldName, RenameStatus.Unchanged, null);
        }

        // 改名范围决定了查找替换只对哪一部分起作用、最后拼回去时哪一块要加上。
        (string prefix, string body, string suffix) = rules.Scope switch
        {
            RenameScope.NameOnly => ("", nameOnly, ext),
            RenameScope.ExtensionOnly => (nameOnly + ".", ext[1..], ""),
            _ => ("", oldName, ""),
        };

        // Example for "photo.JPG": NameOnly gives body "photo" and suffix ".JPG"; ExtensionOnly
        // gives prefix "photo." and body "JPG"; any other scope works on the whole name.
        string replaced = body;
        bool usedFallback = false;
        bool changed = false;

        if (regex is not null)
        {
            if (regex.IsMatch(body))
            {
                // The context is built once per item before Replace, so every match in one name
                // sees the same counter value and date.
                TemplateContext ctx = Context(input, rules, photo, counter++);
                // A count of -1 replaces every match and 1 only the first; the Match is passed
                // only in regex mode, so plain-text mode hands no match groups to the template.
                replaced = regex.Replace(body, m =>
                    RenameTemplate.Expand(rules.Replace, ctx, rules.UseRegex ? m : null, ref usedFallback),
                    rules.MatchAll ? -1 : 1);
                changed = true;
            }
        }
        else if (rules.Find.Length == 0 && rules.Replace.Length > 0)
        {
            // 没填"查找"只有"替换"：整段名字按模板换成新名字。
            TemplateContext ctx = Context(input, rules, photo, counter++);
            // Singleline lets ^.*$ span the whole body even if it contains newlines, so the
            // template sees the entire part as the match.
            replaced = RenameTemplate.Expand(rules.Replace, ctx, WholePart.Match(body), ref usedFallback);
            changed = true;
        }

        replaced = ApplyCase(replaced, rules.Case);
        // A case mode alone counts as a change even with no Find or Replace; if the result equals
        // the old name, the check below still returns Unchanged.
        changed |= rules.Case != RenameCase.None;

        if (!changed)
        {
            return new RenamePlanItem(input.Path, oldName, oldName, RenameStatus.Unchanged, null);
        }

        // 扩展名被删空了就连前面的点一起去掉，别留下结尾的 "."。
        if (rules.Scope == RenameScope.ExtensionOnly && replaced.Length == 0)
        {
            // Replacing "JPG" with nothing in "photo.JPG" sets the prefix to "photo" and drops the
            // dot, giving "photo".
            prefix = nameOnly;
        }

        string newName = prefix + replaced + suffix;

        // String equality here is ordinal, so "a.txt" to "A.txt" is a real rename.
        if (newName == oldName)
        {
            return new RenamePlanItem(input.Path, oldName, oldName, RenameStatus.Unchanged, null)
            {
                UsedTakenFallback = usedFallback,
            };
        }

        // The extension comparison ignores case, so ".JPG" to ".jpg" is not flagged; folders are
        // never flagged.
        bool extChanged = !input.IsFolder &&
                          !string.Equals(Path.GetExtension(oldName), Path.GetExtension(newName),
                              StringComparison.OrdinalIgnoreCase);

        // A non-null result is the message. The item keeps the proposed name so the preview can
        // show what was rejected.
        string? invalid = FileOperations.ValidateName(newName);
        if (invalid is not null)
        {
            return new RenamePlanItem(input.Path, oldName, newName, RenameStatus.Invalid, invalid)
            {
                UsedTakenFallback = usedFallback,
            };
        }

        return new RenamePlanItem(input.Path, oldName, newName, RenameStatus.Rename, null)
        {
            ExtensionChanged = extChanged,
            UsedTakenFallback = usedFallback,
        };
    }

    /// <summary>
    /// 把一个项目的上下文算出来。EXIF 只读一次且只在要用的时候读：读元数据要打开文件、
    /// 读文件头，对两千张照片来说这是两千次磁盘读取，没必要给纯文件名模板付这个代价。
    /// </summary>
    private static TemplateContext Context(
        RenameInput input, RenameRules rules, Func<string, PhotoMetadata>? photo, long counterIndex)
    {
        // Folders, a missing delegate, or a null result all fall back to PhotoMetadata.Empty.
        PhotoMetadata meta = (input.IsFolder ? null : photo?.Invoke(input.Path)) ?? PhotoMetadata.Empty;

        // 拍摄时间取不到就退回修改时间，并记下是退回来的。
        bool fellBack = meta.Taken is null;
        // With no capture time, the modified time is used.
        DateTime taken = meta.Taken ?? input.Modified;

        DateTime date = rules.DateSource switch
        {
            RenameDateSource.Created => input.Created,
            RenameDateSource.Taken => taken,
            _ => input.Modified,
        };

        // The first flag is set only when the chosen date itself came from the fallback; the
        // second records the fallback for taken-time tags whatever the date source.
        return new TemplateContext(date, rules.DateSource == RenameDateSource.Taken && fellBack,
            taken, fellBack, meta, counterIndex);
    }

    /// <summary>
    /// 标出冲突：这一批里几项改成同一个名字的全部算重复；改成的名字已经有别的文件占着的算已存在。
    /// 同一批里正要改走的原名不算占着。
    /// </summary>
    private static void MarkConflicts(RenamePlanItem[] items, Func<string, bool> exists)
    {
        // Case-insensitive, so "A.txt" and "a.txt" count as the same target.
        StringComparer comparer = StringComparer.OrdinalIgnoreCase;

        // Each item's index is kept so the updated record is written back to its own slot.
        foreach (IGrouping<string, (RenamePlanItem Item, int Index)> group in items
                     .Select((item, index) => (Item: item, Index: index))
                     .Where(x => x.Item.Status == RenameStatus.Rename)
                     .GroupBy(x => x.Item.NewPath, comparer))
        {
            int count = group.Count();
            if (count < 2)
            {
                continue;
            }

            foreach ((RenamePlanItem item, int index) in group)
            {
                // Every member of the group is marked, the first included, so none of them is
                // renamed.
                items[index] = item with
                {
                    Status = RenameStatus.ConflictInBatch,
                    Message = Localization.Loc.Lf("这一批里有 {0} 项会改成同一个名字", count),
                };
            }
        }

        // 一项被标成已存在后它就不再改走，原名又算占着了，所以要反复查到没有新的为止。
        bool changed = true;
        while (changed)
        {
            changed = false;
            // Rebuilt on every pass from items still set to Rename, so the original paths of batch
            // duplicates and disk conflicts count as occupied.
            var leaving = new HashSet<string>(
                items.Where(i => i.Status == RenameStatus.Rename).Select(i => i.Path), comparer);

            for (int i = 0; i < items.Length; i++)
            {
                RenamePlanItem item = items[i];
                if (item.Status != RenameStatus.Rename)
                {
                    continue;
                }

                string target = item.NewPath;
                // A target equal to the item's own path (a case-only rename) is skipped, because
                // exists would find the file itself. If B targets A's path while A is renamed
                // away, that is fine; once A becomes ConflictOnDisk, B is caught on the next pass.
                if (!comparer.Equals(target, item.Path) && !leaving.Contains(target) && exists(target))
                {
                    items[i] = item with
                    {
                        Status = RenameStatus.ConflictOnDisk,
                        Message = Localization.Loc.Lf("已存在同名项目“{0}”", item.NewName),
                    };
                    changed = true;
                }
            }
        }
    }

    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Matches the whole part, used when only Replace is given.
    /// </summary>
    private static readonly Regex WholePart = new(@"^.*$", RegexOptions.Singleline | RegexOptions.CultureInvariant);

    internal static string ApplyCase(string s, RenameCase mode) => mode switch
    {
        RenameCase.Lower => s.ToLower(CultureInfo.CurrentCulture),
        RenameCase.Upper => s.ToUpper(CultureInfo.CurrentCulture),
        RenameCase.Sentence => Sentence(s),
        RenameCase.TitleCase => Title(s),
        _ => s,
    };

    private static string Sentence(string s)
    {
        // Lowercases everything, then uppercases the first letter found, skipping digits and
        // punctuation: "2024 TRIP" becomes "2024 Trip".
        char[] chars = s.ToLower(CultureInfo.CurrentCulture).ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            if (char.IsLetter(chars[i]))
            {
                chars[i] = char.ToUpper(chars[i], CultureInfo.CurrentCulture);
                break;
            }
        }

        return new string(chars);
    }

    private static string Title(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        // A run of letters and digits is one word; its first character is uppercased and the rest
        // lowercased. For example, "it's a_b2c" becomes "It's A_B2c".
        bool inWord = false;
        foreach (char c in s)
        {
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(inWord
                    ? char.ToLower(c, CultureInfo.CurrentCulture)
                    : char.ToUpper(c, CultureInfo.CurrentCulture));
                inWord = true;
            }
            else
            {
                sb.Append(c);
                // 撇号（' 和 U+2019）后面不算新单词
                inWord &= c is '\'' or '\u2019';
            }
        }

        return sb.ToString();
    }
}
