using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Cyvobex.Core.Scanning;

namespace Cyvobex.App.Browser;

/// <summary>
/// One listed entry as the views show it: the scanned <see cref="FileEntry"/>, the marks
/// the views draw (selection, focus, cut, drop target) and the thumbnail that
/// <see cref="ThumbnailLoader"/> sets.
/// </summary>
public sealed partial class BrowserItem(FileEntry entry) : ObservableObject
{
    public FileEntry Entry { get; } = entry;
    public string Path => Entry.Path;
    public string Name => Entry.Name;
    public bool IsFolder => Entry.IsDirectory;
    /// <summary>
    /// A folder is never an image or a video, whatever its Kind holds.
    /// </summary>
    public bool IsImage => !IsFolder && Entry.Kind == MediaKind.Image;
    public bool IsVideo => !IsFolder && Entry.Kind == MediaKind.Video;

    /// <summary>Opens in the viewer rather than with the system.</summary>
    public bool IsViewable => IsImage || IsVideo;

    /// <summary>The details view's columns.</summary>
    public string ModifiedText => Formats.DateTime(Entry.ModifiedUtc);
    /// <summary>
    /// Folders show a localized word in the type column instead of an extension.
    /// </summary>
    public string TypeText => IsFolder ? Cyvobex.Core.Localization.Loc.L("文件夹") : Entry.Extension.ToUpperInvariant();
    /// <summary>
    /// Folders leave the size column blank rather than showing a size.
    /// </summary>
    public string SizeText => IsFolder ? "" : Formats.Size(Entry.Size);

    /// <summary>
    /// These setters raise change notifications for the views. IsSelected is written by the
    /// selection model's callback, and IsFocused by the focus tracking in BrowserState.
    /// </summary>
    [ObservableProperty] public partial bool IsSelected { get; set; }
    [ObservableProperty] public partial bool IsFocused { get; set; }
    [ObservableProperty] public partial bool IsCut { get; set; }
    [ObservableProperty] public partial bool IsDropTarget { get; set; }
    [ObservableProperty] public partial ImageSource? Thumbnail { get; set; }

    /// <summary>The decode size <see cref="Thumbnail"/> was made at (0 = none yet).</summary>
    internal int ThumbnailPixelSize { get; set; }

    /// <summary>
    /// Returns the path, so a bare binding or a log line identifies the item.
    /// </summary>
    public override string ToString() => Path;
}
