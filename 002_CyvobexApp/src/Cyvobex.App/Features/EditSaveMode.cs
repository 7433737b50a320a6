namespace Cyvobex.App.Features;

/// <summary>How one edit is saved: a new file beside the original, or over the original (which goes to the recycle bin).</summary>
public enum EditSaveMode
{
    Copy,
    Overwrite,
}
