/*
 * Supports type-to-select. TypeSelectBuffer accumulates keystrokes and restarts after a pause
 * longer than Timeout, and TypeSelect.Find matches the accumulated text against names. The match
 * uses a culture-aware prefix comparison that ignores case, accents, kana type and width, and it
 * wraps around the list starting near the current index.
 */
using System.Linq;

namespace Cyvobex.Core.Browsing;

/// <summary>
/// 类型查找缓冲：键入间隔超时自动清零，从零重来。纯函数，时间由调用方传入，
/// 便于单元测试不依赖挂钟。
/// </summary>
public sealed class TypeSelectBuffer
{
    /// <summary>超时窗口（1 秒）。</summary>
    public static System.TimeSpan Timeout { get; } = System.TimeSpan.FromSeconds(1);

    private string text = "";
    /// <summary>
    /// MinValue makes the first Append always begin with an empty buffer.
    /// </summary>
    private System.DateTime last = System.DateTime.MinValue;

    /// <summary>追加一个键入字符，返回当前缓冲（超时即从空开始）。</summary>
    public string Append(string typed, System.DateTime now)
    {
        // A strictly greater comparison means a gap of exactly one second still appends.
        if (now - last > Timeout)
        {
            text = "";
        }

        last = now;
        text += typed;

        return text;
    }

    public void Reset() => text = "";
}

public static class TypeSelect
{
    /// <summary>
    /// 按名称首字母主匹配：单字符连发重复 = 轮换该首字母；
    /// 多字符字母串前缀匹配；未命中则保留当前项（返回 -1）。
    /// 大小写中性：纯大写名称也能被小写缓冲命中。
    /// </summary>
    public static int Find(System.Collections.Generic.IReadOnlyList<string> names, int current, string typed)
    {
        if (names.Count == 0 || string.IsNullOrEmpty(typed))
        {
            return -1;
        }

        char first = typed[0];
        // "aaa" counts as cycling and searches for "a"; "ab" searches for the prefix "ab"; a
        // single "a" is not cycling but still skips the current item.
        bool cycle = typed.Length > 1 && typed.All(c => c == first);
        string query = cycle ? first.ToString() : typed;

        // 单字符（含轮换）须跳过当前项，否则会永远停在原地；多字符则首选当前项本身。
        bool skipCurrent = typed.Length == 1 || cycle;
        // With current 3 and 5 names, a single key scans 4, 0, 1, 2 and finally 3, so a sole match
        // still returns the current item.
        int start = current < 0 ? 0 : skipCurrent ? current + 1 : current;

        var culture = System.Globalization.CultureInfo.CurrentCulture.CompareInfo;
        const System.Globalization.CompareOptions options =
            System.Globalization.CompareOptions.IgnoreCase
            | System.Globalization.CompareOptions.IgnoreNonSpace
            | System.Globalization.CompareOptions.IgnoreKanaType
            | System.Globalization.CompareOptions.IgnoreWidth;

        for (int i = 0; i < names.Count; i++)
        {
            // The modulo wraps the scan back to the start of the list.
            int idx = (start + i) % names.Count;

            if (culture.IsPrefix(names[idx], query, options))
            {
                return idx;
            }
        }

        return -1;
    }
}
