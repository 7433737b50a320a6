using Cyvobex.Core.Editing;
using Cyvobex.Core.FileOps;
using Cyvobex.Core.Localization;

namespace Cyvobex.Core.Batch;

/// <summary>The outcome of writing an output: where it went, the original's recycle-bin handle when it was
/// replaced, or why it failed.</summary>
public sealed record ReplaceResult(string? OutputPath, RecycledItem? Recycled, string? Error)
{
    public static ReplaceResult Fail(string error) => new(null, null, error);
}

/// <summary>
/// Writing outputs beside their sources without ever losing a file: new files go through a temp sibling and
/// one move; a replacement moves the original to the recycle bin (or the local backup) first and puts it back
/// when the output cannot take its place.
/// </summary>
public static class OriginalReplacer
{
    /// <summary>
    /// Replaces <paramref name="source"/> with <paramref name="outputName"/> in the same folder:
    /// <paramref name="writeTemp"/> writes the output to a temp path, the original goes to the recycle bin, the
    /// temp moves into place (under the next free name when the name is still taken). Never throws.
    /// </summary>
    public static ReplaceResult Replace(string source, string outputName, Action<string> writeTemp, FileOpsEnvironment env)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(source))!;
        var target = Path.Combine(folder, outputName);
        var temp = ImageExporter.TempPathBeside(target, "cyvobex-tmp");
        try
        {
            writeTemp(temp);
        }
        catch (Exception e)
        {
            ImageExporter.TryDelete(temp);
            return ReplaceResult.Fail(Reason(e));
        }

        var (recycled, failure) = NoRecycleBinMoves.RecycleOrBackupToLocal(source, env);
        if (recycled is null)
        {
            ImageExporter.TryDelete(temp);
            return ReplaceResult.Fail(Loc.Lf("无法把原图移到回收站：{0}", failure?.Message ?? ""));
        }
        if (Path.Exists(target))
        {
            // The name is still taken (another file has it): write beside it under the next free name.
            target = Path.Combine(folder, AvailableName(Path.GetFileNameWithoutExtension(outputName),
                Path.GetExtension(outputName).TrimStart('.'), folder, []));
        }
        try
        {
            File.Move(temp, target);
        }
        catch (Exception e)
        {
            ImageExporter.TryDelete(temp);
            // Put the original back; if even that fails, say so.
            var restore = NoRecycleBinMoves.RestoreFromRecycle(recycled, env);
            return ReplaceResult.Fail(Loc.Lf("写入失败：{0}", e.Message) + (restore is null ? "" : Loc.L("。") + restore.Message));
        }
        return new ReplaceResult(target, recycled, null);
    }

    /// <summary>
    /// The first free <c>stem.ext</c>, <c>stem (1).ext</c>, … in <paramref name="folder"/>: free in
    /// <paramref name="taken"/> (lower-cased names already planned) and on disk (<paramref name="exists"/>,
    /// default <see cref="Path.Exists"/>). The name picked is added to <paramref name="taken"/>.
    /// </summary>
    public static string AvailableName(string stem, string ext, string folder, HashSet<string> taken, Func<string, bool>? exists = null)
    {
        exists ??= Path.Exists;
        string Name(string s) => ext.Length > 0 ? s + "." + ext : s;
        var name = Name(stem);
        for (var n = 1; taken.Contains(name.ToLowerInvariant()) || exists(Path.Combine(folder, name)); n++)
            name = Name($"{stem} ({n})");
        taken.Add(name.ToLowerInvariant());
        return name;
    }

    /// <summary>Writes a new file at <paramref name="target"/> through a temp sibling; never overwrites. Throws on failure.</summary>
    public static void WriteNew(string target, Action<string> writer)
    {
        var temp = ImageExporter.TempPathBeside(Path.GetFullPath(target), "cyvobex-tmp");
        try
        {
            writer(temp);
            File.Move(temp, target, overwrite: false);
        }
        catch
        {
            ImageExporter.TryDelete(temp);
            throw;
        }
    }

    /// <summary>The user-facing reason an item failed.</summary>
    public static string Reason(Exception e) => e switch
    {
        EditingException => e.Message,
        FileOpException f => f.Failure.Message,
        _ => Loc.Lf("写入失败：{0}", e.Message),
    };
}
