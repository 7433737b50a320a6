/*
 * Asks the Windows shell for a cached thumbnail, an extracted thumbnail or an icon for a path, and
 * copies the returned GDI bitmap into a frozen WPF bitmap. Each public method picks a flag set and
 * calls Get. Get creates an IShellItemImageFactory for the path, requests a square image and hands
 * the HBITMAP to FromHBitmap. The COM object and the bitmap handle are released in finally blocks,
 * and failing HRESULTs or unsuitable bitmaps give null.
 */
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Cyvobex.Core.Imaging;

/// <summary>Images Windows' shell can give for a path. Each returns a frozen bitmap, or null when the shell has none.</summary>
public interface IShellImageSource
{
    /// <summary>A thumbnail already in Explorer's thumbnail cache; never extracts one.</summary>
    BitmapSource? FromSystemCache(string path, int size);

    /// <summary>A thumbnail from the file's registered thumbnail provider (video, PDF, …).</summary>
    BitmapSource? Thumbnail(string path, int size);

    /// <summary>The file's or folder's icon.</summary>
    BitmapSource? Icon(string path, int size);
}

/// <summary>The shell's images through <c>IShellItemImageFactory::GetImage</c>.</summary>
public sealed class ShellImages : IShellImageSource
{
    /// <summary>
    /// The constructor is private, so this is the only instance; the class keeps no state.
    /// </summary>
    public static ShellImages Instance { get; } = new();

    private ShellImages()
    {
    }

    /// <summary>
    /// INCACHEONLY with THUMBNAILONLY makes the shell only look up its cache, so nothing is
    /// extracted here.
    /// </summary>
    public BitmapSource? FromSystemCache(string path, int size) => Get(path, size, SIIGBF.THUMBNAILONLY | SIIGBF.INCACHEONLY);

    public BitmapSource? Thumbnail(string path, int size) => Get(path, size, SIIGBF.THUMBNAILONLY);

    public BitmapSource? Icon(string path, int size) => Get(path, size, SIIGBF.ICONONLY);

    private static BitmapSource? Get(string path, int size, SIIGBF flags)
    {
        var iid = typeof(IShellItemImageFactory).GUID;
        // A negative HRESULT means the shell could not turn the path into an item.
        if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out var factory) < 0 || factory is null) return null;
        try
        {
            // The size is a square bound; a failing HRESULT or a zero handle both count as no
            // image.
            if (factory.GetImage(new SIZE { cx = size, cy = size }, flags, out var hbitmap) < 0 || hbitmap == IntPtr.Zero) return null;
            // FromHBitmap copies the pixels out before DeleteObject frees the handle, which the
            // caller owns.
            try { return FromHBitmap(hbitmap); }
            finally { DeleteObject(hbitmap); }
        }
        finally
        {
            // Releases the COM object now rather than waiting for finalisation.
            Marshal.ReleaseComObject(factory);
        }
    }

    /// <summary>Copies a 32-bit DIB section into a frozen bitmap: premultiplied BGRA when it carries alpha
    /// (icons), BGR when every alpha byte is zero (some thumbnail providers leave alpha unset).</summary>
    private static BitmapSource? FromHBitmap(IntPtr hbitmap)
    {
        // Only a DIB section with pixel memory at 32 bits per pixel is read; anything else gives
        // null.
        if (GetObject(hbitmap, Marshal.SizeOf<DIBSECTION>(), out var dib) == 0 || dib.dsBm.bmBits == IntPtr.Zero
            || dib.dsBm.bmBitsPixel != 32) return null;
        int width = dib.dsBm.bmWidth, height = Math.Abs(dib.dsBm.bmHeight), stride = dib.dsBm.bmWidthBytes;
        var pixels = new byte[stride * height];
        // A positive header height means rows are stored bottom-up. For height 4, y = 0 copies
        // source row 3, so the buffer always starts at the top row.
        bool bottomUp = dib.dsBmih.biHeight > 0;
        for (int y = 0; y < height; y++)
        {
            Marshal.Copy(dib.dsBm.bmBits + (bottomUp ? height - 1 - y : y) * stride, pixels, y * stride, stride);
        }
        bool hasAlpha = false;
        // Checks the alpha byte of each 4-byte pixel and stops at the first non-zero one.
        for (int i = 3; i < pixels.Length && !hasAlpha; i += 4) hasAlpha = pixels[i] != 0;
        // At 96 DPI, WPF's size in device-independent units equals the pixel size.
        var bitmap = BitmapSource.Create(width, height, 96, 96, hasAlpha ? PixelFormats.Pbgra32 : PixelFormats.Bgr32,
            null, pixels, stride);
        // Freezing lets the bitmap be used on threads other than the one that made it.
        bitmap.Freeze();
        return bitmap;
    }

    [Flags]
    private enum SIIGBF
    {
        /// <summary>
        /// Values for IShellItemImageFactory::GetImage's flags; Get combines them.
        /// </summary>
        ICONONLY = 0x04,
        THUMBNAILONLY = 0x08,
        INCACHEONLY = 0x10,
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SIZE
    {
        public int cx;
        public int cy;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAP
    {
        public int bmType;
        public int bmWidth;
        public int bmHeight;
        public int bmWidthBytes;
        public ushort bmPlanes;
        public ushort bmBitsPixel;
        public IntPtr bmBits;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
    }

    /// <summary>
    /// Sequential layout mirrors GDI's DIBSECTION, so GetObject can fill it when given
    /// Marshal.SizeOf of this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DIBSECTION
    {
        public BITMAP dsBm;
        public BITMAPINFOHEADER dsBmih;
        public uint dsBitfields0;
        public uint dsBitfields1;
        public uint dsBitfields2;
        public IntPtr dshSection;
        public uint dsOffset;
    }

    [ComImport]
    [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of turning failures into exceptions.
        /// </summary>
        [PreserveSig]
        int GetImage(SIZE size, SIIGBF flags, out IntPtr phbm);
    }

    /// <summary>
    /// Unicode passes the path as a wide string, as the shell function expects.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string pszPath, IntPtr pbc, ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory? ppv);

    [DllImport("gdi32.dll")]
    private static extern int GetObject(IntPtr hgdiobj, int cbBuffer, out DIBSECTION lpvObject);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteObject(IntPtr hObject);
}
