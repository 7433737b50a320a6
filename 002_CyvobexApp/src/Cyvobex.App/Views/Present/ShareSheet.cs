/*
 * Opens the Windows share panel for one or more files from a WPF window through hand-written
 * WinRT/COM interop. ShowAsync turns each path into an IStorageItem pointer via
 * StorageFile.GetFileFromPathAsync, polling until done. It fetches the DataTransferManager for the
 * window's HWND and registers a DataRequested handler once per window. It parks the pointers in
 * the static pending record and opens the UI. When the system later calls the handler,
 * OnDataRequested fills title, description and a read-only item list exposed through managed
 * iterable/iterator wrappers, then drops pending. Every raw pointer is AddRef'd or Released by
 * whichever holder owns it, and the static fields carry the manager, window and pending items
 * between calls.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Cyvobex.App.Services;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Views.Present;

/// <summary>
/// 调系统「共享」面板（IDataTransferManagerInterop.ShowShareUIForWindow）：
/// 用户点 Mail / OneDrive / 保存到某 App / 复制图片，系统自己读文件流。
/// Win10/11 WPF 没封装，手写 WinRT/COM。
/// </summary>
public static class ShareSheet
{
    /// <summary>
    /// Looks up a WinRT activation factory by class name, passed as an HSTRING.
    /// </summary>
    [DllImport("combase.dll")]
    private static extern int RoGetActivationFactory(IntPtr classId, ref Guid iid, out IntPtr factory);

    /// <summary>
    /// WindowsCreateString and WindowsDeleteString are used only through the HString wrapper below.
    /// </summary>
    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string source, int length, out IntPtr hstring);

    [DllImport("combase.dll")]
    private static extern int WindowsDeleteString(IntPtr hstring);

    /// <summary>
    /// Interface ID queried on each StorageFile in GetStorageItemAsync. The resulting pointer is
    /// the one the share package receives.
    /// </summary>
    private static Guid IStorageItemIid = new("4207a996-ca2f-42f7-bde8-8b10457a7f30");

    /// <summary>
    /// Cached with the window it belongs to, and reused while ShowAsync is called for the same
    /// HWND.
    /// </summary>
    private static IDataTransferManager? manager;
    private static IntPtr managerHwnd;
    /// <summary>
    /// Token from add_DataRequested, needed to unregister when the window changes.
    /// </summary>
    private static long handlerToken;
    /// <summary>
    /// A static reference to the handler object registered with the manager.
    /// </summary>
    private static DataRequestedHandler? handler;
    /// <summary>
    /// Items waiting for the next DataRequested. Each ShowAsync replaces it, and it is cleared once
    /// handed over.
    /// </summary>
    private static Pending? pending;

    public static async Task<string?> ShowAsync(Window window, IReadOnlyList<string> paths)
    {
        if (paths.Count == 0) return null;
        var hwnd = new WindowInteropHelper(window).Handle;
        // A window that has no HWND yet has a zero handle. This returns error text instead of
        // calling the system.
        if (hwnd == IntPtr.Zero) return "no window";

        var items = new List<IntPtr>();
        try
        {
            // Files are resolved one at a time. If one fails, the finally block releases the
            // pointers already collected.
            foreach (var p in paths) items.Add(await GetStorageItemAsync(p));

            var interop = GetInterop();
            if (manager is null || managerHwnd != hwnd)
            {
                // 换了窗口：先把旧窗口上的登记摘掉；摘不掉（旧窗口已关）不妨碍这次共享。
                try { manager?.remove_DataRequested(handlerToken); }
                catch (Exception ex) { AppLog.Warn("share", "remove_DataRequested failed: " + ex.Message); }
                var iid = typeof(IDataTransferManager).GUID;
                // GetForWindow returns a raw pointer. It is wrapped as a runtime callable wrapper,
                // and the raw reference is then released.
                var raw = interop.GetForWindow(hwnd, ref iid);
                manager = (IDataTransferManager)Marshal.GetObjectForIUnknown(raw);
                Marshal.Release(raw);
                managerHwnd = hwnd;
                handler = new DataRequestedHandler();
                // The COM pointer for the handler is passed to add_DataRequested, and this local
                // reference is released afterwards in the finally block.
                var h = Marshal.GetComInterfaceForObject(handler, typeof(IDataRequestedHandler));
                try { handlerToken = manager.add_DataRequested(h); }
                finally { Marshal.Release(h); }
            }

            // Items from a previous ShowAsync that the system never asked for are released before
            // being replaced.
            ReleasePending();
            var title = paths.Count == 1 ? Path.GetFileName(paths[0]) : Loc.Lf("{0} 个文件", paths.Count);
            pending = new Pending(items, title, "Cyvobex");
            // Resetting the list means the finally block releases nothing on success.
            items = new(); // 所有权转移 —— Pending 负责 Release
            AppLog.Write("share", $"show count={paths.Count}");
            // This returns at once. The data is supplied later, when the system invokes
            // OnDataRequested.
            interop.ShowShareUIForWindow(hwnd);
            return null;
        }
        catch (Exception ex)
        {
            AppLog.Error("share", "share failed: " + ex);
            return ex.Message;
        }
        finally
        {
            foreach (var p in items) Marshal.Release(p);
        }
    }

    private static void ReleasePending()
    {
        if (pending is null) return;
        foreach (var p in pending.Items) Marshal.Release(p);
        pending = null;
    }

    private sealed record Pending(List<IntPtr> Items, string Title, string Description);

    // ──────── DataRequested：系统叫这里取数据 ────────

    private static void OnDataRequested(IntPtr args)
    {
        // The field is read once into a local before it is used and cleared below.
        var p = pending;
        // A request with nothing pending, such as a repeat after the data was already given, is
        // answered without items.
        if (p is null) { AppLog.Warn("share", "DataRequested without pending items"); return; }

        var eventArgs = (IDataRequestedEventArgs)Marshal.GetObjectForIUnknown(args);
        // Cast wraps the returned pointer and releases the raw reference.
        var request = Cast<IDataRequest>(eventArgs.get_Request());
        var package = Cast<IDataPackage>(request.get_Data());

        var props = Cast<IDataPackagePropertySet>(package.get_Properties());
        // The string handle is deleted right after put_Title.
        using (var t = new HString(p.Title)) props.put_Title(t.Handle);
        using (var d = new HString(p.Description)) props.put_Description(d.Handle);

        // The iterable AddRefs its own copy of each pointer, independent of pending.
        var iter = Marshal.GetComInterfaceForObject(new StorageItemIterable(p.Items), typeof(IIterableStorageItem));
        try { package.SetStorageItemsReadOnly(iter); }
        finally { Marshal.Release(iter); }

        // 迭代器各自 AddRef 了一份引用，这里的 pending 可以放掉。
        ReleasePending();
        AppLog.Write("share", "data provided");
    }

    // ──────── WinRT 互操作 ────────

    private static async Task<IntPtr> GetStorageItemAsync(string path)
    {
        var factory = (IStorageFileStatics)ActivationFactory("Windows.Storage.StorageFile", typeof(IStorageFileStatics).GUID);
        IntPtr opPtr;
        using (var s = new HString(path)) opPtr = factory.GetFileFromPathAsync(s.Handle);
        try
        {
            var info = (IAsyncInfo)Marshal.GetObjectForIUnknown(opPtr);
            var sw = Stopwatch.StartNew();
            int st;
            // AsyncStatus 0 is Started, so the loop waits while the operation runs. It checks
            // every 15 ms, and after 30 seconds it cancels and throws TimeoutException.
            while ((st = info.get_Status()) == 0) // Started
            {
                if (sw.Elapsed > TimeSpan.FromSeconds(30)) { info.Cancel(); throw new TimeoutException(path); }
                await Task.Delay(15);
            }
            // Any status other than Completed (1) throws the operation's error code, or E_ABORT
            // when the code is zero.
            if (st != 1)
            {
                var code = info.get_ErrorCode();
                Marshal.ThrowExceptionForHR(code != 0 ? code : unchecked((int)0x80004004)); // E_ABORT
            }
            var result = ((IAsyncOperationStorageFile)Marshal.GetObjectForIUnknown(opPtr)).GetResults();
            try
            {
                var iid = IStorageItemIid;
                // QueryInterface hands back an AddRef'd IStorageItem owned by the caller, while
                // the StorageFile reference is released in the finally block.
                Marshal.ThrowExceptionForHR(Marshal.QueryInterface(result, in iid, out var item));
                return item;
            }
            finally { Marshal.Release(result); }
        }
        finally { Marshal.Release(opPtr); }
    }

    private static IDataTransferManagerInterop GetInterop() =>
        (IDataTransferManagerInterop)ActivationFactory("Windows.ApplicationModel.DataTransfer.DataTransferManager",
                                                       typeof(IDataTransferManagerInterop).GUID);

    /// <summary>
    /// Returns the factory as a runtime callable wrapper. The raw pointer from
    /// RoGetActivationFactory is released after wrapping.
    /// </summary>
    private static object ActivationFactory(string className, Guid iid)
    {
        using var name = new HString(className);
        Marshal.ThrowExceptionForHR(RoGetActivationFactory(name.Handle, ref iid, out var raw));
        try { return Marshal.GetObjectForIUnknown(raw); } finally { Marshal.Release(raw); }
    }

    /// <summary>
    /// Takes ownership of ptr: after wrapping it, the raw reference is always released.
    /// </summary>
    private static T Cast<T>(IntPtr ptr) where T : class
    {
        try { return (T)Marshal.GetObjectForIUnknown(ptr); } finally { Marshal.Release(ptr); }
    }

    /// <summary>
    /// Owns one HSTRING, created from the string's length and deleted on Dispose.
    /// </summary>
    private sealed class HString : IDisposable
    {
        public IntPtr Handle { get; }
        public HString(string s) { Marshal.ThrowExceptionForHR(WindowsCreateString(s, s.Length, out var h)); Handle = h; }
        public void Dispose() { if (Handle != IntPtr.Zero) WindowsDeleteString(Handle); }
    }

    // ──────── 类型化 COM 可调用包装（ComVisible，供 Marshal.GetComInterfaceForObject 使用） ────────

    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    private sealed class DataRequestedHandler : IDataRequestedHandler
    {
        public int Invoke(IntPtr sender, IntPtr args)
        {
            // The result is returned as an HRESULT, so exceptions are logged and converted instead
            // of crossing into native code.
            try { OnDataRequested(args); return 0; }
            catch (Exception ex) { AppLog.Error("share", "DataRequested failed: " + ex); return Marshal.GetHRForException(ex); }
        }
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    private sealed class StorageItemIterable : IIterableStorageItem, IInspectableCcw
    {
        private readonly List<IntPtr> items;
        public StorageItemIterable(List<IntPtr> source)
        {
            // A private copy of the list, so releasing the Pending list does not change what this
            // object holds.
            items = source.ToList();
            foreach (var p in items) Marshal.AddRef(p); // 迭代器各自一份引用
        }
        /// <summary>
        /// Releases the references this object AddRef'd in its constructor.
        /// </summary>
        ~StorageItemIterable() { foreach (var p in items) Marshal.Release(p); }
        /// <summary>
        /// These IInspectable members return success with no IIDs, no class name and trust level 0.
        /// </summary>
        public int GetIids(out int count, out IntPtr iids) { count = 0; iids = IntPtr.Zero; return 0; }
        public int GetRuntimeClassName(out IntPtr name) { name = IntPtr.Zero; return 0; }
        public int GetTrustLevel(out int level) { level = 0; return 0; }
        public int First(out IntPtr iterator)
        {
            // Each First call AddRefs every item once more. The new iterator then releases those
            // references in its finalizer.
            foreach (var p in items) Marshal.AddRef(p);
            iterator = Marshal.GetComInterfaceForObject(new StorageItemIterator(items), typeof(IIteratorStorageItem));
            return 0;
        }
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    private sealed class StorageItemIterator : IIteratorStorageItem, IInspectableCcw
    {
        private List<IntPtr> items;
        private int index;
        public StorageItemIterator(List<IntPtr> items) => this.items = items;
        public int GetIids(out int count, out IntPtr iids) { count = 0; iids = IntPtr.Zero; return 0; }
        public int GetRuntimeClassName(out IntPtr name) { name = IntPtr.Zero; return 0; }
        public int GetTrustLevel(out int level) { level = 0; return 0; }
        public int get_Current(out IntPtr current)
        {
            // Reading past the end returns E_BOUNDS and a null pointer.
            if (index >= items.Count) { current = IntPtr.Zero; return unchecked((int)0x8000000B); } // E_BOUNDS
            // The caller receives its own reference.
            Marshal.AddRef(items[index]);
            current = items[index];
            return 0;
        }
        public int get_HasCurrent(out byte has) { has = index < items.Count ? (byte)1 : (byte)0; return 0; }
        public int MoveNext(out byte has)
        {
            // The index stops at Count, so extra MoveNext calls keep reporting no current item.
            if (index < items.Count) index++;
            return get_HasCurrent(out has);
        }
        public int GetMany(uint capacity, IntPtr dest, out uint actual)
        {
            actual = 0;
            // Example: capacity 2 with three items at index 0 writes two AddRef'd pointers and
            // leaves index at 2 and actual at 2.
            while (actual < capacity && index < items.Count)
            {
                Marshal.AddRef(items[index]);
                Marshal.WriteIntPtr(dest, (int)actual * IntPtr.Size, items[index]);
                index++;
                actual++;
            }
            return 0;
        }
        ~StorageItemIterator() { foreach (var p in items) Marshal.Release(p); }
    }
}
