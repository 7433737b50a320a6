/*
 * Declares shell32 entry points and IFileOperation flag values. Also wraps creating shell items,
 * reading their file-system paths and creating the shell's file-operation COM object.
 */
using System.Runtime.InteropServices;

namespace Cyvobex.Core.FileOps;

internal static class ShellNative
{
    public static readonly Guid CLSID_FileOperation = new("3ad05575-8857-4850-9277-11b85bdb8e09");

    public const uint SIGDN_FILESYSPATH = 0x80058000;

    public const uint FOF_SILENT = 0x0004;
    public const uint FOF_NOCONFIRMATION = 0x0010;
    public const uint FOF_ALLOWUNDO = 0x0040;
    public const uint FOF_NOERRORUI = 0x0400;
    public const uint FOFX_RECYCLEONDELETE = 0x00080000;
    public const uint FOFX_EARLYFAILURE = 0x00100000;

    public const uint TSF_DELETE_RECYCLE_IF_POSSIBLE = 0x00000080;

    public const int S_OK = 0;
    public const int E_ABORT = unchecked((int)0x80004004);

    /// <summary>
    /// PreserveSig false makes a failing HRESULT surface as an exception instead of a return code.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    public static extern void SHCreateItemFromParsingName(
        [MarshalAs(UnmanagedType.LPWStr)] string pszPath, nint pbc, ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out object ppv);

    /// <summary>
    /// This one keeps PreserveSig, so callers compare the returned HRESULT themselves.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SHQueryRecycleBinW(
        [MarshalAs(UnmanagedType.LPWStr)] string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

    public static IShellItem Item(string path)
    {
        Guid iid = typeof(IShellItem).GUID;
        SHCreateItemFromParsingName(path, 0, ref iid, out object obj);
        return (IShellItem)obj;
    }

    public static string? FileSystemPath(IShellItem item)
    {
        try
        {
            // COM allocates the display name, so it must be freed with FreeCoTaskMem even if the
            // conversion fails; items with no file-system path throw COMException, which is
            // reported as null.
            item.GetDisplayName(SIGDN_FILESYSPATH, out nint ptr);
            try { return Marshal.PtrToStringUni(ptr); }
            finally { Marshal.FreeCoTaskMem(ptr); }
        }
        catch (COMException) { return null; }
    }

    /// <summary>
    /// throwOnError makes an unregistered class fail here instead of giving null.
    /// </summary>
    public static IFileOperation NewFileOperation()
        => (IFileOperation)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_FileOperation, throwOnError: true)!)!;
}
