namespace Cyvobex.Core.ClipboardImages;

/// <summary>A clipboard image flavour, in the order <see cref="ClipboardImage.Candidates"/> tries them.</summary>
public enum ClipboardImageSource
{
    /// <summary>
    /// 0 is the default value and is not a real flavour.
    /// </summary>
    None = 0,
    Png,
    DibV5,
    Dib,
    Bitmap,
}
