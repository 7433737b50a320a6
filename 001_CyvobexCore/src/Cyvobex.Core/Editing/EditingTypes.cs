using SkiaSharp;

namespace Cyvobex.Core.Editing;

/// <summary>Formats an edit or a batch can be written as, in the order they are offered.</summary>
public enum ImageOutputFormat
{
    Jpeg,
    Png,
    WebP,
    Tiff,
    Gif,
    Bmp,
    Heic,
    Avif,
}

/// <summary>Markup tools, in toolbar order.</summary>
public enum MarkupTool
{
    Arrow,
    Rectangle,
    Ellipse,
    Freehand,
    Text,
}

/// <summary>The nine watermark anchors, row-major: <c>(int)anchor</c> is row * 3 + column.</summary>
public enum WatermarkAnchor
{
    TopLeft,
    TopCenter,
    TopRight,
    CenterLeft,
    Center,
    CenterRight,
    BottomLeft,
    BottomCenter,
    BottomRight,
}

/// <summary>What a watermark layer draws.</summary>
public enum WatermarkLayerKind
{
    Text,
    Image,
}

/// <summary>How a fine (non-quarter) rotation treats the canvas.</summary>
public enum RotationCanvasMode
{
    /// <summary>The canvas grows to the rotated image's bounding box; the corners are transparent.</summary>
    FullCanvas,

    /// <summary>The canvas is the largest upright rectangle fully covered by the rotated image.</summary>
    CropToFill,
}

/// <summary>An edit, render or export failed; the message is for the user.</summary>
public sealed class EditingException(string message, Exception? innerException = null)
    : Exception(message, innerException);

/// <summary>An encoder outside WIC/SkiaSharp that <see cref="ImageExporter"/> uses for its format.</summary>
public interface IExternalImageEncoder
{
    ImageOutputFormat Format { get; }

    bool IsAvailable { get; }

    void Encode(SKBitmap image, string outputPath, ImageExportOptions options);
}

/// <summary>Swaps an encoded replacement in for an original (see <see cref="ImageExporter.ExportReplacingOriginal"/>).</summary>
public interface IOriginalFileReplacer
{
    OriginalReplacement Replace(string originalPath, string replacementPath);
}
