using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Cyvobex.Core.Imaging;

/// <summary>
/// The EXIF orientation tag (274): reading it, the size it implies and baking it into pixels.
/// Values 1–8 as EXIF defines them; anything else counts as 1 (no change).
/// </summary>
public static class ExifOrientation
{
    /// <summary>The EXIF orientation tag through WIC's photo metadata policy (JPEG, TIFF, HEIF alike).</summary>
    private const string OrientationQuery = "System.Photo.Orientation";

    /// <summary>A value outside 1–8 becomes 1.</summary>
    public static int Sanitize(int orientation) => orientation is >= 1 and <= 8 ? orientation : 1;

    /// <summary>The size once oriented: 5–8 swap width and height.</summary>
    public static (int Width, int Height) OrientedSize(int width, int height, int orientation) =>
        Sanitize(orientation) >= 5 ? (height, width) : (width, height);

    /// <summary>The frame's orientation tag, sanitised; 1 when the frame carries none or its metadata cannot be read.</summary>
    public static int Read(BitmapFrame frame)
    {
        try
        {
            return frame.Metadata is BitmapMetadata metadata && metadata.GetQuery(OrientationQuery) is { } value
                ? Sanitize(Convert.ToInt32(value))
                : 1;
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or ArgumentException
                                       or FormatException or InvalidCastException or OverflowException
                                       or System.Runtime.InteropServices.COMException)
        {
            return 1;
        }
    }

    /// <summary>
    /// Bakes <paramref name="orientation"/> into the pixels. The result is loaded (it no longer reads from
    /// the stream <paramref name="source"/> may still decode from) and frozen, so it outlives that stream and
    /// may cross threads.
    /// </summary>
    public static BitmapSource Apply(BitmapSource source, int orientation)
    {
        orientation = Sanitize(orientation);
        BitmapSource oriented = source;
        if (orientation != 1)
        {
            // Rotate clockwise first, then mirror in the rotated frame: 5 = transpose, 7 = transverse.
            var group = new TransformGroup();
            var degrees = orientation switch { 3 => 180, 5 or 6 or 7 => 90, 8 => 270, _ => 0 };
            if (degrees != 0) group.Children.Add(new RotateTransform(degrees));
            if (orientation is 2 or 5) group.Children.Add(new ScaleTransform(-1, 1));
            if (orientation is 4 or 7) group.Children.Add(new ScaleTransform(1, -1));
            oriented = new TransformedBitmap(source, group);
        }
        var loaded = new CachedBitmap(oriented, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        loaded.Freeze();
        return loaded;
    }
}
