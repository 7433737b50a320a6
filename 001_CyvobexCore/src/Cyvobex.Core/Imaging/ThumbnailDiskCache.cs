using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;

namespace Cyvobex.Core.Imaging;

/// <summary>
/// Decoded thumbnails kept as JPEG files, one per (path, size, modification time): a changed file gets a new
/// key, so nothing is ever stale. Every failure is a miss; the cache never stops a thumbnail.
/// </summary>
public sealed class ThumbnailDiskCache
{
    private readonly string directory;
    private readonly int quality;

    public ThumbnailDiskCache(string directory, int quality)
    {
        this.directory = directory;
        // Values outside 1–100 are pulled to the nearest end, which is the encoder's quality
        // range.
        this.quality = Math.Clamp(quality, 1, 100);
    }

    /// <summary>The cache key: a hash of the case-folded full path, the size and the modification time.</summary>
    public static string Key(string path, int size, DateTime modifiedUtc) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{Path.GetFullPath(path).ToUpperInvariant()}|{size}|{modifiedUtc.ToUniversalTime().Ticks}")))[..40];

    /// <summary>
    /// The first two key characters name a subfolder, which spreads the files: key "3F…" becomes
    /// directory\3F\3F….jpg.
    /// </summary>
    private string FileOf(string key) => Path.Combine(directory, key[..2], key + ".jpg");

    /// <summary>The cached thumbnail (frozen), or null.</summary>
    public BitmapSource? TryLoad(string key)
    {
        try
        {
            var file = FileOf(key);
            if (!File.Exists(file)) return null;
            // Delete sharing lets a concurrent Save move a new file over this one while it is
            // being read.
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // OnLoad decodes the whole image before the stream is disposed. Freezing it makes it
            // usable from other threads.
            var frame = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            frame.Freeze();
            return frame;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException
                                       or ArgumentException or InvalidOperationException or FormatException
                                       or System.Runtime.InteropServices.COMException)
        {
            return null;
        }
    }

    /// <summary>Writes the thumbnail under <paramref name="key"/> (temp file, then one move).</summary>
    public void Save(string key, BitmapSource image)
    {
        var file = FileOf(key);
        // A unique temp name per call keeps two saves of the same key from writing into one file.
        var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var encoder = new JpegBitmapEncoder { QualityLevel = quality };
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                encoder.Save(stream);
            }
            // One overwriting move, so a reader sees either the old file or the new one, never a
            // partly written file.
            File.Move(temp, file, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException
                                       or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            // A failed save removes its temp file; an error while deleting it is ignored.
            try { File.Delete(temp); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
