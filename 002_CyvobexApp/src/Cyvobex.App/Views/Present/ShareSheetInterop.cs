/*
 * Declares, by hand, the COM and WinRT interface layouts that the share sheet needs. The ComImport
 * interfaces are system objects that .NET calls. The chain is: IDataTransferManagerInterop gives a
 * manager for a window handle, a handler is attached to DataRequested, and its event args lead
 * through the request to an IDataPackage whose properties and storage items can be set. The public
 * ComVisible interfaces go the other way: .NET objects implement them and the system calls them,
 * namely the DataRequested handler, IInspectable, and an iterable and iterator of storage items.
 * Every member is bound by its vtable slot position, so the declaration order must match the SDK
 * exactly.
 */
using System.Runtime.InteropServices;

namespace Cyvobex.App.Views.Present;

// WinRT/COM 接口，按 Windows SDK 头文件的 IID 和 vtable 顺序手写。.NET 不支持 IInspectable 接口类型，
// 所以每个 WinRT 接口都以 IUnknown 为底，先列出 IInspectable 的三个方法（GetIids / GetRuntimeClassName / GetTrustLevel）。
// 只声明到 ShareSheet 用到的最后一个方法为止。

/// <summary>shobjidl_core.h：IDataTransferManagerInterop（经典 COM，不带 IInspectable）。</summary>
[ComImport, Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDataTransferManagerInterop
{
    /// <summary>
    /// Returns a raw interface pointer for whichever interface riid names. As with any COM out
    /// pointer, the caller owns one reference and must release it.
    /// </summary>
    IntPtr GetForWindow(IntPtr appWindow, ref Guid riid);
    void ShowShareUIForWindow(IntPtr appWindow);
}

/// <summary>Windows.ApplicationModel.DataTransfer.IDataTransferManager。</summary>
[ComImport, Guid("A5CAEE9B-8708-49D1-8D36-67D25A8DA00C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDataTransferManager
{
    /// <summary>
    /// These three IInspectable methods are there mainly to take up slots 3 to 5, so the real
    /// members land at the right vtable offsets. PreserveSig makes them return the HRESULT instead
    /// of throwing.
    /// </summary>
    [PreserveSig] int GetIids(out int count, out IntPtr iids);
    [PreserveSig] int GetRuntimeClassName(out IntPtr name);
    [PreserveSig] int GetTrustLevel(out int level);
    /// <returns>EventRegistrationToken。</returns>
    long add_DataRequested(IntPtr handler);
    /// <summary>
    /// Takes the token that add_DataRequested returned.
    /// </summary>
    void remove_DataRequested(long token);
}

/// <summary>Windows.ApplicationModel.DataTransfer.IDataRequestedEventArgs。</summary>
[ComImport, Guid("CB8BA807-6AC5-43C9-8AC5-9BA232163182"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDataRequestedEventArgs
{
    [PreserveSig] int GetIids(out int count, out IntPtr iids);
    [PreserveSig] int GetRuntimeClassName(out IntPtr name);
    [PreserveSig] int GetTrustLevel(out int level);
    /// <summary>
    /// The request comes back as a raw pointer, so the caller has to cast it to IDataRequest and
    /// release it.
    /// </summary>
    IntPtr get_Request();
}

/// <summary>Windows.ApplicationModel.DataTransfer.IDataRequest。</summary>
[ComImport, Guid("4341AE3B-FC12-4E53-8C02-AC714C415A27"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDataRequest
{
    [PreserveSig] int GetIids(out int count, out IntPtr iids);
    [PreserveSig] int GetRuntimeClassName(out IntPtr name);
    [PreserveSig] int GetTrustLevel(out int level);
    IntPtr get_Data();
}

/// <summary>Windows.ApplicationModel.DataTransfer.IDataPackage。</summary>
[ComImport, Guid("61EBF5C7-EFEA-4346-9554-981D7E198FFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDataPackage
{
    [PreserveSig] int GetIids(out int count, out IntPtr iids);
    [PreserveSig] int GetRuntimeClassName(out IntPtr name);
    [PreserveSig] int GetTrustLevel(out int level);
    /// <summary>
    /// Every member up to SetStorageItemsReadOnly has to be declared, even the unused ones.
    /// Dropping or reordering any of them would shift the later methods into the wrong slots.
    /// </summary>
    IntPtr GetView();
    IntPtr get_Properties();
    int get_RequestedOperation();
    void put_RequestedOperation(int value);
    long add_OperationCompleted(IntPtr handler);
    void remove_OperationCompleted(long token);
    long add_Destroyed(IntPtr handler);
    void remove_Destroyed(long token);
    void SetData(IntPtr formatId, IntPtr value);
    void SetDataProvider(IntPtr formatId, IntPtr delayRenderer);
    /// <summary>
    /// String arguments here are HSTRING handles passed as IntPtr, not managed strings.
    /// </summary>
    void SetText(IntPtr value);
    void SetUri(IntPtr value);
    void SetHtmlFormat(IntPtr value);
    IntPtr get_ResourceMap();
    void SetRtf(IntPtr value);
    void SetBitmap(IntPtr value);
    /// <summary>参数是 IIterable&lt;IStorageItem&gt;。</summary>
    void SetStorageItemsReadOnly(IntPtr value);
}

/// <summary>Windows.ApplicationModel.DataTransfer.IDataPackagePropertySet（HSTRING 以句柄传）。</summary>
[ComImport, Guid("CD1C93EB-4C4C-443A-A8D3-F5C241E91689"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDataPackagePropertySet
{
    [PreserveSig] int GetIids(out int count, out IntPtr iids);
    [PreserveSig] int GetRuntimeClassName(out IntPtr name);
    [PreserveSig] int GetTrustLevel(out int level);
    /// <summary>
    /// The getter and setter both pass an HSTRING handle, and the caller creates and frees it.
    /// </summary>
    IntPtr get_Title();
    void put_Title(IntPtr value);
    IntPtr get_Description();
    void put_Description(IntPtr value);
}

/// <summary>Windows.Storage.IStorageFileStatics。</summary>
[ComImport, Guid("5984C710-DAF2-43C8-8BB4-A4D3EACFD03F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IStorageFileStatics
{
    [PreserveSig] int GetIids(out int count, out IntPtr iids);
    [PreserveSig] int GetRuntimeClassName(out IntPtr name);
    [PreserveSig] int GetTrustLevel(out int level);
    /// <returns>IAsyncOperation&lt;StorageFile&gt;。</returns>
    IntPtr GetFileFromPathAsync(IntPtr path);
}

/// <summary>Windows.Foundation.IAsyncInfo（Status：0 Started、1 Completed、2 Canceled、3 Error）。</summary>
[ComImport, Guid("00000036-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAsyncInfo
{
    [PreserveSig] int GetIids(out int count, out IntPtr iids);
    [PreserveSig] int GetRuntimeClassName(out IntPtr name);
    [PreserveSig] int GetTrustLevel(out int level);
    uint get_Id();
    /// <summary>
    /// Compare the status with the codes in the summary. Results are only valid once it reads 1
    /// (Completed).
    /// </summary>
    int get_Status();
    /// <summary>
    /// Gives the failing HRESULT when the status is 3 (Error).
    /// </summary>
    int get_ErrorCode();
    void Cancel();
    void Close();
}

/// <summary>IAsyncOperation&lt;StorageFile&gt;。</summary>
[ComImport, Guid("5E52F8CE-ACED-5A42-95B4-F674DD84885E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAsyncOperationStorageFile
{
    [PreserveSig] int GetIids(out int count, out IntPtr iids);
    [PreserveSig] int GetRuntimeClassName(out IntPtr name);
    [PreserveSig] int GetTrustLevel(out int level);
    /// <summary>
    /// Registers a completion handler. get_Completed below reads it back.
    /// </summary>
    void put_Completed(IntPtr handler);
    IntPtr get_Completed();
    /// <summary>
    /// Returns the StorageFile pointer. Call this only after the operation has completed.
    /// </summary>
    IntPtr GetResults();
}

/// <summary>TypedEventHandler&lt;DataTransferManager, DataRequestedEventArgs&gt;：委托只有 IUnknown + Invoke。我们实现、系统调用。</summary>
[ComVisible(true), Guid("EC6F9CC8-46D0-5E0E-B4D2-7D7773AE37A0"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDataRequestedHandler
{
    /// <summary>
    /// The system calls this with raw sender and args pointers. Returning an int keeps failures as
    /// HRESULTs rather than letting exceptions cross into native code.
    /// </summary>
    [PreserveSig] int Invoke(IntPtr sender, IntPtr args);
}

/// <summary>IInspectable 本身（我们实现的对象被 QueryInterface 成 IInspectable 时用它的 vtable）。</summary>
[ComVisible(true), Guid("AF86E2E0-B12D-4C6A-9C5A-D7AA65101E90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IInspectableCcw
{
    /// <summary>
    /// A managed object that the system asks for IInspectable gets this three-method vtable on top
    /// of IUnknown.
    /// </summary>
    [PreserveSig] int GetIids(out int count, out IntPtr iids);
    [PreserveSig] int GetRuntimeClassName(out IntPtr name);
    [PreserveSig] int GetTrustLevel(out int level);
}

/// <summary>IIterable&lt;IStorageItem&gt;。</summary>
[ComVisible(true), Guid("BB8B8418-65D1-544B-B083-6D172F568C73"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IIterableStorageItem
{
    [PreserveSig] int GetIids(out int count, out IntPtr iids);
    [PreserveSig] int GetRuntimeClassName(out IntPtr name);
    [PreserveSig] int GetTrustLevel(out int level);
    /// <summary>
    /// Hands out a new iterator through the out pointer and returns an HRESULT.
    /// </summary>
    [PreserveSig] int First(out IntPtr iterator);
}

/// <summary>IIterator&lt;IStorageItem&gt;（boolean 是 1 字节）。</summary>
[ComVisible(true), Guid("05B487C2-3830-5D3C-98DA-25FA11542DBD"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IIteratorStorageItem
{
    [PreserveSig] int GetIids(out int count, out IntPtr iids);
    [PreserveSig] int GetRuntimeClassName(out IntPtr name);
    [PreserveSig] int GetTrustLevel(out int level);
    [PreserveSig] int get_Current(out IntPtr current);
    /// <summary>
    /// Uses byte because a WinRT boolean is one byte, while .NET marshals bool as a four-byte value
    /// by default.
    /// </summary>
    [PreserveSig] int get_HasCurrent(out byte has);
    [PreserveSig] int MoveNext(out byte has);
    /// <summary>
    /// Copies up to capacity item pointers into the caller's dest buffer and reports in actual how
    /// many were written.
    /// </summary>
    [PreserveSig] int GetMany(uint capacity, IntPtr dest, out uint actual);
}
