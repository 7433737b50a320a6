namespace Cyvobex.App.Shell;

/// <summary>How <see cref="ClayFolderPeek"/> lays the folder's images out.</summary>
public enum FolderPeekLayout
{
    /// <summary>Fanned out of the folder's pocket (立体黏土).</summary>
    Pocket,
    /// <summary>Stacked cards (大胆品牌).</summary>
    Stack,
}
