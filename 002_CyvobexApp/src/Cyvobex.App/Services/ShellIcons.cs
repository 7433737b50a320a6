/*
 * Supplies WPF ImageSources for shell icons and caches every result, including a null miss, under
 * string keys that ignore case. Folder and Stock run on the caller's thread. ForPathAsync queues
 * its lookup to one background STA worker and completes a task when the lookup finishes.
 */
namespace Cyvobex.App.Services;

using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Cyvobex.Core.Imaging;

// Shell icons for folders and drives. Path lookups run on a dedicated background STA thread;
// every result, including a miss, is cached per key.
public static class ShellIcons
{
    /// <summary>
    /// Queued lookups run one at a time, in the order they were added.
    /// </summary>
    private static readonly BlockingCollection<Action> queue = new();
    private static readonly Thread worker;
    private static readonly ConcurrentDictionary<string, ImageSource?> cache = new(StringComparer.OrdinalIgnoreCase);

    static ShellIcons()
    {
        // The loop never ends, because nothing marks the queue complete; IsBackground keeps the
        // worker from holding the process open.
        worker = new Thread(() =>
        {
            foreach (var work in queue.GetConsumingEnumerable())
            {
                // An exception from one lookup is logged, and the loop moves on to the next.
                try { work(); } catch (Exception ex) { AppLog.Warn("icons", ex.Message); }
            }
        }) { IsBackground = true, Name = "Cyvobex shell icons", Priority = ThreadPriority.BelowNormal };
        // Shell icon lookups are COM-based, so the worker runs them in a single-threaded
        // apartment.
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
    }

    // The icon of the Windows directory, falling back to the stock folder icon.
    public static ImageSource Folder(int pixelSize)
    {
        // Key example: a size of 32 gives "folder|32".
        var key = "folder|" + pixelSize;
        if (cache.TryGetValue(key, out var cached)) return cached!;
        ImageSource? result = null;
        try { result = ShellImages.Instance.Icon(Environment.GetFolderPath(Environment.SpecialFolder.Windows), pixelSize); }
        catch (Exception ex) { AppLog.Warn("icons", "folder icon: " + ex.Message); }
        // Falls back to the large stock folder icon, which may itself be null.
        result ??= Stock(StockIcon.Folder);
        cache[key] = result;
        return result!;
    }

    public static Task<ImageSource?> ForPathAsync(string path, int pixelSize)
    {
        var key = path + "|" + pixelSize;
        if (cache.TryGetValue(key, out var cached)) return Task.FromResult(cached);
        // RunContinuationsAsynchronously keeps awaiting code from running inline on the worker
        // thread when the result is set.
        var tcs = new TaskCompletionSource<ImageSource?>(TaskCreationOptions.RunContinuationsAsynchronously);
        queue.Add(() =>
        {
            ImageSource? result = null;
            try { result = ShellImages.Instance.Icon(path, pixelSize); }
            catch (Exception ex) { AppLog.Warn("icons", ex.Message); }
            cache[key] = result; // a null miss is cached too — retry-per-repaint would hammer the Shell for nothing
            tcs.TrySetResult(result);
        });
        return tcs.Task;
    }

    private const uint SHGSI_ICON = 0x100;
    private const uint SHGSI_LARGEICON = 0x0;
    private const uint SHGSI_SMALLICON = 0x1;

    // SHGetStockIconInfo ids.
    public enum StockIcon
    {
        Folder = 3,
        DriveFixed = 8,
        DriveNet = 9,
        DriveNetDisabled = 10,
        DriveCd = 11,
        DriveRemovable = 7,
    }

    /// <summary>
    /// Converts a shell stock icon into a frozen bitmap, cached per id and size, for example
    /// "stock|3|False".
    /// </summary>
    public static ImageSource? Stock(StockIcon id, bool small = false)
    {
        var key = $"stock|{(int)id}|{small}";
        if (cache.TryGetValue(key, out var cached)) return cached;
        ImageSource? result = null;
        // The API requires cbSize to hold the struct size before the call.
        var info = new SHSTOCKICONINFO { cbSize = (uint)Marshal.SizeOf<SHSTOCKICONINFO>() };
        try
        {
            // A zero return means success; the handle is still checked before it is used.
            if (SHGetStockIconInfo((uint)id, SHGSI_ICON | (small ? SHGSI_SMALLICON : SHGSI_LARGEICON), ref info) == 0 && info.hIcon != IntPtr.Zero)
            {
                try
                {
                    var bmp = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    // Freezing lets the bitmap be used from threads other than the one that
                    // created it.
                    bmp.Freeze();
                    result = bmp;
                }
                finally { DestroyIcon(info.hIcon); }
            }
        }
        catch (Exception ex) { AppLog.Warn("icons", "stock icon: " + ex.Message); }
        cache[key] = result;
        return result;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHSTOCKICONINFO
    {
        public uint cbSize;
        public IntPtr hIcon;
        public int iSysImageIndex;
        public int iIcon;
        /// <summary>
        /// Marshalled as a fixed 260-character inline buffer, matching the native struct's layout.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szPath;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetStockIconInfo(uint siid, uint uFlags, ref SHSTOCKICONINFO psii);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);
}
