/*
 * Turns a file-lock query result into a localized message naming what holds the file. Found
 * results list the holders other than this process by name and process id, while folder and other
 * statuses get fixed messages.
 */
using Cyvobex.Core.Localization;

namespace Cyvobex.Core.FileOps;

public static class FileLockText
{
    public static string Describe(FileLockQueryResult result) => result.Status switch
    {
        FileLockQueryStatus.Found => describeHolders(result.Holders),
        FileLockQueryStatus.Folder => Loc.L("文件夹里有文件正被别的程序使用（文件夹无法查询是哪个程序），关掉它后重试"),
        _ => Loc.L("正被别的程序使用，关掉它后重试"),
    };

    private static string describeHolders(IReadOnlyList<FileLockHolder> holders)
    {
        int self = Environment.ProcessId;
        // The current process is dropped, so an empty list means only Cyvobex itself holds the
        // file.
        List<FileLockHolder> list = holders.Where(h => h.ProcessId != self).ToList();
        if (list.Count == 0) return Loc.L("正被 Cyvobex 自己使用，请稍后重试");

        List<string> items = list.Take(3).Select(h => h.IsService
            ? Loc.Lf("{0} 服务（进程号 {1}）", h.DisplayName, h.ProcessId)
            : Loc.Lf("{0}（进程号 {1}）", h.DisplayName, h.ProcessId)).ToList();
        string names = string.Join(Loc.L("、"), items);
        // Only three holders are named, but the total is still given: five holders yield three
        // names plus a count of 5.
        if (list.Count > 3) names = Loc.Lf("{0} 等 {1} 个程序", names, list.Count);
        return list.Count == 1
            ? Loc.Lf("正被 {0}使用，关掉它后重试", names)
            : Loc.Lf("正被 {0}使用，关掉它们后重试", names);
    }
}
