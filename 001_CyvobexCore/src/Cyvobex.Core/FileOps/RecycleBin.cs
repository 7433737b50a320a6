using System.Runtime.InteropServices;
using Cyvobex.Core.Imaging;
using Cyvobex.Core.Localization;
using Microsoft.Win32;

namespace Cyvobex.Core.FileOps;

/// <summary>一个卷上的回收站状态。</summary>
/// <param name="VolumeRoot">卷根，如 <c>D:\</c>；项目在哪一卷，自己的回收站就在哪一卷。</param>
/// <param name="Availability">这个卷上能不能进回收站。</param>
/// <param name="MaxCapacityBytes">卷上回收站的容量上限（字节）；读不到是 <see langword="null"/>。</param>
public sealed record RecycleBinVolumeInfo(string VolumeRoot, RecycleBinAvailability Availability, long? MaxCapacityBytes)
{
    /// <summary>这个卷上能不能进回收站。</summary>
    public bool CanRecycle => Availability == RecycleBinAvailability.Available;
}

/// <summary>Whether a drive takes items into its recycle bin.</summary>
public enum RecycleBinAvailability
{
    /// <summary>
    /// Only this value makes CanRecycle true, so both other values block recycling.
    /// </summary>
    Available,
    /// <summary>The drive has no recycle bin (a network share, a drive Windows gives none).</summary>
    NoRecycleBin,
    /// <summary>The drive's recycle bin is set to delete files immediately.</summary>
    DeletesImmediately,
}

/// <summary>
/// The Windows recycle bin through the shell's <c>IFileOperation</c>, one operation per item so each
/// item gets its own result. It never deletes for good: a progress sink stops any delete the shell
/// would not send to the recycle bin.
/// </summary>
public sealed class RecycleBin
{
    // Explorer's per-volume recycle bin settings, under the volume's GUID.
    private const string BitBucketVolumes = @"Software\Microsoft\Windows\CurrentVersion\Explorer\BitBucket\Volume\";

    /// <summary>
    /// The mount point must end in a backslash; the roots from Win32Files.VolumeRoot already do.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeNameForVolumeMountPointW(string lpszVolumeMountPoint, char[] lpszVolumeName, uint cchBufferLength);

    // IFileOperation runs in a single-threaded apartment only: callers from other threads hand it to this one.
    private static readonly Lazy<StaWorkerPool> ShellThread = new(() => new StaWorkerPool(1, "Cyvobex recycle bin"));

    /// <summary>The recycle bin of the volume holding <paramref name="path"/>.</summary>
    public RecycleBinVolumeInfo Query(string path)
    {
        string root = Win32Files.VolumeRoot(path);
        var info = new SHQUERYRBINFO { cbSize = (uint)Marshal.SizeOf<SHQUERYRBINFO>() };
        // A failing query is taken to mean the volume has no recycle bin, and the capacity is then
        // unknown.
        if (ShellNative.SHQueryRecycleBinW(root, ref info) != ShellNative.S_OK)
            return new RecycleBinVolumeInfo(root, RecycleBinAvailability.NoRecycleBin, null);

        // \\?\Volume{GUID}\ is 49 characters, so 50 leaves room for the terminator.
        var name = new char[50];   // \\?\Volume{GUID}\
        // If the name cannot be read, the volume is still reported Available, with no capacity
        // limit.
        string volume = GetVolumeNameForVolumeMountPointW(root, name, (uint)name.Length) ? new string(name).TrimEnd('\0') : "";
        int brace = volume.IndexOf('{');
        using RegistryKey? key = brace < 0 ? null : Registry.CurrentUser.OpenSubKey(BitBucketVolumes + volume.Substring(brace, 38));
        // Only a DWORD value (boxed as int) counts; a missing key or a value of another type means
        // deletes go to the bin.
        bool deletesImmediately = key?.GetValue("NukeOnDelete") is int nuke && nuke != 0;
        // MaxCapacity is in megabytes and is multiplied in long to avoid int overflow, e.g. 2048
        // becomes 2,147,483,648 bytes.
        long? max = key?.GetValue("MaxCapacity") is int megabytes ? megabytes * 1024L * 1024L : null;
        return new RecycleBinVolumeInfo(root,
            deletesImmediately ? RecycleBinAvailability.DeletesImmediately : RecycleBinAvailability.Available, max);
    }

    /// <summary>Why <paramref name="path"/> cannot go to the recycle bin, or null when it can.</summary>
    public FileOpFailure? CheckCanRecycle(string path)
    {
        string name = FileOpErrors.Name(path);
        // Existence is checked first so a missing item reports NotFound rather than a failure from
        // Query.
        if (!Path.Exists(path)) return FileOpErrors.NotFound(path);
        try
        {
            RecycleBinVolumeInfo bin = Query(path);
            if (!bin.CanRecycle)
                return FileOpErrors.Fail(path, FileOpErrorKind.RecycleBinUnavailable, Loc.Lf("“{0}”所在的磁盘没有回收站", name));
            // The size is compared with the whole capacity, not the free space; an unknown
            // capacity skips this check.
            if (bin.MaxCapacityBytes is { } max && FileOpsIO.ItemSize(path) > max)
                return FileOpErrors.Fail(path, FileOpErrorKind.NoRecycleBinSpace, Loc.Lf("“{0}”太大，回收站放不下", name));
            return null;
        }
        catch (Exception e)
        {
            // Failures from Query or ItemSize, such as an unreadable volume, become a
            // RecycleFailed result instead of propagating.
            return FileOpErrors.FromException(path, e, FileOpErrorKind.RecycleFailed, Loc.Lf("“{0}”没能移到回收站：{1}", name, FileOpErrors.Reason(e)));
        }
    }

    /// <summary>Sends the items to the recycle bin one by one; cancelling stops between items.</summary>
    public RecycleResult Recycle(IReadOnlyList<string> paths, IProgress<FileOpProgress>? progress = null, CancellationToken ct = default)
    {
        var result = new RecycleResult();
        for (int i = 0; i < paths.Count; i++)
        {
            // Cancellation is checked only between items, so an item already handed to the shell
            // finishes.
            if (ct.IsCancellationRequested)
            {
                result.NotStarted.AddRange(paths.Skip(i));
                break;
            }
            // Reported before the item starts, so the index counts the items already finished.
            progress?.Report(new FileOpProgress(i, paths.Count, paths[i], 0, 0));
            var (item, failure) = RecycleOne(paths[i]);
            if (item is not null) result.Recycled.Add(item);
            else result.Failed.Add(failure!);
        }
        return result;
    }

    /// <summary>Sends one item to the recycle bin: either the item or the failure is set.</summary>
    public (RecycledItem? recycled, FileOpFailure? failure) RecycleOne(string path)
    {
        // Items the pre-check rejects never reach the shell.
        if (CheckCanRecycle(path) is { } cannot) return (null, cannot);
        // STA callers run inline; others block on the single shell thread, which gets no token so
        // a delete is never abandoned once started.
        return Thread.CurrentThread.GetApartmentState() == ApartmentState.STA
            ? ShellDelete(path)
            : ShellThread.Value.Run(() => ShellDelete(path), CancellationToken.None).GetAwaiter().GetResult();
    }

    private static (RecycledItem? recycled, FileOpFailure? failure) ShellDelete(string path)
    {
        string name = FileOpErrors.Name(path);
        var sink = new DeleteSink();
        IFileOperation? operation = null;
        int hr;
        try
        {
            operation = ShellNative.NewFileOperation();
            // No dialogs are shown and failures come back as HRESULTs; RECYCLEONDELETE asks for
            // the bin, and the sink blocks any permanent delete.
            operation.SetOperationFlags(ShellNative.FOF_SILENT | ShellNative.FOF_NOCONFIRMATION | ShellNative.FOF_ALLOWUNDO
                | ShellNative.FOF_NOERRORUI | ShellNative.FOFX_RECYCLEONDELETE | ShellNative.FOFX_EARLYFAILURE);
            operation.DeleteItem(ShellNative.Item(path), sink);
            // PerformOperations is PreserveSig, so an abort returns a failing HRESULT and the sink
            // can still be read.
            hr = operation.PerformOperations();
        }
        catch (Exception e)
        {
            return (null, FileOpErrors.FromException(path, e, FileOpErrorKind.RecycleFailed,
                Loc.Lf("“{0}”没能移到回收站：{1}", name, FileOpErrors.Reason(e))));
        }
        finally
        {
            // Released in finally so the COM object goes away on this thread even when a call
            // throws.
            if (operation is not null) Marshal.ReleaseComObject(operation);
        }

        // This is checked first because the abort also leaves a failing HRESULT and the item in
        // place, but the cause should read as lack of bin space.
        if (sink.StoppedPermanentDelete)
            return (null, FileOpErrors.Fail(path, FileOpErrorKind.NoRecycleBinSpace,
                Loc.Lf("回收站收不下“{0}”，它会被彻底删除，所以没有删除", name)));
        // A new item in the bin counts as success whatever the overall HRESULT says.
        if (sink.RecycledPath is { } recycled) return (new RecycledItem(path, recycled), null);
        // The per-item HRESULT replaces an overall success; it stays 0 if PostDeleteItem never
        // ran.
        if (hr >= 0) hr = sink.Result;
        // Success with no item in the bin and the original gone means the shell deleted it
        // outright.
        if (hr >= 0 && !Path.Exists(path))
            return (null, FileOpErrors.Fail(path, FileOpErrorKind.PermanentlyDeleted, Loc.Lf("“{0}”没有进回收站，已被彻底删除", name)));
        // Success that left the original in place is reported as E_ABORT.
        Exception error = Marshal.GetExceptionForHR(hr < 0 ? hr : ShellNative.E_ABORT)!;
        return (null, FileOpErrors.FromException(path, error, FileOpErrorKind.RecycleFailed,
            Loc.Lf("“{0}”没能移到回收站：{1}", name, FileOpErrors.Reason(error))));
    }

    /// <summary>Puts the items back where they were.</summary>
    public PutBackResult PutBack(IReadOnlyList<RecycledItem> items)
    {
        var result = new PutBackResult();
        foreach (var item in items)
        {
            // One failed item does not stop the others.
            if (PutBackOne(item) is { } failure) result.Failed.Add(failure);
            else result.Restored.Add(item.OriginalPath);
        }
        return result;
    }

    /// <summary>Moves one item out of the recycle bin to where it was, recreating its folder; null when done.</summary>
    public static FileOpFailure? PutBackOne(RecycledItem item)
    {
        string name = FileOpErrors.Name(item.OriginalPath);
        if (!Path.Exists(item.RecycledPath))
            return FileOpErrors.Fail(item.OriginalPath, FileOpErrorKind.MissingInRecycleBin,
                Loc.Lf("回收站里找不到“{0}”，可能已被清空或手动移走", name));
        // Something already at the original path is never overwritten.
        if (Path.Exists(item.OriginalPath)) return FileOpErrors.DestinationExists(item.OriginalPath);
        try
        {
            // The original folder may have been removed since the item was recycled.
            Directory.CreateDirectory(Path.GetDirectoryName(item.OriginalPath)!);
            // The bin is on the item's own volume, so this is a same-volume move; MoveNoReplace
            // never copies.
            Win32Files.MoveNoReplace(item.RecycledPath, item.OriginalPath);
        }
        catch (Exception e)
        {
            return FileOpErrors.FromException(item.OriginalPath, e, FileOpErrorKind.IoError,
                Loc.Lf("“{0}”没能放回原处：{1}", name, FileOpErrors.Reason(e)), item.RecycledPath);
        }
        // The recycle bin lists an item by the $I record beside its $R data: the record goes with it.
        string file = Path.GetFileName(item.RecycledPath);
        if (file.StartsWith("$R", StringComparison.OrdinalIgnoreCase))
        {
            // A record that cannot be removed is ignored, because the item is already back in
            // place.
            try { File.Delete(Path.Combine(Path.GetDirectoryName(item.RecycledPath)!, "$I" + file[2..])); }
            catch (Exception) { }
        }
        return null;
    }

    /// <summary>Records where the shell put the item, and stops it when it would delete for good.</summary>
    [ComVisible(true)]
    private sealed class DeleteSink : IFileOperationProgressSink
    {
        public bool StoppedPermanentDelete;
        public string? RecycledPath;
        /// <summary>
        /// 0 until PostDeleteItem reports the per-item HRESULT.
        /// </summary>
        public int Result;

        public int PreDeleteItem(uint dwFlags, IShellItem psiItem)
        {
            // Without this flag the shell would delete for good, so the item is aborted instead.
            if ((dwFlags & ShellNative.TSF_DELETE_RECYCLE_IF_POSSIBLE) != 0) return ShellNative.S_OK;
            StoppedPermanentDelete = true;
            return ShellNative.E_ABORT;
        }

        public int PostDeleteItem(uint dwFlags, IShellItem psiItem, int hrDelete, IShellItem? psiNewlyCreated)
        {
            Result = hrDelete;
            // The new item is the file's location in the bin; it is null when nothing was
            // recycled.
            if (psiNewlyCreated is not null) RecycledPath = ShellNative.FileSystemPath(psiNewlyCreated);
            return ShellNative.S_OK;
        }

        /// <summary>
        /// Every other callback returns S_OK because a failure from a Pre* method would cancel the
        /// operation.
        /// </summary>
        public int StartOperations() => ShellNative.S_OK;
        public int FinishOperations(int hrResult) => ShellNative.S_OK;
        public int PreRenameItem(uint dwFlags, IShellItem psiItem, string pszNewName) => ShellNative.S_OK;
        public int PostRenameItem(uint dwFlags, IShellItem psiItem, string pszNewName, int hrRename, IShellItem psiNewlyCreated) => ShellNative.S_OK;
        public int PreMoveItem(uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, string pszNewName) => ShellNative.S_OK;
        public int PostMoveItem(uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, string pszNewName, int hrMove, IShellItem psiNewlyCreated) => ShellNative.S_OK;
        public int PreCopyItem(uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, string pszNewName) => ShellNative.S_OK;
        public int PostCopyItem(uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, string pszNewName, int hrCopy, IShellItem psiNewlyCreated) => ShellNative.S_OK;
        public int PreNewItem(uint dwFlags, IShellItem psiDestinationFolder, string pszNewName) => ShellNative.S_OK;
        public int PostNewItem(uint dwFlags, IShellItem psiDestinationFolder, string pszNewName, string pszTemplateName, uint dwFileAttributes, int hrNew, IShellItem psiNewItem) => ShellNative.S_OK;
        public int UpdateProgress(uint iWorkTotal, uint iWorkSoFar) => ShellNative.S_OK;
        public int ResetTimer() => ShellNative.S_OK;
        public int PauseTimer() => ShellNative.S_OK;
        public int ResumeTimer() => ShellNative.S_OK;
    }
}
