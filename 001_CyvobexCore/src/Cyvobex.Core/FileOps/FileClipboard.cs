/*
 * Converts between a list of file paths with a cut/copy flag and a WPF data object that carries
 * the file-drop list plus a "Preferred DropEffect" hint. Create writes both formats. Read needs a
 * non-empty file-drop string array and takes the cut flag from the hint through ReadDropEffect and
 * IsCut, so a missing or unreadable hint counts as copy. No state is shared between the two
 * directions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace Cyvobex.Core.FileOps;

/// <summary>
/// 剪贴板里的文件条目：路径列表 + 是否剪切。
/// </summary>
public sealed record FileClipboardContent(IReadOnlyList<string> Paths, bool IsCut);

/// <summary>
/// 文件剪贴板的系统格式：复制 → <c>FileDrop</c> + "Preferred DropEffect" = Copy | Link；
/// 剪切 → FileDrop + DropEffect = Move。读端只认 <see cref="DataFormats.FileDrop"/>。
/// </summary>
public static class FileClipboard
{
    public const string PreferredDropEffectFormat = "Preferred DropEffect";

    /// <summary>
    /// These are bit flags combined with OR, so one effect value can hold several of them.
    /// </summary>
    private const int DROPEFFECT_COPY = 1;
    private const int DROPEFFECT_MOVE = 2;
    private const int DROPEFFECT_LINK = 4;

    /// <summary>构造一份 DataObject：FileDrop + Preferred DropEffect。</summary>
    public static DataObject Create(IReadOnlyList<string> paths, bool cut)
    {
        var data = new DataObject();
        data.SetData(DataFormats.FileDrop, paths.ToArray());
        // Copy stores 1|4 = 5 and cut stores 2.
        var effect = cut ? DROPEFFECT_MOVE : (DROPEFFECT_COPY | DROPEFFECT_LINK);
        // The int goes in as a 4-byte stream in machine byte order, which is the shape
        // ReadDropEffect checks first.
        data.SetData(PreferredDropEffectFormat, new MemoryStream(BitConverter.GetBytes(effect)));
        return data;
    }

    /// <summary>读系统剪贴板；没有 FileDrop（文本/图片/空）返回 null。DropEffect 缺失/畸形时按复制处理。</summary>
    public static FileClipboardContent? Read(IDataObject? data)
    {
        if (data is null || !data.GetDataPresent(DataFormats.FileDrop)) return null;
        // A payload that is not a string array, or an empty array, also gives null, so callers
        // never get an empty path list.
        if (data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return null;
        // Worked cases: effect 2 is a cut; 5 has no Move bit and is a copy; 3 has both Copy and
        // Move and counts as a copy; a missing or unreadable effect comes back as null and counts
        // as a copy.
        return new FileClipboardContent(paths, IsCut(ReadDropEffect(data)));
    }

    /// <summary>"Move 且无 Copy"即剪切；Copy 优先视作复制。</summary>
    internal static bool IsCut(int? effect) =>
        effect is { } e && (e & DROPEFFECT_MOVE) != 0 && (e & DROPEFFECT_COPY) == 0;

    /// <summary>
    /// 取自定义格式：跨进程常见是 4 字节 int 流（<see cref="MemoryStream"/>），也可能以 byte[]/int 对象出现。
    /// </summary>
    private static int? ReadDropEffect(IDataObject data)
    {
        if (!data.GetDataPresent(PreferredDropEffectFormat)) return null;
        try
        {
            var raw = data.GetData(PreferredDropEffectFormat);
            switch (raw)
            {
                case MemoryStream { Length: >= sizeof(int) } stream:
                {
                    var bytes = new byte[sizeof(int)];
                    // The stream is rewound first, and the length guard in the pattern makes sure
                    // four bytes are there to read.
                    stream.Position = 0;
                    stream.ReadExactly(bytes);
                    return BitConverter.ToInt32(bytes, 0);
                }
                // A byte array shorter than 4 falls through to the default case and reads as null.
                case byte[] { Length: >= sizeof(int) } bytes:
                    return BitConverter.ToInt32(bytes, 0);
                case int value:
                    return value;
                default:
                    return null;
            }
        }
        catch (Exception)
        {
            // 老旧/畸形 DataObject 的 GetData 可能抛——按复制处理。
            return null;
        }
    }
}
