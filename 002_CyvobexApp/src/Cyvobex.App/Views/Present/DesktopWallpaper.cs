/*
 * Creates a COM object from a fixed class ID, casts it to a privately declared interface, and
 * passes it the image path; the caller gets back null or an error message.
 */
using System.Runtime.InteropServices;

namespace Cyvobex.App.Views.Present;

/// <summary>
/// 把一张图设为桌面壁纸（IDesktopWallpaper · 作用于所有显示器）。
/// COM 调用要求 STA —— WPF UI 线程就是 STA，
/// 所以这里故意 **不** 另起线程（让它默认继承 UI 线程的 STA），
/// 否则接口可能因 MTA 被拒绝。
/// </summary>
public static class DesktopWallpaper
{
    private static readonly Guid ClsidDesktopWallpaper = new("C2CF3110-460E-4fc1-B9D0-8A1C0C9CC4BD");

    /// <summary>成功返回 null，否则返回错误文本。</summary>
    public static string? SetForAllMonitors(string path)
    {
        try
        {
            // throwOnError makes an unknown class ID throw here, so the outer catch turns it into
            // returned text.
            var type = Type.GetTypeFromCLSID(ClsidDesktopWallpaper, throwOnError: true)!;
            var wallpaper = (IDesktopWallpaper)Activator.CreateInstance(type)!;
            try
            {
                wallpaper.SetWallpaper(null, path); // null = 所有显示器
            }
            finally
            {
                // The finally releases the COM object even when SetWallpaper throws, before the
                // outer catch reports the error.
                Marshal.FinalReleaseComObject(wallpaper);
            }
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    [ComImport, Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDesktopWallpaper
    {
        /// <summary>
        /// For an IUnknown-based COM interface, the order of these declarations sets the vtable
        /// slots, so members must not be reordered.
        /// </summary>
        void SetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string? monitorId,
                          [MarshalAs(UnmanagedType.LPWStr)] string wallpaper);
        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string? monitorId);
    }
}
