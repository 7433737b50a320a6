using System.Windows;
using Cyvobex.App.Browser;

namespace Cyvobex.App.Viewer.Video;

/// <summary>The viewer's video source: items that are videos play in a <see cref="VideoPlayerView"/>.</summary>
internal sealed class VideoContentProvider : IViewerContentProvider
{
    public int Priority => 0;

    public bool CanShow(BrowserItem item) => item.IsVideo;

    public FrameworkElement CreateView() => new VideoPlayerView();
}
