/*
 * Declares the COM and struct layouts for driving the shell's file-operation engine and querying
 * the recycle bin. Work is queued on an IFileOperation with MoveItem, CopyItem, DeleteItem,
 * RenameItem or NewItem and only runs when PerformOperations is called. A sink registered through
 * Advise (or passed per item) receives the Pre and Post callbacks for each item as it runs. COM
 * calls these methods by vtable slot, not by name, so reordering or dropping a member would make
 * calls land on the wrong native method.
 */
using System.Runtime.InteropServices;

namespace Cyvobex.Core.FileOps;

// Shell declarations ShellNative and RecycleBin use, as shellapi.h / shobjidl_core.h declare them
// (same IIDs, same method order). Default packing: the x64/ARM64 layout of SHQUERYRBINFO.

[StructLayout(LayoutKind.Sequential)]
internal struct SHQUERYRBINFO
{
    /// <summary>
    /// Must be set to the struct's size before the query; with default packing i64Size is aligned
    /// to offset 8, so the size is 24 bytes.
    /// </summary>
    public uint cbSize;
    /// <summary>
    /// Total bytes held in the recycle bin being queried.
    /// </summary>
    public long i64Size;
    /// <summary>
    /// Number of items held in that recycle bin.
    /// </summary>
    public long i64NumItems;
}

[ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IShellItem
{
    void BindToHandler(nint pbc, ref Guid bhid, ref Guid riid, out nint ppv);
    void GetParent(out IShellItem ppsi);
    /// <summary>
    /// The returned pointer is a CoTaskMem-allocated string that the caller frees with
    /// Marshal.FreeCoTaskMem.
    /// </summary>
    void GetDisplayName(uint sigdnName, out nint ppszName);
    void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
    void Compare(IShellItem psi, uint hint, out int piOrder);
}

[ComImport, Guid("947aab5f-0a5c-4c13-b4d6-4bf7836fc9f8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IFileOperation
{
    /// <summary>
    /// The returned cookie is what Unadvise takes to detach the sink again.
    /// </summary>
    uint Advise(IFileOperationProgressSink pfops);
    void Unadvise(uint dwCookie);
    /// <summary>
    /// Flags set here apply to every item queued on this operation.
    /// </summary>
    void SetOperationFlags(uint dwOperationFlags);
    void SetProgressMessage([MarshalAs(UnmanagedType.LPWStr)] string pszMessage);
    void SetProgressDialog([MarshalAs(UnmanagedType.IUnknown)] object popd);
    void SetProperties([MarshalAs(UnmanagedType.IUnknown)] object pproparray);
    void SetOwnerWindow(nint hwndOwner);
    void ApplyPropertiesToItem(IShellItem psiItem);
    void ApplyPropertiesToItems([MarshalAs(UnmanagedType.IUnknown)] object punkItems);
    void RenameItem(IShellItem psiItem, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName, IFileOperationProgressSink? pfopsItem);
    void RenameItems([MarshalAs(UnmanagedType.IUnknown)] object pUnkItems, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName);
    /// <summary>
    /// A null pszNewName keeps the item's current name at the destination.
    /// </summary>
    void MoveItem(IShellItem psiItem, IShellItem psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string? pszNewName, IFileOperationProgressSink? pfopsItem);
    void MoveItems([MarshalAs(UnmanagedType.IUnknown)] object punkItems, IShellItem psiDestinationFolder);
    void CopyItem(IShellItem psiItem, IShellItem psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string? pszCopyName, IFileOperationProgressSink? pfopsItem);
    void CopyItems([MarshalAs(UnmanagedType.IUnknown)] object punkItems, IShellItem psiDestinationFolder);
    void DeleteItem(IShellItem psiItem, IFileOperationProgressSink? pfopsItem);
    void DeleteItems([MarshalAs(UnmanagedType.IUnknown)] object punkItems);
    void NewItem(IShellItem psiDestinationFolder, uint dwFileAttributes, [MarshalAs(UnmanagedType.LPWStr)] string pszName,
        [MarshalAs(UnmanagedType.LPWStr)] string? pszTemplateName, IFileOperationProgressSink? pfopsItem);
    /// <summary>
    /// Returns the HRESULT instead of throwing, so the caller inspects the outcome itself.
    /// </summary>
    [PreserveSig] int PerformOperations();
    /// <summary>
    /// True when the user or a sink cancelled some queued items, even if PerformOperations reported
    /// success.
    /// </summary>
    [return: MarshalAs(UnmanagedType.Bool)] bool GetAnyOperationsAborted();
}

/// <summary>Every method returns an HRESULT; a failure from a Pre* method cancels that item and everything after it.</summary>
[ComImport, Guid("04b0f1a7-9490-44bc-96e1-4296a31252e2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IFileOperationProgressSink
{
    /// <summary>
    /// Each callback hands its HRESULT straight to the shell; returning 0 (S_OK) lets the operation
    /// continue.
    /// </summary>
    [PreserveSig] int StartOperations();
    [PreserveSig] int FinishOperations(int hrResult);
    [PreserveSig] int PreRenameItem(uint dwFlags, IShellItem psiItem, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName);
    [PreserveSig] int PostRenameItem(uint dwFlags, IShellItem psiItem, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName,
        int hrRename, IShellItem psiNewlyCreated);
    [PreserveSig] int PreMoveItem(uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName);
    [PreserveSig] int PostMoveItem(uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName,
        int hrMove, IShellItem psiNewlyCreated);
    [PreserveSig] int PreCopyItem(uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName);
    [PreserveSig] int PostCopyItem(uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName,
        int hrCopy, IShellItem psiNewlyCreated);
    [PreserveSig] int PreDeleteItem(uint dwFlags, IShellItem psiItem);
    /// <summary>
    /// psiNewlyCreated is null when the item was deleted outright; when recycled it points at the
    /// item in the recycle bin.
    /// </summary>
    [PreserveSig] int PostDeleteItem(uint dwFlags, IShellItem psiItem, int hrDelete, IShellItem? psiNewlyCreated);
    [PreserveSig] int PreNewItem(uint dwFlags, IShellItem psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName);
    [PreserveSig] int PostNewItem(uint dwFlags, IShellItem psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName,
        [MarshalAs(UnmanagedType.LPWStr)] string pszTemplateName, uint dwFileAttributes, int hrNew, IShellItem psiNewItem);
    /// <summary>
    /// Reports work done against total work, in the shell's own units rather than bytes or items.
    /// </summary>
    [PreserveSig] int UpdateProgress(uint iWorkTotal, uint iWorkSoFar);
    [PreserveSig] int ResetTimer();
    [PreserveSig] int PauseTimer();
    [PreserveSig] int ResumeTimer();
}
