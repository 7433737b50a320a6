/*
 * Finds which processes hold given files open, using the Windows Restart Manager. QueryEachAsync
 * runs Query once per distinct path on a background task and races it against a timeout, filling
 * any path not reached with TimedOut or Cancelled. Query turns empty input into NoneFound, folders
 * into Folder and exceptions into Failed. QueryCore opens a session, registers the files, reads
 * the holder list with a grow-and-retry loop, and ends the session on every path out. Each holder
 * also gets a process name looked up by its pid.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Cyvobex.Core.Diagnostics;

namespace Cyvobex.Core.FileOps;

// 删除或移动时弹"被某程序占用"——Windows 只说"正被另一个程序使用"，不会点名。这里用 Restart Manager 反查是哪个进程握着这个文件。
public static class RestartManager
{
    /// <summary>
    /// Buffer sizes in characters; the struct fields and the session key buffer each add one for
    /// the terminating null.
    /// </summary>
    private const int CCH_RM_SESSION_KEY = 32;
    private const int CCH_RM_MAX_APP_NAME = 255;
    private const int CCH_RM_MAX_SVC_NAME = 63;

    /// <summary>
    /// RmGetList returns this code when the array passed is too small; RmService is the
    /// ApplicationType value that marks a Windows service.
    /// </summary>
    private const int ERROR_MORE_DATA = 234;
    private const int RmService = 3;

    [DllImport("rstrtmgr.dll", EntryPoint = "RmStartSession", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, char[] strSessionKey);

    [DllImport("rstrtmgr.dll", EntryPoint = "RmEndSession")]
    private static extern int RmEndSession(uint pSessionHandle);

    [DllImport("rstrtmgr.dll", EntryPoint = "RmRegisterResources", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
        uint nApplications, RM_UNIQUE_PROCESS[]? rgApplications, uint nServices, string[]? rgsServiceNames);

    /// <summary>
    /// The layout must match the native RM_PROCESS_INFO field for field, because RmGetList fills
    /// the array in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RM_PROCESS_INFO
    {
        public RM_UNIQUE_PROCESS Process;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_APP_NAME + 1)]
        public string strAppName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_SVC_NAME + 1)]
        public string strServiceShortName;

        public int ApplicationType;
        public uint AppStatus;
        public uint TSSessionId;

        [MarshalAs(UnmanagedType.Bool)]
        public bool bRestartable;
    }

    private struct RM_UNIQUE_PROCESS
    {
        public uint dwProcessId;
        public FILETIME ProcessStartTime;
    }

    [DllImport("rstrtmgr.dll", EntryPoint = "RmGetList")]
    private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded,
        ref uint pnProcInfo, [In][Out] RM_PROCESS_INFO[]? rgAffectedApps, out uint lpdwRebootReasons);

    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(3);

    public static async Task<IReadOnlyDictionary<string, FileLockQueryResult>> QueryEachAsync(
        IReadOnlyCollection<string> paths, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        // Keys compare case-insensitively, like Windows paths, so entries differing only in case
        // are queried once and share one result.
        Dictionary<string, FileLockQueryResult> result = new(StringComparer.OrdinalIgnoreCase);
        List<string> distinct = paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (distinct.Count == 0) return result;

        ConcurrentDictionary<string, FileLockQueryResult> done = new(StringComparer.OrdinalIgnoreCase);
        Task work = Task.Run(() =>
        {
            foreach (string c in distinct)
            {
                if (ct.IsCancellationRequested) return;
                // One session per path, so each path gets its own holder list instead of one
                // merged list.
                done[c] = Query(new[] { c });
            }
        });

        // 后台查询跑完、超时或外部取消，三者先到者为准；没查完的路径按超时或取消返回。
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Cancelling ct also cancels the delay, so WhenAny returns early; every path gets a real
        // answer only when work finishes first.
        Task first = await Task.WhenAny(work, Task.Delay(timeout ?? DefaultTimeout, linked.Token)).ConfigureAwait(false);
        linked.Cancel();  // 任务已完成则无副作用

        // Example: with three paths and a 3-second timeout where only the first path finishes, the
        // other two come back as TimedOut, or as Cancelled if ct fired.
        FileLockQueryStatus miss = ct.IsCancellationRequested ? FileLockQueryStatus.Cancelled : FileLockQueryStatus.TimedOut;
        if (first != work) Diag.Warn("FileLocks", $"query {miss}: {distinct.Count} path(s), {done.Count} done");

        foreach (string p in distinct)
            result[p] = done.TryGetValue(p, out FileLockQueryResult? d) ? d : FileLockQueryResult.Of(miss);
        return result;
    }

    public static async Task<FileLockQueryResult> QueryAsync(string path,
        TimeSpan? timeout = null, CancellationToken ct = default)
        => (await QueryEachAsync(new[] { path }, timeout, ct).ConfigureAwait(false))[path];

    // 含文件夹时不交给 Restart Manager：它不递归，查不出文件夹里是谁占用。
    public static FileLockQueryResult Query(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0) return FileLockQueryResult.Of(FileLockQueryStatus.NoneFound);
        if (paths.Any(Directory.Exists)) return FileLockQueryResult.Of(FileLockQueryStatus.Folder);

        try { return QueryCore(paths); }
        catch (Exception ex)
        {
            Diag.Warn("FileLocks", "query failed: " + ex.Message);
            return FileLockQueryResult.Of(FileLockQueryStatus.Failed, ex.Message);
        }
    }

    private static FileLockQueryResult QueryCore(IReadOnlyList<string> paths)
    {
        char[] sessionKey = new char[CCH_RM_SESSION_KEY + 1];
        int rc = RmStartSession(out uint session, 0, sessionKey);
        if (rc != 0) return Failed("RmStartSession", rc);

        try
        {
            rc = RmRegisterResources(session, (uint)paths.Count, paths.ToArray(), 0, null, 0, null);
            if (rc != 0) return Failed("RmRegisterResources", rc);

            RM_PROCESS_INFO[] infos = Array.Empty<RM_PROCESS_INFO>();
            uint count = 0;
            int retries = 0;
            while (true)
            {
                // The first pass sends an empty array with count 0 to learn the needed size; on
                // success, count holds the number of entries filled.
                rc = RmGetList(session, out uint needed, ref count, infos, out _);
                if (rc == 0) break;
                // The list can grow between calls, so ERROR_MORE_DATA is retried with the new size
                // up to five times; any other code fails at once.
                if (rc != ERROR_MORE_DATA || retries >= 5) return Failed("RmGetList", rc);
                count = needed;
                infos = new RM_PROCESS_INFO[needed];
                retries++;
            }

            List<FileLockHolder> holders = new();
            for (int i = 0; i < count; i++)
            {
                RM_PROCESS_INFO info = infos[i];
                int pid = (int)info.Process.dwProcessId;
                // A service short name is kept only for entries that are services and have a
                // non-empty name; otherwise the holder gets null.
                bool isService = info.ApplicationType == RmService && info.strServiceShortName.Length > 0;
                holders.Add(new FileLockHolder(pid, ProcessName(pid), info.strAppName ?? "",
                    isService ? info.strServiceShortName : null));
            }

            return holders.Count > 0
                ? new FileLockQueryResult(FileLockQueryStatus.Found, holders, null)
                : FileLockQueryResult.Of(FileLockQueryStatus.NoneFound);
        }
        finally
        {
            // Runs after a successful start on every exit, including the early Failed returns.
            RmEndSession(session);
        }
    }

    private static FileLockQueryResult Failed(string api, int rc)
    {
        // Win32Exception turns the return code into the system's error text, and the raw code is
        // appended in parentheses.
        string message = $"{api}: {new Win32Exception(rc).Message} ({rc})";
        Diag.Warn("FileLocks", message);
        return FileLockQueryResult.Of(FileLockQueryStatus.Failed, message);
    }

    private static string ProcessName(int pid)
    {
        // The process may have exited or be inaccessible; a blank name is returned so one lookup
        // does not fail the whole query.
        try
        {
            using Process process = Process.GetProcessById(pid);
            return process.ProcessName;
        }
        catch (Exception)
        {
            return "";
        }
    }
}
