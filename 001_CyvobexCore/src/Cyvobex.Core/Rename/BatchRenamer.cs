/*
 * Renames a batch of files so that a target still held by another pending source does not block
 * the rename. Requests whose target is another request's source first move to a temporary name,
 * all other requests are renamed directly, and then the moved-aside ones go from their temporary
 * names to their new names in request order. Successes become PathMove entries in request order,
 * and Reverse and Forward turn them back into requests for undo and redo.
 */
using Cyvobex.Core.FileOps;
using Cyvobex.Core.FileOpsUi;
using Cyvobex.Core.Localization;

namespace Cyvobex.Core.Rename;

/// <summary>
/// 批量改名，两步来做才不会自己把自己撞掉。
///
/// 比如 A.jpg→B.jpg 且 B.jpg→C.jpg 的时候，先改 A 这一步就会碰上 B。所以上层的
/// 想法都是先算一遍有没有撞，有就让用户换个带编号的格式。但实际操作中并不是总用
/// 那种格式，所以这里顺便兜一下：这轮要改名的目标要是碰上了还在等着改的源，就先
/// 弄个没人在意的临时名顶掉那个位置，把原来撞的那个挪开，再改到自己的位置。第二
/// 步从不抛错，因为要是干扰路径可行而第二步却不行，两步谁先谁后就得分清楚，那
/// 只会把简单的事弄复杂。
/// </summary>
public static class BatchRenamer
{
    public static BatchRenameResult Execute(IReadOnlyList<RenameRequest> requests, IProgress<FileOpProgress>? progress = null)
    {
        int completed = 0;
        // Each request reports once, so completed runs from 1 to requests.Count: a pass-one
        // failure reports there, and the rest report in the second or third pass.
        void Report(string path)
        {
            progress?.Report(new FileOpProgress(++completed, requests.Count, path, 0, 0));
        }

        // A target matching any pending source, compared without case, marks its request to go
        // aside first.
        var byPath = new HashSet<string>(requests.Select(r => r.Path), StringComparer.OrdinalIgnoreCase);
        // Slots stay null for requests that failed or were put back, and those are dropped at the
        // end.
        var done = new PathMove[requests.Count];
        var failures = new List<FileOpFailure>();

        // 谁挡谁的这一层说的是盘上，所以必须不分大小写：A.jpg 和 a.jpg 在 NTFS 上
        // 是同一个文件，可字典不这么看——只改了大小写的那一个会被当成临时位置挪
        // 走，实际上什么都没动，下一步就对著一个已经不存在的文件操作。
        var diskComparer = StringComparer.OrdinalIgnoreCase;

        // 进 PathMove 的只能是真的改了，不管是路径还是大小写
        Dictionary<int, string> movedAside = new();
        for (int i = 0; i < requests.Count; i++)
        {
            RenameRequest r = requests[i];
            string target = Target(r);
            // Example: A.jpg→B.jpg, where B.jpg is also a source, goes aside here; A.jpg→a.jpg, or
            // A.jpg→Z.jpg with no Z.jpg source, waits for the next pass.
            if (diskComparer.Equals(target, r.Path) || !byPath.Contains(target)) continue;
            try { movedAside[i] = FileOperations.Rename(r.Path, TempName(i)); }
            catch (FileOpException e) { failures.Add(e.Failure); Report(r.Path); }
        }

        for (int i = 0; i < requests.Count; i++)
        {
            RenameRequest r = requests[i];
            string target = Target(r);
            // This is the same test as the first pass, so requests that went aside or failed there
            // are skipped and never renamed twice.
            if (diskComparer.Equals(target, r.Path) || !byPath.Contains(target))
            {
                try
                {
                    done[i] = new PathMove(r.Path, FileOperations.Rename(r.Path, r.NewName));
                }
                catch (FileOpException e) { failures.Add(e.Failure); }
                Report(r.Path);
            }
        }

        // The colliding sources have been moved off in the earlier passes, unless that move
        // failed.
        foreach (var (i, tempPath) in movedAside.OrderBy(t => t.Key))
        {
            RenameRequest r = requests[i];
            try
            {
                done[i] = new PathMove(r.Path, FileOperations.Rename(tempPath, r.NewName));
            }
            catch (FileOpException e)
            {
                // 同一个目录里改个名只有两种可能，而且都不是磁盘的错：名字被别的程序占
                // 了（共享冲突），或者和同目录已有的文件撞上了（名字已存在）。临时名
                // 是这轮自己认的，既不可能被别人先占走，也不可能撞上别的文件，所以这
                // 一步失败只能是后一种——而 PlanRenames 在这之前数的是当初那批名字，
                // 挡子临时名抢走目标的话那边根本看不见，真实的原因会是个干巴巴的“撞
                // 上已有文件”。要是目标名当时又没列在本轮的源里才会这样。至于原名：
                // 别人接着占了它的话文件就已经没有这个名字了，原因要按实说，不能说“已
                // 经放回原位”，那不是真的。
                string originalName = FileOpErrors.Name(r.Path);
                try
                {
                    FileOperations.Rename(tempPath, originalName);
                    failures.Add(e.Failure with { Path = r.Path,
                        Message = Loc.Lf("“{0}”没能改成“{1}”：{2}", originalName, r.NewName, e.Failure.Message) });
                }
                catch (FileOpException)
                {
                    // The file now keeps its temporary name, so this move is recorded and undo can
                    // still reach it.
                    done[i] = new PathMove(r.Path, tempPath);
                    failures.Add(e.Failure with { Path = r.Path,
                        Message = Loc.Lf("“{0}”没能改成“{1}”，也没能改回原名，现在的名字是“{2}”",
                            originalName, r.NewName, FileOpErrors.Name(tempPath)) });
                }
            }
            Report(r.Path);
        }

        return new BatchRenameResult(done.Where(d => d is not null).Select(d => d!).ToList(), failures);
    }

    /// <summary>
    /// Example: D:\p\A.jpg with NewName B.jpg gives D:\p\B.jpg, so the target stays in the source's
    /// directory.
    /// </summary>
    static string Target(RenameRequest r) => Path.Combine(Path.GetDirectoryName(r.Path) ?? "", r.NewName);

    /// <summary>
    /// The prefix plus GUID is cut to 24 characters, which keeps 8 hex digits, and the request
    /// index is appended, so index 3 ends in -3.
    /// </summary>
    static string TempName(int index)
    {
        // 临时名带 GUID 是为了抗崩溃：进程没退出来的时候盘上就会多一个“.cyvobex-rename-…”，
        // 这种连接的改名要点名才改，以后谁手动再看到才知道那是什么。名字占满 W11 的名字上限，
        // 就算改的就是这个位置上已经有的文件也改不动，用户会卡在一个出不来的地方。
        return $".cyvobex-rename-{Guid.NewGuid():N}"[..24] + "-" + index;
    }

    /// <summary>互逆时还原也是批量改名，补偿目标算对了它自己查冲突、挪位置都不用另外写。</summary>
    internal static IReadOnlyList<RenameRequest> Reverse(IReadOnlyList<PathMove> moves)
    {
        // The moves run backwards, each renaming To back to From's name, so the last rename is
        // undone first.
        return moves.Reverse().Select(m => new RenameRequest(m.To, FileOpErrors.Name(m.From))).ToList();
    }

    internal static IReadOnlyList<RenameRequest> Forward(IReadOnlyList<PathMove> moves)
    {
        return moves.Select(m => new RenameRequest(m.From, FileOpErrors.Name(m.To))).ToList();
    }

    /// <summary>
    /// A zero done count wins even when failures exist, and the failure count is shown only when it
    /// is nonzero.
    /// </summary>
    public static string Summary(BatchRenameResult r) =>
        r.Done.Count == 0 ? Loc.L("没有重命名任何项目")
            : r.Failed.Count == 0 ? Loc.Lf("已重命名 {0} 项，Ctrl+Z 撤销", r.Done.Count)
            : Loc.Lf("已重命名 {0} 项，{1} 项失败，Ctrl+Z 撤销", r.Done.Count, r.Failed.Count);
}
