using System.Globalization;
using Cyvobex.Core.Localization;

namespace Cyvobex.Core.Video;

/// <summary>
/// Output naming and the two-phase save that keeps the source safe. Every edit
/// writes to a <c>.cyvobex-partial</c> sibling first and is committed with a
/// no-overwrite move only after FFmpeg exited cleanly, so a failed or cancelled
/// run never replaces anything and never leaves a misleading finished file.
/// </summary>
public static class VideoOutput
{
    public const string PartialExtension = ".cyvobex-partial";

    /// <summary>
    /// Default trim path: a sibling named <c>&lt;stem&gt;-剪辑.&lt;ext&gt;</c>, made
    /// unique by <see cref="UniquePath"/>.
    /// </summary>
    public static string TrimmedPath(string source, string extension, IReadOnlySet<string>? reserved = null)
        => UniquePath(Folder(source), Loc.Lf("{0}-剪辑", Stem(source)), extension, reserved);

    /// <summary>Default rotation path, same shape as <see cref="TrimmedPath"/>.</summary>
    public static string RotatedPath(string source, string extension, IReadOnlySet<string>? reserved = null)
        => UniquePath(Folder(source), Loc.Lf("{0}-旋转", Stem(source)), extension, reserved);

    /// <summary>Default compression path: always an MP4, whatever the source.</summary>
    public static string CompressedPath(string source, IReadOnlySet<string>? reserved = null)
        => UniquePath(Folder(source), Loc.Lf("{0}-压缩", Stem(source)), "mp4", reserved);

    /// <summary>The PNG path for a frame grab at <paramref name="seconds"/>.</summary>
    public static string FramePath(string source, double seconds, IReadOnlySet<string>? reserved = null)
    {
        // Milliseconds so two captures a second apart do not collide.
        var ms = (long)Math.Round(Math.Max(0, seconds) * 1000);
        var ts = $"{ms / 60000:00}-{ms / 1000 % 60:00}-{ms % 1000:000}";
        return UniquePath(Folder(source), Loc.Lf("{0} 截帧 {1}", Stem(source), ts), "png", reserved);
    }

    /// <summary>
    /// The first <paramref name="folder"/>/<paramref name="stem"/>.<paramref name="extension"/>
    /// that neither exists on disk nor appears in <paramref name="reserved"/>, writing
    /// <c>name (2)</c> ... after the untouched name. <paramref name="reserved"/> lets
    /// several edits of one source pick distinct paths before any of them has
    /// finished writing.
    /// </summary>
    public static string UniquePath(string folder, string stem, string extension,
        IReadOnlySet<string>? reserved = null)
    {
        var ext = extension.TrimStart('.');
        string Make(string s) => Path.Combine(folder, ext.Length == 0 ? s : s + "." + ext);
        bool Taken(string p) => File.Exists(p) || Directory.Exists(p) || (reserved?.Contains(p) ?? false);

        var first = Make(stem);
        if (!Taken(first)) return first;
        for (var n = 2; ; n++)
        {
            var candidate = Make(stem + " (" + n.ToString(CultureInfo.InvariantCulture) + ")");
            if (!Taken(candidate)) return candidate;
        }
    }

    /// <summary>
    /// FFmpeg's working file for <paramref name="finalPath"/>: <c>name.ext.cyvobex-partial</c>,
    /// or one with a random suffix when that name is already taken.
    /// <see cref="Commit"/> later moves it to the real name.
    /// </summary>
    public static string PartialPathFor(string finalPath)
    {
        var p = finalPath + PartialExtension;
        if (!File.Exists(p)) return p;
        return finalPath + "." + Guid.NewGuid().ToString("N")[..8] + PartialExtension;
    }

    /// <summary>
    /// Publishes a finished partial file. The visible check is a courtesy; the move
    /// itself is no-overwrite, so a name another process wrote in the meantime is
    /// never replaced.
    /// </summary>
    internal static void Commit(string partial, string finalPath)
    {
        if (File.Exists(finalPath) || Directory.Exists(finalPath))
        {
            TryDelete(partial);
            throw new VideoException(Loc.Lf("已有同名文件，没有覆盖：{0}", Path.GetFileName(finalPath)), finalPath);
        }
        try { File.Move(partial, finalPath, overwrite: false); }
        catch (IOException e)
        {
            TryDelete(partial);
            throw new VideoException(Loc.Lf("保存失败：{0}", Path.GetFileName(finalPath)), e.Message);
        }
    }

    internal static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
    }

    /// <summary>Refuses a destination that cannot be committed to.</summary>
    internal static void EnsureWritable(string finalPath)
    {
        if (File.Exists(finalPath) || Directory.Exists(finalPath))
            throw new VideoException(Loc.Lf("已有同名文件，没有覆盖：{0}", Path.GetFileName(finalPath)), finalPath);
        var dir = Path.GetDirectoryName(Path.GetFullPath(finalPath));
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            throw new VideoException(Loc.L("保存位置不存在。"), finalPath);
    }

    private static string Folder(string source) => Path.GetDirectoryName(Path.GetFullPath(source)) ?? "";
    private static string Stem(string source) => Path.GetFileNameWithoutExtension(source);
}
